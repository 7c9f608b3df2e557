// Stand-in for the DOTween plug-in (DG.Tweening): transform moves and rotations over the engine's
// simulated (scaled) time, with easing, OnComplete and WaitForCompletion. Each tween is played by a
// hidden component on the tweened object, so it stops with that object as DOTween's safe mode does.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad }

    public abstract class Tween
    {
        internal float duration, elapsed;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal TweenRunner runner;
        internal bool completed;

        internal abstract void Apply(float t);

        /// Advances the tween; true once it has ended (and called its OnComplete).
        internal bool Step(float deltaTime)
        {
            elapsed += deltaTime;
            float k = duration <= 0 ? 1 : Mathf.Clamp01(elapsed / duration);
            Apply(Evaluate(ease, k));
            if (k < 1) return false;
            completed = true;
            onComplete?.Invoke();
            return true;
        }

        private static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1 - (float)Math.Cos(t * Math.PI / 2);
                case Ease.OutSine: return (float)Math.Sin(t * Math.PI / 2);
                case Ease.InOutSine: return -((float)Math.Cos(Math.PI * t) - 1) / 2;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - (-2 * t + 2) * (-2 * t + 2) / 2;
                default: return 1 - (1 - t) * (1 - t);
            }
        }
    }

    public class Tweener : Tween
    {
        private readonly Action<float> apply;

        internal Tweener(Action<float> apply, float duration)
        {
            this.apply = apply;
            this.duration = duration;
        }

        internal override void Apply(float t) => apply(t);
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }

    public static class TweenExtensions
    {
        /// A coroutine of the tween's runner that ends with the tween.
        public static YieldInstruction WaitForCompletion(this Tween t) => t.runner.StartCoroutine(WaitRoutine(t));

        private static System.Collections.IEnumerator WaitRoutine(Tween t)
        {
            while (!t.completed && t.runner) yield return null;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = target.position;
            return TweenRunner.Add(target, new Tweener(k => target.position = Vector3.LerpUnclamped(start, endValue, k), duration));
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
        {
            Quaternion start = target.rotation, end = Quaternion.Euler(endValue);
            return TweenRunner.Add(target, new Tweener(k => target.rotation = Quaternion.Slerp(start, end, k), duration));
        }
    }

    /// The hidden component that plays the tweens of its object, one frame step at a time.
    internal sealed class TweenRunner : MonoBehaviour, ITicked
    {
        private readonly List<Tween> tweens = new List<Tween>();

        internal static Tweener Add(Transform target, Tweener tween)
        {
            TweenRunner runner = target.GetComponent<TweenRunner>() ?? target.gameObject.AddComponent<TweenRunner>();
            runner.tweens.Add(tween);
            tween.runner = runner;
            return tween;
        }

        void ITicked.Tick(float deltaTime)
        {
            foreach (Tween t in tweens.ToArray())
                if (t.Step(deltaTime)) tweens.Remove(t);
        }
    }
}
