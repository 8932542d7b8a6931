using RoR2;
using UnityEngine;

namespace HiruzenMod;

/// <summary>Locomotion state (velocity, grounding, jumps) that also works on a non-authority replica. The owner
/// reads its CharacterMotor; observers derive velocity from the change in position each physics step and
/// detect jumps from sudden rises in vertical speed, so effects can share one locomotion velocity.</summary>
public sealed class HiruzenRemoteMotion : MonoBehaviour
{
    /// <summary>
    /// Static, so setting it sends every instance, the owner's included, down the observed path.
    /// </summary>
    public static bool ForceRemote;
    private CharacterBody body;
    private CharacterMotor motor;
    private Vector3 lastPosition;
    private bool primed;
    private readonly float[] recentVy = new float[8];
    private float lastJumpAt = -10;
    private bool wasGrounded = true;
    private Vector3 raw, smooth;
    private int recentAt;
    public int JumpCount { get; private set; }
    /// <summary>Total jumps detected on an observer. Unlike JumpCount it never resets, so a consumer can tell a
    /// new jump apart even when the count looks the same between two polls.</summary>
    public int JumpSerial { get; private set; }
    public float LastJumpAt => lastJumpAt;

    public static HiruzenRemoteMotion For(CharacterBody b)
    {
        if (!b) return null;
        var motion = b.GetComponent<HiruzenRemoteMotion>();
        // Adds the component on first request, so callers never get null for a live body.
        return motion ? motion : b.gameObject.AddComponent<HiruzenRemoteMotion>();
    }

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        motor = GetComponent<CharacterMotor>();
    }

    /// <summary>
    /// Authority comes from the motor when there is one, otherwise from the body.
    /// </summary>
    public bool Owner => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;
    public bool Remote => ForceRemote || !Owner;
    public Vector3 Velocity => Remote ? smooth : motor ? motor.velocity : Vector3.zero;
    public Vector3 RawVelocity => Remote ? raw : motor ? motor.velocity : Vector3.zero;
    /// <summary>
    /// The raycast starts .3 above the feet and reaches .55 down, so ground up to .25 below the
    /// feet counts.
    /// </summary>
    public bool Grounded => motor ? motor.isGrounded : Probe();
    public int Jumps => Remote ? JumpCount : motor ? motor.jumpCount : 0;
    public bool Sprinting => body && body.isSprinting;

    private bool Probe()
        => body && Physics.Raycast(body.footPosition + Vector3.up * .3f, Vector3.down, .55f,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

    /// <summary>
    /// Re-primes after being disabled, so the gap since then is not read as one huge step of
    /// velocity.
    /// </summary>
    private void OnEnable() => primed = false;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (dt <= 0) return;
        var p = transform.position;
        if (!primed) { primed = true; lastPosition = p; raw = smooth = Vector3.zero; return; }
        var instant = (p - lastPosition) / dt;
        lastPosition = p;
        // A speed over 150 is treated as a teleport: velocities are zeroed and jump detection is
        // skipped for this step.
        if (instant.sqrMagnitude > 150 * 150) { raw = smooth = Vector3.zero; return; }
        raw = instant;
        // At a dt of .02 this closes about 36% of the gap per step.
        smooth = Vector3.Lerp(smooth, instant, 1 - Mathf.Exp(-dt * 22));
        bool grounded = Grounded;
        // On landing take the vertical speed as measured rather than smoothed, so the impact is not spread
        // over several steps.
        if (grounded && !wasGrounded) smooth.y = instant.y;
        wasGrounded = grounded;
        float localMinimum = float.MaxValue;
        // The lowest vertical speed over the last eight steps.
        for (int i = 0; i < recentVy.Length; i++) localMinimum = Mathf.Min(localMinimum, recentVy[i]);
        // The count resets only .2 s after the last jump, so a jump detected while still touching
        // ground survives.
        if (grounded) { if (Time.time - lastJumpAt > .2f) JumpCount = 0; }
        else if (instant.y > 2 && instant.y - localMinimum > 7 && Time.time - lastJumpAt > .25f)
        { JumpCount++; JumpSerial++; lastJumpAt = Time.time; for (int i = 0; i < recentVy.Length; i++) recentVy[i] = instant.y; }
        // An eight-slot ring buffer; the write index wraps.
        recentVy[recentAt] = instant.y; recentAt = (recentAt + 1) % recentVy.Length;
    }
}
