using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using com.zenmerix.game.push;
using PlatformServer;
using RentaBex.Common.Plugin.Network;
using RentaBex.PlayReal.Plugin.Network;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using PlayRealPersistence = RentaBex.PlayReal.Plugin.Manager.Persistence.Persistence;

/// The start's scene, where alice plays logged in, against the server stand-in in this process; the other
/// players are game-server clients of the game's own PlayRealGameController (so no engine statics are shared).
public abstract class OnlineScene : IDisposable
{
    readonly GameServer server = new GameServer(0);
    readonly RestAPI rest = new RestAPI();
    readonly List<ServerConnection> links = new List<ServerConnection>();
    protected readonly string profile = Path.Combine(Path.GetTempPath(), "online-tests-" + Guid.NewGuid().ToString("N"));
    string anonymousToken, accessToken;
    protected Device device;

    protected OnlineScene()
    {
        server.Start();
        Environment.SetEnvironmentVariable("GAME_SERVER", "127.0.0.1:" + server.Port);
        GameHost.Boot(profile);
        PlayerPrefs.SetInt("is_first_launch", 0);
        device = new Device();
        Until(() => Screens != null && Screens.GetConnectionState() >= NetworkManager.ConnectionState.Connected);
        Press("press ProfileButton", "type LoginOrEmailInput alice", "press NextButton");
        Until(() => GameObject.Find("NewEmailInput") != null);
        Press("type NewEmailInput alice@example.org", "type NewPasswordInput secret123", "press CreateAccountButton");
        Until(() => Screens.IsLogged);
        rest.ConnectionSuccessEvent += tokens => anonymousToken = tokens.access_token;
        rest.AuthenticationSuccessEvent += tokens => accessToken = tokens.access_token;
        rest.Connect();
        Until(() => anonymousToken != null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GAME_SERVER", null);
        server.Stop();
    }

    protected static ScreensManager Screens => UnityEngine.Object.FindObjectOfType<ScreensManager>();

    /// Frames of the scene, and what reached the other players' clients, until the condition holds; the server
    /// gets at least 20 real seconds, whatever the load of the machine.
    protected void Until(Func<bool> condition, float seconds = 20)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        float played = 0;
        while (!condition())
        {
            Assert.True(played < seconds || watch.Elapsed.TotalSeconds < 20, "not shown in time");
            UnityEngine.Host.EngineLoop.RunFrame();
            played += UnityEngine.Host.EngineLoop.FrameDelta;
            rest.Pump();
            links.ForEach(l => l.Pump());
            Thread.Sleep(1);
        }
    }

    protected void Press(params string[] commands)
    {
        foreach (string command in commands)
            Assert.Equal("ok", device.Execute(command));
    }

    /// The texts an active object shows, with its children's.
    protected static List<string> Texts(string objectName)
    {
        GameObject go = GameObject.Find(objectName);
        return go == null ? new List<string>() : go.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
    }

    /// Another player with a new account, logged in on the game server.
    protected PlayRealGameController Player(string login, PlayRealPersistence persistence = null)
    {
        accessToken = null;
        rest.CreateAccount(anonymousToken, login + "@mail.test", "secret", false, login);
        rest.Authentication(login, "secret");
        Until(() => accessToken != null);
        ServerConnection link = new ServerConnection();
        links.Add(link);
        PlayRealGameController client = new PlayRealGameController();
        client.Init(link, persistence ?? new PlayRealPersistence());
        client.Connect();
        Until(() => client.IsConnected);
        client.AuthenticateWithAccessToken(login, accessToken, null, Devices.Type.MOBILE_PHONE, null);
        Until(() => client.IsLoggedIn);
        return client;
    }
}

/// The lobby, a match between alice's game and bob's client (setup, actions, turns, chat, clocks),
/// its end with the ranking and statistics, an opponent's forfeit, and a resume at the next start.
public class OnlineTests : OnlineScene
{
    static BoardController Board => UnityEngine.Object.FindObjectOfType<BoardController>();

