// Stand-in for the Unity engine's Input on a touch device: the host queues finger frames and key presses
// (UnityEngine.Host.DeviceInput); touch 0 is also reported as mouse button 0, as on a phone.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum KeyCode { None = 0, Escape = 27 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
        public float deltaTime { get; set; }
    }

    public static class Input
    {
        private static readonly Queue<(Touch[] touches, GameObject control)> frames = new Queue<(Touch[], GameObject)>();
        private static readonly Queue<KeyCode> keys = new Queue<KeyCode>();
        private static Touch[] current = new Touch[0];
        private static KeyCode keyDown;
        private static Vector3 lastMouse;

        internal static void Reset()
        {
            frames.Clear();
            keys.Clear();
            current = new Touch[0];
            TouchedControl = null;
            keyDown = KeyCode.None;
        }

        /// The control under the finger of this frame's touch, when the device pressed one.
        internal static GameObject TouchedControl { get; private set; }

        internal static void Enqueue(IEnumerable<Touch[]> touchFrames, GameObject control = null)
        {
            foreach (Touch[] f in touchFrames) frames.Enqueue((f, control));
        }

        internal static void EnqueueKey(KeyCode key) => keys.Enqueue(key);
        internal static bool Idle => frames.Count == 0 && keys.Count == 0 && current.Length == 0 && keyDown == KeyCode.None;

        internal static void BeginFrame()
        {
            (current, TouchedControl) = frames.Count > 0 ? frames.Dequeue() : (new Touch[0], null);
            keyDown = keys.Count > 0 ? keys.Dequeue() : KeyCode.None;
            Touch? t0 = Primary;
            if (t0.HasValue) lastMouse = t0.Value.position;
        }

        private static Touch? Primary => current.Where(t => t.fingerId == 0).Cast<Touch?>().FirstOrDefault();

        public static int touchCount => current.Length;
        public static Touch[] touches => current.ToArray();
        public static Touch GetTouch(int index) => current[index];
        public static Vector3 mousePosition => lastMouse;

        public static bool GetMouseButtonDown(int button) => button == 0 && Primary?.phase == TouchPhase.Began;
        public static bool GetMouseButtonUp(int button) => button == 0 && Primary?.phase is TouchPhase.Ended or TouchPhase.Canceled;
        public static bool GetMouseButton(int button) => button == 0 && Primary.HasValue;

        public static bool GetKeyDown(KeyCode key) => keyDown == key;
    }
}

namespace UnityEngine.Host
{
    /// What the host's device does to the engine's Input: fingers on the screen and the hardware keys.
    public static class DeviceInput
    {
        /// A tap: the finger goes down on one frame and up on the next; on a UI control, when one is given
        /// (the event system then finds that control under the finger).
        public static void Tap(Vector2 screenPoint, GameObject control = null) => Input.Enqueue(new[]
        {
            new[] { new Touch { fingerId = 0, position = screenPoint, phase = TouchPhase.Began, tapCount = 1 } },
            new[] { new Touch { fingerId = 0, position = screenPoint, phase = TouchPhase.Ended, tapCount = 1 } },
        }, control);

        /// Fingers moving from their start points to their end points over a number of frames.
        public static void Gesture(Vector2[] from, Vector2[] to, int steps = 10)
        {
            var list = new List<Touch[]>();
            for (int s = 0; s <= steps + 1; s++)
            {
                var frame = new Touch[from.Length];
                for (int f = 0; f < from.Length; f++)
                {
                    float k = Mathf.Clamp01((float)s / steps), kPrev = Mathf.Clamp01((float)(s - 1) / steps);
                    Vector2 p = from[f] + (to[f] - from[f]) * k;
                    frame[f] = new Touch
                    {
                        fingerId = f,
                        position = p,
                        deltaPosition = s == 0 ? Vector2.zero : (to[f] - from[f]) * (k - kPrev),
                        phase = s == 0 ? TouchPhase.Began : s > steps ? TouchPhase.Ended : TouchPhase.Moved,
                        deltaTime = EngineLoop.FrameDelta,
                    };
                }
                list.Add(frame);
            }
            Input.Enqueue(list);
        }

        public static void PressKey(KeyCode key) => Input.EnqueueKey(key);

        /// True once every queued finger frame and key press has been played.
        public static bool Idle => Input.Idle;
    }
}
