// Stand-in for Unity's player loop (a stand-in-only host API that drives frames), plus Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives frames by hand. RunFrame advances Time and calls pending Start methods. It runs
    /// FixedUpdate and physics as often as the fixed step fits, then Update, due coroutines,
    /// animators, particle systems and navigation agents, then LateUpdate. Last, it destroys
    /// whatever is due. Objects created between BeginAssets and EndAssets stay out of the loop.
    /// Sync and SyncComponent keep Awake, OnEnable and OnDisable in step with active and enabled
    /// state.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(Object obj, double at)> pendingDestroys = new List<(Object, double)>();
        internal static bool assetMode;
        static double fixedAccumulator;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Stand-in-only: every exception a message, coroutine or listener threw (Unity logs them and goes on).
        public static readonly List<Exception> exceptions = new List<Exception>();

        public static void BeginAssets() => assetMode = true;
        public static void EndAssets() => assetMode = false;
        public static void UnloadScene(string name = "Level") => SceneManager.RaiseUnloaded(new Scene(name));

        // Destroys every scene object at once, except DontDestroyOnLoad ones.
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray())
                if (!g.destroyed && g.transform.parent == null && !g.dontDestroy) DestroyNow(g);
            Compact();
        }

        public static void RunSeconds(float seconds, float dt = 1f / 60f)
        {
            double end = Time.timeScale > 0f ? Time.timeAsDouble + seconds : Time.unscaled + seconds;
            while ((Time.timeScale > 0f ? Time.timeAsDouble : Time.unscaled) < end - 1e-5) RunFrame(dt);
        }

        public static void RunFrame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaled += dt;
            float frameDelta = dt * Time.timeScale;
            Time.deltaTime = frameDelta;
            Time.now += frameDelta;

            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                if (mb.enabledState && !mb.started)
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                }

            fixedAccumulator += frameDelta;
            // There is no cap like Unity's Time.maximumDeltaTime, so a large dt runs every
            // FixedUpdate step that fits into it.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Step();
                Time.deltaTime = frameDelta;
            }

            Broadcast("Update");
            foreach (Coroutine c in routines.ToArray())
            {
                if (c.done || c.lastFrame == Time.frameCount) continue;
                if (!c.owner.Live) { c.done = true; continue; }
                if (Time.timeAsDouble + 1e-6 < c.resumeAt) continue;
                c.Step();
            }
            routines.RemoveAll(c => c.done);

            foreach (Component c in Live<Component>())
            {
                if (c is Animator a && a.enabledState) a.Advance(frameDelta);
                else if (c is ParticleSystem ps) ps.Advance(frameDelta);
                else if (c is NavMeshAgent nav && nav.enabledState) nav.Advance(frameDelta);
            }
            Broadcast("LateUpdate");

            var due = pendingDestroys.Where(p => p.at <= Time.timeAsDouble + 1e-6).ToList();
            pendingDestroys.RemoveAll(p => p.at <= Time.timeAsDouble + 1e-6);
            foreach (var (obj, _) in due) DestroyNow(obj);
            Compact();
        }

        static IEnumerable<T> Live<T>() where T : Component => components.ToArray().OfType<T>().Where(c => c.Live);

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
                if (mb.enabledState && mb.started && mb.Live) Send(mb, message);
        }

        static void Compact()
        {
            objects.RemoveAll(g => g.destroyed);
            components.RemoveAll(c => c.destroyed);
            pendingDestroys.RemoveAll(p => p.obj.destroyed);
            routines.RemoveAll(c => c.done || c.owner.destroyed);
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException { InnerException: not null } t) e = t.InnerException;
            exceptions.Add(e);
            Debug.LogException(e);
        }

        // Calls a message (private or public instance method, base classes too) on a script, if it has one.
        internal static object Send(Component c, string message, params object[] args)
        {
            if (c is not MonoBehaviour) return null;
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == message && x.GetParameters().Length <= args.Length && !x.IsGenericMethodDefinition);
                messages[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(c, m.GetParameters().Length == 0 ? null : args); }
            catch (Exception e) { Report(e); return null; }
        }

        internal static void SendToObject(GameObject go, string message, object arg)
        {
            foreach (Component c in go.components.ToArray()) if (c.awoken && !c.destroyed) Send(c, message, arg);
        }

        // Brings a whole hierarchy's components in line with its active state: Awake, OnEnable, OnDisable.
        internal static void Sync(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) SyncComponent(c);
            foreach (Transform child in go.transform.kids.ToArray()) Sync(child.gameObject);
        }

        internal static void SyncComponent(Component c)
        {
            if (c.destroyed || c.go.isAsset) return;
            if (c.Live && !c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            bool on = c.Live && (c is not Behaviour b || b.m_Enabled);
            if (on && !c.enabledState)
            {
                c.enabledState = true;
                c.OnEngineEnable();
                Send(c, "OnEnable");
            }
            else if (!on && c.enabledState)
            {
                c.enabledState = false;
                Send(c, "OnDisable");
                c.OnEngineDisable();
                if (!c.Live) foreach (Coroutine r in routines) if (r.owner == c) r.done = true;
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!owner.Live)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            routines.Add(c);
            c.Step();
            return c;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj is GameObject g)
            {
                var all = g.GetComponentsInChildren<Component>(true);
                foreach (Component c in all)
                    if (c.enabledState) { c.enabledState = false; Send(c, "OnDisable"); c.OnEngineDisable(); }
                foreach (Component c in all) if (c.awoken) Send(c, "OnDestroy");
                g.transform.SetParentRaw(null);
                foreach (Component c in all) { c.destroyed = true; c.go.destroyed = true; }
            }
            else if (obj is Component c)
            {
                if (c.enabledState) { c.enabledState = false; Send(c, "OnDisable"); c.OnEngineDisable(); }
                if (c.awoken) Send(c, "OnDestroy");
                c.go?.components.RemoveAll(x => ReferenceEquals(x, c));
                c.destroyed = true;
            }
            else obj.destroyed = true;
            foreach (Coroutine r in routines) if (r.owner.destroyed) r.done = true;
        }
    }

    public static class Time
    {
        internal static double now, unscaled;
        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go only to standard output, whereas Unity passes them through its log handler,
        /// where Application.logMessageReceived would see them.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
