using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Opens and closes the popups of a match over a blocker that pauses the board: the tutorial popup,
/// settings with the capitulation confirmation, and the opponent's profile. Closing the tutorial
/// popup calls its onClose with the state to go on with and the objects it highlighted; the
/// tutorial only goes on through that call.
/// </summary>
public class IngamePopupsController : MonoBehaviour
{
    [SerializeField] private HUD hud;
    [SerializeField] private TutorialPopup tutorialPopup;
    [SerializeField] private SettingsPanel settingsPanel;
    [SerializeField] private OpponentsDataPanel opponentsPanel;
    [SerializeField] private GameObject blocker;

    private Action onBlockerTap;
    private GameRules.EGameState stateAfterTutorialPopup;
    private Action<GameRules.EGameState, List<TutorialHighlight>> onTutorialPopupClose;
    private List<TutorialHighlight> tutorialPopupHighlights;

    public GameObject OpenTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> onClose, string topTextKey, string middleTextKey, List<TutorialHighlight> objectsToHighlight, bool doNotShowAgain)
    {
        stateAfterTutorialPopup = nextGameState;
        onTutorialPopupClose = onClose;
        tutorialPopupHighlights = objectsToHighlight;
        hud.OnIngamePopupOpen(CloseTutorialPopup);
        tutorialPopup.gameObject.SetActive(true);
        StartCoroutine(tutorialPopup.SetContent(topTextKey, middleTextKey, doNotShowAgain));
        return tutorialPopup.gameObject;
    }

    /// <summary>
    /// The tutorial goes on a frame later, once the HUD has finished closing this popup, so the
    /// next popup it may open is not closed with this one.
    /// </summary>
    public void CloseTutorialPopup(bool val)
    {
        if (!tutorialPopup.gameObject.activeSelf)
        {
            return;
        }
        tutorialPopup.gameObject.SetActive(false);
        hud.OnIngamePopupClosed();
        StartCoroutine(ContinueAfterTutorialPopup(onTutorialPopupClose, stateAfterTutorialPopup, tutorialPopupHighlights));
        onTutorialPopupClose = null;
    }

    private IEnumerator ContinueAfterTutorialPopup(Action<GameRules.EGameState, List<TutorialHighlight>> onClose, GameRules.EGameState nextGameState, List<TutorialHighlight> highlights)
    {
        yield return null;
        if (onClose != null)
        {
            onClose(nextGameState, highlights);
        }
    }

    public void OpenSettingsPopup()
    {
        ActivateBlocker(CloseSettingsPopup);
        settingsPanel.Show();
    }

    public void CloseSettingsPopup()
    {
        settingsPanel.CloseCapitulation();
        settingsPanel.Hide();
        DeactivateBlocker();
        hud.UnPause();
    }

    public void OnCapitulationPopupOpened()
    {
        hud.OnCapitulationPopupOpened();
    }

    public void CancelCapitulation()
    {
        hud.CancelCapitulation();
    }

    public void CloseCapitulation()
    {
        settingsPanel.CloseCapitulation();
    }

    public void OpenOpponentsPanel(NetworkManager.OnlineFriendData opponent, Action onClose)
    {
        // The panel serves the menu too, so its closing calls back for this opening only.
        opponentsPanel.onHide = () => { opponentsPanel.onHide = () => { }; onClose(); };
        opponentsPanel.Show();
        opponentsPanel.SetupFromPlayerData(opponent);
    }

    public void CloseOpponentsPanel()
    {
        opponentsPanel.Hide();
    }

    public void ActivateBlocker(Action onBlockerTap)
    {
        this.onBlockerTap = onBlockerTap;
        blocker.SetActive(true);
    }

    public void DeactivateBlocker()
    {
        onBlockerTap = null;
        blocker.SetActive(false);
    }

    /// <summary>
    /// A tap on the blocker around a popup.
    /// </summary>
    public void OnBlockerTap()
    {
        if (onBlockerTap != null)
        {
            onBlockerTap();
        }
    }
}
