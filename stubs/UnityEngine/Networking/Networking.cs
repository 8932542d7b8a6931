// Stand-in for the host engine's networking (UNet): one host that is both server and local client.
namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour { }
    public sealed class NetworkIdentity : MonoBehaviour { }
    public static class NetworkServer { }
    public class NetworkWriter { }
    public class NetworkReader { }
}
