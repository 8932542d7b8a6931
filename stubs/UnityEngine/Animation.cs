// Stand-in for the host engine (Unity): legacy animation that samples its clips onto bone transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only AlwaysAnimate exists here and cullingType is never read, so every enabled Animation
    /// advances each frame; Unity also offers BasedOnRenderers, which pauses an animation while
    /// none of its renderers is visible.
    /// </summary>
    public enum AnimationCullingType { AlwaysAnimate = 0 }

    /// <summary>Transform curves by path relative to the animated root: localPosition.xyz, localRotation.xyzw, localScale.xyz.</summary>
    public class AnimationClip : Object
    {
        static readonly string[] channels = { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y",
            "localRotation.z", "localRotation.w", "localScale.x", "localScale.y", "localScale.z" };
        internal readonly Dictionary<string, AnimationCurve[]> curves = new Dictionary<string, AnimationCurve[]>();
        public bool legacy;
        public float frameRate = 60f;
        public WrapMode wrapMode;
        public float length { get; private set; }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            int ch = Array.IndexOf(channels, propertyName);
            // Unity accepts curves for properties of other component types as well; here anything
            // but these ten Transform channels throws.
            if (type != typeof(Transform) || ch < 0) throw new ArgumentException("Unsupported curve " + type + "." + propertyName);
            if (!curves.TryGetValue(relativePath ?? "", out var c)) curves[relativePath ?? ""] = c = new AnimationCurve[10];
            c[ch] = curve == null ? null : new AnimationCurve(curve.keys);
            if (curve != null && curve.length > 0) length = Math.Max(length, curve[curve.length - 1].time);
        }

        /// <summary>Flips the sign of rotation keys so each takes the short way from the one before; at a flip
        /// the segment into it gets straight-line tangents.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var c in curves.Values)
            {
                if (c[3] == null || c[4] == null || c[5] == null || c[6] == null) continue;
                var k = new[] { c[3].keys, c[4].keys, c[5].keys, c[6].keys };
                // channels that stay at zero are unchanged by a flip and may have fewer keys
                var use = Enumerable.Range(0, 4).Where(j => k[j].Any(x => x.value != 0f)).ToArray();
                if (use.Length == 0 || use.Any(j => k[j].Length != k[use[0]].Length)) continue;
                int n = k[use[0]].Length;
                for (int i = 1; i < n; i++)
                {
                    float dot = 0;
                    foreach (int j in use) dot += k[j][i - 1].value * k[j][i].value;
                    if (dot >= 0) continue;
                    foreach (int j in use)
                    {
                        for (int m = i; m < n; m++) { k[j][m].value = -k[j][m].value; k[j][m].inTangent = -k[j][m].inTangent; k[j][m].outTangent = -k[j][m].outTangent; }
                        float s = (k[j][i].value - k[j][i - 1].value) / Math.Max(1e-4f, k[j][i].time - k[j][i - 1].time);
                        k[j][i - 1].outTangent = k[j][i].inTangent = s;
                    }
                }
                foreach (int j in use) c[3 + j].keys = k[j];
            }
        }

        /// <summary>Poses the transforms under root at the clip's time.</summary>
        public void SampleAnimation(GameObject root, float time)
        {
            var pose = new Dictionary<Transform, Pose>();
            Accumulate(root.transform, null, ClipTime(time, wrapMode), 1f, pose);
            foreach (var kv in pose) kv.Value.Apply(kv.Key);
        }

        internal float ClipTime(float t, WrapMode mode)
        {
            if (length <= 0f) return 0f;
            if (mode == WrapMode.Loop) return Mathf.Repeat(t, length);
            if (mode == WrapMode.PingPong) return Mathf.PingPong(t, length);
            return Mathf.Clamp(t, 0f, length);
        }

        /// <summary>Adds this clip's values at time t with weight w; a channel the clip lacks takes the transform's current value.</summary>
        internal void Accumulate(Transform root, Dictionary<string, Transform> found, float t, float w, Dictionary<Transform, Pose> pose)
        {
            foreach (var kv in curves)
            {
                Transform x = null;
                if (found == null || !found.TryGetValue(kv.Key, out x) || !x)
                {
                    x = kv.Key.Length == 0 ? root : root.Find(kv.Key);
                    if (found != null) found[kv.Key] = x;
                }
                if (!x) continue;
                if (!pose.TryGetValue(x, out var p)) pose[x] = p = new Pose();
                var c = kv.Value;
                float V(int ch, float now) => c[ch] != null ? c[ch].Evaluate(t) : now;
                Vector3 lp = x.localPosition, ls = x.localScale;
                Quaternion lr = x.localRotation;
                if (c[0] != null || c[1] != null || c[2] != null) { p.pos += new Vector3(V(0, lp.x), V(1, lp.y), V(2, lp.z)) * w; p.wp += w; }
                if (c[7] != null || c[8] != null || c[9] != null) { p.scale += new Vector3(V(7, ls.x), V(8, ls.y), V(9, ls.z)) * w; p.ws += w; }
                if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
                {
                    var q = new Quaternion(V(3, lr.x), V(4, lr.y), V(5, lr.z), V(6, lr.w));
                    float s = p.wr > 0 && Quaternion.Dot(p.rot, q) < 0 ? -w : w;
                    p.rot = new Quaternion(p.rot.x + q.x * s, p.rot.y + q.y * s, p.rot.z + q.z * s, p.rot.w + q.w * s);
                    p.wr += w;
                }
            }
        }

        /// <summary>Weighted sums of one transform's sampled values.</summary>
        internal sealed class Pose
        {
            public Vector3 pos, scale;
            public Quaternion rot = new Quaternion(0, 0, 0, 0);
            public float wp, wr, ws;
            public void Apply(Transform t)
            {
                if (wp > 0) t.localPosition = pos * (1f / wp);
                if (wr > 0) t.localRotation = rot;
                if (ws > 0) t.localScale = scale * (1f / ws);
            }
        }
    }

    public sealed class AnimationState
    {
        WrapMode wrap;
        internal float fadeTo = -1f, fadeRate;
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public float time, speed = 1f, weight;
        public bool enabled;
        public WrapMode wrapMode { get => wrap == WrapMode.Default ? clip.wrapMode : wrap; set => wrap = value; }
        internal void Stop() { enabled = false; weight = 0f; time = 0f; fadeTo = -1f; }
        public static implicit operator bool(AnimationState s) => s != null;
    }

    /// <summary>Legacy animation: named states over clips, played and cross-faded; each frame (after Update) the enabled
    /// states advance and pose the bones with their weights blended.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        [SerializeField] internal List<AnimationClip> m_Clips = new List<AnimationClip>();
        [SerializeField] internal List<string> m_Names = new List<string>();
        public AnimationCullingType cullingType;
        List<AnimationState> states;
        readonly Dictionary<string, Transform> found = new Dictionary<string, Transform>();
        static readonly List<Animation> live = new List<Animation>();

        static Animation() { Engine.BeforeLateUpdate += () => { foreach (var a in live.ToList()) if (a && a.isActiveAndEnabled) a.Advance(Time.deltaTime); }; }
        void OnEnable() => live.Add(this);
        void OnDisable() => live.Remove(this);

        List<AnimationState> States()
        {
            if (states == null)
            {
                states = new List<AnimationState>();
                for (int i = 0; i < m_Clips.Count; i++) states.Add(new AnimationState { clip = m_Clips[i], name = m_Names[i] });
            }
            return states;
        }
        public AnimationState this[string name] => States().FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => States().ToList().GetEnumerator();
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public void AddClip(AnimationClip clip, string newName)
        {
            var old = this[newName];
            if (old != null) { int i = States().IndexOf(old); m_Clips.RemoveAt(i); m_Names.RemoveAt(i); states.RemoveAt(i); }
            States().Add(new AnimationState { clip = clip, name = newName });
            m_Clips.Add(clip);
            m_Names.Add(newName);
        }

        public bool Play(string name)
        {
            var s = this[name];
            if (s == null) return false;
            // There are no layers here, so every other state stops; Unity's Play by default stops
            // only the states in the same layer.
            foreach (var o in States()) if (o != s) o.Stop();
            s.enabled = true; s.weight = 1f; s.fadeTo = -1f;
            return true;
        }
        /// <summary>The named state fades in to full weight over fadeLength while every other one fades out and stops.</summary>
        public void CrossFade(string name, float fadeLength = 0.3f)
        {
            var s = this[name];
            if (s == null) return;
            if (fadeLength <= 0f) { Play(name); return; }
            foreach (var o in States())
                if (o.enabled || o == s) { o.fadeTo = o == s ? 1f : 0f; o.fadeRate = 1f / fadeLength; }
            s.enabled = true;
        }
        public void Stop() { foreach (var s in States()) s.Stop(); }
        /// <summary>Poses the bones at the states' current times without advancing them.</summary>
        public void Sample()
        {
            var pose = new Dictionary<Transform, AnimationClip.Pose>();
            foreach (var s in States())
                if (s.enabled && s.weight > 0f) s.clip.Accumulate(transform, found, s.clip.ClipTime(s.time, s.wrapMode), s.weight, pose);
            foreach (var kv in pose) kv.Value.Apply(kv.Key);
        }
        void Advance(float dt)
        {
            foreach (var s in States().Where(s => s.enabled).ToList())
            {
                s.time += dt * s.speed;
                if (s.fadeTo < 0f) continue;
                s.weight = Mathf.MoveTowards(s.weight, s.fadeTo, s.fadeRate * dt);
                if (s.weight != s.fadeTo) continue;
                if (s.fadeTo == 0f) s.Stop(); else s.fadeTo = -1f;
            }
            Sample();
        }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Only the controller reference is held; nothing plays or evaluates it, unlike Unity's
        /// Animator, which runs the controller's state machine and poses the bones each frame.
        /// </summary>
        public RuntimeAnimatorController runtimeAnimatorController;
    }
}
