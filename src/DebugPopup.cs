using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Debug panel: the current action card and the cards left in the deck.
/// </summary>
public class DebugPopup : MonoBehaviour
{
    [SerializeField] private GameManager gameManager;
    [SerializeField] private Text infoText;

    public void Show()
    {
        gameObject.SetActive(true);
        infoText.text = gameManager.DebugGetCurrectCardString() + "\n" + gameManager.DebugGetDeck();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
