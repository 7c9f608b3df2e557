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

/// Friends, invitations, profiles and rankings from the start's scene, where alice plays, against the server
/// stand-in in this process; the other players are game-server clients of the game's own PlayRealGameController.
public class SocialTests : IDisposable
{
    readonly GameServer server = new GameServer(0);
    readonly RestAPI rest = new RestAPI();
    readonly List<ServerConnection> links = new List<ServerConnection>();
    string anonymousToken, accessToken;
    Device device;

    public SocialTests()
    {
        server.Start();
        Environment.SetEnvironmentVariable("GAME_SERVER", "127.0.0.1:" + server.Port);
        GameHost.Boot(Path.Combine(Path.GetTempPath(), "social-tests-" + Guid.NewGuid().ToString("N")));
        PlayerPrefs.SetInt("is_first_launch", 0);
        device = new Device();
        Until(() => Screens != null && Screens.GetConnectionState() >= NetworkManager.ConnectionState.Connected);
        Press("press ProfileButton", "type LoginOrEmailInput alice", "press ConnectionScreen OnNextClick");
        Until(() => GameObject.Find("NewEmailInput") != null);
        Press("type NewEmailInput alice@example.org", "type NewPasswordInput secret123", "press ConnectionScreen OnCreateAccountClick");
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

    static ScreensManager Screens => UnityEngine.Object.FindObjectOfType<ScreensManager>();

    /// Frames of the scene, and what reached the other players' clients, until the condition holds.
    void Until(Func<bool> condition)
    {
        Assert.True(GameHost.RunUntil(() =>
        {
            rest.Pump();
            links.ForEach(l => l.Pump());
            Thread.Sleep(1);
            return condition();
        }, 20), "not shown in time");
    }

    void Press(params string[] commands)
    {
        foreach (string command in commands)
            Assert.Equal("ok", device.Execute(command));
    }

    /// The texts an active object shows, with its children's.
    static List<string> Texts(string objectName)
    {
        GameObject go = GameObject.Find(objectName);
        return go == null ? new List<string>() : go.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
    }

    /// Another player with a new account, logged in on the game server.
    PlayRealGameController Player(string login, PlayRealPersistence persistence = null)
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

    [Fact]
    public void AFriendIsAddedFromTheLobbyAndRemovedFromTheProfilePanel()
    {
        Player("bob").EnterLobby();
        Press("press OnlineButton");
        Until(() => Texts("LobbyScreen").Contains("bob"));
        UnityEngine.Object.FindObjectsOfType<LobbyPlayerView>().First(row => row.GetComponentInChildren<Text>().text == "bob").OnInfoClick();
        Press("press OpponentsDataPanel AddFriend");
        Until(() => Screens.GetFriends().Count == 1 && GameObject.Find("RemoveFriendBtn") != null);
        Assert.Equal("bob", Screens.GetFriends()[0].Name);
        Press("press OpponentsDataPanel RemoveFriend");
        Until(() => Screens.GetFriends().Count == 0 && GameObject.Find("AddFriendBtn") != null);
    }

    [Fact]
    public void AFriendIsShownOnlineOrOfflineAsTheyLogInAndOut()
    {
        PlayRealGameController bob = Player("bob");
        Screens.AddFriend(2, null);
        Press("press FriendsButton");
        Until(() => Texts("FriendsList").Contains("1. ★bob (online)"));
        bob.Disconnect();
        Until(() => Texts("FriendsList").Contains("1. ★bob (offline)"));
        Player("bob");
        Until(() => Texts("FriendsList").Contains("1. ★bob (online)"));
    }

    [Fact]
    public void ADeclinedInvitationIsToldToTheInviterAndAnAcceptedOneStartsTheFriendlyMatch()
    {
        PlayRealGameController bob = Player("bob");
        long invitation = 0;
        bool? accepted = null;
        bob.onRecievedGameInvitation += request => invitation = request.details.game_id;
        bob.onInvitationAnswered += request => accepted = request.accept;
        Screens.AddFriend(2, null);
        Press("press FriendsButton");
        Until(() => Texts("FriendsList").Contains("1. ★bob (online)"));
        Press("press FriendsList OnFriendClick 1", "press Map2Toggle", "press MapSelectPopup OnStartGame");
        Until(() => invitation != 0);
        bob.DeclineInvitation(invitation);
        Until(() => Texts("GenericPopup").Contains("Your friend declined the invitation."));
        Press("press GenericPopup OnButtonOKClick", "press MainMenu OnCloseMapPopup");

        bob.CreateInvitationGame(0, true, new byte[6], 1);
        Until(() => Texts("GenericPopup").Contains("Invitations"));
        Press("press GenericPopup OnButtonOKClick");
        Until(() => Texts("FriendsList").Contains("1. bob invites you to map 1, you play: Assassins"));
        Press("press FriendsList OnAcceptClick 1");
        Until(() => accepted == true && GameObject.Find("SelectAssassinsPopup") != null);
    }

    [Fact]
    public void TheProfilePanelShowsTheStatisticsSavedAfterRankedGames()
    {
        NetworkManager network = UnityEngine.Object.FindObjectOfType<NetworkManager>();
        foreach ((bool assassins, bool won) in new[] { (true, true), (true, false), (false, true) })
        {
            network.UpdateUserCustomData(assassins, won);
            GameHost.RunUntil(() => false, 1);
        }
        Press("press ProfileButton");
        Until(() => Texts("OpponentsDataPanel").Contains("Games played: 3"));
        Assert.Equal(new[] { "alice", "Games played: 3", "Games won: 2", "Games lost: 1", "N/A", "N/A" },
            new[] { "Nick", "GamesPlayed", "GamesWon", "GamesLost", "BestRank", "Rank" }.Select(label => Texts(label).Single()));
        Assert.NotNull(GameObject.Find("AssassinIcon"));
        Assert.Null(GameObject.Find("KingIcon"));
    }

    [Fact]
    public void TheRankingListsThePlayersByScoreOnceTheyHavePlayed()
    {
        PlayRealPersistence bobsGames = new PlayRealPersistence();
        PlayRealGameController bob = Player("bob", bobsGames), carol = Player("carol");
        List<NetworkManager.OnlineGameData> lobby = null;
        carol.onGameListReceived += list => lobby = list;
        carol.EnterLobby();
        bob.CreateGame(0, true, new byte[6], true);
        Until(() => lobby != null && lobby.Count == 1);
        carol.JoinGame(lobby[0].GameID, new byte[6]);
        Until(() => bob.PlayersSeats.Count == 2 && bobsGames.CurrentGameDetails?.configuration != null);
        bob.SendGameOver(true);
        Press("press RankingsButton");
        Until(() => Texts("LeaderboardController").Contains("1. bob  1516 (1)"));
        Assert.Equal("2. carol  1484 (1)", Texts("LeaderboardController").Last());
    }
}
