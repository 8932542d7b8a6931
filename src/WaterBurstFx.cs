using RoR2;
using UnityEngine;

namespace HiruzenMod;

/// <summary>The water burst: a spray of droplets thrown out of a hemisphere and pulled back down by gravity,
/// a fine mist around the point, and a light camera shake. Short-lived: it is a blast, not weather.</summary>
public sealed class WaterBurstFx : FxBase
{
    protected override void Begin()
    {
        life = 1.3f;
        float r = data.scale;
        // Falls back to the soft texture when the file is not found.
        var tex = Media.Texture("water_spray.png");
        var l = Fx.Particles(transform, Fx.AlphaTex(tex ? tex : Fx.Soft), new Color(.55f, .8f, 1f, .9f), .9f, 1.1f, r * 2.2f, 120);
        // Gravity of 1.8 pulls the droplets back down within their 1.1 s lifetime.
        var m = l.main; m.gravityModifier = 1.8f;
        var sh = l.shape; sh.shapeType = ParticleSystemShapeType.Hemisphere; sh.rotation = new(-90, 0, 0); sh.radius = r * .3f;
        l.Emit(90);
        var mist = Fx.Particles(transform, Fx.AlphaSoft, new Color(.8f, .9f, 1f, .55f), r * .9f, 1.2f, r * .6f, 30);
        // Caps the mist's on-screen size, so a camera inside the mist is not filled by it.
        mist.GetComponent<ParticleSystemRenderer>().maxParticleSize = .3f;
        mist.Emit(18);
        RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = .7f, frequency = 20 }, .3f, 40, true);
    }
}
