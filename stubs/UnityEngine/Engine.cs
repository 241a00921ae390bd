// Stand-in for Unity's player loop (host-facing Engine: Step/Run/MakePrefab), plus Time, messages, Destroy and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Step runs one fixed-step frame in this order: Time, then starting new behaviours,
    /// FixedUpdate, physics, coroutine stages around Update and LateUpdate, and queued destroys.
    /// Each stage is recorded in s_stage so Ready can tell which coroutine waits may resume.
    /// Refresh turns changes in liveness into Awake, OnEnable and OnDisable calls.
    /// </summary>
    public static class Engine
    {
        public static string[] CommandLine = new string[0];
        public static bool QuitRequested;

        static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();
        static int s_allPruneAt = 1024;
        static readonly List<Object> s_pendingDestroy = new List<Object>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        // Where the frame is: 0 outside a frame, then the stages of Step in order.
        internal static int s_stage;
        const int StageStart = 1, StageFixed = 2, StagePhysics = 3, StageFixedRoutines = 4, StageUpdate = 5, StageRoutines = 6, StageLate = 7, StageEndOfFrame = 8, StageDestroy = 9;

        internal static IEnumerable<GameObject> GameObjects => s_gameObjects.Where(g => !g.m_destroyed).ToArray();

        // Takes a hierarchy out of the scene: it gets no messages; clones of it are scene objects.
        public static void MakePrefab(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.m_gameObject.m_prefab = true;
            Refresh(go);
        }

        public static void Run(float seconds)
        {
            double end = Time.s_time + seconds - 1e-6;
            while (Time.s_time < end && !QuitRequested) Step();
        }

        public static void Step()
        {
            Time.Advance();
            Input.BeginFrame();

            s_stage = StageStart;
            for (bool any = true; any;)
            {
                any = false;
                foreach (MonoBehaviour b in s_behaviours.ToArray())
                    if (!b.m_started && !b.m_destroyed && b.m_enabled && b.m_gameObject.IsLive)
                    {
                        if (!b.m_awoken) { Refresh(b); if (b.m_destroyed || !b.m_enabled || !b.m_gameObject.IsLive) continue; }
                        b.m_started = true;
                        any = true;
                        object r = Call(b, Messages.Of(b).Start);
                        if (r is IEnumerator e) StartCoroutine(b, e);
                    }
            }

            s_stage = StageFixed;
            Broadcast(m => m.FixedUpdate);
            s_stage = StagePhysics;
            Physics.Step(Time.fixedDeltaTime);
            s_stage = StageFixedRoutines;
            ResumeCoroutines();
            s_stage = StageUpdate;
            Broadcast(m => m.Update);
            s_stage = StageRoutines;
            ResumeCoroutines();
            s_stage = StageLate;
            Broadcast(m => m.LateUpdate);
            s_stage = StageEndOfFrame;
            ResumeCoroutines();
            s_stage = StageDestroy;
            FlushDestroys();
            s_stage = 0;
            Compact();
        }

        static void Broadcast(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (!b.m_started || b.m_destroyed || !b.m_enabled || !b.m_gameObject.IsLive) continue;
                MethodInfo m = pick(Messages.Of(b));
                if (m != null) Call(b, m);
            }
        }

        // ---- registry ----
        internal static void Track(Object o)
        {
            s_all.Add(new WeakReference<Object>(o));
            if (s_all.Count > s_allPruneAt)
            {
                s_all.RemoveAll(w => !w.TryGetTarget(out Object x) || x.m_destroyed);
                s_allPruneAt = Math.Max(1024, s_all.Count * 2);
            }
        }
        internal static IEnumerable<Object> AllObjects()
        {
            foreach (WeakReference<Object> w in s_all.ToArray())
                if (w.TryGetTarget(out Object o) && !o.m_destroyed) yield return o;
        }
        internal static void Register(GameObject go) => s_gameObjects.Add(go);
        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            else if (c is Rigidbody rb) s_bodies.Add(rb);
            else if (c is Collider col) s_colliders.Add(col);
        }
        static void Compact()
        {
            s_gameObjects.RemoveAll(g => g.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_bodies.RemoveAll(b => b.m_destroyed);
            s_colliders.RemoveAll(c => c.m_destroyed);
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // ---- messages ----
        internal sealed class Messages
        {
            /// <summary>
            /// These are the only messages this stub ever sends. Unity also sends others, such as
            /// OnCollisionEnter, OnCollisionExit and the trigger messages.
            /// </summary>
            public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy, OnCollisionStay;
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            public static Messages Of(MonoBehaviour b)
            {
                Type t = b.GetType();
                if (!s_cache.TryGetValue(t, out Messages m))
                {
                    s_cache[t] = m = new Messages
                    {
                        Awake = Find(t, "Awake"), Start = Find(t, "Start"), Update = Find(t, "Update"), FixedUpdate = Find(t, "FixedUpdate"),
                        LateUpdate = Find(t, "LateUpdate"), OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"),
                        OnDestroy = Find(t, "OnDestroy"), OnCollisionStay = Find(t, "OnCollisionStay", typeof(Collision)),
                    };
                }
                return m;
            }
            internal static MethodInfo Find(Type t, string name, Type arg = null)
            {
                for (Type k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    foreach (MethodInfo m in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 0 || (arg != null && ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(arg))) return m;
                    }
                return null;
            }
        }

        internal static object Call(MonoBehaviour b, MethodInfo m, object arg = null)
        {
            if (m == null) return null;
            try { return m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // Runs Awake / OnEnable / OnDisable as the object's liveness changed (active, in scene, enabled).
        internal static void Refresh(GameObject go)
        {
            if (go == null) return;
            foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour mb) Refresh(mb);
            foreach (Transform child in go.m_transform.m_children.ToArray()) Refresh(child.m_gameObject);
        }
        internal static void Refresh(MonoBehaviour b)
        {
            if (b.m_destroyed) return;
            bool live = b.m_gameObject.IsLive;
            if (live && !b.m_awoken)
            {
                b.m_awoken = true;
                Call(b, Messages.Of(b).Awake);
                if (b.m_destroyed) return;
                live = b.m_gameObject.IsLive;
            }
            bool want = live && b.m_enabled;
            if (want != b.m_enableNotified)
            {
                b.m_enableNotified = want;
                Call(b, want ? Messages.Of(b).OnEnable : Messages.Of(b).OnDisable);
            }
            if (!live) StopAllCoroutines(b);
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object o)
        {
            if (!s_pendingDestroy.Any(p => ReferenceEquals(p, o))) s_pendingDestroy.Add(o);
        }
        static void FlushDestroys()
        {
            Object[] due = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in due) DestroyNow(o);
        }
        internal static void DestroyNow(Object o)
        {
            if (Object.IsNull(o)) return;
            switch (o)
            {
                case GameObject go:
                    go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                    DestroyTree(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_gameObject?.m_components.Remove(c);
                    break;
                default:
                    o.m_destroyed = true;
                    break;
            }
        }
        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
            foreach (Transform child in go.m_transform.m_children.ToArray()) DestroyTree(child.m_gameObject);
            go.m_transform.m_children.Clear();
            go.m_transform.m_destroyed = true;
            go.m_destroyed = true;
        }
        static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.m_enableNotified) { b.m_enableNotified = false; Call(b, Messages.Of(b).OnDisable); }
                if (b.m_awoken) Call(b, Messages.Of(b).OnDestroy);
                StopAllCoroutines(b);
            }
            c.m_destroyed = true;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (b.m_destroyed || !b.m_gameObject.IsLive)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{b.name}' is inactive!");
                return new Coroutine { m_owner = b, m_done = true };
            }
            var co = new Coroutine { m_owner = b };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopAllCoroutines(MonoBehaviour b)
        {
            foreach (Coroutine c in s_coroutines) if (ReferenceEquals(c.m_owner, b)) c.m_done = true;
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0) { co.m_done = true; return; }
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; return; }
                if (!more) { co.m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y;
                co.m_yieldFrame = Time.frameCount;
                co.m_yieldStage = s_stage;
                return;
            }
        }

        static bool Ready(Coroutine co)
        {
            bool later = Time.frameCount > co.m_yieldFrame;
            switch (co.m_wait)
            {
                case WaitForFixedUpdate _: return s_stage == StageFixedRoutines && (later || co.m_yieldStage < StageFixedRoutines);
                case WaitForEndOfFrame _: return s_stage == StageEndOfFrame && (later || co.m_yieldStage < StageEndOfFrame);
            }
            if (s_stage != StageRoutines || !later) return false;
            return !(co.m_wait is Coroutine other) || other.m_done;
        }

        static void ResumeCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.IsLive) { co.m_done = true; continue; }
                if (Ready(co)) Advance(co);
            }
        }

        // ---- collisions (called by Physics.Step) ----
        internal static void SendCollision(GameObject go, Collision c)
        {
            foreach (Component comp in go.m_components.ToArray())
                if (comp is MonoBehaviour b && !b.m_destroyed && b.m_enabled && b.m_awoken)
                {
                    MethodInfo m = Messages.Of(b).OnCollisionStay;
                    if (m != null) Call(b, m, c);
                }
        }
    }

    public static class Time
    {
        internal static double s_time, s_realtime;
        public static float time => (float)s_time;
        public static float deltaTime { get; private set; } = 0.02f;
        /// <summary>
        /// This stub fixes the value at 0.02 and makes it read-only. Unity's fixedDeltaTime also
        /// defaults to 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_realtime;
        internal static void Advance()
        {
            // Every frame here lasts exactly one fixed step, so deltaTime never varies and
            // FixedUpdate runs exactly once per frame. Unity measures deltaTime from real time and
            // may run zero or several fixed steps in a frame.
            deltaTime = fixedDeltaTime;
            s_time += deltaTime;
            // Here realtimeSinceStartup follows simulated time, not the wall clock that Unity
            // reads.
            s_realtime += deltaTime;
            frameCount++;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    // A nested routine to the engine: it yields null each frame until the real time has passed.
    public class WaitForSecondsRealtime : IEnumerator
    {
        readonly float m_seconds;
        double m_until = -1;
        public WaitForSecondsRealtime(float time) { m_seconds = time; }
        public object Current => null;
        public bool MoveNext()
        {
            if (m_until < 0) m_until = Time.s_realtime + m_seconds - 1e-5;
            if (Time.s_realtime < m_until) return true;
            m_until = -1;
            return false;
        }
        public void Reset() { }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_yieldFrame, m_yieldStage;
        internal bool m_done;
    }
}
