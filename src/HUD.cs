/*
 * Drives the in-game overlay: it shows and hides the side panels, popups, end-turn buttons, deck
 * and camera controls, and passes many requests on to ScreensManager. One EHudState value records
 * which overlay owns the back action, and OnBack dispatches on it. Start must run first to create
 * the arrow list; OnNewGame resets widgets for a mode and, online, subscribes to server events
 * that Cleanup removes; OnReadyToPlay sets gameStarted, without which Lock and Unlock do nothing.
 * Each turn, StartNewTurn resets the active end-turn button to orange and queues interstitial
 * callbacks; OnEndTurn and ShowEndTurnConfirmation later switch to the green confirmation button.
 */
using com.zenmerix.embeddedserver.modules;
using com.zenmerix.@async;
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using com.asmodee.huggle;
using AsmodeeNet.Synchronization;
using RentaBex.Common.Plugin.Domain;
using RentaBex.Common.Plugin.Exceptions;
using com.asmodee.common.plugin;
using com.asmodee.common.domain;
using System.Collections.Generic;
using AsmodeeNet.Foundation;

public class HUD : MonoBehaviour
{
    #region Enums

	/// <summary>
	/// OnBack has a case for each value: Active (when no interstitial is showing) and Inactive open
	/// settings, GameFinished leaves to the main menu, and the rest close or step back out of the
	/// overlay they name.
	/// </summary>
	public enum EHudState
	{
		Active,
		QuitGameConfirmation,
		EndTurnConfirmation,
		GameFinished,
		Inactive,
		IngamePopupShown,
		SettingsOpen
	}

    #endregion

    #region Value Declarations

    /// <summary>
    /// Written by the turn, popup and settings methods and read by OnBack, OnAuthenticated and
    /// UnPause; exposed read-only through State.
    /// </summary>
    private EHudState state;
	private GameRules.EGameState gameStateAfterPopup;

    public ScreensManager ScreensManager;

    [SerializeField]
    private CameraSetupButton cameraSetupButton;

    [SerializeField]
    private SelectAssassinsPopup SelectAssassinsPopup;

    [SerializeField]
    private SmartCameraScript smartCamera;

    [SerializeField]
    private Scrollbar zoomScrollbar;

    [SerializeField]
    private SelectStartPosPopup SelectKingStartPosPopup;

    [SerializeField]
    private GameFinishedPopup GameFinishedPopup;

    [SerializeField]
    private AssassinsPanel assassinsPanel;
    [SerializeField]
    private WaitingPopup waitingPopup;


    [SerializeField]
    private KingPanel kingPanel;

    [SerializeField]
    private ConfirmButton endTurnButtonOrange;
    [SerializeField]
    private ConfirmButton endTurnButtonGreen;
    /// <summary>
    /// Refers to either the orange or the green button; Lock, Unlock, EndTurn, OnBack and
    /// OnGameFinished act on whichever one it currently holds. OnNewGame and
    /// ShowInterstitialMessageWithRole set it to orange, ShowEndTurnConfirmation to green.
    /// </summary>
    private ConfirmButton activeEndTurnBtn;


    [SerializeField]
    private Button settingsButton;

    [SerializeField]
    private DeckUI deck;

    [SerializeField]
    private ActionButtonsController actionButtonsController;

    [SerializeField]
    private TutorialArrowScript tutorialArrowPrefab;

    [SerializeField]
    private GameObject tutorialArrowsContainer;

    [SerializeField]
    private ChatController chatController;

    /// <summary>
    /// True from OnReadyToPlay until QuitGame; while false, Lock and Unlock leave the end-turn
    /// button alone.
    /// </summary>
    private bool gameStarted;
    /// <summary>
    /// True only during the user's own turn outside the two tutorial modes; Unlock shows the button
    /// only when this is set.
    /// </summary>
    private bool endTurnBtnActive;
    private GameObject currentlyOpenedPopup;

    /// <summary>
    /// Multicast delegate: each OnIngamePopupOpen adds a handler, OnIngamePopupClosing invokes the
    /// handlers with false and clears them, and OnIngamePopupClosed clears them without invoking.
    /// </summary>
    private Action<bool> OnIngamePopupClose;

    [SerializeField]
	private IngamePopupsController popupController;

    [SerializeField]
    private float startFieldOfView = 30f;

    [SerializeField]
    private InterstitialSlideMessage interstitialMessage;

    /// <summary>
    /// Used as the 0.1 s wait before ScreensManager hears that a popup closed.
    /// </summary>
    private const float popupClosingEnableInputDelay = 0.1f;
    /// <summary>
    /// Set by MarkAITurn and consumed by the next opponent-turn interstitial, which queues StartAI;
    /// StartAI clears it, so each mark starts the AI once.
    /// </summary>
    private bool aiTurn;
    private bool isCurrentPlayersTurn = true;
    /// <summary>
    /// Starts at 1 in OnNewGame and follows the round number passed to UpdateDeckUI.
    /// </summary>
    private int turnNum;

