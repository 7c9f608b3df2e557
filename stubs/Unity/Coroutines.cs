// Stand-in for the Unity engine's coroutine scheduler and yield instructions (Coroutine, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, CustomYieldInstruction): a routine runs to its first yield at once,
// then resumes on the frame loop; yielding a Coroutine or an IEnumerator nests.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator Root;
        internal string methodName;
        internal bool done;
        internal Func<bool> waitingWhile;
        internal float resumeAt = -1;
        internal bool realtime, endOfFrame;
        internal int yieldedFrame;
        internal Coroutine child;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Clear() => running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, Root = routine };
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (Coroutine c in running.ToArray())
                if (c.owner == (object)owner && which(c))
                {
                    c.done = true;
                    running.Remove(c);
                }
        }

        /// Resumes the routines whose wait is over: those of this frame's update phase, or those waiting for its end.
        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done || c.child != null) continue;
                if (c.endOfFrame != endOfFrame) continue;
                bool ready = c.endOfFrame || (c.waitingWhile != null ? !c.waitingWhile()
                    : c.resumeAt >= 0 ? (c.realtime ? Time.unscaledTime : Time.time) >= c.resumeAt
                    : c.yieldedFrame < Time.frameCount);
                if (ready) Step(c);
            }
        }

        private static void Step(Coroutine c)
        {
            if (c.done) return;
            c.waitingWhile = null;
            c.resumeAt = -1;
            c.endOfFrame = false;
            c.child = null;
            bool more;
            try { more = c.Root.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more || c.done)
            {
                Finish(c);
                return;
            }
            c.yieldedFrame = Time.frameCount;
            switch (c.Root.Current)
            {
                case WaitForSeconds w:
                    c.resumeAt = Time.time + w.seconds;
                    break;
                case WaitForEndOfFrame _:
                    // End-of-frame routines resume in the loop right after LateUpdate, because
                    // nothing is rendered here. Unity resumes them after the frame has been
                    // rendered.
                    c.endOfFrame = true;
                    break;
                case Coroutine nested when !nested.done:
                    c.child = nested;
                    nested.waiters.Add(c);
                    break;
                case CustomYieldInstruction custom:
                    c.waitingWhile = () => custom.keepWaiting;
                    break;
                case AsyncOperation op:
                    c.waitingWhile = () => !op.isDone;
                    break;
                case IEnumerator inner:
                    Coroutine sub = Start(c.owner, inner);
                    if (sub != null && !sub.done)
                    {
                        c.child = sub;
                        sub.waiters.Add(c);
                    }
                    break;
            }
        }

        private static void Finish(Coroutine c)
        {
            c.done = true;
            running.Remove(c);
            foreach (Coroutine w in c.waiters.ToArray())
                if (w.child == c && running.Contains(w)) Step(w);
            c.waiters.Clear();
        }
    }
}
