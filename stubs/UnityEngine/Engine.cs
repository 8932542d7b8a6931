// Stand-in for the host engine (Unity): the player loop behind the objects - lifecycle messages, execution
// order, delayed destruction and Instantiate's copy of serialized fields with references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly HashSet<GameObject> active = new HashSet<GameObject>();
        internal static readonly List<Exception> Exceptions = new List<Exception>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>Where log lines go; the host points it at its console.</summary>
        internal static Action<string> Output = Console.WriteLine;
        /// <summary>Steps run once per fixed step before the behaviours' own FixedUpdate (the physics of movers).</summary>
        internal static event Action BeforeFixedUpdate, AfterFixedUpdate;
        /// <summary>Runs after Update and before LateUpdate: where animation poses the bones.</summary>
        internal static event Action BeforeLateUpdate;

        internal static void Print(string line) => Output?.Invoke(line);
        internal static IEnumerable<Behaviour> Behaviours() => behaviours.Where(b => b && b.go && b.go.activeInHierarchy);

        // ---- messages ----
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }
        internal static bool Has(object o, string name) => Find(o.GetType(), name) != null;
        internal static void Invoke(object o, string name)
        {
            var m = Find(o.GetType(), name);
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Behaviour b)
        {
            var t = b.GetType();
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }

        // ---- components and activity ----
        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            // Only the first type named in each RequireComponent is added; Unity also adds the
            // second and third types the attribute can name.
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && !go.GetComponent(r.m_Type0)) AddComponent(go, r.m_Type0, lifecycle);
            if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go;
            go.components.Add(c);
            if (c is Behaviour b) behaviours.Add(b);
            if (lifecycle && active.Contains(go)) Activate(c);
            return c;
        }

        static void Activate(Component c)
        {
            if (c is Behaviour b)
            {
                if (!b.awoken) { b.awoken = true; Invoke(b, "Awake"); }
                if (b.m_Enabled && !b.enabledActive && !b.destroyed && active.Contains(b.go)) { b.enabledActive = true; Invoke(b, "OnEnable"); }
            }
            else if (c is IActivation a) a.Activated(true);
        }
        static void Deactivate(Component c)
        {
            if (c is Behaviour b) { if (b.enabledActive) { b.enabledActive = false; Invoke(b, "OnDisable"); } }
            else if (c is IActivation a) a.Activated(false);
        }

        /// <summary>Brings every object under go in line with its activeInHierarchy: Awake and OnEnable on the way in,
        /// OnDisable on the way out.</summary>
        internal static void Sync(GameObject go)
        {
            if (go.destroyed) return;
            bool now = go.activeInHierarchy;
            if (now != active.Contains(go))
            {
                if (now) active.Add(go); else active.Remove(go);
                foreach (var c in go.components.ToList()) if (c && !(c is Transform)) { if (now) Activate(c); else Deactivate(c); }
            }
            foreach (var child in go.transform.children.ToList()) Sync(child.go);
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.go || !active.Contains(b.go)) return;
            if (b.m_Enabled) Activate(b); else Deactivate(b);
        }

        // ---- destruction ----
        internal static void Destroy(Object o, float delay)
        {
            if (!o) return;
            pendingDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + delay));
        }
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go) DestroyObject(go, true);
            else if (o is Transform t) DestroyObject(t.go, true);
            else if (o is Component c) DestroyComponent(c);
            else { o.destroyed = true; Invoke(o, "OnDestroy"); }
        }
        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            Deactivate(c);
            if (c is Behaviour b && b.awoken) Invoke(b, "OnDestroy");
            else if (c is IActivation a) a.Destroyed();
            c.destroyed = true;
            c.go.components.Remove(c);
            if (c is Behaviour bb) behaviours.Remove(bb);
        }
        static void DestroyObject(GameObject go, bool top)
        {
            if (go.destroyed) return;
            if (top && go.transform.m_Parent != null) { go.transform.m_Parent.children.Remove(go.transform); go.transform.m_Parent = null; }
            foreach (var child in go.transform.children.ToList()) DestroyObject(child.go, false);
            foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyComponent(c);
            active.Remove(go);
            go.destroyed = true;
            go.transform.destroyed = true;
            Objects.Remove(go);
        }
        static void FlushDestroy()
        {
            var due = pendingDestroy.Where(p => p.Value <= Time.time + 1e-5f).ToList();
            foreach (var p in due) { pendingDestroy.Remove(p); DestroyNow(p.Key); }
        }

        // ---- the loop ----
        static List<Behaviour> Live(string message)
        {
            // Behaviours with the same execution order run here by instanceId; Unity makes no
            // promise about the order among such scripts.
            return behaviours.Where(b => b.enabledActive && b.started && !b.destroyed && Has(b, message))
                .OrderBy(Order).ThenBy(b => b.instanceId).ToList();
        }
        static void Starts()
        {
            while (true)
            {
                var todo = behaviours.Where(b => b.enabledActive && !b.started && !b.destroyed).OrderBy(Order).ThenBy(b => b.instanceId).ToList();
                if (todo.Count == 0) return;
                foreach (var b in todo) { b.started = true; if (b.enabledActive) Invoke(b, "Start"); }
            }
        }
        static void Phase(string message)
        {
            Starts();
            foreach (var b in Live(message)) if (b.enabledActive && !b.destroyed) Invoke(b, message);
        }
        /// <summary>One frame: one fixed step of dt, then Update and LateUpdate, then the destructions that came due.</summary>
        internal static void Step(float dt)
        {
            Time.deltaTime = dt;
            // fixedTime advances by the frame's dt, and each frame runs exactly one fixed step;
            // Unity steps fixed time by fixedDeltaTime and may run several fixed steps or none in
            // one frame.
            Time.time += dt; Time.fixedTime += dt; Time.unscaledTime += dt; Time.frameCount++;
            Starts();
            BeforeFixedUpdate?.Invoke();
            Phase("FixedUpdate");
            AfterFixedUpdate?.Invoke();
            Phase("Update");
            BeforeLateUpdate?.Invoke();
            Phase("LateUpdate");
            FlushDestroy();
        }
        /// <summary>Destroys every scene object that was not kept across loads.</summary>
        internal static void ResetScene()
        {
            foreach (var go in Objects.Where(g => g.transform.m_Parent == null && !g.dontDestroy).ToList()) DestroyNow(go);
            pendingDestroy.Clear();
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.go;
            if (src == null) return original.CloneAsset();
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map.ToList()) if (kv.Key is Component from) CopyFields(from, kv.Value, map, 0);
            var t = root.transform;
            if (pos.HasValue) { t.m_LocalPosition = pos.Value; t.m_LocalRotation = rot ?? Quaternion.identity; }
            else if (worldStays || parent == null) { t.m_LocalPosition = src.transform.position; t.m_LocalRotation = src.transform.rotation; t.m_LocalScale = src.transform.lossyScale; }
            if (parent != null)
            {
                if (pos.HasValue || worldStays)
                {
                    Vector3 wp = t.m_LocalPosition; Quaternion wr = t.m_LocalRotation;
                    t.m_Parent = parent; parent.children.Add(t);
                    t.position = wp; t.rotation = wr;
                }
                else { t.m_Parent = parent; parent.children.Add(t); }
            }
            Sync(root);
            return original is GameObject ? root : map[original];
        }
        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var t = (Transform)Activator.CreateInstance(src.transform.GetType(), true);
            var go = new GameObject(src.name, t) { layer = src.layer, tag = src.tag };
            go.SetActiveQuiet(src.activeSelf);
            map[src] = go;
            map[src.transform] = t;
            foreach (var c in src.components)
            {
                if (c is Transform || !c) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = go;
                go.components.Add(n);
                if (n is Behaviour b) behaviours.Add(b);
                map[c] = n;
            }
            foreach (var child in src.transform.children)
            {
                var cgo = CopyTree(child.go, map);
                cgo.transform.m_Parent = t;
                t.children.Add(cgo.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] SerializedFields(Type type)
        {
            if (serialized.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))
                        list.Add(f);
            return serialized[type] = list.ToArray();
        }
        /// <summary>What the engine's serializer keeps: primitives, strings, enums, engine objects, serializable
        /// structs and classes, and one-dimensional arrays and lists of those.</summary>
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t == typeof(object)) return false;
            return t.IsSerializable && !(t.Namespace ?? "").StartsWith("System");
        }
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
        }
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null plain-class field, array or list stays null in the copy; Unity's serializer
            // writes such fields out as a fresh instance or an empty collection, so a real
            // Instantiate never leaves them null.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (depth > 8) return null;
            if (v is Array a)
            {
                var c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return c;
            }
            if (v is IList l && t.IsGenericType)
            {
                var c = (IList)Activator.CreateInstance(t);
                foreach (var e in l) c.Add(CopyValue(e, map, depth + 1));
                return c;
            }
            var copy = t.IsValueType ? System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(v) : Activator.CreateInstance(t, true);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }

    /// <summary>Engine components that are not behaviours but react to their object going live or away
    /// (colliders registering with the physics scene, for example).</summary>
    internal interface IActivation
    {
        void Activated(bool on);
        void Destroyed();
    }
}
