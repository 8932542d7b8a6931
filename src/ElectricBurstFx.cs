using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace HiruzenMod;

/// <summary>An electric burst: ten jagged arcs wandering outward and upward from the origin and flickering,
/// a camera-facing flash that swells and fades, a spray of sparks, and a camera shake.</summary>
public sealed class ElectricBurstFx : FxBase
{
    private struct BoltLine { public LineRenderer l; }
    private readonly List<BoltLine> bolts = new();
    private GameObject flash;
    private Material m;

    protected override void Begin()
    {
        life = .9f;
        float r = data.scale;
        // This quad is turned toward the camera every frame in LateUpdate.
        flash = Fx.Quad(transform, null, "Flash");
        m = Fx.Additive(Fx.Soft);
        flash.GetComponent<Renderer>().sharedMaterial = m;
        var l = Fx.Particles(transform, Fx.Glow, new Color(.6f, .85f, 1f), .7f, .5f, r * 2.4f, 80);
        l.Emit(60);

        for (int i = 0; i < 10; i++)
        {
            var go = new GameObject("Arc"); go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Fx.Glow;
            lr.useWorldSpace = true; lr.positionCount = 10; lr.widthMultiplier = .18f;
            lr.startColor = new(.8f, .92f, 1, 1); lr.endColor = new(.8f, .92f, 1, 1);
            // The vertical part is forced to between .1 and .9, so arcs always head upward.
            var dir = Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * .8f + .1f;
            Vector3 p = data.origin;
            for (int j = 0; j < 10; j++)
            {
                lr.SetPosition(j, p);
                var jog = dir + Random.insideUnitSphere * .7f;
                // Nine steps of .13 r take an arc about 1.17 r from the origin.
                p += jog.normalized * r * .13f;
            }
            bolts.Add(new BoltLine { l = lr });
        }
        RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.2f, frequency = 32 }, .35f, 60, true);
    }

    private void LateUpdate()
    {
        // t passes .8 at Age .56 s, after which every arc stays hidden for the rest of the .9 s
        // life.
        float t = Mathf.Clamp01(Age / .7f);
        var cam = Fx.Cam();
        if (cam && flash) flash.transform.rotation = cam.transform.rotation;
        if (flash)
        {
            // The flash expands fast and fades early; the arcs outlive it and flicker out.
            float fade = Mathf.Clamp01(1 - Age / .32f);
            // Grows from .625 r to 1.375 r over .32 s; the square root front-loads the growth.
            flash.transform.localScale = Vector3.one * data.scale * 1.25f * Mathf.Lerp(.5f, 1.1f, Mathf.Sqrt(Mathf.Clamp01(Age / .32f)));
            m.SetColor("_TintColor", new Color(.6f, .82f, 1, fade * fade * .55f));
        }
        foreach (var b in bolts)
            if (b.l)
            {
                // The step changes 30 times a second, and the instance id offsets each arc's
                // phase.
                int pulse = (Mathf.FloorToInt(Age * 30) + b.l.GetInstanceID()) % 3;
                bool show = pulse != 0 && t < .8f;       // a third of the bolts always hide: never all-on at once
                b.l.enabled = show;
            }
    }
}
