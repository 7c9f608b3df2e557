/*
 * Runs a quick-match search: Show subscribes to the screens manager's lobby events, a received
 * game list is filtered after a random one to two second wait, and a fitting game is joined, while
 * no fit for the exact role and map makes the player host one. While hosting, the search widens
 * after six seconds to any map and, on a further miss with a different role allowed, to any role
 * and map. Joining leaves the hosted game first, and when the widest search misses, a ten-second
 * holder leaves it and shows the not-found popup. Hide stops the coroutines and removes the
 * handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RentaBex.Common.Plugin.Domain;
using DG.Tweening;
using SproutUtils;
using UnityEngine;
using UnityEngine.UI;

public class QuickPlayPopup : MonoBehaviour {
    [SerializeField]
    private ScreensManager screensManager;
    [SerializeField]
    private MainMenu mainMenu;
    [SerializeField]
    private Button cancelButton;
    [SerializeField]
    private GameObject didntFindGamePopup;
    [Header("Game data")]
    [SerializeField]
    private Text selectedMapNr;
    [SerializeField]
    private Image lookingForAssassinsImage;
    [SerializeField]
    private Image lookingForKingImage;
    [SerializeField]
    private Sprite assassinsSprite;
    [SerializeField]
    private Sprite kingSprite;
    /// <summary>
    /// Requested role and map as passed to Show; they stay fixed while the search widens and are
    /// compared with a found game to decide whether the join uses a different setup.
    /// </summary>
    private bool initial_lookAsAssassin;
    private int initial_mapToLookFor;
    /// <summary>
    /// Current search criteria, rewritten by each SetupDisplay call and read by FilterGameList.
    /// </summary>
    private bool lookAsAssassin;
    private int mapToLookFor;
    private bool lookForAnyRole;
    private bool lookForAnyMap;
    /// <summary>
    /// Side result of FilterGameList; the returned game data is only meaningful when this is true.
    /// </summary>
    private bool foundGame;
    /// <summary>
    /// Role and map used in OnGameStarted; set from Show and overwritten only when FilterGameList
    /// finds a game.
    /// </summary>
    private bool foundAsAssassins;
    private int foundMapID;
    private bool allowedPlayAsDifferentRole;
    private bool joinedGameWithDifferentSetup;
    private bool rankedGame;
    /// <summary>
    /// Id of the game this player hosts, or -1 for none; values above zero are left in the lobby on
    /// cancel, on join or when the final search fails.
    /// </summary>
    private long createdGameId;
    private Coroutine holdingGameCoroutine;
    private Coroutine lookingForAnyGameCoroutine;
    /// <summary>
    /// Lets only the first game list after each SetupDisplay start a filter pass; later lists are
    /// ignored until SetupDisplay runs again.
    /// </summary>
    private bool lookingForGameEnabled = true;

    /// <summary>
    /// Each call adds the five handlers once more, so Hide has to run before the next Show or every
    /// event reaches its handler twice.
    /// </summary>
    public void Show(bool assassins, int mapID, bool allowDifferentRole, bool isRankedGame) {
        initial_lookAsAssassin = assassins;
        initial_mapToLookFor = mapID;
        rankedGame = isRankedGame;
        foundAsAssassins = assassins;
        foundMapID = mapID;
        joinedGameWithDifferentSetup = false;
        allowedPlayAsDifferentRole = allowDifferentRole;
        lookingForGameEnabled = true;
        createdGameId = -1;

        SetupDisplay(assassins, mapID, false, false);
        screensManager.onLobbyEntered += OnLobbyEntered;
        screensManager.onGameListReceived += OnGameListReceived;
        screensManager.onOnlineGameStarted += OnGameStarted;
        screensManager.onDisconnectedFromServer += OnDisconnected;
        screensManager.onGameCreated += OnGameCreated;
    }

    private void OnLobbyEntered() {
    }

    private void OnGameListReceived(List<NetworkManager.OnlineGameData> games) {
        if (lookingForGameEnabled) {
            lookingForGameEnabled = false;
            StartCoroutine(FilterGames(games, lookAsAssassin, mapToLookFor, lookForAnyRole, lookForAnyMap));
        }
    }

    /// <summary>
    /// Stores the criteria, reopens the game-list gate and shows the popup; the role images and map
    /// label mirror the criteria.
    /// </summary>
    private void SetupDisplay(bool assassins, int mapID, bool anyRole, bool anyMap) {
        lookingForGameEnabled = true;
        lookForAnyRole = anyRole;
        lookForAnyMap = anyMap;
        lookAsAssassin = assassins;
        mapToLookFor = mapID;

        gameObject.SetActive(true);
        if (anyRole) {
            lookingForAssassinsImage.gameObject.SetActive(true);
            lookingForKingImage.gameObject.SetActive(true);
        } else {
            // Searching as assassins shows only the king image, searching as king only the
            // assassins image; any role shows both.
            if (assassins) {
                lookingForAssassinsImage.gameObject.SetActive(false);
                lookingForKingImage.gameObject.SetActive(true);

            } else {
                lookingForAssassinsImage.gameObject.SetActive(true);
                lookingForKingImage.gameObject.SetActive(false);
            }
        }
        if (anyMap) {
            selectedMapNr.GetComponent<Localize>().UpdateWithNewKey("ANY");
        } else {
            // Map ids are zero-based, so map 0 is shown as 1.
            selectedMapNr.text = (mapID + 1).ToString();
        }
    }

    public void Hide() {
        // Stopping coroutines here ends any pending filter pass, hold timer or ten-second holder,
        // so none fires after the popup closes.
        StopAllCoroutines();
        gameObject.SetActive(false);
        didntFindGamePopup.SetActive(false);
        screensManager.onLobbyEntered -= OnLobbyEntered;
        screensManager.onGameListReceived -= OnGameListReceived;
        screensManager.onOnlineGameStarted -= OnGameStarted;
        screensManager.onDisconnectedFromServer -= OnDisconnected;
        screensManager.onGameCreated -= OnGameCreated;
    }

    public void Cancel() {
        // Leaves the hosted game, if any, before returning to map select.
        if (createdGameId > 0) {
            screensManager.LobbyLeaveGame(createdGameId);
        }
        Hide();
        mainMenu.ShowMapSelect(true);
    }

    private void OnGameCreated(long gameId) {
        // Recorded so later cancel, join or holder steps can leave this hosted game.
        createdGameId = gameId;
    }

    private IEnumerator FilterGames(List<NetworkManager.OnlineGameData> games, bool asAssassin, int mapID, bool lookForAnyRole = false, bool lookForAnyMap = false) {
        // Waits a random 1 to 2 seconds before filtering the list that was passed in.
        float random = UnityEngine.Random.Range(1f, 2f);
        yield return new WaitForSeconds(random);
        NetworkManager.OnlineGameData filteredGame = FilterGameList(games, lookForAnyRole, lookForAnyMap);
        // foundGame is set by the FilterGameList call just above, so this check must follow it.
        if (foundGame) {
            if (lookingForAnyGameCoroutine != null) {
                StopCoroutine(lookingForAnyGameCoroutine);
            }
            // Requesting assassins on map 2 and finding a game with IsKing true on map 2 counts as
            // the same setup; IsKing false or map 3 flags it as different.
            if (initial_lookAsAssassin != filteredGame.IsKing || initial_mapToLookFor != filteredGame.MapId) {
                joinedGameWithDifferentSetup = true;
            } else {
                joinedGameWithDifferentSetup = false;
            }
            OnJoinGame(filteredGame.GameID, joinedGameWithDifferentSetup);
        } else {
            // No match: an exact search hosts a game, an any-map search with a different role
            // allowed widens to any role and map, and every other case starts the ten-second
            // holder without reopening the gate.
            if (!lookForAnyRole && !lookForAnyMap) {
                joinedGameWithDifferentSetup = false;
                CreateOnlineGame(asAssassin, mapID);
            } else if (!lookForAnyRole && lookForAnyMap && allowedPlayAsDifferentRole) {
                joinedGameWithDifferentSetup = true;
                SetupDisplay(asAssassin, mapToLookFor, true, true);
            } else {
                lookingForAnyGameCoroutine = StartCoroutine(LookingForAnyGameHolder());
            }
        }
    }

    private IEnumerator LookingForAnyGameHolder() {
        // After ten seconds without a join, the hosted game is left and -1 marks that none remains
        // before the popup appears.
        yield return new WaitForSeconds(10);
        if (createdGameId > 0) {
            screensManager.LobbyLeaveGame(createdGameId);
            createdGameId = -1;
        }

        didntFindGamePopup.SetActive(true);
    }

    private void OnJoinGame(long gameID, bool joinedWithDifferentSetup) {
        // The hosted match is left first, so the player is never in two games at once.
        if (createdGameId > 0) {
            screensManager.LobbyLeaveGame(createdGameId);
            createdGameId = -1;
        }
        CreateCustomDataUserDataAndJoinGame(gameID, joinedWithDifferentSetup);
    }

    /// <summary>
    /// Returns the first entry that fits the criteria and sets the found fields; with no match it
    /// returns a new default OnlineGameData and leaves foundGame false.
    /// </summary>
    private NetworkManager.OnlineGameData FilterGameList(List<NetworkManager.OnlineGameData> allGames, bool lookForAnyRole = false, bool lookForAnyMap = false) {
        foundGame = false;
        NetworkManager.OnlineGameData foundGameData = new NetworkManager.OnlineGameData();
        // Exact search needs both the map and the role to match; IsKing is compared with the
        // assassin flag.
        if (!lookForAnyRole && !lookForAnyMap) {
            for (int i = 0; i < allGames.Count; i++) {
                if (allGames[i].MapId == mapToLookFor) {
                    if (lookAsAssassin == allGames[i].IsKing) {
                        foundGame = true;
                        foundGameData = allGames[i];
                        foundAsAssassins = allGames[i].IsKing;
                        foundMapID = allGames[i].MapId;
                        break;
                    }
                }
            }
        } else if (lookForAnyMap && !lookForAnyRole) {
            for (int i = 0; i < allGames.Count; i++) {
                if (lookAsAssassin == allGames[i].IsKing) {
                    foundGame = true;
                    foundGameData = allGames[i];
                    foundAsAssassins = allGames[i].IsKing;
                    foundMapID = allGames[i].MapId;
                    break;
                }
            }
        } else {
            // Any role takes the first game not marked as this player's own, whatever its map or
            // role.
            for (int i = 0; i < allGames.Count; i++) {
                if (!allGames[i].isMyGame) {
                    foundGame = true;
                    foundGameData = allGames[i];
                    foundAsAssassins = allGames[i].IsKing;
                    foundMapID = allGames[i].MapId;
                    break;
                }
            }
        }
        return foundGameData;
    }

    private void OnGameStarted(bool isRanked) {
        // foundAsAssassins and foundMapID start as the requested role and map in Show, so a hosted
        // match starts with the player's own role and map.
        if (foundAsAssassins) {
            screensManager.SetPlayAsAssassins();
        } else {
            screensManager.SetPlayAsKing();
        }
        screensManager.StartNewGameMultiplayer(foundMapID, isRanked);
        if (holdingGameCoroutine != null) {
            StopCoroutine(holdingGameCoroutine);
        }
        Hide();
    }

    /// <summary>
    /// Hosting also starts the six-second hold timer, kept so OnGameStarted can stop it.
    /// </summary>
    private void CreateOnlineGame(bool asAssassin, int mapID) {
        CreateCustomDataUserDataAndCreateGame(asAssassin, mapID);
        holdingGameCoroutine = StartCoroutine(HoldGameForTime());
    }

    struct CreateGameData {
        public int mapID;
        public bool asAssassins;
        public bool allowedDifferentSetup;
    }
    /// <summary>
    /// Role and map kept here for OnCreateOnlineGame, which runs from the user-data callback.
    /// </summary>
    CreateGameData onCreateGameData;

    struct JoinGameData {
        public long gameID;
        public bool joinedWithDifferentSetup;
    }
    /// <summary>
    /// Game id and setup flag kept for OnJoinOnlineGame, read when the user-data callback fires.
    /// </summary>
    JoinGameData onJoinedGameData;
    private void CreateCustomDataUserDataAndCreateGame(bool asAssassins, int mapID) {
        onCreateGameData.asAssassins = asAssassins;
        onCreateGameData.mapID = mapID;
        screensManager.GetUserCustomData((OnlineSaveData data) => {
            if (data == null) {
                data = new OnlineSaveData();
            }

            // Six bytes, one per SaveHighscoreStats index, sent along with the create request.
            byte[] saveData = new byte[6];

            // byte.TryParse gives 0 for a null, non-numeric or over-255 value, so "12" stores 12
            // while "300" stores 0, and the reused result never carries an earlier value.
            byte.TryParse(data.gamesPlayed, out byte result);
            saveData[(int)SaveHighscoreStats.GamesPlayed] = result;
            byte.TryParse(data.gamesWon, out result);
            saveData[(int)SaveHighscoreStats.GamesWon] = result;

            byte.TryParse(data.kingPlayed, out result);
            saveData[(int)SaveHighscoreStats.KingsPlayed] = result;
            byte.TryParse(data.kingWon, out result);
            saveData[(int)SaveHighscoreStats.KingsWon] = result;

            byte.TryParse(data.assassinsPlayed, out result);
            saveData[(int)SaveHighscoreStats.AssassinsPlayed] = result;
            byte.TryParse(data.assassinsWon, out result);
            saveData[(int)SaveHighscoreStats.AssassinsWon] = result;

            OnCreateOnlineGame(saveData);
        });
    }

    private void OnCreateOnlineGame(byte[] data) {
        // The assassin flag is passed negated, so hosting as assassins sends false.
        screensManager.CreateOnlineGame(onCreateGameData.mapID, !onCreateGameData.asAssassins, data, rankedGame);
    }

    private void CreateCustomDataUserDataAndJoinGame(long gameID, bool joinedGameWithDifferentSetup) {
        onJoinedGameData.gameID = gameID;
        onJoinedGameData.joinedWithDifferentSetup = joinedGameWithDifferentSetup;
        screensManager.GetUserCustomData((OnlineSaveData data) => {
            if (data == null) {
                data = new OnlineSaveData();
            }

            byte[] saveData = new byte[6];

            byte.TryParse(data.gamesPlayed, out byte result);
            saveData[(int)SaveHighscoreStats.GamesPlayed] = result;
            byte.TryParse(data.gamesWon, out result);
            saveData[(int)SaveHighscoreStats.GamesWon] = result;

            byte.TryParse(data.kingPlayed, out result);
            saveData[(int)SaveHighscoreStats.KingsPlayed] = result;
            byte.TryParse(data.kingWon, out result);
            saveData[(int)SaveHighscoreStats.KingsWon] = result;

            byte.TryParse(data.assassinsPlayed, out result);
            saveData[(int)SaveHighscoreStats.AssassinsPlayed] = result;
            byte.TryParse(data.assassinsWon, out result);
            saveData[(int)SaveHighscoreStats.AssassinsWon] = result;

            OnJoinOnlineGame(saveData);
        });
    }

    private void OnJoinOnlineGame(byte[] data) {
        screensManager.JoinOnlineGame(onJoinedGameData.gameID, data, onJoinedGameData.joinedWithDifferentSetup);
    }

    private IEnumerator HoldGameForTime() {
        // Six seconds after hosting, unless stopped earlier, the search reopens for any map with
        // the same role; index is 1 when the map was 0 and 0 otherwise, and the label shows ANY
        // anyway.
        yield return new WaitForSeconds(6f);
        int index = 0;
        if (mapToLookFor == 0) {
            index = 1;
        }
        SetupDisplay(lookAsAssassin, index, false, true);
    }

    private void OnDisconnected(bool internetConnection, bool isLoggedIn) {
        // A disconnect closes the popup and returns to map select, the same screen Cancel ends on.
        Hide();
        mainMenu.ShowMapSelect(true);
    }
}
