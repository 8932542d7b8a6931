// Stand-in for the modding API (R2API): prefab cloning, language tokens, sound banks, stat hooks.
namespace R2API
{
    public static class PrefabAPI { }
    public static class LanguageAPI { }
    public static class SoundAPI { }
}
namespace R2API.Utils
{
    public sealed class NetworkCompatibility : System.Attribute { }
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
}
