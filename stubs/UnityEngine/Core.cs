// Stand-in for the engine's core object model: Object (fake null, Instantiate, Destroy, Find*), Component,
// Behaviour, MonoBehaviour, GameObject, Time, Resources and small attributes/enums. The lifecycle itself
// (messages, frames, destroys, clones, scenes) lives in Engine.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum Space { World = 0, Self = 1 }

    // Orders a behaviour's messages relative to others (lower runs first).
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // Only a type here: coroutines are not run.
    public sealed class Coroutine { }

    public class Object
    {
        internal string _name = "";
        internal bool _destroyed;

        public string name { get { return GetName(); } set { SetName(value); } }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) { _name = value ?? ""; }

        // A destroyed object compares equal to null.
        internal static bool IsNull(Object o) => (object)o == null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives the bare name here; Unity's ToString adds the type in parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        internal Object ShallowClone() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object
            => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, true, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Engine.Clone(original, parent, !worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, true, position, rotation);

        // Takes effect at the end of the current frame (outside a frame: at the end of the next one).
        public static void Destroy(Object obj) { Engine.QueueDestroy(obj); }
        public static void Destroy(Object obj, float t) { Engine.QueueDestroy(obj, t); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its whole root here; Unity applies DontDestroyOnLoad only to
            // root objects and warns for others.
            if (!IsNull(go)) go.transform.root.gameObject._dontDestroy = true;
        }

        // Active scene objects only (enabled or not).
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object
        {
            List<T> all = Engine.Find<T>(false);
            return all.Count > 0 ? all[0] : null;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;

        internal override string GetName() => _gameObject?.name ?? _name;
        internal override void SetName(string value) { if ((object)_gameObject != null) _gameObject.name = value; else _name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        internal bool _awoken;      // first activation seen (Awake ran)
        internal bool _onEnabled;   // OnEnable delivered and not yet undone by OnDisable

        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; Engine.Refresh(this); }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && (object)_gameObject != null && _gameObject.activeInHierarchy;

        // Engine hooks, raised for every Behaviour; MonoBehaviour turns them into messages.
        // Leaf types (e.g. AudioSource with playOnAwake) may override them.
        internal virtual void EngineAwake() { }
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
        internal virtual void EngineDestroy() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        internal long _seq;
        internal int _order;
        internal Engine.Messages _msgs;

        internal override void EngineAwake() { Engine.Call(this, _msgs.Awake); }
        internal override void EngineEnable() { Engine.Call(this, _msgs.OnEnable); }
        internal override void EngineDisable() { Engine.Call(this, _msgs.OnDisable); }
        internal override void EngineDestroy() { Engine.Call(this, _msgs.OnDestroy); }
    }

    public sealed class GameObject : Object
    {
        internal Transform _transform;
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _isAsset;
        internal bool _dontDestroy;
        int _layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            _name = name ?? "";
            _isAsset = Engine.BuildingPrefabs;
            _transform = new Transform { _gameObject = this };
            _components.Add(_transform);
            Engine.s_objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Values outside 0 to 31 wrap here (32 becomes 0, -1 becomes 31), unlike Unity, which
        /// rejects them with an error.
        /// </summary>
        public int layer { get { return _layer; } set { _layer = value & 31; } }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent)
                    if (!t._gameObject._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            Component c = AddSilently(componentType);
            if (c is Behaviour b) Engine.Refresh(b);
            return c;
        }

        // Creates and attaches a component without running any message.
        internal Component AddSilently(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            Engine.Register(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in _components) if (c.GetType().Name == type || c.GetType().FullName == type) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (Component c in _components) if (c is T t) r.Add(t);
            return r.ToArray();
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._gameObject.activeInHierarchy) continue;
                T c = t._gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            foreach (GameObject go in Engine.Tree(this))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go._components) if (c is T t) r.Add(t);
            }
            return r.ToArray();
        }
    }

    public static class Time
    {
        internal static double s_time, s_unscaledTime, s_fixedTime;
        internal static float s_deltaTime, s_unscaledDeltaTime;
        internal static bool s_inFixed;
        static float _timeScale = 1f;

        public static float time => (float)(s_inFixed ? s_fixedTime : s_time);
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get { return _timeScale; } set { _timeScale = Math.Max(0f, value); } }
        public static int frameCount { get; internal set; }
        // Simulated, not wall-clock: the unscaled time of the frames played so far.
        public static float realtimeSinceStartup => (float)s_unscaledTime;
    }

    public static class Resources
    {
        // Every live object of the type: assets and inactive objects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true).ToArray();
    }
}
