// Stand-in for the Unity engine's player loop (host side, not Unity API): the object registry, the frame
// (Start, Update, coroutines, Invoke, LateUpdate, end of frame, deferred Destroy, scene loads) on a simulated
// clock, the scene registry that the host fills, and the profile folder (PlayerPrefs, logs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Host
{
    public static class EngineLoop
    {
        /// <summary>
        /// Each frame moves the clock by this fixed step of 30 frames a second, so Time follows
        /// simulated frames rather than the wall clock as in Unity.
        /// </summary>
        public const float FrameDelta = 1f / 30f;

        private static List<GameObject> objects = new List<GameObject>();
        private static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<Invocation> invokes = new List<Invocation>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static int loadDepth;
        private static readonly List<GameObject> awaitingLoad = new List<GameObject>();
        internal static readonly List<AsyncOperation> sceneLoads = new List<AsyncOperation>();

        public static string ProfileFolder { get; private set; } = Path.Combine(Path.GetTempPath(), "game-profile");
        public static string ActiveScene { get; private set; } = "";
        public static readonly List<string> Errors = new List<string>();
        public static bool QuitRequested { get; internal set; }
        /// Whether the device has a network (Application.internetReachability); the device turns it off and on.
        public static bool NetworkReachable { get; set; } = true;
        internal static object CurrentSceneKey = new object();
        internal static readonly object DontDestroyKey = new object();
        internal static bool CreatingPrefab;

        /// Clears every object, time, input and registered scene, and points the profile at a folder.
        public static void Reset(string profileFolder)
        {
            objects = new List<GameObject>();
            pendingDestroy.Clear();
            invokes.Clear();
            sceneLoads.Clear();
            awaitingLoad.Clear();
            loadDepth = 0;
            sceneBuilders.Clear();
            Coroutines.Clear();
            Errors.Clear();
            QuitRequested = false;
            NetworkReachable = true;
            ActiveScene = "";
            CurrentSceneKey = new object();
            Time.Reset();
            Input.Reset();
            Directory.CreateDirectory(profileFolder);
            ProfileFolder = profileFolder;
            PlayerPrefs.Load();
        }

        public static void RegisterScene(string name, Action builder) => sceneBuilders[name] = builder;
        public static bool HasScene(string name) => sceneBuilders.ContainsKey(name);

        /// Loads a registered scene at once, as the player does with the first scene of a build.
        public static void LoadScene(string name)
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && go.sceneValue == CurrentSceneKey) DestroyNow(go);
            CurrentSceneKey = new object();
            ActiveScene = name;
            BeginLoad();
            try { sceneBuilders[name](); }
            finally { EndLoad(); }
        }

        /// While loading, objects are created and wired without Awake; EndLoad awakes them in creation order.
        public static void BeginLoad() => loadDepth++;
        public static void EndLoad()
        {
            if (--loadDepth > 0) return;
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy) Awaken(go);
        }

        /// Creates a prefab: an object outside every scene that only Instantiate brings to life.
        public static GameObject CreatePrefab(string name)
        {
            CreatingPrefab = true;
            try { return new GameObject(name); }
            finally { CreatingPrefab = false; }
        }

        public static void RunFor(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameDelta));
            for (int i = 0; i < frames && !QuitRequested; i++) RunFrame();
        }

        public static void RunFrame()
        {
            // A frame here has no FixedUpdate, physics or rendering, unlike Unity's player loop.
            // Only the steps below run, in this order.
            Time.Advance(FrameDelta);
            Input.BeginFrame();
            foreach (MonoBehaviour mb in Behaviours())
                if (!mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                        if (c is ITicked ticked && c is Behaviour b && b.enabled && !c.destroyed) ticked.Tick(Time.deltaTime);
            Coroutines.Resume(false);
            RunInvokes();
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
            Coroutines.Resume(true);
            foreach (var d in pendingDestroy.ToArray())
                if (d.time <= Time.time)
                {
                    pendingDestroy.Remove(d);
                    DestroyNow(d.obj);
                }
            objects.RemoveAll(g => g.destroyed);
            // A scene load requested this frame finishes at the end of the same frame once
            // activation is allowed, while Unity loads asynchronous scenes over later frames.
            foreach (AsyncOperation op in sceneLoads.ToArray())
                if (op.allowSceneActivation)
                {
                    sceneLoads.Remove(op);
                    LoadScene(op.sceneName);
                    op.isDone = true;
                }
        }

        /// Sends a message such as OnApplicationFocus to every live behaviour.
        public static void Broadcast(string message, object arg)
        {
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.isActiveAndEnabled) CallMessage(mb, message, arg);
        }

        /// Every object not destroyed, prefabs included, in creation order.
        public static IEnumerable<GameObject> AllObjects() => objects.Where(g => !g.destroyed).ToArray();
        public static bool IsPrefab(GameObject go) => go.IsAsset;
        /// Whether Unity would serialize this field (and so a scene could set it).
        public static bool IsSerializedField(FieldInfo f) => Cloner.IsSerialized(f);

        public static IEnumerable<GameObject> LiveObjects() => objects.Where(g => !g.destroyed && !g.IsAsset).ToArray();

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            return list;
        }

        /// Changes whenever an object is created, destroyed, (de)activated or given a component: lookups cache on it.
        internal static int Version { get; private set; }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
            Version++;
        }

        internal static void OnComponentAdded(Component c)
        {
            Version++;
            if (c is MonoBehaviour mb && loadDepth == 0 && c.gameObject.activeInHierarchy) AwakenBehaviour(mb);
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.gameObject.activeInHierarchy || !mb.awoken) return;
            if (b.enabled && !mb.enabledCalled) { mb.enabledCalled = true; Call(mb, "OnEnable"); }
            else if (!b.enabled && mb.enabledCalled) { mb.enabledCalled = false; Call(mb, "OnDisable"); }
        }

        internal static void OnLiveChanged(GameObject go, bool live)
        {
            Version++;
            if (live)
            {
                if (loadDepth == 0) Awaken(go);
                return;
            }
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                foreach (MonoBehaviour mb in t.gameObject.GetComponents<MonoBehaviour>())
                {
                    if (mb.enabledCalled)
                    {
                        mb.enabledCalled = false;
                        Call(mb, "OnDisable");
                    }
                    Coroutines.Stop(mb, c => true);
                }
        }

        private static void Awaken(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) AwakenBehaviour(mb);
            foreach (Transform child in go.transform.children.ToArray())
                if (!child.gameObject.destroyed) Awaken(child.gameObject);
        }

        private static void AwakenBehaviour(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
            }
            if (mb.enabled && !mb.enabledCalled && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.enabledCalled = true;
                Call(mb, "OnEnable");
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            Version++;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parentValue?.children.Remove(go.transform);
                go.destroyed = true;
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.enabledCalled)
                {
                    mb.enabledCalled = false;
                    Call(mb, "OnDisable");
                }
                if (mb.awoken) Call(mb, "OnDestroy");
                Coroutines.Stop(mb, r => true);
                invokes.RemoveAll(i => i.target == (object)mb);
            }
            c.destroyed = true;
        }

        /// The method Unity would call for a message: the most derived declaration of that name.
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
                if (found != null) break;
            }
            return methods[(type, name)] = found;
        }

        private static void Call(MonoBehaviour mb, string name) => CallMessage(mb, name, null);

        internal static bool CallMessage(MonoBehaviour mb, string name, object arg)
        {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m == null) return false;
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        private class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float time;
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay) =>
            invokes.Add(new Invocation { target = mb, method = method, time = Time.time + delay });

        private static void RunInvokes()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.time > Time.time || !invokes.Contains(i)) continue;
                invokes.Remove(i);
                if (i.target && !CallMessage(i.target, i.method, null))
                    Debug.LogError($"Trying to Invoke method: {i.target.GetType().Name}.{i.method} couldn't be called.");
            }
        }

        internal static void WriteLog(string message, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                Errors.Add(message);
                Console.Error.WriteLine($"[{type}] {message}");
            }
            try { File.AppendAllText(Path.Combine(ProfileFolder, "log.txt"), $"{Time.time:F2} {type}: {message}\n"); }
            catch (IOException) { }
        }
    }
}