    [SerializeField]
    private ChoosingTimer choosingTimer;

    /// <summary>
    /// Seconds the delay blocker stays up before the green confirmation button appears.
    /// </summary>
    private const float END_TURN_POPUP_DELAY = 0.5f;

    [SerializeField]
    private GameObject delayBlocker;

    [SerializeField]
    private Transform cameraStartTransform;

    private const float ALEX_START_CAMERA_ANGLE = 0.1467265f;

    [SerializeField]
    private NotYourTurnMessage notYourTurn;

    /// <summary>
    /// Recorded at the end of OnNewGame; Pause reads it to skip pausing in the two online modes.
    /// </summary>
    private GameManager.EGameMode currentGameMode;

    [SerializeField]
    private ChangedRolePopup changedRolePopup;

    [SerializeField]
    private DebugPopup debugPopup;

    /// <summary>
    /// Holds live tutorial arrows; an arrow leaves the list when its onDestroy fires, and OnNewGame
    /// removes any left.
    /// </summary>
    private List<TutorialArrowScript> tutorialArrowsList;

    #endregion

    #region Properties
    public HUD.EHudState State
    {
        get
        {
            return state;
        }
    }

    public int TurnNum
    {
        get
        {
            return turnNum;
        }
    }

    public bool IsCurrentPlayersTurn
    {
        get
        {
            return isCurrentPlayersTurn;
        }
    }

    #endregion

    #region Functions

    void Start()
    {
        SelectAssassinsPopup.Hide();
        // Created here, so Start has to run before OnNewGame iterates the list.
        tutorialArrowsList = new List<TutorialArrowScript>();
        // The HUD stays Inactive until Show or OnReadyToPlay sets Active; UnPause does nothing
        // while Inactive.
        state = EHudState.Inactive;
        gameStarted = false;
        ScreensManager.onPlayerJoinedOnlineGame += OnPlayerJoinedOnlineGame;
    }

    public List<NetworkManager.OnlineFriendData> GetFriends()
    {
        return ScreensManager.GetFriends();
    }

    public void AddFriend(int id, Action callback)
    {
        ScreensManager.AddFriend(id, callback);
    }

    public ActionButtonScript ShowActionButton(ActionsRules.EActionType action, BaseTileScript tile, bool onCharacter, bool isSecond, int cost)
	{
		return actionButtonsController.ShowButton(action, tile, cost, onCharacter, isSecond);
	}
	
	public void HideActionButtons()
	{
		actionButtonsController.HideAllButtons();
	}

    public void GetUserData(Action<OnlineSaveData> onUserDataReceved)
    {
        ScreensManager.GetUserCustomData(((OnlineSaveData data)=>
        {
            onUserDataReceved(data);
        }));
    }

    public void GetSpecifiedUserData(int id, Action<OnlineSaveData> onReceivedData)
    {
        ScreensManager.GetSpecifiedUserData(id, onReceivedData);
    }



	public void UpdateAssassinsSelectionPopupTokens(int selectedNum, bool complete)
	{
		SelectAssassinsPopup.UpdateTokens(selectedNum, complete);
	}

	public void Pause()
    {
        // Lock disables the current end-turn button only once the game has started.
        Lock();

        // Online games are never paused.
        if (currentGameMode != GameManager.EGameMode.Multiplayer &&
            currentGameMode != GameManager.EGameMode.MultiplayerFriendly)
        {
            ScreensManager.OnPause(true);
        }
    }

	public void UnPause()
    {
		// Skipped while Inactive so a hidden HUD is not reactivated; otherwise the state returns
		// to Active whatever overlay it named, and the settings button is re-enabled after
		// OnEndTurn disabled it.
		if (state != EHudState.Inactive)
		{
			Unlock();
			state = EHudState.Active;
			settingsButton.interactable = true;

			ScreensManager.OnUnPause();
		}
	}

