/*
 * Drives the game's main menu: button clicks open map selection, lobbies, profile, leaderboards,
 * settings and the tutorial, and online actions are passed through to the ScreensManager. Show
 * subscribes the network handlers and Hide removes them, so the two must be called in pairs while
 * the menu is in use. The mainMenuState field records which screen the player went to, and it
 * decides whether a batch of incoming game invitations may raise a popup. OnBack closes the first
 * open overlay in a fixed order, and toggles the quit prompt when none is open.
 */
using UnityEngine;
using System.Timers;
using AsmodeeNet.Foundation;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using com.zenmerix.async;
using RentaBex.Common.Plugin.Domain;
using RentaBex.CrossPromo.Plugin.Domain;

public class MainMenu : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Screen the menu last moved to. CanShowInvitationPopup reads it, and ShowingInvitations
    /// blocks a second invitation prompt while one is already up.
    /// </summary>
    private enum EMainMenuState
    {
        MainMenu,
        MapSelection,
        PvPLobby,
        FriendsLobby,
        Options,
        ShowingInvitations
    }

    [SerializeField]
    GameObject tutorialInfoPopup;

	[SerializeField]
	private ScreensManager ScreensManager;

	[SerializeField]
    SettingsMainMenuPopup settingsPopup;

    [SerializeField]
    CreditsPopup creditsPopup;

	[SerializeField]
    MapSelectPopup mapSelectPopup;

	[SerializeField]
    GameObject QuitPopup;

	[SerializeField]
	GameObject blockingLayer;

	[SerializeField]
	GameObject exitButton;

    [SerializeField]
    Button[] onlineModesButtons;

    [SerializeField]
    Button[] testModesButtons;

    [SerializeField]
    LbScrollerController leaderboardController;

    [SerializeField]
    OpponentsDataPanel opponentsDataPanel;

    [SerializeField]
    LobbyScreen lobbyScreen;

    [SerializeField]
    QuickPlayPopup quickPlayPopup;

    [SerializeField]
    GameObject mainMenuContent;

    [Header("Player")]
    [SerializeField]
    Localize playerName;
    [SerializeField]
    Image playerAvatar;
    [SerializeField]
    Image defaultAvatar;
    [SerializeField]
    GameObject disconnectedIcon;

    [SerializeField]
    MainCharactersController mainCharactersController;

    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Set by TutorialLaunched before the menu is shown again. Show reads it once to record
    /// tutorial completion and open the info popup, then clears it.
    /// </summary>
    private bool tutorialLaunched = false;
    private EMainMenuState mainMenuState = EMainMenuState.MainMenu;

    private const int INVITATION_TIMER_INTERVAL = 5000;

    /// <summary>
    /// Game ids from the invitation batch that raised the popup; IgnoreInvitations declines each of
    /// them. Null until the first popup is shown.
    /// </summary>
    private List<long> pendingInvitationsIds;

    /// <summary>
    /// While true, a back press only restores the menu content and leaves every overlay as it is.
    /// </summary>
    private bool crossPromoOpened = false;

    /// <summary>
    /// Each public callback starts as an empty lambda, so invoking it with no subscribers does
    /// nothing.
    /// </summary>
    public System.Action<List<NetworkManager.OnlineFriendData>> onBuddiesUpdated = (List<NetworkManager.OnlineFriendData> a) => { };
    public System.Action<GameCreatedRequest> onRecievedGameInvitation = (GameCreatedRequest a) => { };
    public System.Action<List<StatusReport>> onRecievedInvitationList = (List<StatusReport> a) => { };
    public System.Action<InvitationAnsweredRequest> onInvitationAnswered = (InvitationAnsweredRequest a) => { };

    /// <summary>
    /// Last buddy list received from the server; null until the first update arrives.
    /// </summary>
    private List<NetworkManager.OnlineFriendData> recievedBuddiesList = null;

    #endregion

    #region Properties

    public List<NetworkManager.OnlineFriendData> RecievedBuddiesList { get { return recievedBuddiesList; } }

    #endregion

    #region Lifecycle methods

    void Awake()
    {
        // Subscribed here rather than in Show, so for the menu's whole lifetime, hiding the
        // settings popup lowers the blocking layer, whichever path closed it.
        settingsPopup.onHide += OnPopupHide;
    }

    void OnDestroy()
    {
    }

    void Start()
    {
		blockingLayer.SetActive(false);
        exitButton.SetActive(false);

        defaultAvatar.gameObject.SetActive(true);
        playerAvatar.gameObject.SetActive(false);

        // The icon's state follows whether a login name is stored. The logged-in branch below then
        // turns it off.
        string loginName = ScreensManager.GetLoggedPlayerName();
        disconnectedIcon.SetActive(!(string.IsNullOrEmpty(loginName)));



        // With no stored name, a localization key is passed in place of a name.
        playerName.UpdateWithNewKey(!string.IsNullOrEmpty(loginName) ? loginName : "CONNECTION_PLAYER_NOT_LOGGED");

        // Logged in: replace the placeholder avatar with the player's loaded one and fetch their
        // games. OnLoginSuccess takes the same steps.
        if (ScreensManager.IsLogged)
        {
            playerName.UpdateWithNewKey(ScreensManager.GetLoggedPlayerName());

            defaultAvatar.gameObject.SetActive(false);
            playerAvatar.gameObject.SetActive(true);

            ScreensManager.LoadPlayerAvatar(playerAvatar);
			ScreensManager.GetPlayerGames();
            disconnectedIcon.SetActive(false);
        }
    }

    void OnConnectionStatusChanged(NetworkManager.ConnectionState connectionStatus)
    {
    }

    public void AskForInvitations()
    {
        ScreensManager.AskForInvitations();
    }

    void OnRecievedGameInvitation(GameCreatedRequest invitation)
    {
        mapSelectPopup.onRecievedGameInvitation(invitation);
        // The list holds the new invitation: prompted for in the menu, listed in the friends lobby.
        AskForInvitations();
    }

    void OnRecievedInvitationList(List<StatusReport> reports)
    {
        // Batches that arrive while the menu is inactive are dropped: they are neither forwarded
        // nor prompted.
        if (isActiveAndEnabled)
        {
            // Listeners get every batch, including an empty one; only the popup depends on the
            // count and the state.
            onRecievedInvitationList(reports);

            if (CanShowInvitationPopup() && reports.Count > 0)
            {
                // Set before the popup so later batches fail CanShowInvitationPopup until the
                // player answers this one.
                mainMenuState = EMainMenuState.ShowingInvitations;

                ScreensManager.ShowPopup("INVITATION_HEADER", "INVITATION_MESSAGE",
                    false, ShowInvitations, IgnoreInvitations);

                // Rebuilt from this batch only. For example, reports for games 7 and 9 give [7,
                // 9], and ignoring later declines exactly those two.
                pendingInvitationsIds = new List<long>();
                foreach (StatusReport statusReport in reports)
                {
                    pendingInvitationsIds.Add(statusReport.game_id);
                }
            }
            return;
        }
    }

    bool CanShowInvitationPopup()
    {
        // True only in MainMenu, MapSelection and Options.
        return mainMenuState != EMainMenuState.FriendsLobby && mainMenuState != EMainMenuState.PvPLobby && 
            mainMenuState != EMainMenuState.ShowingInvitations;
    }

    void ShowInvitations()
    {
        // Overlays are closed first, so the friends map popup ends up as the only screen open.
        CloseAllScreens();
        mainMenuState = EMainMenuState.FriendsLobby;
        // OnPlayWithFriendClick asks for invitations again, and if the player is no longer logged
        // in it shows the connection screen instead.
        OnPlayWithFriendClick();
    }

    void IgnoreInvitations()
    {
        // Declines every game in the batch that raised the popup. The state then returns to
        // MainMenu so new batches can prompt again.
        foreach (long gameId in pendingInvitationsIds)
        {
            ScreensManager.DeclineInvitation(gameId);
        }
        mainMenuState = EMainMenuState.MainMenu;
    }

    /// <summary>
    /// First step of every screen-opening path: dims the characters and hides the menu buttons.
    /// OnBack and OnBackToMainMenu undo it.
    /// </summary>
    void OnScreenOpen()
    {
        mainCharactersController.ShowBothDark();
        mainMenuContent.SetActive(false);
    }

    public void OnProfileClick()
    {
        OnScreenOpen();
        // OnScreenOpen has already run, so when the player is not logged in, the connection screen
        // appears over the hidden menu.
        if (ScreensManager.IsLogged)
        {
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("player_profile", "click_player_avatar");

            opponentsDataPanel.Show();
            opponentsDataPanel.SetupUserData();
        }
        else
        {
            ScreensManager.ShowConnectionScreen();
        }        
    }

    void OnLoginSuccess()
    {
		// Same avatar and games steps as the logged-in branch of Start, plus entering the lobby.
		ScreensManager.EnterLobby();
        playerName.UpdateWithNewKey(ScreensManager.GetLoggedPlayerName());

        defaultAvatar.gameObject.SetActive(false);
        playerAvatar.gameObject.SetActive(true);

        ScreensManager.LoadPlayerAvatar(playerAvatar);
        ScreensManager.GetPlayerGames();
        disconnectedIcon.SetActive(false);
    }

    void OnDisconnected(bool internetConnection, bool isLoggedIn)
    {
        // Both arguments are ignored; the icon follows only whether a login name is stored.
        string loginName = ScreensManager.GetLoggedPlayerName();
        disconnectedIcon.SetActive(!(string.IsNullOrEmpty(loginName)));
    }

    public void OnLogout()
    {
        // Default avatar and nameless player are displayed by default
        defaultAvatar.gameObject.SetActive(true);
        playerAvatar.gameObject.SetActive(false);
        playerName.UpdateWithNewKey("CONNECTION_PLAYER_NOT_LOGGED");
    }

    void OnConnectedToServer()
    {
    }

    void OnBuddiesUpdated(List<NetworkManager.OnlineFriendData> buddies)
    {
        // Cached before notifying, so listeners that subscribe later can still read
        // RecievedBuddiesList.
        recievedBuddiesList = buddies;
        if (onBuddiesUpdated != null)
        {
            onBuddiesUpdated.Invoke(buddies);
        }
    }

    public void OpenLeaderboards()
    {
        OnScreenOpen();
        if (ScreensManager.IsLogged)
        {
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("leaderboards", "click_leaderboards_button");
            leaderboardController.Show();
        }
        else
        {
            ScreensManager.ShowConnectionScreen();
        }
    }

    public void GetScoresFromLeaderboard(string lb, string period, int count, int first, System.Action<ApiResponseUser[]> callback = null)
    {
        // Pass-through; the callback is optional and defaults to null.
        ScreensManager.GetScoresFromLeaderboard(lb, period, count, first, callback);
    }

    public void Show(bool showTryOnlineModePopup = false)
    {
        gameObject.SetActive(true);

        AudioManager.instance.PlayMenuMusic();

        // Each Show adds one subscription per event. Without a Hide between two Shows, every
        // handler would run twice per event.
        ScreensManager.OnConnectionStatusChanged += OnConnectionStatusChanged;
        ScreensManager.onConnected += OnConnectedToServer;
        ScreensManager.onBuddiesUpdated += OnBuddiesUpdated;
        ScreensManager.onRecievedGameInvitation += OnRecievedGameInvitation;
        ScreensManager.onRecievedInvitationList += OnRecievedInvitationList;
        ScreensManager.onLoginSuccess += OnLoginSuccess;
        ScreensManager.onDisconnectedFromServer += OnDisconnected;
        ScreensManager.onOnlineGameInProgressFound += OnGameInProgressFound;

        mainMenuContent.SetActive(true);

        // Clears any dimming left by OnScreenOpen.
        mainCharactersController.HideAll();

        // Shows the first-launch tutorial prompt at most once until PlayerPrefs are cleared,
        // because the flag is written back as 0.
        TryLaunchFirstTimeTutorial();
        // tutorialLaunched comes from an earlier TutorialLaunched call, so returning from the
        // tutorial records completion and opens the info popup.
        if(tutorialLaunched)
        {
            PlayerPrefs.SetInt("is_tuto_complete", 1);
            ShowTutorialInfoPopup();
        }       

        string loginName = ScreensManager.GetLoggedPlayerName();
        disconnectedIcon.SetActive(!(string.IsNullOrEmpty(loginName)));
        playerName.UpdateWithNewKey(!string.IsNullOrEmpty(loginName) ? loginName : LocalizationManager.Localize("CONNECTION_PLAYER_NOT_LOGGED"));



        // Logged-in players re-enter the lobby on every Show, not only at login.
        if (ScreensManager.IsLogged)
        {
            ScreensManager.EnterLobby();
            disconnectedIcon.SetActive(false);
        }

        // Each Show resets the state, so an earlier prompt or lobby no longer blocks new
        // invitation popups.
        tutorialLaunched = false;
        mainMenuState = EMainMenuState.MainMenu;

        // actually it's an online try out popup
        if (showTryOnlineModePopup)
        {
            // Confirming this popup leads straight into OnPlayPvPClick.
            ScreensManager.ShowPopup("CHAT_MSG_GG", "MAIN_MENU_PRACTICE_INFO_BODY",
                false, OnPlayPvPClick);
        }

        // Re-enabled so the button animation plays on every Show; OnButtonsAnimFinished turns it
        // off again.
        animator.enabled = true;
    }

    /// <summary>
    /// Removes the handlers added in Show.
    /// </summary>
    public void Hide()
    {
        ScreensManager.OnConnectionStatusChanged -= OnConnectionStatusChanged;
        ScreensManager.onConnected -= OnConnectedToServer;
        ScreensManager.onBuddiesUpdated -= OnBuddiesUpdated;
        ScreensManager.onRecievedGameInvitation -= OnRecievedGameInvitation;
        ScreensManager.onRecievedInvitationList -= OnRecievedInvitationList;
        ScreensManager.onLoginSuccess -= OnLoginSuccess;
        ScreensManager.onDisconnectedFromServer -= OnDisconnected;
        ScreensManager.onOnlineGameInProgressFound -= OnGameInProgressFound;

        gameObject.SetActive(false);
    }
	
	void TryLaunchFirstTimeTutorial()
	{
		// A missing key reads as 1, so a fresh install counts as a first launch.
		bool isFirstLaunch = 
			PlayerPrefs.GetInt("is_first_launch", 1) == 1;
		if (isFirstLaunch)
		{			
			ScreensManager.ShowPopup("TUTORIAL1_POPUP_TOP_1", "FIRST_LAUNCH_PLAY_TUTORIAL",
				"MAP_SCREEN_PLAY_TUTORIAL", "CANCEL_BUTTON", () =>
				{
					ScreensManager.StartNewGameTutorial();
				}
				);
			
		}
		// Written on every call, first launch or not, so the prompt does not repeat.
		PlayerPrefs.SetInt("is_first_launch", 0);
	}
	
	private void OnGameInProgressFound(NetworkManager.OnlineGameData game)
    {
        // Confirming resumes the saved game on its recorded side; the other button gives up the
        // game through LeaveOnlineGame.
        ScreensManager.ShowPopup("HEADER_WARNING", "ONLINE_GAME_INPROGRESS_FOUND_MSG",
            "GAME_FINISHED_SECOND_TUTORIAL", "CAPITULATE_BUTTON", () =>
        {
            // The side is set before ResumeOnlineGame, which takes only the id, map and ranked
            // flag.
            if (game.IsKing)
            {
                ScreensManager.PlayAsKing();
            }
            else
            {
                ScreensManager.PlayAsAssassins();
            }
            ScreensManager.ResumeOnlineGame(game.GameID, game.MapId, game.RankedGame);
        }, () =>
        {
            ScreensManager.LeaveOnlineGame(game.GameID);
        });
    }

    void ShowTutorialInfoPopup()
    {
        // The blocking layer goes up with the popup; HideTutorialInfoPopup and OnBack take both
        // down together.
        blockingLayer.SetActive(true);
        tutorialInfoPopup.SetActive(true);
    }

    public void HideTutorialInfoPopup()
    {
        blockingLayer.SetActive(false);
        tutorialInfoPopup.SetActive(false);
    }

    void CheckForInvitation(object sender, ElapsedEventArgs e)
    {
        AskForInvitations();
    }

    public void OnPlayTestgameClick()
    {
        // Each offline mode sets MapSelection, a state in which invitation popups can still
        // appear.
        mainMenuState = EMainMenuState.MapSelection;
 		ShowMapSelectionPopup(GameManager.EGameMode.Cheat);
    }

    public void OnPlayPassNPlayClick()
    {
        mainMenuState = EMainMenuState.MapSelection;
        ShowMapSelectionPopup(GameManager.EGameMode.PassPlay);
    }

    public void On1PlayerGameTestClick()
    {
        mainMenuState = EMainMenuState.MapSelection;
        ShowMapSelectionPopup(GameManager.EGameMode.SingleTest);
    }

    public void StartFriendlyGame(NetworkManager.OnlineGameData onlineGameData)
    {
        // Takes the side opposite the one the game data marks: IsKing true leads to
        // PlayAsAssassins.
        if (onlineGameData.IsKing)
        {
            ScreensManager.PlayAsAssassins();
        }
        else
        {
            ScreensManager.PlayAsKing();
        }

        ScreensManager.StartNewFriendlyGame(onlineGameData.MapId, false);
    }

    public void On1PlayerGameClick()
    {
        mainMenuState = EMainMenuState.MapSelection;
		ShowMapSelectionPopup(GameManager.EGameMode.Single);
    }

    // Online Mode Click, connect/login -> pvp popup
    // Not connected -> login -> pvp popup
    // Not logged -> login -> pvp popup
    // Logged -> pvp popup
	public void OnPlayPvPClick()
    {
        // The state is set before the login check, so invitation popups stay suppressed while the
        // connection screen is up.
        mainMenuState = EMainMenuState.PvPLobby;
        OnScreenOpen();
        if (ScreensManager.IsLogged)
        {
            ShowMapSelectionPopup(GameManager.EGameMode.Multiplayer); 
        }
        else
        {
            ScreensManager.ShowConnectionScreen();
            // Subscribed after the connection screen, whose own login handler brings the menu back first.
            ScreensManager.onLoginSuccess += ShowMapSelectionAfterLogin;
        }       
    }

    /// <summary>
    /// Quick play: the map popup's online setup hands the map, side and ranked option to the search
    /// for a game of the other side, which may also take another map or side.
    /// </summary>
    public void OnQuickPlayClick()
    {
        mainMenuState = EMainMenuState.PvPLobby;
        OnScreenOpen();
        if (ScreensManager.IsLogged)
        {
            // The map popup is reused with the online setup. Cancelling goes through
            // OnCloseMapPopup, which resets the state to MainMenu.
            blockingLayer.SetActive(true);
            mapSelectPopup.Show(false);
            mapSelectPopup.SetupPanelForOnlinePlay(false, (mapID, isKing, ranked) => quickPlayPopup.Show(!isKing, mapID, true, ranked));
            mapSelectPopup.onCancel = OnCloseMapPopup;
        }
        else
        {
            ScreensManager.ShowConnectionScreen();
        }
    }

    public void CancelInvitation(long gameId)
    {
        ScreensManager.DeclineInvitation(gameId);
    }

    public void GetUserCustomData(Action<OnlineSaveData> onSucces)
    {
        ScreensManager.GetUserCustomData(onSucces);
    }

    public void JoinFriendsOnlineGame(long gameID, byte[] data)
    {
        ScreensManager.JoinOnlineGame(gameID, data, false);
    }

    public void OnPlayWithFriendClick()
    {
        mainMenuState = EMainMenuState.FriendsLobby;
        OnScreenOpen();
        if (ScreensManager.IsLogged)
        {
            AskForInvitations();
            ShowMapSelectionPopup(GameManager.EGameMode.MultiplayerFriendly);
        }
        else
        {
            ScreensManager.ShowConnectionScreen();
        }
    }

    public void RemoveShowingMapSelectionFromLoginSuccessEvent()
    {
        // Drops the pending login handler added by OnPlayPvPClick. Removing a delegate that is not
        // subscribed has no effect.
        ScreensManager.onLoginSuccess -= ShowMapSelectionAfterLogin;
    }

    private void ShowMapSelectionAfterLogin()
    {
        // Unsubscribes itself first, so it runs for one login only.
        ScreensManager.onLoginSuccess -= ShowMapSelectionAfterLogin;
        
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("game_setup", "click_pvp_button"); 
        
        OnScreenOpen();
        blockingLayer.SetActive(true);
        // Opens the lobby screen directly, like the Multiplayer case in ShowMapSelectionPopup.
        lobbyScreen.Show();
    }

    private void ShowMapSelectionPopup(GameManager.EGameMode gameMode)
    {
        OnScreenOpen();
        blockingLayer.SetActive(true);

        // Multiplayer uses the lobby screen instead of the map popup, so only the other modes show
        // the popup.
        if (gameMode != GameManager.EGameMode.Multiplayer)
        {
            mapSelectPopup.Show(false);
        }
       
        switch (gameMode)
        {
            case GameManager.EGameMode.Cheat:
                mapSelectPopup.SetupPanelForCheatPlay();
                break;
            case GameManager.EGameMode.Multiplayer:
                CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("lobby", "click_pvp_button");
				lobbyScreen.Show();
                ScreensManager.ShowLoadingIndicator(true);
                break;
            case GameManager.EGameMode.MultiplayerFriendly:
                CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("lobby", "click_play_with_friends_button");                
                // The friendly setup passes no callback, unlike quick play; cancelling routes to
                // OnCloseMapPopup.
                mapSelectPopup.SetupPanelForOnlinePlay(true, null);
                mapSelectPopup.onCancel = OnCloseMapPopup;
                break;
            case GameManager.EGameMode.PassPlay:
                CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("game_setup", "click_passandplay_button");
                mapSelectPopup.SetupPanelForPassAndPlay();
				break;
            case GameManager.EGameMode.SingleTest:
                CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("game_setup", "click_practice_button");
                mapSelectPopup.SetupPanelForSoloPlay(true);
                break;
            case GameManager.EGameMode.Single:
                CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("game_setup", "click_practice_button");
                mapSelectPopup.SetupPanelForSoloPlay(false);
                break;
			case GameManager.EGameMode.Tutorial1:
				Debug.LogError("Didn't set a mapSetupPopup for tutorial mode!");
				break;
        }
    }

    public void TutorialLaunched()
    {
        tutorialLaunched = true;
    }

    public void DeclineFriendsInvitation(long gameId)
    {
        ScreensManager.DeclineInvitation(gameId);
    }

    public void OnTestModesToggle(bool isOn)
    {
        foreach(var mode in testModesButtons)
        {
            // Shows or hides every test-mode button together, following the toggle.
            mode.gameObject.SetActive(isOn);
        }
    }

    public void OnCloseMapPopup()
    {
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close");

        blockingLayer.SetActive(false);
        // Hides both the map popup and the lobby screen because either may be the open one, and
        // resets the state so invitation prompts resume.
        mapSelectPopup.Hide();
        lobbyScreen.Hide(true);
        mainMenuState = EMainMenuState.MainMenu;
    }

    public void OnSettingsClick()
    {
        OnScreenOpen();
        // Options still lets invitation prompts appear.
        mainMenuState = EMainMenuState.Options;
        blockingLayer.SetActive(true);
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("settings", "click_settings_button");
        settingsPopup.Show();
    }

    public void OnBackToMainMenu()
    {
        mainCharactersController.HideAll();
        mainMenuContent.SetActive(true);
    }

    public void OnConnectBtn()
    {
        ScreensManager.TryToLogin();
    }

    void OnPopupHide()
    {
        blockingLayer.SetActive(false);
    }

    public void OnBack()
    {
        // Menu content is restored up front; the quit branch at the end sets it again from the
        // prompt's new state.
        mainMenuContent.SetActive(true);
        mainCharactersController.HideAll();

        // Checks run in a fixed order, and only the first open overlay closes per back press.
        if (crossPromoOpened)
        {
            return;
        }

        if (opponentsDataPanel.isActiveAndEnabled)
        {
            opponentsDataPanel.Hide();
            return;
        }

		if (leaderboardController.isActiveAndEnabled)
		{
			leaderboardController.Hide();
			return;
		}

        if (settingsPopup.isActiveAndEnabled)
        {
            blockingLayer.SetActive(false);
            settingsPopup.Hide();
            return;
        }

        if (creditsPopup.isActiveAndEnabled)
        {
            creditsPopup.OnClose();
            return;
        }

        if (mapSelectPopup.isActiveAndEnabled)
        {
            mapSelectPopup.OnCancel();
            return;
        }

		if (lobbyScreen.isActiveAndEnabled)
		{
			lobbyScreen.OnClose();
			return;          
		}
		
        if (tutorialInfoPopup.activeSelf)
        {
            blockingLayer.SetActive(false);
            tutorialInfoPopup.SetActive(false);
            return;
        }

        if(quickPlayPopup.isActiveAndEnabled)
        {
            blockingLayer.SetActive(false);
            quickPlayPopup.Cancel();
            return;
        }

        // No overlay is open, so toggle the quit prompt. If the prompt is closed: layer on, prompt
        // on, content off. If it is open: layer off, prompt off, content on. The content line
        // reads the flag after the toggle.
        blockingLayer.SetActive(!QuitPopup.activeSelf);
        QuitPopup.SetActive(!QuitPopup.activeSelf);
        mainMenuContent.SetActive(!QuitPopup.activeSelf);
    }

    public void PlayTutorial()
    {
        // Runs as a coroutine, so this object must stay active. If Hide deactivates it during the
        // wait, the coroutine stops and the tutorial does not start.
        StartCoroutine(StartTutorialWithFakeLoading());
    }

    IEnumerator StartTutorialWithFakeLoading()
    {
        ScreensManager.ShowLoadingIndicator(true);
        // A fixed one-second pause while the loading indicator is shown.
        yield return new WaitForSeconds(1.0f);
        
        ScreensManager.HideLoadingIndicator();
        AudioManager.instance.FadeToIngameMusic();
        ScreensManager.StartNewGameTutorial();
    }

    void CloseAllScreens()
    {
        // Hides every overlay and the blocking layer without checking which ones are open;
        // ShowInvitations uses it before switching to the friends flow.
        opponentsDataPanel.Hide();
        leaderboardController.Hide();
        blockingLayer.SetActive(false);
        settingsPopup.Hide();
        mapSelectPopup.Hide();
        lobbyScreen.Hide(true);
        tutorialInfoPopup.SetActive(false);
        quickPlayPopup.Hide();
    }

    public void ShowMapSelect(bool activateMapButtons)
    {
        mapSelectPopup.Show(activateMapButtons);
    }

    public void OnQuitYes()
    {
        Application.Quit();
    }

    public void OnQuitCancel()
    {
        // Reverses the quit branch of OnBack.
        mainMenuContent.SetActive(true);
        blockingLayer.SetActive(false);
        QuitPopup.SetActive(false);
    }

    public void OnCrossPromoOpen()
    {
        crossPromoOpened = true;

        // Logged with an empty property set.
        AmplitudeManager.LogEvent("CROSSPROMO_OPENED", new Dictionary<string, object>(), false);
    }

    public void OnCrossPromoClose()
    {
        crossPromoOpened = false;
    }

    public void OnButtonsAnimFinished()
    {
        animator.enabled = false;
    }

    #endregion
}
