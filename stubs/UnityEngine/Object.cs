// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and the frame loop (Engine). Plain, but it computes for real: lifecycle, Awake
// order, inactive parents, Instantiate with references remapped into the copy, and destroyed
// objects that compare equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;

        static bool Gone(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Gone(a), bn = Gone(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.m_keep = true;
        }

        /// <summary>
        /// Destroy removes the object at once in this stub, unlike Unity, which defers it to the
        /// end of the current frame; the delay t of the overload below is ignored.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float t) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (Gone(o)) return;
            if (o is GameObject g) { g.DestroyTree(); return; }
            if (o is Component c)
            {
                if (c is Transform) throw new InvalidOperationException("A Transform can't be destroyed alone.");
                c.gameObject.m_components.Remove(c);
                c.Removed();
                if (c is MonoBehaviour mb && mb.m_awake) Engine.Call(mb, "OnDestroy");
                c.m_destroyed = true;
                return;
            }
            o.m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, false, default, default);

        static T Clone<T>(T original, Transform parent, bool worldStays, bool place, Vector3 pos, Quaternion rot) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) throw new ArgumentException("Instantiate takes a live GameObject or Component.");
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject copy = CopyTree(src, map, pairs);
            copy.name = src.name + "(Clone)";
            foreach (var (a, b) in pairs) CopyFields(a, b, map);
            foreach (var (a, b) in pairs) if (a is Transform) b.gameObject.m_active = a.gameObject.m_active;
            bool active = copy.m_active;
            copy.m_active = false;
            if (parent != null) copy.transform.SetParent(parent, false);
            if (worldStays || parent == null)
            {
                copy.transform.position = src.transform.position;
                copy.transform.rotation = src.transform.rotation;
            }
            if (place) { copy.transform.position = pos; copy.transform.rotation = rot; }
            copy.m_active = active;
            if (copy.activeInHierarchy) copy.WakeTree();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.layer = src.layer;
            go.m_active = false;
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                Component d = go.Create(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in src.transform.m_children)
                CopyTree(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly) f.SetValue(to, Map(f.GetValue(from), map));
        }

        static object Map(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                for (int i = 0; i < a.Length; i++) b.SetValue(Map(a.GetValue(i), map), i);
                return b;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (object x in l) n.Add(Map(x, map));
                return n;
            }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        readonly Transform m_transform;
        internal bool m_active = true;
        internal bool m_keep;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = (Transform)Create(rect ? typeof(RectTransform) : typeof(Transform));
            s_all.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (value && activeInHierarchy) WakeTree();
        }

        internal Component Create(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_go = this;
            m_components.Add(c);
            c.Added();
            return c;
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) if (c is MonoBehaviour mb) mb.Wake();
            foreach (Transform t in transform.m_children.ToArray()) t.gameObject.WakeTree();
        }

        internal void DestroyTree()
        {
            foreach (Transform t in transform.m_children.ToArray()) t.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_awake && !mb.m_destroyed) Engine.Call(mb, "OnDestroy");
            foreach (Component c in m_components) { c.Removed(); c.m_destroyed = true; }
            if (transform.m_parent != null) transform.m_parent.m_children.Remove(transform);
            s_all.Remove(this);
            m_destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            Component c = Create(t);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (Component c in m_components) if (!c.m_destroyed && c is T x) l.Add(x);
            return l.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(l, includeInactive);
            return l.ToArray();
        }
        void Collect<T>(List<T> l, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            l.AddRange(GetComponents<T>());
            foreach (Transform t in transform.m_children) t.gameObject.Collect(l, inactive);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public static GameObject Find(string name) => s_all.Find(g => !g.m_destroyed && g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { bounds = new Bounds(Vector3.zero, type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(1, 2, 1) : Vector3.one) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule)
            {
                var c = go.AddComponent<CapsuleCollider>();
                c.height = 2; c.radius = 0.5f; c.direction = 1;
            }
            else go.AddComponent<BoxCollider>().size = mesh.bounds.size;
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public override string name { get => m_go.name; set => m_go.name = value; }
        internal virtual void Added() { }
        internal virtual void Removed() { }

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        [NonSerialized] internal bool m_awake;

        internal override void Added() => s_all.Add(this);
        internal override void Removed() => s_all.Remove(this);

        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            // Only Awake is called on waking; OnEnable and Start, which Unity also calls, are
            // never called in this stub, and SetActive or enabled raise no OnEnable or OnDisable.
            Engine.Call(this, "Awake");
        }
    }

    /// <summary>
    /// The frame loop: Step advances Time and calls FixedUpdate, Update, LateUpdate and then OnGUI on
    /// every live, active, enabled MonoBehaviour that declares them. What a behaviour throws is
    /// logged and kept in Errors, as the engine logs it and goes on.
    /// </summary>
    public static class Engine
    {
        public static readonly List<Exception> Errors = new List<Exception>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }

        internal static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        static void Report(Exception e)
        {
            Errors.Add(e);
            Console.WriteLine("[Engine] " + e);
        }

        static void Each(MonoBehaviour[] all, string name)
        {
            foreach (MonoBehaviour mb in all)
                if (!mb.m_destroyed && mb.m_awake && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, name);
        }

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt = 0.05f)
        {
            Time.deltaTime = dt;
            // fixedDeltaTime is set to dt so FixedUpdate runs exactly once per Step, unlike Unity,
            // where the fixed step is kept apart from the frame time and FixedUpdate may run zero
            // or several times per frame.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            MonoBehaviour[] all = MonoBehaviour.s_all.ToArray();
            Each(all, "FixedUpdate");
            Each(all, "Update");
            Each(all, "LateUpdate");
            GUI.BeginPass();
            Each(all, "OnGUI");
            try { GUI.EndPass(); } catch (Exception e) { Report(e); }
        }

        /// <summary>Frames of dt seconds until the given seconds of game time have passed.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0; t < seconds - dt * 0.5f; t += dt) Step(dt);
        }

        /// <summary>Leaves the scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in GameObject.s_all.ToArray())
                if (!g.m_destroyed && g.transform.parent == null && !g.m_keep) Object.DestroyImmediate(g);
        }
    }
}
