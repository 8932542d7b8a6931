// Stand-in for the hook events (On.*): each event wraps the game's method; hooks run as a chain around it,
// the last hook added outermost.
using System.Collections.Generic;
using RoR2;

namespace On.EntityStates
{
    /// <summary>Present so the namespace exists for a using directive.</summary>
    internal static class GenericCharacterMain { }
}
namespace On.RoR2
{
    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        static readonly List<hook_ApplyUserProfileBindingsToRewiredPlayer> apply = new List<hook_ApplyUserProfileBindingsToRewiredPlayer>();
        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer { add => apply.Add(value); remove => apply.Remove(value); }
        /// <summary>
        /// Hooks run only when this method is called with the game's method passed as orig.
        /// MonoMod's generated hook events instead detour the method itself, so every call to it
        /// goes through them. The loop wraps a snapshot of the list, so a hook added or removed
        /// while the chain runs takes effect on the next call.
        /// </summary>
        internal static void Call_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self, orig_ApplyUserProfileBindingsToRewiredPlayer orig)
        {
            foreach (var h in apply.ToArray()) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }
    }
}
namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        static readonly List<hook_Awake> awake = new List<hook_Awake>();
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
        internal static void Call_Awake(global::RoR2.UI.HUD self, orig_Awake orig)
        {
            foreach (var h in awake.ToArray()) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }
    }

    public static class LoadoutPanelController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.LoadoutPanelController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self);
        static readonly List<hook_Rebuild> rebuild = new List<hook_Rebuild>();
        public static event hook_Rebuild Rebuild { add => rebuild.Add(value); remove => rebuild.Remove(value); }
        internal static void Call_Rebuild(global::RoR2.UI.LoadoutPanelController self, orig_Rebuild orig)
        {
            foreach (var h in rebuild.ToArray()) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }

        public static class Row
        {
            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkin(global::RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkin(orig_FromSkin orig, global::RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex);
            static readonly List<hook_FromSkin> fromSkin = new List<hook_FromSkin>();
            public static event hook_FromSkin FromSkin { add => fromSkin.Add(value); remove => fromSkin.Remove(value); }
            internal static global::RoR2.UI.LoadoutPanelController.Row Call_FromSkin(global::RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex, orig_FromSkin orig)
            {
                foreach (var h in fromSkin.ToArray()) { var inner = orig; orig = (o, b) => h(inner, o, b); }
                return orig(owner, bodyIndex);
            }

            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkillSlot(global::RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkillSlot(orig_FromSkillSlot orig, global::RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot);
            static readonly List<hook_FromSkillSlot> fromSkillSlot = new List<hook_FromSkillSlot>();
            public static event hook_FromSkillSlot FromSkillSlot { add => fromSkillSlot.Add(value); remove => fromSkillSlot.Remove(value); }
            internal static global::RoR2.UI.LoadoutPanelController.Row Call_FromSkillSlot(global::RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot, orig_FromSkillSlot orig)
            {
                foreach (var h in fromSkillSlot.ToArray()) { var inner = orig; orig = (o, b, i, s) => h(inner, o, b, i, s); }
                return orig(owner, bodyIndex, skillSlotIndex, skillSlot);
            }
        }
    }
}
