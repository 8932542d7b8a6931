/*
 * Runs the summoner's two-form cycle: the server summons and recalls a separate master, and every
 * client turns a synced form value into skill overrides. EnmaSwap predicts the new form on the
 * authority and calls ServerDeploy or ServerRecall on the server. FixedUpdate then reapplies the
 * form each tick. On the server it also reverts to staff when the owner dies, or when the summon's
 * body is gone after a short grace. The form and a lockout counter travel through
 * OnSerialize/OnDeserialize, and a counter change makes the authority empty the extra slot.
 * EnmaSwapSkillDef reads the same controller to gate the swap and relabel it.
 */
using System.Collections.Generic;
using ExtraSkillSlots;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
    // ═══════════════════════════════════════════════════════════════════
    //  Monkey form: substitute body.
    //
    //    STAFF   Swap → Enma is summoned beside Hiruzen and the skill
    //            rows take the monkey overrides. Items may be copied to
    //            her and kept in sync while she is out.
    //    MONKEY  Swap again → Enma is recalled, her health fraction is
    //            banked for the next summon and staff form returns.
    //            A recall may grant a short empower (cooldown-gated).
    //    DOWN    If she dies: staff form, the extra slot is emptied
    //            and its recharge restarts.
    //
    //  Server owns the summon; Form and the lockout serial ride
    //  dirty-bit sync.
    // ═══════════════════════════════════════════════════════════════════
    public sealed class EnmaController : NetworkBehaviour
    {
        /// <summary>
        /// Registry of live controllers, added in OnEnable and removed in OnDisable, so it holds
        /// only enabled ones.
        /// </summary>
        public static readonly List<EnmaController> Instances = new List<EnmaController>();

        public enum Form : byte { Staff, Monkey }

        /// <summary>
        /// Server-decided form written in OnSerialize; every view except a predicting authority
        /// reads this one.
        /// </summary>
        Form syncForm;
        /// <summary>
        /// Together with predictUntil, holds the authority's locally flipped form, which
        /// CurrentForm prefers for 1.2 s after PredictForm so the swap acts before the server's
        /// form arrives.
        /// </summary>
        Form predicted;
        float predictUntil;
        /// <summary>
        /// The server increments this on each summon death, and clients compare it with
        /// seenLockSerial to notice a new lockout.
        /// </summary>
        uint lockSerial;
        uint seenLockSerial;
        /// <summary>
        /// Form the overrides were last set for, starting as staff, so ApplyForm can run every tick
        /// but changes overrides only when the form flips.
        /// </summary>
        bool appliedMonkey;

        CharacterBody body;
        CharacterMaster enma;
        /// <summary>
        /// Gives a fresh summon 2 s before FixedUpdate treats a missing body as gone.
        /// </summary>
        float deployGraceUntil;

        // Server: banked HP fraction (0..1) carried across swaps.
        float storedHealth = 1f;

        // Staff-form swap reward.
        public bool Empowered;
        /// <summary>
        /// Starts 10 s in the past so CanSwap is already true at spawn.
        /// </summary>
        public float LastSwap = -10f;
        public float LastAttackedAt = -10f;
        float empowerReadyAt;       //  reward cooldown
        float deployRewardReadyAt;  //  deploy reward cooldown (server)
        float empowerUntil;         //  safety expiry

        public CharacterBody LastAttacker;

        public CharacterBody EnmaBody
            => enma ? enma.GetBody() : null;

        /// <summary>
        /// True only where this body is controlled, which is the only place prediction applies.
        /// </summary>
        bool Authority => body && body.hasEffectiveAuthority;

        /// <summary>
        /// Example: after PredictForm(Monkey) at t=5, the authority reads Monkey until t=6.2, then
        /// syncForm. Other clients always read syncForm.
        /// </summary>
        public Form CurrentForm
            => Authority && Time.time < predictUntil ? predicted : syncForm;

        /// <summary>
        /// Swaps need 0.4 s between them, counted from the last PredictForm.
        /// </summary>
        public bool CanSwap => Time.time - LastSwap >= 0.4f;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void OnEnable()
        {
            Instances.Add(this);
        }

        void OnDisable()
        {
            Instances.Remove(this);
        }

        void Start()
        {
            ApplyForm();
        }

        /// <summary>
        /// Called on the authority when a swap starts. It stamps the swap time used by CanSwap and
        /// applies the overrides at once.
        /// </summary>
        public void PredictForm(Form f)
        {
            predicted = f;
            predictUntil = Time.time + 1.2f;
            LastSwap = Time.time;
            ApplyForm();
        }

        /// <summary>
        /// Sets the flag for 8 s unless the cooldown from the last grant is still running; a call
        /// during cooldown is ignored.
        /// </summary>
        public void GrantEmpower()
        {
            if (Time.time < empowerReadyAt)
            {
                return;
            }
            Empowered = true;
            empowerUntil = Time.time + 8f;
            empowerReadyAt = Time.time + Tuning.SwapRewardCooldown.Value;
        }

        /// <summary>
        /// One-shot read: returns true once, then clears the flag.
        /// </summary>
        public bool ConsumeEmpower()
        {
            if (!Empowered)
            {
                return false;
            }
            Empowered = false;
            return true;
        }

        // ── Server: summon / recall ─────────────────────────────────────

        public void ServerDeploy(Vector3 aimPoint)
        {
            // Server only, and a dead owner never summons.
            if (!NetworkServer.active || !body || !body.healthComponent.alive)
            {
                return;
            }
            if (enma && enma.GetBody())
            {
                // Already deployed: just (re)sync form.
                syncForm = Form.Monkey;
                SetDirtyBit(1);
                return;
            }

            // Spawns 1.2 m to the owner's right (up crossed with facing), raised 0.2 m. Uses world
            // right when there is no direction component.
            Vector3 right = body.characterDirection
                ? Vector3.Cross(Vector3.up, body.characterDirection.forward)
                : Vector3.right;
            Vector3 spot = body.footPosition + right * 1.2f + Vector3.up * 0.2f;

            var summon = new MasterSummon
            {
                masterPrefab = Plugin.EnmaMaster,
                position = spot,
                rotation = body.characterDirection
                    ? Util.QuaternionSafeLookRotation(body.characterDirection.forward)
                    : body.gameObject.transform.rotation,
                summonerBodyObject = gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = false,
                teamIndexOverride = body.teamComponent.teamIndex
            };
            // Item copying is optional and passes through CopyFilter.
            if (Tuning.EnmaInheritItems.Value && body.inventory)
            {
                summon.inventoryToCopy = body.inventory;
                summon.inventoryItemCopyFilter = CopyFilter;
            }
            enma = summon.Perform();
            // On failure syncForm stays unchanged, so an authority's predicted monkey form lapses
            // back after its 1.2 s window.
            if (!enma)
            {
                Plugin.Log.LogWarning("HIRUZEN_ENMA summon failed");
                return;
            }
            CharacterBody enmaBody = enma.GetBody();
            EnmaBrain brain = enmaBody
                ? enmaBody.GetComponent<EnmaBrain>()
                : null;

            // The deploy reward has its own cooldown, separate from the recall empower. The reward
            // flag and the banked health go to the summon's brain.
            bool reward = Time.time >= deployRewardReadyAt;
            if (reward)
            {
                deployRewardReadyAt = Time.time + Tuning.SwapRewardCooldown.Value;
            }
            if (brain)
            {
                brain.Init(body, this, aimPoint, reward, storedHealth);
            }

            //  Live item sync.
            if (body.inventory)
            {
                // Unsubscribing first keeps repeated deploys from stacking handlers.
                body.inventory.onInventoryChanged -= Resync;
                body.inventory.onInventoryChanged += Resync;
            }

            syncForm = Form.Monkey;
            deployGraceUntil = Time.time + 2f;
            SetDirtyBit(1);
            Fx.Emit(Fx.Smoke, spot + Vector3.up * 1f, 1.3f, spot, 0f);
            Plugin.Log.LogInfo(
                "HIRUZEN_ENMA deployed reward=" + reward +
                " health=" + storedHealth.ToString("0.00") +
                " items=" + (summon.inventoryToCopy != null));
        }

        /// <summary>
        /// Keeps only items that resolve to a definition and lack the excluded tag.
        /// </summary>
        static bool CopyFilter(ItemIndex i)
        {
            ItemDef def = ItemCatalog.GetItemDef(i);
            return def && !def.ContainsTag((ItemTag)13);
        }

        /// <summary>
        /// Re-copies the owner's inventory to the summon on every owner inventory change, while she
        /// exists and inheritance is on.
        /// </summary>
        void Resync()
        {
            if (!NetworkServer.active || !enma || !enma.inventory
                || !body || !body.inventory || !Tuning.EnmaInheritItems.Value)
            {
                return;
            }
            enma.inventory.CopyItemsFrom(body.inventory, CopyFilter);
        }

        public void ServerRecall(bool smoke = true)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            if (enma)
            {
                CharacterBody enmaBody = enma.GetBody();
                if (enmaBody)
                {
                    // Banks her combined health fraction, clamped to 0..1, for the next summon.
                    storedHealth = Mathf.Clamp01(enmaBody.healthComponent.combinedHealthFraction);
                    if (smoke)
                    {
                        Fx.Emit(Fx.Smoke, enmaBody.corePosition, 1.4f, enmaBody.corePosition, 0f);
                    }
                }
                // DestroyBody + Destroy, not master.TrueKill().
                enma.DestroyBody();
                NetworkServer.Destroy(enma.gameObject);
                enma = null;
            }
            // Marks dirty only on an actual change.
            if (syncForm != Form.Staff)
            {
                syncForm = Form.Staff;
                SetDirtyBit(1);
            }
            if (smoke && body)
            {
                Fx.Emit(Fx.CastFlash, body.corePosition + Vector3.up * 0.3f, 2.2f, body.corePosition, 0f, new Color(1f, 0.85f, 0.5f, 1f));
            }
        }

        /// <summary>
        /// Called when the summon dies. It resets the bank to full, returns to staff and bumps the
        /// lockout counter, unlike a recall, which keeps her health.
        /// </summary>
        public void ServerEnmaDown(Vector3 where)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            enma = null;
            storedHealth = 1f;
            syncForm = Form.Staff;
            // Incrementing rather than setting makes every death a visible change for clients.
            lockSerial++;
            SetDirtyBit(1);
            Fx.Emit(Fx.Smoke, where, 1.6f, where, 0f);
            if (body)
            {
                Fx.Emit(Fx.CastFlash, body.corePosition, 2.4f, body.corePosition, 0f, new Color(1f, 0.85f, 0.5f, 1f));
            }
            // Authority applies immediately; the lock serial reaches
            // other clients through serialization.
            if (Authority)
            {
                ApplyLockout();
            }
            Plugin.Log.LogInfo("HIRUZEN_ENMA down: staff returns, C locked");
        }

        /// <summary>
        /// Empties the extra second slot and zeroes its recharge timer so it recharges from the
        /// start. It also drops prediction so CurrentForm falls back to syncForm, and marks the
        /// serial as handled.
        /// </summary>
        void ApplyLockout()
        {
            var locator = GetComponent<ExtraSkillLocator>();
            GenericSkill recall = locator ? locator.extraSecond : null;
            if (!recall)
            {
                return;
            }
            recall.stock = 0;
            recall.rechargeStopwatch = 0f;
            predictUntil = 0f;
            seenLockSerial = lockSerial;
            ApplyForm();
        }

        // ── Form application (runs on every client) ─────────────────────

        void ApplyForm()
        {
            if (!body || !body.skillLocator)
            {
                return;
            }

            bool monkey = CurrentForm == Form.Monkey;
            SkillLocator loc = body.skillLocator;
            // Same form as last applied: nothing to change, which keeps the per-tick call cheap.
            if (monkey == appliedMonkey)
            {
                return;
            }

            // Utility (Vault or Feint) persists stock/recharge across the
            // override swap.
            GenericSkill utilSlot = loc.utility;
            // Captures utility stock and recharge timer before the override changes the skill, so
            // they can be restored after.
            bool persist = utilSlot && (
                utilSlot.skillDef == SkillSetup.Vault
                || utilSlot.skillDef == SkillSetup.Feint);
            int stock = persist ? utilSlot.stock : 0;
            float stopwatch = persist ? utilSlot.rechargeStopwatch : 0f;

            if (monkey)
            {
                // Overrides are keyed by this controller, so the matching Unset removes only its
                // own.
                loc.primary.SetSkillOverride(
                    this, SkillSetup.Shuriken, GenericSkill.SkillOverridePriority.Upgrade);
                utilSlot.SetSkillOverride(
                    this, SkillSetup.Feint, GenericSkill.SkillOverridePriority.Upgrade);
            }
            else
            {
                loc.primary.UnsetSkillOverride(
                    this, SkillSetup.Shuriken, GenericSkill.SkillOverridePriority.Upgrade);
                utilSlot.UnsetSkillOverride(
                    this, SkillSetup.Feint, GenericSkill.SkillOverridePriority.Upgrade);
            }

            // Restores only if the resulting skill is still Vault or Feint.
            if (persist &&
                (utilSlot.skillDef == SkillSetup.Vault || utilSlot.skillDef == SkillSetup.Feint))
            {
                utilSlot.stock = stock;
                utilSlot.rechargeStopwatch = stopwatch;
            }

            appliedMonkey = monkey;
            // The form change affects stats, so they are recomputed.
            body.MarkAllStatsDirty();
        }

        void FixedUpdate()
        {
            ApplyForm();

            // The empower ends on leaving staff form or at its 8 s expiry.
            if (Empowered && (CurrentForm != Form.Staff || Time.time > empowerUntil))
            {
                Empowered = false;
            }

            //  Banked health refills slowly while in staff form.
            if (NetworkServer.active && body && syncForm == Form.Staff && storedHealth < 1f)
            {
                // Example: from 0.5 the bank refills at 0.08 per second, reaching full after 6.25
                // s.
                storedHealth = Mathf.Min(1f, storedHealth + 0.08f * Time.fixedDeltaTime);
            }

            if (!NetworkServer.active || !body)
            {
                return;
            }
            // A dead owner pulls the summon back without smoke.
            if (!body.healthComponent.alive)
            {
                if (enma || syncForm != Form.Staff)
                {
                    ServerRecall(false);
                }
                return;
            }

            // After the grace, monkey form without a living summon body reverts to staff with no
            // lockout and no health reset.
            if (syncForm == Form.Monkey && Time.time > deployGraceUntil)
            {
                CharacterBody enmaBody = enma ? enma.GetBody() : null;
                if (!enmaBody)
                {
                    enma = null;
                    syncForm = Form.Staff;
                    SetDirtyBit(1);
                }
            }
        }

        /// <summary>
        /// Removing the owner also removes the summon and the inventory hook.
        /// </summary>
        void OnDestroy()
        {
            if (NetworkServer.active && enma)
            {
                // DestroyBody + Destroy, never TrueKill.
                enma.DestroyBody();
                NetworkServer.Destroy(enma.gameObject);
                enma = null;
            }
            if (body && body.inventory)
            {
                body.inventory.onInventoryChanged -= Resync;
            }
        }

        // ── Network sync ────────────────────────────────────────────────

        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            // Always writes both fields and reports dirty, whatever the bits; OnDeserialize reads
            // them in this order.
            w.Write((byte)syncForm);
            w.Write(lockSerial);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            syncForm = (Form)r.ReadByte();
            uint serial = r.ReadUInt32();
            // On the initial snapshot the serial counts as seen, so a late joiner does not replay
            // an old lockout.
            if (initial)
            {
                seenLockSerial = serial;
            }
            lockSerial = serial;
            // A bump is only meaningful on the authority client.
            if (lockSerial != seenLockSerial && Authority)
            {
                ApplyLockout();
            }
            seenLockSerial = lockSerial;
            ApplyForm();
        }
    }

    // Swap slot: gated like the swap, icon/labels swapped in monkey form.
    public sealed class EnmaSwapSkillDef : SkillDef
    {
        public Sprite recallIcon;
        public string recallName;
        public string recallDesc;

        /// <summary>
        /// Looks up the controller on the skill's object, giving null for a null skill.
        /// </summary>
        static EnmaController C(GenericSkill s)
        {
            return s ? s.GetComponent<EnmaController>() : null;
        }

        /// <summary>
        /// Without a controller the swap can never run; with one it also needs the 0.4 s spacing.
        /// </summary>
        public override bool CanExecute(GenericSkill s)
        {
            EnmaController c = C(s);
            return c && c.CanSwap && base.CanExecute(s);
        }

        public override bool IsReady(GenericSkill s)
        {
            EnmaController c = C(s);
            return c && c.CanSwap && base.IsReady(s);
        }

        bool Monkey(GenericSkill s)
        {
            EnmaController c = C(s);
            return c && c.CurrentForm == EnmaController.Form.Monkey;
        }

        /// <summary>
        /// In monkey form shows the recall icon (when one is set), name and description instead of
        /// the base ones.
        /// </summary>
        public override Sprite GetCurrentIcon(GenericSkill s)
            => Monkey(s) && recallIcon ? recallIcon : base.GetCurrentIcon(s);

        public override string GetCurrentNameToken(GenericSkill s)
            => Monkey(s) ? recallName : base.GetCurrentNameToken(s);

        public override string GetCurrentDescriptionToken(GenericSkill s)
            => Monkey(s) ? recallDesc : base.GetCurrentDescriptionToken(s);
    }
}
