/*
 * Sits between a CoreScript instance and the scene's screens: most public methods forward a call
 * either to core for connection, login, lobby and game-flow work, or to the HUD, tutorial HUD,
 * popup, main menu, connection screen and loading indicator. Results coming back from core or from
 * outside callers are re-raised through the public delegate fields and events declared here, which
 * other UI code subscribes to. Start has to run before anything else, because it puts the screens
 * in their menu state, wires core's buddy and invitation callbacks, and hooks the analytics
 * manager so that screen-display items become an Amplitude "SCREEN_DISPLAY" event. Most
 * game-launch methods follow one order: mark the loading indicator as in-game, leave the lobby,
 * hide every screen, reset the HUD for the game mode, then hand control to core. OnGameQuit walks
 * the way back, cleaning the HUD, telling core, and reopening the main menu.
 */
using RentaBex.CrossPromo.Plugin.Domain;
using AsmodeeNet.Foundation;
using AsmodeeNet.Network.DataSynchro;
using com.zenmerix.async;
using DG.Tweening;
using Microsoft.Win32.SafeHandles;
using SimpleEventBus.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;


/// <summary>
/// Every serialized reference below is used directly, without a null check, so each one must be
/// assigned in the inspector before Start runs.
/// </summary>
public class ScreensManager : MonoBehaviour
{

    [SerializeField]
    private CoreScript core;

    [SerializeField]
    private GameObject Background;

    [SerializeField]
    private MainMenu MainMenu;

    [SerializeField]
    private ConnectionScreen connectionScreen;

    [SerializeField]
    private GenericPopupScript genericPopup;

    [SerializeField]
    private HUD Hud;

    [SerializeField]
    private HUDTutorial HudTutorial;

    [SerializeField]
    private Transform highlightParent;

    [SerializeField]
    private LoadingIndicator loadingIndicator;

    /// <summary>
    /// Unlike the delegate fields that follow, this one has no empty default.
    /// OnAssassinSelectionComplete invokes it directly, so a handler must be attached before that
    /// call is made.
    /// </summary>
    public Action OnAllAssassinsSelected;

    /// <summary>
    /// Each of these public delegate fields starts as an empty anonymous delegate, so the
    /// forwarding methods can invoke them with no null check even when no UI has subscribed.
    /// Because they are fields rather than events, any caller can replace the whole invocation list
    /// with a plain assignment.
    /// </summary>
    public Action<List<NetworkManager.OnlineFriendData>> onBuddiesUpdated = delegate (List<NetworkManager.OnlineFriendData> a)
    {
    };

    public Action<com.zenmerix.async.GameCreatedRequest> onRecievedGameInvitation = delegate (com.zenmerix.async.GameCreatedRequest a)
    {
    };

    public Action<List<com.zenmerix.async.StatusReport>> onRecievedInvitationList = delegate (List<com.zenmerix.async.StatusReport> a)
    {
    };

    public Action<com.zenmerix.async.GameCreatedRequest> onCreatedInvitationalGame = delegate (com.zenmerix.async.GameCreatedRequest a)
    {
    };

    public Action<com.zenmerix.async.InvitationAnsweredRequest> onInvitationAnswered = delegate (com.zenmerix.async.InvitationAnsweredRequest a)
    {
    };

    public Action<List<NetworkManager.OnlineRank>> onRankingReceived = delegate (List<NetworkManager.OnlineRank> a)
    {
    };

    public Action<List<NetworkManager.OnlineFriendData>> onLobbyPlayersReceived = delegate (List<NetworkManager.OnlineFriendData> a)
    {
    };

    /// <summary>
    /// The three arguments are, in order, the clock value, whether it belongs to the local user,
    /// and whether the user plays the assassins, as passed on by OnOnlineUpdatePlayerClock.
    /// </summary>
    public Action<long, bool, bool> onUpdatePlayerClock = delegate (long a, bool b, bool c)
    {
    };

    /// <summary>
    /// Start attaches OnConnectionStatusChangedMethod here, so each invocation from outside also
    /// refreshes the cached currentConnectionState.
    /// </summary>
    public Action<NetworkManager.ConnectionState> OnConnectionStatusChanged = delegate (NetworkManager.ConnectionState a)
    {
    };

    /// <summary>
    /// Read from the HUD rather than from core, so it reflects whatever turn count the HUD last
    /// recorded.
    /// </summary>
    public int TurnNum => Hud.TurnNum;

    /// <summary>
    /// A cached copy that changes only when OnConnectionStatusChanged is invoked.
    /// GetConnectionState asks core directly instead, so the two can differ between notifications.
    /// </summary>
    public NetworkManager.ConnectionState currentConnectionState { get; private set; }

    public bool IsConnected => core.IsConnected;

    public bool IsAuthenticating => core.IsAuthenticating;

    public bool IsConnecting => core.IsConnecting;

    /// <summary>
    /// Apart from onLoginSuccess, these events start with no handler, which is why every raiser
    /// below either checks for null or goes through TryLaunchEvent.
    /// </summary>
    public event Action onConnected;

    public event Action<bool, bool> onDisconnectedFromServer;

    public event Action<string> onServerError;

    public event Action onEmailFound;

