// Stand-in for the Unity player loop: frames, messages (Awake, Start, Update, OnDestroy, OnMouseEnter,
// OnMouseExit), coroutines, Invoke, Time, Debug and Application. Not Unity: a plain single-threaded loop
// that a host program drives one frame at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<MonoBehaviour> awakeQueue = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int awakeSuspended;
        static GameObject hovered;

        /// <summary>Raised once a frame after the Updates and coroutines (DOTween advances here).</summary>
        internal static event Action Updated;
        /// <summary>Raised by Reset, so that each stand-in clears its static state.</summary>
        internal static event Action Resetting;

        static Engine()
        {
            // Socket callbacks run on pool threads: log their exceptions, as Unity does, instead of ending the process.
            System.Runtime.ExceptionServices.ExceptionHandling.SetUnhandledExceptionHandler(e =>
            {
                Debug.LogException(e);
                return true;
            });
        }

        /// <summary>A fresh engine: every object is destroyed (OnDestroy runs), time and input start again.</summary>
        public static void Reset()
        {
            foreach (GameObject root in roots.ToArray()) DestroyNow(root);
            roots.Clear();
            behaviours.Clear();
            colliders.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            awakeQueue.Clear();
            hovered = null;
            Time.Reset();
            Input.Reset();
            SceneManager.Reset();
            Resetting?.Invoke();
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            // Step never sends FixedUpdate, LateUpdate, OnEnable or OnDisable, which Unity does
            // send. Each frame also moves time forward by a fixed step.
            Time.Advance();
            MouseMessages();
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && b.awoken && Runs(b))
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && Runs(b)) Send(b, "Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && !co.atEndOfFrame && co.frame < Time.frameCount && Time.time >= co.resumeAt && Runs(co.owner)) co.Resume();
            RunInvokes();
            Safely(Updated);
            SceneManager.Progress();
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.atEndOfFrame && Runs(co.owner)) co.Resume();
            coroutines.RemoveAll(c => c.done || c.owner == null);
            foreach (Object o in destroyQueue.ToArray())
            {
                destroyQueue.Remove(o);
                DestroyNow(o);
            }
            Input.EndFrame();
        }

        static bool Runs(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Safely(Action action)
        {
            if (action == null) return;
            foreach (Action a in action.GetInvocationList())
            {
                try { a(); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunInvokes()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!Runs(b)) continue;
                MonoBehaviour.Invoke[] due;
                lock (b.invokes) due = b.invokes.Where(i => Time.time >= i.next).ToArray();
                foreach (MonoBehaviour.Invoke i in due)
                {
                    i.next += i.rate;
                    Send(b, i.method);
                }
            }
        }

        /// <summary>
        /// Only OnMouseEnter and OnMouseExit come from here. Unlike Unity, this stub never sends
        /// OnMouseOver, OnMouseDown, OnMouseUp or OnMouseDrag.
        /// </summary>
        static void MouseMessages()
        {
            Camera cam = Camera.main;
            GameObject now = null;
            if (cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
                now = hit.collider.gameObject;
            if (now == hovered) return;
            GameObject before = hovered;
            hovered = now;
            if (before != null) SendAll(before, "OnMouseExit");
            if (now != null) SendAll(now, "OnMouseEnter");
        }

        static void SendAll(GameObject go, string message)
        {
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                if (b.enabled) Send(b, message);
        }

        /// <summary>Calls a message by name on the most derived type that declares it, private or public.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            // A message method that returns IEnumerator, such as a coroutine Start, only has its
            // iterator created and dropped, so its body never runs. Unity would start it as a
            // coroutine.
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Register(Component c)
        {
            if (c is Collider col) colliders.Add(col);
            if (!(c is MonoBehaviour b)) return;
            behaviours.Add(b);
            if (awakeSuspended > 0) awakeQueue.Add(b);
            else if (b.gameObject.activeInHierarchy) Awake(b);
        }

        static void Awake(MonoBehaviour b)
        {
            if (b.awoken || b == null) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        /// <summary>Holds Awake back while a prefab or scene is put together; it runs when the last hold ends.</summary>
        internal static void SuspendAwake() => awakeSuspended++;
        internal static void ResumeAwake()
        {
            if (--awakeSuspended > 0) return;
            MonoBehaviour[] queued = awakeQueue.ToArray();
            awakeQueue.Clear();
            foreach (MonoBehaviour b in queued)
                if (b != null && b.gameObject.activeInHierarchy) Awake(b);
        }

        /// <summary>Builds objects as a scene would: every Awake runs after all of them exist.</summary>
        public static void BuildScene(Action build)
        {
            SuspendAwake();
            try { build(); }
            finally { ResumeAwake(); }
        }

        internal static void AwakeTree(GameObject go)
        {
            if (awakeSuspended > 0) return;
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>()) Awake(b);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) AwakeTree(child.gameObject);
        }

        // Deactivating an object stops the coroutines of everything under it.
        internal static void OnDeactivated(GameObject go)
        {
            var stopped = new HashSet<GameObject>(Subtree(go));
            foreach (Coroutine co in coroutines)
                if (co.owner != null && stopped.Contains(co.owner.gameObject)) co.done = true;
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform.children.ToArray())
                foreach (GameObject g in Subtree(child.gameObject)) yield return g;
        }

        internal static IEnumerable<GameObject> AllObjects() => roots.ToArray().SelectMany(Subtree);

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                Forget(c);
                c.gameObject.components.Remove(c);
                return;
            }
            var go = (GameObject)o;
            List<GameObject> all = Subtree(go).ToList();
            foreach (GameObject g in all)
                foreach (MonoBehaviour b in g.GetComponents<MonoBehaviour>())
                    if (b.awoken) Send(b, "OnDestroy");
            go.transform.Detach();
            foreach (GameObject g in all)
            {
                foreach (Component comp in g.components) Forget(comp);
                g.destroyed = true;
            }
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour b)
            {
                behaviours.Remove(b);
                coroutines.RemoveAll(co => co.owner == b);
            }
            if (c is Collider col) colliders.Remove(col);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            // deltaTime is always a sixtieth of a second times timeScale, unlike Unity, which
            // measures the real time between frames. At timeScale 0.5, each frame adds about
            // 0.0083 to time.
            deltaTime = timeScale / 60f;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = deltaTime = 0;
            timeScale = 1;
            frameCount = 0;
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        static void Write(string prefix, object message)
        {
            string text = prefix + (message == null ? "Null" : message.ToString());
            lock (gate) Console.Out.WriteLine(text.Replace("\r", "").Replace('\n', ' '));
        }
    }

    public enum RuntimePlatform { OSXEditor, WindowsEditor, LinuxPlayer }

    public static class Application
    {
        /// <summary>
        /// This stub always reports a Linux player outside the editor, unlike Unity, which reports
        /// the platform it actually runs on.
        /// </summary>
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static string persistentDataPath
        {
            get
            {
                // The folder here is fixed, under the user's application data, and is created on
                // each read. Unity's path is built from the company and product names.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Game");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    /// <summary>Kept in persistentDataPath/PlayerPrefs.json, read at first use, written by Save.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(FilePath)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                return values;
            }
        }

        public static void SetString(string key, string value) { lock (typeof(PlayerPrefs)) Values[key] = value; }
        public static string GetString(string key, string defaultValue = "")
        {
            lock (typeof(PlayerPrefs)) return Values.TryGetValue(key, out string v) ? v : defaultValue;
        }
        public static void Save()
        {
            // The file is written only when Save is called, whereas Unity also saves PlayerPrefs
            // when the application quits.
            lock (typeof(PlayerPrefs)) File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(Values, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
