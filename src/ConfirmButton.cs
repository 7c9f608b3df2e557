using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// End-turn button. A first press asks for confirmation (HUD.OnEndTurn), a press while asking ends
/// the turn (HUD.EndTurn). The HUD also opens the confirmation itself when no action is left; the
/// tutorial then names the button in the confirmation text.
/// </summary>
public class ConfirmButton : MonoBehaviour
{
    private const string CONFIRM_KEY = "END_TURN_CONFIRM";
    private const string TUTORIAL_CONFIRM_KEY = "TUTORIAL_END_TURN";
    private const string TUTORIAL_FIRST_CONFIRM_KEY = "TUTORIAL_END_TURN_FIRST";

    [SerializeField] private HUD hud;
    [SerializeField] private Button button;
    [SerializeField] private GameObject confirmation;
    [SerializeField] private Localize confirmationText;

    public void Show()
    {
        gameObject.SetActive(true);
        button.interactable = true;
    }

    public void Hide()
    {
        confirmation.SetActive(false);
        gameObject.SetActive(false);
    }

    public void SetDisabled()
    {
        gameObject.SetActive(true);
        confirmation.SetActive(false);
        button.interactable = false;
    }

    public void ShowConfirmation(bool isTutorial, bool isTutorialVeryFirstStep)
    {
        confirmation.SetActive(true);
        confirmationText.UpdateWithNewKey(isTutorialVeryFirstStep ? TUTORIAL_FIRST_CONFIRM_KEY : isTutorial ? TUTORIAL_CONFIRM_KEY : CONFIRM_KEY);
    }

    /// <summary>
    /// Leaves the confirmation (back key) and gives the turn back to the player.
    /// </summary>
    public void Toggle()
    {
        confirmation.SetActive(false);
        hud.UnPause();
    }

    public void OnClick()
    {
        if (confirmation.activeSelf)
        {
            hud.EndTurn();
        }
        else
        {
            hud.OnEndTurn();
            ShowConfirmation(false, false);
        }
    }
}
