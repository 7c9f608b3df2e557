/*
 * Connects the game logic, the screens and the network layer, so that none of them has to know
 * about the others. Awake finds the network manager in the scene and registers this instance with
 * it. Start then subscribes handlers to events from all three managers. Outgoing moves go through
 * the Send methods, which do nothing unless isOnlineGame is set. Incoming network events become
 * queued online actions on the game manager or calls into the screens. The isOnlineGame flag is
 * set by the start and resume methods, cleared on quit or when the AI takes over, and set again
 * when the opponent rejoins; it also decides whether a match-stop analytics event is logged at
 * once or handed to AmplitudeManager.StoreMatchStopEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using com.zenmerix.async;
using UnityEngine;

/// <summary>
/// Start relies on Awake having already replaced networkManager, and Unity runs every Awake before
/// any Start.
/// </summary>
public class CoreScript : MonoBehaviour
{
	/// <summary>
	/// This event has no default delegate, so OnBuddiesUpdated checks it for null before raising
	/// it.
	/// </summary>
	public Action<List<NetworkManager.OnlineFriendData>> onBuddiesUpdated;
	/// <summary>
	/// This event also has no default delegate, and OnRecievedInvitationList raises it without a
	/// null check, so something must subscribe before the network layer delivers an invitation
	/// list.
	/// </summary>
	public Action<List<StatusReport>> onRecievedInvitiationList;

	/// <summary>
	/// The game manager, like the screens manager below, is used from Start onward, so it must be
	/// assigned in the inspector.
	/// </summary>
	[SerializeField]
	private GameManager gameManager;
	[SerializeField]
	private ScreensManager screensManager;
	/// <summary>
	/// Awake overwrites any inspector value here with the component found on the scene object named
	/// "NetworkManager".
	/// </summary>
	[SerializeField]
	private NetworkManager networkManager;

	/// <summary>
	/// Gates every Send method that checks it, and picks between storing and logging the match-stop
	/// event. It is true only between an online start or resume and a quit or AI takeover.
	/// </summary>
	private bool isOnlineGame;

	/// <summary>
	/// These three events, unlike the two above, start as empty delegates, so they can be raised
	/// without a null check.
	/// </summary>
	public Action<GameCreatedRequest> onRecievedGameInvitation = delegate { };
	public Action<GameCreatedRequest> onCreatedInvitationalGame = delegate { };
	public Action<InvitationAnsweredRequest> onInvitationAnswered = delegate { };

	public bool IsOnlineGame
	{
		get
		{
			return isOnlineGame;
		}
	}

	public bool IsConnected
	{
		get
		{
			return networkManager.IsConnected;
		}
	}

	public bool IsAuthenticating
	{
		get
		{
			return networkManager.IsAuthenticating;
		}
	}

	public bool IsConnecting
	{
		get
		{
			return networkManager.IsConnecting;
		}
	}

	public bool IsLogged
	{
		get
		{
			return networkManager.IsLoggedIn;
		}
	}

	void Awake()
	{
		// GameObject.Find only returns active objects. If none named "NetworkManager" exists, the
		// next line throws a NullReferenceException.
		var networkManagerGO = GameObject.Find("NetworkManager");

		networkManager = networkManagerGO.GetComponent<NetworkManager>();
		// Passes this instance to the network manager before any of the network events are
		// subscribed in Start.
		networkManager.SetCore(this);

		// The seed is the millisecond part of the current local time, so it is always a value from
		// 0 to 999.
		UnityEngine.Random.InitState(DateTime.Now.Millisecond);
	}

	void Start()
	{
		// Handlers are added with += here and are not removed anywhere in this class.
		gameManager.OnPlayerRevealedAllAssassins += OnAllAssassinsRevealed;
		gameManager.OnWaitingForOnlinePlayer += OnWaitingForOnlinePlayer;

		gameManager.OnSendActionCard += SendActionCard;
		gameManager.OnNewTurn		+= OnNewTurn;

		screensManager.OnAllAssassinsSelected += OnAssassinSelectionComplete;

		// The network subscriptions below mostly forward to the screens for account, lobby and UI
		// events, or to the game manager for in-match events.
		networkManager.onConnectionStatusChanged		+= OnConnectionStatusChangedMethod;
		networkManager.onConnected 						+= OnConnected;
		networkManager.onDisconnected 					+= OnDisconnectedFromServer;
		networkManager.onEmailFound 					+= OnEmailFound;
		networkManager.onLoginFound 					+= OnLoginFound;
		networkManager.onError 							+= OnServerError;
		networkManager.onEmailOrLoginNotFound 			+= OnLoginOrEmailNotFound;
		networkManager.onLoginSuccess 					+= OnLoginSuccess;
		networkManager.onLoginFailed 					+= OnLoginFailed;
		networkManager.onAccountCreated 				+= OnAccountCreated;
		networkManager.onAccountCreateError 			+= OnAccountCreateError;
		networkManager.onResetPasswordEmailSent 		+= OnResetPasswordEmailSent;
		networkManager.onLobbyEntered 					+= OnLobbyEntered;
		networkManager.onLobbyExited 					+= OnLobbyExited;
		networkManager.onGameCreated 					+= OnOnlineGameCreated;
		networkManager.onGameListReceived 				+= OnOnlineGameListReceived;
		networkManager.onLobbyPlayersReceived 			+= OnLobbyPlayersReceived;
		networkManager.onOngoingGameListReceived 		+= OnOnlineOngoingGameListReceived;
		networkManager.onPlayerJoined 					+= OnOnlinePlayerJoinedGame;
		networkManager.onGameStarted 					+= OnOnlineGameStarted;
		networkManager.onOpponentDisconnected 			+= OnOnlineOpponentDisconnected;
		networkManager.onPlayerTimeout 					+= OnOnlineTimeout;
		networkManager.onOpponentBackToGame				+= OnOnlineOpponentRejoin;
		networkManager.onGameInProgressFound 			+= OnOnlineGameInProgressFound;
		networkManager.onResumeGameReady 				+= OnOnlineResumeGameReady;
		networkManager.ActionRequired 					+= OnOnlineActionRequired;
		networkManager.onUpdatePlayerClock 				+= OnOnlineUpdatePlayerClock;
		networkManager.CitizensReceived 				+= OnCitizensReceived;
		networkManager.onDeckReceived					+= OnOnlineDeckReceived;
		networkManager.AssassinsChosen 					+= OnAssassinsChoosenReceived;
		networkManager.KingStartPositionChosen 			+= OnKingStartPosChosenReceived;
		networkManager.NewActionCardEvent 				+= OnOnlineNewActionCard;
		networkManager.EndTurnEvent 					+= OnOnlineEndTurn;
		networkManager.CharacterMoveEvent 				+= OnOnlineCharacterMove;
		networkManager.CitizenCapturedEvent 			+= OnOnlineCitizenCaptured;
		networkManager.CitizenPushedEvent 				+= OnOnlineCitizensPushed;
		networkManager.AssassinRevealedEvent 			+= OnOnlineAssassinRevealed;
		networkManager.CharacterKilledEvent 			+= OnOnlineCharacterKilled;
		networkManager.KingEscapeEvent					+= OnOnlineKingEscape;
		networkManager.GameFinishedEvent 				+= OnOnlineGameFinished;
		networkManager.onBuddiesUpdated 				+= OnBuddiesUpdated;
		networkManager.onRecievedInvitiationList		+= OnRecievedInvitationList;
		networkManager.onInvitationAnswered				+= OnInvitationAnswered;
		networkManager.onChatMessageReceived			+= OnChatMessageReceived;
		networkManager.onRankingReceived				+= OnOnlineRankingReceived;
	}

	public NetworkManager.ConnectionState GetConnectionState()
	{
		return networkManager.GetConnectionState();
	}

	/// <summary>
	/// Returns the button the screens manager creates, so the caller can keep and use it.
	/// </summary>
	public ActionButtonScript ShowActionButton(ActionsRules.EActionType action, BaseTileScript tile, bool onCharacter, bool isSecond, int cost)
	{
		return screensManager.ShowActionButton(action, tile, onCharacter, isSecond, cost);
	}

	public void HideActionButtons()
	{
		screensManager.HideActionButtons();
	}

	private void OnInvitationAnswered(InvitationAnsweredRequest answer)
	{
		// Safe to call with no subscribers, because the event starts as an empty delegate.
		onInvitationAnswered(answer);
	}

	private void OnRecievedGameInvitation(GameCreatedRequest invitation)
	{
		screensManager.onRecievedGameInvitation(invitation);
	}

	private void OnRecievedInvitationList(List<StatusReport> reports)
	{
		onRecievedInvitiationList(reports);
	}

	public void AskForInvitations()
	{
		networkManager.AskForInvitations ();
	}

	public void CreateInvitationGame(int mapId, bool isKing, byte[] myData, int friendsID)
	{
		networkManager.CreateInvitationGame (mapId, isKing, myData, friendsID);
	}

	public void GetSpecifiedUserData(int id, Action<RentaBex.Common.Plugin.Domain.OnlineSaveData> onReceivedData)
	{
		networkManager.GetSpecifiedUserData (id, onReceivedData);
	}

	private void OnBuddiesUpdated(List<NetworkManager.OnlineFriendData> buddies)
	{
		// Without this check, raising the event with no subscribers would throw.
		if(onBuddiesUpdated != null)
			onBuddiesUpdated(buddies);
	}

	public void GetScoresFromLeaderboard(string lb, string period, int count, int first, Action<RentaBex.Common.Plugin.Domain.ApiResponseUser[]> callback = null)
	{
		networkManager.GetScoresFromLeaderboard(lb, period, count, first, callback);
	}

    public void GetOnlineRanking()
    {
        networkManager.GetRanking();
    }

	public void GetPlayerGames()
	{
		networkManager.GetPlayerGames();
	}

	public void AcceptFriendsInvitation(long gameId)
	{
		networkManager.AcceptFriendsInvitation (gameId);
	}

	public NetworkManager.OnlineFriendData GetOpponent()
	{
		return networkManager.GetOpponent ();
	}

	public void ShowTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> continueAfterClosePopup, string _topTextKey, string _middleTextKey, List<TutorialHighlight> _objectsToHighlight)
	{
		screensManager.ShowTutorialPopup (nextGameState, continueAfterClosePopup, _topTextKey, _middleTextKey, _objectsToHighlight);
	}

	public void ShowPassAndPlayTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState, List<TutorialHighlight>> continueAfterClosePopup, string _topTextKey, string _middleTextKey, bool doNotShowAgain)
	{
		screensManager.ShowPassAndPlayTutorialPopup (nextGameState, continueAfterClosePopup, _topTextKey, _middleTextKey, doNotShowAgain);
	}

	public void ShowTutorialArrow(BaseTileScript markerTile)
	{
		screensManager.ShowTutorialArrow (markerTile);
	}

	public void TryToConnectServer()
	{
		networkManager.TryToConnectServer();
	}

	void OnConnectionStatusChangedMethod(NetworkManager.ConnectionState state)
	{
		screensManager.OnConnectionStatusChanged(state);
	}

	public List<NetworkManager.OnlineFriendData> GetFriends()
	{
		return networkManager.GetBuddies();
	}


	public void AddFriend(int id, Action callback)
	{
		networkManager.AddFriend(id, callback);
	}

	// ################################ START NEW GAME ACTIONS ################################ //
	public void StartNewGameCheat(int mapId)
	{
		// Unlike the other start methods, this creates no game ID and sends no start-match
		// analytics event.
		isOnlineGame = false;
		gameManager.SetMap(mapId);
		gameManager.StartGameCheat();
	}

	public void GetUserCustomData(Action<RentaBex.Common.Plugin.Domain.OnlineSaveData> onSucces)
	{
		networkManager.GetUserCustomData(onSucces);
	}

	public void GetPlayerOnlineRank(Action<NetworkManager.OnlineRank> callback)
	{
		networkManager.GetPlayerRank(callback);
	}

	public void GetPlayerOnlineRankByID(int playerID, Action<NetworkManager.OnlineRank> callback)
	{
		networkManager.GetPlayerRankByID(playerID, callback);
	}

	public void ShowCameraTutorial()
	{
		screensManager.ShowCameraTutorial ();
	}

	public void StartGameSingle(int mapId)
	{
		// Each local mode generates its own session ID, while the online modes use the server's
		// game ID.
		var gameID = CreateGameID();
		// The analytics event is sent before the map is set and the game starts, so the faction it
		// records is whatever gameManager.IsUserKing reports at this moment.
		SendAmplitudeStartMatchEvent(GameManager.EGameMode.Single, mapId, false, gameID);
		isOnlineGame = false;
		gameManager.SetMap(mapId);
		gameManager.StartGameSingle(gameID);
	}

	public void StartGameSingleTest(int mapId)
	{
		// This is the same as StartGameSingle except that no start-match analytics event is sent.
		var gameID = CreateGameID();
		isOnlineGame = false;
		gameManager.SetMap(mapId);
		gameManager.StartGameSingleTest(gameID);
	}

	public void CreateAccount(string email, string password, bool newsletter, string login)
	{
		networkManager.CreateAccount(email, password, newsletter, login);
	}

	/// <summary>
	/// The ID is the device id followed by the date and time to the second, each part padded. For
	/// example, 1:02:03 on 5 March 2024 gives "20240305010203". IDs from the same device can still
	/// collide within the same second.
	/// </summary>
	public static string CreateGameID()
	{
		// The device ID comes first, so IDs made on different devices differ in their prefix even
		// when they are made in the same second.
		string devID = AmplitudeManager.GetDeviceID();
		DateTime currenTime = DateTime.Now;
		// DateTime.Now is local time and "HH" is the 24-hour clock, so the suffix follows the
		// device clock and time zone.
		string dateAsString = currenTime.ToString("yyyyMMddHHmmss");
		return devID + dateAsString;
	}

	public void StartNewGamePassAndPlay(int mapId)
	{
		var gameID = CreateGameID();
		SendAmplitudeStartMatchEvent(GameManager.EGameMode.PassPlay, mapId, false, gameID);
		isOnlineGame = false;
		gameManager.SetMap(mapId);
		gameManager.StartGamePassAndPlay(gameID);
	}

	public void StartNewGameMultiplayer(int mapId, bool isRanked)
	{
		// The session ID is the network manager's current game ID as a string, so the analytics
		// event and the game manager both refer to the server's game.
		SendAmplitudeStartMatchEvent(GameManager.EGameMode.Multiplayer, mapId, false, networkManager.GetCurrentGameID().ToString());
		// The flag is set before the game starts, so Send calls made while it starts already reach
		// the network.
		isOnlineGame = true;
		gameManager.SetMap(mapId);
		gameManager.StartGameMultiplayer(networkManager.GetCurrentGameID().ToString(), isRanked);
	}

	public void StartNewFriendlyGame(int mapID, bool isInviteSender)
	{
		// isInviteSender is passed to analytics only; the game manager does not receive it.
		SendAmplitudeStartMatchEvent(GameManager.EGameMode.MultiplayerFriendly, mapID, isInviteSender, networkManager.GetCurrentGameID().ToString());
		isOnlineGame = true;
		gameManager.SetMap(mapID);
		gameManager.StartFriendlyGame(networkManager.GetCurrentGameID().ToString());
	}

	void SendAmplitudeStartMatchEvent(GameManager.EGameMode mode, int mapID, bool isInviter, string gameID)
	{
		// The faction is read from the game manager at call time. Anything that is not the king is
		// reported as Assassins.
		GameManager.EPlayerRole role = gameManager.IsUserKing ? GameManager.EPlayerRole.King : GameManager.EPlayerRole.Assassins;

		// Map ID 0 is recorded as "Calamity Market" and any other ID as "Shadow Alleys". For
		// example, map 1 gives "Shadow Alleys", and the tutorial passes 0 even though it loads map
		// 2.
		var eventData = new AmplitudeMathcStartEvent()
			{
				MapId = mapID == 0 ? "Calamity Market" : "Shadow Alleys",
				Mode = mode,
				PlayerFaction = role,
				SessionId = gameID,
				IsInviter = isInviter
			};

		eventData.LogEvent();
	}

	public void ResumeGameMultiplayer()
	{
		// This only sends the rejoin request. Unlike the overload below, it sets neither
		// isOnlineGame nor the map.
		networkManager.RejoinGame();
	}

	public void ResumeGameMultiplayer(long gameId, int mapId, bool isRanked)
	{
		// The rejoin request goes out first. The local flag, the map and the game manager's resume
		// follow, using the same ID as a string.
		networkManager.RejoinGame(gameId);

		isOnlineGame = true;
		gameManager.SetMap(mapId);
		gameManager.StartResumeGameMultiplayer(gameId.ToString(), isRanked);
	}
	// ########################################################################################## //

// #################### GAME ACTIONS ################### //
    public void RemoveFriend(int opponentsID, Action callback)
	{
		networkManager.RemoveFriend(opponentsID, callback);
	}

	public void SendChatMessage(string msg)
	{
		networkManager.SendChatMessage(msg);
	}

	public void ResetPassword()
	{
		networkManager.ResetPassword();
	}

	public void StartResumeGameMultiplayer(int mapId)
	{
		// Only prepares the local side. The player's role comes from the network manager, and any
		// role other than Assassins plays as the king.
		isOnlineGame = true;
		gameManager.SetMap(mapId);

		if(networkManager.GetLocalPlayerRole() == GameManager.EPlayerRole.Assassins)
		{
			gameManager.PlayAsAssassins();
		}
		else
		{
			gameManager.PlayAsKing();
		}
	}

	public void StartNewGameTutorial()
	{
		var gameID = CreateGameID();
		// The analytics event records map 0 while the board below is set to map 2.
		SendAmplitudeStartMatchEvent(GameManager.EGameMode.Tutorial1, 0, false, gameID);
		isOnlineGame = false;
		gameManager.SetMap(2);
		gameManager.StartGameTutorial(gameID);
	}

	public void StartSecondTutorial()
	{
		// No analytics event is sent and isOnlineGame is left unchanged, so the second tutorial
		// inherits the flag's current value.
		gameManager.SetMap(1);
		gameManager.StartSecondTutorial();
	}

	public void PlayAsAssassins()
	{
		gameManager.PlayAsAssassins();
	}

	public void PlayAsKing()
	{
		gameManager.PlayAsKing();
	}

	public void PlayAiOnly()
	{
		gameManager.PlayAIOnly();
	}

	public void OnChooseAssassins(bool playerIsAssassin, bool isMultiplayerGame)
	{
		// Only the assassins player gets the selection screen. For the king this call does
		// nothing.
		if(playerIsAssassin)
		{
			screensManager.OnChooseAssassins(isMultiplayerGame);
		}
	}

	public void OnChooseKingStartPos(bool isMultiplayer)
	{
		screensManager.OnChooseKingStartPos(isMultiplayer);
	}

	public void OnAssassinSelected(int selectedNum, bool completed)
	{
		screensManager.OnAssassinSelected(selectedNum, completed);
	}

	/// <summary>
	/// Steps run in this order: leave the network game, report analytics, quit locally, then clear
	/// the flag. The flag is cleared last so that each branch above still sees the mode of the game
	/// being quit.
	/// </summary>
	public void OnGameQuit(bool isNetworkError, bool shouldSendEvent)
	{
		if (isOnlineGame)
		{
			networkManager.LeaveGame ();
		}

		if (shouldSendEvent)
		{
			// Stats and turn number are read before QuitGame runs. Both Elo fields are set to -1.
			var matchStopEvent = new AmplitudeMatchStopEvent
				{ 	SessionEndReason = isNetworkError ? AmplitudeMatchStopReason.NetworkError : AmplitudeMatchStopReason.QuitInGame,
					GameStats = gameManager.GameStats, 
					TurnNum = gameManager.TurnNum,
					EloScoreEnd = -1,
					EloScoreStart = -1
				};

			// An online stop event is handed to AmplitudeManager.StoreMatchStopEvent, while an
			// offline one is logged at once.
			if (isOnlineGame)
			{
				AmplitudeManager.StoreMatchStopEvent(matchStopEvent);
			}
			else
			{
				matchStopEvent.LogEvent();
			}
		}

		gameManager.QuitGame ();

		isOnlineGame = false;
	}

	public void LeaveOnlineGame()
	{
		networkManager.LeaveGame();
	}

	public void LeaveOnlineGame(long gameId)
	{
		networkManager.LeaveGame(gameId);
	}

	void OnAssassinSelectionComplete()
	{
		// Wait a moment before sending the assassins so that they don't move at the same time that the new action card is being sent
		if(isOnlineGame)
			StartCoroutine(SendAssassinsDelayed(1.75f));

		// The local completion runs at once; only the network send waits, and only in online
		// games.
		gameManager.AssassinSelectionComplete(false);
	}

	/// <summary>
	/// The selected assassins are read when the wait ends, not when the coroutine starts. The
	/// coroutine stops if this object is disabled or destroyed first.
	/// </summary>
	private IEnumerator SendAssassinsDelayed(float delay)
	{
		yield return new WaitForSeconds(delay);

		networkManager.SendAssassinsChosen(gameManager.GetSelectedAssassins());
	}

	void OnNewTurn(GameManager.EGameMode mode, GameManager.EPlayerRole role, int[] turnsInfo, bool[] userTurnAndKingStatus)
	{
		// Both arrays must have at least two entries. The first two of each are unpacked into
		// separate arguments, and a shorter array throws an IndexOutOfRangeException.
		screensManager.OnNewTurn(mode, role, turnsInfo[0], turnsInfo[1], userTurnAndKingStatus[0], userTurnAndKingStatus[1]);
	}

	public void OnHitKing()
	{
		screensManager.OnHitKing();
	}

	public void UpdateDeck(int roundNr, int totalRounds)
	{
		screensManager.UpdateDeckUI(roundNr, totalRounds);
	}

	public void OnPause(bool truePause)
	{
		gameManager.OnPause(truePause);
	}

	public void OnUnPause()
	{
		gameManager.OnUnPause();
	}

	public void OnActionCompleted(bool canDoMoreActions, bool isTutorial, bool isTutorialVeryFirstStep = false)
	{
		screensManager.OnActionCompleted(canDoMoreActions, isTutorial, isTutorialVeryFirstStep);
	}

	public void OnEndTurn()
	{
		if(isOnlineGame)
		{
			// The board state is captured and sent before the local EndTurn runs, so the opponent
			// receives the state as it was when the turn ended.
			networkManager.SendEndTurn(gameManager.GetBoardState(), gameManager.IsUserKing, false);
		}

		gameManager.EndTurn(false);
	}

	public void EndTurnOnlineAI()
	{
	}

	public void UpdateActionCard(ActionCard card)
	{
		screensManager.UpdateActionCard(card);
	}

	public void RestoreActionPoints(ActionCard actionCard, bool secondTutorialStart = false)
	{
		screensManager.RestoreActionPoints(actionCard, secondTutorialStart);
	}

	public void ClearActionPoints(bool kingSide)
	{
		screensManager.ClearActionPoints(kingSide);
	}
// #################################################### //

// UI events
	public void OnKillKnight()
	{
		screensManager.OnKillKnight();
	}

	public void OnKillAssassin()
	{
		screensManager.OnKillAssassin();
	}

	public void OnCharacterSelected(BaseCharacterScript character)
	{
		screensManager.OnCharacterSelected(character);
	}

	public void OnStartMoving()
	{
		screensManager.OnStartMoving();
	}

	public void OnFinishMoving()
	{
		screensManager.OnFinishMoving();
	}

	public void OnStartPositionConfirmed()
	{
		// The network is told first. The local confirmation then passes -1, whereas a position
		// received from the opponent passes its real ID to the same method (see
		// OnKingStartPosChosenReceived).
		if(isOnlineGame)
		{
			SendKingStartPosition();
		}

		gameManager.OnStartPositionConfirmed(-1);
	}

	public void OnStartPositionChanged()
	{
		screensManager.OnStartPositionChanged();
	}

	public void OnRevealAssassin()
	{
		screensManager.OnRevealAssassin(gameManager.IsPassAndPlayMode);
	}

	public void OnGameReady(GameManager.EGameMode gameMode, bool playAsAssassins)
	{
		screensManager.OnGameReady(gameMode, playAsAssassins);
	}

	public void OnGameStartConfirmed()
	{
		gameManager.OnStartGameConfirmed();
	}

	public void OnGameFinished(GameManager.EGameFinishedReason reason, bool shouldSend, bool playerWon, bool isRanked, GameStats gameStats, int gameTurn)
	{
		// The result is sent only for online games, and only when the caller asks. The screen
		// update and analytics below always run.
		if(isOnlineGame && shouldSend)
		{
			SendGameFinished(reason, playerWon, isRanked);
		}
		screensManager.OnGameFinished (reason, gameStats);

		// Saved user data is updated only for ranked online games, using the player's faction from
		// the stats and whether they won.
		if(isOnlineGame && isRanked)
		{
			networkManager.UpdateUserCustomData(gameStats.PlayerRole == GameManager.EPlayerRole.Assassins, playerWon);
		}

		AmplitudeMatchStopReason endReason;
		// Pass-and-play has no single local winner, so the reason is mapped to a side. For
		// example, KingEscape or AssassinsDead gives PassAndPlayKingWon, and every other reason
		// gives PassAndPlayAssassinsWon. Other modes use playerWon.
		if (gameStats.IsPassNPlay)
		{
			if (reason == GameManager.EGameFinishedReason.AssassinsDead || reason == GameManager.EGameFinishedReason.KingEscape)
			{
				endReason = AmplitudeMatchStopReason.PassAndPlayKingWon;
			}
			else
			{
				endReason = AmplitudeMatchStopReason.PassAndPlayAssassinsWon;
			}
		}
		else
		{
			endReason = playerWon ? AmplitudeMatchStopReason.Victory : AmplitudeMatchStopReason.Defeat;
		}

		// Unlike the quit path, this event also carries the finish reason. Both Elo fields are -1
		// here as well.
		var matchStopEvent = new AmplitudeMatchStopEvent
			{ 	SessionEndReason = endReason,
				GameStats = gameStats, 
				TurnNum = gameTurn,
				GameFinishReason = reason,
				EloScoreEnd = -1,
				EloScoreStart = -1
			};

		if (isOnlineGame)
		{
			AmplitudeManager.StoreMatchStopEvent(matchStopEvent);
		}
		else
		{
			matchStopEvent.LogEvent();
		}
	}

	public void RefreshAssassinsTokens(bool show)
	{
		gameManager.RefreshAssassinsTokens(show);
	}

	void OnAllAssassinsRevealed()
	{
		screensManager.OnAllAssassinsRevealed();
	}

	public void UpdateChoosingTimer(int time)
	{
		screensManager.UpdateChoosingTimer(time);
	}

	public void DisableVisualsForKingSelection()
	{
		screensManager.DisableVisualsForKingSelection();
	}

	public void ShowTutorialMessage(string message, bool isTapToContinue, bool isCameraTutorial, bool withBlocker, List<TutorialHighlight> objectsToHighlight)
	{
		screensManager.ShowTutorialMessage(message, isTapToContinue, isCameraTutorial,withBlocker, objectsToHighlight);
	}

	public void OnTurnNotificationFinished()
	{
		gameManager.OnNewRoundReady();
	}

	public void HideTutorialMessage()
	{
		screensManager.HideTutorialMessage();
	}

	public void MarkAITurn()
	{
		screensManager.MarkAITurn();
	}

	public void RemoveMovementPoints(bool assassinsSide, int cost, bool kingMovement = false)
	{
		// A cost of zero or less leaves the movement points display unchanged.
		if(cost > 0)
		{
			screensManager.RemoveMovementPoints(assassinsSide, cost, kingMovement);
		}
	}

	public void RemoveShackles()
	{
		screensManager.RemoveShackles();
	}

	public void ShowLoadingIndicator()
	{
		// Always passes false to the screens manager's loading indicator.
		screensManager.ShowLoadingIndicator(false);
	}

	public void LoadPlayerAvatar(UnityEngine.UI.Image image)
	{
		networkManager.LoadPlayerAvatarAsync (image);
	}

	public void LoadOpponentAvatar(UnityEngine.UI.Image image)
	{
		networkManager.LoadOpponentAvatarAsync (image);
	}

	public void GetUserDetails(long playerID, Action<NetworkManager.OnlineFriendData> callback)
	{
		networkManager.GetUserDetails (playerID, callback);
	}

// ############################ NETWORK ACTIONS ########################### //
	public void SearchForLoginOrEmail(string loginOrEmail)
	{
		networkManager.SearchByLoginOrEmail(loginOrEmail);
	}

	public void Login(string password)
	{
		networkManager.Login(password);
	}

	public void LoginWithSteam(uint steamAppID, string steamSessionTicket)
	{
		networkManager.LoginWithSteam (steamAppID, steamSessionTicket);
	}

	public void Logout()
	{
		networkManager.Logout();
	}	

	public string GetLoggedPlayerName()
	{
		// Returns an empty string when no network manager is assigned; every other network call in
		// this class assumes it exists.
		return networkManager != null ? networkManager.GetLoggedPlayerName() : string.Empty;
	}

	public NetworkManager.OnlineFriendData GetCurrentUser()
	{	
		return networkManager.GetCurrentUser();
	}

	public void LinkAccountWithSteam(string steamUserID)
	{
		networkManager.LinkAccountWithSteam (steamUserID);
	}

	public void UnlinkSteamAccount(string steamUserID)
	{
		networkManager.UnlinkSteamAccount (steamUserID);
	}

	public string GetOpponentsName()
	{
		return networkManager.GetOpponentsName();
	}

	public void EnterLobby()
	{
		networkManager.EnterLobby ();
	}

	public void ExitLobby()
	{
		networkManager.ExitLobby ();
	}

	public void SubscribeToObservableGames(bool subscribe)
	{
		networkManager.SubscribeToObservableGames(subscribe);
	}

	public void SendKingStartPosition()
	{
		// This method does not check isOnlineGame itself. OnStartPositionConfirmed checks it
		// before calling.
		networkManager.SendKingStartPosition (gameManager.CurrentStartPosition);
	}

	public void JoinOnlineGame(long gameID, byte[] user_data, bool joinedGameWithDefferentSetup)
	{
		// The join request is sent first, then the game manager is told whether the joined game
		// uses a different setup.
		networkManager.JoinGame(gameID, user_data);
		gameManager.OnJoinedGameWithDifferentSetup(joinedGameWithDefferentSetup);
	}

	public void CreateOnlineGame(int mapId, bool isKing, byte[] user_data, bool isRanked)
	{
		networkManager.CreateGame(mapId, isKing, user_data, isRanked);
	}

	public void ForceSynchroOnlineGame()
	{
		networkManager.ForceSynchroGame();
	}

	void SendActionCard(int actionCardID, bool isAI)
	{
		// Subscribed to gameManager.OnSendActionCard in Start. Unlike the Send methods below, it
		// does not check isOnlineGame.
		networkManager.SendNewActionCard(actionCardID, isAI);
	}

	public void SendCharacterMoveOnline(BaseCharacterScript character, BaseTileScript destTile, int cost, bool isAI)
	{
		// Each of these Send methods is a no-op in offline games, so the game logic can call them
		// in every mode.
		if(isOnlineGame)
		{
			networkManager.SendCharacterMove(character, destTile, cost, isAI);
		}
	}
	
	public void SendCitizensOnline(List<int> citizensIds)
	{
		if(isOnlineGame)
		{
			networkManager.SendCitizens(citizensIds);
		}
	}

	public void SendDeck(List<int> actionCards)
	{
		if(isOnlineGame)
		{
			networkManager.SendDeck(actionCards);
		}
	}

	public void SendCitizenCapturedOnline(BaseCharacterScript knight, BaseCharacterScript citizen, int cost, bool isAI)
	{
		if(isOnlineGame)
		{
			networkManager.SendCaptureCitizen(knight, citizen, cost, isAI);
		}
	}

	public void SendPushCitizensOnline(BaseCharacterScript knight, ActionsRules.EPushDirection direction, int cost, bool isAI)
	{
		if(isOnlineGame)
		{
			networkManager.SendPushCitizens(knight, direction, cost, isAI);
		}
	}

	public void SendAssassinRevealed(BaseCharacterScript assassin, int cost, bool isAI)
	{
		if(isOnlineGame)
		{
			networkManager.SendAssassinRevealed(assassin, cost, isAI);
		}
	}

	public void SendCharacterKilled(BaseCharacterScript killer, BaseCharacterScript victim, int cost, bool isAI)
	{
		if(isOnlineGame)
		{
			networkManager.SendCharacterKilled(killer, victim, cost, isAI);
		}
	}

	public void SendKingEscape(BaseCharacterScript king, int cost)
	{
		if(isOnlineGame)
		{
			networkManager.SendKingEscape(king, cost);
		}
	}

	public void SendGameFinished(GameManager.EGameFinishedReason reason, bool playerWon, bool isRanked)
	{
		// The finish reason is sent first, then GameOver reports the local result. OnGameFinished
		// only calls this for online games.
		networkManager.SendGameFinished(reason);
		networkManager.GameOver(playerWon);
	}


	// UI Events
	void OnConnected()
	{
		screensManager.OnConnected();
	}

	void OnDisconnectedFromServer(bool internetConnected, bool isLoggedIn)
	{
		screensManager.OnDisconnectedFromServer(internetConnected, isLoggedIn);
	}

	void OnEmailFound()
	{
		screensManager.OnEmailFound();
	}

	void OnLoginFound()
	{
		screensManager.OnLoginFound();
	}

	void OnServerError(string errorMsg)
	{
		screensManager.OnServerError(errorMsg);
	}

	void OnLoginOrEmailNotFound()
	{
		screensManager.OnLoginOrEmailNotFound();
	}

	void OnAccountCreateError(string error)
	{
		screensManager.OnAccountCreateError(error);
	}

	void OnAccountCreated() 
	{
		screensManager.OnAccountCreated();
	}

	void OnResetPasswordEmailSent()
	{
		screensManager.OnResetPasswordEmailSent();
	}

	public void OnChoosingTimerEnable(int startTime)
	{
		screensManager.OnChoosingTimerEnable(startTime);
	}

	public void ShowChangedRolePopup(bool assassins, bool map1, int timeLimit)
	{
		screensManager.ShowChangedRolePopup(assassins, map1, timeLimit);
	}

	public void OnChoosingTimerDisable()
	{
		screensManager.OnChoosingTimerDisable();
	}

	void OnLoginSuccess()
	{
		Debug.Log("Core - login success");
		screensManager.OnLoginSuccess();
	}

	public void StartAI()
	{
		gameManager.StartAI();
	}

	void OnLoginFailed(string error)
	{
		screensManager.OnLoginFailed(error);
	}

	void OnLobbyEntered()
	{
		screensManager.OnLobbyEntered();
	}

	void OnLobbyExited()
	{
		screensManager.OnLobbyExited();
	}

	void OnOnlineGameCreated(long gameId)
	{
		screensManager.OnOnlineGameCreated(gameId);
	}

	void OnOnlineGameListReceived(List<NetworkManager.OnlineGameData> gameList)
	{
		screensManager.OnOnlineGameListReceived(gameList);
	}

	void OnOnlineOngoingGameListReceived(List<NetworkManager.OnlineGameData> gameList)
	{
		screensManager.OnOnlineOngoingGameListReceived(gameList);
	}

	public void LobbyLeaveGame(long gameID)
	{
		networkManager.LobbyLeaveGame(gameID);
	}

	public void LobbyLeaveGame()
	{
		networkManager.LobbyLeaveGame();
	}

	public void LeaveSyncGame()
	{
		networkManager.LeaveSyncGame();
	}

	public void DeclineInvitation(long gameID)
	{
		networkManager.DeclineInvitation(gameID);
	}

	void OnOnlinePlayerJoinedGame(GameDetails gameDetails)
	{
		screensManager.OnOnlinePlayerJoinedGame(gameDetails);
	}

	void OnLobbyPlayersReceived(List<NetworkManager.OnlineFriendData> players)
	{
		screensManager.OnLobbyPlayersReceived(players);
	}

	void OnOnlineGameStarted(bool isRanked)
	{
		screensManager.OnOnlineGameStarted(isRanked);
	}

	void OnOnlineUpdatePlayerClock(long playerClock, bool isUserClock)
	{
		// The screens also get the local player's faction, so they can tell which side's clock to
		// update.
		screensManager.OnOnlineUpdatePlayerClock(playerClock, isUserClock, gameManager.IsUserAssassins);
	}

	void OnKingStartPosChosenReceived(int positionID)
	{
		// The opponent's king position arrives from the network, so the waiting popup is closed
		// and the server's position ID is confirmed locally.
		screensManager.HideWaitingPopup();
		gameManager.OnStartPositionConfirmed(positionID);
	}

	public void HideWaitingPopup()
	{
		screensManager.HideWaitingPopup();
	}

	public void HideAssassinsSelectionPopup()
	{
		screensManager.HideAssassinsSelectionPopup();
	}

	public void HideKingStartPosPopup()
	{
		screensManager.HideKingStartPosPopup();
	}

	public void ShowPlayersPanels(GameManager.EGameMode mode, bool userTurn)
	{
		screensManager.ShowPlayersPanels(mode, userTurn);
	}

	void OnAssassinsChoosenReceived(List<Vector2> assassinsPos)
	{
		// The opponent's chosen assassin positions close the waiting popup and complete selection
		// on the online path, which takes board positions instead of the local selection.
		screensManager.HideWaitingPopup();
		gameManager.AssassinSelectionCompleteOnline(assassinsPos);
	}

	public void ResumeHUD(bool isUserTurn)
	{
		screensManager.ResumeHUD(isUserTurn);
	}

	void OnWaitingForOnlinePlayer(bool waitingForKing)
	{
		screensManager.ShowWaitingPopup(waitingForKing);
	}

	void OnOnlineNewActionCard(int actionCardID)
	{
		// Remote events below are passed to the game manager rather than run directly. Moves and
		// actions go through AddOnlineAction with board positions; their cost arguments are not
		// passed on.
		gameManager.SynchronizeActionCard(actionCardID);
	}

	void OnOnlineEndTurn(int[] boardState)
	{
		// The opponent's end of turn carries their board state, which is queued with the EndTurn
		// action.
		gameManager.AddOnlineAction(ActionsRules.EActionType.EndTurn, boardState);
	}

	public void OnIngamePopupOpen()
	{
		gameManager.OnIngamePopupOpen();
	}

	public void OnIngamePopupClosed()
	{
		gameManager.OnIngamePopupClosed();
	}

	public void OnAIChosenAssassinsPosInOnline()
	{
		// AI-chosen positions go through the same completion as a player's choice, including the
		// delayed network send in online games.
		OnAssassinSelectionComplete();
		screensManager.OnAIChosenAssassinsPosInOnline();
	}

	void OnOnlineCharacterMove(Vector2 startPos, Vector2 destPos, int cost)
	{
		gameManager.AddOnlineAction(ActionsRules.EActionType.Move, startPos, destPos);
	}

	void OnOnlineCitizenCaptured(Vector2 knightPos, Vector2 citizenPos, int cost)
	{
		gameManager.AddOnlineAction(ActionsRules.EActionType.Arrest, knightPos, citizenPos);
	}

	void OnOnlineCitizensPushed(Vector2 knightPos, ActionsRules.EPushDirection direction, int cost)
	{
		// The push direction decides which push action type is queued, via
		// ActionsRules.GetPushActionFromDirection.
		gameManager.AddOnlineAction(ActionsRules.GetPushActionFromDirection(direction), knightPos);
	}

	void OnOnlineCharacterKilled(Vector2 killerPos, Vector2 victimPos, int cost)
	{
		gameManager.AddOnlineAction(ActionsRules.EActionType.Kill, killerPos, victimPos);
	}

	void OnCitizensReceived(List<int> citizensIds)
	{
		gameManager.SynchronizeCitizens(citizensIds);
	}

	void OnOnlineDeckReceived(List<int> cardsIds)
	{
		gameManager.SynchronizeDeck(cardsIds);
	}

	void OnOnlineActionRequired()
	{
		gameManager.OnlineGameReady("");
	}

	void OnOnlineAssassinRevealed(Vector2 assassinPos, int cost)
	{
		gameManager.AddOnlineAction(ActionsRules.EActionType.RevealAssassin, assassinPos);
	}

	void OnOnlineKingEscape(Vector2 kingPos, int cost)
	{
		// A king escape is queued as an EnterCastle action at the king's position.
		gameManager.AddOnlineAction(ActionsRules.EActionType.EnterCastle, kingPos);
	}

	void OnOnlineGameFinished(GameManager.EGameFinishedReason reason)
	{
		gameManager.OnlineGameFinished(reason);
	}

	void OnOnlineTimeout()
	{
		gameManager.ForceGameFinish(false, GameManager.EGameFinishedReason.PlayerTimeout, false);
	}

	void OnOnlineOpponentDisconnected(NetworkManager.EOpponentLeftReason reason, bool shouldResume)
	{
		// Ignored unless this is a multiplayer game that is still online, so after an AI takeover
		// clears the flag, later disconnect events do nothing.
		if(!(gameManager.IsMultiplayerMode && isOnlineGame))
			return;

		screensManager.HideWaitingPopup();

		string messageKey = string.Empty;
		GameManager.EGameFinishedReason gameFinishReason;
		// Only Forfit maps to OpponentForfit; every other reason uses the timeout message and
		// OpponentTimeout.
		if(reason == NetworkManager.EOpponentLeftReason.Forfit)
		{
			messageKey = "ONLINE_FORFIT_CONTINUE_WITH_AI_MESSAGE";
			gameFinishReason = GameManager.EGameFinishedReason.OpponentForfit;
		}
		else
		{
			messageKey = "ONLINE_TIMEOUT_CONTINUE_WITH_AI_MESSAGE";
			gameFinishReason = GameManager.EGameFinishedReason.OpponentTimeout;
		}

		// The stop event is stored as a network error before the player chooses anything, using
		// the stats and turn reached so far.
		var matchStopEvent = new AmplitudeMatchStopEvent
			{ 	SessionEndReason = AmplitudeMatchStopReason.NetworkError,
				GameStats = gameManager.GameStats, 
				TurnNum = gameManager.TurnNum,
				EloScoreEnd = -1,
				EloScoreStart = -1
			};

		AmplitudeManager.StoreMatchStopEvent(matchStopEvent);

		// ShowPopup gets two callbacks. The first clears isOnlineGame so the gated Send methods
		// stop, then hands the opponent's side to the AI. The second ends the game with the reason
		// chosen above.
		screensManager.ShowPopup("ONLINE_CONTINUE_WITH_AI_HEADER", messageKey, false,

			() => {
				isOnlineGame = false;
				screensManager.ContinueOnlineGameWithAI();
				gameManager.ReplaceOpponentByAI();
			},

            () => {
				gameManager.ForceGameFinish(true, gameFinishReason, false);
			}
        );
    }

	/// <summary>
	/// The AI that took over for the opponent is turned off when they rejoin, and the moves are
	/// sent again.
	/// </summary>
	void OnOnlineOpponentRejoin()
	{
		// Setting the flag again turns the gated Send methods and the disconnect handler back on.
		isOnlineGame = true;
		gameManager.TurnOffOpponentAI();
	}

	void OnOnlineGameInProgressFound(NetworkManager.OnlineGameData game)
	{
		screensManager.OnOnlineGameInProgressFound(game);
	}

	void OnOnlineResumeGameReady(NetworkManager.EResumeStatus resumeStatus)
	{
		// A game the opponent is gone from is replayed too, so the choice to go on against the
		// computer is offered on the board as it was.
		if(resumeStatus != NetworkManager.EResumeStatus.PlayerTimeout)
		{
			// The flag is true during the replay only if there are no stored actions. While a
			// non-empty list is replayed it is false, so any gated Send call made during the
			// replay does nothing. It is set to true once the replay returns.
			isOnlineGame = networkManager.GameActions.Count == 0;
			gameManager.ResumeGameMultiplayer(networkManager.GameActions);
			isOnlineGame = true;
		}
		// GameOk and GameResync need nothing more than the replay. For example, PlayerTimeout
		// skips the replay above and ends the game through OnOnlineTimeout. Statuses not listed
		// here only reach the final screen call.
		if(resumeStatus != NetworkManager.EResumeStatus.GameOk && resumeStatus != NetworkManager.EResumeStatus.GameResync)
		{
			if(resumeStatus == NetworkManager.EResumeStatus.PlayerTimeout)
			{
				OnOnlineTimeout();
			}
			else if(resumeStatus == NetworkManager.EResumeStatus.OpponentLeft || resumeStatus == NetworkManager.EResumeStatus.OpponentTimeout)
			{
				// The resume path reuses the live-disconnect handling, so a resumed game whose
				// opponent is gone offers the same AI-or-finish choice. An opponent who left or
				// ran out of time maps to the timeout reason.
				OnOnlineOpponentDisconnected(NetworkManager.EOpponentLeftReason.Timeout, true);
			}
			else if(resumeStatus == NetworkManager.EResumeStatus.OpponentForfearted)
			{
				OnOnlineOpponentDisconnected(NetworkManager.EOpponentLeftReason.Forfit, true);
			}
		}

		// The screens are told the resume is ready in every case, after any follow-up popup has
		// been requested.
		screensManager.OnOnlineResumeGameReady();
	}

	void OnChatMessageReceived(string msg)
	{
		screensManager.OnChatMessageReceived(msg);
	}

	void OnOnlineRankingReceived(List<NetworkManager.OnlineRank> ranks)
	{
		screensManager.OnOnlineRankingReceived(ranks);
	}
}
