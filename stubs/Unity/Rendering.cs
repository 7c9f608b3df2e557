// Stand-in for the Unity engine's rendering, audio and animation components: they hold the state the game's
// scripts set (colours, UVs, clips, volumes) without drawing or playing sound. The Animator plays the states of
// its controller over simulated time and fires their animation events (a message to the object's scripts).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Host;

namespace UnityEngine
{
    internal interface ITicked
    {
        void Tick(float deltaTime);
    }

    public class Sprite : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string propertyName, Color value) => colors[propertyName] = value;
    }

    public class Renderer : Component
    {
        [SerializeField] private Material m_Material;

        /// <summary>
        /// Returns one shared Material, made empty if none is set, so colours set on it reach every
        /// renderer holding it, clones included; Unity's material gives each renderer its own copy.
        /// </summary>
        public Material material { get => m_Material ??= new Material(); set => m_Material = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object
    {
        /// <summary>
        /// The getter returns the stored array, so editing its elements edits the mesh; Unity's uv
        /// returns a copy that must be assigned back.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[4];
    }

    public class MeshFilter : Component
    {
        [NonSerialized] private Mesh m_Mesh;
        public Mesh mesh { get => m_Mesh ??= new Mesh(); set => m_Mesh = value; }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
    }

    public class AudioClip : Object
    {
        public float length { get; set; } = 1;
    }

    public class AudioSource : Behaviour, ITicked
    {
        [SerializeField] private AudioClip m_Clip;
        [NonSerialized] private float playedFor;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = m_Clip != null; playedFor = 0; }
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = m_Clip != null;
        /// <summary>
        /// Plays nothing and leaves isPlaying as it was, unlike Unity, which plays the clip.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { }

        void ITicked.Tick(float deltaTime)
        {
            if (!isPlaying) return;
            playedFor += deltaTime * Math.Abs(pitch);
            if (!loop && playedFor >= m_Clip.length) isPlaying = false;
        }
    }

    /// One animation state of a controller: entered by its trigger (or by Play with its name), lasting `length`
    /// seconds, firing its events (function name and argument) at their times, then going on to `next` if set.
    [Serializable]
    public class AnimationStateData
    {
        public string name;
        public string trigger;
        public float length = 1;
        public string next;
        public List<AnimationEvent> events = new List<AnimationEvent>();
    }

    [Serializable]
    public class AnimationEvent
    {
        public float time;
        public string functionName;
        public string stringParameter;
        public object objectParameter;
    }

    public class RuntimeAnimatorController : Object
    {
        public List<AnimationStateData> states = new List<AnimationStateData>();
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool IsName(string name) => stateName == name;
    }

    public class Animator : Behaviour, ITicked
    {
        [SerializeField] private RuntimeAnimatorController m_Controller;
        [NonSerialized] private AnimationStateData state;
        [NonSerialized] private float stateTime;
        [NonSerialized] private readonly HashSet<string> triggers = new HashSet<string>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public float speed { get; set; } = 1;

        public void SetTrigger(string name)
        {
            AnimationStateData s = m_Controller?.states.FirstOrDefault(x => x.trigger == name);
            // A trigger naming a state enters it at once from any state, whereas Unity uses a
            // trigger only for a transition out of the current state.
            if (s != null) Enter(s, 0);
            else triggers.Add(name);
        }
        public void ResetTrigger(string name) => triggers.Remove(name);
        public void Play(string stateName) => Play(stateName, -1, 0);
        public void Play(string stateName, int layer, float normalizedTime)
        {
            AnimationStateData s = m_Controller?.states.FirstOrDefault(x => x.name == stateName);
            if (s != null) Enter(s, normalizedTime * s.length);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo
        {
            stateName = state?.name,
            length = state?.length ?? 0,
            normalizedTime = state == null || state.length <= 0 ? 1 : stateTime / state.length,
        };

        private void Enter(AnimationStateData s, float time)
        {
            state = s;
            stateTime = time;
        }

        void ITicked.Tick(float deltaTime)
        {
            if (state == null) return;
            AnimationStateData s = state;
            float before = stateTime;
            stateTime += deltaTime * speed;
            foreach (AnimationEvent e in s.events.ToArray())
                if ((e.time > before || before == 0) && e.time <= stateTime && state == s && before <= s.length)
                    gameObject.SendMessage(e.functionName, e.objectParameter ?? e.stringParameter, SendMessageOptions.DontRequireReceiver);
            if (state == s && stateTime >= s.length && s.next != null) Play(s.next);
        }
    }

    public class Animation : Behaviour, ITicked
    {
        [SerializeField] private float m_Length = 1;
        [NonSerialized] private float playedFor = -1;

        public bool Play() { playedFor = 0; return true; }
        public void Stop() => playedFor = -1;

        void ITicked.Tick(float deltaTime)
        {
            if (playedFor < 0) return;
            playedFor += deltaTime;
            if (playedFor >= m_Length) playedFor = -1;
        }
    }
}
