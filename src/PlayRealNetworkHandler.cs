/*
 * Links two back ends for online play. A REST service handles accounts, tokens, stored stats,
 * friends and leaderboards, and a game controller holds the real-time server connection for lobby,
 * matches and chat. Connect starts both at once, and each side's success callback sets its own
 * flag and checks the other's, so the joint steps (OnBothConnected, later OnBothAuthenticated) run
 * when the second side finishes. Autologin searches for the stored login, signs in to REST with
 * the stored refresh token, then hands the new access token to the controller; the user-details
 * reply completes login. REST calls read authenticationTokens and many read user, so the connect
 * and search replies must come first.
 */
using System;
using System.Collections.Generic;
using RentaBex.AccountManagement.Plugin.Manager;

using com.zenmerix;
using com.zenmerix.game.push;
using RentaBex.Common.Plugin.Domain;
using RentaBex.PlayReal.Plugin.Manager;
using RentaBex.PlayReal.Plugin.Utils;
using com.zenmerix.async;
using UnityEngine.UI;
using RentaBex.Common.Plugin.Network;
using static ActionsRules;
using System.Collections;
using System.Text;
using UnityEngine;
using System.Text.RegularExpressions;

/// <summary>
/// Derives from BaseNetworkHandler and uses StartCoroutine, StopCoroutine and OnApplicationFocus,
/// so it runs as a Unity component; the overrides are the surface the rest of the game calls.
/// </summary>
public sealed class PlayRealNetworkHandler : BaseNetworkHandler
{
    /// <summary>
    /// Set in the inspector; Init passes its ServerConnection and Persistence to the controller, so
    /// it must be assigned before Init runs.
    /// </summary>
    [SerializeField] private PlayRealManager playRealManager;
    public Action onGetBuddies;

	/// <summary>
	/// Shared instance taken from AccountManager in InitRestAPI, not created here; its events are
	/// subscribed there and removed in Dispose.
	/// </summary>
	private RestAPI restAPI;

    //These objects are gotten after a succesfull login and are used for onwards communication
    private ApiResponseUser user;
    /// <summary>
    /// Filled first by the REST connect reply, then replaced by the sign-in reply; REST requests
    /// send its access_token, so a request made before the connect reply reads a null field.
    /// </summary>
    private AuthenticationTokens authenticationTokens;
    /// <summary>
    /// Set by the REST connect reply and cleared in OnDisconnected; OnScalableServerConnected
    /// checks it to know whether REST is already up.
    /// </summary>
    private bool restAPIconnected = false;
    /// <summary>
    /// Set by the REST sign-in reply and cleared on disconnect or auth error;
    /// OnScalableServerAuthenticated continues login only while it is true.
    /// </summary>
    private bool restAPIauthenticated = false;
	/// <summary>
	/// One pending callback for AddFriend; a second AddFriend before the first reply replaces it,
	/// and it is cleared once it has run.
	/// </summary>
	private Action onFriendAdd;
	/// <summary>
	/// Same single-slot rule as onFriendAdd, for RemoveFriend.
	/// </summary>
	private Action onFriendRemove;

	/// <summary>
	/// Handle of the 30-second timeout started by RejoinGame(); OnResumeGameReady stops and clears
	/// it.
	/// </summary>
	private Coroutine rejoinTimeoutCoroutine;
	/// <summary>
	/// Kept as the enumerator, not a Coroutine handle, so LeaveGame and SendGameOver can pass it to
	/// StopCoroutine to end the sync started in OnGameStarted.
	/// </summary>
	private IEnumerator gameSyncRoutine;

	/// <summary>
	/// Raised at each autologin attempt and again when a found reply continues one.
	/// </summary>
	private int loginTrial = 1;

	/// <summary>
	/// True from the moment TryToAutologin starts a search until the found or not-found reply; it
	/// tells the found handlers to go on to refresh-token sign-in instead of reporting the result
	/// to the UI.
	/// </summary>
	private bool autologinFlowCorrect;

	/// <summary>
	/// Created in Init; the properties below dereference it, so none of them may be read before
	/// Init.
	/// </summary>
	private PlayRealGameController playRealGameController;

	private bool userDataIsActive;

	/// <summary>
	/// Both sides must be connected. IsLoggedIn pairs the REST connected flag with the controller's
	/// own logged-in state.
	/// </summary>
	public override bool IsConnected { get { return restAPIconnected && playRealGameController.IsConnected; } }
	public override bool IsLoggedIn { get { return restAPIconnected && playRealGameController.IsLoggedIn; } }
	/// <summary>
	/// Read from the stored login key, so it survives a restart and is empty after Logout deletes
	/// that key.
	/// </summary>
	public override string PlayerName { get { return PlayerPrefs.GetString("asmodee_login", string.Empty); } }
	public override string OpponentsName { get { return playRealGameController.OpponentsName; } }

