using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

// The engine's statics (objects, clock, PlayerPrefs) are one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The engine semantics the game's scripts rest on.
public class EngineTests
{
    static readonly List<string> calls = new List<string>();

    class Probe : MonoBehaviour
    {
        void Awake() => calls.Add(name + ".Awake");
        void OnEnable() => calls.Add(name + ".OnEnable");
        void Start() => calls.Add(name + ".Start");
        void Update() => calls.Add(name + ".Update");
        void OnDisable() => calls.Add(name + ".OnDisable");
        void OnDestroy() => calls.Add(name + ".OnDestroy");
    }

    class Holder : MonoBehaviour
    {
        public Transform inside;
        public GameObject outside;
        [SerializeField] Settings settings = new Settings();
        public List<int> counts = new List<int>();
        public int notSerializedCopy = 7;
        [System.NonSerialized] public int runtimeOnly = 5;
        public Settings Settings => settings;
    }

    [System.Serializable]
    class Settings
    {
        public float speed;
    }

    static void Scene(System.Action build)
    {
        calls.Clear();
        EngineLoop.Reset(Path.Combine(Path.GetTempPath(), "engine-tests"));
        EngineLoop.RegisterScene("Test", build);
        EngineLoop.LoadScene("Test");
    }

    static Probe AddProbe(string name) => new GameObject(name).AddComponent<Probe>();

    [Fact]
    public void SceneObjectsAwakeAtLoadStartBeforeFirstUpdateAndInactiveOnesWaitForActivation()
    {
        GameObject hidden = null;
        Scene(() =>
        {
            AddProbe("a");
            hidden = AddProbe("b").gameObject;
            hidden.SetActive(false);
        });
        Assert.Equal(new[] { "a.Awake", "a.OnEnable" }, calls);
        EngineLoop.RunFrame();
        Assert.Equal(new[] { "a.Awake", "a.OnEnable", "a.Start", "a.Update" }, calls);

        calls.Clear();
        hidden.SetActive(true);
        AddProbe("c");
        Assert.Equal(new[] { "b.Awake", "b.OnEnable", "c.Awake", "c.OnEnable" }, calls);
        EngineLoop.RunFrame();
        Assert.Contains("b.Start", calls);
        Assert.True(calls.IndexOf("c.Start") < calls.IndexOf("c.Update"));

        calls.Clear();
        hidden.SetActive(false);
        Assert.Equal(new[] { "b.OnDisable" }, calls);
    }

    class Runner : MonoBehaviour
    {
        public readonly List<string> log = new List<string>();

        public IEnumerator Outer()
        {
            log.Add("outer start");
            yield return StartCoroutine(Inner());
            log.Add("outer after inner at " + Time.time.ToString("F1"));
        }

        IEnumerator Inner()
        {
            log.Add("inner start");
            yield return new WaitForSeconds(1);
            log.Add("inner after wait");
        }

        public IEnumerator Forever()
        {
            while (true)
            {
                log.Add("tick");
                yield return null;
            }
        }
    }

    [Fact]
    public void CoroutinesRunToTheirFirstYieldAtOnceNestAndStop()
    {
        Runner r = null;
        Scene(() => r = new GameObject("r").AddComponent<Runner>());
        r.StartCoroutine(r.Outer());
        Assert.Equal(new[] { "outer start", "inner start" }, r.log);
        EngineLoop.RunFor(0.5f);
        Assert.Equal(2, r.log.Count);
        EngineLoop.RunFor(0.6f);
        Assert.Equal(new[] { "outer start", "inner start", "inner after wait", "outer after inner at 1.0" }, r.log);

        r.log.Clear();
        r.StartCoroutine("Forever");
        EngineLoop.RunFrame();
        r.StopCoroutine("Forever");
        EngineLoop.RunFor(0.2f);
        Assert.Equal(new[] { "tick", "tick" }, r.log);

        r.log.Clear();
        r.StartCoroutine(r.Forever());
        r.gameObject.SetActive(false);
        r.gameObject.SetActive(true);
        EngineLoop.RunFor(0.2f);
        Assert.Equal(new[] { "tick" }, r.log);
    }

    [Fact]
    public void DestroyTakesEffectAtTheEndOfTheFrameAndThenTheObjectEqualsNull()
    {
        Probe p = null;
        Scene(() => p = AddProbe("p"));
        GameObject go = p.gameObject;
        Object.Destroy(go);
        Assert.True(go != null);
        Assert.True((bool)p);
        EngineLoop.RunFrame();
        Assert.True(go == null);
        Assert.False((bool)p);
        Assert.Equal(new[] { "p.OnDisable", "p.OnDestroy" }, calls.GetRange(calls.Count - 2, 2));
        Assert.Null(GameObject.Find("p"));
    }

    [Fact]
    public void InstantiateClonesTheTreeAndRemapsReferencesInsideIt()
    {
        GameObject outside = null, prefab = null;
        Scene(() =>
        {
            outside = new GameObject("outside");
            prefab = EngineLoop.CreatePrefab("piece");
            var holder = prefab.AddComponent<Holder>();
            holder.inside = new GameObject("marker").transform;
            holder.inside.SetParent(prefab.transform);
            holder.outside = outside;
            holder.Settings.speed = 3;
            holder.counts.Add(4);
            holder.notSerializedCopy = 1;
            holder.runtimeOnly = 9;
        });
        Assert.Null(GameObject.Find("piece"));
        var original = prefab.GetComponent<Holder>();
        var copy = Object.Instantiate(original);

        Assert.Equal("piece(Clone)", copy.name);
        Assert.Same(copy.transform, copy.inside.parent);
        Assert.NotSame(original.inside, copy.inside);
        Assert.Same(outside, copy.outside);
        Assert.NotSame(original.Settings, copy.Settings);
        Assert.Equal(3, copy.Settings.speed);
        Assert.Equal(new[] { 4 }, copy.counts);
        Assert.Equal(1, copy.notSerializedCopy);
        Assert.Equal(5, copy.runtimeOnly);
        Assert.True(copy.gameObject.activeInHierarchy);
    }
}
