/*
 * Keeps the two extra-skill key bindings in each RoR2 profile's Rewired keyboard map working and
 * remembered. Before the game applies a profile's bindings, Check repairs any binding whose
 * element is not the one Rewired itself picks for the shown key. The first time a profile is seen
 * in a session, Check also restores the keys stored in that profile's BepInEx config entry, or
 * gives X and C when the entry is empty, but only for slots that still hold default bindings.
 * After any binding change, Remember repairs again and writes the current keys back, but only for
 * profiles that Check has already handled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace HiruzenMod
{
    // Keeps the extra skill keys usable. Keys are remembered per RoR2 profile and
    // restored while the profile's bindings are still unchosen; bindings whose
    // element no longer matches the shown key are repaired.
    public static class Inputs
    {
        const string Section = "Extra skill keys (managed automatically)";

        /// <summary>
        /// Holds the file names of profiles handled this session. The restore step runs once per
        /// profile, and Remember skips profiles not listed here, so it cannot overwrite stored keys
        /// before they have been restored.
        /// </summary>
        static readonly HashSet<string> checkedProfiles = new HashSet<string>();

        static void Log(string text) => Plugin.Log.LogInfo("HIRUZEN_KEYS " + text);

        public static void Install()
        {
            // Check runs before orig, so repaired or restored bindings are already in the map when
            // the game applies it; a failure is logged and swallowed so orig still runs.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); }
                catch (Exception e) { Plugin.Log.LogWarning("HIRUZEN_KEYS check skipped: " + e); }
                orig(self);
            };
            // Check raises this event itself after changing a map, so every change it makes also
            // reaches Remember and is written to config.
            RoR2.InputBindingDisplayController.onBindingsChanged += () =>
            {
                try
                {
                    foreach (var user in RoR2.LocalUserManager.readOnlyLocalUsersList) Remember(user.userProfile);
                }
                catch (Exception e) { Plugin.Log.LogWarning("HIRUZEN_KEYS remember skipped: " + e); }
            };
        }

        /// <summary>
        /// Index 0 is the first extra skill and index 1 the second; Unchosen, Check and the config
        /// string all rely on this order.
        /// </summary>
        static int[] Slots => new[] { ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId, ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId };

        /// <summary>
        /// An action can have several element maps, so this returns all of them as a separate list,
        /// which is empty when the action is unbound.
        /// </summary>
        static List<Rewired.ActionElementMap> Bindings(Rewired.KeyboardMap map, int action)
        {
            var result = new List<Rewired.ActionElementMap>();
            foreach (var m in map.AllMaps) if (m.actionId == action) result.Add(m);
            return result;
        }

        static KeyCode Key(Rewired.ActionElementMap m) => (KeyCode)m.keyboardKeyCode;

        // The element a key maps to, asked of Rewired itself through a throwaway
        // copy of the map; cached per key.
        static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();

        /// <summary>
        /// Rewired, not this code, decides which element a key should produce: the key is bound on
        /// a copy and the element Rewired chose is read back. The cache is keyed only by key code,
        /// so the first answer is reused for every action and profile.
        /// </summary>
        static int ExpectedId(Rewired.KeyboardMap map, int action, KeyCode key)
        {
            if (expectedId.TryGetValue((int)key, out int cached)) return cached;
            var probe = new Rewired.KeyboardMap(map);
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Rewired.Pole.Positive, key, Rewired.ModifierKeyFlags.None);
            // Stays -1 when Rewired creates no map for the action; Repair treats a negative id as
            // unknown and leaves the binding alone.
            int id = -1;
            foreach (var m in probe.AllMaps) if (m.actionId == action) { id = m.elementIdentifierId; break; }
            expectedId[(int)key] = id;
            return id;
        }

        /// <summary>
        /// Folds the three modifier fields into one flags value; None or any unlisted modifier adds
        /// nothing, and a repeated modifier sets the same bit again.
        /// </summary>
        static Rewired.ModifierKeyFlags Modifiers(Rewired.ActionElementMap m)
        {
            var flags = Rewired.ModifierKeyFlags.None;
            foreach (var key in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
            {
                switch (key)
                {
                    case Rewired.ModifierKey.Control: flags |= Rewired.ModifierKeyFlags.Control; break;
                    case Rewired.ModifierKey.Alt: flags |= Rewired.ModifierKeyFlags.Alt; break;
                    case Rewired.ModifierKey.Shift: flags |= Rewired.ModifierKeyFlags.Shift; break;
                    case Rewired.ModifierKey.Command: flags |= Rewired.ModifierKeyFlags.Command; break;
                    default: break;
                }
            }
            return flags;
        }

        // Every binding is still a default one: deliberate user choices are left alone.
        static bool Unchosen(Rewired.KeyboardMap map, int action, int slot)
        {
            var bindings = Bindings(map, action);
            // An unbound slot counts as unchosen, so Check may fill it.
            if (bindings.Count == 0) return true;
            int byDefault = (slot == 0 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill : ExtraSkillSlots.RewiredAction.SecondExtraSkill).DefaultKeyboardMap.elementIdentifierId;
            int expected = ExpectedId(map, action, slot == 0 ? KeyCode.Alpha1 : KeyCode.Alpha2);
            // A third accepted element id, derived from X or C by a fixed offset.
            int legacy = (int)(slot == 0 ? KeyCode.X : KeyCode.C) - 21;
            foreach (var m in bindings)
            {
                int e = m.elementIdentifierId;
                // One binding outside the three accepted ids is enough to treat the whole slot as
                // the user's own choice.
                if (e != byDefault && e != expected && e != legacy) return false;
            }
            return true;
        }

        // An element whose shown key is wrong still fires the key that produced it,
        // so it is replaced outright, with its modifiers.
        static bool Repair(Rewired.KeyboardMap map, int action)
        {
            bool changed = false;
            // Bindings returns a separate list, so deleting element maps from the map inside this
            // loop does not disturb the iteration.
            foreach (var m in Bindings(map, action))
            {
                if (m.elementType != Rewired.ControllerElementType.Button) continue;
                if (m.keyboardKeyCode == Rewired.KeyboardKeyCode.None) continue;
                KeyCode key = Key(m);
                int expected = ExpectedId(map, action, key);
                // Skips when Rewired gave no element for the key, or when the binding already
                // produces the expected one.
                if (expected < 0 || expected == m.elementIdentifierId) continue;
                Log("repair action " + action + ": shown " + key + " but element " + m.elementIdentifierId +
                    " (" + m.elementIdentifierName + ") fired; rebound to " + key);
                // Pole and modifiers are read before the delete so the new binding keeps them.
                var pole = m.axisContribution;
                var mods = Modifiers(m);
                map.DeleteElementMap(m.id);
                map.CreateElementMap(action, pole, key, mods);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Encodes only the first binding as "Key" or "Key:flags", with flags as an integer, for
        /// example "X" for X without modifiers; an unbound action gives "".
        /// </summary>
        static string Describe(Rewired.KeyboardMap map, int action)
        {
            var bindings = Bindings(map, action);
            if (bindings.Count == 0) return "";
            var first = bindings[0];
            var mods = Modifiers(first);
            return Key(first) + (mods == Rewired.ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        /// <summary>
        /// Reverses Describe. An empty string, an unknown key name, a bad modifier number or the
        /// None key all return false.
        /// </summary>
        static bool TryParse(string text, out KeyCode key, out Rewired.ModifierKeyFlags mods)
        {
            key = KeyCode.None;
            mods = Rewired.ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(':');
            try
            {
                key = (KeyCode)Enum.Parse(typeof(KeyCode), parts[0]);
                if (parts.Length > 1) mods = (Rewired.ModifierKeyFlags)int.Parse(parts[1]);
                return key != KeyCode.None;
            }
            catch { return false; }
        }

        // Never steals a key the profile already uses for something else.
        static bool Assign(Rewired.KeyboardMap map, int action, KeyCode key, Rewired.ModifierKeyFlags mods, string why)
        {
            // Any other action already using the same key with the same modifiers blocks the
            // assignment, and the current binding is kept.
            foreach (var m in map.AllMaps)
            {
                if (m.actionId == action) continue;
                if ((int)m.keyboardKeyCode == (int)key && Modifiers(m) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why + "): already used by action " +
                        m.actionId + "; keeping " + Describe(map, action));
                    return false;
                }
            }
            var bindings = Bindings(map, action);
            // Returns false when the slot already has exactly this single working binding, so no
            // save or event is triggered for a no-op.
            if (bindings.Count == 1 && Key(bindings[0]) == key && Modifiers(bindings[0]) == mods &&
                ExpectedId(map, action, key) == bindings[0].elementIdentifierId) return false;
            // All of the action's bindings are replaced by one positive binding.
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Rewired.Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        /// <summary>
        /// Bind returns the same entry for the same section and key, so this reads and writes one
        /// line per profile file name; the default "" marks a profile with nothing recorded.
        /// </summary>
        static ConfigEntry<string> Entry(RoR2.UserProfile profile) =>
            Plugin.Instance.Config.Bind(Section, "Profile " + profile.fileName, "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Hiruzen restores them if they are " +
                "lost). Delete the line to give this profile X and C again.");

        static void Check(RoR2.UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            var map = profile.keyboardMap;
            int[] slots = Slots;
            // The non-short-circuit | makes sure both slots are repaired even when the first one
            // changes.
            bool changed = Repair(map, slots[0]) | Repair(map, slots[1]);
            // HashSet.Add is true only on the first call for a name, so restoring runs once per
            // profile per session.
            if (checkedProfiles.Add(profile.fileName))
            {
                ConfigEntry<string> remembered = Entry(profile);
                // "X,C" splits into two parts, while "" yields a single empty part, so only a
                // two-part value counts as a stored choice.
                string[] parts = remembered.Value.Split(',');
                for (int i = 0; i < 2; i++)
                {
                    if (!Unchosen(map, slots[i], i)) continue;
                    // A stored part that does not parse, such as "" for a slot that was unbound
                    // when saved, restores nothing; defaults are given only when the whole entry
                    // is empty.
                    if (parts.Length == 2 && TryParse(parts[i], out KeyCode key, out var mods))
                        changed |= Assign(map, slots[i], key, mods, "restoring this profile's own choice");
                    else if (remembered.Value == "")
                        changed |= Assign(map, slots[i], i == 0 ? KeyCode.X : KeyCode.C, Rewired.ModifierKeyFlags.None, "first launch default");
                }
                // Written even when nothing changed, so after its first check the entry is no
                // longer empty and never gets first-launch defaults again.
                remembered.Value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, slots[0]) + " 2=" + Describe(map, slots[1]));
            }
            // Saving and raising the event happen only on a real change; the event also runs
            // Remember.
            if (changed)
            {
                profile.RequestEventualSave();
                RoR2.InputBindingDisplayController.onBindingsChanged?.Invoke();
            }
        }

        static void Remember(RoR2.UserProfile profile)
        {
            // Profiles not yet checked are skipped, so their stored keys survive until Check has
            // restored them.
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            var map = profile.keyboardMap;
            int[] slots = Slots;
            if (Repair(map, slots[0]) | Repair(map, slots[1])) profile.RequestEventualSave();
            ConfigEntry<string> remembered = Entry(profile);
            string now = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
            // Writes only when the encoded keys differ, which avoids a config write and log line
            // on every event.
            if (remembered.Value != now)
            {
                remembered.Value = now;
                Log("remembered profile " + profile.fileName + " extra skill keys " + now);
            }
        }
    }
}
