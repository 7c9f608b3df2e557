/*
 * Popup for picking assassin tokens: it lights one toggle per chosen token and enables OK only
 * when the caller says the choice is complete, and Show resets it to zero tokens with OK disabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectAssassinsPopup : MonoBehaviour
{
    [SerializeField] private Toggle[] AssassinsTokens;
    [SerializeField] private PlayerClockUI playerClock;
    [SerializeField] private Button OKButton;

    public void Show(bool showPlayerClock)
    {
        gameObject.SetActive(true);

        playerClock.gameObject.SetActive(showPlayerClock);

        UpdateTokens(0, false);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void OnOK()
    {
        Hide();
    }

    public void SetPlayerClock(long playerClockValue)
    {
        playerClock.UpdateClockAndStart(playerClockValue);
    }

    public void UpdateTokens(int num, bool completed)
    {
        foreach (Toggle toggle in AssassinsTokens)
        {
            toggle.isOn = false;
        }

        // Lights the first num toggles, e.g. num 2 turns on tokens 0 and 1; num must not exceed
        // the number of toggles, or indexing throws.
        for (int i = 0; i < num; ++i)
        {
            AssassinsTokens[i].isOn = true;
        }

        OKButton.interactable = completed;
    }
}
