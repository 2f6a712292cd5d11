// Stand-in for UnityEngine.SceneManagement and AsyncOperation. Not Unity: a scene is a builder that the
// host registers by name; loading destroys every root object not kept by DontDestroyOnLoad and runs it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> loading = new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The host's side: the builder that makes a scene's objects.</summary>
        public static void AddScene(string name, Action build) => scenes[name] = build;

        /// <summary>Loads at once; the host loads its first scene so (sceneLoaded comes after Awake, before Start).</summary>
        public static void LoadScene(string sceneName) => Activate(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!scenes.ContainsKey(sceneName)) throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded");
            var op = new AsyncOperation();
            loading.Add((sceneName, mode, op));
            return op;
        }

        // Each frame: progress climbs to 0.9 and waits there until activation is allowed.
        internal static void Progress()
        {
            foreach (var (name, mode, op) in loading.ToArray())
            {
                if (op.progress < 0.9f) op.progress = Math.Min(0.9f, op.progress + 0.3f);
                else if (op.allowSceneActivation)
                {
                    loading.RemoveAll(l => l.op == op);
                    op.progress = 1;
                    Activate(name, mode, op);
                }
            }
        }

        static void Activate(string name, LoadSceneMode mode, AsyncOperation op = null)
        {
            if (mode == LoadSceneMode.Single)
                foreach (GameObject root in Engine.roots.ToArray())
                    if (!root.keptOnLoad) Engine.DestroyNow(root);
            Engine.BuildScene(scenes[name]);
            if (op != null) op.isDone = true;
            var handlers = sceneLoaded;
            if (handlers != null)
                foreach (Action<Scene, LoadSceneMode> h in handlers.GetInvocationList().Cast<Action<Scene, LoadSceneMode>>())
                    Engine.Safely(() => h(new Scene { name = name }, mode));
        }

        internal static void Reset()
        {
            loading.Clear();
            sceneLoaded = null;
        }
    }
}
