// Stand-in for the host engine's UI (Unity UI): images hold their sprite, colour and fill.
namespace UnityEngine.UI
{
    public class Image : Behaviour { }
}
