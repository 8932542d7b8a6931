// Stand-in for the hook events (On.*): each event wraps the game's method; hooks run as a chain around it.
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        static readonly List<hook_RecalculateStats> recalculateStats = new List<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
        // The game's method calls this with its own body as orig; the last hook added runs outermost.
        internal static void Call_RecalculateStats(global::RoR2.CharacterBody self, orig_RecalculateStats orig)
        {
            foreach (var h in recalculateStats.ToArray()) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }
    }
    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        static readonly List<hook_PreMove> preMove = new List<hook_PreMove>();
        public static event hook_PreMove PreMove { add => preMove.Add(value); remove => preMove.Remove(value); }
        internal static void Call_PreMove(global::RoR2.CharacterMotor self, float deltaTime, orig_PreMove orig)
        {
            foreach (var h in preMove.ToArray()) { var inner = orig; orig = (s, d) => h(inner, s, d); }
            orig(self, deltaTime);
        }

        public delegate bool orig_IsColliderValidForCollisions(global::RoR2.CharacterMotor self, Collider coll);
        public delegate bool hook_IsColliderValidForCollisions(orig_IsColliderValidForCollisions orig, global::RoR2.CharacterMotor self, Collider coll);
        static readonly List<hook_IsColliderValidForCollisions> isColliderValid = new List<hook_IsColliderValidForCollisions>();
        public static event hook_IsColliderValidForCollisions IsColliderValidForCollisions { add => isColliderValid.Add(value); remove => isColliderValid.Remove(value); }
        internal static bool Call_IsColliderValidForCollisions(global::RoR2.CharacterMotor self, Collider coll, orig_IsColliderValidForCollisions orig)
        {
            foreach (var h in isColliderValid.ToArray()) { var inner = orig; orig = (s, c) => h(inner, s, c); }
            return orig(self, coll);
        }
    }
}
