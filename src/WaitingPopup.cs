/*
 * Popup shown while waiting for the other side. One flag picks the king or assassins message key
 * and shows the matching icon while hiding the other, and SetPlayerClock restarts the clock
 * display from the given value.
 */
using UnityEngine;

public class WaitingPopup : MonoBehaviour
{
    [SerializeField] private Localize messageLabel;
    [SerializeField] private PlayerClockUI playerClock;
    [SerializeField] private GameObject kingIcon;
    [SerializeField] private GameObject assassinIcon;

    public void Show(bool waitingForKing)
    {
        gameObject.SetActive(true);

        messageLabel.UpdateWithNewKey(waitingForKing ? "WAITING_FOR_KING_MESSAGE" : "WAITING_FOR_ASSASSINS_MESSAGE");

        kingIcon.SetActive(waitingForKing);
        assassinIcon.SetActive(!waitingForKing);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void SetPlayerClock(long playerClockValue)
    {
        playerClock.UpdateClockAndStart(playerClockValue);
    }
}
