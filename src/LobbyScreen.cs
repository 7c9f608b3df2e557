/*
 * Runs the online lobby: it lists open and ongoing games as LobbyGameDetails rows, lists lobby
 * players and friends, and drives creating, joining and leaving games through ScreensManager. Show
 * subscribes to ScreensManager events and resets the lists, and Hide removes the same
 * subscriptions, so the two must be called in pairs. Joining is deferred: a row's join click only
 * records the game, and the next open-games list either starts the join with the opposite role or
 * reports that the game is gone. When the server reports the game started, the screen hides and
 * the match starts on the stored map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static NetworkManager;

public class LobbyScreen : MonoBehaviour
{
    [SerializeField] private ScreensManager screensManager;

    [SerializeField] private MapSelectPopup gameSetupScreen;
    [SerializeField] private GameObject blockingLayer;
    [SerializeField] private GameObject ResumeGamePopup;
    [SerializeField] private LobbyGameDetails gameDetailsTemplate;
    [SerializeField] private VerticalLayoutGroup gamesScroll;
    [SerializeField] private Button createGameButton;

    [SerializeField] private LobbyPlayerView lobbyPlayerTemplate;
    [SerializeField] private VerticalLayoutGroup playersScroll;
    [SerializeField] private Text emptyLobby;
    [SerializeField] private Text playersInLobbyNum;
    [SerializeField] private OpponentsDataPanel playerDataPopup;
    [SerializeField] private Button closeButton;
    [SerializeField] private GameObject playersPanel;

    /// <summary>
    /// Row objects and the game data they show are kept in step: AddGameToScroll and
    /// RemoveAndUpdateGames add and remove each game in both scrollElements and gamesOnList,
    /// matched by GameID.
    /// </summary>
    List<LobbyGameDetails> scrollElements = new List<LobbyGameDetails>();
    List<LobbyPlayerView> lobbyPlayersViews = new List<LobbyPlayerView>();
    List<OnlineGameData> ongoingGames;
    List<OnlineGameData> openGames;
    List<OnlineGameData> gamesOnList;

    List<OnlineFriendData> lobbyPlayers;
    List<OnlineFriendData> buddies;

    private int mapId;
    private long resumeGameID;
    /// <summary>
    /// ID of the game this user created, or -1 when none; a positive value makes joining another
    /// game or closing the lobby leave it first.
    /// </summary>
    private long createdGameId;

    private OnlineGameData gameToJoin;
    /// <summary>
    /// Set once a join request is sent; while true, incoming lists do not hide the loading
    /// indicator and ongoing-game lists are ignored, until Hide or Show clears it.
    /// </summary>
    private bool joinInProgress;

    public void Show()
    {
        gameObject.SetActive(true);

        createdGameId = -1;
        gameToJoin.GameID = -1;
        joinInProgress = false;

        playersPanel.SetActive(true);

        screensManager.SubscribeToObservableGames(true);
        // Each Show adds these handlers again, and C# events keep duplicates, so calling Show
        // twice without Hide would run every handler twice.
        screensManager.onGameListReceived += OnGameListReceived;
        screensManager.onOngoingGameListReceived += OnOngoingGameListReceived;
        screensManager.onOnlineGameStarted += OnGameStarted;
        screensManager.onDisconnectedFromServer += OnDisconnected;
        screensManager.onGameCreated += OnGameCreated;

        screensManager.onLobbyPlayersReceived += OnPlayersReceived;
        screensManager.onBuddiesUpdated += OnBuddiesUpdated;

        // Old rows are destroyed before PrepareList clears the lists, since clearing first would
        // drop the only references to them.
        foreach (var gameRow in scrollElements)
        {
            Destroy(gameRow.gameObject);
        }

        foreach (var lobbyPlayer in lobbyPlayersViews)
        {
            Destroy(lobbyPlayer.gameObject);
        }

        PrepareList(ref scrollElements);
        PrepareList(ref openGames);
        PrepareList(ref ongoingGames);
        PrepareList(ref gamesOnList);
        PrepareList(ref lobbyPlayersViews);
        PrepareList(ref lobbyPlayers);

        buddies = screensManager.GetFriends();
        CreateLobbyPlayersList();
    }

    /// <summary>
    /// Creates the list when null and empties it otherwise, so callers get a non-null, empty list.
    /// </summary>
    private void PrepareList<T>(ref List<T> list)
    {
        if (list == null)
        {
            list = new List<T>();
        }
        list.Clear();
    }

    private void OnDisconnected(bool internetConnected, bool isLoggedIn)
    {
        createdGameId = -1;
        screensManager.HideLoadingIndicator();
        gameSetupScreen.Hide();
        // createdGameId is cleared first, so a close handler that checks it, such as OnClose,
        // hides the lobby without asking to leave the game; the click runs whatever listeners the
        // button has.
        closeButton.onClick.Invoke();
    }

    public void Hide(bool shouldExitLobby = true)
    {
        gameObject.SetActive(false);
        blockingLayer.SetActive(false);
        createGameButton.interactable = true;
        joinInProgress = false;
        screensManager.SubscribeToObservableGames(false);
        screensManager.onGameListReceived -= OnGameListReceived;
        screensManager.onOngoingGameListReceived -= OnOngoingGameListReceived;
        screensManager.onOnlineGameStarted -= OnGameStarted;
        screensManager.onDisconnectedFromServer -= OnDisconnected;
        screensManager.onGameCreated -= OnGameCreated;
        screensManager.onLobbyPlayersReceived -= OnPlayersReceived;
        screensManager.onBuddiesUpdated -= OnBuddiesUpdated;
        screensManager.HideLoadingIndicator();
    }

    private void OnGameCreated(long gameId)
    {
        createdGameId = gameId;
        createGameButton.interactable = false;
    }

    private void CreateGameList()
    {
        // A pending join is completed only when the requested game is still in the latest open
        // list; in that case the visible list is not refreshed this time.
        if (openGames.Exists(game => game.GameID == gameToJoin.GameID))
        {
            OnlineGameData data = openGames.Find(game => game.GameID == gameToJoin.GameID);
            PrepareDataToJoin(data);
        }
        else
        {
            // A positive ID here means the requested game is gone, e.g. the user clicked join on
            // game 42 and the next list lacked it; the request is dropped and a warning is shown.
            if (gameToJoin.GameID > 0)
            {
                gameToJoin.GameID = -1;
                screensManager.ShowPopup("HEADER_WARNING", "LOBBY_JOIN_COULD_NOT_CONNECT", true);
            }

            if (!joinInProgress)
            {
                screensManager.HideLoadingIndicator();
            }

            var allGames = new List<OnlineGameData>();

            if (openGames.Count > 0)
            {
                allGames.AddRange(openGames);
            }

            if (ongoingGames.Count > 0)
            {
                allGames.AddRange(ongoingGames);
            }

            UpdateGameList(allGames);
        }
    }

    private void UpdateGameList(List<OnlineGameData> newGames)
    {
        if (newGames.Count == 0)
        {
            emptyLobby.gameObject.SetActive(true);
        }
        else
        {
            emptyLobby.gameObject.SetActive(false);
        }

        RemoveAndUpdateGames(newGames);
        AddNewGames(newGames);
    }

    private void AddNewGames(List<OnlineGameData> newGames)
    {
        foreach (var game in newGames)
        {
            if (!gamesOnList.Exists(elem => elem.GameID == game.GameID))
            {
                AddGameToScroll(game);
            }
        }        
    }

    /// <summary>
    /// Removals are collected first and applied after the loop, because removing from gamesOnList
    /// while enumerating it would throw. Games still listed have their existing row refreshed in
    /// place instead of being recreated.
    /// </summary>
    private void RemoveAndUpdateGames(List<OnlineGameData> newGames)
    {
        List<OnlineGameData> gamesToRemove = new List<OnlineGameData>();

        foreach (var activeGame in gamesOnList)
        {
            if (!newGames.Exists(elem => elem.GameID == activeGame.GameID))
            {
                gamesToRemove.Add(activeGame);
            }
            else
            {
                var gameSetup = scrollElements.Find(elem => elem.GameId == activeGame.GameID);
                gameSetup.UpdateGame(newGames.Find(elem => elem.GameID == activeGame.GameID));
            }
        }

        foreach (var game in gamesToRemove)
        {
            RemoveFromScroll(game);
            gamesOnList.Remove(game);
        }
    }

    private void RemoveFromScroll(OnlineGameData game)
    {
        var gameSetup = scrollElements.Find(elem => elem.GameId == game.GameID);
        Destroy(gameSetup.gameObject);

        scrollElements.Remove(gameSetup);
    }

    private void AddGameToScroll(OnlineGameData game)
    {
        LobbyGameDetails newSetup = Instantiate(gameDetailsTemplate);
        newSetup.Setup(game);
        newSetup.OnJoinGame += StoreGameToJoin;
        newSetup.OnCloseGame += CloseCreatedGame;
        newSetup.transform.SetParent(gamesScroll.transform, false);
        
        // Ordering: own game first, full games last, and open games just after an own game, or
        // first without one.
        if (game.isMyGame)
        {
            newSetup.transform.SetAsFirstSibling();
        }
        else if(game.playersNum > 1)
        {
            newSetup.transform.SetAsLastSibling();
        }
        else
        {
            // The own-game check runs before this game is added to gamesOnList, so index 1 keeps
            // the user's game on top.
            newSetup.transform.SetSiblingIndex(gamesOnList.Exists(elem => elem.isMyGame) ? 1 : 0);
        }

        scrollElements.Add(newSetup);
        gamesOnList.Add(game);
    }

    public void OnCreateGameClick()
    {
        AsmodeeNet.Foundation.CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("game_setup", "click_create_button");

        gameToJoin.GameID = -1;
        // The popup callback receives map, role and ranked flag; the players panel is hidden while
        // the popup is open and shown again on confirm or cancel.
        gameSetupScreen.SetupPanelForOnlinePlay(false, (mapID, isKing, ranked) =>
        {
            PrepareDataForCreate(mapID, isKing, ranked, OnCreateOnlineGame);
            createGameButton.interactable = false;
            playersPanel.SetActive(true);
        });
        gameSetupScreen.onCancel = () => playersPanel.SetActive(true);
        playersPanel.SetActive(false);
        gameSetupScreen.Show(true);
    }

    private void PrepareDataForCreate(int map, bool isKing, bool ranked, Action<int, bool, bool, byte[]> onCreated)
    {
        screensManager.ShowLoadingIndicator(true);
        // mapId is stored here and later read by OnGameStarted to start the match on the chosen
        // map.
        mapId = map;
        screensManager.GetUserCustomData((data) => 
        {
            onCreated(mapId, isKing, ranked, CreateCustomUserData(data));
        });
    }

    public void StoreGameToJoin(long gameID, OnlineGameData gameData)
    {
        // A game this user created is left before switching to another, and the create button is
        // re-enabled. The actual join waits for the next open-games list, which CreateGameList
        // checks against gameToJoin.
        if (createdGameId > 0)
        {
            screensManager.LobbyLeaveGame(createdGameId);
        }

        createdGameId = -1;
        gameToJoin = gameData;
        createGameButton.interactable = true;
        
        screensManager.ShowLoadingIndicator(true);
    }

    private void PrepareDataToJoin(OnlineGameData gameData)
    {
        // The joiner takes the seat the creator left free: a king creator means the joiner plays
        // assassins, and the reverse.
        if(gameData.IsKing)
        {
            screensManager.PlayAsAssassins();
        }
        else
        {
            screensManager.PlayAsKing();
        }

        // Clearing gameToJoin stops later lists from starting the same join again, and
        // joinInProgress stops ongoing-list updates and loading-indicator hiding.
        gameToJoin.GameID = -1;
        joinInProgress = true;
        mapId = gameData.MapId;

        screensManager.GetUserCustomData((data) =>
        {
            OnJoinOnlineGame(gameData.GameID, CreateCustomUserData(data));
        });
    }

    private byte[] CreateCustomUserData(RentaBex.Common.Plugin.Domain.OnlineSaveData data)
    {
        // Packs six stats into one byte each, at the slot named by SaveHighscoreStats.
        // byte.TryParse yields 0 when parsing fails, so a missing, non-numeric or out-of-range
        // value such as "300" is stored as 0.
        byte[] rawData = new byte[6];

        byte.TryParse(data.gamesPlayed, out byte result);
        rawData[(int)SaveHighscoreStats.GamesPlayed] = result;
        byte.TryParse(data.gamesWon, out result);
        rawData[(int)SaveHighscoreStats.GamesWon] = result;
        byte.TryParse(data.kingPlayed, out result);
        rawData[(int)SaveHighscoreStats.KingsPlayed] = result;
        byte.TryParse(data.kingWon, out result);
        rawData[(int)SaveHighscoreStats.KingsWon] = result;
        byte.TryParse(data.assassinsPlayed, out result);
        rawData[(int)SaveHighscoreStats.AssassinsPlayed] = result;
        byte.TryParse(data.assassinsWon, out result);
        rawData[(int)SaveHighscoreStats.AssassinsWon] = result;

        return rawData;
    }

    public void CloseCreatedGame(long gameId)
    {
        // Called from a row's close button: leaves the game on the server and shows the loading
        // indicator, which the next open-games list hides.
        screensManager.LobbyLeaveGame(gameId);
        screensManager.ShowLoadingIndicator(true);
        createdGameId = -1;
        createGameButton.interactable = true;
    }

    private void OnCreateOnlineGame(int mapID, bool isKing, bool rankedGame, byte[] data)
    {
        screensManager.CreateOnlineGame(mapID, isKing, data, rankedGame);
    }

    private void OnJoinOnlineGame(long gameID, byte[] data)
    {
        screensManager.JoinOnlineGame(gameID, data, false);
    }

    private void OnGameStarted(bool isRanked)
    {
        AudioManager.instance.FadeToIngameMusic();
        Hide();
        // mapId holds the map set by the last create or join, since both paths store it before
        // sending their request.
        screensManager.StartNewGameMultiplayer(mapId, isRanked);
    }

    private void OnGameListReceived(List<OnlineGameData> games)
    {
        // The indicator is hidden only when no join is pending or running; otherwise it stays
        // until the game starts or the requested game proves to be gone.
        if (gameToJoin.GameID == -1 && !joinInProgress)
        {
            screensManager.HideLoadingIndicator();
        }
        openGames = games;
        CreateGameList();
    }

    private void OnOngoingGameListReceived(List<OnlineGameData> games)
    {
        // Ongoing games are ignored while a join is pending or running, so the list keeps its
        // previous content until then.
        if (gameToJoin.GameID == -1 && !joinInProgress)
        {
            ongoingGames = games;
            CreateGameList();
        }
    }

    private void OnGameInProgressFound(OnlineGameData game)
    {
        ResumeGamePopup.SetActive(true);
        resumeGameID = game.GameID;
    }

    public void ResumedGameReady()
    {
        ResumeGamePopup.SetActive(false);
        Hide();
    }


    public void HideResumePopup()
    {
        ResumeGamePopup.SetActive(false);
    }

    public void OnClose()
    {
        // With an open created game the user must confirm, and the game is left and the lobby
        // hidden only if confirmed; otherwise the lobby hides at once.
        if (createdGameId > 0)
        {
            screensManager.ShowPopup("HEADER_WARNING", "LOBBY_CLOSE_GAME_CONFIRM", false, () =>
            {
                screensManager.LobbyLeaveGame(createdGameId);
                createdGameId = -1;
                Hide();
            });
        }
        else
        {
            createdGameId = -1;
            Hide();
        }
    }

    private void OnPlayersReceived(List<OnlineFriendData> players) 
    {
        lobbyPlayers = players;
        CreateLobbyPlayersList();
    }

    private void OnBuddiesUpdated(List<OnlineFriendData> buddiesList)
    {
        buddies = buddiesList;
        CreateLobbyPlayersList();
    }

    private void CreateLobbyPlayersList()
    {
        List<OnlineFriendData> onlinePlayersList = new List<OnlineFriendData>();
        onlinePlayersList.AddRange(lobbyPlayers);

        // Friends sort before non-friends and all other pairs compare equal; List.Sort is not
        // stable, so order within each group can change.
        onlinePlayersList.Sort((first, second) =>
        {
            if (first.IsFriend && second.IsFriend)
            {
                return 0;
            }
            else if (first.IsFriend)
            {
                return -1;
            }
            else if (second.IsFriend)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        });

        // Friends not in the lobby are appended after the lobby players and shown as offline,
        // since the online flag means presence in lobbyPlayers. E.g. lobby [A, friend B] and
        // friends [B, C] give rows B, A, C with C offline, and the count shows 2.
        foreach (var buddy in buddies)
        {
            if (!onlinePlayersList.Exists(element => element.Id == buddy.Id))
            {
                onlinePlayersList.Add(buddy);
            }
        }

        playersInLobbyNum.text = string.Format(LocalizationManager.Localize("LOBBY_PLAYERS_NUM"), lobbyPlayers.Count);
        // Every call destroys and rebuilds all player rows rather than updating them.
        foreach(var row in lobbyPlayersViews)
        {
            Destroy(row.gameObject);
        }
        lobbyPlayersViews.Clear();
        int currentPlayerId = screensManager.GetCurrentUser().Id;

        foreach (var player in onlinePlayersList)
        {
            LobbyPlayerView newPlayer = Instantiate(lobbyPlayerTemplate);
            newPlayer.onInfoClick += OnPlayerDetails;
            newPlayer.Setup(player, lobbyPlayers.Exists(element => element.Id == player.Id), player.Id == currentPlayerId);

            newPlayer.transform.SetParent(playersScroll.transform, false);
            lobbyPlayersViews.Add(newPlayer);
        }
    }

    private void OnPlayerDetails(OnlineFriendData playerData)
    {
        playerDataPopup.Show();

        // The user's own row opens the popup with the user's own data instead of the row's player
        // data.
        if (screensManager.GetCurrentUser().Id == playerData.Id)
        {
            playerDataPopup.SetupUserData();
        }
        else
        {
            playerDataPopup.SetupFromPlayerData(playerData);
        }
    }
}
