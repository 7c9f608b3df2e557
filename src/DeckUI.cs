using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The action-card deck beside the board with the number of cards still in it.
/// </summary>
public class DeckUI : MonoBehaviour
{
    [SerializeField] private Text cardsLeftText;

    public void Init()
    {
        cardsLeftText.text = string.Empty;
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The number changes once the drawn card has left the deck, after the turn banner.
    /// </summary>
    public IEnumerator SetNumbersWithDelay(int roundNr, int totalRounds, float delaySec)
    {
        yield return new WaitForSeconds(delaySec);
        cardsLeftText.text = (totalRounds - roundNr).ToString();
    }
}