	/// <summary>
	/// REST setup runs first, then a new controller is created and each of its events is routed to
	/// a handler here; handlers not defined in this file are inherited from the base class.
	/// </summary>
	public override void Init ()
    {
        connected = false;
        loggedIn = false;

		InitRestAPI();

		//Init the Scable Server connection (handles everything outside of login stuff)
		playRealGameController = new PlayRealGameController();
		playRealGameController.Init(playRealManager.ServerConnection, playRealManager.Persistence);

		playRealGameController.onConnected += OnScalableServerConnected;
		playRealGameController.onDisconnected += OnDisconnected;
		playRealGameController.onAuthenticated += OnScalableServerAuthenticated;
		playRealGameController.onLoginFailed += OnLoginFailed;
		playRealGameController.onLobbyEntered += OnLobbyEntered;
		playRealGameController.onGameCreated += OnGameCreated;
		playRealGameController.onGameListReceived += OnGameListReceived;
		playRealGameController.onLobbbyPlayersReceived += OnLobbyPlayersReceived;
		playRealGameController.onObservableGameListReceived += OnObservableGameListReceived;
		playRealGameController.onPlayerJoined += OnPlayerJoined;
		playRealGameController.onGameStarted += OnGameStarted;
		playRealGameController.onConnectionStatusChanged += OnConnectionStatusChanged;
		playRealGameController.onResumeGameReady += OnResumeGameReady;
		playRealGameController.onOpponentDisconnected += OnOpponentDisconnected;
		playRealGameController.onLocalPlayerTimeout += OnPlayerTimeout;
		playRealGameController.onOpponentBackToGame += OnOpponentBackToGame;
		playRealGameController.onGameInProgressFound += OnGameInProgressFound;
		playRealGameController.onLocalGameStateCorupted += OnLocalGameStateCorupted;
		playRealGameController.onCitizensReceived += OnCitizensReceived;
		playRealGameController.onDeckReceived += OnDeckReceived;
		playRealGameController.onAssassinsChosen += OnAssassinsChosen;
		playRealGameController.onKingStartPositionChosen += OnKingStartPositionChosen;
		playRealGameController.onNewActionCard += OnNewActionCard;
		playRealGameController.onEndTurn += OnEndTurn;
		playRealGameController.onCharacterMove += OnCharacterMove;
		playRealGameController.onCitizenCaptured += OnCitizenCaptured;
		playRealGameController.onPushCitizens += OnPushCitizens;
		playRealGameController.onCharacterKilled += OnCharacterKilled;
		playRealGameController.onAssassinRevealed += OnAssassinRevealed;
		playRealGameController.onKingEscape += OnKingEscape;
		playRealGameController.onGameFinished += OnGameFinished;
		playRealGameController.onRecievedBuddies += OnRecievedBuddies;
		playRealGameController.onBuddiesUpdated += OnBuddiesUpdated;
		playRealGameController.onRecievedInvitiationList += OnRevievedInvitationList;
		playRealGameController.onRecievedGameInvitation += OnRecievedGameInvitation;
		playRealGameController.onCreatedInvitationalGame += OnCreatedInvitationalGame;
		playRealGameController.onInvitationAnswered += OnInvitationAnswered;
		playRealGameController.onActionRequired += OnActionRequired;
		playRealGameController.onChatMessageReceived += OnChatMessageReceived;
		playRealGameController.onUserUpdated += OnUserDataUpdated;
		playRealGameController.onPlayerClockUpdate += OnPlayerClockUpdate;
	}

	/// <summary>
	/// Resets both REST flags and subscribes to the REST events. Each subscription has a matching
	/// removal in Dispose, so an event added here needs one there too; calling this twice without
	/// Dispose would attach every handler twice.
	/// </summary>
	private void InitRestAPI()
	{
		restAPIconnected = false;
		restAPIauthenticated = false;
		restAPI = AccountManager.Instance.RestAPI;
		restAPI.AccountCreatedEvent += OnAccountCreated;
		restAPI.AccountCreationErrorEvent += OnAccountCreationError;
		restAPI.AuthenticationErrorEvent += OnAuthenticationError;
		restAPI.AuthenticationSuccessEvent += OnAuthenticationSuccess;
		restAPI.ConnectionSuccessEvent += OnConnectionSuccess;
		restAPI.EmailFoundEvent += OnEmailFound;
		restAPI.EmailNotFoundEvent += OnEmailNotFound;
		restAPI.LoginFoundEvent += OnLoginFound;
		restAPI.LoginNotFoundEvent += OnLoginNotFound;
		restAPI.SteamUserFoundEvent += OnSteamUserFound;
		restAPI.LostPasswordEmailSentEvent += OnLostPasswordEmailSent;
		restAPI.LostPasswordErrorEvent += OnLostPasswordError;
		restAPI.ErrorEvent += OnError;
		restAPI.RequestTimedOutEvent += OnTimeout;
	}

	/// <summary>
	/// Only the controller reconnects here; the REST flags are left as they are.
	/// </summary>
	protected override void ReconnectScalableServer ()
	{
		playRealGameController.Reconnect();
	}

	/// <summary>
	/// Removes the fourteen handlers added in InitRestAPI from the same restAPI instance.
	/// </summary>
	private void Dispose()
	{
		restAPI.AccountCreatedEvent -= OnAccountCreated;
		restAPI.AccountCreationErrorEvent -= OnAccountCreationError;
		restAPI.AuthenticationErrorEvent -= OnAuthenticationError;
		restAPI.AuthenticationSuccessEvent -= OnAuthenticationSuccess;
		restAPI.ConnectionSuccessEvent -= OnConnectionSuccess;
		restAPI.EmailFoundEvent -= OnEmailFound;
		restAPI.EmailNotFoundEvent -= OnEmailNotFound;
		restAPI.LoginFoundEvent -= OnLoginFound;
		restAPI.LoginNotFoundEvent -= OnLoginNotFound;
		restAPI.SteamUserFoundEvent -= OnSteamUserFound;
		restAPI.LostPasswordEmailSentEvent -= OnLostPasswordEmailSent;
		restAPI.LostPasswordErrorEvent -= OnLostPasswordError;
		restAPI.ErrorEvent -= OnError;
		restAPI.RequestTimedOutEvent -= OnTimeout;
	}

	#region Network functions

	/// <summary>
	/// Uses user.avatar, which PlayerDataCallback sets from the user details at login, so it needs
	/// a completed login; before that user is null.
	/// </summary>
	public override void LoadPlayerAvatorAsync(Image image)
	{
		var avatarURL = user.avatar;
		DynamicAvatarLoader.LoadPlayerAvatar(this, avatarURL, image);
	}

	/// <summary>
	/// Builds the URL with GetAvatarURL, which returns an empty string when the opponent has no
	/// player data or no avatar.
	/// </summary>
	public override void LoadOpponentAvatorAsync(Image image)
	{
		var avatarURL = GetAvatarURL(playRealGameController.GetOpponentPlayer().DoWPlayer);
		DynamicAvatarLoader.LoadPlayerAvatar(this, avatarURL, image);
    }

    public override long GetCurrentGameID()
    {
        return playRealGameController.GetGameID();
    }

	/// <summary>
	/// Picks one source in priority order: an image name formatted into the built-in avatar
	/// template, then a location used as given, then a positive uploaded id formatted into the
	/// upload template, else the default. An avatar with empty image and location and id 7 yields
	/// uploadedAvatarsLocation formatted with 7. A null player or avatar gives an empty string, not
	/// the default.
	/// </summary>
	private string GetAvatarURL(Player dowPlayer)
	{
		var avatarURL = String.Empty;
		if (dowPlayer != null && dowPlayer.avatar != null)
        {
			if (!String.IsNullOrEmpty(dowPlayer.avatar.image))
			{
				avatarURL = String.Format(AvatarPortraitLoader.dowAvatarsLocation, dowPlayer.avatar.image);
			}
			else if (!String.IsNullOrEmpty(dowPlayer.avatar.location))
			{
				avatarURL = dowPlayer.avatar.location;
			}
			else if (dowPlayer.avatar.id > 0)
			{
				avatarURL = String.Format(AvatarPortraitLoader.uploadedAvatarsLocation, dowPlayer.avatar.id);
			}
			else
			{
				avatarURL = AvatarPortraitLoader.defaultAvatarLocation;
			}
		}
		return avatarURL;
	}

