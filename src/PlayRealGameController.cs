/*
 * Connects the game's board logic to a turn-based server connection. Init wires each server event
 * to a handler here, and the handlers turn server payloads into calls on the public callback
 * fields that other game code subscribes to. An outgoing move is appended as an event to the
 * shared GameState log, the next-player order is set, and the whole state is committed to the
 * server and multicast to the other seats as a KAMessage. The canSend flag turns true when the
 * server asks this client to act and false after each send; setup sends made while it is false are
 * queued and replayed on the next action request. An incoming state is kept only when it has more
 * events than the local log, so the event count acts as the state's version.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using static ActionsRules;
using RentaBex.Common;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using com.zenmerix;
using com.zenmerix.async;
using RentaBex.PlayReal.Plugin.Network;
using RentaBex.PlayReal.Plugin.Domain.GameState;
using com.zenmerix.game.push;
using RentaBex.PlayReal.Plugin.Manager.Persistence;
using RentaBex.PlayReal.Plugin.Domain.Players;
using RentaBex.PlayReal.Plugin.Domain.GameConfiguration;
using KingAssassinsDTO.Message;
using KingAssassinsDTO.Events;
using KingAssassinsDTO;
using RentaBex.PlayReal.Plugin.Domain;
using RentaBex.PlayReal.Plugin.Utils;
using ProtoBuf.Meta;
using ProtoBuf;
using RentaBex.Common.Plugin.Utils;
using RentaBex.Common.Plugin.Utils.Extensions;

public class PlayRealGameController
{

    /// <summary>
    /// Assigned once in Init; every request in this class goes through it, so Init must run before
    /// any other member is used.
    /// </summary>
    private ServerConnection serverConnection;
    /// <summary>
    /// The shared event log plus next-player list; it is replaced wholesale whenever a newer server
    /// state or an incoming message arrives, so callers should not hold on to an old reference.
    /// </summary>
    public GameStateBase GameState { get; set; }
    /// <summary>
    /// Re-resolved by RefreshPlayerSeat and UpdateNextPlayer; stays null until the server reports a
    /// next player.
    /// </summary>
    public IPlayerSeat CurrentPlayer { get; set; }
    /// <summary>
    /// Holds at most one seat per server player id; RefreshPlayerSeat only adds missing ids and the
    /// replacement handler swaps a seat in place of the old one.
    /// </summary>
    public List<IPlayerSeat> PlayersSeats { get; set; }
    Persistence persistence;
    /// <summary>
    /// Last lobby list received, kept so JoinGame can look up a game's details by id.
    /// </summary>
    List<GameDetails> gamesDetails;
	/// <summary>
	/// False means the game is over or not started; IsGameOverOrGameOutcome reads it to drop
	/// presence, replacement, timeout and outcome events.
	/// </summary>
	bool gameStarted;
	/// <summary>
	/// True only between an action request from the server and the next send, which gates the setup
	/// sends that can be deferred.
	/// </summary>
	bool canSend;
	/// <summary>
	/// Set when a deferred setup event is queued, so the next action request replays the queue
	/// before granting a new turn.
	/// </summary>
	bool resendEventOnActionRequired;
	/// <summary>
	/// True from a rejoin until the next status report for the game, which then reports the resume
	/// status and does not raise the corrupted-state callback.
	/// </summary>
	bool resuming;
    /// <summary>
    /// Last game id passed to JoinGame or CreateGameDetails, used by RejoinGame() to rebuild
    /// details when persistence has none.
    /// </summary>
    long gameId;

	/// <summary>
	/// Sent as the game configuration's timeout in both CreateGame and CreateInvitationGame.
	/// </summary>
	const int GAME_TIMEOUT = 1500;
	/// <summary>
	/// Both the ping-check timer interval (10 × 1000 = 10000 ms) and the number of seconds without
	/// a ping reply that triggers a disconnect.
	/// </summary>
	const int SERVER_TIMEOUT = 10;
	/// <summary>
	/// Seconds between the state requests that KeepGameSynced issues.
	/// </summary>
	const int SYNC_GAME_REPEAT_TIME = 20;
    #region ScalableEvent

    bool scalableServerConnected;
    bool scalableServerAuthenticated;
    /// <summary>
    /// Written on each ping reply and compared by CheckPing; before the first reply it holds
    /// DateTime's default, which is far in the past.
    /// </summary>
    DateTime lastPingResponse;
    /// <summary>
    /// Created in Init, started after authentication and stopped on disconnect, so the ping check
    /// only runs for an authenticated session.
    /// </summary>
    System.Timers.Timer pingCheckTimer;

    public bool IsConnected => scalableServerConnected;
    public bool IsLoggedIn => scalableServerAuthenticated;
	/// <summary>
	/// Set when a status report brings a newer state outside a resume; the next incoming message is
	/// then ignored if it carries no more events than the state already adopted.
	/// </summary>
	bool gameJustSynchronized;

    /// <summary>
    /// Each callback starts as a no-op lambda, so handlers can invoke it without a null check;
    /// onLocalPlayerTimeout has no default and is null until assigned.
    /// </summary>
    public Action onConnected = () => { };
    public Action onDisconnected = () => { };
    public Action<AsyncConnectedRequest> onAuthenticated = (a) => { };
    public Action<string> onLoginFailed = (a) => { };

    public Action onLobbyEntered = () => { };
    public Action<long> onGameCreated = (a) => { };
    public Action<List<NetworkManager.OnlineGameData>> onGameListReceived = (a) => { };
    public Action<List<NetworkManager.OnlineFriendData>> onLobbbyPlayersReceived = (a) => { };
    public Action<List<NetworkManager.OnlineGameData>> onObservableGameListReceived = (a) => { };
    public Action<GameDetails> onPlayerJoined = (a) => { };
    public Action<bool> onGameStarted = (a) => { };
    public Action<NetworkManager.ConnectionState> onConnectionStatusChanged = (a) => { };

    public Action onActionRequired = () => { };
    public Action onLocalGameStateCorupted = () => { };

    public Action<List<int>> onCitizensReceived = (a) => { };
    public Action<List<int>> onDeckReceived = (a) => { };
    public Action<List<Vector2>> onAssassinsChosen = (a) => { };
    public Action<int> onKingStartPositionChosen = (a) => { };
    public Action<int> onNewActionCard = (a) => { };
    public Action<int[], bool> onEndTurn = (a, b) => { };
    public Action<Vector2, Vector2, int> onCharacterMove = (a, b, c) => { };
    public Action<Vector2, Vector2, int> onCitizenCaptured = (a, b, c) => { };
    public Action<Vector2, EPushDirection, int> onPushCitizens = (a, b, c) => { };
    public Action<Vector2, Vector2, int> onCharacterKilled = (a, b, c) => { };
    public Action<Vector2, int> onAssassinRevealed = (a, b) => { };
    public Action<Vector2, int> onKingEscape = (a, b) => { };
    public Action<GameManager.EGameFinishedReason> onGameFinished = (a) => { };
    public System.Action<List<NetworkManager.OnlineFriendData>> onRecievedBuddies = (a) => { };
    public System.Action<List<int>, List<int>> onBuddiesUpdated = (a, b) => { };

    public Action<List<StatusReport>> onRecievedInvitiationList = (a) => { };
    public Action<GameCreatedRequest> onRecievedGameInvitation = (a) => { };
    public Action<GameCreatedRequest> onCreatedInvitationalGame = (a) => { };
    public Action<InvitationAnsweredRequest> onInvitationAnswered = (a) => { };
    public System.Action<string> onChatMessageReceived = (a) => { };
    public System.Action onUserUpdated = () => { };
    public System.Action<NetworkManager.EResumeStatus> onResumeGameReady = (a) => { };
    public System.Action<NetworkManager.EOpponentLeftReason> onOpponentDisconnected = (a) => { };
    public System.Action onOpponentBackToGame = () => { };
    public System.Action<long, bool> onPlayerClockUpdate = (a, b) => { };
    public Action onLocalPlayerTimeout;
    public Action<NetworkManager.OnlineGameData> onGameInProgressFound = (a) => { };
    #endregion
    #region ScalableClient
    /// <summary>
    /// Setup events and their messages queued while canSend was false; ResendEvents replays and
    /// clears them.
    /// </summary>
    List<PlayRealGameController.LastEvent> storedEvents;

    /// <summary>
    /// Set on authentication and read by the handlers to tell the local player's entries from
    /// others by w_w_w_id.
    /// </summary>
    public Player LoggedPlayer;

    /// <summary>
    /// Returns null until RefreshPlayerSeat has added a LocalPlayerSeat, which happens on the first
    /// action request or status report of a game.
    /// </summary>
    public IPlayerSeat GetLocalPlayer()
    {
        return PlayersSeats.Find(ps => ps is LocalPlayerSeat);
    }

    public string OpponentsName => GetOpponentPlayer().Name;

    /// <summary>
    /// Prefers a human distant seat and falls back to a robot seat, so a seat taken over by a robot
    /// still counts as the opponent; returns null when neither exists.
    /// </summary>
    public IPlayerSeat GetOpponentPlayer()
    {
        IPlayerSeat distant = PlayersSeats.Find(ps => ps is DistantPlayerSeat);
        if (distant == null)
        {
            distant = PlayersSeats.Find(ps => ps is RobotPlayerSeat);
        }
        return distant;
    }

    private IPlayerSeat GetRobotPlayer()
    {
        return PlayersSeats.Find(ps => ps is RobotPlayerSeat);
    }

    /// <summary>
    /// Despite its name this is the LocalId of every seat that is not the local one, recomputed on
    /// each read; SendMulticastMessage uses it as the recipient list.
    /// </summary>
    public List<int> GetPlayersIdsExceptCurrentPlayer => PlayersSeats.FindAll(ps => !(ps is LocalPlayerSeat)).ConvertAll(ps => ps.LocalId);

    /// <summary>
    /// Must run once before anything else: it resets the flags and lists, builds an empty GameState
    /// so later Count and Clear calls work, and subscribes the handlers below to the connection's
    /// events.
    /// </summary>
    public void Init(ServerConnection _server, Persistence _persistance)
    {

        storedEvents = new List<PlayRealGameController.LastEvent>();

        persistence = _persistance;
        serverConnection = _server;

        canSend = false;
		resuming = false;
		gameJustSynchronized = false;
		gameStarted = false;
        PlayersSeats = new List<IPlayerSeat>();
		gamesDetails = new List<GameDetails>();
		resendEventOnActionRequired = false;
        // The timer is only created here; OnScalableServerAuthenticated starts it.
        pingCheckTimer = new System.Timers.Timer(SERVER_TIMEOUT*1000);
        pingCheckTimer.Elapsed += CheckPing;

        // Gives GameState non-null Events and NextPlayers lists before any server event can reach
        // a handler.
        CreateGameStateObject();

        serverConnection.ConnectedToServerEvent += OnScalableServerConnected;
        serverConnection.ConnectionStateChanged += OnConnectionStatusChanged;
        serverConnection.PingEvent += OnPingResponse;
        serverConnection.ErrorEvent += OnScalableServerError;
        serverConnection.DisconnectedFromServerEvent += OnScalableServerDisconnect;
        serverConnection.AsyncConnectedEvent += OnScalableServerAuthenticated;
        serverConnection.AsyncConnectionErrorEvent += OnScalableServerAuthFail;
        serverConnection.ActionRequiredEvent += OnScalableServerActionRequired;
        serverConnection.CantReconnectToServerEvent += OnScalableServerReconnectFail;
        serverConnection.ReconnectedToServerEvent += OnScalableServerReconnectSuccess;
        serverConnection.GameStatusReportAllEvent += OnScalableServerReportAllEvent;
        serverConnection.LobbyEnteredEvent += OnScalableServerLobbyEntered;
        serverConnection.LobbyExitedEvent += OnScalableServerLobbyExited;
        serverConnection.LobbyGameCreatedEvent += OnScalableServerLobbyGameCreated;
        serverConnection.LobbyGameListEvent += OnScalableServerGameListRetrived;
        serverConnection.LobbyPlayerListEvent += OnScalableServerLobbyPlayers;
        serverConnection.GameCreatedEvent += OnScalableServerGameCreated;
        serverConnection.ActionCommitedEvent += OnScalableServerActionCommited;
        serverConnection.LobbyNewPlayerEvent += OnScalableServerNewPlayerJoined;
        serverConnection.GameStatusReportEvent += OnScalableServerGameStatusReportEvent;
        serverConnection.PlayerPresenceUpdatedEvent += OnScalableServerPlayerPresenceUpdatedEvent;
        serverConnection.GameAbortedEvent += OnScalableServerGameAbortedEvent;
        serverConnection.PlayerReplacedEvent += OnScalableServerPlayerReplacedEvent;
        serverConnection.ClientDataEvent += OnScalableServerClientDataEvent;
        serverConnection.GameOutcomeEvent += OnScalableServerGameOutcomeEvent;
        serverConnection.PlayerTimeoutEvent += OnScalableServerPlayerTimeoutEvent;
        serverConnection.ClocksStatusEvent += OnScalableServerClocksStatusEvent;
        serverConnection.AsyncBuddyListContentEvent += OnFriendsListRecived;
        serverConnection.AsyncBuddyPresencePartialUpdateEvent += OnFriendsListUpdateRequestReceved;
        serverConnection.InvitationAnsweredEvent += OnInvitationAnswered;
        serverConnection.ClientChatEvent += OnScalableServerChatMsgReceived;
        serverConnection.PlayerInfoEvent += OnScalableServerPlayerInfoReceived;
        serverConnection.ObservableGameListEvent += OnScalableServerObservableReceived;
    }

    void OnPingResponse(PingRequest pingRequest)
    {
        lastPingResponse = DateTime.Now;
    }

    /// <summary>
    /// Runs on each timer tick; only an authenticated connection is checked, so a session still
    /// connecting or logging in is never cut by it.
    /// </summary>
    void CheckPing(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (serverConnection.ConnectionState == RentaBex.PlayReal.Plugin.Network.ConnectionState.Authenticated)
        {
            // With SERVER_TIMEOUT at 10, a last reply 12 s ago gives 12 ≥ 10 and disconnects,
            // while 9 s passes; a reply must arrive before the first tick after authentication,
            // since the default timestamp always exceeds the limit.
            if ((DateTime.Now -lastPingResponse).TotalSeconds >= SERVER_TIMEOUT)
            {
                Disconnect();
            }
        }
    }


    /// <summary>
    /// Casts between the plugin's connection-state enum and the NetworkManager enum, which keeps
    /// the result meaningful only while both enums share numeric values.
    /// </summary>
    void OnConnectionStatusChanged(RentaBex.PlayReal.Plugin.Network.ConnectionState connectionState)
    {
        onConnectionStatusChanged((NetworkManager.ConnectionState)connectionState);
    }

    public NetworkManager.ConnectionState GetConnectionState()
    {
        return (NetworkManager.ConnectionState) serverConnection.ConnectionState;
    }

    public void Authenticate(string login_name, string password, Session session, Devices.Type deviceType)
    {
        serverConnection.AuthenticateUser(login_name, password, session, deviceType, null);
    }

	/// <summary>
	/// The session argument is not forwarded; only the name, token, device type and device token
	/// reach the connection.
	/// </summary>
	public void AuthenticateWithAccessToken(string login_name, string access_token, Session session, Devices.Type deviceType, byte[] deviceToken)
	{
        serverConnection.AuthenticateUserByToken(login_name, access_token, deviceType, deviceToken);
	}

	/// <summary>
	/// The flags are cleared before connecting so IsConnected and IsLoggedIn stay false until the
	/// server's connect and authentication events set them again.
	/// </summary>
	public void Connect()
	{
		scalableServerAuthenticated = false;
		scalableServerConnected = false;
		serverConnection.Connect();
	}

	public void Disconnect()
	{
		scalableServerAuthenticated = false;
		scalableServerConnected = false;
		serverConnection.Disconnect();
	}

    public long GetGameID()
    {
        return persistence.CurrentGameDetails.game_id;
    }

	/// <summary>
	/// Drops and reopens the connection with a 0.1 s pause between; unlike Disconnect and Connect
	/// it leaves the connected and authenticated flags as they are.
	/// </summary>
	public IEnumerator DisconnectCoroutine()
	{
		// Deconnect AsyncConnection
		serverConnection.Disconnect();

		yield return new WaitForSeconds(0.1f);

		// Reconnect AsyncConnection
		serverConnection.Connect();
	}

	public void Reconnect()
	{
		serverConnection.Reconnect();
	}

	public void EnterLobby()
	{
        serverConnection.EnterLobbyRequest();
	}

    public void SubscribeToObservableGames(bool subscribe) 
    {
        serverConnection.SubscribeToObservableGameListRequest(subscribe);
    }

    public void GetPlayerGames()
    {
		serverConnection.WhatsNewPussycat();
    }

	public void ExitLobby()
	{
        serverConnection.ExitLobbyRequest();
	}

    /// <summary>
    /// canSend is cleared so no deferred setup send goes out before the joined game asks this
    /// client to act.
    /// </summary>
    public void JoinGame(long gameID, byte[] user_data)
	{
		canSend = false;
        gameId = gameID;

        // Looks the game up in the last lobby list; CurrentGameDetails becomes null if the id was
        // not in that list.
        persistence.CurrentGameDetails = gamesDetails.Find(game => game.game_id == gameID);

        serverConnection.LobbyJoinGameRequest(gameID, "", user_data);
	}

	/// <summary>
	/// Rejoins the current game, rebuilding minimal details from the stored gameId if persistence
	/// has none; resuming makes the next status report drive RefreshGameStatus.
	/// </summary>
	public void RejoinGame()
	{
		if(persistence.CurrentGameDetails == null)
		{
            persistence.CurrentGameDetails = CreateGameDetails(gameId);
		}
		resuming = true;
        serverConnection.ResumeSyncGameRequest(persistence.CurrentGameDetails.game_id);
        serverConnection.WhatsNewPussycat(persistence.CurrentGameDetails.game_id);
	}

	/// <summary>
	/// Also marks the game as started, so presence, replacement, timeout and outcome events for it
	/// are accepted again.
	/// </summary>
	public void RejoinGame(long gameID)
	{
		resuming = true;
		gameStarted = true;
        persistence.CurrentGameDetails = CreateGameDetails(gameID);
        serverConnection.SwitchedToGameRequest(gameID);
        serverConnection.WhatsNewPussycat(gameID);
	}

	/// <summary>
	/// Requests the current game's state each SYNC_GAME_REPEAT_TIME seconds for as long as the
	/// coroutine runs, skipping ticks while no game is current.
	/// </summary>
	public IEnumerator KeepGameSynced()
	{
		while(true)
		{
			yield return new WaitForSeconds(SYNC_GAME_REPEAT_TIME);
			if(persistence.CurrentGameDetails != null)
			{
                serverConnection.WhatsNewPussycat(persistence.CurrentGameDetails.game_id);
			}
		}
	}

	/// <summary>
	/// The forfeit request reads CurrentGameDetails, so it must be sent before ClearCurrentGameData
	/// nulls it.
	/// </summary>
	public void LeaveGame()
	{
        serverConnection.GameForfeitRequest(persistence.CurrentGameDetails.game_id);
		ClearCurrentGameData();
	}

	public void LeaveGame(long gameId)
	{
        serverConnection.GameForfeitRequest(gameId);
		ClearCurrentGameData();
	}

    /// <summary>
    /// Presence is unsubscribed first; OnFriendsListRecived registers the new buddy ids and
    /// subscribes again once the list arrives.
    /// </summary>
    public void AskForBuddies()
    {
        serverConnection.UnsubscribePresenceServiceRequest();
        serverConnection.AsyncBuddyListRequest();
    }

    public void PingToServer()
    {
        serverConnection.PingToServer();
    }

	#endregion

	#region SerializationManagement

	/// <summary>
	/// Rebuilds the event log as a GameAction list in log order. Setup events all use
	/// EActionType.None and are told apart by payload: citizens set IsCitizensIds true, a single
	/// card id carries true as its third argument, the deck sets IsCitizensIds false. Action types
	/// other than the five listed and event kinds not matched here add nothing.
	/// </summary>
	public List<GameAction> GetGameActions()
	{
		List<GameAction> gameActions = new List<GameAction>();
		foreach(IEvent e in GameState.Events)
		{
			if(e is KAEventCharacterAction)
			{
				KAEventCharacterAction action = e as KAEventCharacterAction;
				switch((EActionType)action.ActionType)
				{
					case EActionType.Arrest:
						gameActions.Add(GameAction.Create(EActionType.Arrest, new Vector2(action.Pos1X, action.Pos1Y), new Vector2(action.Pos2X, action.Pos2Y)));
						break;
					case EActionType.Kill:
						gameActions.Add(GameAction.Create(EActionType.Kill, new Vector2(action.Pos1X, action.Pos1Y), new Vector2(action.Pos2X, action.Pos2Y)));
						break;
					case EActionType.Move:
						gameActions.Add(GameAction.Create(EActionType.Move, new Vector2(action.Pos1X, action.Pos1Y), new Vector2(action.Pos2X, action.Pos2Y)));
						break;
					case EActionType.PushDown:
						gameActions.Add(GameAction.Create(EActionType.PushDown, new Vector2(action.Pos1X, action.Pos1Y), (EPushDirection)action.Direction));
						break;
					case EActionType.RevealAssassin:
						gameActions.Add(GameAction.Create(EActionType.RevealAssassin, new Vector2(action.Pos1X, action.Pos1Y)));
						break;
				}
			}
			else if(e is KAEventEndTurn)
			{
				KAEventEndTurn action = e as KAEventEndTurn;

				gameActions.Add(GameAction.Create(EActionType.EndTurn, action.KingTurn));
			}
			else if(e is KAEventNewActionCard)
			{
				KAEventNewActionCard action = e as KAEventNewActionCard;

				GameAction ga = GameAction.Create(EActionType.None, action.ActionCardID, true);
				ga.IsCitizensIds = false;
				gameActions.Add(ga);
			}
			else if(e is KAEventSetupCitizens)
			{
				KAEventSetupCitizens action = e as KAEventSetupCitizens;

				GameAction ga = GameAction.Create(EActionType.None, action.CitizensIds);
				ga.IsCitizensIds = true;
				gameActions.Add(ga);
			}
			else if(e is KAEventSetupActionCards)
			{
				KAEventSetupActionCards action = e as KAEventSetupActionCards;

				GameAction ga = GameAction.Create(EActionType.None, action.ActionCardsIds);
				ga.IsCitizensIds = false;
				gameActions.Add(ga);
			}
			else if(e is KAEventAssassinChoosen)
			{
				KAEventAssassinChoosen action = e as KAEventAssassinChoosen;
				List<Vector2> assassinsPos = new List<Vector2>();

				// AssassinsX and AssassinsY are parallel lists, so index i of each forms one
				// position; for X [2,5] and Y [3,1] the result is (2,3) and (5,1).
				for(int i = 0; i < action.AssassinsX.Count; i++)
				{
					Vector2 v;
					v.x = action.AssassinsX[i];
					v.y = action.AssassinsY[i];
					
					assassinsPos.Add(v);
				}

				GameAction ga = GameAction.Create(EActionType.None, assassinsPos);
				gameActions.Add(ga);
			}
			else if(e is KAEventKingStartPositionChosen)
			{
				KAEventKingStartPositionChosen action = e as KAEventKingStartPositionChosen;
				
				GameAction ga = GameAction.Create(EActionType.None, action.StartPositionID, false);
				gameActions.Add(ga);
			}
		}
		return gameActions;
	}

	/// <summary>
	/// The winner's entry is always added first, so the scoreboard order depends on the result and
	/// not on which seat is local.
	/// </summary>
	public void SendGameOver(bool localPlayerWon)
	{
        List<RentaBex.Common.Plugin.Utils.Tuple<int, int>> scoreboard_ = new List<RentaBex.Common.Plugin.Utils.Tuple<int, int>>();
        if (localPlayerWon)
		{
            RentaBex.Common.Plugin.Utils.Tuple<int, int> winner = new RentaBex.Common.Plugin.Utils.Tuple<int, int>(GetLocalPlayer().LocalId, NetworkManager.SCORE_WIN);
            RentaBex.Common.Plugin.Utils.Tuple<int, int> looser = new RentaBex.Common.Plugin.Utils.Tuple<int, int>(GetOpponentPlayer().LocalId, NetworkManager.SCORE_LOOSE);
            scoreboard_.Add(winner);
            scoreboard_.Add(looser);
        }
        else
		{
            RentaBex.Common.Plugin.Utils.Tuple<int, int> loser = new RentaBex.Common.Plugin.Utils.Tuple<int, int>(GetLocalPlayer().LocalId, NetworkManager.SCORE_LOOSE);
            RentaBex.Common.Plugin.Utils.Tuple<int, int> winner = new RentaBex.Common.Plugin.Utils.Tuple<int, int>(GetOpponentPlayer().LocalId, NetworkManager.SCORE_WIN);
            scoreboard_.Add(winner);
            scoreboard_.Add(loser);
        }

        serverConnection.GameOverRequest(persistence.CurrentGameDetails.game_id, scoreboard_, GameState, persistence.CurrentGameDetails.configuration.rated);
	}

	/// <summary>
	/// Null slots in the array are skipped, so the event only lists the assassins actually placed;
	/// coordinates are cast to int.
	/// </summary>
	public void SendAssassinsChosen(BaseTileScript[] assassins)
	{
		KAEventAssassinChoosen action = new KAEventAssassinChoosen();

		action.AssassinsX = new List<int>();
		action.AssassinsY = new List<int>();
		for(int i = 0; i < assassins.Length; i++)
		{
			if(assassins[i] != null)
			{
				Vector2 v = assassins[i].GetCoord();
				action.AssassinsX.Add((int)v.x);
				action.AssassinsY.Add((int)v.y);
			}
		}

		GameState.Events.Add(action);
		
		// Opponent goes next; this send does not check canSend and is never queued.
		SetNextPlayer(true);
		
		canSend = false;

		Debug.Log("***********SendAssassinsChosen");
        // Here the commit comes before the multicast, while SendAction multicasts first and then
        // commits.
        serverConnection.CommitAction<GameStateBase>(persistence.CurrentGameDetails.game_id, GetLocalPlayer().LocalId, GameState.NextPlayers, GameState);
		KAMessage message = new KAMessage(GameState, KAMessageType.AssassinsChoosen);
		SendMulticastMessage(message);
	}

	/// <summary>
	/// If the server has not yet asked this client to act, the event is queued with its message and
	/// replayed by ResendEvents on the next action request instead of being committed now.
	/// </summary>
	public void SendKingStartPositionChosen(int positionID)
	{
		KAEventKingStartPositionChosen action = new KAEventKingStartPositionChosen();
		action.StartPositionID = positionID;
		KAMessage message = new KAMessage(GameState, KAMessageType.KingStartPositionChosen);
		if(canSend)
		{
			GameState.Events.Add(action);
			SetNextPlayer();
			canSend = false;

			Debug.Log("***********SendKingStartPositionChosen");
            serverConnection.CommitAction<GameStateBase>(persistence.CurrentGameDetails.game_id, GetLocalPlayer().LocalId, GameState.NextPlayers, GameState);
			SendMulticastMessage(message);
		}
		else
		{
			StoreEvent(action, message);
			resendEventOnActionRequired = true;
		}
	}

	/// <summary>
	/// canSend is cleared before sending; SendAction clears it again after adding the event.
	/// </summary>
	public void SendNewActionCard(int actionCardID, bool isAI)
	{
		canSend = false;
		KAEventNewActionCard action = new KAEventNewActionCard();

		action.ActionCardID = actionCardID;
		
		SendAction(action, KAMessageType.NewActionCard, false, isAI);
	}

	public void SendKingEnterCastle(BaseCharacterScript king, int cost)
	{
		KAEventCharacterAction action = CreateBaseActionEvent(king.tile, cost);

		SendAction(action, KAMessageType.KingEnterCastle, false, false);
	}

	public void SendGameFinished(GameManager.EGameFinishedReason reason)
	{
		KAEventGameFinished action = new KAEventGameFinished();
		action.Reason = (int)reason;
		
		SendAction(action, KAMessageType.GameFinished, false, false);
	}

	/// <summary>
	/// Same deferral as the king start position: sent at once only while canSend is true, otherwise
	/// queued for the next action request.
	/// </summary>
	public void SendCitizensIds(List<int> citizensIds)
	{
		KAEventSetupCitizens action = new KAEventSetupCitizens();
		action.CitizensIds = citizensIds;
		if(canSend)
		{
			Debug.Log("***********SendCitizensIds");
			SendAction(action, KAMessageType.CitizensIds, false, false);
		}
		else
		{
			KAMessage message = new KAMessage(GameState, KAMessageType.CitizensIds);
			StoreEvent(action, message);
			resendEventOnActionRequired = true;
		}
	}

	/// <summary>
	/// Makes sure NextPlayers exists before SendAction's SetNextPlayer clears and refills it; the
	/// true argument hands the turn to the other side.
	/// </summary>
	public void EndTurn(int[] boardState, bool kingTurn, bool isAI)
	{
		if(GameState.NextPlayers == null)
		{
			GameState.NextPlayers = new List<int>();
		}

		KAEventEndTurn action = new KAEventEndTurn();
		action.KingTurn = kingTurn;
		action.BoardState = boardState;

		SendAction(action, KAMessageType.EndTurn, true, isAI);
	}

	public void SendCharacterMove(BaseCharacterScript character, BaseTileScript destinationTile, int moveCost, bool isAI)
	{
		KAEventCharacterAction action = CreateBaseActionEvent(character.tile, destinationTile, moveCost);
		action.ActionType = (int)EActionType.Move;
		
		SendAction(action, KAMessageType.CharacterMove, false, isAI);
	}

	public void SendCitizenCaptured(BaseCharacterScript knight, BaseCharacterScript capturedCitizen, int cost, bool isAI)
	{
		KAEventCharacterAction action = CreateBaseActionEvent(knight.tile, capturedCitizen.tile, cost);
		action.ActionType = (int)EActionType.Arrest;

		SendAction(action, KAMessageType.CitizenCaptured, false, isAI);
	}

	/// <summary>
	/// Deferred like the citizens ids when canSend is false.
	/// </summary>
	public void SendDeck(List<int> actionCards)
	{
		KAEventSetupActionCards action = new KAEventSetupActionCards();
		action.ActionCardsIds = actionCards;
		
		if(canSend)
		{
			Debug.Log("***********SendDeck");
			SendAction(action, KAMessageType.Deck, false, false);
		}
		else
		{
			KAMessage message = new KAMessage(GameState, KAMessageType.Deck);
			StoreEvent(action, message);
			resendEventOnActionRequired = true;
		}
	}

	public void SendPushCitizens(BaseCharacterScript knight, EPushDirection direction, int cost, bool isAI)
	{
		KAEventCharacterAction action = CreateBaseActionEvent(knight.tile, cost);
		action.ActionType = (int)EActionType.PushDown;
		action.Direction = (int)direction;
		
		SendAction(action, KAMessageType.PushCitizens, false, isAI);
	}

	public void SendAssassinRevealed(BaseCharacterScript assassin, int cost, bool isAI)
	{
		KAEventCharacterAction action = CreateBaseActionEvent(assassin.tile, cost);
		action.ActionType = (int)EActionType.RevealAssassin;
		
		SendAction(action, KAMessageType.AssassinRevealed, false, isAI);
	}

	public void SendCharacterKilled(BaseCharacterScript killer, BaseCharacterScript victim, int cost, bool isAI)
	{
		KAEventCharacterAction action = CreateBaseActionEvent(killer.tile, victim.tile, cost);
		action.ActionType = (int)EActionType.Kill;
		
		SendAction(action, KAMessageType.CharacterKilled, false, isAI);
	}

	/// <summary>
	/// Every outgoing action takes this path: append to the log, set turn order, close the send
	/// window, then multicast the full state to the other seats and commit it to the server.
	/// </summary>
	private void SendAction(IEvent action, KAMessageType messageType, bool opponentTurnNext, bool isAI)
	{
		GameState.Events.Add(action);
		
		SetNextPlayer(opponentTurnNext, isAI);
		
		canSend = false;

        KAMessage message = new KAMessage(GameState, messageType);
		SendMulticastMessage(message);
		CommitAction(isAI, messageType);
	}

	/// <summary>
	/// Only the first tile is stored; its float coordinates are truncated to int, so a tile at
	/// (3.0, 4.0) gives Pos1X 3 and Pos1Y 4. StartPosition is set to an empty Vector while the
	/// coordinates travel in the Pos fields.
	/// </summary>
	private KAEventCharacterAction CreateBaseActionEvent(BaseTileScript tile1, int cost)
	{
		KAEventCharacterAction action = new KAEventCharacterAction();
		action.ActionCost = cost;
		
		Vector2 v;
		v = tile1.GetCoord();
		action.StartPosition = new Vector();
		action.Pos1X = (int)v.x;
		action.Pos1Y = (int)v.y;
		
		return action;
	}
	
	/// <summary>
	/// Same as the one-tile form, with the second tile written to Pos2X and Pos2Y.
	/// </summary>
	private KAEventCharacterAction CreateBaseActionEvent(BaseTileScript tile1, BaseTileScript tile2, int cost)
	{
		KAEventCharacterAction action = new KAEventCharacterAction();
		action.ActionCost = cost;

		Vector2 v;
		v = tile1.GetCoord();
		action.StartPosition = new Vector();
		action.Pos1X = (int)v.x;
		action.Pos1Y = (int)v.y;
		
		v = tile2.GetCoord();
		action.DestinationPosition = new Vector();
		action.Pos2X = (int)v.x;
		action.Pos2Y = (int)v.y;
		
		return action;
	}

	/// <summary>
	/// Sent to every seat except the local one, using the current game's id.
	/// </summary>
	private void SendMulticastMessage(KAMessage message)
	{
        serverConnection.MultiCastDataRequest(persistence.CurrentGameDetails.game_id, GetPlayersIdsExceptCurrentPlayer, message);
	}

    void OnScalableServerConnected()
    {
        Debug.Log("Scalable connected");
        scalableServerConnected = true;
        onConnected();
    }

    void OnScalableServerError(ErrorRequest errorRequest)
    {
	}

    /// <summary>
    /// Clears the event log too, so after reconnecting any server state with at least one event
    /// counts as newer in RetrieveGameState.
    /// </summary>
    void OnScalableServerDisconnect()
    {
        scalableServerAuthenticated = false;
        scalableServerConnected = false;
        pingCheckTimer.Stop();
		GameState.Events.Clear();
        onDisconnected();
    }

    void OnScalableServerReconnectSuccess()
    {

    }

    void OnScalableServerReconnectFail()
    {

    }

	/// <summary>
	/// Reports the first in-progress game, unless its first forfeiter is the logged player, and
	/// then passes on the list of games in Invited status.
	/// </summary>
	void OnScalableServerReportAllEvent(List<StatusReport> statusReports)
	{
		int nbGames = statusReports.Count;
		if(nbGames > 0)
		{
			StatusReport game = statusReports.Find(g => g.status == GameStatus.InProgress);

			if(game != null)
			{
				if(game.forfeiters.Count > 0)
				{
					int playerWhoLeave_id = game.forfeiters[0];
					// The forfeiter id is used as a 1-based index into players: id 2 reads
					// players[1].
					if(game.players[playerWhoLeave_id - 1].w_w_w_id == LoggedPlayer.w_w_w_id)
					{
						game = null;
					}
				}
			}
			if(game != null)
			{
				IGameDetails g = game as IGameDetails;
				NetworkManager.OnlineGameData gameInfo = GetGameData(g.configuration.data);
				gameInfo.GameID = g.game_id;
				// The decoded IsKing is the creator's role, so it is flipped when the creator's
				// name differs from the logged player's; the creator as king means this player is
				// on the assassins' side.
				if(gameInfo.Name != LoggedPlayer.name)
				{
					gameInfo.IsKing = !gameInfo.IsKing;
				}
				onGameInProgressFound(gameInfo);
			}
		}
		if(statusReports != null)
		{
			List<StatusReport> statusReport = new List<StatusReport>();
			foreach(StatusReport report in statusReports)
			{
				if(report.status == GameStatus.Invited)
				{
					statusReport.Add(report);
				}
			}
			onRecievedInvitiationList(statusReport);
		}
	}

    /// <summary>
    /// Stores the player and session before raising onAuthenticated, then starts the ping check.
    /// </summary>
    void OnScalableServerAuthenticated(AsyncConnectedRequest asyncConnectedRequest)
    {
        Debug.Log("Scalable auth finish");
        
		scalableServerAuthenticated = true;

		LoggedPlayer = asyncConnectedRequest.player;
        persistence.Session = asyncConnectedRequest.session;
        persistence.ConnectedPlayer = asyncConnectedRequest.player;
		
		onAuthenticated(asyncConnectedRequest);

        pingCheckTimer.Start();
        
	}

    void OnScalableServerAuthFail(AsyncConnectionErrorRequest errorRequest)
    {
        Debug.Log("Scalable auth fail!");
        scalableServerAuthenticated = false;
        onLoginFailed(errorRequest.ToString());
    }

    void OnScalableServerLobbyEntered(LobbyEnteredRequest lobbyEnteredRequest)
    {
        onLobbyEntered();
    }

    void OnScalableServerLobbyExited(LobbyExitedRequest lobbyExitedRequest)
	{

	}

    /// <summary>
    /// A game this player created in the lobby starts a fresh, empty list of players who accepted
    /// and marks the game as distant.
    /// </summary>
    void OnScalableServerLobbyGameCreated(LobbyGameCreatedRequest lobbyGameCreatedRequest)
    {
        persistence.CurrentGameDetails = lobbyGameCreatedRequest.game;
        persistence.InvitationAcceptedByPlayers = new List<int>();
		persistence.GameType = GameType.Distant;

		onGameCreated(lobbyGameCreatedRequest.game.game_id);
    }

	/// <summary>
	/// Replaces gamesDetails with the new list so a later JoinGame can find these games.
	/// </summary>
	void OnScalableServerGameListRetrived(GameList gameList)
	{
		List<NetworkManager.OnlineGameData> gamesData = new List<NetworkManager.OnlineGameData>();

		gamesDetails.Clear();
		gamesDetails = gameList.games;

		foreach(GameDetails game in gameList.games)
		{
			NetworkManager.OnlineGameData g = GetGameData(game.configuration.data);
			g.GameID = game.game_id;
			if(game.players.Count > 0)
			{
				// players[0] is the creator; if the creator plays the king, the other side gets
				// the placeholder "assassins", otherwise the king side gets "king".
				g.kingPlayerName = g.IsKing ? game.players[0].name :"king" ;
				g.assassinPlayerName = g.IsKing ? "assassins" : game.players[0].name;
			}
			g.playersNum = game.players.Count;
			// A game counts as this player's only when it has a first player whose w_w_w_id is the
			// connected player's.
			g.isMyGame = game.players.Count > 0 && game.players[0].w_w_w_id == persistence.ConnectedPlayer.w_w_w_id;
			gamesData.Add(g);
		}
		onGameListReceived(gamesData);
	}

	void OnScalableServerLobbyPlayers(List<SmallPlayer> players)
	{
		List<NetworkManager.OnlineFriendData> onlinePlayersData = new List<NetworkManager.OnlineFriendData>();

		foreach(SmallPlayer player in players)
		{
			NetworkManager.OnlineFriendData p = new NetworkManager.OnlineFriendData();
			p.Name = player.name;
			p.Rank = player.rank;
			p.Id = player.w_w_w_id;
			p.Karma = player.karma;
			p.GamesPlayed = player.nb_games;

			onlinePlayersData.Add(p);
		}
		onLobbbyPlayersReceived(onlinePlayersData);
	}

	/// <summary>
	/// Lists games whose first player is someone else; names are filled only when both seats are
	/// taken, with players[0] as king and players[1] as assassin.
	/// </summary>
	void OnScalableServerObservableReceived(GameList gameList)
	{
		List<NetworkManager.OnlineGameData> gamesData = new List<NetworkManager.OnlineGameData>();

		gamesDetails.Clear();
		gamesDetails = gameList.games;
		foreach(GameDetails game in gameList.games)
		{
			if (game.players[0].w_w_w_id != persistence.ConnectedPlayer.w_w_w_id)
			{
				NetworkManager.OnlineGameData g = GetGameData(game.configuration.data);
				g.GameID = game.game_id;
				if (game.players.Count > 1)
				{
					g.kingPlayerName = game.players[0].name;
					g.assassinPlayerName = game.players[1].name;
				}
				g.playersNum = game.players.Count;
				gamesData.Add(g);
			}
		}
		onObservableGameListReceived(gamesData);
	}

    void OnScalableServerNewPlayerJoined(LobbyNewPlayerRequest lobbyNewPlayerRequest)
    {
        onPlayerJoined(lobbyNewPlayerRequest.game);
    }

    /// <summary>
    /// Resets the seats and event log, then takes one of three paths: no inviter among the players
    /// means a normal match start, another player as inviter raises an invitation, and the
    /// connected player as inviter means the invitational game is set up and waits.
    /// </summary>
    void OnScalableServerGameCreated(GameCreatedRequest gameCreatedRequest)
    {
		Player invited_by = gameCreatedRequest.details.players.Find(p => p.id == gameCreatedRequest.invited_by);

		PlayersSeats = new List<IPlayerSeat>();
		gameStarted = true;
		GameState.Events.Clear();
		if(invited_by == null)
		{
            persistence.CurrentGameDetails = CreateGameDetails(gameCreatedRequest.details.game_id);
            serverConnection.SwitchedToGameRequest(persistence.CurrentGameDetails.game_id);
            serverConnection.WhatsNewPussycat(gameCreatedRequest.details.game_id);
            onGameStarted(gameCreatedRequest.details.configuration.rated);
            serverConnection.GetClocksRequest(gameCreatedRequest.details.game_id);
		}
		else if(invited_by.w_w_w_id != persistence.ConnectedPlayer.w_w_w_id)
		{
			onRecievedGameInvitation(gameCreatedRequest);
		}
		else
		{
            persistence.CurrentGameDetails = CreateGameDetails(gameCreatedRequest.details.game_id);
            serverConnection.SwitchedToGameRequest(persistence.CurrentGameDetails.game_id);
			onCreatedInvitationalGame(gameCreatedRequest);
		}
    }

    /// <summary>
    /// The server grants this client a turn: seats are added, a newer server state replaces the
    /// local one, queued setup events are replayed, and only then is canSend opened and the UI told
    /// to act.
    /// </summary>
    void OnScalableServerActionRequired(ActionRequiredRequest actionRequiredRequest)
    {
        Debug.Log("****************ActionRequired");
		RefreshPlayerSeat(actionRequiredRequest.players ,new List<int>());

		RetrieveGameState(actionRequiredRequest.state);
		
		// Replaying here runs while canSend is still false from the last send, so the queued
		// events go out before the new turn is granted.
		if(resendEventOnActionRequired)
		{
			ResendEvents();
		}
		
		canSend = true;
        onActionRequired();
		// The true flag marks the clock value as the local player's.
		onPlayerClockUpdate(actionRequiredRequest.player_clock.remaining, true);
		serverConnection.GetClocksRequest(persistence.CurrentGameDetails.game_id);
    }

    void OnScalableServerActionCommited(ActionCommitedRequest actionCommitedRequest)
    {

    }

    /// <summary>
    /// Reports for other games are ignored. Players who left or forfeited are given robot seats if
    /// they have none yet.
    /// </summary>
    void OnScalableServerGameStatusReportEvent(StatusReport statusReport)
    {
		if(persistence.CurrentGameDetails != null && statusReport.game_id == persistence.CurrentGameDetails.game_id)
		{
			List<int> leftsAndForfeiters = new List<int>();
			leftsAndForfeiters.AddRange(statusReport.left_players);
			leftsAndForfeiters.AddRange(statusReport.forfeiters);
			
			RefreshPlayerSeat(statusReport.players, leftsAndForfeiters);
			// A newer server state outside a resume means the local log fell behind, so the UI is
			// told to rebuild, and the following duplicate message is filtered in MessageReceived.
			if(RetrieveGameState(statusReport.data))
			{
				if(resuming == false)
				{
					gameJustSynchronized = true;
					Debug.Log("Game state corupted - synchro");
					onLocalGameStateCorupted();
                }
            }

            // Runs whether or not the state was newer, so CurrentPlayer always follows the report.
            UpdateNextPlayer(statusReport.next_player_ids);
			RefreshGameStatus(statusReport);
			persistence.CurrentGameDetails.configuration = statusReport.configuration;
		}
    }

	void OnScalableServerPlayerPresenceUpdatedEvent(PlayerPresenceUpdateRequest playerPresenceUpdateRequest)
	{
		// If game is finished or game is not my game, return
		if(persistence.CurrentGameDetails == null)
		{
			return;
		}
		
		if(IsGameOverOrGameOutcome() || playerPresenceUpdateRequest.game_id != persistence.CurrentGameDetails.game_id)
		{
			return;
		}
		
		// Only distant human seats change; a seat is online when its LocalId is in the server's
		// in_game list.
		foreach(IPlayerSeat playerSeat in PlayersSeats)
		{
			DistantPlayerSeat distantPlayer = playerSeat as DistantPlayerSeat;

		    if(distantPlayer != null)
		    {

		        distantPlayer.Online = playerPresenceUpdateRequest.in_game.Contains(distantPlayer.LocalId);
            }
		}

        PlayerPresenceUpdated();
	}

	void OnScalableServerGameAbortedEvent(GameAbortedRequest gameAbortedRequest)
	{
	}

	/// <summary>
	/// Swaps the seat of a player who left or came back. A robot in place of the local seat ends
	/// the game here and reports a local timeout; a robot in place of the opponent reports why the
	/// opponent left.
	/// </summary>
	void OnScalableServerPlayerReplacedEvent(PlayerReplacedRequest playerReplacedRequest)
	{
		if(IsGameOverOrGameOutcome() || persistence.CurrentGameDetails == null || playerReplacedRequest.game_id != persistence.CurrentGameDetails.game_id)
		{
			return;
		}

		IPlayerSeat playerSeat = PlayersSeats.Find(p => p.LocalId == playerReplacedRequest.player_id);
		if(playerReplacedRequest.become_robot)
		{
            RobotPlayerSeat robotSeat = new RobotPlayerSeat(playerSeat.DoWPlayer);

            PlayersSeats.Remove(playerSeat);
			PlayersSeats.Add(robotSeat);

			if(playerSeat is LocalPlayerSeat)
			{
				SetGameOver();
				LocalPlayerQuitGame(robotSeat, playerReplacedRequest.status);
			}
			else
			{
				OtherPlayerQuitGame(robotSeat, playerReplacedRequest.status);
            }
		}
		else if(!playerReplacedRequest.become_robot)
		{
			// We don't know who takes over the player's seat so we check the id

			IPlayerSeat distantPlayer;

			// A seat returning to a human is local only when its w_w_w_id is the connected
			// player's.
			if(playerSeat.DoWPlayer.w_w_w_id == persistence.ConnectedPlayer.w_w_w_id)
			{
				// The player's seat has been taken over by the localPlayer
				distantPlayer = new LocalPlayerSeat(playerSeat.DoWPlayer);
			}
			else
			{
				distantPlayer = new DistantPlayerSeat(playerSeat.DoWPlayer,true);
			}

			PlayersSeats.Remove(playerSeat);
			PlayersSeats.Add(distantPlayer);
			PlayerJoinGame(distantPlayer);
		}
	}

	/// <summary>
	/// Records the acceptance, makes the game current and switches to it; canSend stays closed
	/// until the server asks this client to act.
	/// </summary>
	public void AcceptFriendsInvitation(long gameId, bool onCreation = false)
	{
		canSend = false;
        serverConnection.AcceptInvitation(gameId);
		if(persistence.InvitationAcceptedByPlayers == null)
		{
			persistence.InvitationAcceptedByPlayers = new List<int>();
		}
		persistence.InvitationAcceptedByPlayers.Add(persistence.ConnectedPlayer.w_w_w_id);
        persistence.CurrentGameDetails = CreateGameDetails(gameId);

        serverConnection.SwitchedToGameRequest(persistence.CurrentGameDetails.game_id);
	}

	public void AskForInvitations()
	{
        serverConnection.WhatsNewPussycat();
	}

	/// <summary>
	/// Only non-empty payloads for the current game are decoded, using the connection's
	/// GameDataModel, and handed to MessageReceived.
	/// </summary>
	void OnScalableServerClientDataEvent(ClientDataRequest clientDataRequest)
	{
		if(persistence.CurrentGameDetails != null && clientDataRequest.data != null && clientDataRequest.data.Length > 0 && clientDataRequest.game_id == persistence.CurrentGameDetails.game_id)
		{
			using(MemoryStream stream = new MemoryStream(clientDataRequest.data))
			{
				KAMessage message = null;
				message = serverConnection.GameDataModel.Deserialize(stream, message, typeof(KAMessage)) as KAMessage;
				MessageReceived(message);
			}
		}
	}

	/// <summary>
	/// Each clock entry is passed on with a flag saying whether it belongs to the local seat.
	/// </summary>
	void OnScalableServerClocksStatusEvent(ClocksStatusRequest clocksStatus)
	{
		// A reply that arrives after the player left the match has no seat to update.
		if(GetLocalPlayer() == null)
		{
			return;
		}
		foreach(StatusReport.PlayerClock playerClock in clocksStatus.clock)
		{
			onPlayerClockUpdate(playerClock.clock.remaining, playerClock.player_id == GetLocalPlayer().LocalId);
		}
	}

	/// <summary>
	/// Runs once per game: the analytics event stored for the match gets its start and end rank
	/// score, is logged and removed, then the final state is loaded and receipt is confirmed to the
	/// server.
	/// </summary>
	void OnScalableServerGameOutcomeEvent(GameOutcomeRequest gameOutcomeRequest)
	{
		if(IsGameOverOrGameOutcome() || persistence.CurrentGameDetails == null || gameOutcomeRequest.game_id != persistence.CurrentGameDetails.game_id)
		{
			return;
        }
        AmplitudeMatchStopEvent matchEvent = AmplitudeManager.GetStoredMatchStopEvent();

        // With two ranking entries the logged player's entry is the first if its player_id
        // matches, otherwise the second; any other count keeps the current rank score as both
        // start and end.
        if (gameOutcomeRequest.ranking_update.Count == 2)
        {
            int rankingReached = 0;
            if (gameOutcomeRequest.ranking_update[0].player_id == LoggedPlayer.w_w_w_id)
            {
                LoggedPlayer.nb_games = gameOutcomeRequest.ranking_update[0].new_nb_games;
                rankingReached = (int)gameOutcomeRequest.ranking_update[0].new_rank_score;

                matchEvent.EloScoreStart = (int)gameOutcomeRequest.ranking_update[0].old_rank_score;
                matchEvent.EloScoreEnd = (int)gameOutcomeRequest.ranking_update[0].new_rank_score;
            }
            else
            {
                LoggedPlayer.nb_games = gameOutcomeRequest.ranking_update[1].new_nb_games;
                rankingReached = (int)gameOutcomeRequest.ranking_update[1].new_rank_score;

                matchEvent.EloScoreStart = (int)gameOutcomeRequest.ranking_update[1].old_rank_score;
                matchEvent.EloScoreEnd = (int)gameOutcomeRequest.ranking_update[1].new_rank_score;
            }
            // The milestone fires when the game count equals 20.
            if (LoggedPlayer.nb_games == 20)
            {
                AmplitudeManager.LogEvent("MILESTONE", new Dictionary<string, object> { { "milestone_type", "ranking_reached" }, { "milestone_value", rankingReached.ToString() } }, false);
            }
        }
        else
        {
            matchEvent.EloScoreStart = (int)LoggedPlayer.rank_score;
            matchEvent.EloScoreEnd = (int)LoggedPlayer.rank_score;
        }
        matchEvent.LogEvent();
        AmplitudeManager.RemoveStoredEvent();

        onUserUpdated();

        RetrieveGameState(gameOutcomeRequest.data);
        
		SetGameOutcome(true);
		serverConnection.GameOutcomeConfirmationRequest(persistence.CurrentGameDetails.game_id, GetLocalPlayer().LocalId);
	}

	void OnScalableServerPlayerInfoReceived(PlayerInfoRequest playerInfoRequest)
	{

	}

	public void SendChatMessage(string msg)
	{
		serverConnection.MultiCastChatRequest(msg, persistence.CurrentGameDetails.game_id);
	}

    /// <summary>
    /// The turn order is updated only if the server's state after the timeout is newer than the
    /// local log.
    /// </summary>
    void OnScalableServerPlayerTimeoutEvent(PlayerTimeoutRequest playerTimeoutRequest)
    {
        if (IsGameOverOrGameOutcome() || persistence.CurrentGameDetails == null || playerTimeoutRequest.game_id != persistence.CurrentGameDetails.game_id)
		{
			return;
		}
		if(RetrieveGameState(playerTimeoutRequest.state))
        {
            UpdateNextPlayer(playerTimeoutRequest.next_player_ids, true);
        }
    }

	/// <summary>
	/// Chat from the logged player is not echoed back to the UI.
	/// </summary>
	void OnScalableServerChatMsgReceived(ClientChatRequest clientChatRequest)
	{
		if(clientChatRequest.sender.w_w_w_id != LoggedPlayer.w_w_w_id)
		{
			onChatMessageReceived(clientChatRequest.text);
		}
	}

	public void LeaveSyncGame()
	{
        serverConnection.LeaveSyncGameRequest(persistence.CurrentGameDetails.game_id);
	}

    /// <summary>
    /// Forces the connection state to NotConnected and reports it at once instead of waiting for
    /// the connection's own event.
    /// </summary>
    void OnScalableConnectionException()
    {
        serverConnection.Disconnect();
        serverConnection.ConnectionState = RentaBex.PlayReal.Plugin.Network.ConnectionState.NotConnected;
        onConnectionStatusChanged(NetworkManager.ConnectionState.NotConnected);
	}

	public void SetGameOver()
	{
		gameStarted = false;
	}

	/// <summary>
	/// Adopts the sender's full state and raises the callback matching the message type, reading
	/// the payload from the last event in the log. Each case checks the event type first, so a
	/// mismatched last event raises nothing.
	/// </summary>
	private void MessageReceived(KAMessage message)
	{
		// One-shot filter: just after a status report supplied a newer state, a message with the
		// same event count is the same move and is dropped.
		if(gameJustSynchronized)
		{
			gameJustSynchronized = false;
			if(GameState.Events.Count == message.GameState.Events.Count)
			{
				return;
			}
		}
		GameState = message.GameState;

		switch(message.MessageType)
		{
			case KAMessageType.CitizensIds:
				Debug.Log("***********CitizensIds");
				// Last() throws on an empty log, so a message must carry at least one event.
				IEvent kaEvent = GameState.Events.Last();

				if(kaEvent is KAEventSetupCitizens)
				{
					KAEventSetupCitizens action = kaEvent as KAEventSetupCitizens;
					onCitizensReceived(action.CitizensIds);
				}
				
				break;

			case KAMessageType.Deck:
				Debug.Log("*******Deck");
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventSetupActionCards)
				{
					KAEventSetupActionCards action = kaEvent as KAEventSetupActionCards;
					onDeckReceived(action.ActionCardsIds);
				}
				break;

			case KAMessageType.AssassinsChoosen:
				Debug.Log("***********AssassinChoosen");
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventAssassinChoosen)
				{
					KAEventAssassinChoosen action = kaEvent as KAEventAssassinChoosen;
					List<Vector2> assassinsPos = new List<Vector2>();
					for(int i = 0; i < action.AssassinsX.Count; i++)
					{
						Vector2 v;
						v.x = action.AssassinsX[i];
						v.y = action.AssassinsY[i];

						assassinsPos.Add(v);
					}
					onAssassinsChosen(assassinsPos);
				}
				break;

			case KAMessageType.KingStartPositionChosen:
				Debug.Log("***********KingStartPositionChosen");
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventKingStartPositionChosen)
				{
					KAEventKingStartPositionChosen action = kaEvent as KAEventKingStartPositionChosen;
					onKingStartPositionChosen(action.StartPositionID);
                    serverConnection.GetClocksRequest(persistence.CurrentGameDetails.game_id);
				}
				break;
			
			case KAMessageType.NewActionCard:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventNewActionCard)
				{
					KAEventNewActionCard action = kaEvent as KAEventNewActionCard;
					onNewActionCard(action.ActionCardID);
				}
				break;
			
			case KAMessageType.EndTurn:
				Debug.Log("*************EndTurn");
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventEndTurn)
				{
					KAEventEndTurn action = kaEvent as KAEventEndTurn;				
					onEndTurn(action.BoardState, action.KingTurn);
				}				
				break;
			
			case KAMessageType.CharacterMove:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventCharacterAction)
				{
					KAEventCharacterAction action = kaEvent as KAEventCharacterAction;
					Vector2 tile1V = GetTile1Vector(action);
					Vector2 tile2V = GetTile2Vector(action);
					onCharacterMove(tile1V, tile2V, action.ActionCost);
				}
				break;
			
			case KAMessageType.CitizenCaptured:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventCharacterAction)
				{
					KAEventCharacterAction action = kaEvent as KAEventCharacterAction;
					Vector2 tile1V = GetTile1Vector(action);
					Vector2 tile2V = GetTile2Vector(action);
					onCitizenCaptured(tile1V, tile2V, action.ActionCost);
				}
				break;
			
			case KAMessageType.PushCitizens:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventCharacterAction)
				{
					KAEventCharacterAction action = kaEvent as KAEventCharacterAction;
					Vector2 tile1V = GetTile1Vector(action);
					onPushCitizens(tile1V, (EPushDirection)action.Direction, action.ActionCost);
				}
				break;
			
			case KAMessageType.AssassinRevealed:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventCharacterAction)
				{
					KAEventCharacterAction action = kaEvent as KAEventCharacterAction;
					Vector2 tile1V = GetTile1Vector(action);
					onAssassinRevealed(tile1V, action.ActionCost);
				}
				break;
			
			case KAMessageType.CharacterKilled:
			// A suicide is reported through the same callback as a kill, with both tiles.
			case KAMessageType.CharacterSuicide:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventCharacterAction)
				{
					KAEventCharacterAction action = kaEvent as KAEventCharacterAction;
					Vector2 tile1V = GetTile1Vector(action);
					Vector2 tile2V = GetTile2Vector(action);
					onCharacterKilled(tile1V, tile2V, action.ActionCost);
				}
				break;
			
			case KAMessageType.KingEnterCastle:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventCharacterAction)
				{
					KAEventCharacterAction action = kaEvent as KAEventCharacterAction;
					Vector2 tile1V = GetTile1Vector(action);
					onKingEscape(tile1V, action.ActionCost);
				}
				break;
			
			case KAMessageType.GameFinished:
				kaEvent = GameState.Events.Last();
				if(kaEvent is KAEventGameFinished)
				{
					KAEventGameFinished action = kaEvent as KAEventGameFinished;
					onGameFinished((GameManager.EGameFinishedReason)action.Reason);
				}
				break;
		}
	}

	/// <summary>
	/// Resets every game-specific field in persistence; the connected player and session are kept.
	/// </summary>
	private void ClearCurrentGameData()
	{
		persistence.CurrentGameDetails = null;
		persistence.InvitationAcceptedByPlayers = null;
		persistence.PlayerSeats = null;
		persistence.GameState = null;
		persistence.GameType = GameType.None;
	}

	/// <summary>
	/// Acts only on the first report after a rejoin. Forfeit is checked before timeouts; a timeout
	/// listing neither seat raises no callback, yet the clocks are still requested.
	/// </summary>
	public void RefreshGameStatus(StatusReport statusReport)
	{
		if(!resuming)
		{
			return;
		}
		resuming = false;

		if(statusReport.forfeiters.Count > 0)
		{
			onResumeGameReady(NetworkManager.EResumeStatus.OpponentForfearted);
		}
		else if(statusReport.timed_out_players.Count > 0)
		{
			if(statusReport.timed_out_players.Contains(GetLocalPlayer().LocalId))
			{
				onResumeGameReady(NetworkManager.EResumeStatus.PlayerTimeout);
			}
			else if(statusReport.timed_out_players.Contains(GetOpponentPlayer().LocalId))
			{
				onResumeGameReady(NetworkManager.EResumeStatus.OpponentTimeout);
			}
		}
		else
		{
			onResumeGameReady(NetworkManager.EResumeStatus.GameOk);
		}
        serverConnection.GetClocksRequest(persistence.CurrentGameDetails.game_id);
	}

	public void PlayerPresenceUpdated()
	{
	}

	public void GameAborted(GameAbortedRequest gameAbortedRequest)
	{
	}

	public void LocalPlayerQuitGame(IPlayerSeat playerSeat, PlayerTimeoutRequest.PlayerStatus playerStatus)
	{
        onLocalPlayerTimeout();
	}

	public void OtherPlayerQuitGame(IPlayerSeat playerSeat, PlayerTimeoutRequest.PlayerStatus status)
	{
		if(status == PlayerTimeoutRequest.PlayerStatus.Forfeiter)
		{
			onOpponentDisconnected(NetworkManager.EOpponentLeftReason.Forfit);
		}
		else if(status == PlayerTimeoutRequest.PlayerStatus.Timeout)
		{
			onOpponentDisconnected(NetworkManager.EOpponentLeftReason.Timeout);
		}
	}

	public void PlayerJoinGame(IPlayerSeat distantPlayerSeat)
	{
		onOpponentBackToGame();
	}

	/// <summary>
	/// The first id in the list becomes CurrentPlayer; First() throws on an empty list, and an id
	/// with no seat leaves CurrentPlayer null.
	/// </summary>
	public void UpdateNextPlayer(List<int> nextPlayers, bool canPlayAI = false)
	{
		GameState.NextPlayers = nextPlayers;
		int idNextPlayer = GameState.NextPlayers.First();
		CurrentPlayer = PlayersSeats.Find(ps => ps.LocalId == idNextPlayer);
    }

	public void SetGameOutcome(bool saveGameLocally)
	{
	}

	/// <summary>
	/// True both before a game starts and after it ends, since only gameStarted is checked.
	/// </summary>
	public bool IsGameOverOrGameOutcome()
	{
		return gameStarted == false;
	}

	/// <summary>
	/// Registers presence for every buddy before building the list, then marks a buddy active when
	/// its id is in the present list.
	/// </summary>
	public void OnFriendsListRecived(AsyncBuddyListContentRequest list)
	{
		List<int> ids = new List<int>();
        for (int i = 0; i < list.buddies.player.Count; i++)
        {
            ids.Add(list.buddies.player[i].w_w_w_id);
        }
        serverConnection.RegisterPresenceRequest(ids);
        serverConnection.SubscribePresenceServiceRequest();

		List<NetworkManager.OnlineFriendData> friendsData = new List<NetworkManager.OnlineFriendData>();
        foreach (Player friend in list.buddies.player)
        {
            NetworkManager.OnlineFriendData f = new NetworkManager.OnlineFriendData()
            {
                Name = friend.name,
                Id = friend.w_w_w_id,
                playerData = friend,
                IsActive = list.buddies.present.Contains(friend.w_w_w_id),
                Karma = friend.karma,
                IsFriend = true,
				GamesPlayed = friend.nb_games,
				Rank = friend.nb_games >= 20 ? friend.rank : 0
            };
			
			// Avatar sources are tried in order: named image, direct location, uploaded id above
			// zero, then the default.
			if ( null != friend && null != friend.avatar )
			{
				if ( !String.IsNullOrEmpty(friend.avatar.image) ) 
				{
					f.AvatarURL = String.Format(AvatarPortraitLoader.dowAvatarsLocation,friend.avatar.image); 
				}
				else if ( !String.IsNullOrEmpty(friend.avatar.location) )
				{
					f.AvatarURL = friend.avatar.location; 
				}
				else if ( 0 < friend.avatar.id ) 
				{
					f.AvatarURL = String.Format(AvatarPortraitLoader.uploadedAvatarsLocation,friend.avatar.id);
				}
				else 
				{
					f.AvatarURL = AvatarPortraitLoader.defaultAvatarLocation;
				}
			}
			
            friendsData.Add(f);
        }
		
        if (onRecievedBuddies != null)
        {
            onRecievedBuddies(friendsData);
        }
    }

    public void OnFriendsListUpdateRequestReceved(AsyncBuddyPresencePartialUpdateRequest data)
    {
        onBuddiesUpdated(data.present, data.absent);
	}

	/// <summary>
	/// Decodes a game's configuration bytes; GameDataBinder lets through only OnlineGameData,
	/// primitives, enums and strings, and any other type in the stream throws
	/// SerializationException.
	/// </summary>
	public static NetworkManager.OnlineGameData GetGameData(byte[] data)
	{

		BinaryFormatter bf = new BinaryFormatter();
		bf.Binder = new GameDataBinder();
		MemoryStream ms = new MemoryStream(data);

		return (NetworkManager.OnlineGameData)bf.Deserialize(ms);
	}

	/// <summary>
	/// Also stores the id in gameId, which RejoinGame() uses to rebuild details when persistence
	/// has none.
	/// </summary>
	PlayRealGameDetails CreateGameDetails(long gameID)
	{
        gameId = gameID;
        PlayRealGameDetails details = new PlayRealGameDetails();
        details.game_id = gameID;

		return details;
	}


	/// <summary>
	/// Only adds seats for player ids that have none; existing seats are never rebuilt here. A
	/// missing player who left becomes a robot, the connected player becomes the local seat, anyone
	/// else a distant one.
	/// </summary>
	void RefreshPlayerSeat(List<Player> dowPlayers, List<int> leftPlayers )
	{
        Debug.Log("*****************RefreshPlayerSeat");
        foreach (Player dowPlayer in dowPlayers)
		{
			IPlayerSeat seat = PlayersSeats.Find(ps => ps.LocalId == dowPlayer.id);
			if(seat == null)
			{
				if(leftPlayers.Contains(dowPlayer.id))
				{
                    seat = new RobotPlayerSeat(dowPlayer);
				}
				else if(dowPlayer.w_w_w_id == persistence.ConnectedPlayer.w_w_w_id)
				{
                    seat = new LocalPlayerSeat(dowPlayer);
					// Copies the server-side seat id back to the connected player so later lookups
					// by id match this seat.
					persistence.ConnectedPlayer.id = seat.LocalId;
				}
				else
				{
					seat = new DistantPlayerSeat(dowPlayer, true);
				}

				PlayersSeats.Add(seat);
			}
        }

        // CurrentPlayer is looked up again by w_w_w_id so it points to a seat that is in the list.
        if(CurrentPlayer != null)
        {
            CurrentPlayer = PlayersSeats.Find(ps => ps.DoWPlayer.w_w_w_id == CurrentPlayer.DoWPlayer.w_w_w_id);
        }
    }

	/// <summary>
	/// A positive id leaves that game; the default -1 or any id at or below zero falls back to the
	/// current game, and with none current nothing is sent.
	/// </summary>
	public void LobbyLeaveGame(long gameID = -1)
	{
		if(gameID > 0)
		{
            serverConnection.LobbyLeaveGameRequest(gameID);
		}
		else if(persistence.CurrentGameDetails != null)
		{
            serverConnection.LobbyLeaveGameRequest(persistence.CurrentGameDetails.game_id);
        }
	}

	/// <summary>
	/// Returns true and adopts the server state only when it holds strictly more events than the
	/// local log: local 5 and server 7 replaces it, local 7 and server 7 keeps local. Null or empty
	/// data returns false.
	/// </summary>
	private bool RetrieveGameState(byte[] data)
	{
		bool gameDataIsMoreRecentThanLocalData = false;

		if(data != null && data.Length > 0)
		{
			using(MemoryStream stream = new MemoryStream(data))
			{
                GameStateBase gameState = null;
                gameState = (GameStateBase)serverConnection.GameDataModel.Deserialize(stream, gameState, typeof(GameStateBase));
				// CheckGameState runs on the decoded state before it is compared.
				gameState.CheckGameState();

				if(GameState.Events.Count > 0 && gameState.Events.Count > 0)
					{
						Debug.Log("Local GameState: " + GameState.Events.Count + " " + GameState.Events.Last());
						Debug.Log("Server GameState: " + gameState.Events.Count + " " + gameState.Events.Last());
					}

					if(gameState.Events.Count > GameState.Events.Count)
					{
						GameState = gameState;
						gameDataIsMoreRecentThanLocalData = true;
					}
					else
					{
						gameDataIsMoreRecentThanLocalData = false;
					}
			}
		}

		return gameDataIsMoreRecentThanLocalData;
	}

    /// <summary>
    /// The commit is made under the robot seat's id when the AI acted and under the local seat's id
    /// otherwise; the message type is only logged.
    /// </summary>
    public void CommitAction(bool isAI, KAMessageType id)
    {
        Debug.Log("*************event id: "+id);
        if (isAI)
            serverConnection.CommitAction<GameStateBase>(persistence.CurrentGameDetails.game_id, GetRobotPlayer().LocalId, GameState.NextPlayers, GameState);
        else
            serverConnection.CommitAction<GameStateBase>(persistence.CurrentGameDetails.game_id, GetLocalPlayer().LocalId, GameState.NextPlayers, GameState);
    }

    private Vector2 GetTile1Vector(KAEventCharacterAction actionEvent)
	{
		Vector2 v = new Vector2();
		v.x = actionEvent.Pos1X;
		v.y = actionEvent.Pos1Y;
		return v;
	}
	
	private Vector2 GetTile2Vector(KAEventCharacterAction actionEvent)
	{
		Vector2 v = new Vector2();
		v.x = actionEvent.Pos2X;
		v.y = actionEvent.Pos2Y;
		return v;
	}
	
	/// <summary>
	/// Never returns null: an event of another type yields a new empty KAEventCharacterAction.
	/// </summary>
	private KAEventCharacterAction GetActionEvent(IEvent kaEvent)
	{
		if(kaEvent is KAEventCharacterAction)
		{
			return kaEvent as KAEventCharacterAction;
		}
		return new KAEventCharacterAction();
	}


	/// <summary>
	/// Both lists start empty rather than null, which the count comparisons and SetNextPlayer's
	/// Clear depend on.
	/// </summary>
	private void CreateGameStateObject()
	{
        GameState = new GameStateBase();
        GameState.Events = new List<IEvent>();
        GameState.NextPlayers = new List<int>();
	}

	/// <summary>
	/// Does nothing unless authenticated. Builds a two-seat configuration whose data field carries
	/// the map, role and ranking as a binary OnlineGameData that GetGameData decodes on the other
	/// side.
	/// </summary>
	public void CreateGame(int mapId, bool isKing, byte[] user_data, bool isRanked)
	{
		if(IsLoggedIn)
		{
			canSend = false;

            GameConfiguration configuration = new GameConfiguration();
            configuration.name = persistence.ConnectedPlayer.name;
            configuration.min_players = 2;
            configuration.max_players = 2;
            configuration.timeout = GAME_TIMEOUT;
            // GetLocalPlayerRole maps seat id 1 to the assassins, which matches using 2 here when
            // the creator plays the king.
            configuration.first_player = isKing ? 2 : 1;
            configuration.rated = isRanked;
            configuration.lurkable = true;
            configuration.game_mode = GameConfiguration.GameMode.IndividualPlayerGame;

            NetworkManager.OnlineGameData gameData = new NetworkManager.OnlineGameData();
            gameData.Name = persistence.ConnectedPlayer.name;
            gameData.MapId = mapId;
            gameData.IsKing = isKing;
            gameData.RankedGame = isRanked;

            configuration.data = SerializeGameData(gameData);

            serverConnection.CreateOnlineGame(configuration, string.Empty, user_data);
		}
	}

	private byte[] SerializeGameData(NetworkManager.OnlineGameData gameData)
	{
		BinaryFormatter bf = new BinaryFormatter();
		MemoryStream ms = new MemoryStream();
		bf.Serialize(ms, gameData);
		return ms.ToArray();
	}

	/// <summary>
	/// Seat id 1 means the assassins; any other id means the king.
	/// </summary>
	public GameManager.EPlayerRole GetLocalPlayerRole()
	{
        if (GetLocalPlayer().LocalId == 1)
        {
            return GameManager.EPlayerRole.Assassins;
        }
        return GameManager.EPlayerRole.King;
    }

	/// <summary>
	/// Orders NextPlayers by who acts next. With local id 1 and opponent 2: opponent next by a
	/// human gives [2, 1], by the AI gives [1, 2]; staying with the same side gives [1, 2] for a
	/// human and [2, 1] for the AI, since the AI plays the opponent seat.
	/// </summary>
	private void SetNextPlayer(bool opponentTurnNext = false, bool isAI = false)
	{
        GameState.NextPlayers.Clear();
        if (opponentTurnNext)
        {
            if (isAI)
            {
                GameState.NextPlayers.Add(GetLocalPlayer().LocalId);
                GameState.NextPlayers.Add(GetOpponentPlayer().LocalId);

            }
            else
            {
                GameState.NextPlayers.Add(GetOpponentPlayer().LocalId);
                GameState.NextPlayers.Add(GetLocalPlayer().LocalId);

            }
        }
        else
        {
            if (isAI)
            {
                GameState.NextPlayers.Add(GetOpponentPlayer().LocalId);
                GameState.NextPlayers.Add(GetLocalPlayer().LocalId);
            }
            else
            {
                GameState.NextPlayers.Add(GetLocalPlayer().LocalId);
                GameState.NextPlayers.Add(GetOpponentPlayer().LocalId);
            }
        }
    }

	private void StoreEvent(IEvent kaEvent, KAMessage message)
	{
		LastEvent last = new LastEvent();
		last.Message = message;
		last.Event = kaEvent;
		storedEvents.Add(last);
	}

	/// <summary>
	/// Each queued event is appended, committed as the local player's and multicast under its
	/// stored message type, in the order it was queued; the queue and the resend flag are then
	/// cleared.
	/// </summary>
	private void ResendEvents()
	{
		if(storedEvents.Count > 0)
		{
			foreach(LastEvent le in storedEvents)
			{
				GameState.Events.Add(le.Event);
				SetNextPlayer();
				canSend = false;
				Debug.Log("************ResendEvent - " + le.Message.MessageType);
				CommitAction(false, KAMessageType.CitizensIds);
				KAMessage message = new KAMessage(GameState, le.Message.MessageType);
				SendMulticastMessage(message);
			}
			
			storedEvents.Clear();
			resendEventOnActionRequired = false;
		}
	}

	/// <summary>
	/// Pairs a deferred event with the message built for it, so the replay can reuse its message
	/// type.
	/// </summary>
	private class LastEvent
	{
		public KAMessage Message;
		public IEvent Event;
	}

	/// <summary>
	/// Limits what the BinaryFormatter in GetGameData may create to the game-data type and simple
	/// value types.
	/// </summary>
	private sealed class GameDataBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type gameDataType = typeof(NetworkManager.OnlineGameData);
			if(typeName == gameDataType.FullName)
			{
				return gameDataType;
			}
			// Resolved by assembly-qualified name; an unknown name gives null and falls through to
			// the exception.
			Type type = Type.GetType(typeName + ", " + assemblyName);
			if(type != null && (type.IsPrimitive || type.IsEnum || type == typeof(string)))
			{
				return type;
			}
			throw new SerializationException("Unexpected type in game data: " + typeName);
		}
	}

    /// <summary>
    /// Like CreateGame but always unrated, in friendly mode and with the one friend as the only
    /// invitee.
    /// </summary>
    public void CreateInvitationGame(int mapId, bool isKing, byte[] myData, int friendsID)
    {
        if (IsLoggedIn)
        {
            canSend = false;

            GameConfiguration configuration = new GameConfiguration();
            configuration.name = persistence.ConnectedPlayer.name;
            configuration.min_players = 2;
            configuration.max_players = 2;
            configuration.timeout = GAME_TIMEOUT;
            configuration.first_player = isKing ? 2 : 1;
            configuration.rated = false;
            configuration.game_mode = GameConfiguration.GameMode.Friendly;

            NetworkManager.OnlineGameData gameData = new NetworkManager.OnlineGameData();
            gameData.Name = persistence.ConnectedPlayer.name;
            gameData.MapId = mapId;
            gameData.IsKing = isKing;

            configuration.data = SerializeGameData(gameData);

            List<int> invitees = new List<int>();
            invitees.Add(friendsID);

            serverConnection.CreateInvitationGame(configuration, invitees);
        }
    }

    /// <summary>
    /// The answer is forwarded first; on acceptance the game becomes current and its state is
    /// requested.
    /// </summary>
    private void OnInvitationAnswered(InvitationAnsweredRequest answer)
    {
        onInvitationAnswered(answer);
        if (answer.accept)
        {
            persistence.CurrentGameDetails = CreateGameDetails(answer.game_id);
            serverConnection.WhatsNewPussycat(answer.game_id);
        }
    }

    public void DeclineInvitation(long gameID)
    {
        serverConnection.DeclineInvitation(gameID);
    }
    #endregion
}
