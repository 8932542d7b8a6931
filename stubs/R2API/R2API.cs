// Stand-in for the modding API (R2API): prefab cloning, language tokens, sound banks, network compatibility.
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        static Transform holder;
        /// <summary>A copy kept under a hidden inactive holder, so it never wakes while its own activeSelf stays true
        /// (an Instantiate of it wakes).</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                var h = new GameObject("PrefabAPI holder");
                h.SetActive(false);
                Object.DontDestroyOnLoad(h);
                holder = h.transform;
            }
            var copy = Object.Instantiate(g, holder, false);
            copy.name = nameToSet;
            if (registerNetwork && !copy.GetComponent<NetworkIdentity>()) copy.AddComponent<NetworkIdentity>();
            return copy;
        }
    }
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.strings[key] = value;
    }
    public static class SoundAPI
    {
        /// <summary>The stand-in sound engine plays no audio, so a bank has nothing to register.</summary>
        public static class SoundBanks
        {
            public static void Add(byte[] bank) { }
        }
    }
}
namespace R2API.Utils
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibility : System.Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }
}