	public GameObject ShowTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> continueAfterClosePopup, string _topTextKey, string _middleTextKey, List<TutorialHighlight> _objectsToHighlight)
	{
		return popupController.OpenTutorialPopup(nextGameState, continueAfterClosePopup, _topTextKey, _middleTextKey, _objectsToHighlight, false);
	}
	
	public void ShowPassAndPlayTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> continueAfterClosePopup, string _topTextKey, string _middleTextKey, bool doNotShowAgain)
	{
		// The pass-and-play tutorial always points at the assassins markers toggle; its highlight
		// is attached to the popup's transform only after the popup exists.
		GameObject markersToggle = assassinsPanel.ShowAssassinsMarkersToggle;
		TutorialHighlight tutorialHighlight = markersToggle.GetComponent<TutorialHighlight>();
		GameObject popup = popupController.OpenTutorialPopup(nextGameState, continueAfterClosePopup, _topTextKey, _middleTextKey, new List<TutorialHighlight>(){tutorialHighlight}, doNotShowAgain);

		tutorialHighlight.Highlight(popup.transform);
	}

	public void OnDisconnected(bool internetConnected, bool isLoggedIn)
	{
    }

	void OnConnected()
	{
    }

	public void OnCloseTutorialPopup()
	{
		// Uses the same close path as a tap on the popup blocker: pending close callbacks run and
		// the state returns to Active.
		OnIngamePopupClosing();
	}

	/// <summary>
	/// Coroutine. It waits 0.5 s behind a blocker and then swaps the orange button for the green
	/// confirmation button. If quit confirmation or settings is open at the start, nothing happens,
	/// so a confirmation never appears on top of those. One opened during the wait keeps its
	/// state, so back still closes it first.
	/// </summary>
	public IEnumerator ShowEndTurnConfirmation(bool isTutorial, bool isTutorialVeryFirstStep)
    {
        if (state != EHudState.QuitGameConfirmation && state != EHudState.SettingsOpen)
        {
            delayBlocker.SetActive(true);
            yield return new WaitForSeconds(END_TURN_POPUP_DELAY);
            // Unlock can show the orange button again only when gameStarted and endTurnBtnActive
            // are both set; it is hidden right after in favour of the green one.
            Unlock();
            delayBlocker.SetActive(false);
            activeEndTurnBtn.Hide();
            activeEndTurnBtn = endTurnButtonGreen;
            activeEndTurnBtn.Show();
            activeEndTurnBtn.ShowConfirmation(isTutorial, isTutorialVeryFirstStep);
            if (state != EHudState.QuitGameConfirmation && state != EHudState.SettingsOpen)
            {
                state = EHudState.EndTurnConfirmation;
            }
        }
    }

    public void ShowTutorialArrow(BaseTileScript markerTile)
    {
        var newArrow = Instantiate(tutorialArrowPrefab);

        // The arrow is parented to the container with its scale reset to one so it is drawn at
        // prefab size inside the HUD.
        newArrow.Setup(markerTile, false);
		newArrow.transform.SetParent(tutorialArrowsContainer.transform);
		newArrow.transform.localScale = Vector3.one;

        // Lets an arrow that removes itself drop out of tutorialArrowsList through
        // OnArrowDestroyed.
        newArrow.onDestroy += OnArrowDestroyed;

        tutorialArrowsList.Add(newArrow);
    }

    public void OnArrowDestroyed(TutorialArrowScript arrow)
    {
        // Unsubscribes first so a later destroy event from the same arrow does not reach the list
        // again.
        arrow.onDestroy -= OnArrowDestroyed;
        tutorialArrowsList.Remove(arrow);
    }

    public void ShowCameraTutorial()
    {
        cameraSetupButton.ShowTutorialArrow();
    }

	public void RemoveFriend(int opponentsID, Action callback)
	{
        ScreensManager.RemoveFriend(opponentsID, callback);
    }

	public void OnGameFinished(GameManager.EGameFinishedReason reason, GameStats gameStats)
	{
		// Everything is hidden, then the deck is shown again so the round count stays visible
		// beside the result popup.
		HideAllHUDElements();
		deck.Show();
		activeEndTurnBtn.Hide();
		GameFinishedPopup.Show(reason, gameStats);
		// GameFinished makes OnBack go to the main menu and makes OnAuthenticated skip
		// reconnecting.
		state = EHudState.GameFinished;
	}

	void HideAllHUDElements()
	{
		activeEndTurnBtn.Hide();
		assassinsPanel.Hide();
		kingPanel.Hide();
		chatController.ClosePresetMessages();
		zoomScrollbar.gameObject.SetActive(false);
		cameraSetupButton.gameObject.SetActive(false);
		deck.Hide();
		settingsButton.gameObject.SetActive(false);
		SelectAssassinsPopup.Hide();
		SelectKingStartPosPopup.Hide();
	}

	public void HideAssassinsSelectionPopup()
	{
		SelectAssassinsPopup.Hide();
	}

	public void HideKingStartPosPopup()
	{
		SelectKingStartPosPopup.Hide();
	}
	
    public void OnMainMenu(bool isSoloMode)
	{
        GameFinishedPopup.gameObject.SetActive(false);
        ScreensManager.OnGameQuit(false, false, isSoloMode);
    }

    public void OnSecondTutorial()
    {
        GameFinishedPopup.gameObject.SetActive(false);
        ScreensManager.OnSecondTutorialEnter();
    }

    public void ShowWaitingPopup(bool waitingForKing)
    {

        // Both side panels are hidden while waiting; OnReadyToPlay or StartGameCoroutine set them
        // active again.
        waitingPopup.Show(waitingForKing);
        assassinsPanel.Hide();
		kingPanel.Hide();

    }

    public void HideWaitingPopup()
    {
        waitingPopup.Hide();
    }

	public void Show()
	{
		gameObject.SetActive(true);
        assassinsPanel.gameObject.SetActive(true);
        kingPanel.gameObject.SetActive(true);
		state = EHudState.Active;
	}

	public void Hide()
	{
		// Inactive makes UnPause a no-op and makes OnBack open settings.
		state = EHudState.Inactive;
		gameObject.SetActive(false);
	}

	public void ShowChooseKingStartPosPopup(bool isMultiplayer)
	{
        HideWaitingPopup();
        assassinsPanel.gameObject.SetActive(false);
		kingPanel.gameObject.SetActive(false);
		activeEndTurnBtn.Hide();
		SelectKingStartPosPopup.Show(isMultiplayer);
        // The confirm button stays disabled until OnStartPositionChanged reports a chosen
        // position.
        SelectKingStartPosPopup.SetButtonEnabled(false);
    }

    public void Cleanup()
    {
        // Removes only the handlers that OnNewGame adds in multiplayer modes.
        ScreensManager.onDisconnectedFromServer -= OnDisconnected;
        // Removing a handler that was never added is a no-op in C#, so Cleanup is harmless after
        // solo and tutorial games too.
        ScreensManager.onConnected -= OnConnected;

        ScreensManager.onLoginSuccess -= OnAuthenticated;
        ScreensManager.onOnlineResumeGameReady -= OnResumeGameReady;
        ScreensManager.onUpdatePlayerClock -= OnUpdatePlayerClock;
    }

    public void ShowSelectAssassinsPopup(bool isMultiplayer)
    {
        HideWaitingPopup();
        SelectAssassinsPopup.Show(isMultiplayer);
        assassinsPanel.gameObject.SetActive(false);
        kingPanel.gameObject.SetActive(false);
        activeEndTurnBtn.Hide();
    }

    public void StartAssassinsTurn(GameManager.EGameMode mode, bool userTurn, int turnsLeft)
	{
		// StartNewTurn sets the button flags and interstitial first; the lines below repeat the
		// tutorial block so the flag holds even if StartNewTurn changes.
		StartNewTurn(GameManager.EPlayerRole.Assassins, mode, userTurn, turnsLeft);
		endTurnBtnActive = userTurn;


		if (mode == GameManager.EGameMode.Tutorial1 || mode == GameManager.EGameMode.Tutorial2)
		{
			endTurnBtnActive = false;  // in tutorial has to be blocked because there is no possibility to move another army
		}
		
		assassinsPanel.Show(mode, userTurn);
		kingPanel.Disable();

		// A confirmation left open from the previous turn would make back toggle the button, so
		// the state drops to Active, also on the opponent's turn.
		if (state == EHudState.EndTurnConfirmation)
        {
            state = EHudState.Active;
        }
	}

	public void StartKingTurn(GameManager.EGameMode mode, bool userTurn, int turnsLeft, bool kingWounded)
	{
		StartNewTurn(GameManager.EPlayerRole.King, mode, userTurn, turnsLeft);
		endTurnBtnActive = userTurn;

		
		if (mode == GameManager.EGameMode.Tutorial1 || mode == GameManager.EGameMode.Tutorial2)
		{
			endTurnBtnActive = false;  // in tutorial has to be blocked because there is no possibility to move another army
		}

		kingPanel.Show(mode, userTurn, kingWounded);
		assassinsPanel.Disable();
	}

	/// <summary>
	/// Example: Solo with userTurn true sets isCurrentPlayersTurn, queues the user callbacks, sets
	/// Active unless quit confirmation or settings is open, and leaves endTurnBtnActive true;
	/// Tutorial1 with the same input ends with endTurnBtnActive false.
	/// </summary>
	private void StartNewTurn(GameManager.EPlayerRole playerRole, GameManager.EGameMode mode, bool userTurn, int turnsLeft)
	{
		var isTutorial = mode == GameManager.EGameMode.Tutorial1 || mode == GameManager.EGameMode.Tutorial2; 
		if (userTurn)
		{
			isCurrentPlayersTurn = true;
			ShowInterstitialMessageWithRole(playerRole, true, turnsLeft, isTutorial);
			// Open quit confirmation or settings keep their state so back still closes them first.
			if (state != EHudState.QuitGameConfirmation && state != EHudState.SettingsOpen)
			{
				state = EHudState.Active;
			}
		}
		else
		{
			isCurrentPlayersTurn = false;
			ShowInterstitialMessageWithRole(playerRole, false, turnsLeft, isTutorial);

		}



		endTurnBtnActive = userTurn;

		if (mode == GameManager.EGameMode.Tutorial1 || mode == GameManager.EGameMode.Tutorial2)
		{
			endTurnBtnActive = false;
		}
	}

    public void HideChangedRolePopup()
    {
        changedRolePopup.Hide();
    }

    public void OnAssassinSelectionComplete()
    {
        ScreensManager.OnAssassinSelectionComplete();
    }

    public void OnHitKing()
    {
        kingPanel.SetKingWounded();
    }

	public void Lock()
	{
		if (gameStarted)
		{
			// Disables whichever button is active; Unlock calls Show to bring it back.
			activeEndTurnBtn.SetDisabled();
		}
	}
	
	public void Unlock()
	{
		if (gameStarted && endTurnBtnActive)
		{
			activeEndTurnBtn.Show();
		}
	}

	public void EndTurn()
	{
		activeEndTurnBtn.SetDisabled();
		settingsButton.interactable = true;
		// The settings button is enabled again here after OnEndTurn disabled it.
		ScreensManager.OnEndTurn();
	}

    public void UpdateDeckUI(int roundNr, int totalRounds)
    {
        deck.Show();
        // Deck numbers change after a 1.3 s delay while turnNum changes at once, so TurnNum can
        // run ahead of the deck display during that time.
        StartCoroutine(deck.SetNumbersWithDelay(roundNr, totalRounds, 1.3f));
        turnNum = roundNr;

    }

	private void ShowInterstitialMessageWithRole(GameManager.EPlayerRole role, bool userTurn, int turnsLeft, bool isTutorial)
	{
		// Every new turn starts from the orange button, replacing any green confirmation left from
		// the previous one.
		activeEndTurnBtn = endTurnButtonOrange;
		interstitialMessage.SetTexts(role == GameManager.EPlayerRole.Assassins, turnsLeft);

		if (userTurn)
		{
			var callbacks = new List<Action>();

			// In tutorials the button callbacks are left out, so the button stays as OnNewGame set
			// it (orange, disabled).
			if (!isTutorial)
			{
				callbacks.Add(endTurnButtonGreen.Hide);
				callbacks.Add(endTurnButtonOrange.Show);
			}
			callbacks.Add(OnTurnNotificationFinished);
			interstitialMessage.SetCallbackOnAnimationEnd(callbacks);
		}
		else
		{
			if (aiTurn)
            {
                // On an opponent turn the orange button is shown but disabled; when aiTurn is set,
                // StartAI is queued before the camera and settings buttons appear.
                interstitialMessage.SetCallbackOnAnimationEnd(new List<Action>() { endTurnButtonGreen.Hide, endTurnButtonOrange.Show, endTurnButtonOrange.SetDisabled, StartAI, ShowCameraAndSettingsBtns});

            }
            else
            {
                interstitialMessage.SetCallbackOnAnimationEnd(new List<Action>() { endTurnButtonGreen.Hide, endTurnButtonOrange.Show, endTurnButtonOrange.SetDisabled, ShowCameraAndSettingsBtns});
            }
        }

		interstitialMessage.Show();
    }

    public void OnTurnNotificationFinished()
    {
        // Camera and settings buttons only appear once the turn banner has finished.
        ShowCameraAndSettingsBtns();
        ScreensManager.OnTurnNotificationFinished();
    }

    public void HideInterstitialMessage()
	{
		interstitialMessage.Hide();
	}
	
	public void UpdateActionCardUI(ActionCard card)
	{
		assassinsPanel.UpdateActionPoints(card.AssassinsAP);
		// The king panel takes three values from the card (king AP, knights AP, shackles); the
		// assassins panel takes one.
		kingPanel.UpdateActionPoints(card.KingAP, card.KnightsAP, card.Shackles);
	}

	public void RestoreActionPoints(ActionCard actionCard, bool secondTutorialStart)
	{
		kingPanel.RestoreActionPoints(actionCard.KingAP, actionCard.KnightsAP, actionCard.Shackles, secondTutorialStart);
		assassinsPanel.RestoreActionPoints(actionCard.AssassinsAP, secondTutorialStart);
	}

	public void ClearActionPoints(bool kingSide)
	{
		if (kingSide)
		{
			kingPanel.ClearActionPoints();
		}
		else
		{
			assassinsPanel.ClearActionPoints();
		}
	}

	public void OnKillKnight()
	{
		assassinsPanel.UseKillAction();
	}

	public void OnCharacterSelected(BaseCharacterScript character)
	{
		// null and visible citizens or assassins report false; only a hidden assassin reports
		// true. Any other character leaves the panel unchanged.
		if(character == null)
		{
			assassinsPanel.CharacterSelected(false);
		}
		else if (character.IsHiddenAssassin)
		{
            assassinsPanel.CharacterSelected(true);
        }
		else if (character.IsCitizen || character.IsAssassin)
		{
            assassinsPanel.CharacterSelected(false);
        }
	}

	public void OnRevealAssassin(bool isPassAndPlay)
	{
		// Outside pass-and-play a reveal does not touch the markers popup.
		if (isPassAndPlay)
        {
            assassinsPanel.ShowAssassinsMarkersPopup(false);
        }
	}

	public void OnConfirmStartPosition()
	{
        SelectKingStartPosPopup.Hide();

        ScreensManager.OnStartPositionConfirmed();
    }

    public void OnStartPositionChanged()
    {
        SelectKingStartPosPopup.SetButtonEnabled(true);
    }

    public void ShowChoosingTimer(int startTime)
    {
        choosingTimer.UpdateTimer(startTime);
        choosingTimer.gameObject.SetActive(true);
    }

    public void ShowChangedRolePopup(bool assassins, bool map1, int timeLimit)
    {
        changedRolePopup.Show(assassins, map1, timeLimit);
    }

    public void UpdateChoosingTimer(int time)
    {
        choosingTimer.UpdateTimer(time);
    }

    public void HideChoosingTimer()
    {
        choosingTimer.gameObject.SetActive(false);
    }

    private IEnumerator StartGameCoroutine()
    {
		// Waits 0.1 s before turning the panels back on and setting Active.
		yield return new WaitForSeconds(popupClosingEnableInputDelay);
        state = EHudState.Active;
        assassinsPanel.gameObject.SetActive(true);
		kingPanel.gameObject.SetActive(true);
    }
    
    public void ShowBothPanels(GameManager.EGameMode mode, bool userTurn)
    {
        assassinsPanel.Show(mode, userTurn);
        kingPanel.Show(mode, userTurn, false);

    }

    public void OnReadyToPlay(GameManager.EGameMode gameMode, bool playAsAssassins)
	{
		// From here Lock and Unlock take effect and the state is Active.
		gameStarted = true;
		state = EHudState.Active;
		assassinsPanel.Init();
		kingPanel.Init();
        assassinsPanel.OnGameStart(gameMode == GameManager.EGameMode.Multiplayer || gameMode == GameManager.EGameMode.MultiplayerFriendly, playAsAssassins);
		kingPanel.OnGameStart(gameMode == GameManager.EGameMode.Multiplayer || gameMode == GameManager.EGameMode.MultiplayerFriendly, playAsAssassins);

		// Chat is set up with the inverse of playAsAssassins.
		chatController.Setup(!playAsAssassins);

		if (gameMode == GameManager.EGameMode.Multiplayer || gameMode == GameManager.EGameMode.MultiplayerFriendly)
		{
			if (playAsAssassins)
			{
                assassinsPanel.SetName(GetLoggedPlayerName(), false);
                // Online, the user's own name never gets the friend flag; the opponent's name
                // shows it when ScreensManager reports them as a friend.
                kingPanel.SetName(GetOpponentsName(), ScreensManager.GetOpponent().IsFriend);
            }
			else
			{
                assassinsPanel.SetName(GetOpponentsName(), ScreensManager.GetOpponent().IsFriend);
                kingPanel.SetName(GetLoggedPlayerName(), false);
            }

		}
		else
		{
			assassinsPanel.SetNameAsAssassin();
			kingPanel.SetNameAsKing();
		}

	}
		

	public void OpenOpponentDataPopup()
	{
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("player_profile", "click_on_opponent_avatar_ingame", (RentaBex.CrossPromo.Plugin.Domain.Product)null);
        // CloseOpponentsPanel becomes the close callback, so a blocker tap runs it with false,
        // unpausing and closing the panel; OnIngamePopupClosed drops it without running it.
        OnIngamePopupOpen(CloseOpponentsPanel);
        popupController.OpenOpponentsPanel(ScreensManager.GetOpponent(), OnIngamePopupClosed);
	}

    private void ShowCameraAndSettingsBtns()
    {
        cameraSetupButton.gameObject.SetActive(true);
        settingsButton.gameObject.SetActive(true);
    }

    public void OnNewGame(GameManager.EGameMode gameMode)
	{
		gameObject.SetActive(true);
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("hud", "game_start", (RentaBex.CrossPromo.Plugin.Domain.Product)null);
        assassinsPanel.SetupForNewGame();
		// Only the assassins panel is set up here; the king panel stays off until a later Show or
		// OnReadyToPlay.
		kingPanel.gameObject.SetActive(false);
		cameraSetupButton.gameObject.SetActive(false);
        cameraSetupButton.ResetState();
        settingsButton.gameObject.SetActive(false);
        zoomScrollbar.gameObject.SetActive(false);
		GameFinishedPopup.gameObject.SetActive(false);
        SelectAssassinsPopup.Hide();
		SelectKingStartPosPopup.Hide();
		deck.Init();
		deck.Hide();
        

        // Tutorials keep the orange button visible but disabled; other modes hide it until the
        // first turn shows it.
        if (gameMode == GameManager.EGameMode.Tutorial1 || gameMode == GameManager.EGameMode.Tutorial2)
        {
            endTurnButtonOrange.SetDisabled();
        }
        else
        {
            endTurnButtonOrange.Hide();
        }
        endTurnButtonGreen.Hide();
		activeEndTurnBtn = endTurnButtonOrange;

        // Each arrow is unsubscribed before RemoveArrow, so a destroy event raised during removal
        // cannot call OnArrowDestroyed and change the list while the foreach runs, which would
        // throw InvalidOperationException.
        foreach(var arrow in tutorialArrowsList)
        {
            arrow.onDestroy -= OnArrowDestroyed;
            arrow.RemoveArrow();
        }
        tutorialArrowsList.Clear();

        chatController.Init();

        // Adding a handler twice makes C# invoke it twice, so Cleanup has to run between two
        // online games.
        if (gameMode == GameManager.EGameMode.Multiplayer || gameMode == GameManager.EGameMode.MultiplayerFriendly)
		{
			
			ScreensManager.onDisconnectedFromServer += OnDisconnected;
			ScreensManager.onConnected += OnConnected;
            ScreensManager.onLoginSuccess += OnAuthenticated;
            ScreensManager.onOnlineResumeGameReady += OnResumeGameReady;
			ScreensManager.onUpdatePlayerClock += OnUpdatePlayerClock;
        }

        // The camera is set one frame-ish later, 0.01 s, in a coroutine.
        StartCoroutine(SetStartCameraZoom(gameMode));
        isCurrentPlayersTurn = true;
        notYourTurn.Hide();
        turnNum = 1;

		currentGameMode = gameMode;
	}

	void OnUpdatePlayerClock(long playerClock, bool isUserClock, bool isUserAssassin)
	{

		// The assassins clock is the user's when the user plays assassins, otherwise the
		// opponent's. Example: opponent's clock (isUserClock false) while the user is king
		// (isUserAssassin false) goes to the assassins panel.
		if ((isUserClock && isUserAssassin) || (!isUserClock && !isUserAssassin))
		{
			assassinsPanel.UpdatePlayerClock(playerClock);
            SelectAssassinsPopup.SetPlayerClock(playerClock);
        }
		else
		{
			kingPanel.UpdatePlayerClock(playerClock);
            SelectKingStartPosPopup.SetPlayerClock(playerClock);
        }

		// The waiting popup only shows the opponent's time.
		if (!isUserClock)
		{
			waitingPopup.SetPlayerClock(playerClock);
		}
	}

    void OnAuthenticated()
	{
        // A login after the game ended does not trigger a reconnect.
        if (this.state != EHudState.GameFinished)
        {
            ScreensManager.ShowLoadingIndicator(true);
			ReconnectOnlineGame();
        }
    }

	string GetLoggedPlayerName()
	{
		return ScreensManager.GetLoggedPlayerName();
	}

    string GetOpponentsName()
    {
        return ScreensManager.GetOpponentsName();
    }
    
    public void OnChatMessageReceived(string msg)
    {
        chatController.OnMessegeReceived(msg);
    }

    public void RemoveMovementPoints(bool assassinsSide, int cost, bool kingMovement)
    {
        // On the king side kingMovement picks whether king or knight points are spent.
        if(assassinsSide)
        {
            assassinsPanel.RemoveActionPoints(cost);
        }
        else
        {
            kingPanel.RemoveActionPoints(kingMovement, cost);
        }
    }

    public void RemoveShackles()
    {
        kingPanel.RemoveShackles(true);
    }

    public void OnAIChosenAssassinsPosInOnline()
    {
        SelectAssassinsPopup.Hide();
    }

    private void OnPlayerJoinedOnlineGame(GameDetails gameDetails)
    {
       
    }

    public void DisableVisualsForKingSelection()
    {
        SelectKingStartPosPopup.Hide();
        HideChoosingTimer();
    }

