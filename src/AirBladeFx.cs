using UnityEngine;

namespace HiruzenMod;

/// <summary>An air blade: a thin curved sheet flying from data.start to data.origin in data.scale seconds (its
/// scale is the flight time), then gone.</summary>
public sealed class AirBladeFx : FxBase
{
    private static Mesh mesh;
    private static Material mat;

    /// <summary>
    /// A 140° piece of a cylinder of radius .5 around Y, bulging toward +Z, thickest in the middle and sharp at
    /// both tips. Built once and shared.
    /// </summary>
    public static Mesh BladeMesh()
    {
        if (mesh) return mesh;
        const int n = 12;
        var v = new Vector3[(n + 1) * 2];
        var uv = new Vector2[v.Length];
        var tri = new int[n * 6];
        for (int i = 0; i <= n; i++)
        {
            float u = i / (float)n, a = (u - .5f) * 140f * Mathf.Deg2Rad, h = .08f * Mathf.Sin(u * Mathf.PI);
            // The middle of the arc sits at the origin and the tips trail behind it.
            var p = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a) - 1) * .5f;
            v[i * 2] = p - Vector3.up * h; v[i * 2 + 1] = p + Vector3.up * h;
            uv[i * 2] = new(u, 0); uv[i * 2 + 1] = new(u, 1);
            if (i == n) break;
            int b = i * 2;
            tri[i * 6] = b; tri[i * 6 + 1] = b + 2; tri[i * 6 + 2] = b + 1;
            tri[i * 6 + 3] = b + 1; tri[i * 6 + 4] = b + 2; tri[i * 6 + 5] = b + 3;
        }
        mesh = new Mesh { name = "AirBlade", vertices = v, uv = uv, triangles = tri };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The gust sheet, shared; callers that fade a blade on its own copy it first.
    /// </summary>
    public static Material BladeMat() => mat ? mat : (mat = Fx.Additive(Media.Texture("air_blade.png")));

    protected override void Begin()
    {
        life = data.scale;
        gameObject.AddComponent<MeshFilter>().sharedMesh = BladeMesh();
        gameObject.AddComponent<MeshRenderer>().sharedMaterial = BladeMat();
        var dir = data.origin - data.start;
        if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir);
        transform.localScale = Vector3.one * 4f;
        Update();
    }

    private void Update()
    {
        transform.position = Vector3.Lerp(data.start, data.origin, Age / Mathf.Max(.01f, life));
    }
}
