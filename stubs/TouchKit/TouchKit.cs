// Stand-in for the TouchKit plug-in: gesture recognizers (tap, pan, pinch, rotation, one-finger
// rotation) fed each frame with the engine's Input touches by a hidden TouchKit object, as the
// plug-in's own singleton does.
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public enum TKGestureRecognizerState { Possible, Began, RecognizedAndStillRecognizing, FailedOrEnded }

public class TouchKit : MonoBehaviour
{
    private readonly List<TKAbstractGestureRecognizer> recognizers = new List<TKAbstractGestureRecognizer>();

    private static TouchKit Instance
    {
        get
        {
            TouchKit kit = FindObjectOfType<TouchKit>();
            if (kit == null)
            {
                var go = new GameObject("TouchKit");
                DontDestroyOnLoad(go);
                kit = go.AddComponent<TouchKit>();
            }
            return kit;
        }
    }

    public static void addGestureRecognizer(TKAbstractGestureRecognizer recognizer) => Instance.recognizers.Add(recognizer);


    /// <summary>
    /// Reads only Input.touches each frame. The TouchKit plug-in can also simulate touches from the
    /// mouse in the editor, which this stub never does.
    /// </summary>
    private void Update()
    {
        Touch[] touches = Input.touches;
        foreach (TKAbstractGestureRecognizer r in recognizers.ToArray())
            if (r.enabled) r.Process(touches);
    }
}

public abstract class TKAbstractGestureRecognizer
{
    public bool enabled = true;
    public TKGestureRecognizerState state = TKGestureRecognizerState.Possible;
    protected Vector2 location;

    public Vector2 touchLocation() => location;

    internal abstract void Process(Touch[] touches);

    protected static bool Ended(Touch t) => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled;
}

public abstract class TKGestureRecognizer<T> : TKAbstractGestureRecognizer where T : TKGestureRecognizer<T>
{
    public event Action<T> gestureRecognizedEvent;
    public event Action<T> gestureCompleteEvent;

    protected void Recognized() => gestureRecognizedEvent?.Invoke((T)this);
    protected void Completed() => gestureCompleteEvent?.Invoke((T)this);
}

/// A finger down and up again, quickly and without moving far.
public class TKTapRecognizer : TKGestureRecognizer<TKTapRecognizer>
{
    public float maxDurationForTapConsideration = 0.5f;
    public float maxDeltaMovementForTapConsideration = 20f;
    private float startTime;
    private Vector2 startPosition;

    internal override void Process(Touch[] touches)
    {
        if (touches.Length != 1)
        {
            state = TKGestureRecognizerState.FailedOrEnded;
            return;
        }
        Touch t = touches[0];
        if (t.phase == TouchPhase.Began)
        {
            state = TKGestureRecognizerState.Began;
            startTime = Time.unscaledTime;
            startPosition = t.position;
        }
        else if (state == TKGestureRecognizerState.Began && Ended(t))
        {
            state = TKGestureRecognizerState.FailedOrEnded;
            if (Time.unscaledTime - startTime <= maxDurationForTapConsideration &&
                Vector2.Distance(startPosition, t.position) <= maxDeltaMovementForTapConsideration)
            {
                location = t.position;
                Recognized();
            }
        }
    }
}

/// Fingers dragged across the screen; reports the movement of their centre each frame.
public class TKPanRecognizer : TKGestureRecognizer<TKPanRecognizer>
{
    public int minimumNumberOfTouches = 1;
    public int maximumNumberOfTouches = 2;
    public Vector2 deltaTranslation;
    private readonly float minPanDistance;
    private Vector2 startCentre, previousCentre;

    public TKPanRecognizer(float minPanDistance = 0.5f)
    {
        this.minPanDistance = minPanDistance;
    }

    internal override void Process(Touch[] touches)
    {
        bool fits = touches.Length >= minimumNumberOfTouches && touches.Length <= maximumNumberOfTouches;
        if (!fits || touches.All(Ended))
        {
            if (state == TKGestureRecognizerState.RecognizedAndStillRecognizing) Completed();
            state = TKGestureRecognizerState.Possible;
            return;
        }
        Vector2 centre = touches.Aggregate(Vector2.zero, (s, t) => s + t.position) / touches.Length;
        if (touches.Any(t => t.phase == TouchPhase.Began) || state == TKGestureRecognizerState.Possible)
        {
            state = TKGestureRecognizerState.Began;
            startCentre = previousCentre = centre;
            return;
        }
        if (state == TKGestureRecognizerState.Began && Vector2.Distance(startCentre, centre) < minPanDistance) return;
        state = TKGestureRecognizerState.RecognizedAndStillRecognizing;
        deltaTranslation = centre - previousCentre;
        previousCentre = location = centre;
        Recognized();
    }
}

/// Two fingers moving apart or together; deltaScale is the change of their distance this frame
/// relative to the distance they started at.
public class TKPinchRecognizer : TKGestureRecognizer<TKPinchRecognizer>
{
    public float deltaScale;
    private float startDistance, previousDistance;

    internal override void Process(Touch[] touches)
    {
        if (touches.Length != 2 || touches.All(Ended))
        {
            if (state == TKGestureRecognizerState.RecognizedAndStillRecognizing) Completed();
            state = TKGestureRecognizerState.Possible;
            return;
        }
        float distance = Vector2.Distance(touches[0].position, touches[1].position);
        if (state == TKGestureRecognizerState.Possible)
        {
            state = TKGestureRecognizerState.Began;
            startDistance = previousDistance = Math.Max(distance, 1);
            return;
        }
        deltaScale = (distance - previousDistance) / startDistance;
        previousDistance = distance;
        if (deltaScale == 0) return;
        state = TKGestureRecognizerState.RecognizedAndStillRecognizing;
        location = (touches[0].position + touches[1].position) / 2;
        Recognized();
    }
}

/// Two fingers turning around each other; deltaRotation is this frame's turn in degrees.
public class TKRotationRecognizer : TKGestureRecognizer<TKRotationRecognizer>
{
    public float deltaRotation;
    private float previousAngle;

    protected virtual bool Fits(Touch[] touches) => touches.Length == 2;

    protected virtual float AngleOf(Touch[] touches) =>
        Mathf.Atan2(touches[1].position.y - touches[0].position.y, touches[1].position.x - touches[0].position.x) * Mathf.Rad2Deg;

    internal override void Process(Touch[] touches)
    {
        if (!Fits(touches) || touches.All(Ended))
        {
            if (state == TKGestureRecognizerState.RecognizedAndStillRecognizing) Completed();
            state = TKGestureRecognizerState.Possible;
            return;
        }
        float angle = AngleOf(touches);
        if (state == TKGestureRecognizerState.Possible)
        {
            state = TKGestureRecognizerState.Began;
            previousAngle = angle;
            return;
        }
        deltaRotation = (angle - previousAngle + 540) % 360 - 180;
        previousAngle = angle;
        if (deltaRotation == 0) return;
        state = TKGestureRecognizerState.RecognizedAndStillRecognizing;
        location = touches[0].position;
        Recognized();
    }
}

/// One finger turning around a point of the screen.
public class TKOneFingerRotationRecognizer : TKRotationRecognizer
{
    public Vector2 targetPosition;

    protected override bool Fits(Touch[] touches) => touches.Length == 1;

    protected override float AngleOf(Touch[] touches) =>
        Mathf.Atan2(touches[0].position.y - targetPosition.y, touches[0].position.x - targetPosition.x) * Mathf.Rad2Deg;
}