    static GameManager Game => UnityEngine.Object.FindObjectOfType<GameManager>();

    static string Piece(int x, int y) => Board.Grid.GetTile(x, y).Character?.name;

    static bool CanEndTurn => GameObject.Find("EndTurnButtonOrange")?.GetComponent<Button>().interactable == true;

    /// alice hosts a ranked game as the king on the first map; bob joins it from the lobby and sets up the
    /// assassins (citizens, then his three assassins) until alice's first turn.
    PlayRealGameController Match()
    {
        PlayRealGameController bob = Player("bob");
        List<NetworkManager.OnlineGameData> lobby = null;
        bob.onGameListReceived += list => lobby = list;
        bob.EnterLobby();
        Press("press OnlineButton", "press CreateGameButton", "press RankedGameToggle", "press StartButton");
        Until(() => lobby != null && lobby.Count == 1);
        bob.JoinGame(lobby[0].GameID, new byte[6]);
        Until(() => Texts("WaitingPopup").Contains("Waiting for the assassins"));
        bob.SendCitizensIds(Enumerable.Range(1, BoardScene.CitizensCount).ToList());
        Until(() => Piece(3, 2) != null);
        bob.SendAssassinsChosen(new[] { Board.Grid.GetTile(3, 2), Board.Grid.GetTile(6, 2), Board.Grid.GetTile(9, 2) });
        Until(() => CanEndTurn);
        return bob;
    }

    /// The next start, with the match resumed.
    void Resume()
    {
        GameHost.Boot(profile);
        device = new Device();
        Until(() => Texts("GenericPopup").Contains("You have an unfinished online game. Resume it?"));
        Press("press ButtonOK");
    }

    void EndTurn()
    {
        Until(() => CanEndTurn);
        Press("press EndTurnButtonOrange", "press EndTurnButtonOrange");
    }

    [Fact]
    public void AGameCreatedIsSeenByTheOtherPlayerCancelledAndJoined()
    {
        PlayRealGameController bob = Player("bob");
        List<NetworkManager.OnlineGameData> lobby = null;
        bool started = false;
        bob.onGameListReceived += list => lobby = list;
        bob.onGameStarted += ranked => started = true;
        bob.EnterLobby();
        Press("press OnlineButton", "press CreateGameButton", "press StartButton");
        Until(() => lobby != null && lobby.Count == 1);
        Assert.Equal(("alice", false, 0), (lobby[0].kingPlayerName, lobby[0].RankedGame, lobby[0].MapId));
        Press("press gameDetailsTemplate(Clone)/CloseButton");
        Until(() => lobby.Count == 0);

        bob.CreateGame(1, false, new byte[6], true);
        Until(() => GameObject.Find("JoinButton") != null);
        Press("press JoinButton");
        // The lobby joins on its next list, which the server sends every few seconds.
        Until(() => started && Texts("WaitingPopup").Contains("Waiting for the assassins"), 120);
    }

    [Fact]
    public void ALostConnectionClosesTheLobbyForTheMenu()
    {
        Press("press OnlineButton");
        Until(() => GameObject.Find("LobbyScreen") != null);
        Press("network off");
        Until(() => GameObject.Find("LobbyScreen") == null && GameObject.Find("OnlineButton") != null);
    }

    [Fact]
    public void OnlinePressedBeforeLoggingInOpensTheLobbyOnceLoggedIn()
    {
        Screens.ConnectionLogout();
        Until(() => !Screens.IsLogged && Screens.GetConnectionState() >= NetworkManager.ConnectionState.Connected);
        Press("press OnlineButton", "type LoginOrEmailInput alice", "press NextButton");
        Until(() => GameObject.Find("PasswordInput") != null);
        Press("type PasswordInput secret123", "press LoginButton");
        Until(() => GameObject.Find("LobbyScreen") != null);
        Assert.Null(GameObject.Find("OnlineButton"));
        Press("press LobbyScreen/CloseButton");
        Until(() => GameObject.Find("OnlineButton") != null);
    }

