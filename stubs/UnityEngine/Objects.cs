// Stand-in for the engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, attributes, Debug, Application. Transform is in Transform.cs, the frame loop in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer }

    public class Object
    {
        private static int s_nextId;
        internal int m_instanceId = Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        internal string m_name = "";

        public HideFlags hideFlags { get; set; }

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

        public int GetInstanceID() => m_instanceId;

        internal static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        // Shallow copy with a fresh identity; assets override to copy their own storage.
        internal virtual Object CloneObject()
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

        // Instantiate: GameObjects and components clone their whole hierarchy (see Engine.Clone).
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Engine.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original, Transform parent) => Engine.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);

        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyImmediate(obj);
        // There are no scenes here: the flag is only kept.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.m_dontDestroy = true;
            else if (target is Component c && (object)c.m_gameObject != null) c.m_gameObject.m_dontDestroy = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find<T>(includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted(Engine.Find<T>(false), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Sorted(Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);
        public static T FindObjectOfType<T>() where T : Object => First(Engine.Find<T>(false));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => First(Engine.Find<T>(includeInactive));
        public static T FindFirstObjectByType<T>() where T : Object => First(Engine.Find<T>(false));
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => First(Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include));
        public static T FindAnyObjectByType<T>() where T : Object => First(Engine.Find<T>(false));
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => First(Engine.Find<T>(findObjectsInactive == FindObjectsInactive.Include));
        public static Object[] FindObjectsOfType(Type type) => Engine.Find<Object>(false).FindAll(type.IsInstanceOfType).ToArray();
        public static Object FindObjectOfType(Type type) => Engine.Find<Object>(false).Find(type.IsInstanceOfType);

        private static T First<T>(List<T> l) => l.Count > 0 ? l[0] : default;
        private static T[] Sorted<T>(List<T> l, FindObjectsSortMode mode) where T : Object
        {
            if (mode == FindObjectsSortMode.InstanceID) l.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            return l.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_destroying;
        internal bool m_dontDestroy;
        internal int m_layer;
        internal string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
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
        public bool isStatic { get; set; }
        public int layer
        {
            get => m_layer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_layer = value;
            }
        }
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_tag == t;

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
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && req != typeof(Transform) && GetComponent(req) == null) AddComponent(req);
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
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) results.Add(t);
        }
        public Component[] GetComponents(Type type) => m_components.FindAll(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();

        // Children searches skip any GameObject whose activeSelf is false (and what is under it) unless
        // includeInactive; ancestors above the searched object are not looked at.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            Collect(this, includeInactive, l, false);
            return l.Find(type.IsInstanceOfType);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, false);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results, false);
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            Collect(this, includeInactive, l, false);
            return l.FindAll(type.IsInstanceOfType).ToArray();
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
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeSelf) continue;
                Component c = t.m_gameObject.GetComponent(type);
                if ((object)c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeSelf) continue;
                foreach (Component c in t.m_gameObject.m_components)
                    if (!c.m_destroyed && c is T x) l.Add(x);
            }
            return l.ToArray();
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

        public static GameObject Find(string name)
        {
            foreach (GameObject g in Engine.AllGameObjects())
                if (g.m_name == name && g.activeInHierarchy) return g;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject g in Engine.AllGameObjects())
                if (g.m_tag == tag && g.activeInHierarchy) return g;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.AllGameObjects().FindAll(g => g.m_tag == tag && g.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => (object)m_gameObject != null ? m_gameObject.m_transform : null;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        // Engine state a clone must not share with its original.
        internal virtual void ResetForClone() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isActiveAndEnabled => m_enabled && (object)m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal List<Coroutine> m_coroutines;
        internal List<Engine.PendingInvoke> m_invokes;

        internal override void ResetForClone()
        {
            m_awoken = false;
            m_started = false;
            m_coroutines = null;
            m_invokes = null;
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

        public void StopCoroutine(IEnumerator routine)
        {
            if (m_coroutines == null || routine == null) return;
            foreach (Coroutine c in m_coroutines.ToArray())
                if (c.m_root == routine) StopCoroutine(c);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || m_coroutines == null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            if (m_coroutines == null) return;
            foreach (Coroutine c in m_coroutines) c.m_done = true;
            m_coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => AddInvoke(methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0f) throw new ArgumentException("Invoke repeat rate has to be larger than 0.");
            AddInvoke(methodName, time, repeatRate);
        }
        public void CancelInvoke() => m_invokes?.Clear();
        public void CancelInvoke(string methodName) => m_invokes?.RemoveAll(i => i.Method.Name == methodName);
        public bool IsInvoking() => m_invokes != null && m_invokes.Count > 0;
        public bool IsInvoking(string methodName) => m_invokes != null && m_invokes.Exists(i => i.Method.Name == methodName);

        private void AddInvoke(string methodName, float time, float repeat)
        {
            MethodInfo m = Engine.FindMethod(GetType(), methodName);
            if (m == null)
            {
                Debug.LogError($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.");
                return;
            }
            (m_invokes ??= new List<Engine.PendingInvoke>()).Add(new Engine.PendingInvoke { Method = m, At = Time.time + Math.Max(0f, time), Repeat = repeat });
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_name = "";
            Engine.CallIfPresent(so, "Awake");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class SpaceAttribute : Attribute { public readonly float height; public SpaceAttribute() { height = 8f; } public SpaceAttribute(float height) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    // Log lines go to Console.Out and to Application.logMessageReceived.
    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Emit(LogType.Log, message, null);
        public static void Log(object message, Object context) => Emit(LogType.Log, message, null);
        public static void LogFormat(string format, params object[] args) => Emit(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Emit(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message, null);
        public static void LogWarningFormat(string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Emit(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Emit(LogType.Error, message, null);
        public static void LogErrorFormat(string format, params object[] args) => Emit(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Emit(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.ToString());
        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, message, null); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }

        private static readonly object s_lock = new object();

        private static void Emit(LogType type, object message, string full)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
            lock (s_lock) Console.Out.WriteLine(prefix + (full ?? text));
            Application.RaiseLog(text, full ?? "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static string productName => "StandInGame";
        public static string version => "1.0";
        public static string unityVersion => "6000.0.0";
        public static string dataPath => AppContext.BaseDirectory;
        // Stand-in: settable; defaults to a folder under the temp dir.
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "StandInGame", "persistent");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static void Quit() => quitting?.Invoke();
        public static void Quit(int exitCode) => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback h = logMessageReceived;
            if (h == null) return;
            try { h(condition, stackTrace, type); }
            catch (Exception e) { Console.Out.WriteLine("[Error] log handler threw: " + e); }
        }
    }
}
