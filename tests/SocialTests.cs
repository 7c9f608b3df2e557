/*
 * Checks the social screens as the local player sees them, while other players, each a
 * PlayRealGameController client made by Player, act against the server in this process. Tests
 * press on-screen objects through Press and wait with Until for a screen's text, the friend list
 * or a client's state to change, since replies come in later frames. Texts gives the strings shown
 * under a named object, and Screens reaches the friend and leaderboard calls directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using PlayRealPersistence = RentaBex.PlayReal.Plugin.Manager.Persistence.Persistence;

/// Friends, invitations, profiles and rankings from the start's scene, where alice plays, against the server
/// stand-in in this process; the other players are game-server clients of the game's own PlayRealGameController.
public class SocialTests : OnlineScene
{
    [Fact]
    public void AFriendIsAddedFromTheLobbyAndRemovedFromTheProfilePanel()
    {
        Player("bob").EnterLobby();
        Press("press OnlineButton");
        Until(() => Texts("LobbyScreen").Contains("bob"));
        // Bob's row number among the active lobby rows: FindIndex counts from 0, and the #n suffix
        // Press takes counts from 1.
        int row = UnityEngine.Host.EngineLoop.LiveObjects().Where(go => go.name == "lobbyPlayerTemplate(Clone)" && go.activeInHierarchy)
            .ToList().FindIndex(go => go.GetComponentInChildren<Text>().text == "bob") + 1;
        Press($"press lobbyPlayerTemplate(Clone)#{row}");
        Press("press AddFriendBtn");
        // Waits both for the friend list and for the panel to swap its add button for a remove
        // button.
        Until(() => Screens.GetFriends().Count == 1 && GameObject.Find("RemoveFriendBtn") != null);
        Assert.Equal("bob", Screens.GetFriends()[0].Name);
        Press("press RemoveFriendBtn");
        Until(() => Screens.GetFriends().Count == 0 && GameObject.Find("AddFriendBtn") != null);
    }

    [Fact]
    public void AFriendIsShownOnlineOrOfflineAsTheyLogInAndOut()
    {
        PlayRealGameController bob = Player("bob");
        // Id 2 is bob's, as the profile test below also uses; he is added through Screens
        // directly.
        Screens.AddFriend(2, null);
        Press("press FriendsButton");
        // A friend row reads as number, star, name and a status that follows bob's connection:
        // offline after Disconnect, online again once Player reconnects him.
        Until(() => Texts("FriendsList").Contains("1. ★bob (online)"));
        bob.Disconnect();
        Until(() => Texts("FriendsList").Contains("1. ★bob (offline)"));
        Player("bob");
        Until(() => Texts("FriendsList").Contains("1. ★bob (online)"));
    }

    /// The friendly match comes after a practice match, whose last card must not stand in for its first.
    [Fact]
    public void ADeclinedInvitationIsToldToTheInviterAndAnAcceptedOneStartsTheFriendlyMatchOnOneCard()
    {
        PlayRealGameController bob = Player("bob");
        long invitation = 0;
        bool? accepted = null;
        int card = 0;
        // Bob's client records the game id of any invitation it gets, the answer to its own
        // invitation and each action card sent to it.
        bob.onRecievedGameInvitation += request => invitation = request.details.game_id;
        bob.onInvitationAnswered += request => accepted = request.accept;
        bob.onNewActionCard += id => card = id;
        // A practice match comes first; it is played until the orange end-turn button can be
        // pressed, then given up from the settings.
        Press("press PracticeButton", "press StartButton");
        Until(() => GameObject.Find("EndTurnButtonOrange")?.GetComponent<Button>().interactable == true);
        Press("press SettingsButton", "press CapitulateButton", "press CapitulateYesButton");
        Screens.AddFriend(2, null);
        Press("press FriendsButton");
        Until(() => Texts("FriendsList").Contains("1. ★bob (online)"));
        // Bob is invited from his friends row to a match on Map2; his client declines, and the
        // local player gets a popup.
        Press("press FriendsRow(Clone)", "press Map2Toggle", "press StartButton");
        Until(() => invitation != 0);
        bob.DeclineInvitation(invitation);
        Until(() => Texts("GenericPopup").Contains("Your friend declined the invitation."));
        Press("press ButtonOK", "back");

        // Bob invites back; his invitation is the list's second row, and pressing that row accepts
        // it.
        bob.CreateInvitationGame(0, false, new byte[6], 1);
        Until(() => Texts("GenericPopup").Contains("Invitations"));
        Press("press ButtonOK");
        Until(() => Texts("FriendsList").Contains("1. bob invites you to map 1, you play: King"));
        Press("press FriendsRow(Clone)#2");
        Until(() => accepted == true && Texts("WaitingPopup").Contains("Waiting for the assassins"));
        BoardController board = UnityEngine.Object.FindObjectOfType<BoardController>();
        // Bob's client sends citizen ids 1 to CitizensCount in order. Once (3,2) holds a citizen,
        // it sends assassins on (3,2), (6,2) and (9,2).
        bob.SendCitizensIds(Enumerable.Range(1, BoardScene.CitizensCount).ToList());
        Until(() => board.Grid.GetTile(3, 2).Character != null);
        bob.SendAssassinsChosen(new[] { board.Grid.GetTile(3, 2), board.Grid.GetTile(6, 2), board.Grid.GetTile(9, 2) });
        Until(() => card != 0);
        // The card sent to bob's client is looked up in Deck1, and its king and knight points must
        // be the ones on screen.
        ActionCard first = CardDeck.Load("Deck1").cards.Single(c => c.ID == card);
        Assert.Equal(new[] { $"{first.KingAP}", $"{first.KnightsAP}" }, new[] { Texts("KingPointsText").Single(), Texts("KnightsPointsText").Single() });
    }

    /// The panel, shown for alice before, opened by bob's id alone acts on bob.
    [Fact]
    public void AProfileOpenedByAPlayersIdAddsThatPlayerAsFriend()
    {
        Player("bob");
        Press("press ProfileButton");
        Until(() => Texts("OpponentsDataPanel").Contains("alice"));
        OpponentsDataPanel panel = GameObject.Find("OpponentsDataPanel").GetComponent<OpponentsDataPanel>();
        Press("press ProfileCloseButton");
        panel.SetupWithPlayerID(2);
        Until(() => GameObject.Find("AddFriendBtn") != null);
        Press("press AddFriendBtn");
        Until(() => GameObject.Find("RemoveFriendBtn") != null);
        Until(() => Screens.GetFriends().Count == 1);
        Assert.Equal("bob", Screens.GetFriends()[0].Name);
    }

    /// Karma of twenty times the dots or more lights them all.
    [Fact]
    public void AProfileOfTheHighestKarmaLightsAllTheKarmaDots()
    {
        Player("bob");
        Press("press ProfileButton");
        Until(() => Texts("OpponentsDataPanel").Contains("alice"));
        // Karma 100 is 20 × 5 for the five dots, so KarmaDot1 to KarmaDot5 must all be found.
        GameObject.Find("OpponentsDataPanel").GetComponent<OpponentsDataPanel>()
            .SetupFromPlayerData(new NetworkManager.OnlineFriendData { Id = 2, Name = "bob", Karma = 100 });
        Assert.All(Enumerable.Range(1, 5), i => Assert.NotNull(GameObject.Find("KarmaDot" + i)));
    }

    [Fact]
    public void TheProfilePanelShowsTheStatisticsSavedAfterRankedGames()
    {
        NetworkManager network = UnityEngine.Object.FindObjectOfType<NetworkManager>();
        // The results assassins won, assassins lost and king won make 3 played, 2 won and 1 lost.
        // RunUntil with a condition that is never true runs the host for its whole limit of 1
        // after each.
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

    /// The players and scores of a leaderboard's period, once the server has them.
    string Leaderboard(string lb, string period)
    {
        string scores = null;
        // The callback joins name and score pairs with ", ", so an empty board gives "" rather
        // than null; null means no reply yet.
        Screens.GetScoresFromLeaderboard(lb, period, 10, 0, list => scores = string.Join(", ", list.Select(s => s.login_name + " " + s.score)));
        Until(() => scores != null);
        return scores;
    }

    /// Two updates started before the first reply each add their own score to their own leaderboard, of all time.
    [Fact]
    public void LeaderboardUpdatesStartedTogetherEachPublishTheirOwnScore()
    {
        PlayRealNetworkHandler handler = UnityEngine.Object.FindObjectOfType<PlayRealNetworkHandler>();
        // Both updates start before either reply, and the wait repeats the all-time games query
        // until it holds an entry.
        handler.StartUpdatingLeaderboard("wins", 3);
        handler.StartUpdatingLeaderboard("games", 5);
        Until(() => Leaderboard("games", "ever") != "");
        // Each all-time board holds only its own score, and the weekly wins board holds none.
        Assert.Equal(new[] { "alice 3", "alice 5", "" },
            new[] { Leaderboard("wins", "ever"), Leaderboard("games", "ever"), Leaderboard("wins", "week") });
    }

    [Fact]
    public void TheRankingListsThePlayersByScoreOnceTheyHavePlayed()
    {
        PlayRealPersistence bobsGames = new PlayRealPersistence();
        PlayRealGameController bob = Player("bob", bobsGames), carol = Player("carol");
        List<NetworkManager.OnlineGameData> lobby = null;
        carol.onGameListReceived += list => lobby = list;
        carol.EnterLobby();
        // Bob creates a game, carol joins the only one in her lobby list, and once both seats are
        // taken bob ends it with true.
        bob.CreateGame(0, true, new byte[6], true);
        Until(() => lobby != null && lobby.Count == 1);
        carol.JoinGame(lobby[0].GameID, new byte[6]);
        Until(() => bob.PlayersSeats.Count == 2 && bobsGames.CurrentGameDetails?.configuration != null);
        bob.SendGameOver(true);
        // The ranking is asked once the server has counted the game.
        Until(() => bob.LoggedPlayer.nb_games == 1);
        Press("press RankingsButton");
        // Bob leads with 1516 and carol follows with 1484; the two scores sum to 3000.
        Until(() => Texts("LeaderboardController").Contains("1. bob  1516 (1)"));
        Assert.Equal("2. carol  1484 (1)", Texts("LeaderboardController").Last());
    }
}
