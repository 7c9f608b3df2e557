/*
 * Popup for confirming a start position, with an optional player clock. SetButtonEnabled drives
 * the confirm button and the king marker from one flag, so the marker appears checked exactly when
 * confirming is allowed.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectStartPosPopup : MonoBehaviour
{
    [SerializeField] private Button confirmButton;
    [SerializeField] private PlayerClockUI playerClock;
    [SerializeField] private Toggle kingMarker;

    public void Show(bool showPlayerClock)
    {
        gameObject.SetActive(true);

        playerClock.gameObject.SetActive(showPlayerClock);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void SetButtonEnabled(bool val)
    {
        confirmButton.interactable = val;
        kingMarker.isOn = val;
    }

    public void SetPlayerClock(long playerClockValue)
    {
        playerClock.UpdateClockAndStart(playerClockValue);
    }
}