	#endregion

	#region ==========================NETWORK FUNCTIONS==============================

	//This will connect to both REstAPI and the ScalableServer
	public override void Connect()
	{
		// Neither connect waits. The replies may arrive in either order, because each one checks
		// the other side's flag.
		playRealGameController.Connect();
		ConnectToRestAPI();
    }

	private void ConnectToRestAPI()
    {
		// Reports WaitingConnection through the filtering override below before the request
		// starts.
		OnConnectionStatusChanged(NetworkManager.ConnectionState.WaitingConnection);
		restAPI.Connect ();
    }

	public override void SearchByEmail(string email)
	{
		// Does nothing unless both sides are connected. The search uses the access token from the
		// connect reply, and the answer comes through OnEmailFound or OnEmailNotFound.
		if (IsConnected)
			restAPI.SearchByEmail(authenticationTokens.access_token, email);
	}

	public override void SearchByLogin(string login)
	{
		// Same rule as SearchByEmail; the false argument goes to the REST call as given, and the
		// answer comes through OnLoginFound or OnLoginNotFound.
		if (IsConnected)
			restAPI.SearchByLogin(authenticationTokens.access_token, login, false);
	}

	/// <summary>
	/// Called by the found handlers during autologin. The check relies on the order of
	/// ConnectionState values: only states at or after RestartAuthentification send the request. A
	/// missing stored token is sent as an empty string.
	/// </summary>
	private void LoginWithRefreshToken()
	{
		if (CurrentConnectionState >= NetworkManager.ConnectionState.RestartAuthentification)
		{
			string refreshToken = PlayerPrefs.GetString("asmodee_refresh_token");
			restAPI.AuthenticationWithRefreshToken(refreshToken);
		}
	}

	// login with the stored login name
	public override void Login(string password)
	{
		// Needs user from an earlier found reply; the result arrives at OnAuthenticationSuccess or
		// OnAuthenticationError.
		if (CurrentConnectionState >= NetworkManager.ConnectionState.RestartAuthentification)
		{
			restAPI.Authentication(user.login_name, password);
		}
	}

	/// <summary>
	/// The login is stored before the request, so PlayerName shows it even when sign-in then fails.
	/// </summary>
	public override void Login(string login, string password)
	{
		if (CurrentConnectionState >= NetworkManager.ConnectionState.RestartAuthentification)
        {
			PlayerPrefs.SetString("asmodee_login", login);
			restAPI.Authentication(login, password);
		}
	}

	
	/// <summary>
	/// Clears the stored credentials so no autologin happens on the next connect. Both connections
	/// are then restarted so a new sign-in can begin.
	/// </summary>
	public override void Logout()
	{
		PlayerPrefs.DeleteKey("asmodee_login");
		PlayerPrefs.DeleteKey("asmodee_refresh_token");
		// With both stored keys gone, TryToAutologin returns false once Connect has brought both
		// sides back.
		playRealGameController.Disconnect();

		Connect ();
	}

	/// <summary>
	/// The REST side is not touched here; its flags are reset in OnDisconnected.
	/// </summary>
	public override void ForceDisconnect()
    {
        if (playRealGameController != null)
            playRealGameController.Disconnect();
	}

	/// <summary>
	/// After this, the REST connect and sign-in replies must both arrive again before the joint
	/// connect and login steps can run.
	/// </summary>
	protected override void OnDisconnected()
	{
		restAPIconnected = false;
		restAPIauthenticated = false;
		base.OnDisconnected();
	}

	/// <summary>
	/// This and the account calls below send the access token with no connection check, so they
	/// need the REST connect reply first.
	/// </summary>
	public override void CreateAccount(string email, string password, bool newsletter, string login = "")
	{
		restAPI.CreateAccount(authenticationTokens.access_token, email, password, newsletter, login);
	}

	/// <summary>
	/// Also needs user, which is set by a found reply.
	/// </summary>
	public override void ResetPassword()
	{
		restAPI.ResetPassword(authenticationTokens.access_token, user.user_id);
	}

	public override void LinkAccountWithSteam (string steamUserID)
	{
		restAPI.LinkWithSteamAccount (authenticationTokens.access_token, steamUserID, null);
	}

	public override void UnlinkSteamAccount (string steamUserID)
	{
		restAPI.UnlinkWithSteamAccount (authenticationTokens.access_token, steamUserID, null);
	}

	/// <summary>
	/// Called from OnSteamUserFound; the reply reaches the same sign-in handlers as a password
	/// login.
	/// </summary>
	public override void AuthenticateWithSteam (uint steamAppID, string steamSessionTicket)
	{
		restAPI.AuthenticationWithSteam (steamAppID, steamSessionTicket);
	}

	/// <summary>
	/// This and the lobby calls below are dropped without notice unless IsLoggedIn is true.
	/// </summary>
	public override void EnterLobby()
	{
		if (IsLoggedIn)
			playRealGameController.EnterLobby();
	}

	public override void ExitLobby()
	{
		if (IsLoggedIn)
			playRealGameController.ExitLobby();
	}

	public override void SubscribeToObservableGames(bool subscribe)
	{
		if (IsLoggedIn)
			playRealGameController.SubscribeToObservableGames(subscribe);
	}

	public override void GetPlayerGames()
	{
		if (IsLoggedIn)
			playRealGameController.GetPlayerGames();
	}

	/// <summary>
	/// Uses the same avatar priority as GetAvatarURL. AvatarURL is left unset when the avatar is
	/// null, and Id and Name too when the opponent's player data is null.
	/// </summary>
	public override NetworkManager.OnlineFriendData GetOpponent()
	{
		var playerInfo = playRealGameController.GetOpponentPlayer().DoWPlayer;
		var userData = new NetworkManager.OnlineFriendData
		{
			Id = playerInfo != null ? playerInfo.w_w_w_id : 0,
			Name = playerInfo != null ? playerInfo.name : null,
			IsActive = true,
		};

		if (playerInfo != null && playerInfo.avatar != null)
		{
			if (!string.IsNullOrEmpty(playerInfo.avatar.image))
				userData.AvatarURL = string.Format(RentaBex.PlayReal.Plugin.Utils.AvatarPortraitLoader.dowAvatarsLocation, playerInfo.avatar.image);
			else if (!string.IsNullOrEmpty(playerInfo.avatar.location))
				userData.AvatarURL = playerInfo.avatar.location;
			else if (playerInfo.avatar.id > 0)
				userData.AvatarURL = string.Format(RentaBex.PlayReal.Plugin.Utils.AvatarPortraitLoader.uploadedAvatarsLocation, playerInfo.avatar.id);
			else
				userData.AvatarURL = RentaBex.PlayReal.Plugin.Utils.AvatarPortraitLoader.defaultAvatarLocation;
		}

		return userData;
	}

