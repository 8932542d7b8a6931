/*
 * Implements wall-running for the character and a water vortex skill that an electric hit can set
 * off. On the machine with authority, a hook on CharacterMotor.PreMove runs WallRun.Drive each
 * motor step. Drive calls Decide, which runs at most once per fixed step and uses sphere casts,
 * jump input and the Body/Weapon state machines to attach, steer, hand off at a crest or detach,
 * and then overwrites the motor velocity. On remote copies, FixedUpdate rebuilds a wall-run
 * estimate from HiruzenRemoteMotion velocity, and the View* properties pick whichever source
 * applies. WaterCast fires once partway through the skill, and the server spawns a VortexActor
 * that pulls, ticks damage, bursts and destroys itself on a fixed age timeline, syncing its
 * centre, start time, owner and electrified flag to clients.
 */
using RoR2;
using RoR2.Skills;
using ExtraSkillSlots;
using BepInEx;
using EntityStates;
using Rewired;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;


namespace HiruzenMod
{
    public sealed class WallRun : MonoBehaviour
    {
        /// <summary>
        /// Fetched lazily by ViewRemote; while it is missing, the lookup is retried on every read.
        /// </summary>
        HiruzenRemoteMotion rm;
        CharacterBody body; CharacterMotor motor; InputBankTest input; EntityStateMachine bodyMachine, weaponMachine;
        /// <summary>
        /// decisionAt starts at -1 so the first Decide call always runs; waitForRelease blocks
        /// re-attaching until jump is let go; consumeJumpThisFrame is what OwnsJump reports when
        /// not running.
        /// </summary>
        Vector3 wallNormal, surfaceUp; float detachUntil, lastContact, decisionAt = -1f; bool waitForRelease, consumeJumpThisFrame, flipLateral;
        /// <summary>
        /// Incremented once per fresh attach in Decide and never reset in this class.
        /// </summary>
        public int Attached;
        // Reconstructed directly from the source-of-truth position history.  Orientation can tell us the
        // player is facing a wall, but this is true only while their body has collided into that wall.
        bool vRun; float vSince, vLost, vSpeed, prevVy, ay; Vector3 vNormal = Vector3.forward, vTravel = Vector3.up, vContact;
        bool ViewRemote {
            get {
                if (!rm)
                    rm = HiruzenRemoteMotion.For(body);
                // Only a component that exists and reports Remote switches the View* properties to
                // the estimated state.
                return rm && rm.Remote;
            }
        }
        /// <summary>
        /// Each View* property returns the estimate from DeriveWall on remote copies and the
        /// locally simulated run state otherwise.
        /// </summary>
        public bool ViewRunning {
            get {
                return ViewRemote ? vRun : Running;
            }
        }
        public bool ViewStanding {
            get {
                // On remote copies, "standing" means the velocity along the wall plane is under
                // 1.2.
                return ViewRemote ? vRun && vSpeed < 1.2f : Standing;
            }
        }
        public Vector3 ViewNormal {
            get {
                return ViewRemote ? vNormal : wallNormal;
            }
        }
        public Vector3 ViewTravel {
            get {
                return ViewRemote ? vTravel : TravelDirection;
            }
        }
        public Vector3 ViewContact {
            get {
                return ViewRemote ? vContact : ContactPoint;
            }
        }
        void FixedUpdate() {
            // Without a body, or on the authoritative side, the estimate is cleared so a later
            // switch to remote starts with no contact time.
            if (!body || !ViewRemote) {
                vRun = false; vSince = vLost = 0f;
                return;
            }
            DeriveWall();
        }
        /// <summary>
        /// Infers a wall run only from observed motion and world sphere casts, with hysteresis on
        /// both starting and stopping.
        /// </summary>
        void DeriveWall() {
            float dt = Time.fixedDeltaTime; var vel = rm.Velocity;
            // Exponentially smoothed vertical acceleration; at dt 0.02 the blend factor is 1 -
            // e^-0.24, about 0.21, per step.
            ay = Mathf.Lerp(ay, (vel.y - prevVy) / dt, 1f - Mathf.Exp(-dt * 12f)); prevVy = vel.y;
            // Falling means sinking faster than 3, or a strong downward acceleration while already
            // moving down.
            bool contact = false; RaycastHit hit = default; bool falling = vel.y < -3f || (ay < -20f && vel.y < -0.5f);
            // A ballistic arc shows acceleration near gravity, so near-zero acceleration at least
            // 0.3 s after a jump suggests motion held against a wall.
            bool offArc = ay > -12f && ay < 12f && Time.time - rm.LastJumpAt > 0.3f;
            if (!rm.Grounded && (!falling && (vRun || offArc))) {
                var horiz = Vector3.ProjectOnPlane(vel, Vector3.up);
                Vector3 aim = body.characterDirection ? body.characterDirection.forward : transform.forward;
                // Probe order: toward the current wall when running, otherwise horizontal velocity
                // if above 0.2 (squared 0.04) or aim; then aim; then toward the wall again, which
                // is skipped unless running.
                Vector3[] dirs = { vRun ? -vNormal : (horiz.sqrMagnitude > 0.04f ? horiz.normalized : aim), aim, -vNormal };
                float best = float.MaxValue;
                for (int i = 0; i < dirs.Length; i++) {
                    if (dirs[i].sqrMagnitude < 0.5f || (i == 2 && !vRun)) continue;
                    // The nearest hit whose normal is neither floor-like (y above 0.7) nor
                    // ceiling-like (y below -0.65) wins.
                    if (Physics.SphereCast(body.corePosition, 0.22f, dirs[i].normalized, out RaycastHit h, 1.25f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                        h.normal.y >= -0.65f && h.normal.y <= 0.7f && h.distance < best) {
                        best = h.distance; hit = h; contact = true;
                    }
                }
            }
            // Contact must last 0.08 s to start a run and be missing for 0.1 s to end it; at dt
            // 0.02 that is 4 and 5 steps.
            if (contact) { vSince += dt; vLost = 0f;
                // The normal snaps to the first contact, then is smoothed by 1 - e^-(20·dt) per
                // step while running.
                vNormal = vRun ? Vector3.Slerp(vNormal, hit.normal, 1f - Mathf.Exp(-dt * 20f)).normalized : hit.normal;
                vContact = hit.point;
            }
            else { vLost += dt; vSince = 0f; }
            if (!vRun && vSince >= 0.08f) vRun = true;
            if (vRun && vLost >= 0.1f) vRun = false;
            if (vRun) {
                var t = Vector3.ProjectOnPlane(vel, vNormal); vSpeed = t.magnitude;
                // Travel follows in-plane velocity above 0.6; otherwise it falls back to the
                // wall's own up, and to world up if that projection comes out zero.
                vTravel = vSpeed > 0.6f ? t.normalized : Vector3.ProjectOnPlane(Vector3.up, vNormal).normalized;
                if (vTravel.sqrMagnitude < 0.1f) vTravel = Vector3.up;
            }
        }

        public string SurfaceName { get; private set; }
        /// <summary>
        /// Seconds since Decide last confirmed wall contact, on the fixed-time clock.
        /// </summary>
        public float ContactAge { get { return Time.fixedTime - lastContact; } }
        public bool Running { get; private set; }
        public Vector3 TravelDirection { get; private set; } = Vector3.up;
        public Vector3 Normal { get { return wallNormal; } }
        /// <summary>
        /// travelInput is the stick magnitude from SetTravel, so holding still while running counts
        /// as standing.
        /// </summary>
        public bool Standing { get { return Running && travelInput < 0.1f; } }
        public Vector3 ContactPoint { get; private set; }
        public static float MinimumTravelAngle { get { return Tuning.WallMinimumAngle.Value; } }
        /// <summary>
        /// Expresses the world move vector in aim-relative axes on the horizontal plane (x right, y
        /// forward), using the character facing when the aim is nearly vertical. Example: aim along
        /// +z and move along +x give (1, 0).
        /// </summary>
        Vector2 MoveAxes() {
            Vector3 forward = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up);
            if (forward.sqrMagnitude < 0.001f) forward = body.characterDirection.forward;
            forward.Normalize(); Vector3 right = Vector3.Cross(Vector3.up, forward);
            return new Vector2(Vector3.Dot(input.moveVector, right), Vector3.Dot(input.moveVector, forward));
        }

