// Stand-in for the game: damage, health, buffs, damage over time and the global damage event.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags] public enum DamageType : uint { Generic = 0, Stun1s = 1, Shock5s = 2, Freeze2s = 4, IgniteOnHit = 8, ApplyMercExpose = 16, FallDamage = 32 }
    public enum DamageTypeExtended : ulong { Generic = 0 }
    public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Special = 8 }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        /// <summary>
        /// The extended type and the damage source are dropped here, whereas the game's
        /// DamageTypeCombo keeps all three parts.
        /// </summary>
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource) => this.damageType = damageType;
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    }
    public enum DamageColorIndex : byte { Default }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }
    public class DamageReport
    {
        public readonly CharacterBody victimBody, attackerBody;
        internal DamageReport(DamageInfo info, HealthComponent victim)
        {
            victimBody = victim.body;
            attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        // Item procs are not modelled: no item of the stand-in acts on a hit.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health;
        internal bool dead;
        CharacterBody b;
        public CharacterBody body => b ? b : (b = GetComponent<CharacterBody>());
        public float fullHealth => body ? body.maxHealth : 0;
        /// <summary>
        /// Only health counts here. In the game, combined health also includes shield and barrier,
        /// which this stub does not model, so combinedHealthFraction is health over maxHealth.
        /// </summary>
        public float combinedHealth => health;
        public float combinedHealthFraction => fullHealth > 0 ? combinedHealth / fullHealth : 0;
        public bool alive => health > 0 && !dead;

        void FixedUpdate()
        {
            if (alive && body) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { damageInfo.rejected = true; return; }
            float armor = body ? body.armor : 0;
            float dealt = damageInfo.damage * (damageInfo.crit ? 2 : 1) * (armor >= 0 ? 100 / (100 + armor) : 2 - 100 / (100 - armor));
            health = Mathf.Max(0, health - dealt);
            var motor = body ? body.characterMotor : null;
            if (motor) motor.ApplyForce(damageInfo.force);
            var type = damageInfo.damageType.damageType;
            if (alive)
            {
                if ((type & DamageType.Freeze2s) != 0) Interrupt(new FrozenState { duration = 2 }, InterruptPriority.Frozen);
                else if ((type & DamageType.Shock5s) != 0) Interrupt(new ShockState { duration = 5 }, InterruptPriority.Pain);
                else if ((type & DamageType.Stun1s) != 0) Interrupt(new StunState { duration = 1 }, InterruptPriority.Pain);
                if ((type & DamageType.IgniteOnHit) != 0) DotController.InflictDot(gameObject, damageInfo.attacker, null, DotController.DotIndex.Burn, 4f);
                if ((type & DamageType.ApplyMercExpose) != 0 && body) body.AddTimedBuff(RoR2Content.Buffs.MercExpose, 7f);
            }
            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this));
            if (health <= 0) Die();
        }

        void Interrupt(EntityState state, InterruptPriority priority)
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine) machine.SetInterruptState(state, priority);
        }

        /// <summary>Kills the body outright, whatever protects it (the host's `kill`).</summary>
        internal void Suicide()
        {
            if (!alive) return;
            health = 0;
            Die();
        }

        void Die()
        {
            if (dead) return;
            dead = true;
            health = 0;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath(); else Destroy(gameObject);
            var master = body ? body.master : null;
            if (master && master.destroyOnBodyDeath) Destroy(master.gameObject);
        }
    }

    public enum BuffIndex { None = -1 }
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack, isDebuff;
    }
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow80 = Make("bdSlow80", true), HiddenInvincibility = Make("bdHiddenInvincibility", false),
                MercExpose = Make("bdMercExpose", true), OnFire = Make("bdOnFire", true);
            static BuffDef Make(string name, bool debuff)
            {
                var b = ScriptableObject.CreateInstance<BuffDef>();
                b.name = name; b.isDebuff = debuff;
                return b;
            }
        }
    }

    /// <summary>Damage over time on one victim: each dot ticks its attacker's share every half second until it runs out.</summary>
    public class DotController : NetworkBehaviour
    {
        public enum DotIndex { Burn }
        const float Interval = 0.5f;
        readonly List<(GameObject attacker, float damage, float until)> dots = new List<(GameObject, float, float)>();
        float timer;

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration, float damageMultiplier = 1f)
        {
            var health = victimObject ? victimObject.GetComponent<HealthComponent>() : null;
            if (!health || !health.alive || dotIndex != DotIndex.Burn) return;
            var dc = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            var attacker = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            // Burn: half the attacker's damage a second.
            dc.dots.Add((attackerObject, (attacker ? attacker.damage : 10f) * 0.5f * damageMultiplier * Interval, Time.fixedTime + duration));
            if (health.body) health.body.AddTimedBuff(RoR2Content.Buffs.OnFire, duration);
        }

        void FixedUpdate()
        {
            var health = GetComponent<HealthComponent>();
            if ((timer += Time.fixedDeltaTime) < Interval) return;
            timer -= Interval;
            foreach (var d in dots.ToArray())
                if (health && health.alive)
                    health.TakeDamage(new DamageInfo { attacker = d.attacker, inflictor = d.attacker, damage = d.damage, procCoefficient = 0, position = transform.position });
            dots.RemoveAll(d => d.until <= Time.fixedTime + 1e-4f);
        }
    }
}
namespace RoR2.Orbs
{
    /// <summary>Present so the namespace exists; the plug-in names no member of it.</summary>
    internal static class OrbManager { }
}
