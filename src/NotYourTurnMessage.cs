/*
 * Shows a "not your turn" message when the player taps the game board while it is the other
 * player's turn. Each frame it tracks the mouse position, which also follows the first touch, from
 * press to release. A release counts only if the press did not start over UI, the pointer moved no
 * more than the drag threshold on either axis, and a ray from the release point hits the board
 * layer. Show restarts the message animation, and Hide stops it and makes the message transparent.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class NotYourTurnMessage : MonoBehaviour
{
    [SerializeField] Animation myAnimation;
    [SerializeField] RectTransform myRect;
    [SerializeField] LayerMask boardLayer;
    [SerializeField] HUD hud;
    [SerializeField] CanvasGroup canvasGroup; 

    private const float transitionSpeed = 0.02f;
    private bool messageDisplayed;

    private Vector2 startInputPos;
    private Vector2 currentTouchPos;
    /// <summary>
    /// Measured in screen pixels, separately on each axis.
    /// </summary>
    private float dragTreshold = 24;

    // Update is called once per frame
    void Update()
    {
        // The mouse position follows the first touch too, so mouse and touch input both work.
        if (Input.GetMouseButton(0))
        {
            currentTouchPos = Input.mousePosition;
        }

        if (Input.GetMouseButtonDown(0))
        {
            startInputPos = Input.mousePosition;
        }

        // The UI test uses the press position, so a press that begins on UI is ignored even when
        // released over the board.
        if (!messageDisplayed && Input.GetMouseButtonUp(0) && !IsPointerOverUIObject(startInputPos))
        {
            // Only in active play or end-turn confirmation; other HUD states leave board taps alone.
            if (!hud.IsCurrentPlayersTurn && (hud.State == HUD.EHudState.Active ||hud.State == HUD.EHudState.EndTurnConfirmation))
            {
                // currentTouchPos holds the last position while the button was held. A press at
                // (100,100) ending at (130,105) moves 30 on x, more than 24, so it counts as a
                // drag and shows nothing.
                bool cannotBeUsed = Mathf.Abs(currentTouchPos.x - startInputPos.x) > dragTreshold ||
                                    Mathf.Abs(currentTouchPos.y - startInputPos.y) > dragTreshold;
                if (cannotBeUsed)
                {
                    return;
                }

                // The ray starts from the release position.
                var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                RaycastHit hit;
                if (Physics.Raycast(ray, out hit, Mathf.Infinity, boardLayer.value))
                {
                    messageDisplayed = true;
                    Show();
                }
            }
        }

        if (Input.GetMouseButtonUp(0))
        {
            messageDisplayed = false;
        }
    }

    /// <summary>
    /// Counts any UI raycast hit from the current EventSystem, not only interactive controls.
    /// </summary>
    private bool IsPointerOverUIObject(Vector2 position)
    {
        PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current) { position = position };
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
        return results.Count > 0;
    }
        
    public void Show()
    {
        this.gameObject.SetActive(true);

        // Stopping before playing makes a repeated tap restart the animation from its beginning.
        StopAllCoroutines();

        myAnimation.Stop();
        myAnimation.Play();
    }

    public void Hide()
    {
        myAnimation.Stop();
        this.canvasGroup.alpha = 0;
    }      

    /// <summary>
    /// t grows by a fixed 0.02 per frame, not per second. Alpha holds at 0.85 for about 15 frames
    /// and then falls over about 50 more, so the duration depends on frame rate.
    /// </summary>
    IEnumerator ShowMessage()
    {
        this.canvasGroup.alpha = 0.85f;

        float t = 0f;

        while (t <= 0.3f)
        {
            t += transitionSpeed;
            yield return null;
        }

        t = 0;
        while (t <= 1)
        {
            t += transitionSpeed;
            yield return null;
            this.canvasGroup.alpha = 0.85f - t;
        }
    }
}
