// Stand-in for the game: character bodies, teams, models, hurtboxes and the helpers around them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using R2API;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags : uint { IgnoreFallDamage = 1 }

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public bool isChampion, isBoss;
        public float baseMaxHealth = 100, levelMaxHealth = 30, baseRegen = 1, levelRegen = 0.2f, baseDamage = 12, levelDamage = 2.4f,
            baseArmor, baseMoveSpeed = 7, sprintingSpeedMultiplier = 1.45f, baseAcceleration = 80, baseJumpPower = 15;
        public int baseJumpCount = 1;

        internal float level = 1;
        internal CharacterMaster m_master;
        bool statsDirty, sprinting;
        float aimTimer;
        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        readonly List<KeyValuePair<BuffDef, float>> timedBuffs = new List<KeyValuePair<BuffDef, float>>();

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        /// <summary>
        /// attackSpeed and crit are fixed at 1 in this stub. The game recomputes both in
        /// RecalculateStats from base values, level and items.
        /// </summary>
        public float attackSpeed { get; } = 1;
        public float crit { get; } = 1;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; MarkAllStatsDirty(); } } }
        internal bool aiming => aimTimer > 0;

        HealthComponent hc; TeamComponent tc; CharacterMotor cmotor; CharacterDirection cdir; InputBankTest ib; SkillLocator sl; ModelLocator ml; Rigidbody rb;
        T Get<T>(ref T f) where T : Component => f ? f : (f = GetComponent<T>());
        public HealthComponent healthComponent => Get(ref hc);
        public TeamComponent teamComponent => Get(ref tc);
        public CharacterMotor characterMotor => Get(ref cmotor);
        public CharacterDirection characterDirection => Get(ref cdir);
        public InputBankTest inputBank => Get(ref ib);
        public SkillLocator skillLocator => Get(ref sl);
        public ModelLocator modelLocator => Get(ref ml);
        public Rigidbody rigidbody => Get(ref rb);
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
        public CharacterMaster master => m_master ? m_master : null;
        public Inventory inventory => master ? master.inventory : null;
        /// <summary>
        /// Always true in this stub. In the game it is true only where this instance has authority
        /// over the body.
        /// </summary>
        public bool hasEffectiveAuthority => true;

        CapsuleCollider capsule => GetComponent<CapsuleCollider>();
        public Vector3 corePosition => capsule ? transform.TransformPoint(capsule.center) : transform.position;
        public Vector3 footPosition => capsule ? corePosition - transform.up * (capsule.height * 0.5f) : transform.position;
        public Vector3 aimOrigin => corePosition + transform.up * (capsule ? capsule.height * 0.25f : 0.5f);

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Start() => RecalculateStats();

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer -= dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                if (t.Value - dt > 0) timedBuffs[i] = new KeyValuePair<BuffDef, float>(t.Key, t.Value - dt);
                else { timedBuffs.RemoveAt(i); RemoveBuff(t.Key); }
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;
        public void RecalculateStats() => On.RoR2.CharacterBody.Call_RecalculateStats(this, b => b.RecalculateStatsOrig());
        void RecalculateStatsOrig()
        {
            var args = RecalculateStatsAPI.Collect(this);
            float lv = level - 1, before = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            damage = baseDamage + levelDamage * lv;
            // Of the collected R2API arguments, only armorAdd is applied here. The game's stat
            // pass, with RecalculateStatsAPI, also applies additions and multipliers to health,
            // regen, damage, speed and the other stats.
            armor = baseArmor + args.armorAdd;
            moveSpeed = baseMoveSpeed * (sprinting ? sprintingSpeedMultiplier : 1) * (HasBuff(RoR2Content.Buffs.Slow80) ? 0.2f : 1);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            statsDirty = false;
            if (healthComponent && !healthComponent.dead)
                healthComponent.health = Mathf.Min(maxHealth, healthComponent.health + Mathf.Max(0, maxHealth - before));
        }

        public void AddBuff(BuffDef buff)
        {
            if (!buff) return;
            buffs[buff] = buff.canStack ? GetBuffCount(buff) + 1 : 1;
            MarkAllStatsDirty();
        }
        public void RemoveBuff(BuffDef buff)
        {
            int n = GetBuffCount(buff);
            if (n <= 1) buffs.Remove(buff); else buffs[buff] = n - 1;
            MarkAllStatsDirty();
        }
        /// <summary>A non-stacking buff already on a timer gets the longer of the two timers.</summary>
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            int i = buff.canStack ? -1 : timedBuffs.FindIndex(t => t.Key == buff);
            if (i >= 0) { timedBuffs[i] = new KeyValuePair<BuffDef, float>(buff, Mathf.Max(duration, timedBuffs[i].Value)); return; }
            timedBuffs.Add(new KeyValuePair<BuffDef, float>(buff, duration));
            AddBuff(buff);
        }
        public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff, out int n) ? n : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        /// <summary>For the host's status line: each buff with its stack count and the seconds left on its longest timer (0 if untimed).</summary>
        internal IEnumerable<(string name, int count, float seconds)> ActiveBuffs()
            => buffs.Select(b => (b.Key.name, b.Value, timedBuffs.Where(t => t.Key == b.Key).Select(t => t.Value).DefaultIfEmpty(0).Max()));

        public void SetAimTimer(float duration) => aimTimer = duration;
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;
    }

    public class TeamComponent : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelParentTransform;
    }
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }
    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }
    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }
    public class DeathRewards : MonoBehaviour
    {
        public UnlockableDef logUnlockableDef;
    }
    public class UnlockableDef : ScriptableObject { }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 8 },
            debris = new LayerIndex { intVal = 9 }, projectile = new LayerIndex { intVal = 10 },
            entityPrecise = new LayerIndex { intVal = 11 }, collideWithCharacterHullOnly = new LayerIndex { intVal = 12 };
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }
    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetPosition)
        {
            var kcm = body.characterMotor ? body.characterMotor.Motor : null;
            if (kcm) kcm.SetPosition(targetPosition); else body.transform.position = targetPosition;
        }
    }
    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
            => !victim || !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex != attackerTeamIndex;
    }
}
