/*
 * Holds two skills and their helpers: a short dash that leaves a decoy behind, and a thrown disc
 * that splits into a fan of shurikens. Feint moves the body on the authority and, on the server,
 * calls DecoyActor.Spawn, which creates a networked clone and an invisible body that nearby AI is
 * steered toward until Life expires. ShurikenBarrage carries an authority-chosen seed through
 * state serialization and calls ShurikenVolley.Launch on each machine running it. Each local
 * volley builds its lanes from that seed, and only the server copy deals damage. DecoyActor.Build
 * must run before any Spawn.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HiruzenMod
{
    /// <summary>Short sidestep blink that leaves a decoy behind; the server spawns the decoy.</summary>
    public sealed class Feint : BaseSkillState
    {
        /// <summary>
        /// Length of the dash in seconds. FixedUpdate also uses it as the denominator of the speed
        /// falloff.
        /// </summary>
        private const float Duration = .28f;
        /// <summary>
        /// Base horizontal speed in units per second before the falloff. Over the full Duration the
        /// dash covers about 27 × 0.875 × 0.28 ≈ 6.6 units.
        /// </summary>
        private const float Speed = 27f;
        private Vector3 dir;
        /// <summary>
        /// Foot position at the start of the dash. It is used both as the decoy's spawn point and
        /// for the traced travel distance.
        /// </summary>
        private Vector3 origin;
        /// <summary>
        /// Kept so that OnExit can end this exact action. It stays null when no CharVisual was
        /// found.
        /// </summary>
        private ActionPlay play;
        public override void OnEnter()
        {
            base.OnEnter();
            origin = characterBody.footPosition;
            // Dashes toward the held movement input if it is strong enough (squared length over
            // 0.1), otherwise toward the current facing.
            dir = inputBank.moveVector.sqrMagnitude > .1f ? inputBank.moveVector : characterDirection.forward;
            // Flattens the direction so the dash never pushes up or down.
            dir.y = 0f;
            // A nearly zero flattened vector cannot be normalized usefully, so it falls back to
            // world forward. An example is a facing that points straight up.
            dir = dir.sqrMagnitude > .01f ? dir.normalized : Vector3.forward;
            if (characterDirection)
            {
                characterDirection.forward = dir;
            }

            // Only the server spawns the decoy, because it creates networked objects. Clients see
            // it through normal network spawning.
            if (NetworkServer.active)
            {
                DecoyActor.Spawn(characterBody, origin, Util.QuaternionSafeLookRotation(characterDirection.forward));
            }

            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                play = new ActionPlay
                {
                    clip = "dsf0",
                    startF = 4f,
                    endF = 22f,
                    duration = .38f
                };
                cv.PlayAction(play);
            }

            // The sound plays locally on every machine that enters this state.
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                // Zeroes horizontal velocity and removes any downward speed, while keeping upward
                // speed. Root motion alone then sets the dash path, and the body does not fall
                // during it.
                characterMotor.velocity = new Vector3(0f, Mathf.Max(characterMotor.velocity.y, 0f), 0f);
                // The speed multiplier falls from 1.15 to 0.6 as fixedAge runs from 0 to Duration.
                // At the halfway point, for example, it adds 27 × 0.875 units per second.
                characterMotor.rootMotion += dir * Speed * Mathf.Lerp(1.15f, .6f, fixedAge / Duration) * Time.fixedDeltaTime;
            }

            // Only the authority ends the state. Other machines follow its state change.
            if (isAuthority && fixedAge >= Duration)
            {
                Combat.Trace?.Invoke("FEINT moved=" + (characterBody.footPosition - origin).magnitude.ToString("0.0"));
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Ends the visual action whether the dash finished or was interrupted.
            CharVisual.Find(characterBody)?.EndAction(play);
            base.OnExit();
        }

        /// <summary>
        /// The dash can only be cut short by interrupts at PrioritySkill or above.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>Networked clone plus an invisible body that draws enemy aggro.</summary>
    public sealed class DecoyActor : NetworkBehaviour
    {
        /// <summary>
        /// Networked decoy template, filled by Build and registered in Plugin.NetworkPrefabs.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// Body template cloned from the beetle body and stripped down by Build so it is invisible
        /// and stays in place.
        /// </summary>
        public static GameObject GuardPrefab;
        /// <summary>
        /// Seconds a decoy lives. Update uses it for the shrink at the end, and FixedUpdate uses it
        /// for destruction.
        /// </summary>
        public const float Life = 3f;
        /// <summary>
        /// Must run once before any Spawn, since Spawn instantiates the two static prefabs set
        /// here.
        /// </summary>
        public static void Build()
        {
            var go = new GameObject("HiruzenDecoy");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<DecoyActor>();
            // The prefab is cloned from a temporary object. That object is destroyed on the next
            // line so that no live copy stays in the scene.
            Prefab = PrefabAPI.InstantiateClone(go, "HiruzenDecoy");
            Object.DestroyImmediate(go);
            Plugin.NetworkPrefabs.Add(Prefab);
            GuardPrefab = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BeetleBody"), "HiruzenDecoyBody");
            foreach (var r in GuardPrefab.GetComponents<DeathRewards>())
            {
                // Clears the log unlock, so killing the decoy body does not grant the beetle's log
                // entry.
                r.logUnlockableDef = null;
            }

            foreach (var r in GuardPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // Hides every renderer, including inactive children, so only the separate clone
                // visual is seen.
                r.enabled = false;
            }

            foreach (var c in GuardPrefab.GetComponentsInChildren<CharacterModel>(true))
            {
                c.enabled = false;
            }

            foreach (var c in GuardPrefab.GetComponentsInChildren<Collider>(true))
            {
                if (c.GetComponent<HurtBox>())
                {
                    // Hurtbox colliders become triggers, so attacks and AI can still find the body
                    // without it blocking anything. All other colliders are turned off.
                    c.isTrigger = true;
                }
                else
                {
                    c.enabled = false;
                }
            }

            var mover = GuardPrefab.GetComponent<CharacterMotor>();
            if (mover)
            {
                // With both motors off and the rigidbody kinematic without gravity, the body stays
                // where it is spawned.
                mover.enabled = false;
                var kinematic = GuardPrefab.GetComponent<KinematicCharacterMotor>();
                if (kinematic)
                {
                    kinematic.enabled = false;
                }
            }

            var rb = GuardPrefab.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.isKinematic = true;
                rb.useGravity = false;
            }

            var body = GuardPrefab.GetComponent<CharacterBody>();
            // The huge health and regen, together with the invincibility buff added in Spawn, keep
            // the body alive for its whole Life.
            body.baseMaxHealth = 1000000f;
            body.baseRegen = 1000000f;
            body.baseMoveSpeed = 0f;
            body.baseDamage = 0f;
            body.baseNameToken = "HIRUZEN_DECOY_NAME";
            LanguageAPI.Add("HIRUZEN_DECOY_NAME", "Shadow Clone");
            // This is only the template's team. Spawn replaces it with the owner's team on each
            // instance.
            GuardPrefab.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            Plugin.ExtraBodies.Add(GuardPrefab);
        }
        /// <summary>
        /// Server only: it calls NetworkServer.Spawn for both objects. The fields are set before
        /// spawning so that the first serialization sends them to clients.
        /// </summary>
        public static void Spawn(CharacterBody owner, Vector3 at, Quaternion facing)
        {
            var clone = Object.Instantiate(Prefab, at, facing);
            var d = clone.GetComponent<DecoyActor>();
            d.pos = at;
            d.rot = facing;
            d.owner = owner.gameObject;
            d.ownerBody = owner;
            NetworkServer.Spawn(clone);
            // Placed 0.9 units above the feet, so AI that aims at the body aims at roughly torso
            // height.
            var guardGo = Object.Instantiate(GuardPrefab, at + Vector3.up * .9f, facing);
            guardGo.GetComponent<TeamComponent>().teamIndex = owner.teamComponent.teamIndex;
            NetworkServer.Spawn(guardGo);
            // The guard reference exists only on the server, because it is not serialized.
            // FixedUpdate also works only on the server.
            d.guard = guardGo.GetComponent<CharacterBody>();
            if (d.guard)
            {
                d.guard.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }

            Fx.Emit(Fx.Poof, at + Vector3.up * 1.05f, 1.3f, at);
        }

        /// <summary>
        /// Spawn position and facing, plus the owner object. These are the only fields synced
        /// through OnSerialize and OnDeserialize.
        /// </summary>
        public Vector3 pos;
        public Quaternion rot;
        public GameObject owner;
        /// <summary>
        /// Runs on each machine after the object appears. It uses the synced pos and rot to place
        /// itself and builds a local visual clone, which is never networked.
        /// </summary>
        private void Start()
        {
            born = Time.time;
            transform.position = pos;
            transform.rotation = rot;
            clone = Rigs.Instantiate("Battle", transform);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            var anim = clone.GetComponent<Animation>();
            if (anim && anim["nut0"])
            {
                anim.Play("nut0");
            }

            // Copies the owner's skin when the owner and its CharVisual can be found. Otherwise
            // the clone keeps its default look.
            var p = owner ? CharVisual.Find(owner.GetComponent<CharacterBody>()) : null;
            if (p)
            {
                Rigs.ShowSkin(clone, p.SkinIndex);
            }

            // Starts at 0.6 scale. Update grows it from there.
            clone.transform.localScale = Vector3.one * .6f;
        }

        /// <summary>
        /// Scale animation, run locally on each machine. At age 0.07, for example, grow is 0.5 and
        /// its smoothstep is 0.5, giving a scale of 0.8. The shrink factor stays 1 until the last
        /// 0.12 seconds and then reaches 0.7 at Life.
        /// </summary>
        private void Update()
        {
            if (!clone)
            {
                return;
            }

            var age = Time.time - born;
            var grow = Mathf.Clamp01(age / .14f);
            var shrink = Mathf.Clamp01((Life - age) / .12f);
            clone.transform.localScale = Vector3.one * Mathf.Lerp(.6f, 1f, Mathf.SmoothStep(0f, 1f, grow)) * Mathf.Lerp(.7f, 1f, shrink);
        }

        private CharacterBody ownerBody;
        private float born;
        private CharacterBody guard;
        /// <summary>
        /// Time of the next aggro sweep. It starts at 0, so the first server tick sweeps at once.
        /// </summary>
        private float next;
        private GameObject clone;
        /// <summary>
        /// Largest number of AI redirected in any single sweep by any decoy. It is static and is
        /// never reset here.
        /// </summary>
        public static int Drawn;
        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Finds the owner's body again when the cached reference is missing but the owner
            // object still exists.
            if (!ownerBody && owner)
            {
                ownerBody = owner.GetComponent<CharacterBody>();
            }

            // At Life, plays a puff and destroys the guard body and then this object. Without this
            // step the guard would keep drawing aggro.
            if (Time.time - born >= Life)
            {
                Fx.Emit(Fx.Poof, pos + Vector3.up * 1.05f, 1.35f, pos);
                Combat.Trace?.Invoke("DECOY_END life=" + (Time.time - born).ToString("0.00"));
                if (guard)
                {
                    NetworkServer.Destroy(guard.gameObject);
                }

                NetworkServer.Destroy(gameObject);
                return;
            }

            // Sweeps every 0.15 seconds. It only runs while both the guard and the owner's body
            // are alive.
            if (Time.time >= next && guard && ownerBody)
            {
                next = Time.time + .15f;
                var usable = 0;
                foreach (var body in CharacterBody.readOnlyInstancesList)
                {
                    // Skips bodies that Combat.TargetBody rejects for this owner, bodies more than
                    // 35 units away (compared squared, as 1225), and bodies without a master.
                    if (!Combat.TargetBody(body, ownerBody) || (body.corePosition - pos).sqrMagnitude > 35f * 35f || !body.master)
                    {
                        continue;
                    }

                    var ai = body.master.GetComponent<BaseAI>();
                    if (!ai)
                    {
                        continue;
                    }

                    // Overwrites the AI's current target with the guard and its main hurtbox.
                    // Repeating this each sweep keeps pulling the AI back if it picks another
                    // target.
                    ai.currentEnemy.gameObject = guard.gameObject;
                    ai.currentEnemy.bestHurtBox = guard.mainHurtBox;
                    usable++;
                }

                // Keeps the maximum seen, not a running total.
                Drawn = Mathf.Max(Drawn, usable);
            }
        }

        /// <summary>
        /// Always writes all three fields and returns true, so every update sends the full state.
        /// The reads below must stay in the same order.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(pos);
            w.Write(rot);
            w.Write(owner);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            pos = r.ReadVector3();
            rot = r.ReadQuaternion();
            owner = r.ReadGameObject();
        }
    }

    /// <summary>Throws a lead disc that splits into a fan of shurikens.</summary>
    public sealed class ShurikenBarrage : BaseSkillState
    {
        /// <summary>
        /// Duration at attack speed 1. OnEnter divides it by the attack speed, which is clamped to
        /// at least 0.5.
        /// </summary>
        private const float BaseDuration = 1f;
        private const float ThrowAnim = .5f;
        /// <summary>
        /// Fraction of the throw animation's time at which the volley is released.
        /// </summary>
        private const float ReleaseAt = .34f;
        private float duration;
        private float anim;
        private bool thrown;
        private Gesture g;
        /// <summary>
        /// Chosen on the authority and sent through OnSerialize. Each machine's volley then builds
        /// the same lane spread.
        /// </summary>
        private int seed;
        public override void OnEnter()
        {
            base.OnEnter();
            Snd.Voice(characterBody, "Shuriken", 6f);
            if (isAuthority)
            {
                // Zero is outside this range, so a seed of 0 means the value was never set on this
                // machine.
                seed = UnityEngine.Random.Range(1, 1000000);
            }

            // At attack speed 2, for example, the duration is 0.5 seconds, the animation 0.25
            // seconds, and the release at 0.085 seconds. At 0.3 the speed is clamped to 0.5,
            // giving a duration of 2 seconds.
            duration = BaseDuration / Mathf.Max(.5f, attackSpeedStat);
            anim = Mathf.Min(duration, ThrowAnim / Mathf.Max(.5f, attackSpeedStat));
            // Keeps the body in aim mode one second past the state, so it does not turn away
            // during or just after the throw.
            characterBody.SetAimTimer(duration + 1f);
            StartAimMode(duration + 1f);
            var cv = CharVisual.Find(characterBody);
            if (cv)
            {
                g = new Gesture
                {
                    clip = "itmg0",
                    startF = 4f,
                    endF = 22f,
                    duration = anim + .05f
                };
                cv.PlayGesture(g);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on every machine running this state, not only the authority. The thrown flag
            // makes it fire once.
            if (!thrown && fixedAge >= anim * ReleaseAt)
            {
                thrown = true;
                var ray = GetAimRay();
                var cv = CharVisual.Find(characterBody);
                var hand = cv ? cv.Bone("r hand") : null;
                // Throws from the right hand bone when the visual exists. Otherwise it throws from
                // half a unit in front of the body's center.
                var origin = hand ? hand.position : characterBody.corePosition + characterDirection.forward * .5f;
                Vector3 target;
                RaycastHit cursor;
                // Aims at what the aim ray hits within 60 units. With no hit it aims at the point
                // 60 units along the ray.
                target = Combat.AimHit(ray, characterBody, 60f, out cursor, true) ? cursor.point : ray.GetPoint(60f);
                // When the aim point is not on a hurtbox, the target is lifted 1.3 units and the
                // origin is kept at least 0.2 units above body center. This keeps the fan from
                // driving into the floor.
                if (!cursor.collider || !cursor.collider.GetComponent<HurtBox>())
                {
                    target += Vector3.up * 1.3f;
                    origin.y = Mathf.Max(origin.y, characterBody.corePosition.y + .2f);
                }

                // Builds a flat aim direction for the disc's sideways axis. It falls back to
                // facing, then to world forward, when the aim is nearly vertical.
                var a = ray.direction;
                a.y = 0f;
                if (a.sqrMagnitude < .001f)
                {
                    a = characterDirection ? characterDirection.forward : Vector3.forward;
                }

                // Flattens again, because the facing fallback may itself have a vertical part.
                a.y = 0f;
                if (a.sqrMagnitude < .0001f)
                {
                    a = Vector3.forward;
                }

                // Cross(up, flat aim) gives the horizontal right vector. For an aim along +Z it
                // gives +X, which Disc uses to lay the shurikens flat.
                ShurikenVolley.Launch(characterBody, origin, (target - origin).normalized, seed, Vector3.Cross(Vector3.up, a.normalized).normalized);
                Snd.Sfx("S_Shuriken", gameObject);
                Combat.Trace?.Invoke("SHURIKEN_THROW t=" + Time.time.ToString("0.000"));
            }

            // Only the authority leaves the state, and only after the full duration, not at
            // release.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (g != null)
            {
                CharVisual.Find(characterBody)?.EndGesture(g);
            }

            base.OnExit();
        }

        /// <summary>
        /// Lower than Feint's priority, so Skill-level interrupts can cut this throw short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(seed);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            seed = r.ReadInt32();
        }
    }

    /// <summary>Lead disc that splits into lanes; only the server deals damage, clients show the visuals.</summary>
    public sealed class ShurikenVolley : MonoBehaviour
    {
        /// <summary>
        /// Spin in degrees per second. The lead disc spins 5 percent faster.
        /// </summary>
        public static float SpinRate = 720f;
        public static float RimScale = 1.1f;
        /// <summary>
        /// Scales each star's local Y in Dress to make it thicker.
        /// </summary>
        public static float Thick = 2.6f;
        /// <summary>
        /// Number of lanes the lead splits into. Every per-lane array below has this length.
        /// </summary>
        public const int Count = 22;
        private const float Speed = 58f;
        private const float Range = 48f;
        /// <summary>
        /// Seconds of lead flight before the split. At Speed 58 the lead goes at most 8.7 units.
        /// </summary>
        private const float SplitAt = .15f;
        private const float Coefficient = 2f;
        /// <summary>
        /// Collision radii used by both the server's damage capsule and the clients' overlap test.
        /// </summary>
        private const float LeadScale = 1f;
        private const float CloneScale = .8f;
        private const float CloneRadius = .95f;
        public const float LeadRadius = 1.2f;
        private readonly Vector3[] laneDir = new Vector3[Count];
        private readonly Vector3[] lanePos = new Vector3[Count];
        private readonly bool[] done = new bool[Count];
        private readonly Transform[] stars = new Transform[Count];
        /// <summary>
        /// Health components already damaged by this volley. The lead and all lanes share it, so
        /// each target takes at most one hit.
        /// </summary>
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        private Vector3 aimRight = Vector3.right;
        private CharacterBody owner;
        private Vector3 origin;
        private Vector3 dir;
        private Vector3 leadPrev;
        private Transform big;
        private System.Random rng;
        private float born;
        private bool split;
        private bool server;
        private bool crit;
        private bool leadSpent;
        /// <summary>
        /// Creates a local, unnetworked volley on whichever machine calls it. The seed fixes the
        /// lane spread, so copies with the same seed match.
        /// </summary>
        public static void Launch(CharacterBody owner, Vector3 origin, Vector3 dir, int seed, Vector3 aimRight)
        {
            var host = new GameObject("HiruzenShurikenVolley").AddComponent<ShurikenVolley>();
            host.owner = owner;
            host.origin = origin;
            host.dir = dir;
            // Falls back to world right when the given vector is near zero.
            host.aimRight = aimRight.sqrMagnitude > .5f ? aimRight : Vector3.right;
            host.rng = new System.Random(seed);
            host.born = Time.time;
            host.server = NetworkServer.active;
            // Crit is rolled once here and applied to every hit this volley deals.
            host.crit = owner.RollCrit();
            host.Build();
        }

        /// <summary>
        /// Shared overlap buffer for the client contact test. It holds up to 16 colliders per
        /// query.
        /// </summary>
        private static readonly Collider[] clientBuf = new Collider[16];
        private static Mesh fuma;
        private static Material fumaMat;
        private void Build()
        {
            // The mesh and material are built once and shared by all later volleys.
            if (!fuma)
            {
                fuma = Rigs.RestMesh("Fuma", out var src);
                fumaMat = new Material(Rigs.Mat(src));
                if (fumaMat.HasProperty("_EmColor"))
                {
                    fumaMat.SetColor("_EmColor", new Color(.30f, .33f, .38f));
                    fumaMat.SetFloat("_EmPower", .2f);
                    fumaMat.SetTexture("_EmTex", Texture2D.whiteTexture);
                }

                if (fumaMat.HasProperty("_SpecularStrength"))
                {
                    fumaMat.SetFloat("_SpecularStrength", .6f);
                }
            }

            // Makes the sideways axis perpendicular to the throw direction. When that projection
            // collapses, it uses aimRight as given.
            var right = Vector3.ProjectOnPlane(aimRight, dir).normalized;
            if (right.sqrMagnitude < .1f)
            {
                right = aimRight;
            }

            var up = Vector3.Cross(dir, right).normalized;
            for (var i = 0; i < Count; i++)
            {
                // Spreads lanes evenly from −1 to 1, then scales to ±22 degrees with ±1 degree of
                // seeded jitter. Lane 0 is about −22 degrees and lane 21 about +22, roughly 2.1
                // degrees apart.
                var yaw = i / (float)(Count - 1) * 2f - 1f;
                yaw = yaw * 22f + ((float)rng.NextDouble() - .5f) * 2f;
                // Pitch alternates −2.5 and +2.5 degrees between even and odd lanes, plus ±1.5
                // degrees of jitter, giving two staggered rows.
                var pitch = ((float)rng.NextDouble() - .5f) * 3f + (i % 2 == 0 ? -2.5f : 2.5f);
                laneDir[i] = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right) * dir;
                lanePos[i] = origin;
                var star = new GameObject("Shuriken" + i);
                star.transform.SetParent(transform, false);
                star.AddComponent<MeshFilter>().sharedMesh = fuma;
                star.AddComponent<MeshRenderer>().sharedMaterial = fumaMat;
                star.transform.localScale = Vector3.one * CloneScale;
                // Stars stay hidden until the lead splits.
                star.SetActive(false);
                stars[i] = star.transform;
                var trail = star.AddComponent<TrailRenderer>();
                trail.sharedMaterial = Fx.Glow;
                trail.startColor = new Color(.7f, .82f, 1f, .40f);
                trail.endColor = new Color(.7f, .82f, 1f, 0f);
                trail.time = .07f;
                trail.startWidth = .22f;
                trail.endWidth = 0f;
                // Dress thickens this star and adds its outline child.
                Dress(star.transform, i);
            }

            var b = new GameObject("BigFuma");
            b.transform.SetParent(transform, false);
            b.AddComponent<MeshFilter>().sharedMesh = fuma;
            b.AddComponent<MeshRenderer>().sharedMaterial = fumaMat;
            b.transform.localScale = Vector3.one * LeadScale;
            big = b.transform;
            var bt = b.AddComponent<TrailRenderer>();
            bt.sharedMaterial = Fx.Glow;
            bt.startColor = new Color(.75f, .85f, 1f, .5f);
            bt.endColor = new Color(.75f, .85f, 1f, 0f);
            bt.time = .08f;
            bt.startWidth = .4f;
            bt.endWidth = 0f;
            big.position = origin;
            leadPrev = origin;
            Dress(big, -1);
            // Self-destructs after 48 / 58 + 0.5 ≈ 1.33 seconds. That is longer than the split
            // time plus the 0.83 seconds lanes need to reach Range.
            Destroy(gameObject, Range / Speed + .5f);
        }

        private static Material rimMat;
        /// <summary>
        /// Builds rimMat on first use, copying fumaMat, so Build must have created fumaMat first.
        /// The outline child is wider in X and Z but flatter than its parent, and it casts no
        /// shadow.
        /// </summary>
        private void Dress(Transform star, int i)
        {
            if (!rimMat)
            {
                rimMat = new Material(fumaMat);
                rimMat.color = new Color(.78f, .82f, .88f);
                if (rimMat.HasProperty("_EmColor"))
                {
                    rimMat.SetColor("_EmColor", new Color(.55f, .6f, .66f));
                }

                if (rimMat.HasProperty("_EmPower"))
                {
                    rimMat.SetFloat("_EmPower", .6f);
                }

                if (rimMat.HasProperty("_EmTex"))
                {
                    rimMat.SetTexture("_EmTex", Texture2D.whiteTexture);
                }

                if (rimMat.HasProperty("_SpecularStrength"))
                {
                    rimMat.SetFloat("_SpecularStrength", .8f);
                }
            }

            var s = star.localScale;
            star.localScale = new Vector3(s.x, s.y * Thick, s.z);
            var rim = new GameObject("StarOutline");
            rim.transform.SetParent(star, false);
            rim.transform.localScale = new Vector3(RimScale, .8f, RimScale);
            rim.AddComponent<MeshFilter>().sharedMesh = fuma;
            var r = rim.AddComponent<MeshRenderer>();
            r.sharedMaterial = rimMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Before the split, moves the lead disc. After it, moves each lane outward from the split
        /// point. Lane position comes from elapsed time, not by adding each frame's step.
        /// </summary>
        private void Update()
        {
            var t = Time.time - born;
            if (!split)
            {
                var prev = leadPrev;
                // The lead stops advancing at SplitAt even if that frame's time runs past it.
                var to = origin + dir * Speed * Mathf.Min(t, SplitAt);
                var stop = false;
                var hitEnemy = false;
                var normal = Vector3.up;
                RaycastHit sw;
                // World geometry stops the lead at the impact point, and the surface normal is
                // kept for sticking.
                if (Physics.Linecast(prev, to, out sw, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    to = sw.point;
                    stop = true;
                    normal = sw.normal;
                }

                // Only the server damages. Capsule receives the hit set and fills found, and
                // hit.Add skips any health component already struck.
                if (server && owner)
                {
                    found.Clear();
                    Combat.Capsule(owner, prev, to, LeadRadius, found, hit);
                    foreach (var x in found)
                    {
                        if (!x || !x.healthComponent || !hit.Add(x.healthComponent))
                        {
                            continue;
                        }

                        Combat.Source = "ShurikenLead";
                        var p = Combat.Point(x, prev);
                        Combat.Deal(owner, x, p, Coefficient, 1f, crit, dir * 300f);
                        Fx.Emit(Fx.StaffHit, p, .9f, prev);
                        hitEnemy = true;
                    }
                }
                else if (!server)
                {
                    var count = Physics.OverlapCapsuleNonAlloc(prev, to, LeadRadius, clientBuf, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                    for (var i = 0; i < count; i++)
                    {
                        var x = clientBuf[i].GetComponent<HurtBox>();
                        if (owner && Combat.Target(x, owner))
                        {
                            hitEnemy = true;
                            break;
                        }
                    }
                }

                big.position = to;
                big.rotation = Disc(dir, aimRight, t * SpinRate * 1.05f);
                leadPrev = to;
                // A lead that hits or sticks marks every lane done, so no fan spawns. The lead
                // vanishes on an enemy and sticks on a wall.
                if (hitEnemy || stop)
                {
                    split = true;
                    leadSpent = true;
                    for (var i = 0; i < Count; i++)
                    {
                        done[i] = true;
                    }

                    if (hitEnemy)
                    {
                        big.gameObject.SetActive(false);
                    }
                    else
                    {
                        StuckStar.Stick(big, to, dir, normal);
                    }

                    Combat.Trace?.Invoke("SHURIKEN_LEAD_" + (hitEnemy ? "HIT" : "STUCK") + " age=" + t.ToString("0.000") + " dist=" + Vector3.Distance(origin, to).ToString("0.0") + " server=" + server);
                    return;
                }

                // Until SplitAt the lead keeps flying unless it stopped above.
                if (t < SplitAt)
                {
                    return;
                }

                split = true;
                big.gameObject.SetActive(false);
                for (var i = 0; i < Count; i++)
                {
                    // Every lane starts from the lead's final position. big stays there, hidden,
                    // as the origin for every lane.
                    lanePos[i] = big.position;
                    stars[i].position = big.position;
                    stars[i].gameObject.SetActive(true);
                }

                Fx.Particles(transform, Fx.SmokeMat, new Color(1f, 1f, 1f, .8f), .9f, .35f, 3f, 12).Emit(8);
            }

            var tt = t - SplitAt;
            for (var i = 0; i < Count; i++)
            {
                if (done[i])
                {
                    continue;
                }

                var prev = lanePos[i];
                // At lane time 0.5 seconds, for example, a lane is 29 units from the split point
                // along its direction.
                var current = big.position + laneDir[i] * Speed * tt;
                // Lanes end past 48 units, which is about 0.83 seconds after the split.
                if (tt * Speed > Range)
                {
                    done[i] = true;
                    stars[i].gameObject.SetActive(false);
                    continue;
                }

                var stop = false;
                var normal = Vector3.up;
                RaycastHit world;
                if (Physics.Linecast(prev, current, out world, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    current = world.point;
                    done[i] = true;
                    stop = true;
                    normal = world.normal;
                }

                if (server && owner)
                {
                    found.Clear();
                    Combat.Capsule(owner, prev, current, CloneRadius, found, hit);
                    foreach (var x in found)
                    {
                        if (!hit.Add(x.healthComponent))
                        {
                            continue;
                        }

                        Combat.Source = "Shuriken";
                        Combat.Deal(owner, x, Combat.Point(x, prev), Coefficient, 1f, crit, laneDir[i] * 300f);
                        // A lane that hits a target ends there. Clearing stop hides the star
                        // instead of sticking it, even if a wall was also hit this frame.
                        done[i] = true;
                        stop = false;
                        Fx.Emit(Fx.StaffHit, Combat.Point(x, prev), .7f, prev);
                    }
                }
                else if (!server)
                {
                    var count = Physics.OverlapCapsuleNonAlloc(prev, current, CloneRadius, clientBuf, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                    for (var j = 0; j < count; j++)
                    {
                        var x = clientBuf[j].GetComponent<HurtBox>();
                        if (owner && Combat.Target(x, owner))
                        {
                            done[i] = true;
                            stop = false;
                            break;
                        }
                    }
                }

                lanePos[i] = current;
                stars[i].position = current;
                // Each lane's spin is offset by 40 degrees per index, so the stars do not turn in
                // step.
                var spin = t * SpinRate + i * 40;
                stars[i].rotation = Disc(laneDir[i], aimRight, spin);
                if (done[i])
                {
                    if (stop)
                    {
                        StuckStar.Stick(stars[i], current, laneDir[i], normal);
                    }
                    else
                    {
                        stars[i].gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Faces the disc along d and spins it about the axis Cross(d, aimRight), flipped to point
        /// upward. For d along +Z and aimRight along +X this axis is +Y, so the disc lies flat.
        /// </summary>
        public static Quaternion Disc(Vector3 d, Vector3 aimRight, float spin)
        {
            var yAxis = Vector3.Cross(d, aimRight);
            // Falls back to world up when d and aimRight are nearly parallel.
            if (yAxis.sqrMagnitude < .0001f)
            {
                yAxis = Vector3.up;
            }

            yAxis.Normalize();
            if (Vector3.Dot(yAxis, Vector3.up) < -.001f)
            {
                yAxis = -yAxis;
            }

            return Quaternion.AngleAxis(spin, yAxis) * Quaternion.LookRotation(d, yAxis);
        }
        /// <summary>
        /// Reusable list for Combat.Capsule results. It is cleared before each query.
        /// </summary>
        private readonly List<HurtBox> found = new List<HurtBox>();
    }
}