	/// <summary>
	/// The enumerator is stored before the base call so that LeaveGame and SendGameOver can stop
	/// it.
	/// </summary>
	protected override void OnGameStarted(bool isRanked)
	{
		StartCoroutine(gameSyncRoutine = playRealGameController.KeepGameSynced());
		base.OnGameStarted(isRanked);
	}

	/// <summary>
	/// Filters Connected: it passes only when REST is connected and autologin is not waiting for
	/// sign-in. A Connected report from the controller before the REST reply is dropped, and
	/// OnBothConnected re-sends it once both sides are up. During autologin, WaitingAuthentication
	/// is not overwritten. Every other state goes straight to the base.
	/// </summary>
	protected override void OnConnectionStatusChanged(NetworkManager.ConnectionState connectionState)
	{
		if (connectionState == NetworkManager.ConnectionState.Connected)
		{
			if (restAPIconnected && CurrentConnectionState != NetworkManager.ConnectionState.WaitingAuthentication)
			{
				base.OnConnectionStatusChanged (connectionState);
			}
		}
		else
		{
			base.OnConnectionStatusChanged (connectionState);
		}
	}

	public override void CreateGame(int mapId, bool isKing, byte[] user_data, bool isRankedGame)
	{
		if (IsLoggedIn)
			playRealGameController.CreateGame(mapId, isKing, user_data, isRankedGame);
	}

    /// <summary>
    /// A null reply is replaced by an empty OnlineSaveData, so onSuccess always receives an object.
    /// </summary>
    public override void GetSpecifiedUserData(int usersID, Action<OnlineSaveData> onSuccess)
    {
	    restAPI.GetSpecifiedUserData(authenticationTokens.access_token, usersID, data =>
        {
	        if (data == null)
		        data = new OnlineSaveData();
	        onSuccess(data);
        });
    }

    /// <summary>
    /// Same null rule as GetSpecifiedUserData, for the signed-in user's own data.
    /// </summary>
    public override void GetUserCustomData(Action<OnlineSaveData> onSucces)
    {
        restAPI.GetGameData(authenticationTokens.access_token, data =>
        {
			if (data == null)
				data = new OnlineSaveData();
            onSucces(data);
        });
    }

	/// <summary>
	/// Reads the stored stats, counts one more game for the side played, and writes them back. A
	/// value that fails to parse counts as 0, and only the keys of the side played, the shared
	/// totals and bestRank are sent.
	/// </summary>
	public override void UpdateUserCustomData(bool assassins, bool won)
    {
        restAPI.GetGameData(authenticationTokens.access_token, data =>
        {
            if (data == null)
                data = new OnlineSaveData();

	        var customDataValues = new List<KeyValuePair<string, string>>();
            if (assassins)
            {
				int.TryParse(data.gamesPlayed, out int gamesPlayed);
				int.TryParse(data.gamesWon, out int gamesWon);

                int.TryParse(data.assassinsPlayed, out int assassinsPlayed);
                int.TryParse(data.assassinsWon, out int assassinsWon);

                // Example: stored gamesPlayed "4" and assassinsPlayed "2" with a win give 5 and 3,
                // and both win counters rise by one. A stored bestRank of "0" with user.rank 12
                // gives 12; a stored 8 stays 8.
                long.TryParse(data.bestRank, out long rank);

                gamesPlayed++;
                assassinsPlayed++;

                if(won)
                {
                    gamesWon++;
                    assassinsWon++;
                }

                // The stored rank is replaced when none is stored or user.rank is the better (smaller) one.
                if(user.rank > 0 && (rank == 0 || rank > user.rank))
                {
                    rank = user.rank;
                }

                customDataValues.Add(new KeyValuePair<string, string>("gamesPlayed", gamesPlayed.ToString()));
                customDataValues.Add(new KeyValuePair<string, string>("gamesWon", gamesWon.ToString()));

                customDataValues.Add(new KeyValuePair<string, string>("assassinsPlayed", assassinsPlayed.ToString()));
                customDataValues.Add(new KeyValuePair<string, string>("assassinsWon", assassinsWon.ToString()));

                customDataValues.Add(new KeyValuePair<string, string>("bestRank", rank.ToString()));
            }
            else
            {
                // Same steps as the assassins branch, using the king counters instead.
                int.TryParse(data.gamesPlayed, out int gamesPlayed);
                int.TryParse(data.gamesWon, out int gamesWon);

                int.TryParse(data.kingPlayed, out int kingPlayed);
                int.TryParse(data.kingWon, out int kingWon);

                long.TryParse(data.bestRank, out long rank);

                gamesPlayed++;
                kingPlayed++;

                if (won)
                {
                    gamesWon++;
                    kingWon++;
                }

                if (user.rank > 0 && (rank == 0 || rank > user.rank))
                {
                    rank = user.rank;
                }

                customDataValues.Add(new KeyValuePair<string, string>("gamesPlayed", gamesPlayed.ToString()));
                customDataValues.Add(new KeyValuePair<string, string>("gamesWon", gamesWon.ToString()));

                customDataValues.Add(new KeyValuePair<string, string>("kingPlayed", kingPlayed.ToString()));
                customDataValues.Add(new KeyValuePair<string, string>("kingWon", kingWon.ToString()));

                customDataValues.Add(new KeyValuePair<string, string>("bestRank", rank.ToString()));
            }
            restAPI.SetGameData(authenticationTokens.access_token, customDataValues, OnGameDataSet);
        });
        // The game's victory, if any, is added to the player's score on the leaderboard.
        PublishScore(WINS_LEADERBOARD, won ? NetworkManager.SCORE_WIN : NetworkManager.SCORE_LOOSE);
    }

    /// <summary>
    /// Completion callback shared by every SetGameData call in this class; it only logs.
    /// </summary>
    void OnGameDataSet()
    {
        Debug.Log("Game data was set");
    }

