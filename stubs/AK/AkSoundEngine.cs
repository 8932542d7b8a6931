// Stand-in for the sound engine (Wwise): posting an event logs its name and returns a fresh playing id.
using UnityEngine;

public static class AkSoundEngine
{
    static uint lastId;
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        Engine.Print("SOUND " + eventName + " on " + (gameObject ? gameObject.name : "nothing"));
        return ++lastId;
    }
    /// <summary>Nothing is audible, so stopping a line or setting a level changes nothing to hear.</summary>
    public static void StopPlayingID(uint playingId, int fadeMs) { }
    public static void SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume) { }
}
public class AkGameObj : MonoBehaviour { }
namespace AK
{
    /// <summary>Present so the namespace exists; the plug-in names no member of it.</summary>
    internal static class SoundEngine { }
}
