// Stand-in for the game: the states a hit forces on a body's "Body" machine (stunned, frozen, shocked).
using UnityEngine;

namespace EntityStates
{
    /// <summary>Holds the body still for its duration, then returns the machine to its main state.</summary>
    public class StunState : BaseState
    {
        internal float duration = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            Hold();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
        void Hold()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }
    public class FrozenState : StunState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
    public class ShockState : StunState { }
    /// <summary>A body's first state: hands its machine to the main state on the first step.</summary>
    public class SpawnState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            outer.SetNextStateToMain();
        }
    }
}
