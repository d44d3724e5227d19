// Stand-in for Unity's object model (UnityEngine): Object, Component, Behaviour, MonoBehaviour and GameObject,
// with destroyed objects equal to null, component lookups through the hierarchy and the behaviour messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool destroyed;

        // A component's name is its GameObject's, as in Unity.
        public virtual string name { get { return _name; } set { _name = value; } }

        public int GetInstanceID() { return _id; }

        // Unity destroys at the end of the frame; until then the object still compares non-null.
        public static void Destroy(Object obj)
        {
            if (obj != null) Frames.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        // There are no scenes to unload here, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { destroyed = true; }

        // Live components (or GameObjects) of active objects, in creation order.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T) found.Add((T)(Object)go);
                foreach (Component c in go.Components) if (c is T && !c.destroyed) found.Add((T)(Object)c);
            }
            return found.ToArray();
        }

        // A destroyed object equals null, the rule callers use to tell live objects from dead ones.
        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return Alive(o); }

        public override bool Equals(object other)
        {
            // As in Unity, a destroyed object still equals itself (so it can be found and removed as a dictionary key).
            Object o = other as Object;
            return (other == null || !ReferenceEquals(o, null)) && this == o;
        }

        public override int GetHashCode() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    // Assets such as item definitions derive from this; it adds nothing here.
    public class ScriptableObject : Object { }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go.name; } set { go.name = value; } }

        // Called right after the component is attached (before Awake) so it can set up its own state.
        internal virtual void OnAttached() { }

        // Called when the owning object becomes active or inactive in the hierarchy.
        internal virtual void ActiveChanged(bool active) { }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
                return;
            }
            if (go.activeInHierarchy) ActiveChanged(false);
            Removed();
            go.Components.Remove(this);
            destroyed = true;
        }

        internal virtual void Removed() { }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                bool live = go != null && go.activeInHierarchy;
                if (live && !value) Enabled(false);
                _enabled = value;
                if (live && value) Enabled(true);
            }
        }

        internal virtual void Enabled(bool on) { }
    }

    public class MonoBehaviour : Behaviour
    {
        // Every live behaviour in creation order; the frame driver walks this list.
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal override void OnAttached() { Live.Add(this); }

        internal override void ActiveChanged(bool active)
        {
            if (active && !awoken) { awoken = true; Send("Awake"); }
            if (destroyed) return;
            if (enabled) Enabled(active);
            // Deactivating the object stops its coroutines, as in Unity.
            if (!active) StopAll();
        }

        internal override void Enabled(bool on) { Send(on ? "OnEnable" : "OnDisable"); }

        internal override void Removed()
        {
            Live.Remove(this);
            StopAll();
            if (awoken) Send("OnDestroy");
        }

        private void StopAll()
        {
            foreach (Coroutine c in routines) c.done = true;
            routines.Clear();
        }

        // Ready for Start and the update messages: alive, active and enabled.
        internal bool Ready { get { return !destroyed && enabled && go.activeInHierarchy; } }

        // Runs a message method found by name (any visibility, anywhere in the class chain); an exception is
        // logged and the caller goes on, as Unity does. A message returning IEnumerator runs as a coroutine.
        internal void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null) return;
            try
            {
                IEnumerator e = m.Invoke(this, null) as IEnumerator;
                if (e != null) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            Dictionary<string, MethodInfo> map;
            if (!Messages.TryGetValue(type, out map)) Messages[type] = map = new Dictionary<string, MethodInfo>();
            MethodInfo m;
            if (map.TryGetValue(message, out m)) return m;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            map[message] = m;
            return m;
        }

        // Runs the routine to its first yield at once; the frame driver resumes it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(routine);
            routines.Add(c);
            c.Step();
            if (c.done) routines.Remove(c);
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        // Every live GameObject in creation order.
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private Transform _transform;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = (Transform)Activator.CreateInstance(rect ? typeof(RectTransform) : typeof(Transform), true);
            _transform.go = this;
            Components.Add(_transform);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return _transform; } }
        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get { return _active && !destroyed && (_transform.parentNode == null || _transform.parentNode.go.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (_transform != null && typeof(Transform).IsAssignableFrom(type))
            {
                // Adding a RectTransform replaces the plain Transform in place, as Unity's UI objects do.
                if (type != typeof(RectTransform) || _transform is RectTransform) return _transform;
                RectTransform rt = (RectTransform)Activator.CreateInstance(type, true);
                rt.go = this;
                rt.TakeOver(_transform);
                _transform.destroyed = true;
                Components[0] = _transform = rt;
                return rt;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            Components.Add(c);
            c.OnAttached();
            if (!c.destroyed && activeInHierarchy) c.ActiveChanged(true);
            return c;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        // This object's activeInHierarchy has just become `active`: tell its components and the children it carries.
        internal void Propagate(bool active)
        {
            foreach (Component c in Components.ToArray()) if (!c.destroyed && activeInHierarchy == active) c.ActiveChanged(active);
            foreach (Transform child in _transform.Children.ToArray()) if (child.go._active) child.go.Propagate(active);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in _transform.Children.ToArray()) child.go.DestroyNow();
            bool active = activeInHierarchy;
            for (int i = Components.Count - 1; i >= 1; i--)
            {
                Component c = Components[i];
                if (c.destroyed) continue;
                if (active) c.ActiveChanged(false);
                c.Removed();
                c.destroyed = true;
            }
            _transform.Detach();
            _transform.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components) if (c is T && !c.destroyed) return (T)(object)c;
            return default(T);
        }

        // Unity's parent lookup only sees active objects.
        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t.parentNode)
            {
                if (!t.go.activeInHierarchy) continue;
                T c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(_transform, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(_transform, includeInactive, found, false);
            return found.ToArray();
        }

        // Depth first, the object itself before its children, in sibling order.
        private static void Collect<T>(Transform t, bool includeInactive, List<T> into, bool one)
        {
            if (!includeInactive && !t.go.activeInHierarchy) return;
            foreach (Component c in t.go.Components)
            {
                if (!(c is T) || c.destroyed) continue;
                into.Add((T)(object)c);
                if (one) return;
            }
            foreach (Transform child in t.Children)
            {
                Collect(child, includeInactive, into, one);
                if (one && into.Count > 0) return;
            }
        }
    }
}
