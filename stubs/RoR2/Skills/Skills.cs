// Stand-in for the game: skill slots, skill definitions and families, the state machines they drive and death.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
    }

    /// <summary>A skill slot: the family's chosen variant unless an override sits on it, its stock and recharge.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Upgrade }

        public string skillName, loadoutTitleToken;
        public bool hideInCharacterSelect;
        [SerializeField] internal SkillFamily _skillFamily;
        public int stock;
        public float rechargeStopwatch, cooldownScale = 1f, flatCooldownReduction;

        internal CharacterBody characterBody;
        readonly List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int bonusStockFromBody { get; private set; }
        public int maxStock => skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 0;

        /// <summary>The family's default variant, or the one the master's loadout picked for this slot (its index among the
        /// body's skills).</summary>
        void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            if (!_skillFamily || _skillFamily.variants.Length == 0) return;
            uint variant = _skillFamily.defaultVariantIndex;
            var loadout = characterBody && characterBody.master ? characterBody.master.loadout : null;
            if (loadout != null)
                variant = loadout.bodyLoadoutManager.GetSkillVariant(characterBody.bodyIndex, Array.IndexOf(GetComponents<GenericSkill>(), this));
            baseSkill = _skillFamily.variants[variant < _skillFamily.variants.Length ? variant : _skillFamily.defaultVariantIndex].skillDef;
            Refresh();
            stock = maxStock;
        }

        void FixedUpdate()
        {
            if (!skillDef) return;
            if (stock < maxStock)
            {
                rechargeStopwatch += Time.fixedDeltaTime;
                if (rechargeStopwatch >= CalculateFinalRechargeInterval())
                {
                    stock = Mathf.Min(stock + skillDef.GetRechargeStock(this), maxStock);
                    rechargeStopwatch = 0f;
                }
            }
            skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        /// <summary>The definition's interval scaled and reduced by the body's cooldown stats, never under half a second
        /// unless the definition's own interval is shorter.</summary>
        public float CalculateFinalRechargeInterval()
        {
            float interval = skillDef ? skillDef.GetRechargeInterval(this) : 0f;
            return Mathf.Min(interval, Mathf.Max(0.5f, interval * cooldownScale - flatCooldownReduction));
        }

        public void SetBonusStockFromBody(int newBonusStockFromBody) => bonusStockFromBody = newBonusStockFromBody;
        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);
        public void AddOneStock() => stock = Mathf.Min(stock + 1, maxStock);

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Add((source, skillDef, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int i = overrides.FindLastIndex(o => o.source == source && o.def == skillDef && o.priority == priority);
            if (i >= 0) overrides.RemoveAt(i);
            Refresh();
        }

        /// <summary>The latest of the highest-priority overrides wins, else the base skill.</summary>
        void Refresh()
        {
            var def = overrides.Count > 0 ? overrides.OrderBy(o => o.priority).Last().def : baseSkill;
            if (def == skillDef) return;
            skillDef = def;
            if (def && def.fullRestockOnAssign) stock = maxStock;
        }
    }

    /// <summary>Runs one entity state at a time: a pending next state is entered at the start of the next fixed step.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        internal NetworkIdentity networkIdentity;
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
            => gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

        void Awake() => networkIdentity = GetComponent<NetworkIdentity>();

        void Start()
        {
            if (state == null && nextState == null) SetState(initialStateType.stateType != null ? initialStateType.Instantiate() : new Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void OnDestroy() => state?.OnExit();

        /// <summary>Leaves the current state and enters the new one at once.</summary>
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.stateType != null ? mainStateType.Instantiate() : new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
            => state == null || state.GetMinimumInterruptPriority() <= interruptPriority;

        /// <summary>Queues the state when the current one lets this priority interrupt it.</summary>
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
    }

    /// <summary>Names the machines whose states go over the network; the host keeps them on itself.</summary>
    public class NetworkStateMachine : NetworkBehaviour
    {
        /// <summary>
        /// Holds only the list in this stub and sends nothing over the network, unlike the game's,
        /// which synchronizes these machines' state changes.
        /// </summary>
        [SerializeField] internal EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }

    /// <summary>On death the death machine enters the death state at once and the idle machines go idle.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetState(deathState.stateType != null ? deathState.Instantiate() : new GenericCharacterDeath());
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
        }
    }
}

namespace RoR2.Skills
{
    /// <summary>What a skill does: which state it starts on which machine, its stock and its recharge.</summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        /// <summary>
        /// beginSkillCooldownOnSkillEnd, isCombatSkill, mustKeyPress, canceledFromSprinting and
        /// dontAllowPastMaxStocks are stored but never read in this stub, while the game acts on
        /// them.
        /// </summary>
        public bool fullRestockOnAssign, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd, isCombatSkill, mustKeyPress,
            cancelSprintingOnActivation, canceledFromSprinting, dontAllowPastMaxStocks;

        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => skillNameToken;
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        /// <summary>Ready, and the activation machine lets this skill's priority interrupt its state.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = EntityStateMachine.FindByCustomName(skillSlot.gameObject, activationStateMachineName);
            return IsReady(skillSlot) && machine && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityStateMachine.FindByCustomName(skillSlot.gameObject, activationStateMachineName)
                .SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) { }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot) => activationState.Instantiate();
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
