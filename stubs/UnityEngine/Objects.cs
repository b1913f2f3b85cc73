// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, Resources, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum Space { World, Self }

    public class Object
    {
        static int s_nextId;
        // Every live object (scene objects and assets), for FindObjectsOfType and Resources.FindObjectsOfTypeAll.
        internal static readonly HashSet<Object> s_all = new HashSet<Object>();
        internal int m_id;
        internal bool m_dead;
        string m_name = "";

        public Object() { m_id = ++s_nextId; s_all.Add(this); }

        public string name
        {
            get { var c = this as Component; return c != null && c.m_go != null ? c.m_go.m_nameRaw : m_name; }
            set { var c = this as Component; if (c != null && c.m_go != null) c.m_go.m_nameRaw = value; else m_name = value; }
        }
        internal string m_nameRaw { get { return m_name; } set { m_name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_dead;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null), bn = ReferenceEquals(b, null);
            if (an && bn) return true;
            if (an) return b.m_dead;
            if (bn) return a.m_dead;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : (o == null && m_dead);
        public override int GetHashCode() => m_id;

        // Cloning
        internal virtual void OnCloned() { }
        internal Object CloneRaw()
        {
            var c = (Object)MemberwiseClone();
            c.m_id = ++s_nextId; c.m_dead = false; s_all.Add(c);
            c.OnCloned();
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return CloneTree(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        }
        public static Object Instantiate(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) return original.CloneRaw();
            return CloneTree(original, null, false, null);
        }

        static Transform TransformOf(Object o) => o is GameObject g ? g.transform : o is Component c ? c.transform : null;

        static Object CloneTree(Object original, Transform parent, bool unused, Action<Transform> place)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            Transform srcT = TransformOf(original);
            if (srcT == null) return original.CloneRaw();
            var map = new Dictionary<Object, Object>();
            var created = new List<GameObject>();
            GameObject root = CloneGo(srcT.gameObject, map, created);
            root.transform.SetParent(parent, false);
            if (place != null) place(root.transform);
            // Fields that point into the copied tree are remapped to the copies.
            foreach (GameObject g in created)
                foreach (Component c in g.m_comps)
                {
                    if (c is Transform) continue;
                    for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                            if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                            var v = f.GetValue(c) as Object;
                            Object nv;
                            if (!ReferenceEquals(v, null) && map.TryGetValue(v, out nv)) f.SetValue(c, nv);
                        }
                }
            if (root.activeInHierarchy) root.Activate();
            Object res;
            map.TryGetValue(original, out res);
            return res;
        }

        static GameObject CloneGo(GameObject src, Dictionary<Object, Object> map, List<GameObject> created)
        {
            var g = new GameObject(src == null ? "" : src.name + (map.Count == 0 ? "(Clone)" : ""), true);
            map[src] = g;
            created.Add(g);
            g.m_active = src.m_active; g.layer = src.layer; g.tag = src.tag;
            Transform st = src.transform, t = g.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[st] = t;
            foreach (Component c in src.m_comps.ToArray())
            {
                if (c is Transform || c.m_dead) continue;
                var k = (Component)c.CloneRaw();
                k.m_go = g;
                g.m_comps.Add(k);
                map[c] = k;
                var mb = k as MonoBehaviour;
                if (mb != null) mb.ResetState();
            }
            foreach (Transform ch in st.m_children.ToArray())
            {
                GameObject cg = CloneGo(ch.gameObject, map, created);
                cg.transform.SetParent(t, false);
            }
            return g;
        }

        internal static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null)) return;
            s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { if (!ReferenceEquals(obj, null)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = TransformOf(target);
            if (t != null) t.root.gameObject.m_ddol = true;
        }

        internal virtual void DestroyNow()
        {
            if (m_dead) return;
            m_dead = true;
            s_all.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var l = new List<T>();
            foreach (Object o in s_all) if (o is T t && InScene(o)) l.Add(t);
            return l.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in s_all) if (o is T t && InScene(o)) return t;
            return null;
        }
        static bool InScene(Object o)
        {
            if (o.m_dead) return false;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.m_go != null && c.m_go.activeInHierarchy;
            return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        Transform m_tr;
        internal bool m_active = true;
        internal bool m_ddol;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool raw)
        {
            this.name = name;
            m_tr = new Transform();
            m_tr.m_go = this;
            m_comps.Add(m_tr);
        }

        public Transform transform => m_tr;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_tr; t != null; t = t.parent)
                    if (!t.m_go.m_active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_active) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (!was && activeInHierarchy) Activate();
            else if (was && !value) Deactivate();
        }

        // Called when this object (and its children) became active in hierarchy.
        internal void Activate()
        {
            foreach (Component c in m_comps.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb != null && !mb.m_dead && m_active) mb.OnBecameActive();
            }
            foreach (Transform ch in m_tr.m_children.ToArray())
                if (ch.m_go.m_active) ch.m_go.Activate();
        }
        internal void Deactivate()
        {
            foreach (Component c in m_comps.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb != null && !mb.m_dead) mb.OnBecameInactive();
            }
            foreach (Transform ch in m_tr.m_children.ToArray())
                if (ch.m_go.m_active) ch.m_go.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            m_comps.Add(c);
            var mb = c as MonoBehaviour;
            if (mb != null && activeInHierarchy) mb.OnBecameActive();
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in m_comps) if (c is T t && !c.m_dead) return t; return default(T); }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in m_comps) if (c is T t && !c.m_dead) results.Add(t); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T r = GetComponent<T>();
            if (r != null) return r;
            foreach (Transform ch in m_tr.m_children)
            {
                r = ch.m_go.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_comps) if (c is T t && !c.m_dead) results.Add(t);
            foreach (Transform ch in m_tr.m_children) ch.m_go.GetComponentsInChildren(includeInactive, results);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_tr; t != null; t = t.parent)
            {
                if (!t.m_go.activeInHierarchy) continue;
                T r = t.m_go.GetComponent<T>();
                if (r != null) return r;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in s_all) if (o is GameObject g && !g.m_dead && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_dead) return;
            if (activeInHierarchy) Deactivate();
            foreach (Component c in m_comps.ToArray())
                if (c is MonoBehaviour mb) mb.CallOnDestroy();
            foreach (Transform ch in m_tr.m_children.ToArray()) ch.m_go.DestroyNow();
            base.DestroyNow();
            m_tr.SetParent(null, false);
            foreach (Component c in m_comps) c.MarkDead();
        }
    }


    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go != null ? m_go.transform : null;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();

        internal void MarkDead() { base.DestroyNow(); }
        internal override void DestroyNow()
        {
            if (m_dead) return;
            if (this is Transform) { if (m_go != null) m_go.DestroyNow(); return; }
            if (this is MonoBehaviour mb) { if (mb.isActiveAndEnabled) mb.CallDisable(); mb.CallOnDestroy(); }
            if (m_go != null) m_go.m_comps.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                var mb = this as MonoBehaviour;
                if (mb == null || m_go == null || !m_go.activeInHierarchy || !mb.m_awoken) return;
                if (value) mb.CallEnable(); else mb.CallDisable();
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Creation-ordered list of behaviours, for the frame loop.
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        internal bool m_awoken, m_started, m_listed;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        internal Msgs m_msgs;

        public bool useGUILayout { get; set; } = true;

        internal void ResetState()
        {
            m_awoken = m_started = m_listed = false;
            m_coroutines = new List<Coroutine>();
            m_msgs = null;
        }

        // Message table: the methods of each name found by reflection (any access), bound per instance.
        internal sealed class Msgs
        {
            public Action Awake, Start, Update, LateUpdate, OnGUI, OnDestroy, OnEnable, OnDisable, OnApplicationQuit;
            public Func<IEnumerator> StartRoutine;
            public MethodInfo OnApplicationFocus;
        }
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            Dictionary<string, MethodInfo> d;
            if (!s_methods.TryGetValue(type, out d)) s_methods[type] = d = new Dictionary<string, MethodInfo>();
            MethodInfo m;
            if (d.TryGetValue(name, out m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length <= 1) { m = mi; break; }
                if (m != null) break;
            }
            d[name] = m;
            return m;
        }

        Action Bind(string name)
        {
            MethodInfo m = FindMethod(GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return null;
            if (m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), this, m);
            return () => Call(this, m, null);
        }

        internal Msgs M
        {
            get
            {
                if (m_msgs != null) return m_msgs;
                var x = new Msgs();
                x.Awake = Bind("Awake"); x.Update = Bind("Update"); x.LateUpdate = Bind("LateUpdate"); x.OnGUI = Bind("OnGUI");
                x.OnDestroy = Bind("OnDestroy"); x.OnEnable = Bind("OnEnable"); x.OnDisable = Bind("OnDisable");
                x.OnApplicationQuit = Bind("OnApplicationQuit");
                MethodInfo s = FindMethod(GetType(), "Start");
                if (s != null && s.GetParameters().Length == 0)
                {
                    if (typeof(IEnumerator).IsAssignableFrom(s.ReturnType)) x.StartRoutine = () => (IEnumerator)Call(this, s, null);
                    else x.Start = Bind("Start");
                }
                x.OnApplicationFocus = FindMethod(GetType(), "OnApplicationFocus");
                return m_msgs = x;
            }
        }

        internal static object Call(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try { return m.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
        internal static void Run(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal void OnBecameActive()
        {
            if (!m_listed) { m_listed = true; s_live.Add(this); }
            if (!m_awoken) { m_awoken = true; Run(M.Awake); }
            if (m_enabled && !m_dead) CallEnable();
        }
        internal void OnBecameInactive()
        {
            m_coroutines.Clear();
            if (m_enabled && m_awoken) CallDisable();
        }
        internal void CallEnable() => Run(M.OnEnable);
        internal void CallDisable() => Run(M.OnDisable);
        internal void CallOnDestroy()
        {
            m_coroutines.Clear();
            if (m_awoken && !m_dead) { var a = M.OnDestroy; m_awoken = false; Run(a); }
        }
        internal void CallStart()
        {
            m_started = true;
            var x = M;
            if (x.StartRoutine != null)
            {
                IEnumerator e = null;
                try { e = x.StartRoutine(); } catch (Exception ex) { Debug.LogException(ex); }
                if (e != null) StartCoroutine(e);
            }
            else Run(x.Start);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_go == null || !m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines) c.m_done = true; m_coroutines.Clear(); }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public bool allowSceneActivation { get; set; } = true;
        /// <summary>
        /// In this stub, adding a handler runs it at once and removing one does nothing. Unity
        /// keeps the handler and calls it when the operation completes, and calls it at once only
        /// if the operation has already completed.
        /// </summary>
        public event Action<AsyncOperation> completed { add { value(this); } remove { } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        float m_until;
        internal int m_stepFrame = -1;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_root = routine; m_stack.Push(routine); }

        internal bool Ready(bool endOfFrame)
        {
            object w = m_wait;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || m_stepFrame == Time.frameCount) return false;
            if (w == null) return true;
            if (w is WaitForSeconds) return Time.time >= m_until;
            if (w is Coroutine c) return c.m_done;
            if (w is IEnumerator e) return !e.MoveNext();
            if (w is AsyncOperation a) return a.isDone;
            return true;
        }

        internal void Step()
        {
            m_stepFrame = Time.frameCount;
            m_wait = null;
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; break; }
                IEnumerator e = m_stack.Peek();
                bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); m_done = true; break; }
                if (!moved) { m_stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator ie && !(y is CustomYieldInstruction)) { m_stack.Push(ie); continue; }
                m_wait = y;
                if (y is WaitForSeconds ws) m_until = Time.time + ws.m_seconds;
                return;
            }
            m_owner.m_coroutines.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_lp;
        Quaternion m_lr = Quaternion.identity;
        Vector3 m_ls = Vector3.one;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool was = m_go != null && m_go.activeInHierarchy;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_ls = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            if (m_go != null && !m_go.m_dead)
            {
                bool now = m_go.activeInHierarchy;
                if (!was && now) m_go.Activate(); else if (was && !now) m_go.Deactivate();
            }
        }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get { return m_lp; } set { m_lp = value; hasChanged = true; } }
        public Quaternion localRotation { get { return m_lr; } set { m_lr = value; hasChanged = true; } }
        public Vector3 localScale { get { return m_ls; } set { m_ls = value; hasChanged = true; } }
        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(m_lp) : m_lp; }
            set { localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * m_lr : m_lr; }
            set { localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_ls) : m_ls;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? v.x / s.x : v.x, s.y != 0 ? v.y / s.y : v.y, s.z != 0 ? v.z / s.z : v.z);
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var l = new List<Object>();
            foreach (Object o in Object.s_all) if (type.IsInstanceOfType(o)) l.Add(o);
            return l.ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (Object o in Object.s_all) if (o is T t) l.Add(t);
            return l.ToArray();
        }
        /// <summary>
        /// Always returns null in this stub, whatever the path. Unity loads the asset stored at
        /// that path under a Resources folder and gives null only when none is found.
        /// </summary>
        public static Object Load(string path) => null;
        /// <summary>
        /// Unloads nothing in this stub and returns an operation that is already done. Unity frees
        /// the assets that nothing references any more.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