        /// <summary>
        /// Builds the wall frame: forward is the wall's up, carried through the normal change while
        /// running so curved walls keep a consistent up, or world up projected on the wall at
        /// attach. Stick y maps to forward, stick x to lateral. Returns false to refuse the attach
        /// or end the run.
        /// </summary>
        bool SetTravel(Vector3 normal, Vector2 axes) {
            Vector3 forward = Running
                ? Vector3.ProjectOnPlane(Quaternion.FromToRotation(wallNormal, normal) * surfaceUp, normal).normalized
                : Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            // A normal close to vertical leaves no usable up direction on the surface.
            if (forward.sqrMagnitude < 0.1f) return false;
            Vector3 lateral = Vector3.Cross(normal, forward).normalized;
            // On attach, the sideways axis is flipped so pushing right moves toward the aim's
            // right; that choice holds for the rest of the run.
            if (!Running) flipLateral = Vector3.Dot(lateral, Vector3.Cross(Vector3.up, input.aimDirection)) < 0f;
            if (flipLateral) lateral = -lateral;
            Vector3 requested = forward * axes.y + lateral * axes.x;
            travelInput = Mathf.Clamp01(requested.magnitude);
            // With under 0.1 input, an attach is refused; a running player keeps the previous
            // direction, re-projected onto the new normal, and Drive scales speed down by
            // travelInput.
            if (travelInput < 0.1f) {
                if (!Running) return false;
                surfaceUp = forward;
                TravelDirection = Vector3.ProjectOnPlane(TravelDirection, normal).normalized;
                if (TravelDirection.sqrMagnitude < 0.1f) TravelDirection = forward;
                return true;
            }
            // Stick pitch in aim space, e.g. axes (0.5, 0.5) give asin(0.707) = 45°; on a
            // near-vertical wall, a pitch below the configured minimum refuses travel.
            float pitch = Mathf.Asin(Mathf.Clamp(axes.y / Mathf.Max(0.01f, axes.magnitude), -1f, 1f)) * Mathf.Rad2Deg;
            if (Mathf.Abs(normal.y) < 0.3f && Vector3.Dot(forward, Vector3.up) > 0.7f && pitch < MinimumTravelAngle)
                return false;
            surfaceUp = forward;
            TravelDirection = requested.normalized;
            return true;
        }

