// Stand-in for the input library (Rewired): players, keyboard maps and their action element maps.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    /// <summary>A player's buttons: a held key fires the actions its keyboard map binds to the key's element, and the
    /// fixed mouse map fires PrimarySkill on Mouse0 and SecondarySkill on Mouse1.</summary>
    public class Player
    {
        internal KeyboardMap keyboardMap = new KeyboardMap();
        public bool GetButton(int actionId)
        {
            foreach (var key in Host.Devices.Held)
            {
                if (key == KeyCode.Mouse0 && actionId == RoR2.RewiredConsts.Action.PrimarySkill
                    || key == KeyCode.Mouse1 && actionId == RoR2.RewiredConsts.Action.SecondarySkill) return true;
                if (keyboardMap.maps.Any(m => m.actionId == actionId && m.elementIdentifierId == KeyboardMap.ElementId(key))) return true;
            }
            return false;
        }
    }

    public class KeyboardMap
    {
        internal readonly List<ActionElementMap> maps = new List<ActionElementMap>();
        int nextId = 1;
        internal KeyboardMap() { }
        public KeyboardMap(KeyboardMap source)
        {
            foreach (var m in source.maps) maps.Add(m.Copy());
            nextId = source.nextId;
        }
        /// <summary>The keyboard element a key sits on.</summary>
        internal static int ElementId(KeyCode key) => 1000 + (int)key;
        public IEnumerable<ActionElementMap> AllMaps => maps.ToArray();
        public void DeleteElementMapsWithAction(int actionId) => maps.RemoveAll(m => m.actionId == actionId);
        public bool DeleteElementMap(int elementMapId) => maps.RemoveAll(m => m.id == elementMapId) > 0;
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            if (keyCode == KeyCode.None) return false;
            maps.Add(ActionElementMap.For(nextId++, actionId, keyCode, axisContribution, modifierKeyFlags));
            return true;
        }
    }

    public class ActionElementMap
    {
        public int id { get; private set; }
        public int actionId { get; private set; }
        public int elementIdentifierId { get; private set; }
        public string elementIdentifierName { get; private set; }
        public ControllerElementType elementType { get; private set; }
        public KeyboardKeyCode keyboardKeyCode { get; private set; }
        public ModifierKey modifierKey1 { get; private set; }
        public ModifierKey modifierKey2 { get; private set; }
        public ModifierKey modifierKey3 { get; private set; }
        public Pole axisContribution { get; private set; }
        internal static ActionElementMap For(int id, int actionId, KeyCode key, Pole pole, ModifierKeyFlags flags)
        {
            var mods = new[] { ModifierKey.Control, ModifierKey.Alt, ModifierKey.Shift, ModifierKey.Command }
                .Where(k => (flags & (ModifierKeyFlags)(1 << ((int)k - 1))) != 0).Concat(new ModifierKey[3]).ToArray();
            return new ActionElementMap
            {
                id = id, actionId = actionId, elementIdentifierId = KeyboardMap.ElementId(key), elementIdentifierName = key.ToString(),
                elementType = ControllerElementType.Button, keyboardKeyCode = (KeyboardKeyCode)(int)key, axisContribution = pole,
                modifierKey1 = mods[0], modifierKey2 = mods[1], modifierKey3 = mods[2]
            };
        }
        internal ActionElementMap Copy() => (ActionElementMap)MemberwiseClone();
    }
    public enum ControllerElementType { Button = 1 }
    /// <summary>Values equal the engine's KeyCode values.</summary>
    public enum KeyboardKeyCode { None = 0 }
    /// <summary>
    /// Unlike Rewired, whose ModifierKey names 0 as None, this stub leaves 0 unnamed, so the unused
    /// modifier slots that ActionElementMap.For fills with new ModifierKey[3] hold an unnamed 0.
    /// </summary>
    public enum ModifierKey { Control = 1, Alt, Shift, Command }
    [System.Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }
    public enum Pole { Positive }
}
namespace RoR2.RewiredConsts
{
    /// <summary>The game's input action ids.</summary>
    public static class Action
    {
        public const int Jump = 4, Interact = 5, Equipment = 6, PrimarySkill = 7,
            SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10, Sprint = 18;
    }
}
