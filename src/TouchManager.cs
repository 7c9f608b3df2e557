using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/**
 * Simple wrapper around the Unity Touch API to provide a better API.
 */
public class TouchManager : MonoBehaviour, IEnumerable {

  // Singelton
  private static TouchManager instance;
  
  // Used by CustomTouch to determin its duration
  [SerializeField]
  protected float timeSinceLastTouch;
  
  /// <summary>
  /// Created on first access as a new GameObject when none has registered itself as the instance.
  /// </summary>
  public static TouchManager Instance {
    get {
      if (instance == null) {
        instance = new GameObject("TouchManager").AddComponent<TouchManager>();
      }
      return instance;
    }
  }
  
  private Dictionary<int, CustomTouch> touches = new Dictionary<int, CustomTouch>();
  
  public float TimeSinceLastTouch
  {
    get { return timeSinceLastTouch; }
  }
  
  public bool HasTouches{get{return touches.Count != 0;}}
  public int TouchCount{get{ return touches.Count;}}
  
  public IEnumerator Touches() {
    foreach (KeyValuePair<int, CustomTouch> touch in touches.OrderBy(kvp => kvp.Key)) {
      yield return touch.Value;
    }
  }
  
  public IEnumerator GetEnumerator() { return Touches(); }
  
  /// <summary>
  /// Index order is the fingerId sort order. An index past the end leaves Current on the last item,
  /// and an empty set of touches gives null.
  /// </summary>
  public CustomTouch TouchAt(int index) {
    var enumerator = GetEnumerator();
    enumerator.MoveNext(); // initial items
    
    // Advance to the requested item
    for (var i = 0; i < index; i++) {
      enumerator.MoveNext();
    }
    
    return enumerator.Current as CustomTouch;
  }

  /**
   * Raw touch data, filled from a device touch or the mouse.
   */
  public struct TouchInfo {
    public Vector2 position;
    public TouchPhase phase;
    public int fingerId;
  }
  
  /**
   * Any of the existing custom touches
   */
  public class CustomTouch {
    public enum ETouchState
    {
      None,
      Began,
      Moving,
      Ended
    }
    
    public ETouchState TouchState;
    public LinkedList<Vector2> PreviousPositions = new LinkedList<Vector2>();
    public Vector2 Position;
    
    // Number of frames this touch has not been updated (yet)
    private int framesSinceLastUpdate = 0;
    
    /// <summary>
    /// A touch's first update always becomes Began, whatever phase the device reports. After that
    /// only Stationary, Moved, Ended and Canceled change the state.
    /// </summary>
    public void Update(TouchInfo t) {
      if (TouchState == ETouchState.None) {
        TouchState = ETouchState.Began;
      } else {
        switch (t.phase) {
          case TouchPhase.Stationary:
          case TouchPhase.Moved:
            TouchState = ETouchState.Moving;
            break;
          case TouchPhase.Ended:
          case TouchPhase.Canceled:
            TouchState = ETouchState.Ended;
            break;
        }
      }
      
      // If this is the first time we receive a callback this frame
      // we overwrite the last position. This was added to improve mouse emulation
      // since Unity's mouse emulation calls the callback multiple times per frame.
      var previousPosition = PreviousPositions.Count == 0 ? t.position : Position; 
      Position = t.position;
      // History is kept newest first, so First is the latest previous position and Last is the
      // earliest one.
      PreviousPositions.AddFirst(previousPosition);
      framesSinceLastUpdate = 0;
    }
    
    // Returns the average direction for this touch after it has happened.
    // If the touch is still active you should use the mouse position instead.
    public Vector2 MeanDirection(int historySize = 10) {
      // Walks up to historySize+1 stored positions back from the newest and returns the
      // displacement from there to the current position. This is a difference, not an average.
      Vector2 fromPosition = Position;
      int itemCount = 0;
      foreach (var position in PreviousPositions) {
        fromPosition = position;
        itemCount++;
        if (itemCount > historySize) break;
      }
      return Position - fromPosition;
    }
    
    public Vector2 MeanDirectionFromBeginning() { return MeanDirection(PreviousPositions.Count); }
    
