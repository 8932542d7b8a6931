// Stand-in for the game's UI: the HUD with its skill icons, the loadout panel and its rows, language labels.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    /// <summary>The player's HUD: one skill icon each for primary, secondary, utility and special, showing the skills of
    /// targetBodyObject.</summary>
    public class HUD : MonoBehaviour
    {
        public GameObject targetBodyObject;
        public SkillIcon[] skillIcons;
        void Awake() => On.RoR2.UI.HUD.Call_Awake(this, h => h.AwakeOrig());
        void AwakeOrig()
        {
            skillIcons = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(n =>
            {
                var go = new GameObject(n + "SkillIcon", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var icon = go.AddComponent<SkillIcon>();
                icon.iconImage = go.AddComponent<Image>();
                return icon;
            }).ToArray();
        }
        void Update()
        {
            var sl = targetBodyObject ? targetBodyObject.GetComponent<SkillLocator>() : null;
            var skills = sl ? new[] { sl.primary, sl.secondary, sl.utility, sl.special } : new GenericSkill[4];
            for (int i = 0; i < skillIcons.Length; i++) skillIcons[i].targetSkill = skills[i];
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;
        void Update()
        {
            // Only the icon sprite is refreshed here; the game's skill icon also keeps its
            // cooldown, stock and ready display up to date each frame.
            iconImage.sprite = targetSkill && targetSkill.skillDef ? targetSkill.skillDef.GetCurrentIcon(targetSkill) : null;
        }
    }

    /// <summary>The loadout panel of character select: a row for the skin, then one per skill slot shown in character select.</summary>
    public class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData
        {
            public BodyIndex bodyIndex;
        }
        public DisplayData currentDisplayData = new DisplayData { bodyIndex = BodyIndex.None };
        public readonly List<Row> rows = new List<Row>();

        public void Rebuild() => On.RoR2.UI.LoadoutPanelController.Call_Rebuild(this, p => p.RebuildOrig());
        void RebuildOrig()
        {
            foreach (var r in rows) DestroyImmediate(r.rowPanelTransform.gameObject);
            rows.Clear();
            var bodyIndex = currentDisplayData.bodyIndex;
            if (!BodyCatalog.GetBodyPrefab(bodyIndex)) return;
            rows.Add(Row.FromSkin(this, bodyIndex));
            var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            for (int i = 0; i < slots.Length; i++)
                if (!slots[i].hideInCharacterSelect) rows.Add(Row.FromSkillSlot(this, bodyIndex, i, slots[i]));
        }

        /// <summary>A row under the panel: its title, a label per choice, and what it writes to the profile's loadout.</summary>
        public class Row
        {
            public RectTransform rowPanelTransform;
            readonly BodyIndex bodyIndex;
            readonly int slotIndex;

            Row(LoadoutPanelController owner, BodyIndex bodyIndex, int slotIndex, string titleToken, IEnumerable<string> choiceTokens)
            {
                this.bodyIndex = bodyIndex;
                this.slotIndex = slotIndex;
                rowPanelTransform = (RectTransform)new GameObject("Row", typeof(RectTransform)).transform;
                rowPanelTransform.SetParent(owner.transform, false);
                Label("Title", titleToken);
                // Each choice gets only a text label; the game's loadout rows show a clickable
                // button with the choice's icon for each.
                foreach (var token in choiceTokens) Label("Choice", token);
            }
            void Label(string name, string token)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(rowPanelTransform, false);
                go.AddComponent<LanguageTextMeshController>().token = token;
            }

            public static Row FromSkin(LoadoutPanelController owner, BodyIndex bodyIndex)
                => On.RoR2.UI.LoadoutPanelController.Row.Call_FromSkin(owner, bodyIndex, (o, b) =>
                {
                    var msc = BodyCatalog.GetBodyPrefab(b).GetComponentInChildren<ModelSkinController>(true);
                    return new Row(o, b, -1, "LOADOUT_SKIN", ((msc ? msc.skins : null) ?? new SkinDef[0]).Select(s => s.nameToken));
                });

            public static Row FromSkillSlot(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
                => On.RoR2.UI.LoadoutPanelController.Row.Call_FromSkillSlot(owner, bodyIndex, skillSlotIndex, skillSlot, (o, b, i, s) =>
                {
                    var sl = s.GetComponent<SkillLocator>();
                    string kind = !sl ? "MISC" : s == sl.primary ? "PRIMARY" : s == sl.secondary ? "SECONDARY" : s == sl.utility ? "UTILITY" : s == sl.special ? "SPECIAL" : "MISC";
                    return new Row(o, b, i, "LOADOUT_SKILL_" + kind, s.skillFamily.variants.Select(v => v.skillDef.skillNameToken));
                });

            /// <summary>Picks choice `variant` of this row for the local user, as the row's buttons do.</summary>
            internal void Choose(int variant)
            {
                var profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
                if (profile == null) return;
                var loadout = new Loadout();
                profile.CopyLoadout(loadout);
                if (slotIndex < 0) loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, (uint)variant);
                else loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, slotIndex, (uint)variant);
                profile.SetLoadout(loadout);
            }
        }
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        /// <summary>
        /// Only the token is kept and no text is ever produced, unlike the game's component, which
        /// looks the token up in the current language and writes the result into its text label.
        /// </summary>
        public string token;
    }
}