    public override void JoinGame(long gameID, byte[] user_data)
	{
		playRealGameController.JoinGame(gameID, user_data);
	}

	public override GameManager.EPlayerRole GetLocalPlayerRole()
	{
		return playRealGameController.GetLocalPlayerRole();
	}

	/// <summary>
	/// Runs a 30-second timeout alongside the rejoin; if OnResumeGameReady does not come first, the
	/// controller connection is dropped.
	/// </summary>
	public override void RejoinGame()
	{
		playRealGameController.RejoinGame();

		rejoinTimeoutCoroutine = StartCoroutine(RejoinGameTimeoutCoroutine());
	}

	private IEnumerator RejoinGameTimeoutCoroutine()
	{
		yield return new WaitForSeconds(30);
		ForceDisconnect();
	}

	/// <summary>
	/// Stops the timeout before passing the status on, so a resumed game is not cut off later. The
	/// null check covers resumes that did not start with RejoinGame().
	/// </summary>
	protected override void OnResumeGameReady(NetworkManager.EResumeStatus resumeStatus)
	{
		if (rejoinTimeoutCoroutine != null)
		{
			StopCoroutine(rejoinTimeoutCoroutine);
		}
		rejoinTimeoutCoroutine = null;

		base.OnResumeGameReady(resumeStatus);
	}

	/// <summary>
	/// This overload starts no timeout.
	/// </summary>
	public override void RejoinGame(long gameID)
	{
		playRealGameController.RejoinGame(gameID);
	}

	public override List<GameAction> GetGameActions()
    {
		return playRealGameController.GetGameActions();
    }
    

	public override void LeaveGame()
	{
		// When not logged in, nothing happens, and the sync coroutine is not stopped either.
		if (IsLoggedIn)
		{
			playRealGameController.LeaveGame();
			StopCoroutine(gameSyncRoutine);
		}
	}

	public override void LeaveGame(long gameId)
	{
		if (IsLoggedIn)
		{
			playRealGameController.LeaveGame(gameId);
			StopCoroutine(gameSyncRoutine);
		}
	}

	/// <summary>
	/// Unlike LeaveGame, this sends the result and stops the sync with no login check.
	/// </summary>
	public override void SendGameOver(bool localPlayerWon)
	{
		playRealGameController.SendGameOver(localPlayerWon);
		StopCoroutine(gameSyncRoutine);
	}

	/// <summary>
	/// This and the Send methods after it pass their arguments to the controller unchanged; costs
	/// and AI flags are not checked here.
	/// </summary>
	public override void SendAssassinsChosen(BaseTileScript[] assassins)
	{
		playRealGameController.SendAssassinsChosen(assassins);
	}
	
	public override void SendKingStartPositionChosen(int positionID)
	{
		playRealGameController.SendKingStartPositionChosen(positionID);
	}

	public override void SendCitizensIds(List<int> citizensIds)
	{
		playRealGameController.SendCitizensIds(citizensIds);
	}

	public override void SendDeck(List<int> actionCards)
	{
		playRealGameController.SendDeck(actionCards);
	}

	public override void SendNewActionCard(int actionCardID, bool isAI)
	{
		playRealGameController.SendNewActionCard(actionCardID, isAI);
	}

	public override void SendKingEnterCastle(BaseCharacterScript king, int cost)
	{
		playRealGameController.SendKingEnterCastle(king, cost);
	}

	public override void SendGameFinished(GameManager.EGameFinishedReason reason)
	{
		playRealGameController.SendGameFinished(reason);
	}

	public override void EndTurn(int[] boardState, bool kingTurn, bool isAI)
	{
		playRealGameController.EndTurn(boardState, kingTurn, isAI);
	}

	public override void SendCharacterMove(BaseCharacterScript character, BaseTileScript destinationTile, int moveCost, bool isAI)
	{
		playRealGameController.SendCharacterMove(character, destinationTile, moveCost, isAI);
	}

	public override void SendCitizenCaptured(BaseCharacterScript knight, BaseCharacterScript capturedCitizen, int cost, bool isAI)
	{
		playRealGameController.SendCitizenCaptured(knight, capturedCitizen, cost, isAI);
	}

	public override void SendPushCitizens(BaseCharacterScript knight, EPushDirection direction, int cost, bool isAI)
	{
		playRealGameController.SendPushCitizens(knight, direction, cost, isAI);
	}

	public override void SendAssassinRevealed(BaseCharacterScript assassin, int cost, bool isAI)
	{
		playRealGameController.SendAssassinRevealed(assassin, cost, isAI);
	}

	public override void SendCharacterKilled(BaseCharacterScript killer, BaseCharacterScript victim, int cost, bool isAI)
	{
		playRealGameController.SendCharacterKilled(killer, victim, cost, isAI);
	}

	#endregion

	#region ==========================CALLBACKS==============================
	/// <summary>
	/// Stores the tokens from the connect reply and marks REST connected. If the controller is
	/// already connected the joint step runs now; otherwise OnScalableServerConnected runs it
	/// later. A refresh token in the reply starts sign-in right after, so OnBothConnected runs
	/// before that request goes out.
	/// </summary>
	void OnConnectionSuccess(AuthenticationTokens authenticationTokens)
	{
		Debug.Log ("RestApi connected");
		this.authenticationTokens = authenticationTokens;
		restAPIconnected = true;

		if (playRealGameController.IsConnected)
			OnBothConnected();
		
		if (authenticationTokens.refresh_token != null)
        {
			Debug.Log ("RestApi auth start");
			restAPI.AuthenticationWithRefreshToken(authenticationTokens.refresh_token);
		}
    }

	/// <summary>
	/// During autologin, the found user leads straight to sign-in with the stored refresh token and
	/// the flag is cleared. Otherwise the base OnLoginFound is raised, with user already kept for
	/// Login(password).
	/// </summary>
	void OnLoginFound(ApiResponseUser user)
	{
		this.user = user;
		PlayerPrefs.SetString("asmodee_login", user.login_name);

		if (autologinFlowCorrect)
		{
			loginTrial++;
			LoginWithRefreshToken();
			autologinFlowCorrect = false;
		}
		else OnLoginFound();
	}

	/// <summary>
	/// Same handling as OnLoginFound for an email search. The stored login becomes the account's
	/// login name, not the email that was searched.
	/// </summary>
	void OnEmailFound(ApiResponseUser user)
	{
		this.user = user;
		PlayerPrefs.SetString("asmodee_login", user.login_name);

		if (autologinFlowCorrect)
		{
			loginTrial++;
			LoginWithRefreshToken();
			autologinFlowCorrect = false;
		}
		else OnLoginFound();
	}

