// Stand-in for the engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, Debug and
// Application's log event. Transform is in Transform.cs, the frame loop in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's base objects: null checks treat destroyed objects as null, each
    /// GameObject keeps a component list and supports hierarchy searches, coroutines can be
    /// started, and log lines go to the console and a log event. LogType here has no Assert member,
    /// so its numeric values differ from Unity's, where Assert comes between Error and Warning.
    /// </summary>
    public enum LogType { Error, Warning, Log, Exception }

    public class Object
    {
        private static int s_nextId;
        internal int m_instanceId = Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        internal string m_name = "";

        // A component's name is its GameObject's name.
        public string name
        {
            get => this is Component c && (object)c.m_gameObject != null ? c.m_gameObject.m_name : m_name;
            set
            {
                if (this is Component c && (object)c.m_gameObject != null) c.m_gameObject.m_name = value;
                else m_name = value;
            }
        }

        internal static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        // Shallow copy with a fresh identity.
        internal Object CloneObject()
        {
            Object o = (Object)MemberwiseClone();
            o.m_instanceId = Interlocked.Increment(ref s_nextId);
            o.m_destroyed = false;
            return o;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Instantiate clones a GameObject's whole hierarchy (see Engine.Clone).
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, position, rotation);

        public static void Destroy(Object obj) => Engine.Destroy(obj);

        // There are no scenes here: every object stays until destroyed.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_destroying;
        // The machine that runs this object's code.
        internal readonly IMachine m_machine = Engine.s_machine;

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.Register(this);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; (object)t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent failed: '{componentType}' is not a concrete component type");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                Debug.LogError("A GameObject already has a Transform");
                return null;
            }
            if (m_destroyed) throw new InvalidOperationException($"The GameObject '{m_name}' has been destroyed");
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Engine.Attach(this, c);
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.AwakeBehaviour(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        // Children searches skip any GameObject whose activeSelf is false (and what is under it) unless
        // includeInactive; ancestors above the searched object are not looked at.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, false);
            return l.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeSelf) continue;
                T c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (go.m_destroyed || (!includeInactive && !go.m_activeSelf)) return false;
            foreach (Component c in go.m_components)
            {
                if (!c.m_destroyed && c is T t)
                {
                    into.Add(t);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform ch in go.m_transform.m_children)
                if (Collect(ch.m_gameObject, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => (object)m_gameObject != null ? m_gameObject.m_transform : null;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        // Engine state a clone must not share with its original.
        internal virtual void ResetForClone() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        /// <summary>
        /// Setting enabled here only stores the flag. Unity also calls OnEnable or OnDisable on the
        /// script when the value changes while its GameObject is active.
        /// </summary>
        public bool enabled { get => m_enabled; set => m_enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal List<Coroutine> m_coroutines;

        internal override void ResetForClone()
        {
            m_awoken = false;
            m_started = false;
            m_coroutines = null;
        }

        // Runs the routine to its first yield at once; the rest is stepped by the frame loop.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed) return null;
            if ((object)m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            (m_coroutines ??= new List<Coroutine>()).Add(co);
            co.m_lastStep = Time.frameCount;
            co.Advance();
            if (co.m_done) m_coroutines.Remove(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            if (m_coroutines == null) return;
            foreach (Coroutine c in m_coroutines) c.m_done = true;
            m_coroutines.Clear();
        }
    }

    // Log lines go to Console.Out and to Application.logMessageReceived.
    public static class Debug
    {
        public static void Log(object message) => Emit(LogType.Log, message, null);
        public static void LogWarning(object message) => Emit(LogType.Warning, message, null);
        public static void LogError(object message) => Emit(LogType.Error, message, null);
        public static void LogException(Exception exception) =>
            Emit(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.ToString());

        private static readonly object s_lock = new object();

        private static void Emit(LogType type, object message, string full)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
            lock (s_lock) Console.Out.WriteLine(prefix + (full ?? text));
            // In this stub, listeners get an empty stack trace for Log, LogWarning and LogError.
            // Unity normally passes the captured stack trace text.
            Application.RaiseLog(text, full ?? "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback h = logMessageReceived;
            if (h == null) return;
            try { h(condition, stackTrace, type); }
            catch (Exception e) { Console.Out.WriteLine("[Error] log handler threw: " + e); }
        }
    }
}
