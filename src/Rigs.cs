/*
 * Builds Unity rig objects at runtime from model data loaded through Media: a bone hierarchy posed
 * at rest, skinned meshes for each skin, and legacy Animation clips. Instantiate builds one hidden
 * template per role through Make and then clones it. Make creates the bones, appends headband
 * ribbon bones for Battle, builds every mesh (EditBattleMesh reshapes Battle meshes), adds the
 * ribbon strip mesh and a ChainSpring, and then adds one clip per action. EditBattleMesh hands the
 * cut band's UV and texture back through the static cordUV and cordTex fields, which Make clears
 * before each skin's meshes, so that skin's ribbon mesh must be built after its meshes. Materials
 * are cached per texture name, and ShowSkin switches between the skin roots that Make creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HiruzenMod
{
    /// Builds the rig roots at runtime from the converted model data: bone
    /// hierarchy, rest local T/R/S, per-mesh skinned-mesh data and one legacy
    /// clip per action (SkinnedMeshRenderers, legacy Animation; looping clips
    /// loop, the others hold their last key).
    public static class Rigs
    {
        public static int SkinCount => SkinRoles.Length;
        /// <summary>
        /// Index s names the child root "Skin" + s that Make creates; for s &gt; 0 it is also the
        /// model role whose meshes fill that root.
        /// </summary>
        public static readonly string[] SkinRoles = { "Battle", "Reanim" };
        public static readonly string[] SkinTokens = { "HIRUZEN_SKIN_BATTLE", "HIRUZEN_SKIN_REANIM" };
        public static readonly string[] SkinIcons = { "skin_battle", "skin_reanim" };
        /// <summary>
        /// One template per role, kept for the whole process through DontDestroyOnLoad.
        /// </summary>
        private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by texture name with null mapped to "", so every mesh using a texture shares one
        /// material instance.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// Pupil zoom around the iris centre of the eye textures.
        public static float PupilScale = 0.55f;
        /// Stretch factor for the headband tail verts past the cloth origin.
        public static float TailStretch = 1.75f;
        /// Headband ribbon width (m).
        public static float RibbonWidth = 0.05f;
        /// Ribbon strip thickness vs width (1 = cylinder).
        public static float RibbonFlat = 0.6f;
        /// <summary>
        /// Centre of the UV scaling for eye meshes; with PupilScale 0.55 a UV 0.1 right of it moves
        /// to 0.055 right, so the texture looks magnified around the iris.
        /// </summary>
        public static readonly Vector2 IrisCentre = new Vector2(0.498f, 0.502f);

        /// Headband ribbons: two cloth strips hung from the headband's tail01
        /// bone in place of the tail band, driven by a ChainSpring.
        public static bool Ribbons = true;
        /// <summary>
        /// Length of each ribbon chain along its down direction; bone n sits at fraction n / RibN
        /// of it.
        /// </summary>
        public static float RibLen = 0.88f;
        /// <summary>
        /// Strip width of the ribbon mesh; the tip rung is 0.7 of it.
        /// </summary>
        public static float RibW = 0.11f;
        /// <summary>
        /// Total twist in degrees at the tip, growing linearly along the strip and opposite in sign
        /// for the two strips.
        /// </summary>
        public static float RibTwist = 80f;
        /// <summary>
        /// Left–right distance between the two chain starts.
        /// </summary>
        public static float RibGap = 0.022f;
        /// <summary>
        /// Extra sideways offset at the tip, growing with the square of the fraction along the
        /// chain.
        /// </summary>
        public static float RibSpread = 0.05f;
        /// ChainSpring tuning for the ribbon chains.
        public static float RibHang = 0.45f;
        public static float RibHangEnd = 1f;
        public static float RibTrail = 0.3f;
        public static float RibStiff = 0.7f;
        public static float RibMaxDev = 110f;
        /// Ribbon cloth tint (centre) and edge colour; alpha 0 falls back to
        /// the headband's own material.
        public static Color RibColor = new Color(0.17f, 0.17f, 0.19f, 1f);
        public static Color RibEdge = new Color(0.46f, 0.47f, 0.5f, 1f);
        /// <summary>
        /// V reads the first three floats, and Q reads four in x, y, z, w order.
        /// </summary>
        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        private static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        public static Material Mat(string texture)
        {
            string key = texture ?? "";
            Material m;
            if (materials.TryGetValue(key, out m)) return m;
            // Opaque deferred config, double-sided.
            m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.color = Color.white;
            // Culling is turned off (double-sided) only when the shader exposes _Cull; the
            // specular value is also set only when the shader exposes it.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.08f);
            var tex = Media.Texture(texture);
            // Unity's bool check on the texture is false for null or a destroyed texture, and then
            // the material stays plain white.
            if (tex) m.mainTexture = tex;
            // The assignment stores the material in the cache and returns it in one step.
            return materials[key] = m;
        }

        /// Clone a rig root. The template is built on first use, hidden and
        /// kept across scene loads so teardown destroys only the clone.
        public static GameObject Instantiate(string role, Transform parent = null)
        {
            GameObject template;
            if (!templates.TryGetValue(role, out template))
            {
                template = Make(role, Media.Model(role));
                // The template stays inactive so its components never run; only clones are
                // switched on.
                template.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(template);
                templates[role] = template;
            }
            // With worldPositionStays false the clone keeps the template's local transform under
            // the new parent.
            GameObject clone = UnityEngine.Object.Instantiate(template, parent, false);
            // Resetting the name drops the "(Clone)" suffix that Unity appends.
            clone.name = role;
            clone.SetActive(true);
            return clone;
        }

        private static GameObject Make(string role, ModelData data)
        {
            var root = new GameObject("HiruzenRig_" + role);
            var anim = root.AddComponent<Animation>();
            // AlwaysAnimate keeps clips playing even when no renderer is visible.
            anim.cullingType = AnimationCullingType.AlwaysAnimate;

            // All bones are created first and in data order, so index i matches data.bones[i] and
            // the bone indices stored in the vertex weights, and a parent listed after its child
            // still resolves.
            var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                var b = data.bones[i];
                // Bones without a parent hang directly under the root, which makes the clip paths
                // built below relative to the root.
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p);
                bones[i].localRotation = Q(b.rest.q);
                bones[i].localScale = V(b.rest.s);
            }

            // Clips animate only these first bones; the ribbon bones appended later are left to
            // the ChainSpring.
            int baseBones = bones.Length;

            // Headband ribbon bones are appended after the model's own bones
            int ribStart = -1;
            // MakeRibbonBones returns null when there is no tail01 bone; ribStart then stays -1,
            // and no ribbon mesh or ChainSpring is made.
            if (role == "Battle" && Ribbons)
            {
                var ribBones = MakeRibbonBones(data, bones);
                if (ribBones != null)
                {
                    ribStart = bones.Length;
                    // Appending keeps the model's indices unchanged and puts the ribbon bones at
                    // ribStart and after, so every mesh gets bindposes for them too.
                    bones = bones.Concat(ribBones).ToArray();
                }
            }

            // Skin roots share the one bone array and the one Animation
            // hierarchy (clips animate the bones, not the renderers). Only
            // skin 0 starts enabled; single-skin roles put their meshes on
            // the rig root.
            var skinParts = new List<KeyValuePair<Transform, MeshData[]>>();
            if (role == "Battle")
            {
                // Skin 0 uses the Battle model's meshes; the other skins load their own model's
                // meshes but skin them to the Battle bone array, so those meshes' bone indices are
                // read as indices into it.
                for (int s = 0; s < SkinRoles.Length; s++)
                {
                    var skin = new GameObject("Skin" + s).transform;
                    skin.SetParent(root.transform, false);
                    skin.gameObject.SetActive(s == 0);
                    skinParts.Add(new KeyValuePair<Transform, MeshData[]>(skin,
                        s == 0 ? data.meshes : Media.Model(SkinRoles[s]).meshes));
                }
            }
            else
            {
                // Roles other than Battle get a single part whose meshes sit directly on the rig
                // root.
                skinParts.Add(new KeyValuePair<Transform, MeshData[]>(root.transform, data.meshes));
            }

            foreach (var part in skinParts)
            {
                // EditBattleMesh records the cord UV when it cuts out the tail band
                cordUV = null; cordTex = null;
                foreach (var m in part.Value)
                {
                    var go = new GameObject(m.name);
                    go.transform.SetParent(part.Key, false);
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    // A 32-bit index format lets one mesh go past 65535 vertices.
                    var mesh = new Mesh { name = role + "_" + m.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    // The source arrays are flat: three floats per position and normal, two per
                    // UV, and four bone indices and four weights per vertex.
                    int nv = m.v.Length / 3;
                    var verts = new Vector3[nv];
                    var norms = new Vector3[nv];
                    var uvs = new Vector2[nv];
                    var weights = new BoneWeight[nv];
                    for (int i = 0; i < nv; i++)
                    {
                        verts[i] = new Vector3(m.v[i * 3], m.v[i * 3 + 1], m.v[i * 3 + 2]);
                        norms[i] = new Vector3(m.n[i * 3], m.n[i * 3 + 1], m.n[i * 3 + 2]);
                        uvs[i] = new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]);
                        weights[i] = new BoneWeight
                        {
                            boneIndex0 = m.bi[i * 4], boneIndex1 = m.bi[i * 4 + 1],
                            boneIndex2 = m.bi[i * 4 + 2], boneIndex3 = m.bi[i * 4 + 3],
                            weight0 = m.bw[i * 4], weight1 = m.bw[i * 4 + 1],
                            weight2 = m.bw[i * 4 + 2], weight3 = m.bw[i * 4 + 3]
                        };
                    }
                    var tris = m.tri;
                    // This runs for every Battle skin; it may change vertices, UVs and weights in
                    // place and replace the triangle array.
                    if (role == "Battle") EditBattleMesh(m.name, data, bones, verts, uvs, weights, ref tris, m.texture);
                    mesh.vertices = verts;
                    mesh.normals = norms;
                    mesh.uv = uvs;
                    mesh.triangles = tris;
                    mesh.boneWeights = weights;
                    // Vertices are in root space, and the root was just created at the origin with
                    // the bones at rest, so each bindpose maps the rest mesh into its bone's
                    // space.
                    mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
                    mesh.RecalculateBounds();
                    smr.sharedMesh = mesh;
                    smr.bones = bones;
                    smr.rootBone = bones[0];
                    smr.updateWhenOffscreen = true;
                    // Fixed bounds around the body so a renderer built while
                    // hidden is never culled by degenerate bounds.
                    smr.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);
                    smr.sharedMaterial = Mat(m.texture);
                }
                // Ribbon strips replace the tail band cut out of this skin
                if (ribStart >= 0 && cordUV.HasValue) MakeRibbonMesh(part.Key, root.transform, bones, ribStart, cordUV.Value, cordTex);
            }

            if (ribStart >= 0)
            {
                var cs = root.AddComponent<ChainSpring>();
                // With RibN 8 the spec reads "rib_l00,…,rib_l07|rib_r00,…,rib_r07": one comma list
                // per chain, the chains joined by "|", without the bone name prefix and without
                // the last bone of each chain.
                cs.spec = String.Join("|", new[] { "l", "r" }.Select(s => String.Join(",",
                    Enumerable.Range(0, RibN).Select(k => "rib_" + s + k.ToString("00")).ToArray())));
                cs.hang = RibHang;
                cs.hangEnd = RibHangEnd;
                cs.trail = RibTrail;
                cs.stiffScale = RibStiff;
                cs.maxDev = RibMaxDev;
                cs.resetRest = true;
                cs.collide = true;
            }

            // One legacy clip per action; non-looping clips hold their last pose
            foreach (var c in data.clips)
            {
                var clip = new AnimationClip { legacy = true, frameRate = 30f,
                    wrapMode = c.loop ? WrapMode.Loop : WrapMode.ClampForever };
                // Each path joins the bone names from the top of the hierarchy down with "/"; for
                // example, bone C under B under A gives "A/B/C", which the Animation on the root
                // resolves.
                var paths = new string[baseBones];
                for (int i = 0; i < baseBones; i++)
                {
                    string p = data.bones[i].name;
                    int pa = data.bones[i].parent;
                    while (pa >= 0) { p = data.bones[pa].name + "/" + p; pa = data.bones[pa].parent; }
                    paths[i] = p;
                }
                // Frames are spread evenly over the duration; for example, 31 frames over 1 s give
                // dt = 1/30, and a single frame gives one key at time 0.
                float dt = c.frames.Length > 1 ? c.duration / (c.frames.Length - 1) : 1f / 30f;
                // Ten channels per bone: 0–2 local position xyz, 3–6 local rotation xyzw and 7–9
                // local scale xyz. Each frame must list every bone in data order.
                for (int b = 0; b < baseBones; b++)
                for (int ch = 0; ch < 10; ch++)
                {
                    var keys = new Keyframe[c.frames.Length];
                    bool constAll = true;
                    float c0 = 0;
                    for (int f = 0; f < keys.Length; f++)
                    {
                        var pose = c.frames[f].bones[b];
                        float val = ch < 3 ? pose.p[ch] : ch < 7 ? pose.q[ch - 3] : pose.s[ch - 7];
                        keys[f] = new Keyframe(f * dt, val);
                        if (f == 0) c0 = val;
                        else if (val != c0) constAll = false;
                    }
                    // A channel that never changes and has more than two keys is reduced to two
                    // keys, at 0 and at the clip duration, which makes the clip smaller.
                    if (constAll && keys.Length > 2) keys = new[] { keys[0], new Keyframe(c.duration, c0) };
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // Each tangent is the slope to the neighbouring key on that side, and the
                        // end tangents are flat. The 1e-4 floor avoids dividing by zero when two
                        // keys share a time.
                        keys[i].inTangent = i > 0 ? (keys[i].value - keys[i - 1].value) / Mathf.Max(1e-4f, keys[i].time - keys[i - 1].time) : 0f;
                        keys[i].outTangent = i + 1 < keys.Length ? (keys[i + 1].value - keys[i].value) / Mathf.Max(1e-4f, keys[i + 1].time - keys[i].time) : 0f;
                    }
                    string prop = ch < 3 ? "localPosition." + "xyz"[ch] : ch < 7 ? "localRotation." + "xyzw"[ch - 3] : "localScale." + "xyz"[ch - 7];
                    clip.SetCurve(paths[b], typeof(Transform), prop, new AnimationCurve(keys));
                }
                // This runs after all curves are set; it flips quaternion signs between keys so
                // rotations blend the short way.
                clip.EnsureQuaternionContinuity();
                // The clip is stored under the action name, which is the name used to play it.
                anim.AddClip(clip, c.name);
            }
            return root;
        }

        /// <summary>
        /// Written by EditBattleMesh when it cuts the band and cleared by Make before each skin's
        /// meshes.
        /// </summary>
        private static Vector2? cordUV;
        private static string cordTex;

        /// Per-mesh edits on the Battle rig: eye meshes get the pupil zoom;
        /// the _kami_1 headband tail verts are stretched along the tail chain
        /// and reweighted, then either cut out for the ribbons or flattened
        /// into a ribbon.
        private static void EditBattleMesh(string name, ModelData data, Transform[] bones,
            Vector3[] v, Vector2[] uv, BoneWeight[] w, ref int[] tri, string texture)
        {
            // Eye meshes get only the UV zoom around IrisCentre; geometry and weights stay
            // unchanged.
            if (name.Contains("eye_l_") || name.Contains("eye_r_"))
            {
                for (int i = 0; i < uv.Length; i++)
                    uv[i] = IrisCentre + (uv[i] - IrisCentre) * PupilScale;
                return;
            }
            // Apart from the eyes, only the headband mesh is edited.
            if (!name.EndsWith("_kami_1")) return;

            // Returns the first bone whose name ends with the suffix, or -1. The leading space in
            // the suffixes requires a separator before "tail".
            int BoneIndex(string suffix)
            {
                for (int i = 0; i < data.bones.Length; i++)
                    if (data.bones[i].name.EndsWith(suffix)) return i;
                return -1;
            }
            int e = BoneIndex(" tail01");
            if (e < 0) return;
            var chain = new[] { e, BoneIndex(" tail02"), BoneIndex(" tail03"), BoneIndex(" tail04"), BoneIndex(" tail05") };
            // If any of the five tail bones is missing, the mesh is left as it is.
            if (chain.Any(c => c < 0)) return;
            // The root sits at the origin, so these world positions share the vertices' space.
            Vector3[] P = chain.Select(c => bones[c].position).ToArray();
            Vector3 d1 = (P[1] - P[0]).normalized;          // chain axis
            // cumulative length along the chain
            var cs = new float[chain.Length];
            // Running length from tail01; for example, segments of 0.10 and 0.12 give cs = 0,
            // 0.10, 0.22.
            for (int k = 1; k < chain.Length; k++) cs[k] = cs[k - 1] + (P[k] - P[k - 1]).magnitude;

            int edits = 0;
            float tipS = 0;
            var keep = new List<int>();
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight b = w[i];
                // Only vertices whose first influence is tail01 or tail02 with a weight above 0.3
                // are edited.
                bool own = b.boneIndex0 == chain[0] || b.boneIndex0 == chain[1];
                if (!own || b.weight0 <= 0.3f) continue;    // verts held by the first two tail bones
                float s = Vector3.Dot(v[i] - P[0], d1);
                if (s <= 0.06f) continue;                   // cloth origin
                // Distances past 6 cm are scaled; for example, s = 0.26 gives t = 0.06 + 0.20 ×
                // 1.75 = 0.41, so the vertex moves 0.15 m along the axis.
                float t = 0.06f + (s - 0.06f) * TailStretch;
                v[i] += d1 * (t - s);
                tipS = Mathf.Max(tipS, t);
                edits++;
                int k = 0;
                while (k < chain.Length - 2 && t > cs[k + 1]) k++;
                float f = Mathf.Clamp01((t - cs[k]) / Mathf.Max(1e-4f, cs[k + 1] - cs[k]));
                // blend between the neighbouring chain bones
                float w2 = 0.5f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, f));
                float w0 = k > 0 ? 0.5f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.45f, f))) : 0f;
                float w1 = 1f - w2 - w0;
                // For example, k = 1 and f = 0.2 give w0 ≈ 0.29, w2 = 0 and w1 ≈ 0.71; on segment
                // 0 the third slot repeats chain[0] with weight 0.
                w[i] = new BoneWeight { boneIndex0 = chain[k], weight0 = w1,
                    boneIndex1 = chain[k + 1], weight1 = w2,
                    boneIndex2 = k > 0 ? chain[k - 1] : chain[k], weight2 = w0 };
                // keep lists every stretched vertex; it is used both to cut the band and to
                // flatten it.
                keep.Add(i);
            }

            // With ribbons on, the stretched band is cut out and its mean UV and texture are
            // handed to Make through cordUV and cordTex.
            if (Ribbons && keep.Count > 0)
            {
                var band = new HashSet<int>(keep);
                var kept = new List<int>(tri.Length);
                Vector2 sum = Vector2.zero;
                foreach (int i in keep) sum += uv[i];
                cordUV = sum / keep.Count;                  // mean UV of the removed band
                cordTex = texture;
                // A triangle survives only if none of its corners is in the band. The band
                // vertices stay in the vertex array but are no longer referenced.
                for (int t = 0; t + 2 < tri.Length; t += 3)
                    if (!band.Contains(tri[t]) && !band.Contains(tri[t + 1]) && !band.Contains(tri[t + 2]))
                    {
                        kept.Add(tri[t]); kept.Add(tri[t + 1]); kept.Add(tri[t + 2]);
                    }
                Plugin.Log.LogInfo("HIRUZEN_RIBBON " + name + " Storm cord tris dropped " + ((tri.Length - kept.Count) / 3) + " uv=" + cordUV.Value.ToString("F3"));
                // Replaces the caller's triangle array through the ref parameter.
                tri = kept.ToArray();
                // Returning here skips both the flattening and the stretch log line below.
                return;
            }
            if (keep.Count > 0 && RibbonWidth > 0f)
            {
                // flatten in-plane: projected side axis, right-hand depth
                Vector3 side = Vector3.ProjectOnPlane(Vector3.right, d1).normalized;
                Vector3 depth = Vector3.Cross(d1, side);
                float Along(int i) { return Vector3.Dot(v[i] - P[0], d1); }
                float Side(int i, out int label)
                {
                    Vector3 q = v[i] - P[0];
                    float a = Vector3.Dot(q, side);
                    // Rungs are 5 cm along the axis, each split into two labels by side; for
                    // example, along = 0.12 with a < 0 gives floor(2.4) × 2 = label 4, and with a
                    // ≥ 0 gives label 5.
                    label = Mathf.FloorToInt(Along(i) / 0.05f) * 2 + (a >= 0 ? 1 : 0);
                    return a;
                }
                // per-rung centroid of the band on each side of the axis
                var centroid = new Dictionary<int, Vector3>();
                var count = new Dictionary<int, int>();
                foreach (int i in keep)
                {
                    int L;
                    float sd = Side(i, out L);
                    Vector3 c;
                    centroid.TryGetValue(L, out c);
                    centroid[L] = c + new Vector3(sd, Vector3.Dot(v[i] - P[0], depth), 0);
                    int n;
                    count.TryGetValue(L, out n);
                    count[L] = n + 1;
                }
                // Each vertex's distance across from its label's mean side offset.
                var rel = new List<float>();
                foreach (int i in keep)
                {
                    int L;
                    float sd = Side(i, out L);
                    Vector3 c = centroid[L] / count[L];
                    rel.Add(Mathf.Abs(sd - c.x));
                }
                rel.Sort();
                // Takes the 90th-percentile distance as the cord half-width, at least 2 mm; for
                // example, 20 values use index 18.
                float c0 = Mathf.Max(0.002f, rel[(int)(rel.Count * 0.9f)]);
                // Scale that brings the half-width to RibbonWidth / 2; for example, 0.01 m gives
                // 0.025 / 0.01 = 2.5. The clamp to 1–10 means the band is never narrowed.
                float sx = Mathf.Clamp(RibbonWidth * 0.5f / c0, 1f, 10f);
                foreach (int i in keep)
                {
                    int L;
                    float sd = Side(i, out L), dp = Vector3.Dot(v[i] - P[0], depth);
                    Vector3 c = centroid[L] / count[L];
                    // Scales the across offset by sx and the depth offset by RibbonFlat (0.6 makes
                    // it 40% thinner), both about the vertex's label centroid.
                    v[i] += side * ((sd - c.x) * (sx - 1f)) + depth * ((dp - c.y) * (RibbonFlat - 1f));
                }
                Plugin.Log.LogInfo("HIRUZEN_P4MESH " + name + " ribbon: cord half-width " + c0.ToString("0.000")
                    + " m x" + sx.ToString("0.0") + " -> " + RibbonWidth.ToString("0.00") + " m");
            }
            Plugin.Log.LogInfo("HIRUZEN_P4MESH " + name + " headband tail verts stretched: " + edits
                + " end s=" + tipS.ToString("0.00") + " m (was " + (tipS > 0 ? (0.06f + (tipS - 0.06f) / TailStretch).ToString("0.00") : "-") + ")");
        }

        /// Two strip chains of RibN + 1 bones each, hung from the headband's
        /// tail01 parent, slightly apart left and right, running down and
        /// forward and spreading towards the tips.
        private static Transform[] MakeRibbonBones(ModelData data, Transform[] bones)
        {
            // Unlike BoneIndex, this keeps the last bone whose name ends with " tail01".
            int tail = -1;
            for (int i = 0; i < data.bones.Length; i++)
                if (data.bones[i].name.EndsWith(" tail01")) tail = i;
            if (tail < 0) return null;
            Transform anchor = bones[tail];
            // The part of the name before "tail01" (including the space) becomes the prefix of
            // every ribbon bone name.
            string prefix = data.bones[tail].name.Substring(0, data.bones[tail].name.Length - "tail01".Length);
            var result = new List<Transform>();
            // Mostly straight down, tilted slightly toward −z.
            Vector3 down = new Vector3(0f, -1f, -0.22f).normalized;
            foreach (int s in new[] { -1, 1 })
            {
                // Each chain starts under tail01's parent, so it is a sibling of tail01 and does
                // not follow its motion.
                Transform parent = anchor.parent;
                Vector3 start = anchor.position + Vector3.right * s * RibGap * 0.5f;
                // RibN + 1 bones per chain, each parented to the one before.
                for (int n = 0; n <= RibN; n++)
                {
                    var bone = new GameObject(prefix + "rib_" + (s < 0 ? "l" : "r") + n.ToString("00")).transform;
                    bone.SetParent(parent, false);
                    float f = n / (float)RibN;
                    // World placement; for example, with RibN = 8, bone 4 has f = 0.5 and sits
                    // 0.44 m along down, with 0.0125 m of spread plus half the gap to its side.
                    bone.position = start + down * (RibLen * f) + Vector3.right * s * RibSpread * f * f;
                    // Each bone starts with identity world rotation.
                    bone.rotation = Quaternion.identity;
                    parent = bone;
                    result.Add(bone);
                }
            }
            // Left chain first, then right chain, RibN + 1 bones each; MakeRibbonMesh depends on
            // this layout.
            return result.ToArray();
        }

        /// Double-sided twisted strip mesh skinned to the ribbon bones.
        private static void MakeRibbonMesh(Transform group, Transform root, Transform[] bones, int ribStart, Vector2 uvc, string texture)
        {
            var go = new GameObject("HeadbandRibbons");
            go.transform.SetParent(group, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();
            // Bones, and so vertex rungs, per chain.
            int per = RibN + 1;
            // Each chain is built twice, once per face, each with its own vertices so the two
            // faces get opposite normals.
            for (int s = 0; s < 2; s++)
            for (int face = 0; face < 2; face++)
            {
                int first = verts.Count;
                for (int n = 0; n < per; n++)
                {
                    // Index into the combined bone array, where the ribbon bones start at
                    // ribStart.
                    int bi = ribStart + s * per + n;
                    Vector3 p = bones[bi].position;
                    // Points toward the next bone; at the tip it continues the previous segment's
                    // direction.
                    Vector3 along = ((n + 1 < per ? bones[bi + 1].position : p + (p - bones[bi - 1].position)) - p).normalized;
                    Vector3 across = Vector3.Cross(Vector3.forward, along).normalized;
                    // If along is nearly parallel to forward, the cross product is near zero and
                    // world right is used instead.
                    if (across.sqrMagnitude < 0.5f) across = Vector3.right;
                    // For example, the middle rung of an 8-segment strip is twisted 40° at the
                    // default 80°.
                    across = Quaternion.AngleAxis((s == 0 ? -1f : 1f) * RibTwist * n / RibN, along) * across;
                    float width = RibW * (n == RibN ? 0.7f : 1f);
                    Vector3 normal = Vector3.Cross(across, along).normalized * (face == 0 ? 1 : -1);
                    // The first rung is bound only to its own bone; every other rung is split
                    // evenly with the bone before it.
                    BoneWeight bw = n == 0
                        ? new BoneWeight { boneIndex0 = bi, weight0 = 1f }
                        : new BoneWeight { boneIndex0 = bi, weight0 = 0.5f, boneIndex1 = bi - 1, weight1 = 0.5f };
                    // Two vertices per rung at half width on either side; UV x is 0 or 1 across
                    // the strip and UV y runs from 0 to 1 along it.
                    foreach (float z in new[] { -0.5f, 0.5f })
                    {
                        verts.Add(p + across * width * z);
                        norms.Add(normal);
                        weights.Add(bw);
                        uvs.Add(new Vector2(z + 0.5f, n / (float)RibN));
                    }
                }
                // Rung q has vertices a and a+1 and the next rung has a+2 and a+3; the back face
                // uses reversed winding.
                for (int q = 0; q < RibN; q++)
                {
                    int a = first + q * 2;
                    if (face == 0) tris.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
                    else tris.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
                }
            }
            var mesh = new Mesh { name = "HeadbandRibbons" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.boneWeights = weights.ToArray();
            // Same bindpose rule as Make, relative to the rig root.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.rootBone = bones[0];
            smr.updateWhenOffscreen = true;
            smr.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);
            // The ribbon material is created once and shared by every rig and skin after that,
            // copying Mat(texture) from the first call.
            if (!ribbonMat)
            {
                ribbonMat = new Material(Mat(texture));
                ribbonMat.mainTexture = RibbonTex();
                ribbonMat.color = Color.white;
                if (ribbonMat.HasProperty("_SpecularStrength")) ribbonMat.SetFloat("_SpecularStrength", 0.5f);
            }
            // With RibColor alpha at 0, the strips use the headband's own cached material.
            smr.sharedMaterial = RibColor.a > 0f ? ribbonMat : Mat(texture);
        }

        /// Cross-strip gradient: RibColor in the middle fading to RibEdge at the borders.
        private static Texture2D RibbonTex()
        {
            // 32 texels across, 2 rows, with mipmaps.
            var tex = new Texture2D(32, 2, TextureFormat.RGBA32, true);
            for (int x = 0; x < 32; x++)
            {
                // e is 0 within 0.3 of the centre and ramps to 1 at 0.45; for example, x = 24 lies
                // 0.27 out (centre colour) and x = 0 lies 0.48 out (edge colour).
                float e = Mathf.Clamp01((Mathf.Abs((x + 0.5f) / 32f - 0.5f) - 0.3f) / 0.15f);
                Color col = Color.Lerp(RibColor, RibEdge, e * e);
                tex.SetPixel(x, 0, col);
                tex.SetPixel(x, 1, col);
            }
            // Uploads the pixels and builds the mip levels.
            tex.Apply(true);
            // Clamp keeps the edge colour from wrapping to the other side of the strip.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// Enable the chosen skin root (out-of-range picks fall back to skin 0).
        public static void ShowSkin(GameObject rig, int skin)
        {
            if (skin < 0 || skin >= SkinCount) skin = 0;
            for (int s = 0; s < SkinCount; s++)
            {
                // Rigs without skin roots return null here and stay unchanged.
                var t = rig.transform.Find("Skin" + s);
                if (t) t.gameObject.SetActive(s == skin);
            }
        }

        /// Unskinned rest-pose mesh of the role's first mesh.
        public static Mesh RestMesh(string role, out string texture)
        {
            // Uses only the role's first mesh, without weights, bindposes or the Battle edits.
            MeshData m = Media.Model(role).meshes[0];
            texture = m.texture;
            int nv = m.v.Length / 3;
            var mesh = new Mesh { name = role + "_rest" };
            var verts = new Vector3[nv];
            var norms = new Vector3[nv];
            var uvs = new Vector2[nv];
            for (int i = 0; i < nv; i++)
            {
                verts[i] = new Vector3(m.v[i * 3], m.v[i * 3 + 1], m.v[i * 3 + 2]);
                norms[i] = new Vector3(m.n[i * 3], m.n[i * 3 + 1], m.n[i * 3 + 2]);
                uvs[i] = new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]);
            }
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uvs;
            // Triangles are set after the vertices so the indices are in range of the new vertex
            // array.
            mesh.triangles = m.tri;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Segments per ribbon chain; each chain has RibN + 1 bones.
        /// </summary>
        public const int RibN = 8;
        private static Material ribbonMat;
    }
}