    /// The loading overlay, up while the player is logged in, goes at its connection check ten seconds on.
    [Fact]
    public void TheLoadingOverlayGoesAtItsConnectionCheckWhileLoggedIn()
    {
        Screens.ShowLoadingIndicator(true);
        Assert.NotNull(GameObject.Find("LoadingIndicator"));
        Press("wait 11");
        Assert.Null(GameObject.Find("LoadingIndicator"));
    }

    /// bob has left a match that carol plays on against the computer; dave's invitation still reaches him.
    [Fact]
    public void AnInvitationReachesAPlayerWhoLeftAMatchStillInProgress()
    {
        PlayRealGameController bob = Player("bob"), carol = Player("carol"), dave = Player("dave");
        List<NetworkManager.OnlineGameData> lobby = null;
        List<string> invitations = null;
        bool clocked = false, invited = false;
        dave.onCreatedInvitationalGame += request => invited = true;
        carol.onGameListReceived += list => lobby = list;
        bob.onPlayerClockUpdate += (remaining, mine) => clocked = true;
        bob.onRecievedInvitiationList += list => invitations = list.Select(r => r.players.Single(p => p.name != "bob").name).ToList();
        carol.EnterLobby();
        bob.CreateGame(0, true, new byte[6], false);
        Until(() => lobby != null && lobby.Count == 1);
        carol.JoinGame(lobby[0].GameID, new byte[6]);
        Until(() => clocked);
        bob.LeaveGame();
        dave.CreateInvitationGame(0, true, new byte[6], bob.LoggedPlayer.w_w_w_id);
        Until(() => invited);
        bob.AskForInvitations();
        Until(() => invitations != null);
        Assert.Equal(new[] { "dave" }, invitations);
    }

    [Fact]
    public void QuickPlayHostsAGameOnTheChosenMapThatAnotherPlayerJoins()
    {
        PlayRealGameController bob = Player("bob");
        List<NetworkManager.OnlineGameData> lobby = null;
        bob.onGameListReceived += list => lobby = list;
        bob.EnterLobby();
        Press("press QuickPlayButton", "press Map2Toggle", "press StartButton");
        Until(() => lobby != null && lobby.Count == 1);
        Assert.Equal(("alice", 1), (lobby[0].kingPlayerName, lobby[0].MapId));
        bob.JoinGame(lobby[0].GameID, new byte[6]);
        Until(() => Texts("WaitingPopup").Contains("Waiting for the assassins"));
        Assert.Equal(GameManager.EMap.Map2, UnityEngine.Object.FindObjectOfType<GameManager>().CurrentMap);
        Assert.Null(GameObject.Find("MapSelectPopup"));
    }

    /// Only bob's game, hosted by the king, is left to the search: alice is told she plays the assassins, and her
    /// choice left alone is the computer's when its time runs out.
    [Fact]
    public void QuickPlayOnTheOtherSideIsShownAndTheComputerChoosesWhenTheTimeRunsOut()
    {
        PlayRealGameController bob = Player("bob");
        List<Vector2> chosen = null;
        bob.onAssassinsChosen += list => chosen = list;
        bob.CreateGame(0, true, new byte[6], false);
        Press("press QuickPlayButton", "press StartButton");
        Until(() => Texts("ChangedRolePopup").Contains("Map 1"), 120);
        Assert.Equal(new[] { "You play the assassins", "Map 1", "30" }, Texts("ChangedRolePopup"));
        Assert.Contains("30", Texts("ChoosingTimer"));
        Press("wait 30");
        Until(() => chosen != null && Texts("WaitingPopup").Contains("Waiting for the king"));
        Assert.Equal(3, chosen.Count);
        Assert.Null(GameObject.Find("SelectAssassinsPopup") ?? GameObject.Find("ChoosingTimer"));
    }

