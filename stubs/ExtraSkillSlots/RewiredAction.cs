// Stand-in for the extra-skill-slots mod: the input actions of the extra slots and their default keys.
using Rewired;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class RewiredAction
    {
        public static readonly RewiredAction FirstExtraSkill = new RewiredAction(100, KeyCode.Alpha1),
            SecondExtraSkill = new RewiredAction(101, KeyCode.Alpha2);
        public int ActionId { get; }
        public ActionElementMap DefaultKeyboardMap { get; }
        RewiredAction(int actionId, KeyCode key)
        {
            ActionId = actionId;
            DefaultKeyboardMap = ActionElementMap.For(0, actionId, key, Pole.Positive, ModifierKeyFlags.None);
        }
    }
}
