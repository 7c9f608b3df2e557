using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Raises its event when its object is hidden, so the scene can wire what follows a screen's closing however the
/// screen closes.
/// </summary>
public class HiddenEvent : MonoBehaviour
{
    public UnityEvent onHidden = new UnityEvent();

    void OnDisable() => onHidden.Invoke();
}
