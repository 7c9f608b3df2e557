using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Raises its event on the frame after its screen is hidden while this object stays shown, so the scene can wire
/// what follows a screen's closing however the screen closes; a screen hidden together with this object (the menu
/// hidden to start a match) does not count.
/// </summary>
public class HiddenEvent : MonoBehaviour
{
    public GameObject screen;
    public UnityEvent onHidden = new UnityEvent();
    bool shown;

    void Update()
    {
        if (shown && !screen.activeSelf) onHidden.Invoke();
        shown = screen.activeSelf;
    }

    void OnDisable() => shown = false;
}
