/*
 * Builds every skill definition for the character and attaches them to its body prefab. Make
 * creates a single-stock SkillDef, registers its name and description tokens, and adds it to
 * Plugin.Skills; Build then adjusts each def and places it through Assign, which wraps it in a
 * one-variant SkillFamily written straight into the GenericSkill. The five elements each get a
 * real def on its own hidden GenericSkill and a proxy def; proxy 0 sits in the secondary slot and
 * keeps its element index and its real def. Cycle and the Enma swap go into two extra slots
 * provided by ExtraSkillLocator. The static fields are filled only when Build runs.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HiruzenMod
{
    public static class SkillSetup
    {
        /// <summary>
        /// Filled by Build and indexed by element 0 to 4; Proxies[e].real always points at Real[e].
        /// </summary>
        public static ElementProxySkillDef[] Proxies = new ElementProxySkillDef[5];
        public static SkillDef[] Real = new SkillDef[5];
        /// <summary>
        /// The cooldown, name, description, icon and state arrays share one index order (water,
        /// lightning, wind, fire, earth), which is also the element number stored in each proxy and
        /// used for the hidden slots.
        /// </summary>
        static readonly float[] Cooldowns = { 12f, 6f, 8f, 10f, 14f };
        static readonly string[] Names =
        {
            "Water Style: Crushing Vortex",
            "Lightning Style: Thunderclap Stream",
            "Wind Style: Vacuum Barrage",
            "Fire Style: Dragon Flame Bombs",
            "Earth Style: Massive Earth Wall",
        };
        static readonly string[] Descs =
        {
            "Water gathers at the aimed point and spirals up into a vortex that <style=cIsUtility>pulls enemies in</style> and crushes for <style=cIsDamage>4x120%</style>, then collapses into a <style=cIsDamage>500%</style> burst. Applies <style=cIsUtility>Soaked</style>.",
            "Thrust a jagged discharge at the target for <style=cIsDamage>600%</style> that <style=cIsUtility>staggers</style>, then branches to <style=cIsDamage>3</style> nearby enemies for <style=cIsDamage>300%</style>. Against <style=cIsUtility>Soaked</style> enemies: up to <style=cIsDamage>8</style> branches and <style=cIsDamage>+50%</style> damage. Striking a Crushing Vortex <style=cIsUtility>electrifies</style> it.",
            "Two waves of compressed-air blades burst out in every direction, a low ring and then a high fan, cutting enemies on the ground and in the air. Each wave hits an enemy once for <style=cIsDamage>350%</style> with <style=cIsUtility>knockback</style> and <style=cIsUtility>stun</style>. Leaves a brief <style=cIsUtility>Gale</style>.",
            "Breathe a sustained torrent of fire for 4s, aimable as you go. It burns hotter the longer it lasts: up to <style=cIsDamage>1800%</style> and <style=cIsDamage>ignite</style>. Through a <style=cIsUtility>Gale</style> it becomes a <style=cIsDamage>Flame Front</style>; on an Earth Wall it makes the wall <style=cIsDamage>molten</style>.",
            "Spew a stream of mud that raises an enormous wall of earth and stone ahead for 10s: <style=cIsDamage>400%</style> and <style=cIsUtility>stagger</style> as it erupts. It <style=cIsUtility>blocks enemies and deletes enemy projectiles</style>; you and your allies pass through it.",
        };
        /// <summary>
        /// Also used as def keys: proxies use the bare name ("water") and real defs use
        /// "element_water", so the two sets of tokens do not collide.
        /// </summary>
        static readonly string[] IconNames = { "water", "lightning", "wind", "fire", "earth" };
        static readonly Type[] States =
        {
            typeof(WaterCast), typeof(LightningCast), typeof(WindCast), typeof(FireBreath), typeof(EarthCast),
        };

        public static SkillDef Staff, Shuriken, Vault, Feint, FiveStyle;
        public static CycleSkillDef Cycle;
        public static EnmaSwapSkillDef Swap;

        /// <summary>
        /// Tokens come from the key: "staff" gives HIRUZEN_SKILL_STAFF and
        /// HIRUZEN_SKILL_STAFF_DESC. Each def starts with one charge that is required, used and
        /// recharged one at a time, runs as a combat skill at Skill priority, cancels sprint, and
        /// allows holding the key; callers override what differs.
        /// </summary>
        static T Make<T>(string key, string title, string description, Type state, string machine,
                         float cooldown, string icon) where T : SkillDef
        {
            var d = (T)ScriptableObject.CreateInstance(typeof(T));
            // skillName is also the name of the viewable node that Assign creates for the def.
            d.name = d.skillName = "Hiruzen_" + key;
            d.skillNameToken = "HIRUZEN_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new EntityStates.SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = 1;
            d.rechargeStock = 1;
            d.requiredStock = 1;
            d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            // Every def made here is registered, including the proxies and the real element defs.
            Plugin.Skills.Add(d);
            return d;
        }

        public static void Build(GameObject body)
        {
            // Keyword definitions for the game's <style=cKeyword*> descriptions.
            LanguageAPI.Add("HIRUZEN_KEYWORD_SOAKED", "<style=cKeywordName>Soaked</style><style=cSub>Drenched for 6s. Lightning branches further between Soaked enemies and deals +50% damage to them. Never reduces burn damage.</style>");
            LanguageAPI.Add("HIRUZEN_KEYWORD_GALE", "<style=cKeywordName>Gale</style><style=cSub>A swirling wind zone left for ~2s. Fire passing through it widens into a Flame Front: wider, longer, +25% damage.</style>");
            LanguageAPI.Add("HIRUZEN_KEYWORD_WALL", "<style=cKeywordName>Earth Wall</style><style=cSub>Blocks enemies and their projectiles, never you or your allies. Fire superheats it: the wall turns molten and burns enemies near it.</style>");
            LanguageAPI.Add("HIRUZEN_KEYWORD_SWAP", "<style=cKeywordName>Swap Rewards</style><style=cSub>Recalling Enma turns your next staff attack into an empowered Colossal Slam. Deploying Enma makes him leap in with a 400% slam.</style>");

            // Staff is reserved for M1.
            Staff = Make<SkillDef>("staff", "Adamantine Staff",
                "Enma's staff stretches and grows as you strike: <style=cIsDamage>200%</style> diagonal blow, " +
                "<style=cIsDamage>220%</style> extending sweep, <style=cIsDamage>260%</style> telescoping thrust " +
                "that reaches flying foes ~13 m away, then a <style=cIsDamage>500%</style> colossal slam that " +
                "<style=cIsUtility>staggers</style>.", typeof(StaffCombo), "Weapon", 0f, "staff");
            // With no stock needed or used and a zero cooldown, the staff can be used freely, and
            // Any priority lets any other state cut a swing short.
            Staff.stockToConsume = 0;
            Staff.requiredStock = 0;
            Staff.interruptPriority = InterruptPriority.Any;
            Staff.cancelSprintingOnActivation = true;
            Staff.keywordTokens = new[] { "HIRUZEN_KEYWORD_SWAP" };
            Shuriken = Make<SkillDef>("shuriken", "Shuriken Shadow Clone",
                "Throw a giant fuma shuriken that multiplies into a spinning barrage. Each enemy struck takes " +
                "<style=cIsDamage>200%</style> once per throw.", typeof(ShurikenBarrage), "Weapon", 0f, "shuriken");
            // Uses the same free-use, interruptible setup as the staff.
            Shuriken.stockToConsume = 0;
            Shuriken.requiredStock = 0;
            Shuriken.interruptPriority = InterruptPriority.Any;

            // Each element gets two defs with the same text, state, cooldown and icon: the real
            // one that keeps the cooldown and the proxy shown in the secondary slot.
            for (int e = 0; e < 5; e++)
            {
                Real[e] = Make<SkillDef>("element_" + IconNames[e], Names[e], Descs[e], States[e], "Weapon",
                    Cooldowns[e], IconNames[e]);
                var p = Make<ElementProxySkillDef>(IconNames[e], Names[e], Descs[e], States[e], "Weapon",
                    Cooldowns[e], IconNames[e]);
                p.element = e;
                p.real = Real[e];
                // Elements 0 and 1 get Soaked, 2 and 3 get Gale, and 4 gets Wall; fire (3), for
                // example, shows the Gale keyword.
                p.keywordTokens = e <= 1 ? new[] { "HIRUZEN_KEYWORD_SOAKED" } :
                                  e <= 3 ? new[] { "HIRUZEN_KEYWORD_GALE" } : new[] { "HIRUZEN_KEYWORD_WALL" };
                Proxies[e] = p;
            }

            Vault = Make<SkillDef>("vault", "Adamantine Pole Vault",
                "Plant the staff and it extends, launching you up and forward. <style=cIsUtility>Hold</style> to " +
                "extend it farther for a higher, longer vault. Shares its cooldown with Shadow Clone Feint.",
                typeof(PoleVault), "Body", 6f, "vault");
            Vault.cancelSprintingOnActivation = false;
            Vault.isCombatSkill = false;
            // mustKeyPress means holding the button does not retrigger the vault; a fresh press is
            // needed.
            Vault.mustKeyPress = true;
            Feint = Make<SkillDef>("feint", "Shadow Clone Feint",
                "Dash in your movement direction. A Shadow Clone stays behind for 1.5s and <style=cIsUtility>draws " +
                "enemy attention</style>. Enma keeps fighting. Shares its cooldown with Pole Vault.",
                typeof(Feint), "Body", 6f, "feint");
            Feint.cancelSprintingOnActivation = false;
            Feint.isCombatSkill = false;
            Feint.mustKeyPress = true;
            FiveStyle = Make<SkillDef>("fivestyle", "Five-Style Massive Combo",
                "Four Shadow Clones join you: Fire, Water, Wind, Earth and Lightning strike the target for " +
                "<style=cIsDamage>5x700%</style>, then converge in a <style=cIsDamage>1500%</style> detonation. You " +
                "can move again once the seals are done.", typeof(FiveStyleCast), "Weapon", 25f, "fivestyle");
            // PrioritySkill stops ordinary Skill-priority states from interrupting the combo.
            FiveStyle.interruptPriority = InterruptPriority.PrioritySkill;
            FiveStyle.mustKeyPress = true;

            Cycle = Make<CycleSkillDef>("cycle", "Cycle Element",
                "Cycle to the next chakra nature: <style=cIsUtility>Water > Lightning > Wind > Fire > Earth</style>. " +
                "Each keeps its own cooldown. Never interrupts a cast.", typeof(CycleElement), "Element", 0f, "cycle");
            // Needs and uses no stock, so cycling is never blocked by a cooldown.
            Cycle.stockToConsume = 0;
            Cycle.requiredStock = 0;
            Cycle.isCombatSkill = false;
            Cycle.mustKeyPress = true;
            Cycle.interruptPriority = InterruptPriority.Any;
            Cycle.cancelSprintingOnActivation = false;
            Swap = Make<EnmaSwapSkillDef>("enma", "Summon: Enma",
                "Enma leaps out of the staff with a <style=cIsDamage>400%</style> slam and fights at your side. You " +
                "throw shuriken instead of swinging the staff.", typeof(EnmaSwap), "Enma", 8f, "enma");
            // A charge has to be present to swap, but activating uses none.
            Swap.stockToConsume = 0;
            Swap.requiredStock = 1;
            Swap.isCombatSkill = false;
            Swap.mustKeyPress = true;
            Swap.interruptPriority = InterruptPriority.Any;
            Swap.cancelSprintingOnActivation = false;
            Swap.keywordTokens = new[] { "HIRUZEN_KEYWORD_SWAP" };
            // These recall fields are set only on EnmaSwapSkillDef; their tokens are registered
            // just below.
            Swap.recallIcon = Media.Icon("recall");
            Swap.recallName = "HIRUZEN_SKILL_RECALL";
            Swap.recallDesc = "HIRUZEN_SKILL_RECALL_DESC";
            R2API.LanguageAPI.Add("HIRUZEN_SKILL_RECALL", "Recall: Adamantine Staff");
            R2API.LanguageAPI.Add("HIRUZEN_SKILL_RECALL_DESC",
                "Enma returns as the staff from any distance. Your next staff attack becomes an empowered " +
                "<style=cIsDamage>1000%</style> Colossal Slam. If Enma falls, he returns on his own and this is " +
                "locked for 8s.");

            // The body must already carry a SkillLocator with a passive skill entry, which is
            // switched on and filled in here.
            var skills = body.GetComponent<SkillLocator>();
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.skillNameToken = "HIRUZEN_PASSIVE";
            skills.passiveSkill.skillDescriptionToken = "HIRUZEN_PASSIVE_DESC";
            skills.passiveSkill.icon = Media.Icon("portrait");
            R2API.LanguageAPI.Add("HIRUZEN_PASSIVE", "The Professor");
            R2API.LanguageAPI.Add("HIRUZEN_PASSIVE_DESC", "Holding the Adamantine Staff grants <style=cIsUtility>+30 armor</style>. X cycles between five chakra natures for M2, each on its own cooldown. C swaps between the staff and Monkey King Enma.");

            Assign(skills.primary, Staff, "Primary");
            // The secondary starts on proxy 0, the water element.
            Assign(skills.secondary, Proxies[0], "Secondary");
            Assign(skills.utility, Vault, "Utility");
            Assign(skills.special, FiveStyle, "Special");

            // Five real element skills with individual cooldowns; the secondary
            // slot shows whichever one is current.
            for (int e = 0; e < 5; e++)
            {
                // One hidden GenericSkill per element, named by ElementController.SkillName, holds
                // that element's real def so each element keeps its own cooldown.
                var gs = body.AddComponent<GenericSkill>();
                gs.skillName = ElementController.SkillName(e);
                gs.hideInCharacterSelect = true;
                Assign(gs, Real[e], "Element" + (Element)e);
            }

            // Two extra slots for cycling and Enma.
            var extra = body.AddComponent<ExtraSkillSlots.ExtraSkillLocator>();
            extra.extraFirst = body.AddComponent<GenericSkill>();
            extra.extraSecond = body.AddComponent<GenericSkill>();
            extra.extraFirst.skillName = "HiruzenCycle";
            extra.extraSecond.skillName = "HiruzenEnma";
            Assign(extra.extraFirst, Cycle, "Cycle");
            Assign(extra.extraSecond, Swap, "Enma");

            // The callbacks send the voice families and defs into the same plugin lists as the
            // other skills.
            VoiceLoadout.Register(body, "HIRUZEN", Media.Icon("voice_jp"), Media.Icon("voice_en"),
                f => Plugin.Families.Add(f), d => Plugin.Skills.Add(d));
        }

        /// <summary>
        /// Builds a one-variant family named "HiruzenFamily" plus the slot string and writes it
        /// into the non-public _skillFamily field through reflection, then records it in
        /// Plugin.Families.
        /// </summary>
        static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "HiruzenFamily" + slot;
            fam.variants = new[] { new SkillFamily.Variant { skillDef = d,
                viewableNode = new RoR2.ViewablesCatalog.Node(d.skillName, false, null) } };
            var field = typeof(GenericSkill).GetField("_skillFamily",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            field.SetValue(s, fam);
            Plugin.Families.Add(fam);
        }
    }
}