	/// <summary>
	/// A login that is not found drops the stored refresh token. An email that is not found leaves
	/// it in place. Either ends an autologin, so the next search from the UI takes the normal path.
	/// </summary>
	void OnLoginNotFound()
	{
		PlayerPrefs.DeleteKey("asmodee_refresh_token");
		autologinFlowCorrect = false;
		OnEmailOrLoginNotFound();
	}

	void OnEmailNotFound()
	{
		autologinFlowCorrect = false;
		OnEmailOrLoginNotFound();
	}

	/// <summary>
	/// Keeps the found user, which OnAuthenticationSuccess reads, before signing in with the
	/// current app ID and session ticket.
	/// </summary>
	void OnSteamUserFound (ApiResponseUser _user)
	{
		user = _user;

		AuthenticateWithSteam (SteamManager.Instance.GetAppID(), SteamManager.Instance.GetSessionTicket());
	}

	/// <summary>
	/// Saves the refresh token and login for the next autologin. It then signs in to the game
	/// server with the new access token, the persisted session and the device identifier as ASCII
	/// bytes. Needs user from an earlier found reply; the controller's authenticated event then
	/// reaches OnScalableServerAuthenticated.
	/// </summary>
	void OnAuthenticationSuccess(AuthenticationTokens authentication_tokens)
	{
		Debug.Log("RestApi auth success");
		this.authenticationTokens = authentication_tokens;
		restAPIauthenticated = true;
		string refreshToken = this.authenticationTokens.refresh_token;
		PlayerPrefs.SetString ("asmodee_refresh_token", refreshToken);
		PlayerPrefs.SetString("asmodee_login",user.login_name);

		byte[] source = Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier);
        playRealGameController.AuthenticateWithAccessToken(user.login_name, authenticationTokens.access_token, PlayRealManager.Instance.Persistence.Session, Devices.Type.MOBILE_PHONE, source);
	}

	/// <summary>
	/// Finishes login by merging the REST details with the controller's logged-in player and
	/// caching user.avatar for LoadPlayerAvatorAsync. With fewer than 20 games no ranking is
	/// requested and the rank from the details is kept.
	/// </summary>
	void PlayerDataCallback(NetworkManager.OnlineFriendData response)
	{
		NetworkManager.OnlineFriendData userData = response;
		userData.IsActive = true;
		userData.IsFriend = false;
		userData.Karma = playRealGameController.LoggedPlayer.karma;
		userData.playerData = playRealGameController.LoggedPlayer;
		userData.GamesPlayed = playRealGameController.LoggedPlayer.nb_games;
		user.avatar = userData.AvatarURL;

		if (userData.GamesPlayed >= 20)
		{
			restAPI.GetPlayerRanking(authenticationTokens.access_token, user.user_id,
				userRank =>
				{
					// The ranking replaces the rank from the details. When it is positive, the
					// stored bestRank is updated if it is 0 or larger: stored 15 with new 9 writes
					// 9, while stored 5 with new 9 writes nothing. OnLoginSuccess does not wait
					// for that write.
					userData.Rank = (int)userRank.rank;
					if (userData.Rank > 0)
					{
						restAPI.GetGameData(authenticationTokens.access_token, data =>
						{
							if (data != null)
							{
								int.TryParse(data.bestRank, out int bestRank);
								if (bestRank > userData.Rank || bestRank == 0)
								{
									var customDataValues = new List<KeyValuePair<string, string>>
								{
									new KeyValuePair<string, string>("bestRank", userData.Rank.ToString())
								};

									restAPI.SetGameData(authenticationTokens.access_token, customDataValues, OnGameDataSet);
								}
							}
						});
					}
					OnLoginSuccess(userData);

				});
		}
		else OnLoginSuccess(userData);
	}

		#region  ============ listInit ============
		/// <summary>
		/// Rank is reported as 0 while the signed-in player has fewer than 20 games, the same
		/// threshold PlayerDataCallback uses; score is passed through.
		/// </summary>
		public override void GetPlayerRank(Action<NetworkManager.OnlineRank> callback)
		{
			restAPI.GetPlayerRanking(this.authenticationTokens.access_token, user.user_id, userRank =>
				{
					NetworkManager.OnlineRank onlineRank = new NetworkManager.OnlineRank()
					{
						rank = playRealGameController.LoggedPlayer.nb_games >= 20 ? (int)userRank.rank : 0,
						score = userRank.score
					};
					callback(onlineRank);
				});
		}

		/// <summary>
		/// For another player the rank is kept only when the reply's ranking is "established",
		/// otherwise it is 0; the game-count rule is not used here.
		/// </summary>
		public override void GetPlayerRankByID(int playerID, Action<NetworkManager.OnlineRank> callback)
		{
			restAPI.GetPlayerRanking(this.authenticationTokens.access_token, playerID, userRank =>
				{
					NetworkManager.OnlineRank onlineRank = new NetworkManager.OnlineRank()
					{
						rank = userRank.ranking == "established" ? (int)userRank.rank : 0,
						score = userRank.score
					};
					callback(onlineRank);
				});
		}

		/// <summary>
		/// Rebuilds the current user from the cached REST user and the controller's player. Unlike
		/// at login, Rank comes from the controller's player, not from the REST ranking.
		/// </summary>
		void OnUserDataUpdated()
		{
			NetworkManager.OnlineFriendData user = new NetworkManager.OnlineFriendData()
			{
				Name = this.user.login_name,
				AvatarURL = this.user.avatar,
				Id = this.user.user_id,
				IsActive = true,
				IsFriend = false,
				Karma = playRealGameController.LoggedPlayer.karma,
				playerData = playRealGameController.LoggedPlayer,
				Email = this.user.email,
				GamesPlayed = playRealGameController.LoggedPlayer.nb_games,
				Rank = playRealGameController.LoggedPlayer.rank
			};

			OnUpdateCurrentUser(user);
		}

		/// <summary>
		/// Clearing the flag means a later controller authenticated event does not finish login.
		/// </summary>
		void OnAuthenticationError(string error)
		{
			restAPIauthenticated = false;

			// Only this exact error message drops the stored refresh token, so the next start will
			// not try autologin with it.
			if (error == "Invalid refresh token")
			{
				PlayerPrefs.DeleteKey("asmodee_refresh_token");
			}

			OnLoginFailed(error);
		}

		void OnTimeout()
		{
			Debug.Log("Playreal restAPI timeout");
		}

		/// <summary>
		/// The created account object is not used; only the base notification is raised.
		/// </summary>
		void OnAccountCreated (ApiResponseUser user)
		{
			OnAccountCreated ();
		}

		void OnAccountCreationError(string error)
		{
			OnAccountCreateError(error);
		}

		void OnLostPasswordEmailSent()
		{
			OnResetPasswordEmailSent();
		}

		/// <summary>
		/// The error text is dropped, because the base notification takes no message.
		/// </summary>
		void OnLostPasswordError(string error)
		{
			OnResetPasswordError ();
		}

		/// <summary>
		/// If the REST reply came first, the controller is the second side and runs the joint step
		/// here; if not, OnConnectionSuccess runs it later.
		/// </summary>
		void OnScalableServerConnected()
		{
			if (restAPIconnected)
				OnBothConnected();
		}

		/// <summary>
		/// OnAuthenticationSuccess sets the REST flag before it starts the controller sign-in, so a
		/// sign-in it started finds the flag set here.
		/// </summary>
		void OnScalableServerAuthenticated(AsyncConnectedRequest asyncConnectedRequest)
		{
			if (restAPIauthenticated)
				OnBothAuthenticated();
		}

		/// <summary>
		/// The Connected report passes the filter because REST is connected by now; the base is
		/// then told whether autologin has started.
		/// </summary>
		void OnBothConnected()
		{
			OnConnectionStatusChanged(NetworkManager.ConnectionState.Connected);
			Debug.Log("OnBothConnected");
			OnConnected(TryToAutologin());
		}

		/// <summary>
		/// Both stored values must be non-empty; TryToAutologin uses the same test.
		/// </summary>
		public override bool HaveAuthDataStored()
		{
			string refreshToken = PlayerPrefs.GetString("asmodee_refresh_token", string.Empty);
			string login = PlayerPrefs.GetString("asmodee_login", string.Empty);

			if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(login))
				return false;

			return true;
		}

		/// <summary>
		/// Returns true without a new search when already waiting for sign-in, so a repeated
		/// OnBothConnected does not start a second autologin. With both keys stored, it moves to
		/// WaitingAuthentication, sets the autologin flag and searches the login, and the found
		/// handlers then sign in with the refresh token. Returns false when either key is missing.
		/// </summary>
		bool TryToAutologin()
		{
			if (GetConnectionState() == NetworkManager.ConnectionState.WaitingAuthentication)
				return true;

			loginTrial++;
			Debug.Log ("TryAutoLogin");
			string refreshToken = PlayerPrefs.GetString("asmodee_refresh_token", string.Empty);
			string login = PlayerPrefs.GetString("asmodee_login", string.Empty);

			if (!string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(login))
			{
				OnConnectionStatusChanged(NetworkManager.ConnectionState.WaitingAuthentication);
				autologinFlowCorrect = true;

				// Case-insensitive whole-string email test: a local part, an @ and a dotted domain
				// mean an email search, and anything else means a login search.
				bool isEmail = Regex.IsMatch(login, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);

				if (isEmail)
				{
					SearchByEmail(login);
				}
				else
				{
					SearchByLogin(login);
				}

				return true;
			}

			Debug.Log("no no no");
			return false;
		}

		/// <summary>
		/// Runs once both sides are signed in; the details for the stored user id go to
		/// PlayerDataCallback, which finishes login.
		/// </summary>
		void OnBothAuthenticated()
		{
			GetUserDetails(user.user_id, PlayerDataCallback);
		}

		//we want to ping as soon as we start the app in case the phone was in a deep sleep preventing the socket exception to be triggered
		void OnApplicationFocus(bool focus)
		{
			if (focus && CurrentConnectionState == NetworkManager.ConnectionState.Authenticated)
			{
				playRealGameController.PingToServer();
			}
		}

		/// <summary>
		/// Board that UpdateUserCustomData adds each game's result to.
		/// </summary>
		public const string WINS_LEADERBOARD = "wins";

		/// <summary>
		/// One queued leaderboard change: the board name and the amount to add.
		/// </summary>
		struct AsmodeeLeaderboardData
		{
			public string name;
			public int scoreToUpdate;
			public AsmodeeLeaderboardData(string _name, int _score)
			{
				name = _name;
				scoreToUpdate = _score;
			}
		}

		/// <summary>
		/// Set when UpdateLeaderboard sends a request and cleared only by the reply to a
		/// PublishScore call with sum false; the queue coroutine waits while it is set.
		/// </summary>
		bool leaderbordUpdateInProgress = false;
		int leaderboardScoreToAdd;
		string latestLeaderboardName;

		/// <summary>
		/// Pending updates, taken oldest first by UpdatingLeaderboardQueue.
		/// </summary>
		List<AsmodeeLeaderboardData> updatesQueue = new List<AsmodeeLeaderboardData>();

	Coroutine leaderboardUpdateCoroutine;

	/// <summary>
	/// The name and score are kept in fields; the score callback in UpdateLeaderboard reads its
	/// argument, so an update started before the previous reply keeps its own.
	/// </summary>
	public void StartUpdatingLeaderboard(string lb, int _score)
	{
		latestLeaderboardName = lb;
		leaderboardScoreToAdd = _score;

		UpdateLeaderboard(new AsmodeeLeaderboardData(lb, _score));
	}

	/// <summary>
	/// Runs until the queue is empty and no update is pending, waiting one frame per loop while one
	/// is pending and otherwise sending and removing the oldest entry. UpdateLeaderboard sets the
	/// flag at once, so the next loop yields and at most one request from the queue is in flight.
	/// If a reply never comes, the flag stays set and the loop keeps waiting.
	/// </summary>
	IEnumerator UpdatingLeaderboardQueue()
	{
		while (updatesQueue.Count > 0 || leaderbordUpdateInProgress)
		{
			if (leaderbordUpdateInProgress)
			{
				yield return null;
			}
			else if(updatesQueue.Count > 0)
			{
				latestLeaderboardName = updatesQueue[0].name;
				leaderboardScoreToAdd = updatesQueue[0].scoreToUpdate;
				UpdateLeaderboard(updatesQueue[0]);

				updatesQueue.RemoveAt(0);
			}
		}
	}

	void UpdateLeaderboard(AsmodeeLeaderboardData data)
	{
		leaderbordUpdateInProgress = true;
		// Adds the score to the player's all-time total (0 when none is stored) and publishes it
		// with sum set to false. That reply is what clears leaderbordUpdateInProgress.
		restAPI.GetUserScoreFromLeaderboard(this.authenticationTokens.access_token, this.user.user_id, data.name, "ever", user =>
		{
			// A missing entry counts as 0: stored 40 plus 3 publishes 43, and no entry plus 3
			// publishes 3.
			long newScore = (user != null ? user.score : 0) + data.scoreToUpdate;

			this.PublishScore(data.name, newScore, false, "ever");
		});
	}

	public override void GetScoresFromLeaderboard(string lb, string period, int count, int first, Action<ApiResponseUser[]> callback = null)
	{
		restAPI.GetScoresFromLeaderboard(authenticationTokens.access_token, lb, period, first, count, callback);
	}

	/// <summary>
	/// Each returned entry is copied field by field into an OnlineRank, and the whole list goes to
	/// onRankingReceived in one call.
	/// </summary>
	public override void GetRanking()
		{
			restAPI.GetRanking(authenticationTokens.access_token, asmodeeRanks =>
				{
					List<NetworkManager.OnlineRank> ranks = new List<NetworkManager.OnlineRank>();
					foreach (var rank in asmodeeRanks)
					{
						var onlineRank = new NetworkManager.OnlineRank()
						{
							id = rank.id,
							name = rank.name,
							karma = rank.karma,
							nbgames = rank.nbgames,
							rank = rank.rank,
							score = rank.score,
						};
						ranks.Add(onlineRank);
					}
					onRankingReceived(ranks);
				});
		}

		/// <summary>
		/// With sum false, the score is published as given for the given period and context, and
		/// the reply clears leaderbordUpdateInProgress. With sum true, period and context are
		/// ignored: the all-time and weekly entries are each read and republished as stored score
		/// plus score, with context holding a try count raised by one.
		/// </summary>
		public void PublishScore(string leaderboard, long score, bool sum = true, string period = "", string context = "")
		{
			if(!sum)
			restAPI.PublishScore(authenticationTokens.access_token, leaderboard, score, period, context,
				() =>
				{
					leaderbordUpdateInProgress = false;
					Debug.Log("finished");
				});
		else
            {
				restAPI.GetUserScoreFromLeaderboard(this.authenticationTokens.access_token, user.user_id, leaderboard, "ever", receivedUser =>
				{
					if (receivedUser != null)
					{
						// A context that does not parse counts as 0. Stored 10 with context "3"
						// and score 1 publishes 11 with "4"; no entry publishes the score alone
						// with "1".
						int.TryParse(receivedUser.context, out int tries);
						restAPI.PublishScore(authenticationTokens.access_token, leaderboard, score + receivedUser.score, "ever", (tries + 1).ToString());
					}
					else
						restAPI.PublishScore(authenticationTokens.access_token, leaderboard, score, "ever", "1");
				});

				// The weekly read runs independently of the all-time one; neither waits for the
				// other, and neither clears the pending flag.
				restAPI.GetUserScoreFromLeaderboard(this.authenticationTokens.access_token, user.user_id, leaderboard, "week", receivedUser =>
				{
					if (receivedUser != null)
					{
						int.TryParse(receivedUser.context, out int tries);
						restAPI.PublishScore(authenticationTokens.access_token, leaderboard, score + receivedUser.score, "week", (tries + 1).ToString());
					}
					else
						restAPI.PublishScore(authenticationTokens.access_token, leaderboard, score, "week", "1");
				});
			}
		}
		#endregion


		/// <summary>
		/// Fills only fields from the details reply; Karma, GamesPlayed and playerData are left for
		/// the caller to add, as PlayerDataCallback does.
		/// </summary>
		public override void GetUserDetails(long user_id, Action<NetworkManager.OnlineFriendData> callback)
		{
			restAPI.GetUserDetails(this.authenticationTokens.access_token, user_id,
				response =>
				{
					NetworkManager.OnlineFriendData userData = new NetworkManager.OnlineFriendData()
					{
						Name = response.user.login_name,
						AvatarURL = response.user.avatar,
						Id = response.user.user_id,
						IsActive = true,
						IsFriend = false,
						Email = response.user.email,
						Rank = (int) response.user.rank
				};
					callback(userData);
				});
		}

		/// <summary>
		/// The reply refreshes the buddy list through the controller, then runs and clears the
		/// stored callback.
		/// </summary>
		public override void AddFriend(int id, Action callback)
		{
			this.onFriendAdd = callback;
			restAPI.AddFriend(this.authenticationTokens.access_token, id,
				() => {AddFriendCallback(); });
		}

		void AddFriendCallback()
		{
			playRealGameController.AskForBuddies();
			if (this.onFriendAdd != null)
				onFriendAdd();
			this.onFriendAdd = null;
		}

		public override void RemoveFriend(int id, Action callback)
		{
			this.onFriendRemove = callback;
			restAPI.RemoveFriend(this.authenticationTokens.access_token, id,
				() => {RemoveFriendCallback(); });
		}

		void RemoveFriendCallback()
		{
			playRealGameController.AskForBuddies();
			if (this.onFriendRemove != null)
				onFriendRemove();
			this.onFriendRemove = null;
		}

		public override void GetFriendsList(Action<List<Buddies>> onSuccess)
		{
			// onSuccess is handed straight to the REST call, with no null handling here.
			restAPI.GetFriendsList(this.authenticationTokens.access_token, onSuccess);
		}

		public override void SendChatMessage(string msg)
		{
			playRealGameController.SendChatMessage(msg);
		}

		public override void AskForBuddies()
		{
			playRealGameController.AskForBuddies();
		}

		public override void AskForInvitations()
		{
			playRealGameController.AskForInvitations();
		}

		public override void CreateInvitationGame(int mapId, bool isKing, byte[] myData, int friendsID)
		{
			playRealGameController.CreateInvitationGame(mapId, isKing, myData, friendsID);
		}

		public override void AcceptFriendsInvitation(long gameId)
		{
			// The second argument is always false from here.
			playRealGameController.AcceptFriendsInvitation(gameId, false);
		}

		public override void DeclineInvitation(long gameID)
		{
			playRealGameController.DeclineInvitation(gameID);
		}

		public override void LobbyLeaveGame(long gameID = -1)
		{
			// The default of -1 is passed to the controller unchanged.
			playRealGameController.LobbyLeaveGame(gameID);
		}

		public override void LeaveSyncGame()
		{
			playRealGameController.LeaveSyncGame();
		}

		#endregion
	}
