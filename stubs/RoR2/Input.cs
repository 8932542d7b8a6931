// Stand-in for the game: a body's input bank and the player controller that fills it from the input devices.
using ExtraSkillSlots;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>What a body's controller (player or AI) wants: move, aim and the buttons held.</summary>
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, hasPressBeenClaimed;
            bool wasDown;
            public bool justPressed => down && !wasDown;

            /// <summary>Once a fixed step; letting go frees the press for the next one.</summary>
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
                if (!newState) hasPressBeenClaimed = false;
            }
        }

        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        Vector3 aim = Vector3.forward;
        CharacterBody body;

        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            aim = transform.forward;
        }
    }

    /// <summary>On the local player's master: each fixed step, before the body's states read them, pushes the local
    /// user's buttons, the move stick and the aim into its body's input banks.</summary>
    [DefaultExecutionOrder(-100)]
    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var b = master ? master.GetBody() : null;
            var input = b ? b.inputBank : null;
            if (!input) return;
            var player = LocalUserManager.GetFirstLocalUser()?.inputPlayer;
            bool Held(int action) => player != null && player.GetButton(action);

            var move = Host.Devices.Move;
            move.y = 0f;
            input.moveVector = Vector3.ClampMagnitude(move, 1f);
            var to = Host.Devices.AimPoint - input.aimOrigin;
            input.aimDirection = to.HasValue && to.Value.sqrMagnitude > 1e-4f ? to.Value
                : b.characterDirection ? b.characterDirection.forward : b.transform.forward;

            input.skill1.PushState(Held(RewiredConsts.Action.PrimarySkill));
            input.skill2.PushState(Held(RewiredConsts.Action.SecondarySkill));
            input.skill3.PushState(Held(RewiredConsts.Action.UtilitySkill));
            input.skill4.PushState(Held(RewiredConsts.Action.SpecialSkill));
            input.jump.PushState(Held(RewiredConsts.Action.Jump));
            input.sprint.PushState(Held(RewiredConsts.Action.Sprint));
            var extra = b.GetComponent<ExtraInputBankTest>();
            if (!extra) return;
            extra.extraSkill1.PushState(Held(RewiredAction.FirstExtraSkill.ActionId));
            extra.extraSkill2.PushState(Held(RewiredAction.SecondExtraSkill.ActionId));
        }
    }
}
