// Stand-in for the engine (UnityEngine): the frame loop the host drives (Engine.RunFrame / Engine.Reset),
// Time, coroutines and yield instructions, Instantiate's cloning and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        private static double s_time, s_unscaledTime;
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float timeSinceLevelLoad => (float)s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        // Each frame is one fixed step: RunFrame sets this to the frame's deltaTime.
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_time;
        public static float fixedUnscaledDeltaTime => unscaledDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static bool inFixedTimeStep { get; internal set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            s_time += deltaTime;
            s_unscaledTime += dt;
            if (deltaTime > 0f) fixedDeltaTime = deltaTime;
        }

        internal static void ResetClock()
        {
            s_time = 0;
            s_unscaledTime = 0;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    // A yield that keeps the coroutine waiting while keepWaiting is true (it is an IEnumerator, stepped once a frame).
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_Until;
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside it) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_lastStep;
        private object m_wait;
        private float m_resumeAt;
        private List<Coroutine> m_waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal bool Ready
        {
            get
            {
                if (m_done || m_lastStep >= Time.frameCount) return false;
                switch (m_wait)
                {
                    case WaitForSeconds _: return Time.time >= m_resumeAt;
                    case Coroutine other: return other.m_done;
                    default: return true;
                }
            }
        }

        // Runs until the next yield that waits, or to the end.
        internal void Advance()
        {
            m_lastStep = Time.frameCount;
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_owner);
                    Finish();
                    return;
                }
                if (m_done) return;
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    if (other.m_done) continue;
                    (other.m_waiters ??= new List<Coroutine>()).Add(this);
                }
                m_wait = y;
                if (y is WaitForSeconds ws) m_resumeAt = Time.time + ws.m_Seconds;
                return;
            }
        }

        // Coroutines waiting on this one carry on in the same frame.
        private void Finish()
        {
            m_done = true;
            m_owner.m_coroutines?.Remove(this);
            if (m_waiters == null) return;
            foreach (Coroutine w in m_waiters)
            {
                if (w.m_done || w.m_wait != this) continue;
                MonoBehaviour o = w.m_owner;
                if (o.m_destroyed || !o.m_gameObject.activeInHierarchy) continue;
                w.m_wait = null;
                w.Advance();
            }
            m_waiters = null;
        }
    }

    public static class Engine
    {
        internal sealed class PendingInvoke
        {
            public MethodInfo Method;
            public float At;
            public float Repeat;
        }

        private sealed class Life
        {
            public MethodInfo Awake, Start, FixedUpdate, Update, LateUpdate, OnDestroy;
        }

        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_pendingRemoval = new List<Object>();
        private static readonly List<(Object obj, float at)> s_delayed = new List<(Object, float)>();
        private static readonly Dictionary<Type, Life> s_life = new Dictionary<Type, Life>();
        private static bool s_inFrame;

        // One frame: Start (once, for behaviours alive at frame start), FixedUpdate, Update, Invoke calls,
        // coroutine steps, LateUpdate, then delayed destroys, then destroyed objects leave the scene.
        public static void RunFrame(float deltaTime)
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.RunFrame called from inside a frame");
            s_inFrame = true;
            try
            {
                Time.Advance(deltaTime);
                MonoBehaviour[] snap = s_behaviours.ToArray();

                foreach (MonoBehaviour b in snap)
                {
                    if (!Runnable(b) || b.m_started) continue;
                    b.m_started = true;
                    MethodInfo start = LifeOf(b.GetType()).Start;
                    if (start == null) continue;
                    object r = Call(b, start);
                    if (r is IEnumerator routine && !b.m_destroyed) b.StartCoroutine(routine);
                }

                Time.inFixedTimeStep = true;
                try
                {
                    foreach (MonoBehaviour b in snap) if (Runnable(b) && b.m_started) CallLife(b, LifeOf(b.GetType()).FixedUpdate);
                }
                finally { Time.inFixedTimeStep = false; }

                foreach (MonoBehaviour b in snap) if (Runnable(b) && b.m_started) CallLife(b, LifeOf(b.GetType()).Update);

                foreach (MonoBehaviour b in snap) RunInvokes(b);

                foreach (MonoBehaviour b in snap)
                {
                    if (b.m_destroyed || b.m_coroutines == null || b.m_coroutines.Count == 0 || !b.m_gameObject.activeInHierarchy) continue;
                    foreach (Coroutine c in b.m_coroutines.ToArray())
                    {
                        if (b.m_destroyed) break;
                        if (!c.Ready) continue;
                        c.Advance();
                        if (c.m_done) b.m_coroutines?.Remove(c);
                    }
                }

                foreach (MonoBehaviour b in snap) if (Runnable(b) && b.m_started) CallLife(b, LifeOf(b.GetType()).LateUpdate);

                if (s_delayed.Count > 0)
                {
                    float now = Time.time;
                    var due = s_delayed.FindAll(d => d.at <= now);
                    s_delayed.RemoveAll(d => d.at <= now);
                    foreach (var d in due) Destroy(d.obj, 0f);
                }
            }
            finally
            {
                s_inFrame = false;
                Flush();
            }
        }

        // Destroys every object (OnDestroy runs for awoken behaviours) and sets the clock back to 0.
        public static void Reset()
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.Reset called from inside a frame");
            foreach (GameObject g in s_gameObjects.ToArray())
                if (!g.m_destroyed && (object)g.m_transform.m_parent == null) DestroyGameObject(g);
            foreach (GameObject g in s_gameObjects.ToArray())
                if (!g.m_destroyed) DestroyGameObject(g);
            Flush();
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_pendingRemoval.Clear();
            s_delayed.Clear();
            Time.ResetClock();
        }

        private static bool Runnable(MonoBehaviour b) =>
            !b.m_destroyed && b.m_enabled && b.m_awoken && b.m_gameObject.activeInHierarchy;

        internal static List<GameObject> AllGameObjects() => s_gameObjects.FindAll(g => !g.m_destroyed);

        internal static void Register(GameObject go) => s_gameObjects.Add(go);

        internal static void Attach(GameObject go, Component c)
        {
            c.m_gameObject = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
        }

        internal static List<T> Find<T>(bool includeInactive) where T : Object
        {
            var l = new List<T>();
            bool wantGo = typeof(T).IsAssignableFrom(typeof(GameObject));
            // No game code runs in this loop, so the live list is walked directly.
            foreach (GameObject g in s_gameObjects)
            {
                if (g.m_destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (wantGo) l.Add((T)(Object)g);
                foreach (Component c in g.m_components)
                    if (!c.m_destroyed && c is T t) l.Add(t);
            }
            return l;
        }

        // ---- lifecycle calls ----

        private static Life LifeOf(Type t)
        {
            if (s_life.TryGetValue(t, out Life l)) return l;
            l = new Life
            {
                Awake = FindLifeMethod(t, "Awake"),
                Start = FindLifeMethod(t, "Start"),
                FixedUpdate = FindLifeMethod(t, "FixedUpdate"),
                Update = FindLifeMethod(t, "Update"),
                LateUpdate = FindLifeMethod(t, "LateUpdate"),
                OnDestroy = FindLifeMethod(t, "OnDestroy"),
            };
            s_life[t] = l;
            return l;
        }

        // The most derived parameterless instance method of that name, any visibility.
        private static MethodInfo FindLifeMethod(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static MethodInfo FindMethod(Type t, string name) => FindLifeMethod(t, name);

        internal static void CallIfPresent(object target, string name)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { Call(target, m); return; }
            }
        }

        private static void CallLife(MonoBehaviour b, MethodInfo m)
        {
            if (m != null && !b.m_destroyed) Call(b, m);
        }

        // Exceptions from game code are logged and swallowed, as the engine does.
        private static object Call(object target, MethodInfo m)
        {
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
                return null;
            }
        }

        internal static void AwakeBehaviour(MonoBehaviour mb)
        {
            if (mb.m_awoken || mb.m_destroyed) return;
            mb.m_awoken = true;
            CallLife(mb, LifeOf(mb.GetType()).Awake);
        }

        private static void RunInvokes(MonoBehaviour b)
        {
            if (b.m_destroyed || b.m_invokes == null || b.m_invokes.Count == 0) return;
            foreach (PendingInvoke inv in b.m_invokes.ToArray())
            {
                if (b.m_destroyed || b.m_invokes == null || !b.m_invokes.Contains(inv) || Time.time < inv.At) continue;
                if (inv.Repeat > 0f) inv.At += inv.Repeat;
                else b.m_invokes.Remove(inv);
                Call(b, inv.Method);
            }
        }

        // Called when a GameObject's activeInHierarchy may have changed: behaviours that became active get
        // their pending Awake; coroutines of those that became inactive end.
        internal static void ActivationChanged(GameObject go)
        {
            if (go.m_destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                if (active) AwakeBehaviour(mb);
                else mb.StopAllCoroutines();
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_gameObject.m_activeSelf || !active) ActivationChanged(ch.m_gameObject);
        }

        // ---- destroy ----

        internal static void Destroy(Object obj, float t)
        {
            if (Object.IsNull(obj)) return;
            if (t > 0f)
            {
                s_delayed.Add((obj, Time.time + t));
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        internal static void DestroyImmediate(Object obj)
        {
            if (Object.IsNull(obj)) return;
            Destroy(obj, 0f);
            int i = s_pendingRemoval.IndexOf(obj);
            if (i >= 0)
            {
                s_pendingRemoval.RemoveAt(i);
                Remove(obj);
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform ch in go.m_transform.m_children) CollectTree(ch.m_gameObject, into);
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroyed || go.m_destroying) return;
            var all = new List<GameObject>();
            CollectTree(go, all);
            foreach (GameObject g in all) g.m_destroying = true;
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed) EndBehaviour(mb);
            foreach (GameObject g in all)
            {
                g.m_destroyed = true;
                foreach (Component c in g.m_components) c.m_destroyed = true;
            }
            s_pendingRemoval.Add(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb) EndBehaviour(mb);
            c.m_destroyed = true;
            s_pendingRemoval.Add(c);
        }

        // Coroutines and invokes end; OnDestroy runs for behaviours that were awoken.
        private static void EndBehaviour(MonoBehaviour mb)
        {
            mb.StopAllCoroutines();
            mb.CancelInvoke();
            if (mb.m_awoken) CallLife(mb, LifeOf(mb.GetType()).OnDestroy);
        }

        private static void Remove(Object o)
        {
            if (o is GameObject go)
            {
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_transform.m_parent = null;
            }
            else if (o is Component c && (object)c.m_gameObject != null)
            {
                c.m_gameObject.m_components.Remove(c);
                if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
            }
        }

        // End of frame: destroyed objects leave their parents and the engine's lists.
        private static void Flush()
        {
            if (s_pendingRemoval.Count == 0) return;
            Object[] pending = s_pendingRemoval.ToArray();
            s_pendingRemoval.Clear();
            foreach (Object o in pending) Remove(o);
            s_gameObjects.RemoveAll(g => g.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (IsNull(parent)) parent = null;
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_gameObject;
            if ((object)srcGo == null)
            {
                Object asset = original.CloneObject();
                asset.m_name = original.m_name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<Component>();
            GameObject root = CopyTree(srcGo, map, pairs);
            root.m_name = srcGo.m_name + "(Clone)";
            Transform src = srcGo.m_transform, dst = root.m_transform;

            if ((object)parent != null)
            {
                dst.m_parent = parent;
                parent.m_children.Add(dst);
            }
            if (pos.HasValue)
            {
                dst.position = pos.Value;
                dst.rotation = rot ?? Quaternion.identity;
            }
            else if ((object)parent == null || worldStays)
            {
                dst.position = src.position;
                dst.rotation = src.rotation;
            }

            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (Component c in pairs) RemapFields(c, map, visited, true);

            AwakeTree(root);
            return original is GameObject ? root : map[original];
        }

        private static bool IsNull(Object o) => Object.IsNull(o);

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<Component> pairs)
        {
            var dst = new GameObject(src.m_name)
            {
                m_activeSelf = src.m_activeSelf,
                m_layer = src.m_layer,
                m_tag = src.m_tag,
                isStatic = src.isStatic,
                hideFlags = src.hideFlags,
            };
            Transform st = src.m_transform, dt = dst.m_transform;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
            dt.m_localScale = st.m_localScale;
            map[src] = dst;
            map[st] = dt;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)c.CloneObject();
                cc.ResetForClone();
                Attach(dst, cc);
                map[c] = cc;
                pairs.Add(cc);
            }
            foreach (Transform ch in st.m_children)
            {
                if (ch.m_destroyed) continue;
                GameObject cd = CopyTree(ch.m_gameObject, map, pairs);
                cd.m_transform.m_parent = dt;
                dt.m_children.Add(cd.m_transform);
            }
            return dst;
        }

        private static void AwakeTree(GameObject go)
        {
            if (go.m_destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToArray())
                if (c is MonoBehaviour mb) AwakeBehaviour(mb);
            foreach (Transform ch in go.m_transform.m_children.ToArray()) AwakeTree(ch.m_gameObject);
        }

        private static readonly MethodInfo s_memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Fields of the clone that point into the original hierarchy are pointed at the copy. Arrays, List,
        // Dictionary and HashSet values get their own copy; [Serializable] classes of the game are deep-copied.
        private static void RemapFields(object obj, Dictionary<Object, Object> map, Dictionary<object, object> visited, bool component)
        {
            for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (component && (t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component))) break;
                if (t == typeof(Object)) break;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.FieldType.IsPointer) continue;
                    object v = f.GetValue(obj);
                    object nv = RemapValue(v, map, visited);
                    if (!ReferenceEquals(v, nv)) f.SetValue(obj, nv);
                }
            }
        }

        private static object RemapValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : v;
            if (v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            Type vt = v.GetType();
            if (vt.IsValueType) return v;
            if (visited.TryGetValue(v, out object done)) return done;

            if (v is Array arr)
            {
                if (arr.Rank != 1) return v;
                var copy = (Array)arr.Clone();
                visited[v] = copy;
                if (!vt.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapValue(copy.GetValue(i), map, visited), i);
                return copy;
            }
            if (vt.IsGenericType)
            {
                Type def = vt.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(vt, v);
                    visited[v] = copy;
                    if (!vt.GetGenericArguments()[0].IsValueType)
                        for (int i = 0; i < copy.Count; i++) copy[i] = RemapValue(copy[i], map, visited);
                    return copy;
                }
                if (def == typeof(Dictionary<,>))
                {
                    object comparer = vt.GetProperty("Comparer").GetValue(v);
                    var copy = (IDictionary)Activator.CreateInstance(vt, comparer);
                    visited[v] = copy;
                    foreach (DictionaryEntry e in (IDictionary)v) copy[RemapValue(e.Key, map, visited)] = RemapValue(e.Value, map, visited);
                    return copy;
                }
                if (def == typeof(HashSet<>))
                {
                    object comparer = vt.GetProperty("Comparer").GetValue(v);
                    object copy = Activator.CreateInstance(vt, v, comparer);
                    visited[v] = copy;
                    return copy;
                }
                return v;
            }
#pragma warning disable SYSLIB0050
            bool serializable = (vt.Attributes & TypeAttributes.Serializable) != 0;
#pragma warning restore SYSLIB0050
            if (serializable && vt.Assembly != typeof(object).Assembly
                && (vt.Namespace == null || !vt.Namespace.StartsWith("System")))
            {
                object copy = s_memberwiseClone.Invoke(v, null);
                visited[v] = copy;
                RemapFields(copy, map, visited, false);
                return copy;
            }
            return v;
        }
    }
}
