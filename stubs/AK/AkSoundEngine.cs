// Stand-in for the sound engine (Wwise): posting an event logs its name and returns a fresh playing id.
using UnityEngine;

public static class AkSoundEngine { }
public class AkGameObj : MonoBehaviour { }
namespace AK
{
    /// <summary>Present so the namespace exists; the plug-in names no member of it.</summary>
    internal static class SoundEngine { }
}