    public void Update() {
      // In case the touch has been around for more than three frames and we have not received 
      // an update the touch has ended. This could happen if it is ended when the game is in 
      // the background.
      if (framesSinceLastUpdate > 3) {
        framesSinceLastUpdate = 0;
        TouchState = ETouchState.Ended;
      }
      
      // Ensure that this touch is by-default ongoing.
      // In case the creation of the touch has occurred in the same frame
      // as we are updating it, we need to ensure that we don't overwrite its state. 
      if (framesSinceLastUpdate > 0 && TouchState == ETouchState.Began) TouchState = ETouchState.Moving;
      
      framesSinceLastUpdate++;
    }

    // Return true if the touch can savely be removed/cleaned up.
    public bool IsReadyForCleanup() { return TouchState == ETouchState.Ended && framesSinceLastUpdate > 0; }

    public Vector2 FirstPosition {
      get { return PreviousPositions.Last.Value; }
    }

    public Vector2 LastPosition {
      get { return PreviousPositions.First.Value; }
    }
    
    public Vector2 DeltaPosition {
      get { return Position - PreviousPositions.First.Value; }
    }
  }

  #region Unity Interface
  void Update() {
    if (Input.touchCount > 0) {
      foreach (Touch touch in Input.touches) {
        HandleTouch(new TouchInfo{ phase = touch.phase, fingerId = touch.fingerId, position = touch.position });
      }
    } else if (Input.GetMouseButtonDown(0) || Input.GetMouseButton(0) || Input.GetMouseButtonUp(0)) {
      var touch = new TouchInfo{position = Input.mousePosition};
      if (Input.GetMouseButtonDown(0)) {
        touch.phase = TouchPhase.Began;
      } else if (Input.GetMouseButton(0)) {
        touch.phase = TouchPhase.Moved;
      } else if (Input.GetMouseButtonUp(0)) {
        touch.phase = TouchPhase.Ended;
      }
      touch.fingerId = 0;
      HandleTouch(touch);
    } else if (Input.GetMouseButtonDown(2) || Input.GetMouseButton(2) || Input.GetMouseButtonUp(2)) {
      // Middle button simulates a two-finger gesture: finger 1 is the cursor mirrored across the
      // screen width, which allows pinch testing with a mouse.
      var mousePosition = Input.mousePosition;
      var mirroredPosition = new Vector3(Screen.width - mousePosition.x, mousePosition.y, mousePosition.z);
      
      var touchPhase = TouchPhase.Began;
      if (Input.GetMouseButtonDown(2)) {
        touchPhase = TouchPhase.Began;
      } else if (Input.GetMouseButton(2)) {
        touchPhase = TouchPhase.Moved;
      } else if (Input.GetMouseButtonUp(2)) {
        touchPhase = TouchPhase.Ended;
      }
      
      HandleTouch(new TouchInfo {position = mousePosition, phase = touchPhase, fingerId = 0 });
      HandleTouch(new TouchInfo {position = mirroredPosition, phase = touchPhase, fingerId = 1 });
    }
    
    // Schedule all touches without updates for removal
    var touchesForCleanup = new LinkedList<int>();
    
    // Touches are collected first and removed after the loop, because removing from a Dictionary
    // while iterating it throws.
    foreach (var touch in touches) {
      if (touch.Value.IsReadyForCleanup()) {
        touchesForCleanup.AddLast(touch.Key);
      } else {
        touch.Value.Update();
      }
    }
    
    // Clean up unused touches
    foreach (var fingerId in touchesForCleanup) {
      touches.Remove(fingerId);
    }
    
    // Update time since touch
    if (touches.Count > 0) {
      // This counts idle time and is reset to zero every frame while any touch is tracked.
      timeSinceLastTouch = 0;
    } else {
      timeSinceLastTouch += Time.deltaTime;
    }
  }
  #endregion
  
  #region Touch Handling
  private void HandleTouch(TouchInfo touch) {
    var isNew = !touches.ContainsKey(touch.fingerId);
    var saved = isNew ? new CustomTouch() : touches[touch.fingerId];
    saved.Update(touch);
    if (isNew) touches.Add(touch.fingerId, saved);
  }
  #endregion
}