    public event Action onLoginFound;

    public event Action onEmailOrLoginNotFound;

    /// <summary>
    /// Starts with an empty handler, so it is non-null even before any UI subscribes.
    /// </summary>
    public event Action onLoginSuccess = () =>
     {
     };

    public event Action<string> onLoginFailed;

    public event Action onAccountCreated;

    public event Action<string> onAccountCreateError;

    public event Action onResetPasswordEmailSent;

    public event Action onLobbyEntered;

    public event Action onLobbyExited;

    public event Action<long> onGameCreated;

    public event Action<List<NetworkManager.OnlineGameData>> onGameListReceived;

    public event Action<List<NetworkManager.OnlineGameData>> onOngoingGameListReceived;

    public event Action<NetworkManager.OnlineGameData> onOnlineGameInProgressFound;

    public event Action<GameDetails> onPlayerJoinedOnlineGame;

    public event Action<bool> onOnlineGameStarted;

    public event Action onOnlineResumeGameReady;

    /// <summary>
    /// Queries core at call time instead of returning the cached currentConnectionState.
    /// </summary>
    public NetworkManager.ConnectionState GetConnectionState()
    {
        return this.core.GetConnectionState();
    }

    public void TryToConnectToServer()
    {
        core.TryToConnectServer();
    }

    public bool IsLogged => this.core.IsLogged;

    /// <summary>
    /// Passes the leaderboard name, period, count and start index to core unchanged. Results arrive
    /// only through the callback, not as a return value.
    /// </summary>
    public void GetScoresFromLeaderboard(string lb, string period, int count, int first, Action<RentaBex.Common.Plugin.Domain.ApiResponseUser[]> callback)
    {
        this.core.GetScoresFromLeaderboard(lb, period, count, first, callback);
    }

