/*
 * Sits between the game code and a network handler, passing outgoing requests to the handler and
 * turning the handler's callbacks into public Action events. Start subscribes to every handler
 * callback and then starts a loop that forces a disconnect when the device has no internet, or
 * reconnects when the state has dropped below WaitingConnection. Along the way it keeps a little
 * shared state: the logged-in user, the friends list, a log of game actions, and the connecting,
 * authenticating and disconnected flags. The friends list is used to mark the opponent and lobby
 * players as friends. The game-action log is added to by the local Send methods and by remote
 * end-of-turn messages, and it is replaced with the handler's copy whenever a game is resumed or
 * resynced.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using RentaBex.Common.Plugin.Domain;
using com.zenmerix;
using com.zenmerix.async;
using com.zenmerix.screen;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Unity component that the rest of the game uses for online play. It must sit on an object that
/// has a network handler and a core reference assigned. Most events are invoked with a null check,
/// so having no subscriber is allowed for them.
/// </summary>
public class NetworkManager : MonoBehaviour
{
    /// <summary>
    /// The numbers are ordered on purpose, because callers compare states as ints or with &gt;=.
    /// Anything below WaitingConnection (NotInitialized -2, CantConnect -1, NotConnected 0) counts
    /// as offline.
    /// </summary>
    public enum ConnectionState
    {
        NotInitialized = -2,
        CantConnect = -1,
        NotConnected = 0,
        WaitingConnection = 1,
        Connected = 2,
        /// <summary>
        /// Has the same value as Connected (2), so comparisons and casts cannot tell these two
        /// states apart.
        /// </summary>
        RestartAuthentification = 2,
        WaitingAuthentication = 3,
        Authenticated = 4,
    }

    [SerializeField]
    CoreScript core = null;

    [SerializeField]
    BaseNetworkHandler networkHandler = null;

    public const int SCORE_WIN = 1;
    public const int SCORE_LOOSE = 0;

    /// <summary>
    /// Starts as an empty lambda, so OnConnectionStatusChanged can call it directly even when
    /// nothing has subscribed.
    /// </summary>
    public Action<ConnectionState> onConnectionStatusChanged = (a) => { };

    /// <summary>
    /// Read live from the handler each time; it is not cached here.
    /// </summary>
    public ConnectionState CurrentConnectionState
    {
        get { return networkHandler.CurrentConnectionState; }
    }

    public Action onConnected;
    public Action<bool, bool> onDisconnected;
    public Action<string> onError;

    public Action onEmailFound;
    public Action onLoginFound;
    public Action onEmailOrLoginNotFound;

    public Action onLoginSuccess;
    public Action<string> onLoginFailed;

    public Action onAccountCreated;
    public Action<string> onAccountCreateError;

    public Action onResetPasswordEmailSent;

    public Action onLobbyEntered;
    public Action onLobbyExited;

    public Action<long> onGameCreated;
    public Action<List<OnlineGameData>> onGameListReceived;
    public Action<List<OnlineFriendData>> onLobbyPlayersReceived;
    public Action<List<OnlineGameData>> onOngoingGameListReceived;
    public Action<GameDetails> onPlayerJoined;

    public Action<bool> onGameStarted;

    public Action<EOpponentLeftReason, bool> onOpponentDisconnected;
    public Action onPlayerTimeout;
    public Action onOpponentBackToGame;
    public Action<OnlineGameData> onGameInProgressFound;
    public Action<EResumeStatus> onResumeGameReady;

    public Action<string> onChatMessageReceived;
    public Action<List<OnlineRank>> onRankingReceived;

    public Action<long,bool> onUpdatePlayerClock;


    public Action<List<int>> CitizensReceived;
    public Action<List<int>> onDeckReceived;

    public Action<List<Vector2>> AssassinsChosen;
    public Action<int> KingStartPositionChosen;

    public Action<int> NewActionCardEvent;

    public Action<int[]> EndTurnEvent;

    public Action<Vector2, Vector2, int> CharacterMoveEvent;
    public Action<Vector2, Vector2, int> CitizenCapturedEvent;
    public Action<Vector2, ActionsRules.EPushDirection, int> CitizenPushedEvent;
    public Action<Vector2, int> AssassinRevealedEvent;
    public Action<Vector2, Vector2, int> CharacterKilledEvent;
    public Action<Vector2, int> KingEscapeEvent;
    public Action<GameManager.EGameFinishedReason> GameFinishedEvent;
    public Action ActionRequired;

    public Action<List<OnlineFriendData>> onBuddiesUpdated;

    /// <summary>
    /// Local log of this game's actions, used by GetTurnsPassed. OnGameStarted clears it, and a
    /// resume or resync swaps it for the list the handler returns.
    /// </summary>
    public List<GameAction> GameActions;

    /// <summary>
    /// Like onConnectionStatusChanged, these three start as empty lambdas, because the private
    /// relays call them without a null check.
    /// </summary>
    public Action<List<StatusReport>> onRecievedInvitiationList = (list) => { };
    public Action<GameCreatedRequest> onRecievedGameInvitation = (a) => { };
    public Action<InvitationAnsweredRequest> onInvitationAnswered = (a) =>
    {
    };

    /// <summary>
    /// Reference type, so setting IsFriend or IsActive here changes the same object that other
    /// holders of the list see.
    /// </summary>
    public class OnlineFriendData
    {
        public string Name;
        public int Id;

        public bool IsActive;

        public Player playerData;

        public string AvatarURL;
        public int Karma;
        public bool IsFriend;
        public string Email;
        public int GamesPlayed;
        public int Rank;
    }

    public class OnlineRank
    {
        public int id;
        public string name;
        public int nbgames;
        public double score;
        public int karma;
        public int rank;
    }

    /// <summary>
    /// Tracks whether the link is believed lost. It is set by OnDisconnected, cleared by
    /// OnGameStarted and OnResumeGameReady, and recomputed from internet reachability whenever
    /// focus changes.
    /// </summary>
    bool disconnected = false;

    /// <summary>
    /// Friends cached from the last buddy list the handler delivered. It is the source for IsFriend
    /// flags and for the friend_count values that are logged.
    /// </summary>
    List<OnlineFriendData> buddiesList = new List<OnlineFriendData>();
    /// <summary>
    /// Stays null until OnLoginSuccess or OnUpdateCurrentUser stores a user.
    /// </summary>
    OnlineFriendData user = null;

    public List<OnlineFriendData> GetBuddies()
    {
        return buddiesList;
    }

    /// <summary>
    /// True from a connect that can authenticate until login either succeeds or fails.
    /// </summary>
    public bool IsAuthenticating
    {
        get;
        private set;
    }

    public bool IsConnecting
    {
        get;
        private set;
    }

    /// <summary>
    /// Init runs before any subscription. All callbacks are then wired before the check coroutine
    /// starts, because that coroutine's first pass runs at once and may call Connect, whose replies
    /// must already have a listener.
    /// </summary>
    public void Start()
    {
        networkHandler.Init();

        networkHandler.onConnected += OnConnected;
        networkHandler.onDisconnected += OnDisconnected;
        networkHandler.onError += OnError;
        networkHandler.onConnectionStatusChanged += OnConnectionStatusChanged;

        networkHandler.onEmailFound += OnEmailFound;
        networkHandler.onLoginFound += OnLoginFound;
        networkHandler.onLoginOrEmailNotFound += OnLoginOrEmailNotFound;

        networkHandler.onLoginSuccess += OnLoginSuccess;
        networkHandler.onLoginFailed += OnLoginFailed;
        networkHandler.onAccountCreated += OnAccountCreated;
        networkHandler.onAccountCreateError += OnAccountCreateError;

        networkHandler.onResetPasswordEmailSent += OnResetPasswordEmailSent;

        networkHandler.onLobbyEntered += OnLobbyEntered;
        networkHandler.onLobbyExited += OnLobbyExited;

        networkHandler.onGameCreated += OnOnlineGameCreated;
        networkHandler.onGameListReceived += OnGameListReceived;
        networkHandler.onLobbyPlayersReceived += OnLobbyPlayersReceived;

        networkHandler.onOngoingGameListReceived += OnOngoingGameListReceived;

        networkHandler.onPlayerJoined += OnPlayerJoined;

        networkHandler.onGameStarted += OnGameStarted;

        networkHandler.onOpponentDisconnected += OnOpponentDisconnected;
        networkHandler.onPlayerTimeout += OnPlayerTimeout;
        networkHandler.onOpponentBackToGame += OnOpponentRejoin;

        networkHandler.onGameInProgressFound += OnGameInProgressFound;
        networkHandler.onResumeGameReady += OnResumeGameReady;

        networkHandler.onUpdatePlayerClock += OnUpdatePlayerClock;

        networkHandler.onLocalGameStateCorupted += OnLocalGameStateCorupted;

        networkHandler.CitizensReceivedEvent += OnCitizensReceived;
        networkHandler.onDeckReceived += OnDeckReceived;
        networkHandler.AssassinsChosenEvent += OnAssassinsChosen;
        networkHandler.KingStartPosChosenEvent += OnKingStartPositionChosen;
        networkHandler.NewActionCardEvent += OnNewActionCard;
        networkHandler.EndTurnEvent += OnEndTurn;
        networkHandler.ActionRequiredEvent += OnActionRequired;

        networkHandler.CharacterMoveEvent += OnCharacterMoveEvent;
        networkHandler.CitizenCapturedEvent += OnCitizenCapturedEvent;
        networkHandler.CitizenPushedEvent += OnPushCitizensEvent;
        networkHandler.AssassinRevealedEvent += OnAssassinRevealedEvent;
        networkHandler.CharacterKilledEvent += OnCharacterKilledEvent;
        networkHandler.KingEscapeEvent += OnKingEscape;
        networkHandler.GameFinishedEvent += OnGameFinished;

        networkHandler.onBuddiesUpdated += OnBuddiesUpdated;

        networkHandler.onRecievedBuddies += OnRecievedBuddies;

        networkHandler.onRecievedInvitationList += OnRecievedInvitiationList;
        networkHandler.onRecievedGameInvitation += OnReceivedGameInvitation;
        networkHandler.onCreatedInvitationalGame += OnCreatedInvitationalGame;
        networkHandler.onInvitationAnswered += OnInvitationAnswered;

        networkHandler.onChatMessageReceived += OnChatMessageReceived;
        networkHandler.onRankingReceived += OnRankingReceived;
        networkHandler.onUpdateCurrentUser += OnUpdateCurrentUser;

        // Both lists are created fresh here, so anything added to them before Start is dropped.
        GameActions = new List<GameAction>();
        buddiesList = new List<OnlineFriendData>();

        // The coroutine runs for the whole life of this component, since its loop has no exit.
        StartCoroutine(ConnectionCheckCoroutine());

        disconnected = false;
        // Only a hint that a connection attempt is about to start; OnConnected sets it back to
        // false.
        IsConnecting = Application.internetReachability != NetworkReachability.NotReachable;
    }

    /// <summary>
    /// Runs every 3 seconds. For example, with internet and the state at NotConnected (0 &lt; 1) it
    /// calls Connect; at WaitingConnection or above it does nothing. Without internet it forces a
    /// disconnect on every pass.
    /// </summary>
    IEnumerator ConnectionCheckCoroutine()
    {
        while (true)
        {
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                networkHandler.ForceDisconnect();
            }
            else if ((int)networkHandler.GetConnectionState() < (int)ConnectionState.WaitingConnection)
            {
                // Repeats on each pass for as long as the state stays below WaitingConnection, so
                // a failed attempt is retried after 3 seconds.
                networkHandler.Connect();
            }

            yield return new WaitForSeconds(3.0f);
        }
    }

    public void SetCore(CoreScript coreScript)
    {
        core = coreScript;
    }

    public void GetPlayerRank(Action<OnlineRank> callback)
    {
        networkHandler.GetPlayerRank(callback);
    }

    public void GetPlayerRankByID(int playerID, Action<OnlineRank> callback)
    {
        networkHandler.GetPlayerRankByID(playerID,callback);
    }

    public long GetCurrentGameID()
    {
        return networkHandler.GetCurrentGameID();
    }

    public void LoadPlayerAvatarAsync(Image image)
    {
        networkHandler.LoadPlayerAvatorAsync(image);
    }

    public void GetUserDetails(long playerID, Action<OnlineFriendData> callback)
    {
        networkHandler.GetUserDetails(playerID, callback);
    }

    public void LoadOpponentAvatarAsync(Image image)
    {
        networkHandler.LoadOpponentAvatorAsync(image);
    }

    /// <summary>
    /// Changes the handler's opponent object in place, setting IsFriend by matching its Id against
    /// the cached friends, then returns that same object.
    /// </summary>
    public OnlineFriendData GetOpponent()
    {
       OnlineFriendData opponent = networkHandler.GetOpponent();
       opponent.IsFriend = buddiesList.Exists(element => element.Id == opponent.Id);
       return opponent;
    }

    public void AcceptFriendsInvitation(long gameId)
    {
        networkHandler.AcceptFriendsInvitation(gameId);
    }

    public void AskForInvitations()
    {
        networkHandler.AskForInvitations();
    }

    private void OnInvitationAnswered(InvitationAnsweredRequest answer)
    {
        onInvitationAnswered(answer);
    }

    public void CreateInvitationGame(int mapId, bool isKing, byte[] myData, int friendsID)
    {
        networkHandler.CreateInvitationGame(mapId, isKing, myData, friendsID);
        // Logs the friend count as it stands now; the invitation does not change the list.
        AmplitudeManager.LogEvent("FRIEND_MANAGEMENT", new Dictionary<string, object> { { "action", "invite" }, { "friend_count", buddiesList.Count } });
    }

    private void OnRecievedInvitiationList(List<StatusReport> reports)
    {
        onRecievedInvitiationList(reports);
    }

    private void OnReceivedGameInvitation(GameCreatedRequest request)
    {
        core.onRecievedGameInvitation(request);
    }

    private void OnCreatedInvitationalGame(GameCreatedRequest request)
    {
        core.onCreatedInvitationalGame(request);
    }

    public void GetSpecifiedUserData(int id, Action<OnlineSaveData> onReceivedData)
    {
        networkHandler.GetSpecifiedUserData(id, onReceivedData);
    }



    /// <summary>
    /// Replaces the contents of the cached list instead of swapping the list, so references from
    /// GetBuddies stay valid. The event receives that same shared list.
    /// </summary>
    private void OnRecievedBuddies(List<OnlineFriendData> list)
    {
        buddiesList.Clear();
        buddiesList.AddRange(list);
        onBuddiesUpdated?.Invoke(buddiesList);
    }

    /// <summary>
    /// IsActive depends only on membership in present, and every friend not listed there is set
    /// inactive. For example, with friends 3 and 7 and present [7], friend 3 becomes inactive and 7
    /// active.
    /// </summary>
    private void OnBuddiesUpdated(List<int> present, List<int> absent)
    {
        for (int i = 0; i < buddiesList.Count; i++)
        {
            buddiesList[i].IsActive = present.Contains(buddiesList[i].Id);
        }
        onBuddiesUpdated?.Invoke(buddiesList);
    }

    public void GetFriends(Action<List<Buddies>> callback)
    {
        networkHandler.GetFriendsList(callback);
    }

    public void AddFriend(int id, Action callback)
    {
        networkHandler.AddFriend(id, callback);
        // Logs the count the list will have after the add, before the handler has confirmed it;
        // with 4 cached friends this logs 5.
        AmplitudeManager.LogEvent("FRIEND_MANAGEMENT", new Dictionary<string, object> { { "action", "add" }, { "friend_count", buddiesList.Count + 1 } });
    }

    public void GetScoresFromLeaderboard(string lb, string period, int count, int first, Action<ApiResponseUser[]> callback = null)
    {
        networkHandler.GetScoresFromLeaderboard(lb, period, count, first, callback);
    }

    public void CreateAccount(string email, string password, bool newsletter, string login)
    {
        networkHandler.CreateAccount(email, password, newsletter, login);
    }

    public void GetUserCustomData(Action<OnlineSaveData> onSucces)
    {
        networkHandler.GetUserCustomData(onSucces);
    }

    public void TryToConnectServer()
    {
        networkHandler.Connect();
    }

    public void ResetPassword()
    {
        networkHandler.ResetPassword();
    }

    private void OnConnectionStatusChanged(ConnectionState state)
    {
        onConnectionStatusChanged(state);
    }

    public ConnectionState GetConnectionState()
    {
        return networkHandler.GetConnectionState();
    }

    /// <summary>
    /// True for every state from Connected (2) upward, which includes WaitingAuthentication and
    /// Authenticated.
    /// </summary>
    public bool IsConnected
    {
        get { return networkHandler.GetConnectionState() >= ConnectionState.Connected; }
    }

    public void RemoveFriend(int opponentsID, Action callback)
    {
        networkHandler.RemoveFriend(opponentsID, callback);
        // Logs the count after the removal, computed ahead of the handler's reply; with 4 friends
        // this logs 3.
        AmplitudeManager.LogEvent("FRIEND_MANAGEMENT", new Dictionary<string, object> { { "action", "remove" }, { "friend_count", buddiesList.Count - 1 } });
    }

    public bool IsLoggedIn
    {
        get { return networkHandler.IsLoggedIn; }
    }

    public void SearchByLoginOrEmail(string loginOrEmail)
    {
        bool isEmail = System.Text.RegularExpressions.Regex.IsMatch(loginOrEmail,
                                                                    @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
                                                                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (isEmail)
        {
            networkHandler.SearchByEmail(loginOrEmail);
        }
        else
        {
            networkHandler.SearchByLogin(loginOrEmail);
        }
    }

    public void Login(string password)
    {
        networkHandler.Login(password);
    }

    /// <summary>
    /// Clears the analytics user id with an empty string, whereas a connect that cannot
    /// authenticate sets it to "NULL".
    /// </summary>
    public void Logout()
    {
        networkHandler.Logout();
        AmplitudeManager.SetUserID(string.Empty);
    }

    public void LoginWithSteam(UInt32 steamAppID, string steamSessionTicket)
    {
        networkHandler.AuthenticateWithSteam(steamAppID, steamSessionTicket);
    }

    public string GetLoggedPlayerName()
    {
        return networkHandler.PlayerName;
    }

    public void SubscribeToObservableGames(bool subscribe)
    {
        networkHandler.SubscribeToObservableGames(subscribe);
    }

    public string GetOpponentsName()
    {
        return networkHandler.OpponentsName;
    }

    public void DeclineInvitation(long gameID)
    {
        networkHandler.DeclineInvitation(gameID);
    }

    public void LobbyLeaveGame(long gameID)
    {
        networkHandler.LobbyLeaveGame(gameID);
    }

    /// <summary>
    /// Passes -1 in place of a game id.
    /// </summary>
    public void LobbyLeaveGame()
    {
        networkHandler.LobbyLeaveGame(-1);
    }

    public void LeaveSyncGame()
    {
        networkHandler.LeaveSyncGame();
    }

    public void SendChatMessage(string msg)
    {
        networkHandler.SendChatMessage(msg);
    }

    public GameManager.EPlayerRole GetLocalPlayerRole()
    {
        return networkHandler.GetLocalPlayerRole();
    }

    public void EnterLobby()
    {
        networkHandler.EnterLobby();
    }

    public void ExitLobby()
    {
        networkHandler.ExitLobby();
    }

    public void GetPlayerGames()
    {
        networkHandler.GetPlayerGames();
    }

    public void CreateGame(int mapId, bool isKing, byte[] user_data, bool isRanked)
    {
        networkHandler.CreateGame(mapId, isKing, user_data, isRanked);
    }

    public void JoinGame(long gameID, byte[] user_data)
    {
        networkHandler.JoinGame(gameID, user_data);
    }

    public void RejoinGame()
    {
        networkHandler.RejoinGame();
    }

    public void RejoinGame(long gameID)
    {
        networkHandler.RejoinGame(gameID);
    }

    public void LeaveGame()
    {
        networkHandler.LeaveGame();
    }

    public void LeaveGame(long gameId)
    {
        networkHandler.LeaveGame(gameId);
    }

    public void GameOver(bool localPlayerWon)
    {
        networkHandler.SendGameOver(localPlayerWon);
    }

    /// <summary>
    /// Calls Clear on the current list before the handler's list replaces it, so anyone still
    /// holding the old list reference sees it empty. Then raises a resume event with GameResync.
    /// </summary>
    public void ForceSynchroGame()
    {
        Debug.Log("ForceSynchroGame");
        // Clears the list object itself, not just this field.
        GameActions.Clear();
        GameActions = networkHandler.GetGameActions();
        onResumeGameReady?.Invoke(EResumeStatus.GameResync);
    }

    public void SendAssassinsChosen(BaseTileScript[] assassins)
    {
        networkHandler.SendAssassinsChosen(assassins);
    }

    public void SendKingStartPosition(int positionID)
    {
        networkHandler.SendKingStartPositionChosen(positionID);
    }

    public void SendNewActionCard(int actionCardID, bool isAI)
    {
        networkHandler.SendNewActionCard(actionCardID, isAI);
    }

    /// <summary>
    /// Each local Send method writes to the action log before the handler call, so the log already
    /// holds the action even if sending fails.
    /// </summary>
    public void SendEndTurn(int[] boardState, bool kingTurn, bool isAI)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.EndTurn, kingTurn));

        networkHandler.EndTurn(boardState, kingTurn, isAI);
    }

    public void SendCharacterMove(BaseCharacterScript character, BaseTileScript destTile, int cost, bool isAI)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.Move, character, destTile));

        networkHandler.SendCharacterMove(character, destTile, cost, isAI);
    }

    public void SendCaptureCitizen(BaseCharacterScript knight, BaseCharacterScript capturedCitizen, int cost, bool isAI)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.Arrest, knight, capturedCitizen));

        networkHandler.SendCitizenCaptured(knight, capturedCitizen, cost, isAI);
    }

    /// <summary>
    /// Every push is recorded as PushDown, whatever the direction; the direction value is stored
    /// with the action.
    /// </summary>
    public void SendPushCitizens(BaseCharacterScript knight, ActionsRules.EPushDirection direction, int cost, bool isAI)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.PushDown, knight, direction));

        networkHandler.SendPushCitizens(knight, direction, cost, isAI);
    }

    public void SendAssassinRevealed(BaseCharacterScript assassin, int cost, bool isAI)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.RevealAssassin, assassin));

        networkHandler.SendAssassinRevealed(assassin, cost, isAI);
    }

    /// <summary>
    /// Recorded under the same Arrest action type that SendCaptureCitizen uses.
    /// </summary>
    public void SendCharacterKilled(BaseCharacterScript killer, BaseCharacterScript victim, int cost, bool isAI)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.Arrest, killer, victim));

        networkHandler.SendCharacterKilled(killer, victim, cost, isAI);
    }

    /// <summary>
    /// Unlike the other move messages, this one and SendNewActionCard, SendAssassinsChosen and
    /// SendGameFinished add nothing to the action log.
    /// </summary>
    public void SendKingEscape(BaseCharacterScript king, int cost)
    {
        networkHandler.SendKingEnterCastle(king, cost);
    }

    public void SendGameFinished(GameManager.EGameFinishedReason reason)
    {
        networkHandler.SendGameFinished(reason);
    }

    /// <summary>
    /// Citizen ids are logged with type None. SendDeck uses the same type, and IsCitizensIds is
    /// what tells the two apart.
    /// </summary>
    public void SendCitizens(List<int> citizensIds)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.None, citizensIds));

        networkHandler.SendCitizensIds(citizensIds);
    }

    /// <summary>
    /// IsCitizensIds is set to false so this entry is read as a deck and not as a citizen list,
    /// since both have type None.
    /// </summary>
    public void SendDeck(List<int> actionCards)
    {
        GameAction action = GameAction.Create(ActionsRules.EActionType.None, actionCards);
        action.IsCitizensIds = false;
        GameActions.Add(action);

        networkHandler.SendDeck(actionCards);
    }

    public void LinkAccountWithSteam(string steamUserID)
    {
        networkHandler.LinkAccountWithSteam(steamUserID);
    }

    public void UnlinkSteamAccount(string steamUserID)
    {
        networkHandler.UnlinkSteamAccount(steamUserID);
    }

    public void GetRanking()
    {
        networkHandler.GetRanking();
    }

    /// <summary>
    /// canAuthenticate decides the next phase. When true, IsAuthenticating stays set until
    /// OnLoginSuccess or OnLoginFailed. When false, the analytics user id becomes the literal
    /// string "NULL".
    /// </summary>
    void OnConnected(bool canAuthenticate)
    {
        IsConnecting = false;
        IsAuthenticating = canAuthenticate;
        TryLaunchEvent(onConnected);
        if (!canAuthenticate)
        {
            AmplitudeManager.SetUserID("NULL");
        }
    }

    void OnError(string errorMsg)
    {
        onError?.Invoke(errorMsg);
    }

    void OnEmailFound()
    {
        TryLaunchEvent(onEmailFound);
    }

    void OnLoginFound()
    {
        TryLaunchEvent(onLoginFound);
    }

    void OnLoginOrEmailNotFound()
    {
        TryLaunchEvent(onEmailOrLoginNotFound);
    }

    /// <summary>
    /// The user must be stored before the games count is read from it. AskForBuddies sends a
    /// request whose reply fills the friends list through OnRecievedBuddies, so onLoginSuccess
    /// subscribers may run before friends are known.
    /// </summary>
    void OnLoginSuccess(OnlineFriendData userData)
    {
        Debug.Log("Network Manager - login success");
        user = userData;
        AmplitudeManager.UpdateOnlineGamesCount(user.GamesPlayed);
        IsAuthenticating = false;
        networkHandler.AskForBuddies();
        TryLaunchEvent(onLoginSuccess);
        AmplitudeManager.SetUserID(userData.Id.ToString());
    }

    void OnUpdateCurrentUser(OnlineFriendData newData)
    {
        user = newData;
        AmplitudeManager.UpdateOnlineGamesCount(user.GamesPlayed);
    }

    void OnLoginFailed(string error)
    {
        IsAuthenticating = false;
        onLoginFailed?.Invoke(error);
    }

    void OnAccountCreateError(string error)
    {
        onAccountCreateError?.Invoke(error);
    }

    void OnResetPasswordEmailSent()
    {
        TryLaunchEvent(onResetPasswordEmailSent);
    }

    void OnAccountCreated()
    {
        TryLaunchEvent(onAccountCreated);
    }

    public OnlineFriendData GetCurrentUser()
    {
        return user;
    }

    void OnLobbyEntered()
    {
        TryLaunchEvent(onLobbyEntered);
    }

    void OnLobbyExited()
    {
        TryLaunchEvent(onLobbyExited);
    }

    void OnOnlineGameCreated(long gameId)
    {
        onGameCreated?.Invoke(gameId);
    }

    void OnGameListReceived(List<OnlineGameData> gameList)
    {
        onGameListReceived?.Invoke(gameList);
    }

    /// <summary>
    /// Only ever sets IsFriend to true, so a player whose flag was already true keeps it even if
    /// they are no longer in the cached friends. The incoming objects are changed in place before
    /// being passed on.
    /// </summary>
    void OnLobbyPlayersReceived(List<OnlineFriendData> players)
    {
        foreach (OnlineFriendData friendData in players)
        {
            if (buddiesList.Exists(element => element.Id == friendData.Id))
            {
                friendData.IsFriend = true;
            }
        }

        onLobbyPlayersReceived?.Invoke(players);
    }

    void OnUpdatePlayerClock(long playerClock, bool isUserClock)
    {
        onUpdatePlayerClock?.Invoke(playerClock, isUserClock);
    }

    void OnOngoingGameListReceived(List<OnlineGameData> gameList)
    {
        onOngoingGameListReceived?.Invoke(gameList);
    }

    public void UpdateUserCustomData(bool assassins, bool playerWon)
    {
        networkHandler.UpdateUserCustomData(assassins, playerWon);
    }

    void OnPlayerJoined(GameDetails gameDetails)
    {
        onPlayerJoined?.Invoke(gameDetails);
    }

    /// <summary>
    /// Resets the disconnected flag and empties the action log, so turn counting starts again at
    /// zero for each new game.
    /// </summary>
    void OnGameStarted(bool isRanked)
    {
        disconnected = false;
        GameActions.Clear();
        onGameStarted?.Invoke(isRanked);
    }

    /// <summary>
    /// The coroutine only reaches its first yield in this call, so the flag is already true before
    /// subscribers hear about the disconnect at the end of the frame.
    /// </summary>
    void OnDisconnected()
    {
        StartCoroutine(OnDisconnectedCoroutine());
        disconnected = true;
    }

    /// <summary>
    /// Waits until the end of the frame, then reports internet reachability and the handler's login
    /// status. Subscribers can then tell a lost network (false, x) from a server drop while still
    /// logged in (true, true).
    /// </summary>
    IEnumerator OnDisconnectedCoroutine()
    {
        yield return new WaitForEndOfFrame();

        bool internetConnected = Application.internetReachability != NetworkReachability.NotReachable;

        if (onDisconnected != null)
        {
            Debug.Log("OnDisconnected: internet: " + internetConnected + " logged: " + networkHandler.IsLoggedIn);
            onDisconnected(internetConnected, networkHandler.IsLoggedIn);
        }

        disconnected = true;
    }

    /// <summary>
    /// Unity calls this when the app gains or loses focus. A loading indicator is shown at once
    /// when focus is lost, and the checks themselves are deferred to the coroutine.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        if (!focus)
        {
            core.ShowLoadingIndicator();
        }
        StartCoroutine(OnApplicationFocusCoroutine(focus));
    }

    /// <summary>
    /// Whatever the flag held before is overwritten from reachability alone, so the branch taken
    /// below depends only on whether the device has internet when focus returns.
    /// </summary>
    IEnumerator OnApplicationFocusCoroutine(bool focus)
    {
        yield return new WaitForEndOfFrame();
        Debug.Log("*******OnApplicationFocus: " + focus + " " + disconnected);

        bool internetConnected = Application.internetReachability != NetworkReachability.NotReachable;

        // This value is read by the focus branch below.
        if (!internetConnected)
        {
            disconnected = true;
        }
        else
        {
            disconnected = false;
        }

        // On regaining focus without internet, the handler is forced to disconnect and subscribers
        // are told (false, logged). If no one is subscribed, nothing happens. With internet, the
        // connection is always dropped and reopened, even if it was still alive.
        if (focus)
        {
            if (disconnected && onDisconnected != null)
            {
                Debug.Log("OnApplicationFocus: internet: " + internetConnected + " logged: " + networkHandler.IsLoggedIn);

                networkHandler.ForceDisconnect();

                onDisconnected(internetConnected, networkHandler.IsLoggedIn);
            }
            else if (internetConnected)
            {
                // Disconnecting first makes Connect start a fresh session instead of keeping the
                // old state.
                networkHandler.ForceDisconnect();

                networkHandler.Connect();
            }
        }
    }

    void OnActionRequired()
    {
        ActionRequired?.Invoke();
    }

    void OnCitizensReceived(List<int> citizensIds)
    {
        CitizensReceived?.Invoke(citizensIds);
    }

    void OnDeckReceived(List<int> cardsIds)
    {
        onDeckReceived?.Invoke(cardsIds);
    }

    void OnAssassinsChosen(List<Vector2> assassinsPos)
    {
        AssassinsChosen?.Invoke(assassinsPos);
    }

    void OnKingStartPositionChosen(int positionID)
    {
        KingStartPositionChosen?.Invoke(positionID);
    }

    void OnNewActionCard(int actionCardID)
    {
        NewActionCardEvent?.Invoke(actionCardID);
    }

    /// <summary>
    /// Remote end-of-turn messages are logged just like local ones, so GetTurnsPassed counts the
    /// turns of both players.
    /// </summary>
    void OnEndTurn(int[] boardState, bool kingTurn)
    {
        GameActions.Add(GameAction.Create(ActionsRules.EActionType.EndTurn, kingTurn));

        EndTurnEvent?.Invoke(boardState);
    }

    /// <summary>
    /// These relays call their events without a null check, so each event needs a subscriber before
    /// the handler can raise it.
    /// </summary>
    private void OnCharacterMoveEvent(Vector2 startPos, Vector2 destPos, int cost)
    {
        CharacterMoveEvent(startPos, destPos, cost);
    }

    private void OnCitizenCapturedEvent(Vector2 knightPos, Vector2 citizenPos, int cost)
    {
        CitizenCapturedEvent(knightPos, citizenPos, cost);
    }

    private void OnPushCitizensEvent(Vector2 knightPos, ActionsRules.EPushDirection direction, int cost)
    {
        CitizenPushedEvent(knightPos, direction, cost);
    }

    private void OnCharacterKilledEvent(Vector2 killerPos, Vector2 victimPos, int cost)
    {
        CharacterKilledEvent(killerPos, victimPos, cost);
    }

    private void OnAssassinRevealedEvent(Vector2 assassinPos, int cost)
    {
        AssassinRevealedEvent(assassinPos, cost);
    }

    private void OnKingEscape(Vector2 kingPos, int cost)
    {
        KingEscapeEvent(kingPos, cost);
    }

    private void OnGameFinished(GameManager.EGameFinishedReason reason)
    {
        GameFinishedEvent(reason);
    }

    /// <summary>
    /// Subscribers are told first, with false as the second argument. The game is then reported
    /// over with the local player as the winner, whatever the reason was.
    /// </summary>
    void OnOpponentDisconnected(EOpponentLeftReason reason)
    {
        onOpponentDisconnected?.Invoke(reason, false);
        // The win/loss value goes through SendGameOver on the handler.
        GameOver(true);
    }

    void OnPlayerTimeout()
    {
        onPlayerTimeout?.Invoke();
    }

    void OnOpponentRejoin()
    {
        TryLaunchEvent(onOpponentBackToGame);
    }

    void OnGameInProgressFound(OnlineGameData game)
    {
        onGameInProgressFound?.Invoke(game);
    }

    /// <summary>
    /// Replaces the local action log with the handler's, clears the disconnected flag, and then
    /// hands the status to subscribers so that they rebuild from that log.
    /// </summary>
    void OnResumeGameReady(EResumeStatus resumeStatus)
    {
        GameActions.Clear();
        GameActions = networkHandler.GetGameActions();
        disconnected = false;
        onResumeGameReady?.Invoke(resumeStatus);
    }

    void OnLocalGameStateCorupted()
    {
        GameActions.Clear();
        GameActions = networkHandler.GetGameActions();
        onResumeGameReady?.Invoke(EResumeStatus.GameResync);
    }

    /// <summary>
    /// Null-safe invoke, shared by the events that take no arguments.
    /// </summary>
    void TryLaunchEvent(Action eventAction)
    {
        eventAction?.Invoke();
    }

    /// <summary>
    /// Counts EndTurn entries in the log. For example, a log of citizens, move, EndTurn, move,
    /// EndTurn gives 2; entries of type None are ignored.
    /// </summary>
    int GetTurnsPassed()
    {
        int turnsPassed = 0;

        foreach (GameAction action in GameActions)
        {
            if (action.ActionType == ActionsRules.EActionType.EndTurn)
            {
                turnsPassed++;
            }
        }

        return turnsPassed;
    }

    void OnChatMessageReceived(string msg)
    {
        onChatMessageReceived?.Invoke(msg);
    }

    void OnRankingReceived(List<OnlineRank> ranks)
    {
        onRankingReceived?.Invoke(ranks);
    }

    public enum EOpponentLeftReason
    {
        Forfit,
        Timeout,
    }

    /// <summary>
    /// The status a resume reports to onResumeGameReady; ForceSynchroGame and a corrupted local
    /// state always report GameResync.
    /// </summary>
    public enum EResumeStatus
    {
        OpponentTimeout,
        OpponentLeft,
        PlayerTimeout,
        GameOk,
        GameResync,
        OpponentForfearted,
    }

    /// <summary>
    /// Value type, so each list element is a copy, and changing an element taken from a received
    /// list does not change the list.
    /// </summary>
    [System.Serializable]
    public struct OnlineGameData
    {
        public string Name;
        public int MapId;
        public bool IsKing;
        public long GameID;
        public bool RankedGame;
        public int playersNum;
        public string kingPlayerName;
        public string assassinPlayerName;
        public bool isMyGame;
    }
}
