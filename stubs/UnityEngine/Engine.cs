// Stand-in for the engine (UnityEngine): the frame loop the host drives (Engine.RunFrame / Engine.Reset),
// Time, coroutines, Instantiate's cloning and Destroy, and which machine's code runs (a guest's, in this process).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        private static double s_time;

        public static float time => (float)s_time;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            s_time += dt;
        }

        internal static void ResetClock()
        {
            s_time = 0;
            deltaTime = 0f;
            frameCount = 0;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside it) and when it may go on.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_lastStep;
        private float m_resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        // Once a frame, and not before the time a WaitForSeconds asked for.
        internal bool Ready => !m_done && m_lastStep < Time.frameCount && Time.time >= m_resumeAt;

        // Runs until the next yield, or to the end.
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
                    Debug.LogException(e);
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
                // Any other yielded value, such as null or a Coroutine returned by StartCoroutine,
                // only resumes on a later frame. So yielding a Coroutine does not wait for it to
                // finish here, unlike Unity, which resumes only once that coroutine has ended.
                m_resumeAt = y is WaitForSeconds ws ? Time.time + ws.m_Seconds : 0f;
                return;
            }
        }

        private void Finish()
        {
            m_done = true;
            m_owner.m_coroutines?.Remove(this);
        }
    }

    // Another player's machine run in this process (stand-in only): while its objects' code runs,
    // Enter has made the game's singletons its own, and Leave puts them back.
    internal interface IMachine
    {
        void Enter();
        void Leave();
    }

    public static class Engine
    {
        private sealed class Life
        {
            /// <summary>
            /// Only these six messages are ever called. OnEnable, OnDisable and every other engine
            /// message never run in this stub, whereas Unity also sends OnEnable and OnDisable when
            /// a behaviour or its GameObject is switched on or off.
            /// </summary>
            public MethodInfo Awake, Start, FixedUpdate, Update, LateUpdate, OnDestroy;
        }

        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_pendingRemoval = new List<Object>();
        private static readonly Dictionary<Type, Life> s_life = new Dictionary<Type, Life>();
        private static bool s_inFrame;

        // One frame: Start (once, for behaviours alive at frame start), FixedUpdate, Update, coroutine steps,
        // LateUpdate, then destroyed objects leave the scene.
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

                // FixedUpdate runs exactly once a frame here, whatever deltaTime is. Unity calls
                // it zero or more times a frame, paced by its fixed timestep.
                foreach (MonoBehaviour b in snap) if (Runnable(b) && b.m_started) CallLife(b, LifeOf(b.GetType()).FixedUpdate);

                foreach (MonoBehaviour b in snap) if (Runnable(b) && b.m_started) CallLife(b, LifeOf(b.GetType()).Update);

                foreach (MonoBehaviour b in snap)
                {
                    if (b.m_destroyed || b.m_coroutines == null || b.m_coroutines.Count == 0 || !b.m_gameObject.activeInHierarchy) continue;
                    foreach (Coroutine c in b.m_coroutines.ToArray())
                    {
                        if (b.m_destroyed) break;
                        if (!c.Ready) continue;
                        RunIn(b.m_gameObject.m_machine, c.Advance);
                        if (c.m_done) b.m_coroutines?.Remove(c);
                    }
                }

                foreach (MonoBehaviour b in snap) if (Runnable(b) && b.m_started) CallLife(b, LifeOf(b.GetType()).LateUpdate);
            }
            finally
            {
                s_inFrame = false;
                Flush();
            }
        }

        // Destroys every object but the assets (OnDestroy runs for awoken behaviours) and sets the clock back to 0.
        public static void Reset()
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.Reset called from inside a frame");
            foreach (GameObject g in s_gameObjects.ToArray())
                if (!g.m_destroyed && (object)g.m_transform.m_parent == null && !s_assets.Contains(g)) DestroyGameObject(g);
            Flush();
            Time.ResetClock();
        }

        // Loaded assets (the game's prefabs, under this root) last the whole run, through Reset.
        private static readonly HashSet<GameObject> s_assets = new HashSet<GameObject>();

        internal static void KeepAsAsset(GameObject root) => s_assets.Add(root);

        private static bool Runnable(MonoBehaviour b) =>
            !b.m_destroyed && b.m_enabled && b.m_awoken && b.m_gameObject.activeInHierarchy;

        internal static void Register(GameObject go) => s_gameObjects.Add(go);

        internal static void Attach(GameObject go, Component c)
        {
            c.m_gameObject = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
        }

        // The live components of type T on active GameObjects.
        internal static List<T> Find<T>() where T : Component
        {
            var l = new List<T>();
            // No game code runs in this loop, so the live list is walked directly.
            foreach (GameObject g in s_gameObjects)
            {
                if (g.m_destroyed || !g.activeInHierarchy) continue;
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

        private static void CallLife(MonoBehaviour b, MethodInfo m)
        {
            if (m != null && !b.m_destroyed) Call(b, m);
        }

        // Exceptions from game code are logged and swallowed, as the engine does.
        private static object Call(MonoBehaviour target, MethodInfo m)
        {
            object r = null;
            RunIn(target.m_gameObject.m_machine, () =>
            {
                try
                {
                    r = m.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            });
            return r;
        }

        // ---- machines ----

        // The machine whose code runs now: null for this one, the host's.
        internal static IMachine s_machine;

        // Runs a on machine m; objects made meanwhile are m's.
        internal static void RunIn(IMachine m, Action a)
        {
            IMachine was = s_machine;
            if (m == was)
            {
                a();
                return;
            }
            was?.Leave();
            s_machine = m;
            m?.Enter();
            try
            {
                a();
            }
            finally
            {
                m?.Leave();
                s_machine = was;
                was?.Enter();
            }
        }

        internal static void AwakeBehaviour(MonoBehaviour mb)
        {
            if (mb.m_awoken || mb.m_destroyed) return;
            mb.m_awoken = true;
            CallLife(mb, LifeOf(mb.GetType()).Awake);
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

        internal static void Destroy(Object obj)
        {
            // Coroutines stop, OnDestroy runs and the objects are flagged destroyed at once,
            // inside this call; only the removal from parents and lists waits for Flush. Unity
            // defers the actual destruction, OnDestroy included, until after the current Update
            // loop.
            if (Object.IsNull(obj)) return;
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

        // Coroutines end; OnDestroy runs for behaviours that were awoken.
        private static void EndBehaviour(MonoBehaviour mb)
        {
            mb.StopAllCoroutines();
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

        // GameObjects are cloned (a component by its GameObject), with their children; assets are not.
        internal static Object Clone(Object original, Vector3? pos, Quaternion? rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            // An Object that is neither a GameObject nor a Component fails this cast with
            // InvalidCastException. Unity's Instantiate also clones such objects, for example a
            // ScriptableObject.
            GameObject srcGo = original as GameObject ?? ((Component)original).m_gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<Component>();
            GameObject root = CopyTree(srcGo, map, pairs);
            root.m_name = srcGo.m_name + "(Clone)";
            root.m_transform.position = pos ?? srcGo.m_transform.position;
            root.m_transform.rotation = rot ?? srcGo.m_transform.rotation;

            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (Component c in pairs) RemapFields(c, map, visited, true);

            AwakeTree(root);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<Component> pairs)
        {
            var dst = new GameObject(src.m_name) { m_activeSelf = src.m_activeSelf };
            Transform st = src.m_transform, dt = dst.m_transform;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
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
