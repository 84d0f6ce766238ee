// Stand-in for the Unity engine (UnityEngine): the object model. Objects and their registry,
// GameObjects, components, the Transform hierarchy, behaviours and their messages, Instantiate
// (a serialized copy, as the engine makes it), Destroy, and loading a scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory. Every object is registered by id in a static table.
    /// Destroy queues objects until DestroyPending kills them. GameObjects own their components and
    /// a Transform tree. Activity changes flow through SyncTree into MonoBehaviour.Sync, which
    /// delivers Awake, OnEnable and OnDisable. Instantiate builds an inactive copy of the tree,
    /// copies serialized fields with references remapped, then activates it.
    /// </summary>
    public class Object
    {
        // Every live object, in creation order.
        static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();
        static readonly List<Object> s_pending = new List<Object>();
        static int s_lastId;
        readonly int m_id;
        string m_name = "";
        internal bool m_dead;

        public Object() { m_id = ++s_lastId; s_live.Add(m_id, this); }

        public virtual string name { get => m_name; set => m_name = value; }
        public override string ToString() => m_dead ? "null" : $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_dead;
        public override int GetHashCode() => m_id;

        // A destroyed object equals null and is false.
        static bool Alive(Object o) => (object)o != null && !o.m_dead;
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Two distinct objects that are both destroyed compare equal in this stub, because both
        /// fail Alive; in Unity, two non-null references that both point to destroyed objects are
        /// still compared by instance id, so they are unequal.
        /// </summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destroy takes effect at the end of the frame.
        public static void Destroy(Object obj) { if (Alive(obj) && !s_pending.Contains(obj)) s_pending.Add(obj); }
        public static void DestroyImmediate(Object obj) => Kill(obj);
        internal static void DestroyPending()
        {
            for (int i = 0; i < s_pending.Count; i++) Kill(s_pending[i]);
            s_pending.Clear();
        }

        static void Kill(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) { if (!(c is Transform)) c.Kill(); }
            else o.MarkDead();
        }
        internal void MarkDead() { m_dead = true; s_live.Remove(m_id); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_keep = true;
        }

        internal static IEnumerable<T> All<T>() => s_live.Values.OfType<T>();

        // Active objects in the scene only: no assets, nothing inactive.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            All<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is GameObject g && g.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, true, position, rotation);

        // Meshes, materials and other assets copy themselves.
        internal virtual Object CloneAsset()
        {
            var o = (Object)Activator.CreateInstance(GetType(), true);
            Serializer.CopyFields(this, o, null);
            return o;
        }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                Object a = original.CloneAsset();
                a.name = original.name + "(Clone)";
                return a;
            }
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, map);
            foreach (var kv in map)
                if (kv.Key is Component c) Serializer.CopyFields(c, kv.Value, map);
            root.name = src.name + "(Clone)";
            Transform t = root.transform;
            if (parent == null || worldStays) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            t.SetParent(parent, worldStays);
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }   // placed before it wakes
            root.SetActive(src.activeSelf);   // wakes the copy if it is active in the hierarchy
            return map[original];
        }

        // Built inactive, so nothing wakes before the fields are copied.
        static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, m_activeSelf = false };
            map[s] = g;
            map[s.transform] = g.transform;
            foreach (var c in s.m_components)
                if (!(c is Transform))
                {
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    g.Attach(n);
                    map[c] = n;
                }
            foreach (var ch in s.transform.m_children)
            {
                GameObject gc = CloneTree(ch.gameObject, map);
                gc.m_activeSelf = ch.gameObject.m_activeSelf;
                gc.transform.m_parent = g.transform;
                g.transform.m_children.Add(gc.transform);
            }
            return g;
        }
    }

    // Copies what the engine serializes: public and [SerializeField] fields (all fields of the
    // engine's own types) of serializable types, deeply; references into the copied hierarchy point
    // at the copies. Delegates, readonly and [NonSerialized] fields are left as constructed.
    static class Serializer
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map));
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var r)) return r;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                    if (!f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType)
                        && (f.IsPublic || t.Assembly == typeof(Object).Assembly || f.IsDefined(typeof(SerializeField), false)))
                        l.Add(f);
            return s_fields[type] = l.ToArray();
        }

        /// <summary>
        /// Any value type passes here, and so do nested containers such as
        /// List&lt;List&lt;int&gt;&gt; or a jagged int[][], because each level is checked only for
        /// its element type; Unity serializes custom structs only when they carry [Serializable],
        /// and it does not serialize nested lists or jagged arrays.
        /// </summary>
        static bool Serializable(Type t) =>
            t.IsArray ? t.GetArrayRank() == 1 && Serializable(t.GetElementType())
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? Serializable(t.GetGenericArguments()[0])
            : t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
              || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");

        // Values without references inside: copied as they are.
        static bool Plain(Type t)
        {
            if (s_plain.TryGetValue(t, out bool p)) return p;
            p = t.IsPrimitive || t.IsEnum || t.IsValueType && t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
            return s_plain[t] = p;
        }

        static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null field stays null in the copy; Unity's serializer instead fills a null
                // field of a serializable plain class with a new instance, so such fields are
                // never null after Instantiate in Unity.
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var c) ? c : o;
                case string _: return v;
                case Array a:
                    if (Plain(a.GetType().GetElementType())) return a.Clone();
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                    return na;
                case IList list:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in list) nl.Add(Copy(x, map));
                    return nl;
            }
            Type t = v.GetType();
            if (Plain(t)) return v;
            object n = t.IsValueType ? v : Activator.CreateInstance(t, true);   // a boxed struct is already a copy
            CopyFields(v, n, map);
            return n;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true, m_keep, m_dying;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(transform = new Transform());
            foreach (var t in components) AddComponent(t);
        }

        internal void Attach(Component c) { c.m_go = this; m_components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.Sync();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(l, includeInactive);
            return l.ToArray();
        }
        void Collect<T>(List<T> l, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            l.AddRange(m_components.OfType<T>());
            foreach (var ch in transform.m_children) ch.gameObject.Collect(l, inactive);
        }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            SyncTree();
        }

        // Delivers Awake/OnEnable/OnDisable after the hierarchy's activity changed.
        internal void SyncTree()
        {
            foreach (var c in m_components.ToArray()) c.Sync();
            foreach (var ch in transform.m_children.ToArray()) ch.gameObject.SyncTree();
        }

        internal void Kill()
        {
            if (m_dying) return;
            m_dying = true;
            var tree = GetComponentsInChildren<Component>(true);
            foreach (var c in tree) c.Dying();
            transform.m_parent?.m_children.Remove(transform);
            transform.m_parent = null;
            foreach (var c in tree) { c.MarkDead(); if (!c.gameObject.m_dead) c.gameObject.MarkDead(); }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public override string name { get => m_go.name; set => m_go.name = value; }
        public string tag { get => m_go.tag; set => m_go.tag = value; }

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Sync() { }
        internal virtual void Dying() { }
        internal void Kill()
        {
            Dying();
            m_go.m_components.Remove(this);
            MarkDead();
        }
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        [NonSerialized] internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get => m_parent; set => SetParent(value); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent) parent = null;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.SyncTree();
        }

        public Transform root => m_parent != null ? m_parent.root : this;
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        // Direct children by name; a path "a/b" goes down.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        // World values through the parent chain.
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * localRotation : localRotation;
            set => localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set { if (m_enabled != value) { m_enabled = value; Sync(); } } }
        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
    }

    internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        static readonly Dictionary<Type, MethodInfo[]> s_methods = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        [NonSerialized] internal bool m_awoken, m_started, m_on;
        [NonSerialized] Action[] m_calls;

        public MonoBehaviour() { s_all.Add(this); }

        // The messages a type declares (private or public, on it or a base type of the mod or game).
        internal static MethodInfo[] Methods(Type type)
        {
            if (s_methods.TryGetValue(type, out var r)) return r;
            r = new MethodInfo[8];
            foreach (Msg m in Enum.GetValues(typeof(Msg)))
                for (var t = type; r[(int)m] == null && t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                {
                    var mi = t.GetMethod(m.ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    // Only methods returning void are taken, so an IEnumerator Start is never
                    // called in this stub, while Unity runs such a Start as a coroutine.
                    if (mi != null && mi.ReturnType == typeof(void)) r[(int)m] = mi;
                }
            return s_methods[type] = r;
        }

        // Behaviours awake, active and enabled that receive m (all when null), in
        // [DefaultExecutionOrder] order, then creation order.
        internal static MonoBehaviour[] Receivers(Msg? m)
        {
            s_all.RemoveAll(b => b.m_dead);
            return s_all.Where(b => b.m_on && (m == null || Methods(b.GetType())[(int)m] != null)).OrderBy(b => Order(b.GetType())).ToArray();
        }
        static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o))
                s_order[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }

        // A thrown exception is logged and the frame goes on, as in the engine.
        internal void Send(Msg m)
        {
            MethodInfo mi = Methods(GetType())[(int)m];
            if (mi == null) return;
            m_calls = m_calls ?? new Action[8];
            Action a = m_calls[(int)m] = m_calls[(int)m] ?? (Action)Delegate.CreateDelegate(typeof(Action), this, mi);
            try { a(); }
            catch (Exception e) { Console.Error.WriteLine($"Exception in {GetType().Name}.{m}: {e}"); }
        }

        internal override void Sync()
        {
            if (m_dead) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !m_awoken) { m_awoken = true; Send(Msg.Awake); }
            bool on = m_awoken && enabled && gameObject.activeInHierarchy && !m_dead;
            if (on != m_on) { m_on = on; Send(on ? Msg.OnEnable : Msg.OnDisable); }
        }

        internal override void Dying()
        {
            if (m_on) { m_on = false; Send(Msg.OnDisable); }
            if (m_awoken) Send(Msg.OnDestroy);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            var ms = MonoBehaviour.Methods(typeof(T));
            ms[(int)Msg.Awake]?.Invoke(o, null);
            ms[(int)Msg.OnEnable]?.Invoke(o, null);
            return o;
        }
    }

    public static class Resources
    {
        // Everything alive: inactive objects, prefabs and assets too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Shader.LoadBuiltins();
            return Object.All<T>().ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The old scene's objects go at the end of the frame, but those kept by DontDestroyOnLoad.
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and nothing is loaded; only the current root objects
            // without m_keep are queued for destruction, whereas Unity also loads the named scene.
            foreach (var go in Object.All<GameObject>().ToArray())
                if (go.transform.m_parent == null && !go.m_keep) Object.Destroy(go);
        }
    }
}