        public static void Install() {
            // Drive runs after the original PreMove so its velocity overrides the motor's own
            // result, and only where this motor has authority.
            On.RoR2.CharacterMotor.PreMove += (orig, motor, dt) => {
                orig(motor, dt); var w = motor.GetComponent<WallRun>();
                if (w && motor.hasEffectiveAuthority) w.Drive(dt);
            };
        }

        /// <summary>
        /// Decide checks these for null before using them.
        /// </summary>
        void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); input = GetComponent<InputBankTest>(); }

        /// <summary>
        /// Before a run, one cast along horizontal move input (reach 1.05) must find a
        /// near-vertical face (|normal.y| &lt; 0.55).
        /// </summary>
        bool Wall(out RaycastHit hit) {
            hit = default;
            if (!Running) {
                Vector3 moveDir = Vector3.ProjectOnPlane(input.moveVector, Vector3.up).normalized;
                return moveDir.sqrMagnitude > 0.5f && Physics.SphereCast(body.corePosition, .22f,
                    moveDir, out hit, 1.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.normal.y) < .55f;
            }
            // Verticality being correct is not enough: a distant nearly-horizontal desk can satisfy the ray
            // at chest height.  Run probes must meet something whose outward direction still carries along
            // the same wall, so remain disconnected once the body has genuinely separated from that face.
            float best = float.MaxValue; bool found = false;
            // Probes: 0 straight in, 1 from 0.5 ahead along travel, 2 angled ahead, 3 angled
            // behind, 4 angled along surfaceUp; each starts 0.12 out from the wall.
            for (int probe = 0; probe < 5; probe++) {
                Vector3 origin = body.corePosition + wallNormal * 0.12f + (probe == 1 ? TravelDirection * .5f : Vector3.zero);
                Vector3 sample = -wallNormal + (probe == 2 ? TravelDirection * .6f : probe == 3 ? -TravelDirection * .45f : probe == 4 ? surfaceUp * .35f : Vector3.zero);
                if (Physics.SphereCast(origin, .22f, sample.normalized, out RaycastHit candidate, 1.35f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && candidate.normal.y >= -.65f && candidate.normal.y <= .7f && Vector3.Dot(candidate.normal, wallNormal) >= .45f) {
                    // Probe order is not a quality ranking.  Equal-distance forward/up/around contacts must lose
                    // to the tangent-carrying surface, or a leg-blocking riser can masquerade as the horizontal wall.
                    float score = candidate.distance + (1f - Vector3.Dot(candidate.normal, wallNormal)) * .35f;
                    if (score < best) { best = score; hit = candidate; found = true; }
                }
            }
            return found;
        }
        /// <summary>
        /// Busy when the Body machine is not in HiruzenMain or the Weapon machine is not Idle; a
        /// machine that is not found never counts as busy.
        /// </summary>
        bool Busy() {
            if (!bodyMachine) bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!weaponMachine) weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            return (bodyMachine && bodyMachine.state != null && !(bodyMachine.state is HiruzenMain)) ||
                   (weaponMachine && weaponMachine.state != null && !(weaponMachine.state is EntityStates.Idle));
        }

        void Decide() {
            // The decisionAt guard makes OwnsJump and Drive share one decision per fixed step,
            // whichever runs first.
            if (decisionAt == Time.fixedTime) return;
            decisionAt = Time.fixedTime; consumeJumpThisFrame = false;
            if (!body || !motor || !input || !body.healthComponent || !body.healthComponent.alive) { Detach(false); return; }
            if (Busy()) {
                if (Running) { Detach(false); waitForRelease = true; }
                return;
            }
            // Wall-running needs jump held; releasing it always clears waitForRelease and ends any
            // run.
            if (!input.jump.down) { waitForRelease = false; if (Running) Detach(false); return; }
            // detachUntil is 0.28 s after any detach, or 0.3 s after DetachForTeleport.
            if (waitForRelease || Time.fixedTime < detachUntil) return;
            Vector2 axes = MoveAxes();
            // Pulling the stick mostly back while running kicks off the wall with the push
            // impulse.
            if (Running && axes.y < -.65f && Mathf.Abs(axes.x) < .35f) {
                Detach(true); consumeJumpThisFrame = true; return;
            }
            if (!Wall(out RaycastHit hit)) {
                // Attachment opens an air-jump sample; reaching a crest must immediately decay into an
                // ordinary jump rather than carrying wall locomotion onto the roof.
                if (Running && Time.fixedTime - lastContact > 0.12f) {
                    bool climbs = Vector3.Dot(TravelDirection, Vector3.up) > 0.2f;
                    Vector3 away = -wallNormal; Detach(false);
                    // Mantle handoff: partly arrive on top and partly continue from the wall, preventing
                    // the common dead zone between falling below a newly discovered ledge and cresting it.
                    if (climbs) motor.velocity = Vector3.up * 4f + away * Mathf.Min(body.moveSpeed, 7f);
                    consumeJumpThisFrame = true; waitForRelease = true;
                    Combat.Trace?.Invoke("WALL_CREST climbing=" + climbs);
                }
                return;
            }
            // Attaching needs the stick pushed into the wall, a dot of at least 0.35 with the
            // inward normal.
            if (!Running && Vector3.Dot(input.moveVector, -hit.normal) < .35f) return;
            // A dot below 0.45 means the faces differ by more than about 63°, which ends the run
            // instead of bending onto the new face.
            if (Running && Vector3.Dot(wallNormal, hit.normal) < .45f) { Detach(false); waitForRelease = true; return; }
            // At dt 0.02 the smoothing moves a third of the way, 1 - e^-0.4 ≈ 0.33, toward the new
            // normal each step.
            Vector3 normal = Running ? Vector3.Slerp(wallNormal, hit.normal, 1f - Mathf.Exp(-Time.fixedDeltaTime * 20f)).normalized : hit.normal;
            if (!SetTravel(normal, axes)) { Detach(false); waitForRelease = true; consumeJumpThisFrame = true; return; }
            if (!Running) {
                // Ungrounding stops the controller from snapping back to the floor during the
                // first frames of the run.
                motor.Motor.ForceUnground(.1f); Attached++;
                Combat.Trace?.Invoke("WALL_ATTACH surface=" + hit.collider.name + " normal=" + hit.normal);
            }
            wallNormal = normal; ContactPoint = hit.point; SurfaceName = hit.collider.name; lastContact = Time.fixedTime; Running = true; consumeJumpThisFrame = true;
        }

        /// <summary>
        /// Returns true when wall-running claims the jump input for this step.
        /// </summary>
        public bool OwnsJump() {
            if (!motor || !motor.hasEffectiveAuthority) return false;
            // Called after base jump input.  Without updating now, the ordinary jump runs first and the
            // impulse is detached by the same-frame Decide() below.
            Decide(); return Running || consumeJumpThisFrame;
        }
        float travelInput = 1f;
        void Drive(float deltaTime) {
            Decide(); if (!Running) return;
            // Speed scales with moveSpeed relative to 7 and with stick strength; a moveSpeed of 14
            // doubles it.
            float along = Tuning.WallSpeed.Value * Mathf.Max(0f, body.moveSpeed / 7f) * travelInput;
            // The 1.8 inward component keeps the body pressed against the face so the next probes
            // still reach it; lastVelocity is set to the same value.
            motor.velocity = TravelDirection * along - wallNormal * 1.8f; motor.lastVelocity = motor.velocity;
        }
        // Escape hatch, not a tuning impulse.  Sidestep and direction change pass through a reference pose,
        // and letting the wall decider run there makes an unrelated face reappear under your feet.
        public void DetachForTeleport() {
            // Resetting decisionAt lets Decide run again within the same fixed step, where the new
            // cooldown and waitForRelease stop any re-attach.
            Detach(false); waitForRelease = true; detachUntil = Time.fixedTime + .3f; decisionAt = -1f;
        }
        public void Detach(bool push) {
            // Does nothing unless running, so repeated calls keep the first cooldown.
            if (!Running) return; Running = false; detachUntil = Time.fixedTime + .28f;
            // Kick-off: at least 7 outward plus up to 11 upward, e.g. jumpPower 15 gives 9; jump
            // must then be released before another attach.
            if (push && motor) { motor.Motor.ForceUnground(.1f); motor.velocity = wallNormal * Mathf.Max(7f, body.moveSpeed) + Vector3.up * Mathf.Min(11f, body.jumpPower * .6f); motor.lastVelocity = motor.velocity; waitForRelease = true; }
            Combat.Trace?.Invoke("WALL_DETACH push=" + push);
        }
        /// <summary>
        /// Ends any run when the component is disabled.
        /// </summary>
        void OnDisable() { Detach(false); }
    }

    /// <summary>
    /// Skill state: after 0.36 s it aims once and spawns the vortex on the server, then hands back
    /// to main at 0.62 s on the authority.
    /// </summary>
    public sealed class WaterCast : BaseSkillState
    {
        const float Duration = .62f;
        const float Release = .36f;
        bool fired; Gesture g; Vector3 target;

        public override void OnEnter() {
            base.OnEnter(); characterBody.SetAimTimer(1.5f); StartAimMode(1.5f, false);
            // The gesture is kept so OnExit can end the same one.
            var cv = CharVisual.Find(characterBody); if (cv) { g = new Gesture { clip = "skl3_s", startF = 10f, endF = 40f, duration = .72f, holdUpper = CharVisual.CastHold }; cv.PlayGesture(g); }
            Snd.Voice(characterBody, "Water", .8f, false);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // fired makes the cast happen once even though FixedUpdate keeps running until
            // Duration.
            if (!fired && fixedAge >= Release) {
                fired = true;
                target = Aim(GetAimRay(), characterBody);
                // Host owns the field; predicted clients already receive the standard cast effect below.
                if (NetworkServer.active) VortexActor.Spawn(characterBody, target);
                Util.PlaySound("Play_engi_M2_throw", gameObject);
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        // Hitscan to the surface under the crosshair without authored pitch clamping: look low to water the floor, high to reach ceilings.
        public static Vector3 Aim(Ray ray, CharacterBody owner) {
            // Damage hitboxes are not terrain: a body under the crosshair is resolved to the ground beneath it.
            if (Combat.AimHit(ray, owner, 48f, out RaycastHit hit, true)) {
                var hb = hit.collider.GetComponent<HurtBox>();
                if (hb && hb.healthComponent && hb.healthComponent.body) {
                    // Looks for ground up to 30 below a point 1 above the target's feet, falling
                    // back to the feet.
                    var b = hb.healthComponent.body; return Combat.TryGround(b.footPosition + Vector3.up, 30f, out var f) ? f : b.footPosition;
                }
                return hit.point;
            }
            // With no hit within 48, takes the point 32 along the ray and drops it onto ground
            // within 40, if any.
            var p = ray.GetPoint(32f); return Combat.TryGround(p, 40f, out var g) ? g : p;
        }

        /// <summary>
        /// Fades the gesture over 0.12 s only if OnEnter created one.
        /// </summary>
        public override void OnExit() { if (g != null) CharVisual.Find(characterBody)?.EndGesture(g, .12f); base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    // Awards/live instances belong to the host/server. Every client predicts the same volume from the
    // duration-synchronized component after this object is spawned.
    public sealed class VortexActor : NetworkBehaviour
    {
        /// <summary>
        /// Built once by Build and registered with the plugin's network prefab list so clients can
        /// spawn it.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// Timeline in seconds of Age: pull from Flood to CollapseEnd, stronger inward pull without
        /// lift from VortexEnd, one burst at CollapseEnd, destroy at Life; Ticks damage ticks at
        /// 0.7 + 0.5k, i.e. 0.7 to 4.7.
        /// </summary>
        public const float Radius = 8.5f, Height = 14f, Flood = .45f, VortexEnd = 5.3f, CollapseEnd = 5.7f, Life = 6.35f, Ticks = 9f;
        public Vector3 center; public float startTime; public bool electrified; public GameObject owner; public float electrifyTime;
        /// <summary>
        /// Run.instance.fixedTime is preferred when a run exists, and startTime is read from the
        /// same clock.
        /// </summary>
        public float Age => Run.instance ? Run.instance.fixedTime - startTime : Time.fixedTime - startTime;
        /// <summary>
        /// Maintained by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<VortexActor> Active = new List<VortexActor>();
        /// <summary>
        /// Assigned in Spawn from a static counter and used in trace and log text; it is not among
        /// the serialized fields.
        /// </summary>
        static uint nextId = 1; uint id; public uint Id => id;
        public static void Build() {
            var go = new GameObject("HiruzenCrushingVortex"); go.AddComponent<NetworkIdentity>(); go.AddComponent<VortexActor>();
            Prefab = PrefabAPI.InstantiateClone(go, "HiruzenCrushingVortex", true); Object.DestroyImmediate(go);
            Plugin.NetworkPrefabs.Add(Prefab);
        }
        /// <summary>
        /// Fields are set before NetworkServer.Spawn so the initial serialization carries them to
        /// clients.
        /// </summary>
        public static void Spawn(CharacterBody owner, Vector3 at) {
            var go = Object.Instantiate(Prefab, at, Quaternion.identity); var a = go.GetComponent<VortexActor>();
            a.center = at; a.owner = owner.gameObject; a.ownerBody = owner;
            a.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            a.id = nextId++;
            NetworkServer.Spawn(go);
            Combat.Trace?.Invoke("VORTEX_SPAWN at=" + at + " owner=" + owner.footPosition + " dist=" + Vector3.Distance(at, owner.footPosition).ToString("0.0"));
        }
        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }
        CharacterBody ownerBody; int ticks; bool burst;
        void Start() {
            // Resolves the body from the synced owner object when Spawn did not set it on this
            // instance.
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            gameObject.AddComponent<VortexLook>().actor = this;
            Snd.Sfx("S_Water", gameObject);
        }
        /// <summary>
        /// Volume widening with height: radius 0.55·8.5 = 4.675 at the centre's level up to 8.5 at
        /// 14, e.g. 6.59 at y = 7; accepted y runs from -2.5 to 15.5, with the base radius used
        /// below the centre.
        /// </summary>
        public bool Contains (Vector3 p, float pad = 0f) {
            var d = p - center; float y = d.y;
            d.y = 0f;
            float r = Mathf.Lerp(Radius * .55f, Radius, Mathf.Clamp01(y / Height)) + pad;
            return y > -2.5f && y < Height + 1.5f && d.sqrMagnitude < r * r;
        }
        public bool Live { get { return Age < CollapseEnd; } }
        void FixedUpdate() {
            // All gameplay effects run on the server only.
            if (!NetworkServer.active) return;
            float age = Age;
            // Destroy is checked first, so nothing else runs on the final step.
            if (age >= Life) { Combat.Trace?.Invoke("VORTEX_END age=" + age.ToString("0.00") + " ticks=" + ticks); NetworkServer.Destroy(gameObject); return; }
            if (!ownerBody) { if (owner) ownerBody = owner.GetComponent<CharacterBody>(); if (!ownerBody) return; }
            if (age >= Flood && age < CollapseEnd) Pull(age);
            // The while loop catches up any ticks whose times passed since the last step, up to 9
            // in total.
            while (ticks < Ticks && age >= .7f + ticks * .5f) { ticks++; Crush(1.2f, .5f, "VortexTick"); }
            if (!burst && age >= CollapseEnd) { burst = true; Combat.Source = "VortexBurst"; Combat.Trace?.Invoke("VORTEX_BURST age=" + age.ToString("0.00")); Burst(); }
        }

        // Real displacement, not instantaneous universal damage: central gravity opposes lift, swirl bends
        // every pass clockwise around the core, and the outer rim supplies the extra impulse that supplies
        // the upward flood. Mass scales acceleration so light enemies swing or reach the column while
        // boss-scale targets only drift.
        void Pull(float age) {
            // From VortexEnd the pull gets stronger inward and adds no lift.
            bool opening = age >= VortexEnd;
            float dt = Time.fixedDeltaTime;
            foreach (var b in CharacterBody.readOnlyInstancesList) {
                if (!Combat.TargetBody(b, ownerBody) || !Contains(b.corePosition, 1f)) continue;
                // Heavy targets are not moved, only given a 0.4 s Slow80 refreshed each step.
                if (Combat.IsHeavy(b)) { b.AddTimedBuff(RoR2Content.Buffs.Slow80, .4f); continue; }
                Vector3 toAxis = new Vector3(center.x, b.corePosition.y, center.z) - b.corePosition;
                // The inward direction is zeroed within 0.2 of the axis to avoid dividing by a
                // near-zero distance.
                float horizontal = toAxis.magnitude; Vector3 inward = horizontal < .2f ? Vector3.zero : toAxis / horizontal;
                Vector3 tangent = Vector3.Cross(Vector3.up, inward);
                // Example: mass 100 gives 1, mass 400 gives 0.5, mass 30 or less is capped at 1.4,
                // and mass of about 1111 or more hits the 0.3 floor.
                float massScale = Mathf.Clamp(Mathf.Sqrt(100f / Mathf.Max(30f, Combat.Mass(b))), .3f, 1.4f);
                float lift = b.corePosition.y < center.y + 4.5f ? 7f : 1.5f;
                // Inward pull fades linearly within 2 of the axis; lift is 7 below 4.5 above the
                // centre and 1.5 above that.
                Vector3 desired = (inward * (opening ? 22f : 13f) * Mathf.Clamp01(horizontal / 2f) + tangent * 8f + Vector3.up * (opening ? 0f : lift)) * massScale;
                if (b.characterMotor) {
                    var m = b.characterMotor;
                    // A grounded controller can kinematically erase the very lift the collapse relies on.
                    // Unground only for that positive impulse; the rest keeps the old shuffling/pulling motion.
                    if (m.isGrounded && desired.y > 1f) m.Motor.ForceUnground(.1f);
                    // The velocity blends toward the target by 1 - e^-(7·dt), about 0.13 per step
                    // at 0.02.
                    m.velocity = Vector3.Lerp(m.velocity, desired, 1f - Mathf.Exp(-dt * 7f));
                } else if (b.rigidbody && !b.rigidbody.isKinematic)
                    b.rigidbody.velocity = Vector3.Lerp(b.rigidbody.velocity, desired, 1f - Mathf.Exp(-dt * 7f));
            }
        }

        /// <summary>
        /// One crit roll per tick; seen stops a target with several hurtboxes from being hit twice.
        /// </summary>
        void Crush(float coef, float proc, string src) {
            Combat.Source = src; bool crit = ownerBody.RollCrit(); var seen = new HashSet<HealthComponent>();
            // √121.25 = √(8.5² + 7²) reaches from mid-height to the rim at the top or bottom, plus
            // 1 spare.
            var hits = Combat.Around(ownerBody, center + Vector3.up * Height * .5f, Mathf.Sqrt(121.25f) + 1f, false);
            Combat.Trace?.Invoke("VORTEX_TICK id=" + id + " tick=" + ticks + " age=" + Age.ToString("0.00") + " candidates=" + hits.Count);
            foreach (var hb in hits) if (seen.Add(hb.healthComponent)) {
                var p = Combat.Point(hb, center);
                // The candidate's point must lie in the volume with 0.5 of padding before damage
                // is dealt.
                bool inside = Contains(p, .5f);
                if (Combat.Trace != null) {
                    var vb = hb.healthComponent.body;
                    var d = p - center;
                    Combat.Trace.Invoke("VORTEX_TICK_CAND id=" + id + " tick=" + ticks + " victim=" + (vb ? vb.name : "?") +
                        " dy=" + d.y.ToString("0.00") + " dh=" + new Vector2(d.x, d.z).magnitude.ToString("0.00") + " inside=" + inside);
                }
                // Only hits that Combat.Deal reports as dealt apply Soaked.
                if (inside && Combat.Deal(ownerBody, hb, p, coef, proc, crit, Vector3.up * 200f, DamageType.Generic, gameObject, DamageColorIndex.Default, DamageSource.Secondary)) Soak(hb);
            }
        }

        static void Soak(HurtBox h) {
            var b = h.healthComponent ? h.healthComponent.body : null;
            // Soaked lasts 6 s and is what Electrify uses to pick chain targets.
            if (b && h.healthComponent.alive) b.AddTimedBuff(Plugin.Soaked, 6f);
        }
        /// <summary>
        /// Final blast of 5× damage within 9.5 of a point 2.2 above the centre, pushing outward and
        /// up; a target on the axis is pushed straight up.
        /// </summary>
        void Burst() {
            bool crit = ownerBody.RollCrit(); var at = center + Vector3.up * 2.2f;
            foreach (var hb in Combat.Around(ownerBody, at, 9.5f, false)) {
                var p = Combat.Point(hb, at); var d = p - center; d.y = 0;
                d = d.sqrMagnitude < .01f ? Vector3.up : d.normalized;
                if (Combat.Deal(ownerBody, hb, p, 5f, 1f, crit, (d + Vector3.up * .8f).normalized * 1600f, DamageType.Generic, gameObject, DamageColorIndex.Default, DamageSource.Secondary)) Soak(hb);
            }
            Fx.Emit(Fx.WaterBurst, at, Radius, center, 0f, null);
            Snd.Sfx("S_WaterBurst", gameObject);
        }
        public bool Electrify(CharacterBody by) {
            // Server-only and at most once per vortex; a null attacker is refused.
            if (!NetworkServer.active || electrified || !by) return false;
            electrified = true; electrifyTime = Age;
            // Setting the dirty bit makes the changed electrified state serialize to clients.
            SetDirtyBit(1u); Combat.Source = "ElectrifiedVortex";
            var at = center + Vector3.up * 3f;
            Combat.Blast(by, at, 10f, 8f, 1, 900f, DamageType.Shock5s, null, gameObject, .5f, DamageSource.Secondary); Fx.Emit(Fx.ElectricBurst, at, Radius, at, 0f, null);
            // Deliberately bounded to ten enemies.
            int chained = 0; bool crit = by.RollCrit();
            foreach (var b in CharacterBody.readOnlyInstancesList) {
                if (chained >= 10) break;
                // Chains only to soaked targets within 20 of the centre, in body-list order, up to
                // ten.
                if (!Combat.TargetBody(b, by) || !b.HasBuff(Plugin.Soaked) || (b.corePosition - center).sqrMagnitude > 20f * 20f) continue;
                var h = b.mainHurtBox; if (!h) continue;
                Fx.Emit(Fx.Bolt, b.corePosition, .3f, at, chained + 1, null);
                Combat.Deal(by, h, b.corePosition, 3f, .35f, crit, Vector3.zero, DamageType.Generic, gameObject, DamageColorIndex.Default, DamageSource.Secondary);
                chained++;
            }
            Snd.Sfx("S_Electric", gameObject); Snd.Sfx("S_Raikiri", gameObject);
            Plugin.Log.LogInfo("HIRUZEN_COMBO electrified vortex id=" + id + " soakedChains=" + chained);
            return true;
        }
        /// <summary>
        /// Field order must match OnDeserialize exactly; all fields are written on every call,
        /// initial or not.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial) {
            w.Write(center); w.Write(startTime); w.Write(electrified); w.Write(electrifyTime); w.Write(owner);
            return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initial) {
            center = r.ReadVector3(); startTime = r.ReadSingle(); electrified = r.ReadBoolean(); electrifyTime = r.ReadSingle(); owner = r.ReadGameObject();
        }
    }
}
