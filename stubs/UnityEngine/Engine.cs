// Stand-in for the engine's player loop, seen from the host side: Engine runs frames (time, fixed steps,
// Start/Update/LateUpdate/OnGUI messages, pending destroys), loads scenes built in code, marks prefab assets,
// and implements the lifecycle behind AddComponent/SetActive/enabled, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static string GameFolder;
        public static string SceneName { get; private set; } = "";
        public static Action<string> SceneBuilder;
        public static bool BuildingPrefabs;
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>(); // in execution order
        static readonly List<Object> s_pending = new List<Object>();
        static readonly List<(Object obj, double due)> s_timed = new List<(Object, double)>();
        static bool s_inFrame;
        static string s_pendingScene;
        static long s_seq;

        // ---------- frames and scenes ----------

        public static void Frame(float dt = 1f / 60f)
        {
            s_inFrame = true;
            try
            {
                Time.s_unscaledDeltaTime = dt;
                Time.s_unscaledTime += dt;
                Time.s_deltaTime = dt * Time.timeScale;
                Time.s_time += Time.s_deltaTime;
                Time.frameCount++;

                float fdt = Time.fixedDeltaTime;
                // Fixed steps are not capped: a 1-second frame with the default 0.02 step runs 50
                // of them, unlike Unity, where Time.maximumDeltaTime limits catch-up.
                while (fdt > 0f && Time.s_fixedTime + fdt <= Time.s_time + 1e-6)
                {
                    Time.s_fixedTime += fdt;
                    Time.s_inFixed = true;
                    try
                    {
                        foreach (MonoBehaviour b in s_behaviours.ToArray())
                        {
                            if (!Runs(b)) continue;
                            StartIfNeeded(b);
                            if (Runs(b)) Call(b, b._msgs.FixedUpdate);
                        }
                        Physics.Step(fdt);
                    }
                    finally { Time.s_inFixed = false; }
                }

                MonoBehaviour[] list = s_behaviours.ToArray();
                foreach (MonoBehaviour b in list) if (Runs(b)) StartIfNeeded(b);
                foreach (MonoBehaviour b in list) if (Runs(b) && b._started) Call(b, b._msgs.Update);
                foreach (MonoBehaviour b in list) if (Runs(b) && b._started) Call(b, b._msgs.LateUpdate);

                GUI.BeginPass();
                // OnGUI runs once per frame here; Unity calls it at least twice a frame, for
                // layout and repaint, plus once per input event.
                foreach (MonoBehaviour b in s_behaviours.ToArray()) if (Runs(b)) Call(b, b._msgs.OnGUI);

                for (int i = s_timed.Count - 1; i >= 0; i--)
                    if (s_timed[i].due <= Time.s_time) { QueueDestroy(s_timed[i].obj); s_timed.RemoveAt(i); }
                while (s_pending.Count > 0)
                {
                    Object o = s_pending[0];
                    s_pending.RemoveAt(0);
                    DestroyNow(o);
                }
            }
            finally { s_inFrame = false; }

            if (s_pendingScene != null)
            {
                string name = s_pendingScene;
                s_pendingScene = null;
                DoLoadScene(name);
            }
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = (int)Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < n; i++) Frame(dt);
        }

        public static void LoadScene(string name)
        {
            if (s_inFrame) s_pendingScene = name;
            else DoLoadScene(name);
        }

        static void DoLoadScene(string name)
        {
            foreach (GameObject go in s_objects.ToArray())
                if (!go._destroyed && go._transform._parent == null && !go._isAsset && !go._dontDestroy) DestroyNow(go);
            SceneName = name;
            SceneBuilder?.Invoke(name);
        }

        static bool Runs(MonoBehaviour b) => b._onEnabled && !b._destroyed;

        static void StartIfNeeded(MonoBehaviour b)
        {
            if (b._started) return;
            b._started = true;
            Call(b, b._msgs.Start);
        }

        // ---------- messages ----------

        internal sealed class Messages
        {
            internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy;
            internal int Order;
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

            internal static Messages For(Type t)
            {
                if (s_cache.TryGetValue(t, out Messages m)) return m;
                m = new Messages
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                    Update = Find(t, "Update"), FixedUpdate = Find(t, "FixedUpdate"), LateUpdate = Find(t, "LateUpdate"),
                    OnGUI = Find(t, "OnGUI"), OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
                    Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
                };
                s_cache[t] = m;
                return m;
            }

            // By name, public or not, on the most derived class that declares it.
            static MethodInfo Find(Type t, string name)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            }
        }

        internal static void Call(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Errors.Add(inner);
                Console.Error.WriteLine($"[Engine] {b.GetType().Name}.{m.Name} threw: {inner}");
            }
        }

        internal static void Register(Component c)
        {
            if (c is Collider col) Physics.s_colliders.Add(col);
            if (c is Rigidbody rb) Physics.s_bodies.Add(rb);
            if (!(c is MonoBehaviour b) || c._gameObject._isAsset) return;
            b._seq = ++s_seq;
            b._msgs = Messages.For(b.GetType());
            b._order = b._msgs.Order;
            int i = s_behaviours.Count;
            while (i > 0 && s_behaviours[i - 1]._order > b._order) i--;
            s_behaviours.Insert(i, b);
        }

        static void Unregister(Component c)
        {
            c._destroyed = true;
            if (c is Collider col) Physics.s_colliders.Remove(col);
            if (c is Rigidbody rb) Physics.s_bodies.Remove(rb);
            if (c is MonoBehaviour b) s_behaviours.Remove(b);
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object and enabled flag.
        internal static void Refresh(Behaviour b)
        {
            if (b._destroyed || (object)b._gameObject == null || b._gameObject._isAsset) return;
            if (!b._gameObject.activeInHierarchy)
            {
                if (b._onEnabled) { b._onEnabled = false; b.EngineDisable(); }
                return;
            }
            if (!b._awoken) { b._awoken = true; b.EngineAwake(); }
            bool want = b._enabled && !b._destroyed && b._gameObject.activeInHierarchy;
            if (want && !b._onEnabled) { b._onEnabled = true; b.EngineEnable(); }
            else if (!want && b._onEnabled) { b._onEnabled = false; b.EngineDisable(); }
        }

        internal static void RefreshTree(GameObject root)
        {
            if (root._isAsset) return;
            var list = new List<Behaviour>();
            foreach (GameObject go in Tree(root))
                foreach (Component c in go._components) if (c is Behaviour b) list.Add(b);
            foreach (Behaviour b in list) Refresh(b);
        }

        // The object and all its descendants, parents before children.
        internal static List<GameObject> Tree(GameObject root)
        {
            var r = new List<GameObject> { root };
            for (int i = 0; i < r.Count; i++)
                foreach (Transform c in r[i]._transform._children) r.Add(c._gameObject);
            return r;
        }

        internal static List<T> Find<T>(bool all) where T : Object
        {
            var r = new List<T>();
            foreach (GameObject go in s_objects)
            {
                if (go._destroyed || !all && (go._isAsset || !go.activeInHierarchy)) continue;
                if (go is T g) r.Add(g);
                foreach (Component c in go._components) if (c is T t) r.Add(t);
            }
            return r;
        }

        // ---------- destroy ----------

        internal static void QueueDestroy(Object obj)
        {
            if (Object.IsNull(obj) || s_pending.Contains(obj)) return;
            s_pending.Add(obj);
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t <= 0f) QueueDestroy(obj);
            else if (!Object.IsNull(obj)) s_timed.Add((obj, Time.s_time + t));
        }

        /// <summary>
        /// Prefab assets are destroyed like scene objects here; Unity refuses to destroy assets
        /// through Destroy and logs an error.
        /// </summary>
        static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is Transform) return; // the engine refuses to destroy a Transform
            if (o is GameObject go)
            {
                List<GameObject> tree = Tree(go);
                var behaviours = new List<Behaviour>();
                foreach (GameObject g in tree)
                    foreach (Component c in g._components) if (c is Behaviour b) behaviours.Add(b);
                foreach (Behaviour b in behaviours)
                    if (b._onEnabled && !b._destroyed) { b._onEnabled = false; b.EngineDisable(); }
                foreach (Behaviour b in behaviours)
                    if (b._awoken && !b._destroyed) b.EngineDestroy();
                go._transform._parent?._children.Remove(go._transform);
                foreach (GameObject g in tree)
                {
                    g._destroyed = true;
                    s_objects.Remove(g);
                    foreach (Component c in g._components) Unregister(c);
                }
            }
            else if (o is Component comp)
            {
                if (comp is Behaviour b)
                {
                    if (b._onEnabled) { b._onEnabled = false; b.EngineDisable(); }
                    if (b._awoken) b.EngineDestroy();
                }
                comp._gameObject?._components.Remove(comp);
                Unregister(comp);
            }
            else o._destroyed = true;
        }

        // ---------- instantiate ----------

        static readonly HashSet<Type> s_engineBases = new HashSet<Type>
        {
            typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform)
        };
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // Instance fields of the type and its bases, below the engine's own bookkeeping classes.
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] f)) return f;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && !s_engineBases.Contains(t); t = t.BaseType) list.AddRange(t.GetFields(flags));
            return s_fields[type] = list.ToArray();
        }

        // keepLocal: under `parent`, keep the original's local pose (else its world pose).
        internal static Object Clone(Object original, Transform parent, bool keepLocal, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?._gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (src == null)
            {
                Object copy = original.ShallowClone();
                copy._destroyed = false;
                copy._name = original._name + "(Clone)";
                foreach (FieldInfo f in FieldsOf(copy.GetType())) f.SetValue(copy, Remap(f.GetValue(original), map));
                return copy;
            }

            GameObject clone = CloneTree(src, map);
            foreach (KeyValuePair<object, object> pair in map)
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                var to = (Component)pair.Value;
                // Every instance field is copied, private and non-serialized ones included;
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // defaults.
                foreach (FieldInfo f in FieldsOf(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
                if (from is Behaviour fb) ((Behaviour)to)._enabled = fb._enabled;
            }

            Transform ct = clone._transform, st = src._transform;
            clone._name = src._name + "(Clone)";
            if (position.HasValue)
            {
                if (parent != null) ct.SetParent(parent, false);
                ct.position = position.Value;
                ct.rotation = rotation.Value;
            }
            else
            {
                ct.position = st.position;
                ct.rotation = st.rotation;
                if (parent != null)
                {
                    if (keepLocal) { ct.SetParent(parent, false); ct._localPosition = st._localPosition; ct._localRotation = st._localRotation; }
                    else ct.SetParent(parent, true);
                }
            }
            RefreshTree(clone);
            return (Object)map[original];
        }

        // Builds the copy of the hierarchy (objects, transforms, components) without running messages.
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src._name) { layer = src.layer };
            go._activeSelf = src._activeSelf;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src._transform] = go._transform;
            go._transform._localPosition = src._transform._localPosition;
            go._transform._localRotation = src._transform._localRotation;
            go._transform._localScale = src._transform._localScale;
            foreach (Component c in src._components)
                if (!(c is Transform) && !c._destroyed) map[c] = go.AddSilently(c.GetType());
            foreach (Transform child in src._transform._children)
            {
                GameObject cc = CloneTree(child._gameObject, map);
                cc._transform._parent = go._transform;
                go._transform._children.Add(cc._transform);
            }
            return go;
        }

        // Hierarchy references go to the clone's parts; arrays and generic collections become new ones.
        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object && map.TryGetValue(v, out object mapped)) return mapped;
            Type t = v.GetType();
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                if (!t.GetElementType().IsValueType)
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                return na;
            }
            // Other reference values, such as instances of plain classes, stay shared between
            // original and clone here, while Unity copies serializable ones by value; generic
            // dictionaries are rebuilt here, though Unity does not serialize them.
            if (!t.IsGenericType || t.Namespace != "System.Collections.Generic" || t.GetConstructor(Type.EmptyTypes) == null) return v;
            if (v is IDictionary d)
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) nd[Remap(e.Key, map)] = Remap(e.Value, map);
                return nd;
            }
            MethodInfo add = t.GetMethod("Add", t.GetGenericArguments());
            if (add == null || !(v is IEnumerable items)) return v;
            object nc = Activator.CreateInstance(t);
            foreach (object item in items) add.Invoke(nc, new[] { Remap(item, map) });
            return nc;
        }
    }
}
