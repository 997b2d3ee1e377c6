// Stand-in for the Unity engine: scenes the host registers (name, build index, a builder), loaded between frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        class Entry { public string name; public int index; public Action build; }
        static readonly List<Entry> scenes = new List<Entry>();
        static Scene active = new Scene { buildIndex = -1 };
        static Entry pending;
        static AsyncOperation pendingOperation;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCountInBuildSettings => scenes.Count;
        public static Scene GetActiveScene() => active;

        /// <summary>The host's part: a scene with its build index and the code that builds its objects.</summary>
        public static void RegisterScene(string name, int buildIndex, Action build)
            => scenes.Add(new Entry { name = name, index = buildIndex, build = build });

        /// <summary>Loads a scene now (the host's start); scripts' loads happen at the next frame, as in Unity.</summary>
        public static void LoadSceneNow(string name) => Load(Find(name));

        public static void LoadScene(string sceneName) => pending = Find(sceneName);
        public static void LoadScene(int sceneBuildIndex) => pending = Find(sceneBuildIndex);

        public static AsyncOperation LoadSceneAsync(string sceneName) => StartAsync(Find(sceneName));
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => StartAsync(Find(sceneBuildIndex));

        static AsyncOperation StartAsync(Entry entry)
        {
            pendingOperation = new AsyncOperation { allowSceneActivation = true };
            // Progress is set to 0.9 at once and jumps to 1 when the scene loads at the next
            // frame, while Unity raises it from 0 as loading goes on and only holds it at 0.9
            // while allowSceneActivation is false.
            pendingOperation.progress = 0.9f;
            pending = entry;
            return pendingOperation;
        }

        /// <summary>
        /// An unregistered name or index throws here, whereas Unity only logs an error for such a
        /// scene and LoadSceneAsync then returns null.
        /// </summary>
        static Entry Find(string name) => scenes.FirstOrDefault(s => s.name == name)
            ?? throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
        static Entry Find(int index) => scenes.FirstOrDefault(s => s.index == index)
            ?? throw new ArgumentException($"Scene with build index {index} couldn't be loaded because it has not been added to the build settings");

        internal static void ProcessPending()
        {
            if (pending == null) return;
            if (pendingOperation != null && !pendingOperation.allowSceneActivation) return;
            var entry = pending;
            var op = pendingOperation;
            pending = null;
            pendingOperation = null;
            Load(entry);
            if (op != null) { op.progress = 1f; op.isDone = true; }
        }

        static void Load(Entry entry)
        {
            var old = active;
            Engine.DestroySceneObjects();
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
            active = new Scene { name = entry.name, buildIndex = entry.index };
            Engine.deferAwake++;
            try { entry.build(); }
            finally { Engine.deferAwake--; }
            Engine.WakeAll();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Clear()
        {
            scenes.Clear();
            pending = null;
            pendingOperation = null;
            active = new Scene { buildIndex = -1 };
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}
