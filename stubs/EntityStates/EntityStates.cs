// Stand-in for the game: the entity states that run on state machines.
using System;
using System.Collections.Generic;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>One state of an EntityStateMachine; its components are those of the machine's object.</summary>
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;
        /// <summary>The host owns every object it runs, so its states have authority.</summary>
        public bool isAuthority => !outer.networkIdentity || outer.networkIdentity.hasAuthority;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>A state of a character: its attack speed as it was on entry, its aim and crit rolls.</summary>
    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;

        public override void OnEnter()
        {
            if (characterBody) attackSpeedStat = characterBody.attackSpeed;
        }

        public Ray GetAimRay() => inputBank.GetAimRay();

        /// <summary>Turns the body to the aim at once and keeps it facing the aim for the duration.</summary>
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            if (characterDirection) characterDirection.forward = GetAimRay().direction;
        }

        protected bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseSkillState : BaseState { }

    /// <summary>A character's default state: walks, turns and jumps by its input bank and fires the skills whose
    /// buttons are down.</summary>
    public class GenericCharacterMain : BaseState
    {
        protected bool jumpInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank;
            if (!isAuthority || !input) return;
            if (characterMotor) characterMotor.moveDirection = input.moveVector;
            if (characterDirection) characterDirection.moveVector = input.moveVector;
            var body = characterBody;
            if (body && input.sprint.justPressed) body.isSprinting = true;
            if (body && input.moveVector.sqrMagnitude < 0.01f) body.isSprinting = false;
            jumpInputReceived = input.jump.justPressed;
            ProcessJump();
            PerformInputs(input);
        }

        public virtual void ProcessJump()
        {
            var motor = characterMotor;
            var body = characterBody;
            if (jumpInputReceived && motor && body && (motor.isGrounded || motor.jumpCount < body.maxJumpCount))
            {
                motor.velocity.y = body.jumpPower;
                if (motor.Motor) motor.Motor.ForceUnground(0.1f);
                motor.jumpCount++;
            }
            jumpInputReceived = false;
        }

        /// <summary>Each slot fires while its button is down. The extra-skill-slots mod's first and second slots read
        /// its own input bank here, which is how its keys (X and C by default) reach them.</summary>
        void PerformInputs(InputBankTest input)
        {
            var slots = GetComponent<SkillLocator>();
            if (slots)
            {
                Perform(slots.primary, ref input.skill1);
                Perform(slots.secondary, ref input.skill2);
                Perform(slots.utility, ref input.skill3);
                Perform(slots.special, ref input.skill4);
            }
            var extra = GetComponent<ExtraSkillLocator>();
            var extraInput = GetComponent<ExtraInputBankTest>();
            if (extra && extraInput)
            {
                Perform(extra.extraFirst, ref extraInput.extraSkill1);
                Perform(extra.extraSecond, ref extraInput.extraSkill2);
            }
        }

        /// <summary>A skill that must be pressed fires once a press: a successful use claims the press.</summary>
        static void Perform(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !button.down || button.hasPressBeenClaimed && skill.skillDef && skill.skillDef.mustKeyPress) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    /// <summary>A character's death: stops it moving and turning and removes the body once it should go.</summary>
    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            PlayDeathAnimation();
            if (characterMotor) characterMotor.enabled = false;
            if (characterDirection) characterDirection.enabled = false;
        }

        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }

        public virtual bool shouldAutoDestroy => fixedAge > 2f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && shouldAutoDestroy) UnityEngine.Object.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class Idle : EntityState { }

    /// <summary>A state type as prefabs and skill definitions keep it: by name, so it survives Instantiate's copy.</summary>
    [Serializable]
    public struct SerializableEntityStateType
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        [SerializeField] string typeName;

        public SerializableEntityStateType(Type stateType)
        {
            typeName = stateType?.AssemblyQualifiedName;
            if (typeName != null) types[typeName] = stateType;
        }

        public Type stateType => typeName != null && types.TryGetValue(typeName, out var t) ? t : null;

        internal EntityState Instantiate() => (EntityState)Activator.CreateInstance(stateType);
    }

    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Death = 6 }
}
