using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Raises onTouchBegin when a finger or the mouse goes down on this UI object.
/// </summary>
public class CustomEventTrigger : MonoBehaviour, IPointerDownHandler
{
    public Action onTouchBegin;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (onTouchBegin != null)
        {
            onTouchBegin();
        }
    }
}
