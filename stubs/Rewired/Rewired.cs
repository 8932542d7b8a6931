// Stand-in for the input library (Rewired): players, keyboard maps and their action element maps.
namespace Rewired
{
    public class Player { }
    public class KeyboardMap { }
    public class ActionElementMap { }
    public enum ControllerElementType { Axis, Button }
    public enum KeyboardKeyCode { None = 0 }
    public enum ModifierKey { None, Control, Alt, Shift, Command }
    [System.Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }
    public enum Pole { Positive, Negative }
}
namespace RoR2.RewiredConsts
{
    /// <summary>The game's input action ids.</summary>
    public static class Action
    {
        public const int MoveHorizontal = 0, MoveVertical = 1, Jump = 4, Interact = 5, Equipment = 6, PrimarySkill = 7,
            SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10, Sprint = 18;
    }
}
