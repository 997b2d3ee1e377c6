// Stand-in for the Unity engine: the player loop (messages by name, invokes, destroys, scene loads) that the host and the tests drive.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The frame loop: the host runs it in real time, tests step it frame by frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static int deferAwake;
        static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static int quitCode = -1;

        /// <summary>Runs between frames (the host's console device hooks in here).</summary>
        public static event Action BeforeFrame;

        class InvokeEntry { public MonoBehaviour target; public string method; public float next; public float repeat; }

        public static bool QuitRequested => quitCode >= 0;

        /// <summary>Empties the world: all objects destroyed, time at zero, PlayerPrefs and device id in <paramref name="dataFolder"/>.</summary>
        public static void Reset(string dataFolder)
        {
            foreach (var go in Objects.ToArray()) DestroyNow(go);
            Objects.Clear();
            pendingDestroys.Clear();
            invokes.Clear();
            Coroutines.Clear();
            SceneManagement.SceneManager.Clear();
            Time.Reset();
            Input.Clear();
            quitCode = -1;
            PlayerPrefs.SetFolder(dataFolder);
        }

        /// <summary>One frame of <paramref name="deltaTime"/> seconds (unscaled).</summary>
        public static void Step(float deltaTime)
        {
            BeforeFrame?.Invoke();
            Time.Advance(deltaTime);
            SceneManagement.SceneManager.ProcessPending();
            var behaviours = LiveBehaviours();
            foreach (var b in behaviours)
                if (!b.started && Alive(b)) { b.started = true; Send(b, "Start"); }
            // The player window has focus when it starts.
            if (Time.frameCount == 1) foreach (var b in behaviours) if (Alive(b)) Send(b, "OnApplicationFocus", true);
            // This stub never sends FixedUpdate, OnEnable or OnDisable. Unity's loop also calls
            // FixedUpdate on its fixed timestep, and it sends OnEnable and OnDisable as behaviours
            // and objects are switched on and off.
            foreach (var b in behaviours) if (b.started && Alive(b)) Send(b, "Update");
            RunInvokes();
            Coroutines.Tick();
            foreach (var b in LiveBehaviours()) if (b.started && Alive(b)) Send(b, "LateUpdate");
            Input.EndFrame();
            var due = pendingDestroys.Where(p => p.at <= Time.time).ToList();
            foreach (var p in due) { pendingDestroys.Remove(p); DestroyNow(p.obj); }
        }

        /// <summary>Steps frames of <paramref name="frameTime"/> until <paramref name="until"/> holds or <paramref name="timeoutSeconds"/> of real time pass.</summary>
        public static bool RunUntil(Func<bool> until, float timeoutSeconds, float frameTime = 1f / 60f)
        {
            var start = clock.Elapsed.TotalSeconds;
            while (!until())
            {
                if (clock.Elapsed.TotalSeconds - start > timeoutSeconds || QuitRequested) return until();
                Step(frameTime);
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Runs in real time at about 60 frames a second until Application.Quit; then the quit messages run. Returns the exit code.</summary>
        public static int Run()
        {
            double last = clock.Elapsed.TotalSeconds;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)Math.Min(now - last, 0.1));
                last = now;
                int sleep = (int)(1000.0 / 60 - (clock.Elapsed.TotalSeconds - now) * 1000);
                if (sleep > 0) Thread.Sleep(sleep);
            }
            Shutdown();
            return quitCode;
        }

        /// <summary>Unity's quit: OnApplicationQuit on every behaviour, then every object destroyed.</summary>
        public static void Shutdown()
        {
            if (quitCode < 0) quitCode = 0;
            foreach (var b in LiveBehaviours()) Send(b, "OnApplicationQuit");
            foreach (var go in Objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            PlayerPrefs.Save();
            Networking.UnityWebRequest.WaitForPending(3000);
        }

        internal static void Register(GameObject go) => Objects.Add(go);

        internal static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour b && b.enabled && !b.destroyed) list.Add(b);
            return list.OrderBy(ExecutionOrder).ToList();
        }
        static bool Alive(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy && !DestroyPending(b.gameObject);
        static bool DestroyPending(GameObject go) => pendingDestroys.Any(p => p.at <= Time.time && (p.obj == go || p.obj == go.transform.root.gameObject));
        static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();
        static int ExecutionOrder(Component c)
        {
            var type = c.GetType();
            if (!executionOrders.TryGetValue(type, out int order))
                executionOrders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        internal static Component AttachNew(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            go.components.Add(c);
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type, HashSet<Type> adding)
        {
            if (type == typeof(Transform) && go.components.Count > 0) return go.transform;
            adding.Add(type);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                if (!adding.Contains(req.m_Type0) && go.GetComponent(req.m_Type0) == null)
                    AddComponent(go, req.m_Type0, adding);
            var c = AttachNew(go, type);
            if (deferAwake == 0 && go.components.Count > 1 && go.activeInHierarchy)
            {
                go.awakened = true;
                Send(c, "Awake");
            }
            return c;
        }

        /// <summary>Awake for every component of a tree that is active and has not had it (scene load, Instantiate, SetActive).</summary>
        internal static void WakeTree(GameObject root)
        {
            if (deferAwake > 0) return;
            var pending = new List<Component>();
            Collect(root, pending);
            foreach (var c in pending.OrderBy(ExecutionOrder))
                if (!c.destroyed && c.gameObject.activeInHierarchy) Send(c, "Awake");
        }
        static void Collect(GameObject go, List<Component> list)
        {
            if (!go.activeInHierarchy) return;
            if (!go.awakened)
            {
                go.awakened = true;
                list.AddRange(go.components);
            }
            foreach (Transform child in go.transform) Collect(child.gameObject, list);
        }

        internal static void WakeAll()
        {
            foreach (var go in Objects.ToArray()) if (go.transform.parent == null && !go.destroyed) WakeTree(go);
        }

        internal static void StopCoroutinesInTree(GameObject go)
        {
            foreach (var c in go.components) if (c is MonoBehaviour b) Coroutines.StopAll(b);
            foreach (Transform child in go.transform) StopCoroutinesInTree(child.gameObject);
        }

        /// <summary>Calls a message method by name, private or public; an exception is logged as Unity does.</summary>
        public static object Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!methodCache.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                methodCache[(type, message)] = method;
            }
            if (method == null) return null;
            try
            {
                var result = method.Invoke(target, args);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
            => invokes.Add(new InvokeEntry { target = target, method = method, next = Time.time + delay, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour target, string method) => invokes.RemoveAll(i => i.target == target && i.method == method);

        static void RunInvokes()
        {
            foreach (var inv in invokes.ToArray())
            {
                if (inv.target.destroyed) { invokes.Remove(inv); continue; }
                if (Time.time < inv.next || !inv.target.gameObject.activeInHierarchy) continue;
                if (inv.repeat < 0) invokes.Remove(inv);
                else inv.next = Math.Max(inv.next + Math.Max(inv.repeat, 0.0001f), Time.time);
                Send(inv.target, inv.method);
            }
        }

        internal static void ScheduleDestroy(Object obj, float at) => pendingDestroys.Add((obj, at));

        internal static void DestroyNow(Object obj) => DestroyNow(obj, true);
        /// <summary>
        /// Passing a Transform here destroys its whole game object, whereas Unity refuses to
        /// destroy a Transform component and logs an error.
        /// </summary>
        static void DestroyNow(Object obj, bool callMessages)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject, callMessages);
                foreach (var c in go.components.ToArray()) DestroyComponent(c, callMessages);
                go.destroyed = true;
                go.transform.parent = null;
                Objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject, callMessages);
            else if (obj is Component c)
            {
                DestroyComponent(c, callMessages);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }
        static void DestroyComponent(Component c, bool callMessages)
        {
            if (c.destroyed) return;
            if (callMessages && c is MonoBehaviour b && c.gameObject.awakened) Send(b, "OnDestroy");
            c.destroyed = true;
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            invokes.RemoveAll(i => i.target == c);
        }

        internal static void DestroySceneObjects()
        {
            foreach (var go in Objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad) DestroyNow(go);
        }
    }
}
