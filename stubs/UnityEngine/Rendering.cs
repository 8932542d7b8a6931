// Stand-in for the host engine (Unity): renderers, meshes, materials and shaders. They hold what is set on them
// and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] internal Material[] m_Materials = new Material[1];
        [SerializeField] internal bool m_Enabled = true;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        readonly Dictionary<string, object> block = new Dictionary<string, object>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials => (Material[])m_Materials.Clone();
        /// <summary>World bounding box; a plain renderer covers its transform's position.</summary>
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal static Bounds WorldBox(Matrix4x4 m, Bounds box)
        {
            var b = new Bounds(m.MultiplyPoint3x4(box.center), Vector3.zero);
            Vector3 e = box.extents;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(box.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public void GetPropertyBlock(MaterialPropertyBlock to) { to.values.Clear(); foreach (var kv in block) to.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock from) { block.Clear(); if (from != null) foreach (var kv in from.values) block[kv.Key] = kv.Value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh ? WorldBox(transform.localToWorldMatrix, mesh.bounds) : base.WorldBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        internal override Bounds WorldBounds() => WorldBox((rootBone ? rootBone : transform).localToWorldMatrix, localBounds);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1 }
    public enum LineAlignment { View = 0 }

    public class LineRenderer : Renderer
    {
        [SerializeField] internal Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor = Color.white, endColor = Color.white;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public void SetPosition(int i, Vector3 p) => m_Positions[i] = p;
        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return base.WorldBounds();
            var m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(m_Positions[0]), Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(m.MultiplyPoint3x4(p));
            return b;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f, minVertexDistance = 0.1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
        public int numCapVertices;
        /// <summary>
        /// Empty in this stub, so nothing is removed, unlike Unity, where Clear drops every point
        /// the trail has laid down.
        /// </summary>
        public void Clear() { }
    }

    public class Shader : Object
    {
        /// <summary>The shaders the host has, with the properties each declares.</summary>
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Hopoo Games/Deferred/Standard"] = new[] { "_Color", "_MainTex", "_Cull", "_SpecularStrength", "_EmColor", "_EmTex", "_EmPower", "_Fade",
                "_FresnelBoost", "_FEON", "_FresnelRamp", "_FresnelMask", "_FresnelPower" },
            ["Standard"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex", "_ZTest" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_ZTest" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
        };
        static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();
        internal string[] properties;
        /// <summary>
        /// Only the names in the table above are found here and any other name gives null, while
        /// Unity finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !known.TryGetValue(name, out var props)) return null;
            if (!cache.TryGetValue(name, out var s)) cache[name] = s = new Shader { name = name, properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = -1;
        public Vector2 mainTextureOffset, mainTextureScale = Vector2.one;
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        /// <summary>
        /// A name already set on the material counts here even when its shader lacks it, unlike
        /// Unity, where HasProperty asks the shader only.
        /// </summary>
        public bool HasProperty(string p) => values.ContainsKey(p) || (shader && shader.properties.Contains(p));
        T Get<T>(string p) => values.TryGetValue(p, out var v) && v is T t ? t : default;
        public void SetColor(string p, Color c) => values[p] = c;
        public Color GetColor(string p) => Get<Color>(p);
        public void SetFloat(string p, float f) => values[p] = f;
        public void SetInt(string p, int i) => values[p] = (float)i;
        public void SetTexture(string p, Texture t) => values[p] = t;
        public Texture GetTexture(string p) => Get<Texture>(p);
        public Color color { get => values.ContainsKey("_Color") ? GetColor("_Color") : Color.white; set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string p, float f) => values[p] = f;
        public void SetColor(string p, Color c) => values[p] = c;
    }

    [Serializable]
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Color[] col = new Color[0];
        int[] tri = new int[0];
        BoneWeight[] bw = new BoneWeight[0];
        Matrix4x4[] bp = new Matrix4x4[0];
        public Bounds bounds;
        public UnityEngine.Rendering.IndexFormat indexFormat;

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(v); set => v = Copy(value); }
        public Vector3[] normals { get => Copy(n); set => n = Copy(value); }
        public Vector2[] uv { get => Copy(uv0); set => uv0 = Copy(value); }
        public Color[] colors { get => Copy(col); set => col = Copy(value); }
        public int[] triangles { get => Copy(tri); set => tri = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(bw); set => bw = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(bp); set => bp = Copy(value); }
        public void SetVertices(List<Vector3> l) => v = l.ToArray();
        public void SetNormals(List<Vector3> l) => n = l.ToArray();
        /// <summary>
        /// Channels other than 0 are dropped here, unlike Unity, which stores each UV channel it is
        /// given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> l) { if (channel == 0) uv0 = l.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the list replaces all triangles, while Unity sets
        /// only the submesh it is given.
        /// </summary>
        public void SetTriangles(List<int> l, int submesh) => tri = l.ToArray();
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = default; return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }
        /// <summary>Vertex normals as the area-weighted sum of the faces around each vertex.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[v.Length];
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(v[tri[i + 1]] - v[tri[i]], v[tri[i + 2]] - v[tri[i]]);
                for (int k = 0; k < 3; k++) sum[tri[i + k]] += f;
            }
            n = sum.Select(s => s.normalized).ToArray();
        }
        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.v = Copy(v); m.n = Copy(n); m.uv0 = Copy(uv0); m.col = Copy(col); m.tri = Copy(tri); m.bw = Copy(bw); m.bp = Copy(bp);
            return m;
        }
    }

    public enum PrimitiveType { Sphere = 0 }

    public sealed partial class GameObject
    {
        /// <summary>A unit-diameter primitive with its mesh and renderer.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The type is ignored and no collider is added, unlike Unity, which gives each
            // primitive a matching collider.
            var go = new GameObject("Sphere");
            go.AddComponent<MeshFilter>().sharedMesh = SphereMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
        static Mesh sphere;
        static Mesh SphereMesh()
        {
            if (sphere) return sphere;
            const int rings = 8, segs = 12;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segs; s++)
                {
                    float a = Mathf.PI * r / rings, b = 2f * Mathf.PI * s / segs;
                    v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * 0.5f);
                    uv.Add(new Vector2((float)s / segs, 1f - (float)r / rings));
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segs; s++)
                {
                    int i = r * (segs + 1) + s, j = i + segs + 1;
                    t.AddRange(new[] { i, i + 1, j, i + 1, j + 1, j });
                }
            sphere = new Mesh { name = "Sphere" };
            sphere.SetVertices(v); sphere.SetUVs(0, uv); sphere.SetTriangles(t, 0);
            sphere.normals = v.Select(p => p.normalized).ToArray();
            sphere.RecalculateBounds();
            return sphere;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt32 = 1 }
}
