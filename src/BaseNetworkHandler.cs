/*
 * Defines the game's base network layer as a Unity component. Public Action fields carry results
 * and remote moves to the rest of the game. The virtual request methods, such as Login, CreateGame
 * or EndTurn, do nothing here, and a subclass overrides them. The protected On... methods let that
 * subclass raise each event. The subclass sends requests through the virtual methods and, when an
 * answer or a remote move arrives, calls the matching protected raiser, which passes the data to
 * whatever handler is assigned. The only state kept here is the connection state and the pause and
 * connection flags used to reconnect when the application resumes.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using RentaBex.Common.Plugin.Domain;
using UnityEngine.UI;
using System.Security.Cryptography;
using com.zenmerix.async;

public class BaseNetworkHandler : MonoBehaviour
{
    /// <summary>
    /// Handlers are plain public delegate fields. A subscriber assigned with = replaces any earlier
    /// one, while += chains them, and most raisers below skip a field that is left null.
    /// </summary>
    public Action<List<NetworkManager.OnlineFriendData>> onRecievedBuddies;
    public Action<List<int>, List<int>> onBuddiesUpdated;
    /// <summary>
    /// Starts as an empty handler, so OnConnectionStatusChanged can invoke it without a null check.
    /// </summary>
    public Action<NetworkManager.ConnectionState> onConnectionStatusChanged = (NetworkManager.ConnectionState a) => { };
    /// <summary>
    /// Receives the canAuthenticate flag exactly as it is passed to OnConnected.
    /// </summary>
    public Action<bool> onConnected;
    public Action onDisconnected;
    public Action<string> onError;
    public Action onEmailFound;
    public Action onLoginFound;
    public Action onLoginOrEmailNotFound;
    public Action onAccountCreated;
    public Action<string> onAccountCreateError;
    public Action onResetPasswordEmailSent;
    public Action onResetPasswordError;
    public Action<NetworkManager.OnlineFriendData> onLoginSuccess;
    public Action<string> onLoginFailed;
    public Action onLobbyEntered;
    public Action onLobbyExited;
    public Action<NetworkManager.OnlineGameData> onGameInProgressFound;
    public Action<System.Int64> onGameCreated;
    public Action<List<NetworkManager.OnlineGameData>> onGameListReceived;
    public Action<List<NetworkManager.OnlineFriendData>> onLobbyPlayersReceived;
    public Action<List<NetworkManager.OnlineGameData>> onOngoingGameListReceived;
    public Action<GameDetails> onPlayerJoined;
    public Action<bool> onGameStarted;
    public Action<GameManager.EGameFinishedReason> GameFinishedEvent;
    public Action<NetworkManager.EOpponentLeftReason> onOpponentDisconnected;
    public Action onPlayerTimeout;
    public Action onOpponentBackToGame;
    public Action<NetworkManager.EResumeStatus> onResumeGameReady;
    public Action<string> onChatMessageReceived;
    public Action<List<NetworkManager.OnlineRank>> onRankingReceived;
    public Action<NetworkManager.OnlineFriendData> onUpdateCurrentUser;
    public Action<long, bool> onUpdatePlayerClock;
    public Action onLocalGameStateCorupted;
    public Action ActionRequiredEvent;
    public Action<System.Collections.Generic.List<int>> onDeckReceived;
    public Action<System.Collections.Generic.List<int>> CitizensReceivedEvent;
    /// <summary>
    /// Game-move events carry board coordinates as Vector2 rather than object references, followed
    /// by an int cost where the move has one.
    /// </summary>
    public Action<List<UnityEngine.Vector2>> AssassinsChosenEvent;
    public Action<int> KingStartPosChosenEvent;
    public Action<int> NewActionCardEvent;
    /// <summary>
    /// Receives the board state array and whether it is now the king's turn, as passed through
    /// OnEndTurn.
    /// </summary>
    public Action<int[], bool> EndTurnEvent;
    public Action<UnityEngine.Vector2, UnityEngine.Vector2, int> CharacterMoveEvent;
    public Action<UnityEngine.Vector2, UnityEngine.Vector2, int> CitizenCapturedEvent;
    public Action<UnityEngine.Vector2, ActionsRules.EPushDirection, int> CitizenPushedEvent;
    public Action<UnityEngine.Vector2, UnityEngine.Vector2, int> CharacterKilledEvent;
    public Action<UnityEngine.Vector2, int> AssassinRevealedEvent;
    public Action<UnityEngine.Vector2, int> KingEscapeEvent;

    /// <summary>
    /// The four invitation events start with empty handlers, so their raisers near the end of the
    /// class call them directly.
    /// </summary>
    public Action<GameCreatedRequest> onRecievedGameInvitation = (GameCreatedRequest a) => { };
    public Action<GameCreatedRequest> onCreatedInvitationalGame = (GameCreatedRequest a) => { };
    public Action<List<StatusReport>> onRecievedInvitationList = (List<StatusReport> a) => { };
    public Action<InvitationAnsweredRequest> onInvitationAnswered = (InvitationAnsweredRequest a) => { };

    protected float timeHelper;
    protected float connectTimeToTry = 6f;
    /// <summary>
    /// Backing flags for IsConnected and IsLoggedIn. This class never assigns them, so only a
    /// subclass changes them.
    /// </summary>
    protected bool connected;
    protected bool loggedIn;

    /// <summary>
    /// Holds the last pause status reported by Unity; OnApplicationPause reads it before
    /// overwriting it.
    /// </summary>
    private bool wasPaused = false;
    /// <summary>
    /// Set when OnConnected runs and never cleared by this class, so it means a connection
    /// succeeded at some point in this component's life.
    /// </summary>
    private bool wasConnected = false;

    /// <summary>
    /// Written only by OnConnectionStatusChanged; GetConnectionState returns the same value.
    /// </summary>
    public NetworkManager.ConnectionState CurrentConnectionState
    {
        get;
        private set;
    }

    public NetworkManager.ConnectionState GetConnectionState()
    {
        return CurrentConnectionState;
    }

    /// <summary>
    /// Virtual so a subclass can report the live transport state instead of the connected flag.
    /// OnApplicationPause reads this property, not the field.
    /// </summary>
    public virtual bool IsConnected
    {
        get { return connected; }
    }

    public virtual bool IsLoggedIn
    {
        get { return loggedIn; }
    }

    /// <summary>
    /// The base class knows no player, so both name properties return an empty string until they
    /// are overridden.
    /// </summary>
    public virtual string PlayerName
    {
        get { return string.Empty; }
    }

    public virtual string OpponentsName
    {
        get { return string.Empty; }
    }

    /// <summary>
    /// Clears both reconnect flags when the component starts.
    /// </summary>
    void Start()
    {
        wasPaused = false;
        wasConnected = false;
    }

    /// <summary>
    /// Unity calls this with true on pause and false on resume. A reconnect runs only on a resume
    /// that follows a pause, after at least one successful connection, while not connected. Trace:
    /// pause(true) sets wasPaused; resume(false) with IsConnected false and wasConnected true calls
    /// ReconnectScalableServer. A second resume(false) then does nothing, because wasPaused is now
    /// false.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (!IsConnected && !pauseStatus && wasPaused && wasConnected)
        {
            ReconnectScalableServer();
        }
        // Updated after the check, so the condition above sees the previous status.
        wasPaused = pauseStatus;
    }

    #region Public interface

    /// <summary>
    /// Each public virtual method in this region has an empty body or returns a fixed default. A
    /// concrete handler overrides the ones it supports and calls the protected raisers when results
    /// come back.
    /// </summary>
    public virtual void Init()
    {

    }

    /// <summary>
    /// Hook called from OnApplicationPause; it does nothing unless overridden.
    /// </summary>
    protected virtual void ReconnectScalableServer()
    { }
    
    public virtual void SearchByEmail(string email)
    { }

    public virtual void SearchByLogin(string login)
    { }

    public virtual void Login(string password)
    { }

    public virtual void Login(string login, string password)
    { }

    public virtual void Logout()
    { }

    /// <summary>
    /// login defaults to an empty string when a caller supplies only the email, the password and
    /// the newsletter choice.
    /// </summary>
    public virtual void CreateAccount(string email, string password, bool newsletter, string login = "")
    { }

    public virtual void ResetPassword()
    { }

    public virtual void EnterLobby()
    { }

    public virtual void ExitLobby()
    { }

    public virtual void GetPlayerGames()
    { }

    public virtual void CreateGame(int mapId, bool isKing, byte[] user_data, bool isRankedGame)
    { }

    public virtual void JoinGame(long gameID, byte[] user_data)
    { }

    public virtual void RejoinGame(long gameID)
    { }

    public virtual void RejoinGame()
    { }

    public virtual void LeaveGame()
    { }

    public virtual void LeaveGame(long gameId)
    { }

    /// <summary>
    /// Returns a new empty list on each call, so callers can iterate without a null check.
    /// </summary>
    public virtual List<GameAction> GetGameActions()
    {
        return new List<GameAction>();
    }

    public virtual GameManager.EPlayerRole GetLocalPlayerRole()
    {
        return GameManager.EPlayerRole.None;
    }

    public virtual void SendGameOver(bool localPlayerWon)
    { }

    public virtual void SendAssassinsChosen(BaseTileScript[] assassins)
    { }

    public virtual void SendKingStartPositionChosen(int positionID)
    { }

    public virtual void SendNewActionCard(int actionCardID, bool isAI)
    { }

    public virtual void EndTurn(int[] boardState, bool kingTurn, bool isAI)
    { }

    /// <summary>
    /// Methods that take a callback return their result through it rather than through an event.
    /// The base bodies never invoke the callback.
    /// </summary>
    public virtual void AddFriend(int id, Action callback)
    { }

    public virtual void RemoveFriend(int id, Action callback)
    { }

    public virtual void GetUserDetails(Int64 user_id, Action<NetworkManager.OnlineFriendData> callback)
    { }

    public virtual void GetFriendsList(Action<List<Buddies>> onSucces)
    { }

    public virtual void GetScoresFromLeaderboard(string lb, string period, int count, int first, Action<ApiResponseUser[]> callback = null)
    { }

    public virtual void GetRanking()
    { }

    public virtual void CreateInvitationGame(int mapId,  bool isKing, byte[] myData, int friendsID)
    { }

    public virtual void GetSpecifiedUserData(int usersID, Action<OnlineSaveData> onSuccess)
    { }

    public virtual void GetUserCustomData(Action<OnlineSaveData> onSucces)
    { }

    public virtual void AcceptFriendsInvitation(long gameId)
    { }

    public virtual void AskForInvitations()
    { }

    public virtual void UpdateUserCustomData(bool assassins, bool won)
    { }

    public virtual void SendCharacterMove(BaseCharacterScript character, BaseTileScript destinationTile, int moveCost, bool isAI)
    { }

    public virtual void SendCitizenCaptured(BaseCharacterScript knight, BaseCharacterScript capturedCitizen, int cost, bool isAI)
    { }

    public virtual void SendPushCitizens(BaseCharacterScript knight, ActionsRules.EPushDirection direction, int cost, bool isAI)
    { }

    public virtual NetworkManager.OnlineFriendData GetOpponent()
    {
        return new NetworkManager.OnlineFriendData();
    }

    public virtual void SendCharacterKilled(BaseCharacterScript killer, BaseCharacterScript victim, int cost, bool isAI)
    { }

    public virtual void SendAssassinRevealed(BaseCharacterScript assassin, int cost, bool isAI)
    { }

    public virtual void SendGameFinished(GameManager.EGameFinishedReason reason)
    { }

    /// <summary>
    /// -1 is the base value for "no current game"; LobbyLeaveGame uses the same -1 as its default
    /// argument.
    /// </summary>
    public virtual System.Int64 GetCurrentGameID()
    {
        return -1;
    }

    public virtual void SendKingEnterCastle(BaseCharacterScript king, int cost)
    { }

    public virtual void SendCitizensIds(System.Collections.Generic.List<int> citizensIds)
    { }

    public virtual void SendDeck(System.Collections.Generic.List<int> actionCards)
    { }

    public virtual void AskForBuddies()
    { }

    public virtual void DeclineInvitation(long gameID)
    { }

    public virtual void LobbyLeaveGame(long gameID = -1)
    { }

    public virtual void LinkAccountWithSteam(string steamUserID)
    { }

    public virtual void UnlinkSteamAccount(string steamUserID)
    { }

    public virtual void AuthenticateWithSteam(uint steamAppID, string steamSessionTicket)
    { }

    /// <summary>
    /// Returns false, so callers treat the base handler as having no stored authentication data.
    /// </summary>
    public virtual bool HaveAuthDataStored()
    {
        return false;
    }

    public virtual void LeaveSyncGame()
    { }

    public virtual void LoadPlayerAvatorAsync(Image image)
    { }

    public virtual void LoadOpponentAvatorAsync(Image image)
    { }

    public virtual void SendChatMessage(string msg)
    { }

    public virtual void GetPlayerRank(Action<NetworkManager.OnlineRank> callback)
    { }

    public virtual void GetPlayerRankByID(int playerID, Action<NetworkManager.OnlineRank> callback)
    { }

    public virtual void SubscribeToObservableGames(bool subscribe)
    { }

    public virtual void ForceDisconnect()
    { }
    #endregion

    #region Common logic
    
    /// <summary>
    /// Sets wasConnected before raising onConnected, so a later resume from pause can trigger
    /// ReconnectScalableServer. canAuthenticate is passed through unchanged.
    /// </summary>
    protected void OnConnected(bool canAuthenticate)
    {
        wasConnected = true;
        if (onConnected != null)
            onConnected(canAuthenticate);
    }

    protected void OnError(string errorMsg)
    { 
        if(onError != null)
            onError(errorMsg);
    }

    /// <summary>
    /// Parameterless events like this go through TryLaunchEvent, which skips them when no handler
    /// is assigned.
    /// </summary>
    protected void OnEmailFound()
    {
        TryLaunchEvent(onEmailFound);
    }

    protected void OnLoginFound()
    {
        TryLaunchEvent(onLoginFound);
    }

    protected void OnEmailOrLoginNotFound()
    {
        TryLaunchEvent(onLoginOrEmailNotFound);
    }

    protected void OnLoginSuccess(NetworkManager.OnlineFriendData user)
    {
        if (onLoginSuccess != null)
            onLoginSuccess(user);
    }

    /// <summary>
    /// Stores the new state before logging and raising the event, so a handler that reads
    /// CurrentConnectionState or calls GetConnectionState sees the new value. An override that
    /// skips the base call leaves CurrentConnectionState stale, because its setter is private.
    /// </summary>
    protected virtual void OnConnectionStatusChanged(NetworkManager.ConnectionState connectionState)
    {
        CurrentConnectionState = connectionState;

        Debug.Log("Connection state changed: " +  CurrentConnectionState);
        onConnectionStatusChanged(CurrentConnectionState);
    }

    protected void OnLoginFailed(string error)
    {
        if (onLoginFailed != null)
            onLoginFailed(error);
    }

    protected void OnAccountCreated()
    {
        TryLaunchEvent(onAccountCreated);
    }

    protected void OnAccountCreateError(string error)
    {
        if (onAccountCreateError != null)
            onAccountCreateError(error);
    }

    protected void OnResetPasswordEmailSent()
    {
        TryLaunchEvent(onResetPasswordEmailSent);
    }

    protected void OnResetPasswordError()
    {
        TryLaunchEvent(onResetPasswordError);
    }

    protected void OnLobbyEntered()
    {
        TryLaunchEvent(onLobbyEntered);
    }

    protected void OnLobbyExited()
    {
        TryLaunchEvent(onLobbyExited);
    }

    protected void OnGameCreated(System.Int64 gameId)
    {
        onGameCreated(gameId);
    }

    protected void OnGameListReceived(List<NetworkManager.OnlineGameData> gameList)
    {
        if (onGameListReceived != null)
            onGameListReceived(gameList);
    }

    /// <summary>
    /// Raises onOngoingGameListReceived, the event for observable games, not onGameListReceived.
    /// </summary>
    protected void OnObservableGameListReceived(List<NetworkManager.OnlineGameData> gameList)
    {
        if (onOngoingGameListReceived != null)
            onOngoingGameListReceived(gameList);
    }

    protected void OnPlayerJoined(GameDetails gameDetails)
    {
        if (onPlayerJoined != null)
            onPlayerJoined(gameDetails);
    }

    protected void OnLocalGameStateCorupted()
    {
        if (onLocalGameStateCorupted != null)
            onLocalGameStateCorupted();
    }

    /// <summary>
    /// Virtual, like OnDisconnected and OnResumeGameReady, so a subclass can run its own steps
    /// around raising the event.
    /// </summary>
    protected virtual void OnGameStarted(bool isRanked)
    {
        if (onGameStarted != null)
            onGameStarted(isRanked);
    }

    protected virtual void OnDisconnected()
    {
        TryLaunchEvent(onDisconnected);
    }

    protected void OnCitizensReceived(List<int> citizensIds)
    {
        if (CitizensReceivedEvent != null)
            CitizensReceivedEvent(citizensIds);
    }

    protected void OnDeckReceived(List<int> cardsIds)
    {
        if (onDeckReceived != null)
            onDeckReceived(cardsIds);
    }

    protected void OnActionRequired()
    {
        if(ActionRequiredEvent != null)
            ActionRequiredEvent();
    }

    protected void OnChatMessageReceived(string msg)
    {
        if(onChatMessageReceived != null)
            onChatMessageReceived(msg);
    }

    protected void OnAssassinsChosen(List<Vector2> assassinsPos)
    {
        if (AssassinsChosenEvent != null)
            AssassinsChosenEvent(assassinsPos);
    }

    protected void OnKingStartPositionChosen(int positionID)
    {
        if (KingStartPosChosenEvent != null)
            KingStartPosChosenEvent(positionID);
    }

    protected void OnNewActionCard(int actionCardID)
    {
        if (NewActionCardEvent != null)
            NewActionCardEvent(actionCardID);
    }

    protected void OnEndTurn(int[] boardState, bool isKingTurn)
    {
        if (EndTurnEvent != null)
            EndTurnEvent(boardState, isKingTurn);
    }

    protected void OnCharacterMove(Vector2 startPos, Vector2 destPos, int cost)
    {
        if (CharacterMoveEvent != null)
            CharacterMoveEvent(startPos, destPos, cost);
    }

    protected void OnCitizenCaptured(Vector2 knightPos, Vector2 citizenPos, int cost)
    {
        if (CitizenCapturedEvent != null)
            CitizenCapturedEvent(knightPos, citizenPos, cost);
    }

    protected void OnPushCitizens(Vector2 knightPos, ActionsRules.EPushDirection direction, int cost)
    {
        if (CitizenPushedEvent != null)
            CitizenPushedEvent(knightPos, direction, cost);
    }

    protected void OnAssassinRevealed(Vector2 assassinPos, int cost)
    {
        if (AssassinRevealedEvent != null)
            AssassinRevealedEvent(assassinPos, cost);
    }

    protected void OnCharacterKilled(Vector2 killerPos, Vector2 victimPos, int cost)
    {
        if (CharacterKilledEvent != null)
            CharacterKilledEvent(killerPos, victimPos, cost);
    }

    protected void OnGameFinished(GameManager.EGameFinishedReason reason)
    {
        if (GameFinishedEvent != null)
            GameFinishedEvent(reason);
    }

    protected void OnKingEscape(Vector2 kingPos, int cost)
    {
        if (KingEscapeEvent != null)
            KingEscapeEvent(kingPos, cost);
    }

    protected void OnOpponentDisconnected(NetworkManager.EOpponentLeftReason reason)
    {
        if (onOpponentDisconnected != null)
            onOpponentDisconnected(reason);
    }

    protected void OnPlayerTimeout()
    {
        if (onPlayerTimeout != null)
            onPlayerTimeout();
    }

    protected void OnOpponentBackToGame()
    {
        TryLaunchEvent(onOpponentBackToGame);
    }

    protected void OnGameInProgressFound(NetworkManager.OnlineGameData game)
    {
        if (onGameInProgressFound != null)
            onGameInProgressFound(game);
    }

    protected virtual void OnResumeGameReady(NetworkManager.EResumeStatus resumeStatus)
    {
        if (onResumeGameReady != null)
            onResumeGameReady(resumeStatus);
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Shared null check for parameterless Action events: it invokes eventAction only when a
    /// handler is assigned and otherwise does nothing.
    /// </summary>
    void TryLaunchEvent(Action eventAction)
    {
        if (eventAction != null)
            eventAction();
    }
    #endregion

    #region CustomMethods
    /// <summary>
    /// Empty here; a subclass supplies the actual connection step.
    /// </summary>
    public virtual void Connect() { }

    protected void OnRecievedBuddies(List<NetworkManager.OnlineFriendData> buddyList)
    {
        if (onRecievedBuddies != null)
            onRecievedBuddies(buddyList);
    }

    /// <summary>
    /// present and absent are lists of ids handed to onBuddiesUpdated unchanged.
    /// </summary>
    protected void OnBuddiesUpdated(List<int> present, List<int> absent)
    {
        if (onBuddiesUpdated != null)
            onBuddiesUpdated(present, absent);
    }

    protected void OnLobbyPlayersReceived(List<NetworkManager.OnlineFriendData> players)
    {
        if (onLobbyPlayersReceived != null)
            onLobbyPlayersReceived(players);
    }

    /// <summary>
    /// This raiser and the next three call their events without a null check. They rely on the
    /// empty handlers assigned at declaration.
    /// </summary>
    protected void OnRecievedGameInvitation(GameCreatedRequest gameCreatedRequest)
    {
        onRecievedGameInvitation(gameCreatedRequest);
    }

    protected void OnCreatedInvitationalGame(GameCreatedRequest gameCreatedRequest)
    {
        onCreatedInvitationalGame(gameCreatedRequest);
    }

    /// <summary>
    /// Raises onRecievedInvitationList with the reports list as given.
    /// </summary>
    protected void OnRevievedInvitationList(List<StatusReport> reports)
    {
        onRecievedInvitationList(reports);
    }

    protected void OnInvitationAnswered(InvitationAnsweredRequest answer)
    {
        onInvitationAnswered(answer);
    }

    protected void OnPlayerClockUpdate(System.Int64 playerClock, bool isUserClock)
    {
        onUpdatePlayerClock(playerClock, isUserClock);
    }

    protected void OnRankingReceived(List<NetworkManager.OnlineRank> ranks)
    {
        if (onRankingReceived != null)
            onRankingReceived(ranks);
    }

    protected void OnUpdateCurrentUser(NetworkManager.OnlineFriendData userData)
    {
        if (onUpdateCurrentUser != null)
            onUpdateCurrentUser(userData);
    }

    #endregion
}