    /// <summary>
    /// Order matters here. The status cache is hooked first, all screens are hidden and then the
    /// main menu is shown in non-solo mode, and only after that are core's callbacks wired to the
    /// relay methods below.
    /// </summary>
    private void Start()
    {
        OnConnectionStatusChanged += OnConnectionStatusChangedMethod;
        HideAllScreens();
        ShowMainMenu(false);
        this.core.onBuddiesUpdated += OnBuddiesUpdated;
        this.core.onRecievedGameInvitation += OnRecievedGameInvitation;
        this.core.onRecievedInvitiationList += OnRecievedInvitationList;
        this.core.onCreatedInvitationalGame += OnCreatedInvitationalGame;
        // Assigned with = rather than +=, so this replaces whatever handler
        // core.onInvitationAnswered held before.
        this.core.onInvitationAnswered = OnInvitationAnswered;
        loadingIndicator.Init();

        // The handler is attached before the first SetCurrentScreen call. If that call raises
        // AnalyticsEvent, the boot screen is forwarded to Amplitude as well.
        AsmodeeNet.Foundation.CoreApplication.Instance.AnalyticsManager.AnalyticsEvent += OnAnalyticEvent;
        AsmodeeNet.Foundation.CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "app_boot");
    }

    /// <summary>
    /// Reshapes a screen-display analytics item into a flat parameter dictionary and logs it to
    /// Amplitude under one event name.
    /// </summary>
    private void OnAnalyticEvent(AnalyticsItem analyticsItem)
    {
        AnalyticsScreenDisplayItem sdi = analyticsItem as AnalyticsScreenDisplayItem;

        // These five screen-tracking keys are sent with every event. The keys that follow are
        // added only when the item carries a context.
        Dictionary<string, object> eventParams = new Dictionary<string, object>()
        {
            { "screen_previous", sdi.ScreenPrevious },
            { "screen_current", sdi.ScreenCurrent },
            { "screen_count", sdi.ScreenCount },
            { "screen_previous_nav_action", sdi.ScreenPreviousNavAction },
            { "time_screen_previous_sec", sdi.TimeScreenPreviousSec },
        };

        // The context count and every later key depend on Context being set. Without a context,
        // even a product or a tile position on the item is not reported.
        if(sdi.Context != null)
        {
            eventParams.Add("context", sdi.Context);
            eventParams.Add("screen_count_context", sdi.ScreenCountContext);

            if (sdi.Product != null)
            {
                // This is true only when a digital shop URL exists and the physical one is empty.
                // For example, digital "x" with physical "" gives TRUE, and both set gives FALSE.
                bool isDigital = (false == string.IsNullOrEmpty(sdi.Product.shop_digital_url)) && string.IsNullOrEmpty(sdi.Product.shop_physical_url);

                eventParams.Add("product_name", sdi.Product.name);
                eventParams.Add("is_digital", isDigital ? "TRUE" : "FALSE");
                // Reports the tile size as width and height joined by "x". For example, a tile 2
                // wide and 1 high gives "2x1".
                eventParams.Add("clicked_crosspromo_tile_size", string.Format("{0}x{1}", sdi.Product.tile.width, sdi.Product.tile.height));
            }
            if (!string.IsNullOrEmpty(sdi.ScreenCurrentSubscreen))
            {
                eventParams.Add("screen_current_subscreen", sdi.ScreenCurrentSubscreen);
            }
            // Vector2.zero serves as "no click recorded", so a tile clicked at exactly (0, 0) is
            // not reported either.
            if(sdi.ClickedCrosspromoTilePosXY != Vector2.zero)
            {
                // Joins the two coordinates with a dash. For example, x 3 and y 1 give "3-1".
                eventParams.Add("clicked_crosspromo_tile_position_xy", string.Format("{0}-{1}", sdi.ClickedCrosspromoTilePosXY.x, sdi.ClickedCrosspromoTilePosXY.y));
            }
        }

        AmplitudeManager.LogEvent("SCREEN_DISPLAY", eventParams);
    }

    /// <summary>
    /// Escape triggers one back action per key press. The first visible screen wins, checked in the
    /// order popup, HUD, connection screen, then main menu. The key is ignored while the loading
    /// indicator is active.
    /// </summary>
    private void Update()
    {
		if (Input.GetKeyDown(KeyCode.Escape) && !loadingIndicator.isActiveAndEnabled)
		{
			if (genericPopup.isActiveAndEnabled)
			{
				genericPopup.OnBack();
			}
			else if (Hud.gameObject.activeSelf)
			{
				Hud.OnBack();
			}
			else if (connectionScreen.isActiveAndEnabled)
			{
				connectionScreen.OnBack();
			}
            else if (MainMenu.gameObject.activeSelf)
            {
				MainMenu.OnBack();
			}
		}

	}

    /// <summary>
    /// forceShow is passed through unchanged, and its effect is decided by the loading indicator.
    /// </summary>
    public void ShowLoadingIndicator(bool forceShow = false)
    {
        loadingIndicator.Show(forceShow);
    }

    public void HideLoadingIndicator()
    {
        loadingIndicator.Hide();
    }

    /// <summary>
    /// Returns the button the HUD creates so the caller can keep a reference to it.
    /// </summary>
    public ActionButtonScript ShowActionButton(ActionsRules.EActionType action, BaseTileScript tile, bool onCharacter, bool isSecond, int cost)
    {
        return Hud.ShowActionButton(action, tile, onCharacter, isSecond, cost);
    }

    public void HideActionButtons()
    {
        Hud.HideActionButtons();
    }

    /// <summary>
    /// The button texts are set after Show, so they override whatever labels Show leaves on the
    /// popup. This overload always uses the fixed "OK_BUTTON" and "CANCEL_BUTTON" strings.
    /// </summary>
    public void ShowPopup(string title, string message, bool oneButtonOnly, Action onBtnOK = null, Action onBtnCancel = null)
    {
        genericPopup.Show(title, message, oneButtonOnly, onBtnOK, onBtnCancel);
        genericPopup.SetOkButtonText("OK_BUTTON");
        genericPopup.SetCancelButtonText("CANCEL_BUTTON");
    }

    /// <summary>
    /// Always passes false for oneButtonOnly, so this overload shows both buttons with
    /// caller-supplied texts.
    /// </summary>
    public void ShowPopup(string title, string message, string btnOkText, string btnCancelText, Action onBtnOK = null, Action onBtnCancel = null)
    {
        genericPopup.Show(title, message, false, onBtnOK, onBtnCancel);
        genericPopup.SetOkButtonText(btnOkText);
        genericPopup.SetCancelButtonText(btnCancelText);
    }

    /// <summary>
    /// Bound to core in Start, and relays the answer to the public onInvitationAnswered field.
    /// </summary>
    private void OnInvitationAnswered(InvitationAnsweredRequest answer)
    {
        onInvitationAnswered(answer);
    }

    public void SendChatMessage(string msg)
    {
        core.SendChatMessage(msg);
    }

    public void CreateInvitationGame(int mapId, bool isKing, byte[] myData, int friendsID)
    {
        this.core.CreateInvitationGame(mapId, isKing, myData, friendsID);
    }

    public void GetSpecifiedUserData(int id, Action<RentaBex.Common.Plugin.Domain.OnlineSaveData> onReceivedData)
    {
        this.core.GetSpecifiedUserData(id, onReceivedData);
    }

    public void AskForInvitations()
    {
        this.core.AskForInvitations();
    }

    public void ShowCameraTutorial()
    {
        this.Hud.ShowCameraTutorial();
    }

    public void LeaveOnlineGame()
    {
        this.core.LeaveOnlineGame();
    }

    public void LeaveOnlineGame(long gameId)
    {
        core.LeaveOnlineGame(gameId);
    }

    /// <summary>
    /// The null check covers the public field having been set to null from outside, which would
    /// otherwise make the invocation throw.
    /// </summary>
    private void OnBuddiesUpdated(List<NetworkManager.OnlineFriendData> data)
    {
        if (onBuddiesUpdated != null)
        {
            this.onBuddiesUpdated(data);
        }
    }

    private void OnRecievedGameInvitation(com.zenmerix.async.GameCreatedRequest invitation)
    {
        this.onRecievedGameInvitation(invitation);
    }

    private void OnRecievedInvitationList(List<com.zenmerix.async.StatusReport> reports)
    {
        this.onRecievedInvitationList(reports);
    }

    private void OnCreatedInvitationalGame(com.zenmerix.async.GameCreatedRequest request)
    {
        this.onCreatedInvitationalGame(request);
    }

    public void AcceptFriendsInvitation(long gameId)
    {
        this.core.AcceptFriendsInvitation(gameId);
    }

    /// <summary>
    /// The only place currentConnectionState is written.
    /// </summary>
    private void OnConnectionStatusChangedMethod(NetworkManager.ConnectionState state)
    {
        currentConnectionState = state;
    }

    public void ShowConnectionScreen()
    {
        connectionScreen.Show();
    }

    /// <summary>
    /// Routes through the connection screen, not core, so the screen can supply whatever
    /// credentials it holds.
    /// </summary>
    public void TryToLogin()
    {
        connectionScreen.TryToConnect();
    }

    public void RemoveShowingMapSelectionFromLoginSuccessEvent()
    {
        MainMenu.RemoveShowingMapSelectionFromLoginSuccessEvent();
    }
    
    public void ShowTutorialArrow(BaseTileScript markerTile)
    {
        this.Hud.ShowTutorialArrow(markerTile);
    }

    /// <summary>
    /// The tutorial message is hidden first so it does not stay on screen behind the popup. Each
    /// highlight is then reparented or drawn under highlightParent, and a null list skips
    /// highlighting.
    /// </summary>
    public void ShowTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> continueAfterClosePopup, string _topTextKey, string _middleTextKey, List<TutorialHighlight> _objectsToHighlight)
    {
        HudTutorial.HideTutorialMessage();
        Hud.ShowTutorialPopup(nextGameState, continueAfterClosePopup, _topTextKey, _middleTextKey, _objectsToHighlight);

        if (_objectsToHighlight != null)
        {
            foreach (var _highlight in _objectsToHighlight)
            {
                _highlight.Highlight(highlightParent.transform);
            }
        }




    }

    public void ShowPassAndPlayTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> continueAfterClosePopup, string _topTextKey, string _middleTextKey, bool doNotShowAgain)
    {
        Hud.ShowPassAndPlayTutorialPopup(nextGameState, continueAfterClosePopup, _topTextKey, _middleTextKey, doNotShowAgain);
    }

    public List<NetworkManager.OnlineFriendData> GetFriends()
    {
        return core.GetFriends();
    }

    public void AddFriend(int id, Action callback)
    {
        core.AddFriend(id, callback);
    }

    /// <summary>
    /// Makes the same core call as SetPlayAsAssassins.
    /// </summary>
    public void PlayAsAssassins()
    {
        core.PlayAsAssassins();
    }

    /// <summary>
    /// Makes the same core call as SetPlayAsKing. StartNewGameTutorial relies on it to fix the role
    /// before core starts the tutorial.
    /// </summary>
    public void PlayAsKing()
    {
        core.PlayAsKing();
    }
    
    public void GetUserCustomData(Action<RentaBex.Common.Plugin.Domain.OnlineSaveData> onSucces)
    {
        core.GetUserCustomData(onSucces);
    }

    public void GetPlayerOnlineRank(Action<NetworkManager.OnlineRank> callback)
    {
        core.GetPlayerOnlineRank(callback);
    }

    public void GetPlayerOnlineRankByID(int playerID, Action<NetworkManager.OnlineRank> callback)
    {
        core.GetPlayerOnlineRankByID(playerID, callback);
    }

    public void PlayAIOnly()
    {
        core.PlayAiOnly();
    }

    private void ShowBackground()
    {
        Background.SetActive(true);
    }

    public void SetPlayAsAssassins()
    {
        core.PlayAsAssassins();
    }

    public void SetPlayAsKing()
    {
        core.PlayAsKing();
    }

    public void CreateAccount(string email, string password, bool newsletter, string login)
    {
        core.CreateAccount(email, password, newsletter, login);
    }

    private void HideBackground()
    {
        Background.SetActive(false);
    }

    /// <summary>
    /// Marks the loading indicator as not in-game, so later indicator behaviour follows the menu
    /// context. isSoloMode is passed straight to MainMenu.Show.
    /// </summary>
    private void ShowMainMenu(bool isSoloMode)
    {
        loadingIndicator.Enable();
        ShowBackground();
        MainMenu.Show(isSoloMode);

        loadingIndicator.IsIngame = false;
    }

    /// <summary>
    /// Leaves the connection screen and the loading indicator untouched, so callers that need those
    /// hidden must do it separately.
    /// </summary>
    private void HideAllScreens()
    {
        HideBackground();
        MainMenu.Hide();
        Hud.Hide();
        HudTutorial.Hide();
        genericPopup.Hide();
    }

    /// <summary>
    /// Only logs out through core. ConnectionLogout also notifies the main menu first.
    /// </summary>
    public void DisconnectScalable()
    {
        core.Logout();
    }

    public void GetOnlineRanking()
    {
        core.GetOnlineRanking();
    }

    /// <summary>
    /// Unlike the other launch methods, it neither sets IsIngame nor leaves the lobby before
    /// starting.
    /// </summary>
    public void StartNewGameCheat(int mapId)
    {
        loadingIndicator.Disable();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Cheat);
        core.StartNewGameCheat(mapId);
    }

    public void RemoveFriend(int opponentsId, Action callback)
    {
        core.RemoveFriend(opponentsId, callback);
    }

    public void ShowWaitingPopup(bool waitingForKing)
    {
        Hud.ShowWaitingPopup(waitingForKing);
    }

    public void HideWaitingPopup()
    {
        Hud.HideWaitingPopup();
    }

    public void HideAssassinsSelectionPopup()
    {
        Hud.HideAssassinsSelectionPopup();
    }

    public void HideKingStartPosPopup()
    {
        Hud.HideKingStartPosPopup();
    }

    public void ShowPlayersPanels(GameManager.EGameMode mode, bool userTurn)
    {
        Hud.ShowBothPanels(mode, userTurn);
    }

    /// <summary>
    /// Shared launch order: flag the indicator as in-game and disable it, leave the lobby, hide all
    /// screens, and reset the HUD for the mode. Only then does core start the game, so the HUD is
    /// ready for core's first callbacks.
    /// </summary>
    public void StartNewGameSingle(int mapId)
    {
        loadingIndicator.IsIngame = true;
        loadingIndicator.Disable();

        ExitLobby();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Single);
        core.StartGameSingle(mapId);
    }

    public void StartNewGameSingleTest(int mapId)
    {
        loadingIndicator.IsIngame = true;
        loadingIndicator.Disable();

        ExitLobby();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.SingleTest);
        core.StartGameSingleTest(mapId);
    }

    public void StartNewGamePassAndPlay(int mapId)
    {
        loadingIndicator.IsIngame = true;
        loadingIndicator.Disable();

        ExitLobby();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.PassPlay);
        core.StartNewGamePassAndPlay(mapId);
    }

    /// <summary>
    /// Unlike the single and pass-and-play launches, it does not disable the loading indicator, so
    /// the indicator stays usable while the online game is set up.
    /// </summary>
    public void StartNewGameMultiplayer(int mapId, bool isRanked)
    {
        loadingIndicator.IsIngame = true;

        ExitLobby();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Multiplayer);
        core.StartNewGameMultiplayer(mapId, isRanked);
    }

    public void StartNewFriendlyGame(int mapID, bool isInviteSender)
    {
        loadingIndicator.IsIngame = true;

        ExitLobby();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Multiplayer);
        core.StartNewFriendlyGame(mapID, isInviteSender);
    }

    /// <summary>
    /// The king role is set on core before anything else. The main menu is told about the tutorial
    /// before it is hidden with the other screens.
    /// </summary>
    public void StartNewGameTutorial()
    {
        PlayAsKing();
        loadingIndicator.IsIngame = true;
        loadingIndicator.Disable();
        ExitLobby();
        MainMenu.TutorialLaunched();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Tutorial1);

        core.StartNewGameTutorial();
    }

    /// <summary>
    /// Sets the assassins role and skips ExitLobby, so it can be entered straight from the first
    /// tutorial through OnSecondTutorialEnter.
    /// </summary>
    public void StartSecondTutorial()
    {
        loadingIndicator.IsIngame = true;
        PlayAsAssassins();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Tutorial2);

        core.StartSecondTutorial();
    }

    public void OnChooseAssassins(bool isMultiplayer)
    {
        Hud.ShowSelectAssassinsPopup(isMultiplayer);
    }

    public void OnChooseKingStartPos(bool isMultiplayer)
    {
        Hud.ShowChooseKingStartPosPopup(isMultiplayer);
    }

    public void OnAssassinSelected(int selectedNum, bool completed)
    {
        Hud.UpdateAssassinsSelectionPopupTokens(selectedNum, completed);
    }

    /// <summary>
    /// HUD overlays and state are cleared before core is told about the quit. Screens are then
    /// hidden, the analytics screen is set to the main menu with a quit action, and the menu
    /// reopens in the requested solo mode.
    /// </summary>
    public void OnGameQuit(bool isNetworkError, bool shouldSendAmplitudeEvent, bool isSoloMode)
    {
        Hud.HideWaitingPopup();
        Hud.HideChoosingTimer();
        Hud.HideInterstitialMessage();
        Hud.Cleanup();

        Hud.HideChangedRolePopup();
        core.OnGameQuit(isNetworkError, shouldSendAmplitudeEvent);
        HideAllScreens();

        AsmodeeNet.Foundation.CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_game_quit");
        ShowMainMenu(isSoloMode);
    }

    /// <summary>
    /// Ends the first tutorial on core, with no network error and no Amplitude event, and goes
    /// straight into the second tutorial. It skips HUD cleanup, the changed-role popup and the main
    /// menu.
    /// </summary>
    public void OnSecondTutorialEnter()
    {
        Hud.HideWaitingPopup();
        Hud.HideChoosingTimer();
        Hud.HideInterstitialMessage();
        core.OnGameQuit(false, false);
        HideAllScreens();
        StartSecondTutorial();
    }

    public void OnEndTurn()
    {
        core.OnEndTurn();
    }

    /// <summary>
    /// Counts the current round as still left. For example, round 1 of 10 gives 10 and round 10 of
    /// 10 gives 1. Any role other than Assassins takes the king branch.
    /// </summary>
    public void OnNewTurn(GameManager.EGameMode mode, GameManager.EPlayerRole role, int roundNr, int totalRounds, bool userTurn, bool kingWounded)
    {
        int roundsLeft = totalRounds - roundNr + 1;

        if (role == GameManager.EPlayerRole.Assassins)
        {
            Hud.StartAssassinsTurn(mode, userTurn, roundsLeft);
        }
        else
        {
            Hud.StartKingTurn(mode, userTurn, roundsLeft, kingWounded);
        }

        UpdateDeckUI(roundNr, totalRounds);
    }

    public void UpdateDeckUI(int roundNr, int totalRounds)
    {
        Hud.UpdateDeckUI(roundNr, totalRounds);
    }

    public void OnPause(bool truePause = false)
    {
        core.OnPause(truePause);
    }

    public void OnUnPause()
    {
        core.OnUnPause();
    }

    /// <summary>
    /// With no actions left, the end-turn confirmation runs as a coroutine on this component, so it
    /// stops if this object is deactivated, and any tutorial message is hidden. With actions left,
    /// the HUD is unlocked only outside tutorials, so tutorial steps keep whatever lock state they
    /// set.
    /// </summary>
    public void OnActionCompleted(bool canDoMoreActions, bool isTutorial, bool isTutorialVeryFirstStep)
    {
        if (!canDoMoreActions)
        {
            base.StartCoroutine(Hud.ShowEndTurnConfirmation(isTutorial, isTutorialVeryFirstStep));
            HudTutorial.HideTutorialMessage();
        }
        else if (!isTutorial)
        {
            Hud.Unlock();
        }
    }

    /// <summary>
    /// Invokes OnAllAssassinsSelected with no null check.
    /// </summary>
    public void OnAssassinSelectionComplete()
    {
        OnAllAssassinsSelected();
    }

    public void UpdateActionCard(ActionCard card)
    {
        Hud.UpdateActionCardUI(card);
    }

    public void RestoreActionPoints(ActionCard actionCard, bool secondTutorialStart)
    {
        this.Hud.RestoreActionPoints(actionCard, secondTutorialStart);
    }

    public void ClearActionPoints(bool kingSide)
    {
        Hud.ClearActionPoints(kingSide);
    }

    public void OnKillKnight()
    {
        Hud.OnKillKnight();
    }

    public void OnKillAssassin()
    {
    }

    public void OnRevealAssassin(bool isPassAndPlay)
    {
        this.Hud.OnRevealAssassin(isPassAndPlay);
    }

    public void OnHitKing()
    {
        Hud.OnHitKing();
    }

    public void OnCharacterSelected(BaseCharacterScript character)
    {
        Hud.OnCharacterSelected(character);
    }

    /// <summary>
    /// Locks the HUD while a character moves. Unlocking happens elsewhere, for example through
    /// OnActionCompleted or ResumeHUD.
    /// </summary>
    public void OnStartMoving()
    {
        Hud.Lock();
    }

    public void OnFinishMoving()
    {
    }

    public void OnStartPositionConfirmed()
    {
        core.OnStartPositionConfirmed();
    }

    public void OnStartPositionChanged()
    {
        Hud.OnStartPositionChanged();
    }

    public void OnTurnNotificationFinished()
    {
        core.OnTurnNotificationFinished();
    }

    public void OnGameReady(GameManager.EGameMode gameMode, bool playAsAssassins)
    {
        Hud.OnReadyToPlay(gameMode, playAsAssassins);
    }

    public void OnGameStartConfirmed()
    {
        core.OnGameStartConfirmed();
    }

    /// <summary>
    /// The tutorial overlay is hidden and the loading indicator disabled before the HUD shows the
    /// result.
    /// </summary>
    public void OnGameFinished(GameManager.EGameFinishedReason reason, GameStats gameStats)
    {
        HudTutorial.Hide();
        loadingIndicator.Disable();
        Hud.OnGameFinished(reason, gameStats);
    }

    public void RefreshAssassinsTokens(bool show)
    {
        core.RefreshAssassinsTokens(show);
    }

    /// <summary>
    /// A camera tutorial also opens the HUD's camera tutorial. Highlights are attached under
    /// highlightParent as in ShowTutorialPopup, and a null list skips them.
    /// </summary>
    public void ShowTutorialMessage(string message, bool isTapToContinue, bool isCameraTutorial, bool withBlocker, List<TutorialHighlight> objectsToHighlight)
    {
        HudTutorial.ShowTutorialMessage(message, isTapToContinue, isCameraTutorial, withBlocker, objectsToHighlight);

        if (isCameraTutorial)
        {
            Hud.ShowCameraTutorial();
        }

        if (objectsToHighlight != null)
        {
            foreach (var highlight in objectsToHighlight)
            {
                highlight.Highlight(highlightParent.transform);
            }
        }
    }

    public void HideTutorialMessage()
    {
        HudTutorial.HideTutorialMessage();
    }

    public NetworkManager.OnlineFriendData GetOpponent()
    {
        return core.GetOpponent();
    }

    public void LoadPlayerAvatar(UnityEngine.UI.Image image)
    {
        core.LoadPlayerAvatar(image);
    }

    public void GetUserDetails(long playerID, Action<NetworkManager.OnlineFriendData> callback)
    {
        core.GetUserDetails(playerID, callback);
    }

    public void LoadOpponentAvatar(UnityEngine.UI.Image image)
    {
        core.LoadOpponentAvatar(image);
    }

    public void ConnectionSearchForEmailOrLogin(string loginOrEmail)
    {
        core.SearchForLoginOrEmail(loginOrEmail);
    }

    public void ConnectionLogin(string password)
    {
        core.Login(password);
    }

    /// <summary>
    /// Forwards the app id and session ticket unchanged, and the login result comes back through
    /// OnLoginSuccess or OnLoginFailed.
    /// </summary>
    public void ConnectionLoginWithSteam(uint steamAppID, string SteamSessionTicket)
    {
        core.LoginWithSteam(steamAppID, SteamSessionTicket);
    }

    public void LinkAccountWithSteam(string steamUserID)
    {
        core.LinkAccountWithSteam(steamUserID);
    }

    public void UnlinkAccount(string steamUserID)
    {
        core.UnlinkSteamAccount(steamUserID);
    }

    public void UpdateChoosingTimer(int time)
    {
        Hud.UpdateChoosingTimer(time);
    }

    /// <summary>
    /// The main menu is notified before core logs out, so the menu updates first.
    /// </summary>
    public void ConnectionLogout()
    {
        this.MainMenu.OnLogout();
        this.core.Logout();
    }
    
    public string GetLoggedPlayerName()
    {
        return core.GetLoggedPlayerName();
    }

    public NetworkManager.OnlineFriendData GetCurrentUser()
    {
        return core.GetCurrentUser();
    }

    public void GetPlayerGames()
    {
        core.GetPlayerGames();
    }

    public string GetOpponentsName()
    {
        return core.GetOpponentsName();
    }

    public void EnterLobby()
    {
        core.EnterLobby();
    }

    public void ExitLobby()
    {
        core.ExitLobby();
    }

    public void SubscribeToObservableGames(bool subscribe)
    {
        core.SubscribeToObservableGames(subscribe);
    }

    /// <summary>
    /// Only resumes on core, leaving screens, lobby and HUD as they are. The overload below also
    /// prepares the UI.
    /// </summary>
    public void ResumeOnlineGame()
    {
        core.ResumeGameMultiplayer();
    }

    /// <summary>
    /// Follows the same UI preparation order as StartNewGameMultiplayer before core resumes the
    /// given game.
    /// </summary>
    public void ResumeOnlineGame(long gameID, int mapId, bool isRanked)
    {
        loadingIndicator.IsIngame = true;

        ExitLobby();
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Multiplayer);
        core.ResumeGameMultiplayer(gameID, mapId, isRanked);
    }

    /// <summary>
    /// Unlike ResumeOnlineGame, it does not leave the lobby before preparing the HUD.
    /// </summary>
    public void StartResumeOnlineGame(int mapId)
    {
        loadingIndicator.IsIngame = true;
        HideAllScreens();
        Hud.OnNewGame(GameManager.EGameMode.Multiplayer);
        core.StartResumeGameMultiplayer(mapId);
    }

    public void CreateOnlineGame(int mapId, bool isKing, byte[] user_data, bool isRanked)
    {
        core.CreateOnlineGame(mapId, isKing, user_data, isRanked);
    }

    /// <summary>
    /// joinedGameWithDefferentSetup defaults to false and is passed to core unchanged.
    /// </summary>
    public void JoinOnlineGame(long gameID, byte[] user_data, bool joinedGameWithDefferentSetup = false)
    {
        core.JoinOnlineGame(gameID, user_data, joinedGameWithDefferentSetup);
    }

    public void ResetPassword()
    {
        core.ResetPassword();
    }

    /// <summary>
    /// This and the other public On* methods below are entry points that outside callers invoke to
    /// raise the matching event or delegate here.
    /// </summary>
    public void OnConnected()
    {
        TryLaunchEvent(this.onConnected);
    }

    public void OnDisconnectedFromServer(bool internetConnected, bool isLoggedIn)
    {
        if (this.onDisconnectedFromServer != null)
        {
            this.onDisconnectedFromServer(internetConnected, isLoggedIn);
        }
    }

    public void OnChoosingTimerEnable(int startTime)
    {
        this.Hud.ShowChoosingTimer(startTime);
    }

    public void ShowChangedRolePopup(bool assassins, bool map1, int timeLimit)
    {
        this.Hud.ShowChangedRolePopup(assassins, map1, timeLimit);
    }

    public void OnChoosingTimerDisable()
    {
        this.Hud.HideChoosingTimer();
    }

    public void OnEmailFound()
    {
        TryLaunchEvent(this.onEmailFound);
    }

    public void OnLoginFound()
    {
        TryLaunchEvent(this.onLoginFound);
    }

    public void OnOnlinePlayerJoinedGame(com.zenmerix.async.GameDetails gamedetails)
    {
        if (this.onPlayerJoinedOnlineGame != null)
        {
            this.onPlayerJoinedOnlineGame(gamedetails);
        }
    }

    public void OnOnlineGameStarted(bool isRanked)
    {
        if (this.onOnlineGameStarted != null)
        {
            this.onOnlineGameStarted(isRanked);
        }
    }

    public void OnAllAssassinsRevealed()
    {
        Hud.OnAllAssassinsRevealed();
    }

    public void OnLoginOrEmailNotFound()
    {
        TryLaunchEvent(this.onEmailOrLoginNotFound);
    }

    public void OnLoginSuccess()
    {
        Debug.Log("screensmanager - login success");
        TryLaunchEvent(this.onLoginSuccess);
    }

    public void OnLoginFailed(string error)
    {
        if (this.onLoginFailed != null)
        {
            this.onLoginFailed(error);
        }
    }

    public void OnLobbyEntered()
    {
        TryLaunchEvent(this.onLobbyEntered);
    }

    public void OnLobbyExited()
    {
        TryLaunchEvent(this.onLobbyExited);
    }

    public void OnOnlineGameInProgressFound(NetworkManager.OnlineGameData game)
    {
        if (this.onOnlineGameInProgressFound != null)
        {
            this.onOnlineGameInProgressFound(game);
        }
    }

    public void OnServerError(string errorMsg)
    {
        if (this.onServerError != null)
        {
            this.onServerError(errorMsg);
        }
    }

    public void OnOnlineGameCreated(long gameId)
    {
        if (this.onGameCreated != null)
        {
            this.onGameCreated(gameId);
        }
    }

    public void OnOnlineGameListReceived(List<NetworkManager.OnlineGameData> games)
    {
        if (this.onGameListReceived != null)
        {
            this.onGameListReceived(games);
        }
    }

    public void OnOnlineOngoingGameListReceived(List<NetworkManager.OnlineGameData> gameList)
    {
        if (this.onOngoingGameListReceived != null)
        {
            this.onOngoingGameListReceived(gameList);
        }
    }

    /// <summary>
    /// The loading indicator is hidden before subscribers are notified, so their handlers run with
    /// it already gone.
    /// </summary>
    public void OnOnlineResumeGameReady()
    {
        HideLoadingIndicator();
        if (onOnlineResumeGameReady != null)
        {
            onOnlineResumeGameReady();
        }
    }

    /// <summary>
    /// The event is passed in as a value, so the null check and the call use the same snapshot of
    /// its handler list. A null value means no one has subscribed, and the call is then skipped.
    /// </summary>
    void TryLaunchEvent(Action eventAction)
    {
        if (eventAction != null)
        {
            eventAction();
        }
    }

    public void OnIngamePopupOpen()
    {
        core.OnIngamePopupOpen();
    }

    public void OnAIChosenAssassinsPosInOnline()
    {
        Hud.OnAIChosenAssassinsPosInOnline();
    }

    public void OnIngamePopupClosed()
    {
        core.OnIngamePopupClosed();
    }

    public void DisableVisualsForKingSelection()
    {
        Hud.DisableVisualsForKingSelection();
    }

    public void MarkAITurn()
    {
        Hud.MarkAITurn();
    }

    public void OnAccountCreated()
    {
        TryLaunchEvent(this.onAccountCreated);
    }

    public void OnAccountCreateError(string error)
    {
        if (this.onAccountCreateError != null)
        {
            this.onAccountCreateError(error);
        }
    }

    public void OnResetPasswordEmailSent()
    {
        TryLaunchEvent(this.onResetPasswordEmailSent);
    }
    
    public void StartAI()
    {
        this.core.StartAI();
    }

    public void RemoveMovementPoints(bool assassinsSide, int cost, bool kingMovement)
    {
        Hud.RemoveMovementPoints(assassinsSide, cost, kingMovement);
    }

    public void RemoveShackles()
    {
        Hud.RemoveShackles();
    }

    /// <summary>
    /// Unlocks the HUD on the user's turn and locks it otherwise, so input is blocked while the
    /// opponent or AI plays.
    /// </summary>
    public void ResumeHUD(bool isUserTurn)
    {
        if (isUserTurn)
        {
            Hud.Unlock();
        }
        else
        {
            Hud.Lock();
        }
    }
    
    public void DeclineInvitation(long gameID)
    {
        core.DeclineInvitation(gameID);
    }

    public void LobbyLeaveGame(long gameID)
    {
        core.LobbyLeaveGame(gameID);
    }

    public void LobbyLeaveGame()
    {
        core.LobbyLeaveGame();
    }

    public void LeaveSyncGame()
    {
        core.LeaveSyncGame();
    }

    public void OnChatMessageReceived(string msg)
    {
        Hud.OnChatMessageReceived(msg);
    }

    /// <summary>
    /// These three relays invoke their delegate fields with no null check, relying on the empty
    /// defaults set at declaration.
    /// </summary>
    public void OnOnlineRankingReceived(List<NetworkManager.OnlineRank> ranks)
    {
        onRankingReceived(ranks);
    }

    public void OnLobbyPlayersReceived(List<NetworkManager.OnlineFriendData> players)
    {
        onLobbyPlayersReceived(players);
    }

    public void OnOnlineUpdatePlayerClock(long playerClock, bool isUserClock, bool isUserAssassin)
    {
        onUpdatePlayerClock(playerClock, isUserClock, isUserAssassin);
    }

    public void ContinueOnlineGameWithAI()
    {
        Hud.ContinueOnlineGameWithAI();
    }
}
