using System.Collections.Generic;
using UnityEngine;

namespace HiruzenMod;

/// <summary>Lightning, drawn rather than taken off a strip: a jagged core, a second wilder line along it, three
/// weaker forks off it, and a burst of sparks at the struck point. It lasts 0.28s and varies every strike.</summary>
public sealed class BoltFx : FxBase
{
    private readonly List<LineRenderer> lines = new();
    private System.Random rng;
    private Vector3 a, b;
    private float width;

    protected override void Begin()
    {
        life = .28f;
        a = data.start; b = data.origin;
        width = Mathf.Max(.05f, data.scale);
        // The seed mixes genericFloat with the time, so two bolts with the same data still differ.
        rng = new System.Random((int)(data.genericFloat * 1000) ^ (int)(Time.time * 977));
        Build(a, b, width, 14, .14f);                                // core: tight, the trunk of it
        Build(a, b, width * .55f, 12, .22f);                         // second, wider and wilder
        for (int i = 0; i < 3; i++)                                  // forks pursuing their own way
        {
            // Forks start between 25% and 75% of the way along the bolt.
            float t = .25f + (float)rng.NextDouble() * .5f;
            Vector3 p = Vector3.Lerp(a, b, t);
            Vector3 along = (b - a).normalized;
            Vector3 across = Vector3.Cross(along, Vector3.up).normalized;
            // As in Build, a vertical bolt falls back to the x axis.
            if (across.sqrMagnitude < .1f) across = Vector3.right;
            Vector3 off = Quaternion.AngleAxis((float)rng.NextDouble() * 360, along) * across;
            // Each fork is 22% as long as the bolt and leans .4 toward the bolt's direction.
            Build(p, p + (along * .4f + off).normalized * (b - a).magnitude * .22f, width * .4f, 6, .3f);
        }
        // Spark burst at the struck point.
        var sparks = Fx.Particles(transform, Fx.Glow, new Color(.7f, .85f, 1f), .5f + width, .18f, 8, 20);
        sparks.transform.position = b; sparks.Emit(10);
    }

    private void Build(Vector3 from, Vector3 to, float w, int n, float jag)
    {
        var go = new GameObject("Bolt"); go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = Fx.Glow;
        lr.useWorldSpace = true; lr.positionCount = n;
        lr.numCapVertices = 2; lr.widthMultiplier = w;
        float len = (to - from).magnitude;
        // The floor on len avoids dividing by zero for a zero-length bolt.
        Vector3 along = (to - from) / Mathf.Max(.01f, len);
        Vector3 across = Vector3.Cross(along, Vector3.up).normalized;
        // For a vertical bolt the cross with up is zero, so the fallback is the x axis.
        if (across.sqrMagnitude < .1f) across = Vector3.right;
        Vector3 across2 = Vector3.Cross(along, across);
        for (int i = 0; i < n; i++)
        {
            // n must be at least 2, or this divides by zero.
            float t = i / (n - 1f);
            // Example: len 10 and jag .14 give an envelope of 1.4 at mid-bolt, so each axis is
            // offset by up to ±0.7.
            float env = Mathf.Sin(t * Mathf.PI) * len * jag;          // pinned at both ends, wild in between
            lr.SetPosition(i, Vector3.Lerp(from, to, t) + (across * ((float)rng.NextDouble() - .5f) + across2 * ((float)rng.NextDouble() - .5f)) * env);
        }
        lr.startColor = new(.85f, .93f, 1, 1); lr.endColor = new(.55f, .75f, 1, 1);
        lines.Add(lr);
    }

    private void LateUpdate()
    {
        // Fully faded at .25 s, just before the .28 s life ends.
        float fade = Mathf.Clamp01(1 - Age / .25f);
        foreach (var lr in lines)
        {
            if (!lr) continue;
            var s = lr.startColor; s.a = fade; lr.startColor = s;
            var e = lr.endColor; e.a = fade; lr.endColor = e;
        }
    }
}
