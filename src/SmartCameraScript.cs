/*
 * Drives a board-game camera that orbits, pans and zooms around a look-at point from TouchKit
 * gestures, and eases between a list of preset views. Awake sizes the view for the screen aspect
 * and registers the pan, pinch and two-finger rotate recognizers. Their handlers move the camera
 * and lookAtObject together and clamp yaw to the configured range; when a rotate gesture ends, a
 * coroutine turns the camera back inside that range. SetCameraToPredefinedPositionCoroutine steps
 * through predefinedCameraData and treats the last entry as a tactical view, which blocks panning,
 * zooming and rotating. The tacticalView and visionInTransition flags are the state these paths
 * share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TouchScript.Gestures;
using UnityEngine;
public class SmartCameraScript : MonoBehaviour {
    private const float FirstViewFov916 = 28;
    private const float FirstViewFov43 = 32;
    /// <summary>
    /// One preset view: the transform supplies the target height and pitch, fieldOfView the target
    /// field of view, and fogData the fog range stored once the move ends.
    /// </summary>
    [Serializable]
    private struct PredefinedPositions {
        public Transform transform;
        public float fieldOfView;
        public FogData fogData;
        public PredefinedPositions(Transform trans, float _fieldOfView, float _fogStart, float _fogEnds) {
            transform = trans;
            fieldOfView = _fieldOfView;
            fogData = new FogData(_fogStart, _fogEnds);
        }
    }
    private int currentCameraSetup;
    private bool tacticalView;
    /// <summary>
    /// False while the tactical view is active or a preset transition is running.
    /// </summary>
    public bool Rotateable {
        get {
            return !tacticalView && !visionInTransition;
        }
    }
    private bool visionInTransition;
    private bool firstZoom;
    [SerializeField]
    private float cameraSize16_9;
    [SerializeField]
    private float cameraSize15_9;
    [SerializeField]
    private float cameraSize16_10;
    [SerializeField]
    private float cameraSize3_2; 
    [SerializeField]
    private float cameraSize4_3;
    [SerializeField]
    private BoardController board;
    [SerializeField]
    private Transform lookAtObject;
    /// <summary>
    /// Bounds for the look-at point: x and y are the lower limits for world x and z, and width and
    /// height are used directly as the upper limits, not as sizes.
    /// </summary>
    [SerializeField]
    private Rect cameraMoveRect;
    private Transform lookAtObjTactical;
    [SerializeField]
    private float MIN_CAMERA_ANGLE = 5;
    [SerializeField]
    private float MAX_CAMERA_ANGLE = 20;
    [SerializeField]
    private float MIN_CAMERA_SIZE = 0.87f;
    [SerializeField]
    private float MAX_CAMERA_SIZE = 1.75f;
    [SerializeField]
    private float BASE_MOVEMENT_VALUE = 0.0025f;
    [SerializeField]
    private float MOVEMENT_ZOOM_FACTOR = 0.005f;
    private float zoomStep = 10f;
    private Quaternion originalRotation;
    private Vector3 originalPosition;
    [SerializeField]
    private float minAngle = 90f;
    [SerializeField]
    private float maxAngle = 180f;
    /// <summary>
    /// During a gesture, yaw may pass minAngle or maxAngle by this many degrees before it is
    /// clamped.
    /// </summary>
    private float CAMERA_ROTATE_ALLOWED_MARGIN = 10;
    /// <summary>
    /// Margin inside the limits within which a finished rotate gesture still starts the turn-back
    /// coroutine.
    /// </summary>
    private float onTouchDifferInAngles = 2;
    private bool startRotate;
    private Vector2 lastTouchPosition;
    private float cameraAngle;
    private float cameraSize;
    private float zoomFactor;
    private float angleFactor;
    /// <summary>
    /// Zoom position in 0..1, passed to ZoomWithScrollbar; 1 gives the highest and widest view.
    /// </summary>
    private float currentZoomLevel;
    private Coroutine rotationCoroutine;
    [SerializeField]
    private float speedOfAutorotatingBack = 0.01f;
    private float tacticalViewAngle;
    private float nonTacticalAngle;
    [SerializeField]
    private Transform tutorial1StartTransform;
    [SerializeField]
    private Transform tutorial2StartTransform;
    private readonly float aspect16_9 = 16f / 9f;
    private readonly float aspect15_9 = 5f / 3f;
    private readonly float aspect16_10 = 1.6f;
    private readonly float aspect3_2 = 3f / 2f;
    private readonly float aspect4_3 = 4f / 3f;
    [SerializeField]
    private Renderer fogRenderer;
    [SerializeField]
    private List<PredefinedPositions> predefinedCameraData;
    [SerializeField]
    private FogController fogController;
    private FogData currentFogData;
    private TKRotationRecognizer recognizerRotate;
    private TKOneFingerRotationRecognizer recognizerRotateOneFinger;
    private TKPinchRecognizer recognizerPinch;
    private TKPanRecognizer recognizerPan;
    private Vector3 mouseStartRotetePos;
    private float lastRotation;
    void Awake() {
        // SetupCameraSize runs first and captures originalRotation, which Init later restores.
        SetupCameraSize();
        SetupRotateGestureRecognizer();
        Setup1FingerRotationGesture();
        SetupPinchRecognizer();
        SetupPanGesture();
    }
    private void SetupPanGesture() {
        recognizerPan = new TKPanRecognizer(0.5f) {
            maximumNumberOfTouches = 1,
            minimumNumberOfTouches = 1,
        };
        recognizerPan.gestureRecognizedEvent += r => {
            OnCameraMove(r.deltaTranslation);
        };
        TouchKit.addGestureRecognizer(recognizerPan);
    }
    private void OnCameraMove(Vector2 deltaTranslation) {
        if (tacticalView) {
            return;
        }
        // The screen delta is scaled by BASE_MOVEMENT_VALUE plus MOVEMENT_ZOOM_FACTOR times the
        // zoom level, so a zoomed-out view pans faster; with the default values at zoom 1, a
        // 100-pixel drag becomes 100 × 0.0075 = 0.75 world units.
        deltaTranslation = deltaTranslation * (BASE_MOVEMENT_VALUE + MOVEMENT_ZOOM_FACTOR * currentZoomLevel);
        // A vertical drag moves along the camera's forward direction flattened onto the ground
        // plane, and a horizontal drag along its right vector, both negated; y is zeroed so the
        // height is kept.
        Vector3 forward1 = Vector3.Cross(transform.right, Vector3.up) * -deltaTranslation.y;
        forward1 = forward1 + transform.right * -deltaTranslation.x;
        forward1.y = 0;
        Vector3 pos = lookAtObject.position + forward1;
        pos.x = Mathf.Clamp(pos.x, cameraMoveRect.x, cameraMoveRect.width);
        pos.z = Mathf.Clamp(pos.z, cameraMoveRect.y, cameraMoveRect.height);
        // Only the part of the move that survives clamping is applied to the camera, so the camera
        // and the look-at point keep the same offset and stop together at the rect edge.
        Vector3 currentDelta = pos - lookAtObject.position;
        transform.position += currentDelta;
        lookAtObject.transform.position = pos;
    }
    private void SetupPinchRecognizer() {
        recognizerPinch = new TKPinchRecognizer();
        recognizerPinch.gestureRecognizedEvent += r => {
            OnZoom(r.deltaScale);
        };
        TouchKit.addGestureRecognizer(recognizerPinch);
    }
    private void OnZoom(float deltaScale) {
        if (tacticalView) {
            return;
        }
        // A positive deltaScale lowers the zoom level, and the clamp keeps it in 0..1 before the
        // height and field of view are recomputed.
        currentZoomLevel -= deltaScale;
        currentZoomLevel = Mathf.Clamp01(currentZoomLevel);
        ZoomWithScrollbar(currentZoomLevel);
    }
    private void SetupRotateGestureRecognizer() {
        recognizerRotate = new TKRotationRecognizer();
        recognizerRotate.gestureRecognizedEvent += r => {
            // Two-finger rotation is applied only while the board reports CanRotate, and the delta
            // is negated before use.
            if (board.CanRotate) {
                OnRotate(-recognizerRotate.deltaRotation);
            }
        };
        // When the gesture ends, the camera is checked for a yaw near or past a limit and turned
        // back if needed.
        recognizerRotate.gestureCompleteEvent += r => {
            TurnCameraBackToLimits();
        };
        TouchKit.addGestureRecognizer(recognizerRotate);
    }
    private void Setup1FingerRotationGesture() {
        recognizerRotateOneFinger = new TKOneFingerRotationRecognizer {
            targetPosition = ((Vector2)Camera.main.WorldToScreenPoint(Vector3.zero))
        };
        recognizerRotateOneFinger.gestureCompleteEvent += r => {
            TurnCameraBackToLimits();
        };
        recognizerRotateOneFinger.gestureRecognizedEvent += r => {
            OnRotate(-recognizerRotateOneFinger.deltaRotation);
        };
    }
    private void OnRotate(float deltaAngle) {
        if (tacticalView) {
            return;
        }
        // Stopping the turn-back first keeps it from fighting the finger, and also clears its
        // handle so a later gesture end can start a new one.
        StopRotationCoroutine();
        float currentAngle = transform.eulerAngles.y;
        // The target yaw is clamped to the limits widened by CAMERA_ROTATE_ALLOWED_MARGIN; with
        // the defaults 90 and 180 the range is 80..190, so at yaw 185 a delta of +10 is cut to +5.
        // The board is notified after each rotation.
        float targetAngle = Mathf.Clamp(currentAngle + deltaAngle, minAngle - CAMERA_ROTATE_ALLOWED_MARGIN, this.maxAngle + CAMERA_ROTATE_ALLOWED_MARGIN);
        deltaAngle = targetAngle - currentAngle;
        Camera.main.transform.RotateAround(lookAtObject.position, Vector3.up, deltaAngle);
        board.OnBoardRotate();
    }
    /// <summary>
    /// Picks the configured size for the widest aspect band the screen reaches, checking from
    /// widest down: an aspect of 1.7 is below 16/9 but at least 5/3, so cameraSize15_9 is used. Any
    /// aspect narrower than 4/3 also gets cameraSize4_3.
    /// </summary>
    private float GetProperCameraSize(float cameraAspect) {
        float tempSize;
        if (cameraAspect >= aspect16_9) {
            tempSize = cameraSize16_9;
        } else if (cameraAspect >= aspect15_9) {
            tempSize = cameraSize15_9;
        } else if (cameraAspect >= aspect16_10) {
            tempSize = cameraSize16_10;
        } else if (cameraAspect >= aspect3_2) {
            tempSize = cameraSize3_2;
        } else if (cameraAspect >= aspect4_3) {
            tempSize = cameraSize4_3;
        } else {
            tempSize = cameraSize4_3;
        }
        return tempSize;
    }
    private float GetMaxCameraSize() {
        Camera cam = Camera.main;
        return GetProperCameraSize(cam.aspect) * 1.75f;
    }
    private void SetupCameraSize() {
        Camera cam = Camera.main;
        float tempSize = GetProperCameraSize(cam.aspect);
        // The first preset's field of view is chosen from this size before the camera itself is
        // changed.
        SetFieldsOfView(tempSize);
        if (cam.orthographic) {
            cam.orthographicSize = tempSize;
        }
        cameraAngle = transform.position.y;
        tempSize = 1;
        if (cam.orthographic) {
            zoomFactor = cam.orthographicSize / tempSize;
        } else {
            zoomFactor = cam.fieldOfView / tempSize;
        }
        angleFactor = transform.position.y / cameraAngle;
        // The rotation stored here is what Init restores; it is captured before LookAt turns the
        // camera toward lookAtObject.
        originalRotation = Camera.main.transform.rotation;
        originalPosition = Camera.main.transform.position;
        transform.LookAt(lookAtObject);
    }
    private void SetFieldsOfView(float cameraSize) {
        // A size below 3.6 gives the first preset a field of view of 28, otherwise 32, both with
        // fog from 18 to 23. The whole element is replaced because the list holds structs, and its
        // indexer returns a copy that cannot be changed in place.
        if (cameraSize < 3.6) {
            predefinedCameraData[0] = new PredefinedPositions(predefinedCameraData[0].transform, FirstViewFov916, 18f, 23f);
        } else {
            predefinedCameraData[0] = new PredefinedPositions(predefinedCameraData[0].transform, FirstViewFov43, 18f, 23f);
        }
    }
    public void Init(Vector3 startPosition, float _minAngle, float _maxAngle, float _tacticalAngle) {
        originalPosition = startPosition;
        // Restores the stored rotation, moves the camera to startPosition, and resets the zoom to
        // 1 and the yaw limits.
        Camera.main.transform.rotation = originalRotation;
        Camera.main.transform.position = startPosition;
        SetupCameraSize();
        currentZoomLevel = 1;
        minAngle = _minAngle;
        maxAngle = _maxAngle;
        tacticalViewAngle = _tacticalAngle;
        // lookAtObject is centred at the origin in x and z. A fresh copy, offset 0.5 back in z,
        // replaces the previous tactical look-at object, which is destroyed so that copies do not
        // pile up.
        lookAtObject.position = new Vector3(0, lookAtObject.position.y, 0);
        if (lookAtObjTactical != null) {
            Destroy(lookAtObjTactical.gameObject);
        }
        lookAtObjTactical = Instantiate(lookAtObject);
        Vector3 posi = lookAtObjTactical.position;
        posi.z -= 0.5f;
        lookAtObjTactical.position = posi;
    }
    public void ZoomWithScrollbar(float v) {
        // v in 0..1 sets the camera height between MIN_CAMERA_ANGLE and MAX_CAMERA_ANGLE and
        // scales the aspect-based size by a factor between MIN_CAMERA_SIZE and MAX_CAMERA_SIZE.
        // With the defaults, v = 0.5 gives a height of 12.5 and a factor of 1.31, applied to the
        // orthographic size or the field of view depending on the camera.
        float angle = Mathf.Lerp(MIN_CAMERA_ANGLE, MAX_CAMERA_ANGLE, v);
        Vector3 tempPos = transform.position;
        tempPos.y = angle;
        transform.position = tempPos;
        float size = Mathf.Lerp(MIN_CAMERA_SIZE, MAX_CAMERA_SIZE, v);
        if (Camera.main.orthographic) {
            Camera.main.orthographicSize = GetProperCameraSize(Camera.main.aspect) * size;
        } else {
            Camera.main.fieldOfView = GetProperCameraSize(Camera.main.aspect) * size;
        }
        transform.LookAt(lookAtObject);
    }
    public void SetCameraToPredefinedPosition(bool start, Action endCallback, bool _firstZoom) {
        // Zoom is reset to 1 before the coroutine starts; a true _firstZoom stops the first preset
        // from turning the camera back to the saved yaw.
        firstZoom = _firstZoom;
        currentZoomLevel = 1;
        StartCoroutine(SetCameraToPredefinedPositionCoroutine(start, endCallback));
    }
    private void MoveToStartPos() {
        // Sends the look-at point to the world origin, clamped into cameraMoveRect in x and z, and
        // shifts the camera by the same offset so its angle to the target is unchanged.
        Vector3 forward1 = Vector3.zero - lookAtObject.position;
        Vector3 pos = lookAtObject.position + forward1;
        pos.x = Mathf.Clamp(pos.x, cameraMoveRect.x, cameraMoveRect.width);
        pos.z = Mathf.Clamp(pos.z, cameraMoveRect.y, cameraMoveRect.height);
        Vector3 currentDelta = pos - lookAtObject.position;
        transform.position += currentDelta;
        lookAtObject.transform.position = pos;
    }
    public void ForceCameraToPredefinedTutorialPosition(bool tutorial1) {
        // Jumps straight to the second-to-last preset with no transition, taking position and
        // rotation from one of the two tutorial transforms and the field of view from that preset.
        currentCameraSetup = predefinedCameraData.Count - 2;
        tacticalView = false;
        firstZoom = false;
        visionInTransition = false;
        if (tutorial1) {
            transform.position = tutorial1StartTransform.position;
            transform.eulerAngles = tutorial1StartTransform.eulerAngles;
        } else {
            transform.position = tutorial2StartTransform.position;
            transform.eulerAngles = tutorial2StartTransform.eulerAngles;
        }
        Camera.main.fieldOfView = predefinedCameraData[currentCameraSetup].fieldOfView;
    }
    public IEnumerator SetCameraToPredefinedPositionCoroutine(bool start, Action endCallback) {
        // Advances to the next preset and wraps with the modulo; start instead selects the
        // second-to-last preset and centres lookAtObject. With four presets, start selects 2, the
        // next call selects the tactical view 3, and the call after that wraps to 0.
        currentCameraSetup++;
        if (start) {
            currentCameraSetup = predefinedCameraData.Count - 2;
            currentFogData = predefinedCameraData[currentCameraSetup].fogData;
            Vector3 tempVec3 = lookAtObject.position;
            tempVec3.x = 0;
            tempVec3.z = 0;
            lookAtObject.position = tempVec3;
        }
        float t = 0;
        float startTime = Time.time;
        float duration = 1.5f;
        currentCameraSetup = currentCameraSetup % (predefinedCameraData.Count);
        if (currentCameraSetup == predefinedCameraData.Count - 1) {
            tacticalView = true;
            // Entering the tactical view stores the current yaw, pulled 1 degree inside the
            // limits, so that a later return to preset 0 can turn back to it.
            nonTacticalAngle = transform.eulerAngles.y;
            if (nonTacticalAngle > maxAngle) {
                nonTacticalAngle = maxAngle - 1;
            } else if (nonTacticalAngle < minAngle) {
                nonTacticalAngle = minAngle + 1;
            }
        } else {
            MoveToStartPos(); 
        }
        Vector3 startPos = transform.position;
        Vector3 startAngle = transform.eulerAngles;
        float startField = Camera.main.fieldOfView; 
        visionInTransition = true;
        // Height, pitch and field of view ease over 1.5 seconds with SmoothStep, which clamps t,
        // so the frame on which t passes 1 lands exactly on the preset values. In the tactical
        // view, yaw is held at 180 while the camera looks at lookAtObjTactical.
        while (t <= 1) {
            t = (Time.time - startTime) / duration;
            if (currentCameraSetup == predefinedCameraData.Count - 1) {
                transform.position = new Vector3(transform.position.x, Mathf.SmoothStep(startPos.y, predefinedCameraData[currentCameraSetup].transform.position.y, t), transform.position.z);
                transform.eulerAngles = new Vector3(Mathf.SmoothStep(startAngle.x, predefinedCameraData[currentCameraSetup].transform.eulerAngles.x, t), 180, transform.eulerAngles.z);
                transform.LookAt(lookAtObjTactical);
            } else {
                transform.position = new Vector3(transform.position.x, Mathf.SmoothStep(startPos.y, predefinedCameraData[currentCameraSetup].transform.position.y, t), transform.position.z);
                transform.eulerAngles = new Vector3(Mathf.SmoothStep(startAngle.x, predefinedCameraData[currentCameraSetup].transform.eulerAngles.x, t), transform.eulerAngles.y, transform.eulerAngles.z);
                transform.LookAt(lookAtObject);
            }
            if (currentCameraSetup == predefinedCameraData.Count - 1) {
                // Each frame turns by a fifteenth of the remaining yaw gap, so the turn slows as
                // it closes: a 30-degree gap gives 2 degrees on the first frame.
                float difference0 = tacticalViewAngle - transform.eulerAngles.y;
                float speed0 = 0;
                speed0 = difference0 / (15);
                SetCameraToAngle(tacticalViewAngle, speed0);
            } else if (currentCameraSetup == 0 && !firstZoom) {
                // On a return to the first preset, the camera turns toward the saved yaw by a
                // thirtieth of the gap per frame, unless firstZoom is set.
                float difference0 = nonTacticalAngle - transform.eulerAngles.y;
                float speed0 = 0;
                speed0 = difference0 / (30);
                if (nonTacticalAngle > maxAngle) {
                    nonTacticalAngle = maxAngle;
                    speed0 = -speed0;
                } else if (nonTacticalAngle < minAngle) {
                    nonTacticalAngle = minAngle;
                }
                SetCameraToAngle(nonTacticalAngle, speed0);
            }
            Camera.main.fieldOfView = Mathf.SmoothStep(startField, predefinedCameraData[currentCameraSetup].fieldOfView, t);
            yield return null;
        }
        if (currentCameraSetup == predefinedCameraData.Count - 1) {
            // After the easing, the tactical view keeps turning by a fixed step, one fifth of the
            // gap left at that moment, until yaw reaches tacticalViewAngle.
            float difference = tacticalViewAngle - transform.eulerAngles.y;
            float speed = 0;
            speed = difference / (5);
            while (transform.eulerAngles.y < tacticalViewAngle) {
                SetCameraToAngle(tacticalViewAngle, speed);
                yield return null;
            }
        }
        // Only here are the transition flag cleared and the fog data stored; tacticalView stays
        // true if the tactical preset was reached, and endCallback runs last.
        visionInTransition = false;
        currentFogData = predefinedCameraData[currentCameraSetup].fogData;
        if (currentCameraSetup != predefinedCameraData.Count - 1) {
            tacticalView = false;
        }
        if (endCallback != null) {
            endCallback();
        }
    }
    public void TurnCameraBackToLimits() {
        // Starts the turn-back when yaw is within onTouchDifferInAngles of a limit or beyond it,
        // which with the defaults means above 178 or below 92. No second coroutine starts while
        // the handle is set, and only StopRotationCoroutine clears that handle.
        if (transform.eulerAngles.y > maxAngle - onTouchDifferInAngles || transform.eulerAngles.y < minAngle + onTouchDifferInAngles) {
            if (rotationCoroutine == null) {
                rotationCoroutine = StartCoroutine(GetCameraBackToLimits());
            }
        }
    }
    public void StopRotationCoroutine() {
        if (rotationCoroutine != null) {
            StopCoroutine(rotationCoroutine);
            rotationCoroutine = null;
        }
    }
    private void SetCameraToAngle(float angle, float speed) {
        // Turns the camera about the vertical axis through lookAtObject by speed degrees on each
        // call.
        transform.RotateAround(lookAtObject.position, Vector3.up, speed);
    }
    /// <summary>
    /// Rotates by speedOfAutorotatingBack degrees per frame toward the range until yaw lies
    /// strictly between minAngle and maxAngle; a yaw already inside, such as 179 with the defaults,
    /// ends after one frame.
    /// </summary>
    private IEnumerator GetCameraBackToLimits() {
        bool backInLimits = false;
        while (!backInLimits) {
            if (transform.eulerAngles.y > maxAngle) {
                transform.RotateAround(lookAtObject.position, Vector3.up, -speedOfAutorotatingBack);
            } else if (transform.eulerAngles.y < minAngle) {
                transform.RotateAround(lookAtObject.position, Vector3.up, speedOfAutorotatingBack);
            }
            if (transform.eulerAngles.y < maxAngle) {
                if (transform.eulerAngles.y > minAngle) {
                    backInLimits = true;
                }
            }
            yield return null;
        }
    }
}
