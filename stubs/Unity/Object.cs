// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, attributes): lifetime (deferred Destroy, "== null" for destroyed objects), activation with
// Awake/OnEnable/OnDisable/OnDestroy, component lookup, Instantiate that clones a whole tree, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Host;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId = 1;
        private readonly int instanceId = nextId++;
        internal bool destroyed;
        [NonSerialized] private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !IsNull(o);
        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        /// <summary>
        /// This stub prints the short type name, as "Player (GameObject)", where Unity prints the
        /// full name with its namespace, as "Player (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub marks the root of whatever object it is given, unlike Unity, which applies
            // DontDestroyOnLoad only to root objects and only logs a warning when given a child.
            if (go != null) go.transform.root.gameObject.sceneValue = EngineLoop.DontDestroyKey;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Cloner.Clone(original, parent, instantiateInWorldSpace);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        private static readonly Dictionary<Type, (int version, Object found)> lookups = new Dictionary<Type, (int, Object)>();

        /// FindObjectOfType for the engine's own singletons (main camera, event system), remembered until objects change.
        internal static T FindCached<T>(Func<T[], T> pick) where T : Object
        {
            if (lookups.TryGetValue(typeof(T), out var hit) && hit.version == EngineLoop.Version && hit.found) return (T)hit.found;
            T found = pick(FindObjectsOfType<T>());
            lookups[typeof(T)] = (EngineLoop.Version, found);
            return found;
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.LiveObjects().SelectMany(g => g.GetComponents<Component>()).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public enum Space { World, Self }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        // The scene that holds this object (the root's value counts); null for prefabs and DontDestroyOnLoad objects.
        internal object sceneValue;
        internal bool isPrefab;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = EngineLoop.CurrentSceneKey;
            isPrefab = EngineLoop.CreatingPrefab;
            this.components.Add(components.Any(t => typeof(RectTransform).IsAssignableFrom(t))
                ? new RectTransform() : new Transform());
            this.components[0].gameObject = this;
            EngineLoop.Register(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        internal object scene
        {
            get => transform.root.gameObject.sceneValue;
            set => sceneValue = value;
        }
        internal bool IsAsset => transform.root.gameObject.isPrefab;
        public bool activeInHierarchy =>
            activeSelfValue && (transform.parent == null ? !isPrefab : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool wasLive = activeInHierarchy;
            activeSelfValue = value;
            if (activeInHierarchy != wasLive) EngineLoop.OnLiveChanged(this, !wasLive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
                if (typeof(Component).IsAssignableFrom(r.m_Type0) && GetComponent(r.m_Type0) == null)
                    AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            EngineLoop.OnComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy && !go.IsAsset) return;
            if (!includeInactive && go.IsAsset && !go.activeSelf) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children.ToArray())
                Collect(child.gameObject, includeInactive, list);
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool found = false;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                found |= EngineLoop.CallMessage(mb, methodName, value);
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver on {name}");
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split('/');
                GameObject root = EngineLoop.LiveObjects().FirstOrDefault(g => g.transform.parent == null && g.name == parts[0]);
                Transform t = root?.transform;
                for (int i = 1; t != null && i < parts.Length; i++) t = t.Find(parts[i]);
                return t != null && t.gameObject.activeInHierarchy ? t.gameObject : null;
            }
            return EngineLoop.LiveObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject owner;

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string t) => gameObject.tag == t;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                EngineLoop.OnEnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, enabledCalled;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = EngineLoop.FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            Coroutine c = StartCoroutine(routine);
            if (c != null) c.methodName = methodName;
            return c;
        }
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, c => c.Root == routine);
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, c => c.methodName == methodName);
        public void StopAllCoroutines() => Coroutines.Stop(this, c => true);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : PropertyAttribute
    {
        /// <summary>
        /// The header text is dropped in this stub, unlike Unity, whose HeaderAttribute keeps it in
        /// its public header field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
