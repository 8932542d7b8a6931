/*
 * Adds a two-variant voice-language choice to a body's loadout and reports which language a body
 * or loadout has picked. Register builds the skill family and its inert skill defs, attaches a
 * hidden GenericSkill to the body prefab, records an Entry, and hooks the loadout panel once for
 * all bodies. Get and SlotIndex go through For, which matches a body to its Entry and finds the
 * skill slot index the first time it is needed. During each panel Rebuild, the skin and skill-slot
 * hooks record the rows being built, and Rebuild then moves the voice row next to the skin row.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using R2API;
using UnityEngine;

namespace HiruzenMod
{
    // A loadout row (hidden in character select) that picks the voice language: variant 0 = Japanese, variant 1 = English. The row is placed right after the skin row.
    public static class VoiceLoadout
    {
        /// <summary>
        /// Japanese matches variant 0 and English matches variant 1. Every unknown or unresolved
        /// case below falls back to Japanese.
        /// </summary>
        public enum Lang { Japanese, English }

        sealed class Entry
        {
            public GameObject prefab;
            public SkillFamily family;
            /// <summary>
            /// Stays -1 until For finds the slot whose family matches. While no slot matches it
            /// stays -1, and the search runs again on each call.
            /// </summary>
            public int slot = -1;
            public string titleToken;
        }
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Guards the three UI hooks, so a second Register call reuses them instead of attaching
        /// them twice.
        /// </summary>
        static bool hooked;

        // Adds the voice choice as an extra skill family on the body prefab.
        public static GenericSkill Register(GameObject bodyPrefab, string tokenPrefix, UnityEngine.Sprite japaneseIcon, UnityEngine.Sprite englishIcon, Action<SkillFamily> addFamily, Action<SkillDef> addSkillDef)
        {
            // Example: the prefix "Hiruzen" gives tokens such as HIRUZEN_VOICELOADOUT_TITLE and
            // HIRUZEN_VOICELOADOUT_JP_NAME.
            string pre = tokenPrefix.ToUpperInvariant() + "_VOICELOADOUT_";
            LanguageAPI.Add(pre + "TITLE", "Voices");
            LanguageAPI.Add(pre + "JP_NAME", "Japanese");
            LanguageAPI.Add(pre + "JP_DESC", "Japanese voice lines (Storm 4).");
            LanguageAPI.Add(pre + "EN_NAME", "English");
            LanguageAPI.Add(pre + "EN_DESC", "English voice lines (Storm 4).");
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + "VoiceLoadoutFamily";
            // The variant order is what Get depends on: index 1 is read as English and anything
            // else as Japanese.
            family.variants = new[] { Variant(Def(bodyPrefab.name + "VoiceJapanese", pre + "JP_NAME", pre + "JP_DESC", japaneseIcon, addSkillDef)), Variant(Def(bodyPrefab.name + "VoiceEnglish", pre + "EN_NAME", pre + "EN_DESC", englishIcon, addSkillDef)) };
            family.defaultVariantIndex = 0;
            addFamily(family);
            var gs = bodyPrefab.AddComponent<GenericSkill>();
            gs.skillName = "VoiceLoadout";
            gs._skillFamily = family;
            gs.hideInCharacterSelect = true;
            gs.loadoutTitleToken = pre + "TITLE";
            entries.Add(new Entry { prefab = bodyPrefab, family = family, titleToken = pre + "TITLE" });
            if (!hooked)
            {
                hooked = true;
                On.RoR2.UI.LoadoutPanelController.Row.FromSkin += FromSkin;
                On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlot += FromSkillSlot;
                On.RoR2.UI.LoadoutPanelController.Rebuild += Rebuild;
            }
            return gs;
        }

        static SkillFamily.Variant Variant(SkillDef d) { return new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false, null) }; }

        // Inert skill def: its stock requirement can never be met, so it never fires.
        static SkillDef Def(string name, string nameToken, string descToken, UnityEngine.Sprite icon, Action<SkillDef> add)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.skillName = name;
            d.name = name;
            d.skillNameToken = nameToken;
            d.skillDescriptionToken = descToken;
            d.icon = icon;
            d.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            d.activationStateMachineName = "Body";
            d.baseMaxStock = 1;
            d.rechargeStock = 0;
            d.baseRechargeInterval = 0f;
            d.requiredStock = 1000000;
            d.stockToConsume = 0;
            d.isCombatSkill = false;
            d.canceledFromSprinting = false;
            d.cancelSprintingOnActivation = false;
            d.fullRestockOnAssign = false;
            d.dontAllowPastMaxStocks = true;
            d.mustKeyPress = true;
            d.beginSkillCooldownOnSkillEnd = false;
            d.interruptPriority = EntityStates.InterruptPriority.Any;
            add(d);
            return d;
        }

        /// <summary>
        /// Matches the prefab by reference or, failing that, by name, so a same-named clone of the
        /// registered prefab still finds its entry. The first matching entry is returned.
        /// </summary>
        static Entry For(BodyIndex bodyIndex)
        {
            if (bodyIndex == BodyIndex.None) return null;
            var prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            if (!prefab) return null;
            foreach (var e in entries)
            {
                if (e.prefab != prefab && prefab.name != e.prefab.name) continue;
                if (e.slot < 0)
                {
                    var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                    // The loop does not stop at a match, so if several slots match, the last index
                    // wins.
                    for (int i = 0; i < slots.Length; i++) if (slots[i] && slots[i].skillFamily == e.family) e.slot = i;
                }
                return e;
            }
            return null;
        }

        public static int SlotIndex(BodyIndex bodyIndex)
        {
            var e = For(bodyIndex);
            return e != null ? e.slot : -1;
        }

        public static Lang Get(Loadout loadout, BodyIndex bodyIndex)
        {
            var e = For(bodyIndex);
            // Without a resolved slot or a loadout there is nothing to read, so the result
            // defaults to Japanese.
            if (e == null || e.slot < 0 || loadout == null) return Lang.Japanese;
            return loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, e.slot) == 1 ? Lang.English : Lang.Japanese;
        }

        public static Lang Get(CharacterBody body)
        {
            if (!body) return Lang.Japanese;
            var e = For(body.bodyIndex);
            if (e == null) return Lang.Japanese;
            // resolve from the master's loadout; without one, fall back to the body's own voice skill component.
            if (body.master && body.master.loadout != null && e.slot >= 0) return Get(body.master.loadout, body.bodyIndex);
            foreach (var gs in body.GetComponents<GenericSkill>())
                if (gs.skillFamily == e.family)
                    return gs.baseSkill == e.family.variants[1].skillDef ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }

        static RoR2.UI.LoadoutPanelController.Row lastSkinRow;
        /// <summary>
        /// Keeps the skin row built most recently, so Rebuild knows where to place the voice row.
        /// </summary>
        static RoR2.UI.LoadoutPanelController.Row FromSkin(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkin orig, RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex)
        {
            return lastSkinRow = orig(owner, bodyIndex);
        }

        static readonly List<RoR2.UI.LoadoutPanelController.Row> voiceRows = new List<RoR2.UI.LoadoutPanelController.Row>();

        // Remembers the stock row built for a voice slot and gives it our own title token.
        static RoR2.UI.LoadoutPanelController.Row FromSkillSlot(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkillSlot orig, RoR2.UI.LoadoutPanelController owner, BodyIndex bodyIndex, int slotIndex, GenericSkill slot)
        {
            var row = orig(owner, bodyIndex, slotIndex, slot);
            foreach (var e in entries)
            {
                if (!slot || slot.skillFamily != e.family) continue;
                voiceRows.Add(row);
                // Only labels whose token starts with LOADOUT_SKILL are retitled. Errors here are
                // swallowed, so a missing panel part does not stop the row from being returned.
                try { foreach (var l in row.rowPanelTransform.GetComponentsInChildren<RoR2.UI.LanguageTextMeshController>(true)) if (l.token != null && l.token.StartsWith("LOADOUT_SKILL")) l.token = e.titleToken; } catch { }
            }
            return row;
        }

        // After the stock rebuild, moves the voice row right after the skin row.
        static void Rebuild(On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig, RoR2.UI.LoadoutPanelController self)
        {
            // Both are reset before the stock rebuild because the hooks fill them while orig runs.
            // Afterwards they hold only this rebuild's rows.
            lastSkinRow = null;
            voiceRows.Clear();
            orig(self);
            try
            {
                var bi = self.currentDisplayData.bodyIndex;
                var entry = For(bi);
                if (entry == null || entry.slot < 0) return;
                RoR2.UI.LoadoutPanelController.Row voiceRow;
                if (voiceRows.Count == 0)
                {
                    // no row was built for the voice slot: build it directly from the body prefab slot.
                    var slots = RoR2.BodyCatalog.GetBodyPrefabSkillSlots(bi);
                    // This call goes through the FromSkillSlot hook, which records the new row in
                    // voiceRows, so the lookup just below finds it.
                    var synth = RoR2.UI.LoadoutPanelController.Row.FromSkillSlot(self, bi, entry.slot, slots[entry.slot]);
                    self.rows.Add(synth);
                }
                voiceRow = voiceRows.Count > 0 ? voiceRows[voiceRows.Count - 1] : null;
                if (voiceRow == null) return;
                // The row list and the on-screen order are moved separately: the list by inserting
                // after the skin row, the panel transforms by sibling index.
                if (lastSkinRow != null && self.rows.Contains(lastSkinRow))
                {
                    self.rows.Remove(voiceRow);
                    self.rows.Insert(self.rows.IndexOf(lastSkinRow) + 1, voiceRow);
                    int skinSib = lastSkinRow.rowPanelTransform.GetSiblingIndex();
                    int had = voiceRow.rowPanelTransform.GetSiblingIndex();
                    // Example: with the voice row at sibling 1 and skin at 3, taking the voice row
                    // out shifts skin to 2, so index 3 lands right after it. With the voice row at
                    // 5 and skin at 2, it moves to 3.
                    voiceRow.rowPanelTransform.SetSiblingIndex(had < skinSib ? skinSib : skinSib + 1);
                }
                // Logs the final sibling indices and the row count, so the placement can be
                // checked in the log.
                Plugin.Log.LogInfo("HIRUZEN_VOICELOADOUT row placed sibling=" + voiceRow.rowPanelTransform.GetSiblingIndex() + " skinSibling=" + (lastSkinRow != null ? lastSkinRow.rowPanelTransform.GetSiblingIndex() : -1) + " rows=" + self.rows.Count);
            }
            catch (Exception x) { Plugin.Log.LogError("VoiceLoadout row: " + x); }
        }
    }
}
