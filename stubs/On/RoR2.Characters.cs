// Stand-in for the hook events (On.*): each event wraps the game's method; hooks run as a chain around it.
namespace On.RoR2
{
    public static class CharacterBody { }
    public static class CharacterMotor { }
}