    [Fact]
    public void TheMatchIsMirroredTurnByTurnToItsEndWithTheRankingAndStatistics()
    {
        PlayRealGameController bob = Match();
        var moves = new List<(Vector2, Vector2)>();
        int ends = 0;
        GameManager.EGameFinishedReason? finished = null;
        bob.onCharacterMove += (from, to, cost) => moves.Add((from, to));
        bob.onEndTurn += (board, kingTurn) => ends++;
        bob.onGameFinished += reason => finished = reason;
        Assert.StartsWith("00:2", Texts("KingPanel").Single(t => t.StartsWith("00:")));

        Press("tap 4 6", "tap 3 5", "press MoveButton", "press MoveButton/ConfirmButton");
        Until(() => moves.Count == 1);
        Assert.Equal((new Vector2(4, 6), new Vector2(3, 5)), moves[0]);
        EndTurn();
        Until(() => ends == 1);
        bob.SendCharacterMove(Board.Grid.GetTile(3, 2).Character, Board.Grid.GetTile(4, 3), 1, false);
        Until(() => Piece(4, 3) != null && Piece(3, 2) == null);
        bob.EndTurn(Board.GetState(), true, false);
        Until(() => CanEndTurn);
        // The first tap after the opponent's move selects (it is not taken for a button's tap).
        Press("tap 3 5");
        Assert.True(Board.Grid.GetTile(3, 5).IsSelected);
        while (finished == null)
        {
            int turns = ends;
            EndTurn();
            Until(() => ends > turns || finished != null);
            if (finished == null) bob.EndTurn(Board.GetState(), true, false);
            Until(() => CanEndTurn || finished != null);
        }
        Assert.Equal(GameManager.EGameFinishedReason.DeckEnds, finished);
        Until(() => Texts("GameFinishedPopup").Contains("You lose"));
        OnlineSaveDataCheck();
        Until(() => File.ReadAllText(Path.Combine(profile, "analytics.log")).Contains("\"elo_score_start\":1500,\"elo_score_end\":1484"));
        // The game, lost, is on alice's leaderboard score.
        Press("press ProceedButton");
        Until(() => GameObject.Find("RankingsButton") != null);
        Press("press RankingsButton", "press LeaderboardButton");
        Until(() => Texts("LeaderboardController").Contains("1. alice me  0"));
    }

    /// The statistics of alice's ranked game saved on her account.
    void OnlineSaveDataCheck()
    {
        string[] saved = null;
        Screens.GetUserCustomData(data => saved = new[] { data.gamesPlayed, data.gamesWon, data.kingPlayed });
        Until(() => saved != null);
        Assert.Equal(new[] { "1", "0", "1" }, saved);
    }

    [Fact]
    public void ChatMessagesGoBothWays()
    {
        PlayRealGameController bob = Match();
        string received = null;
        bob.onChatMessageReceived += text => received = text;
        Press("press ChatButton");
        Assert.Equal(new List<string> { "Hello!", "Good move!", "Good game!" }, Texts("PresetMessagesKing"));
        Press("press PresetMessagesKing/CHAT_MSG_HELLO");
        Until(() => received != null);
        Assert.Contains("CHAT_MSG_HELLO", received);
        bob.SendChatMessage(received.Replace("HELLO", "GG"));
        Until(() => Texts("ChatMessageAssassin").Contains("Good game!"));
    }

    [Fact]
    public void AfterTheOpponentsForfeitTheComputerPlaysTheAssassins()
    {
        PlayRealGameController bob = Match();
        bob.LeaveGame();
        Until(() => Texts("GenericPopup").Any(t => t.Contains("Continue against the computer")));
        Press("press ButtonOK");
        EndTurn();
        Until(() => !CanEndTurn);
        Until(() => CanEndTurn);
        Assert.Equal(2, UnityEngine.Object.FindObjectOfType<GameManager>().TurnNum);
    }

