// Stand-in for the game: a body's movement (velocity, gravity, jumps, landing) and its facing.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMotor : NetworkBehaviour
    {
        const float FallDamageSpeed = 38f;
        public float airControl = 0.25f, mass = 100f;
        public Vector3 velocity, rootMotion, moveDirection, lastVelocity;
        public int jumpCount;
        public bool isGrounded { get; private set; }
        /// <summary>
        /// Always true in this stub. In the game it is true only where this instance has authority
        /// over the body, so copies of the body elsewhere skip the authority-only movement steps.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public CharacterBody body => GetComponent<CharacterBody>();
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        void FixedUpdate()
        {
            var kcm = Motor;
            if (!kcm || !kcm.enabled) return;
            float dt = Time.fixedDeltaTime;
            lastVelocity = velocity;
            PreMove(dt);
            float fall = velocity.y;
            Vector3 delta = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            bool was = isGrounded;
            isGrounded = kcm.Move(delta, ref velocity, IsColliderValidForCollisions);
            // Leaving the ground spends the ground jump, so only the extra jumps are left in the air.
            if (!isGrounded) { if (was && jumpCount == 0) jumpCount = 1; return; }
            if (velocity.y < 0) velocity.y = 0;
            if (was) return;
            jumpCount = 0;
            var b = body;
            if (fall < -FallDamageSpeed && b && b.healthComponent && (b.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
                b.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = b.maxHealth * Mathf.Min(1f, 0.1f + (-fall - FallDamageSpeed) / 30f),
                    damageType = DamageType.FallDamage, position = b.footPosition,
                });
        }

        internal void PreMove(float deltaTime) => On.RoR2.CharacterMotor.Call_PreMove(this, deltaTime, (m, dt) => m.PreMoveOrig(dt));
        void PreMoveOrig(float dt)
        {
            var b = body;
            Vector3 want = moveDirection * (b ? b.moveSpeed : 7f);
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0, velocity.z), new Vector3(want.x, 0, want.z),
                (b ? b.acceleration : 80f) * (isGrounded ? 1f : airControl) * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded || Motor.ungrounding) velocity += Physics.gravity * dt;
        }

        internal bool IsColliderValidForCollisions(Collider coll)
            => On.RoR2.CharacterMotor.Call_IsColliderValidForCollisions(this, coll, (m, c) => !c.isTrigger && c.enabled);

        internal void ApplyForce(Vector3 force)
        {
            velocity += force / mass;
            if (force.y > 0) Motor?.ForceUnground(0.1f);
        }
    }

    public class CharacterDirection : NetworkBehaviour
    {
        const float TurnSpeed = 720f;
        public Vector3 moveVector;
        Vector3 facing;
        public Vector3 forward
        {
            get => facing;
            set
            {
                value.y = 0;
                if (value.sqrMagnitude < 1e-6f) return;
                facing = value.normalized;
                var body = GetComponent<CharacterBody>();
                var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
                if (model) model.rotation = Quaternion.LookRotation(facing);
            }
        }

        void Awake() => forward = transform.forward;

        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            Vector3 want = body && body.aiming && body.inputBank ? body.inputBank.aimDirection : moveVector;
            want.y = 0;
            if (want.sqrMagnitude > 1e-4f) forward = Vector3.RotateTowards(facing, want.normalized, TurnSpeed * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }
    }
}
