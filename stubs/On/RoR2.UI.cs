// Stand-in for the hook events (On.*): each event wraps the game's method; hooks run as a chain around it.
namespace On
{
    /// <summary>Present so the namespace exists for a using directive.</summary>
    internal static class HookChain { }
}
namespace On.EntityStates
{
    /// <summary>Present so the namespace exists for a using directive.</summary>
    internal static class GenericCharacterMain { }
}
namespace On.RoR2
{
    public static class LocalUser { }
}
namespace On.RoR2.UI
{
    public static class HUD { }
    public static class LoadoutPanelController { }
}