    /// The one profile panel closes for the match it was opened in, not again for the menu after the match.
    [Fact]
    public void TheOpponentsProfileClosedInAMatchClosesLaterInTheMenuWithoutTheMatch()
    {
        PlayRealGameController bob = Match();
        Press("press ShowOpponentsDataButton");
        Until(() => Texts("OpponentsDataPanel").Contains("bob"));
        Press("press ProfileCloseButton");
        bob.LeaveGame();
        Until(() => Texts("GenericPopup").Any(t => t.Contains("Continue against the computer")));
        Press("press ButtonCancel", "back");
        Until(() => GameObject.Find("ProfileButton") != null);
        Press("press ProfileButton");
        Until(() => Texts("OpponentsDataPanel").Contains("alice"));
        Press("press ProfileCloseButton");
        Assert.Empty(UnityEngine.Host.EngineLoop.Errors);
    }

    [Fact]
    public void AMatchLeftByQuittingIsFoundAtTheNextStartAndReplayedToTheSameBoard()
    {
        Match();
        Press("tap 4 6", "tap 3 5", "press MoveButton", "press MoveButton/ConfirmButton");
        Until(() => Piece(3, 5) != null);
        List<string> before = Device.BoardView().Skip(1).Select(row => row.Replace('>', ' ')).ToList();
        Resume();
        Until(() => Piece(3, 5) != null);
        Assert.Equal(before, Device.BoardView().Skip(1).ToList());
        // The resumed match is in game as a started one: a lost connection raises the reconnecting overlay.
        Press("network off");
        Until(() => GameObject.Find("LoadingIndicator") != null);
    }

    /// An online match goes on while the settings are open: the game is not paused.
    [Fact]
    public void TheSettingsOpenedInAnOnlineMatchDoNotPauseIt()
    {
        Match();
        Press("press SettingsButton");
        Assert.Equal(1f, Time.timeScale);
    }

    /// alice's knight at (3,7) walks to (3,6) and pushes the citizen at (2,6) onto the roof at (1,6) (a plain step for
    /// him) before she quits.
    [Fact]
    public void APushInTheFirstTurnIsReplayedWithItsPoints()
    {
        Match();
        Press("tap 3 7", "tap 3 6", "press MoveButton", "press MoveButton/ConfirmButton");
        ActionButtonScript pushLeft = null;
        Until(() => (pushLeft = UnityEngine.Object.FindObjectsOfType<ActionButtonScript>().SingleOrDefault(b => b.name.StartsWith("Push") && b.Direction == ActionsRules.EPushDirection.Left)) != null);
        Press($"press {pushLeft.name}", $"press {pushLeft.name}/ConfirmButton");
        Until(() => Piece(1, 6) != null);
        int knightsPoints = Game.CurrentActionCard.KnightsAP;
        Resume();
        Until(() => Piece(1, 6) != null);
        Assert.Equal(knightsPoints, Game.CurrentActionCard.KnightsAP);
    }

    /// bob hosts a game as the king on the first map; alice joins it from the lobby, chooses her three assassins and
    /// quits while bob has not placed his king yet. Resumed, her choice stands: a tap on a citizen adds none.
    [Fact]
    public void AssassinsChosenBeforeTheKingsStartAreNotChosenAgain()
    {
        PlayRealGameController bob = Player("bob");
        List<Vector2> chosen = null;
        bob.onAssassinsChosen += list => chosen = list;
        bob.CreateGame(0, true, new byte[6], false);
        Press("press OnlineButton");
        Until(() => GameObject.Find("JoinButton") != null, 120);
        Press("press JoinButton");
        Until(() => GameObject.Find("SelectAssassinsPopup") != null, 120);
        Press("tap 3 2", "tap 4 4", "tap 2 6", "press OKButton");
        Until(() => chosen != null);
        Resume();
        Until(() => Texts("WaitingPopup").Contains("Waiting for the king"));
        Press("tap 6 2");
        Assert.Equal(3, Board.GetHiddenAssassins().Count);
    }
}