#region TUTORIAL
    public void MarkAITurn()
    {
        aiTurn = true;
    }

    private void StartAI()
    {
        aiTurn = false;
        ScreensManager.StartAI();
    }


    public void OnAllAssassinsRevealed()
    {
        assassinsPanel.OnAllAssassinsRevealed();
    }
    
#endregion
    IEnumerator SetStartCameraZoom(GameManager.EGameMode gameMode)
    {
        yield return new WaitForSeconds(.01f);

		if (gameMode == GameManager.EGameMode.Tutorial1 || gameMode == GameManager.EGameMode.Tutorial2)
		{
			// Tutorial1 and Tutorial2 each get their own fixed camera pose.
			ForceCameraToPredefinedTutorialPosition(gameMode == GameManager.EGameMode.Tutorial1);
		}
		else // Solo & Multiplayer
		{
			// The camera button stays disabled until the start zoom ends and its callback
			// re-enables it.
			DisableCameraButton ();
			SetCameraToPredefinedPosition(true, EnableCameraButton, true);
		}

	}

	void EnableCameraButton()
	{
		cameraSetupButton.MyButton.interactable = true;
	}

	void DisableCameraButton()
	{
		cameraSetupButton.MyButton.interactable = false;
	}

	public void OnBack()
    {
        // The changed-role popup is closed before any state-based handling.
        if(changedRolePopup.gameObject.activeSelf)
        {
            changedRolePopup.Hide();
            return;
        }

		switch (state)
        {
            case EHudState.EndTurnConfirmation:
                activeEndTurnBtn.Toggle();
                state = EHudState.Active;
                break;

            case EHudState.QuitGameConfirmation:
				// Capitulation is entered from settings, so backing out returns to SettingsOpen,
				// as CancelCapitulation does.
				state = EHudState.SettingsOpen;
				popupController.CloseCapitulation();
                break;

            case EHudState.Active:
                // Back is ignored while the turn banner is still visible.
                if (!interstitialMessage.gameObject.activeInHierarchy)
                {
                    OpenSettings();
                }
                
                break;

            case EHudState.GameFinished:
                OnMainMenu(false);
                state = EHudState.Inactive;
                break;

            case EHudState.Inactive:
                OpenSettings();
                break;

            case EHudState.IngamePopupShown:
                OnIngamePopupClosing();
                break;

				
			case EHudState.SettingsOpen:
					popupController.CloseSettingsPopup();
					break;
			
						
		}
    }

	public void CancelCapitulation()
	{
		state = EHudState.SettingsOpen;
	}

	public void OnCapitulationPopupOpened()
	{
		state = EHudState.QuitGameConfirmation;
	}

		
		public void CloseTutorialPopup()
        {
            popupController.CloseTutorialPopup(false);
        }

	public void OnIngamePopupOpen(Action<bool> closeCallback)
	{
		ScreensManager.OnIngamePopupOpen();
		state = EHudState.IngamePopupShown;
		// Handlers accumulate with +=, so two opens before a close run both callbacks on the next
		// OnIngamePopupClosing.
		OnIngamePopupClose += closeCallback;
		popupController.ActivateBlocker(OnIngamePopupClosing);
    }

	public void OnIngamePopupClosing()
	{
        // The blocker stays active and ScreensManager is not told here; OnIngamePopupClosed does
        // both.
        if (OnIngamePopupClose != null)
		{
			OnIngamePopupClose(false);
			OnIngamePopupClose = null;
		}

        state = EHudState.Active;
    }

    IEnumerator ClosingPopupCoroutine()
    {
        yield return new WaitForSeconds(popupClosingEnableInputDelay);
        ScreensManager.OnIngamePopupClosed();
    }

	public void OnIngamePopupClosed()
	{
        // ScreensManager hears of the close 0.1 s later, while the blocker goes and the state
        // resets at once.
        StartCoroutine(ClosingPopupCoroutine());
        popupController.DeactivateBlocker();
		OnIngamePopupClose = null;
        state = EHudState.Active;
    }

	public void OpenSettings()
	{
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("settings_ingame", "click_settings_button", (RentaBex.CrossPromo.Plugin.Domain.Product)null);
        popupController.OpenSettingsPopup();
        // Pause locks the end-turn button and, outside online modes, pauses the game; SettingsOpen
        // is set after it.
        Pause();
        state = EHudState.SettingsOpen;
    }

    public void OnQuitGame()
	{
		state = EHudState.QuitGameConfirmation;
		// The zoom scrollbar is hidden while the quit confirmation is shown.
		zoomScrollbar.gameObject.SetActive(false);
	}

	public void QuitGame(bool networkError)
	{
		// Clearing gameStarted makes later Lock and Unlock calls leave the end-turn button alone.
		gameStarted = false;
        ScreensManager.OnGameQuit(false, true, false);
    }

	public void OnEndTurn()
	{
		// Settings is blocked while the turn is being confirmed; EndTurn or UnPause enable it
		// again.
		settingsButton.interactable = false;
		ScreensManager.OnPause(false);
		state = EHudState.EndTurnConfirmation;
	}

	public void RefreshAssassinsTokens(bool show)
    {
        ScreensManager.RefreshAssassinsTokens(show);
    }

    // ZOOM SETTINGS
    public void ZoomValueFromButton(float value)
    {
        smartCamera.ZoomWithScrollbar(value);
        // The scrollbar is kept in step with button zooms only while it is visible.
        if (zoomScrollbar.gameObject.activeSelf)
        {
            zoomScrollbar.value = value;
        }
    }

    public void ZoomScrollbarValueChanged()
    {
        smartCamera.ZoomWithScrollbar(zoomScrollbar.value);
    }

    public void ForceCameraToPredefinedTutorialPosition(bool tutorial1)
    {
        smartCamera.ForceCameraToPredefinedTutorialPosition(tutorial1);
    }

	/// <summary>
	/// Continues the online game with AI.
	/// </summary>
	public void ContinueOnlineGameWithAI()
	{
		assassinsPanel.SetupForSoloMode();
		kingPanel.SetupForSoloMode();
	}


	public void SetCameraToPredefinedPosition(bool start, Action endCallback, bool firstZoom)
	{
		smartCamera.SetCameraToPredefinedPosition(start, endCallback, firstZoom);
	}

    public void CloseOpponentsPanel(bool val)
    {
        // val is not read; the game is unpaused before the panel closes.
        ScreensManager.OnUnPause();
        popupController.CloseOpponentsPanel();
    }

    public void ReconnectOnlineGame()
    {
        ScreensManager.ResumeOnlineGame();
        // The blocker is removed once the resume request is sent.
        popupController.DeactivateBlocker();
    }
    void OnResumeGameReady()
    {
    }

    public void OnDebugClick()
    {
        debugPopup.Show();
    }
    #endregion
}
