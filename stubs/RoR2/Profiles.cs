// Stand-in for the game: local users, profiles, loadouts, the lobby and key binding events.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class UserProfile { }
    public class LocalUser { }
    public static class LocalUserManager { }
    public class Loadout { }
    public class NetworkUser : NetworkBehaviour { }
    public class PreGameController : NetworkBehaviour { }
    public class CameraRigController : MonoBehaviour { }
    public static class InputBindingDisplayController { }
}
namespace RoR2.Networking
{
    /// <summary>Present so the namespace exists; the plug-in names no member of it.</summary>
    internal static class NetworkManagerSystem { }
}
