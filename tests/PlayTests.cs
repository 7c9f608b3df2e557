using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using Xunit;
using static TutorialTests;

/// Practice, pass and play, computer against computer, the cheat start and play through taps, from the main
/// menu of the scene as the start builds it.
public class PlayTests
{
    static GameManager Game => Object.FindObjectOfType<GameManager>();

    static BaseTileScript Tile(int x, int y) => Game.Board.Grid.GetTile(x, y);

    static void Put(BaseCharacterScript piece, int x, int y) => Game.Board.TeleportCharacter(piece, Tile(x, y));

    static UnityEngine.UI.Toggle Toggle(string name) => GameObject.Find(name).GetComponent<UnityEngine.UI.Toggle>();

    /// Practice as the assassins against the computer king at the given arrest chance, up to the choice of the three
    /// assassins (at (3,2), (4,4) and (2,6)) before its OK.
    static void ChooseAssassinsInPractice(float captureProbability)
    {
        Boot();
        PlayerPrefs.SetFloat("aiKingCaptureAssassinProb", captureProbability);
        Do("press ButtonCancel", "press PracticeButton", "press AssassinToggle", "press StartButton", "wait 8",
            "tap 3 2", "tap 4 4", "tap 2 6");
    }

    static int MarkedAssassins() => Device.BoardView().Skip(2).Sum(line => line.Count(c => c == 'a'));

    /// Ends the user's turns (the end-turn button asked, then confirmed) until the end-of-game popup shows; the
    /// computer's side has moved pieces by then.
    static void PlayUntilTheEnd(float maxSeconds)
    {
        string board = string.Join("\n", Device.BoardView());
        Assert.True(GameHost.RunUntil(() =>
        {
            if (Game.IsUserTurn && GameObject.Find("EndTurnButtonOrange")?.GetComponent<UnityEngine.UI.Button>().interactable == true)
            {
                Do("press EndTurnButtonOrange", "press EndTurnButtonOrange");
            }
            return Shown("GameFinishedPopup");
        }, maxSeconds));
        Assert.NotEqual(Text("KingResultText"), Text("AssassinResultText"));
        Assert.NotEqual(board, string.Join("\n", Device.BoardView()));
    }

    [Fact]
    public void ComputerAgainstComputerPlaysATestGameToItsEnd()
    {
        Boot();
        Do("press ButtonCancel", "press TestModesToggle", "press TestGameButton",
            "press AISelectToggle", "press StartButton", "wait 2");
        Assert.Equal(2f, Time.timeScale);
        Assert.False(Game.IsUserKing || Game.IsUserAssassins);
        PlayUntilTheEnd(900);
        Do("press ProceedButton", "wait 2");
        Assert.True(Shown("MainMenu"));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void PracticeAsKingOnBoardTwoEndsAndTheComputersDifficultyIsKept()
    {
        string profile = Path.Combine(Path.GetTempPath(), "play-tests-" + System.Guid.NewGuid().ToString("N"));
        Boot(profile);
        // Pass and play's roles are both on and fixed; practice then offers the king, and a press on the map that is
        // on changes nothing.
        Do("press ButtonCancel", "press PassAndPlayButton");
        Assert.False(Toggle("KingToggle").IsInteractable());
        Do("back", "press PracticeButton", "press Map2Toggle", "press Map2Toggle");
        Assert.True(Toggle("KingToggle").isOn && Toggle("Map2Toggle").isOn);
        Do("press StartButton", "wait 8");
        // The king's start: the marker tapped places him there.
        Do("tap 1 8", "press SelectKingStartPosPopup/ConfirmButton", "wait 2");
        Assert.Equal(new Vector2(1, 8), Game.Board.GetKing().tile.GetCoord());
        // A king that never moves loses (killed, or the deck ends): the computer's assassins get easier.
        PlayUntilTheEnd(900);
        Assert.Equal("You lose", Text("GameResultText"));
        Assert.Equal(0.65f, PlayerPrefs.GetFloat("aiHitKingProb", 0), 3);

        Boot(profile);
        Do("press PracticeButton", "press StartButton", "wait 8");
        var assassins = Object.FindObjectOfType<AssassinsTeamAI>();
        Assert.Equal(0.65f, (float)typeof(AssassinsTeamAI).GetField("hitKingProbability", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(assassins), 3);
        Assert.Empty(EngineLoop.Errors);
    }

    static KingTeamAI KingAI => Object.FindObjectOfType<KingTeamAI>();

    /// The king at (5,8) boxed in by his knights. On the right route his way starts through the knight at (6,8), next
    /// to a citizen at (6,7) with room behind it; on the left route a citizen at (4,9) blocks it. The assassin chosen
    /// at (2,6) stands next to the knight at (3,7), so an arrest this turn takes it.
    static void BoxInTheKing()
    {
        // At this difficulty a hidden assassin next to a knight is always the one arrested.
        ChooseAssassinsInPractice(1);
        Put(Tile(2, 6).Character, 2, 7);
        Put(Tile(6, 6).Character, 9, 0);
        Put(Tile(6, 2).Character, 6, 7);
        Put(Tile(9, 2).Character, 4, 9);
    }

    /// The OK of the assassins' choice with the game's random numbers seeded: their first draw picks the king's route
    /// (seed 0 the left one, 1 the right one); the king then plays his turn.
    static void ConfirmOnRoute(int seed, KingTeamAI.KingsRoute route)
    {
        Random.InitState(seed);
        Do("press OKButton", "wait 8");
        Assert.Equal(route, KingAI.KingRoute);
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void PracticeAsAssassinsAKnightPushesACitizenOffTheBlockedKingsWayOnTheRightRoute()
    {
        BoxInTheKing();
        ConfirmOnRoute(1, KingTeamAI.KingsRoute.map1Right);
        Assert.True(Tile(6, 6).Character is CitizenScript);
    }

    [Fact]
    public void PracticeAsAssassinsTheKingBlockedOnTheWayToTheLeftRoutesFirstWaypointTakesTheAlternate()
    {
        BoxInTheKing();
        ConfirmOnRoute(0, KingTeamAI.KingsRoute.map1Left);
        Assert.Equal(Tile(3, 8), KingAI.KingsCurrentTarget);
    }

    [Fact]
    public void PracticeAsAssassinsTheKingBlockedOnTheWayToTheLeftRoutesSecondWaypointKeepsIt()
    {
        BoxInTheKing();
        // The king at the first waypoint (3,9), with citizens beside him at (4,9), (2,9) and (3,8).
        Put(Game.Board.GetKing(), 3, 9);
        Put(Tile(2, 4).Character, 2, 9);
        Put(Tile(5, 5).Character, 3, 8);
        ConfirmOnRoute(0, KingTeamAI.KingsRoute.map1Left);
        Assert.Equal(Tile(1, 5), KingAI.KingsCurrentTarget);
    }

    [Fact]
    public void PracticeAsAssassinsTheKingWithAFreeWayToTheLeftRoutesFirstWaypointOnlyBesideCitizensKeepsIt()
    {
        BoxInTheKing();
        // His way (5,9), (4,9), (3,9) free but beside citizens at (6,9), (4,8) and (3,8); the knight at (4,8) sent away.
        Put(Tile(4, 9).Character, 6, 9);
        Put(Tile(4, 8).Character, 9, 1);
        Put(Tile(2, 4).Character, 4, 8);
        Put(Tile(5, 5).Character, 3, 8);
        ConfirmOnRoute(0, KingTeamAI.KingsRoute.map1Left);
        Assert.Equal(Tile(3, 9), KingAI.KingsCurrentTarget);
    }

    [Fact]
    public void PracticeAsAssassinsTheComputersArrestOfTheLastAssassinFinishesTheMatchOnce()
    {
        // The computer's highest difficulty: a hidden assassin next to a knight is arrested nine times in ten.
        ChooseAssassinsInPractice(0.9f);
        Do("press OKButton", "wait 8");
        // Two of the three already arrested.
        while (Game.AssassinsRemaining > 1)
        {
            Game.Board.DoArrestAI(Game.Board.GetKnights()[1], Game.Board.GetHiddenAssassins()[0]);
            Do("wait 3");
        }
        // The last one next to a knight far from the king, which still has to close in on him after the arrest.
        BaseCharacterScript knight = Game.Board.GetKnights()[0];
        Put(Game.Board.GetHiddenAssassins()[0], 0, 1);
        Assert.True(GameHost.RunUntil(() =>
        {
            if (Game.IsUserTurn && GameObject.Find("EndTurnButtonOrange")?.GetComponent<UnityEngine.UI.Button>().interactable == true)
            {
                if (knight.tile != Tile(0, 0))
                {
                    Put(knight, 0, 0);
                }
                Do("press EndTurnButtonOrange", "press EndTurnButtonOrange");
            }
            return Shown("GameFinishedPopup");
        }, 900));
        Do("wait 10");
        Assert.Equal("Assassins arrested\n3/3", Text("AssassinsArrested"));
        Assert.Single(File.ReadAllLines(Amplitude.LogPath), line => line.Contains("MATCH_STOP"));
        Assert.Equal(0.85f, PlayerPrefs.GetFloat("aiKingCaptureAssassinProb"), 3);
    }

    [Fact]
    public void PassAndPlayHandsTheDeviceOverAndHidesTheChosenAssassins()
    {
        Boot();
        Do("press ButtonCancel", "press PassAndPlayButton", "press StartButton", "wait 8",
            "tap 3 2", "tap 4 4", "tap 2 6", "press OKButton", "wait 8");
        Assert.False(Shown("SelectAssassinsPopup"));
        Assert.Equal(GameManager.EPlayerRole.King, Game.ActivePlayerRole);
        Assert.Equal(0, MarkedAssassins());
        Do("press EndTurnButtonOrange", "press EndTurnButtonOrange", "wait 8");
        Assert.Equal("Pass and play", Text("TopTextLocalization"));
        Do("press TutorialPopup/ConfirmButton", "wait 1", "press DoNotShowAgainToggle",
            "press TutorialPopup/ConfirmButton", "wait 1");
        Assert.Equal(0, PlayerPrefs.GetInt("ShowPassPlayTutorial", 1));
        Do("press ShowAssassinMarkersToggle", "press ShowMarkersButton");
        Assert.Equal(3, MarkedAssassins());
        Assert.False(Shown("MarkersConfirmationPopup"));
        Do("press EndTurnButtonOrange", "press EndTurnButtonOrange", "wait 8");
        Assert.Equal(GameManager.EPlayerRole.King, Game.ActivePlayerRole);
        Assert.Equal(0, MarkedAssassins());
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void CheatStartPlaysBothSidesThroughTapsToTheKingsDeath()
    {
        Boot();
        Do("press ButtonCancel", "press TestModesToggle", "press CheatGameButton", "press StartButton", "wait 8",
            "tap 3 2", "tap 4 4", "tap 2 6", "press OKButton", "wait 8");
        ActionCard card = Game.CurrentActionCard;
        Assert.Equal(99, card.KnightsAP);
        // The king may not stand on a roof: no move offered.
        Do("tap 5 8", "tap 8 9");
        Assert.False(Shown("MoveButton") || Shown("ClimbButton"));
        Do("tap 4 6", "tap 4 5");
        Act("MoveButton", 4);
        Assert.Equal(98, card.KnightsAP);
        string pushUp = Object.FindObjectsOfType<ActionButtonScript>().Single(b => b.name.StartsWith("Push") && b.Direction == ActionsRules.EPushDirection.Up).name;
        Act(pushUp, 5);
        Assert.Equal(97, card.KnightsAP);
        Assert.True(Game.Board.Grid.GetTile(4, 3).Character.IsCitizen && Game.Board.Grid.GetTile(4, 4).Character.IsKnight);
        Do("tap 3 7", "tap 1 7");
        Act("ClimbButton", 6);
        Assert.Equal(94, card.KnightsAP);
        Assert.True(Game.Board.Grid.GetTile(1, 7).Character.IsKnight);

        Do("press EndTurnButtonOrange");
        Assert.True(GameObject.Find("EndTurnButtonOrange").transform.Find("Confirmation").gameObject.activeSelf);
        Do("press EndTurnButtonOrange", "wait 8", "tap 2 6", "tap 5 9");
        Act("MoveButton", 8);
        int points = card.AssassinsAP;
        Act("HitKingButton", 5);
        Assert.Equal(points - 2, card.AssassinsAP);
        Assert.True(Game.Board.GetKing().IsWounded);
        Act("KillKingButton", 8);
        Assert.Equal("The king is dead", Text("AssassinResultDetailText"));
        // The dead king shows no wounded token.
        Assert.False(Shown("woundedToken"));
        Assert.Empty(EngineLoop.Errors);
    }

    /// Practice as the king: he walks onto a castle gate unwounded and ends his turn there beside an assassin, and the
    /// computer, always striking at this difficulty, hits him: the plain gate token goes.
    [Fact]
    public void PracticeAsKingTheKingHitOnACastleGateShowsNoPlainGateToken()
    {
        Boot();
        PlayerPrefs.SetFloat("aiHitKingProb", 1);
        // The deck shuffled on these seeded random numbers gives the first card's assassins the points for a hit.
        Random.InitState(1);
        Do("press ButtonCancel", "press PracticeButton", "press StartButton", "wait 8");
        Put(Game.Board.GetKing(), 8, 1);
        Put(Game.Board.GetHiddenAssassins()[0], 9, 0);
        Do("tap 8 1", "tap 8 0");
        Act("MoveButton", 4);
        Do("press EndTurnButtonOrange", "press EndTurnButtonOrange");
        Assert.True(Shown("enterCastleToken"));
        Do("wait 8");
        Assert.True(GameHost.RunUntil(() => Game.IsUserTurn || Shown("GameFinishedPopup"), 120));
        Assert.True(Game.Board.GetKing().IsWounded);
        Assert.False(Shown("enterCastleToken"));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void CameraGesturesAndTheSettingsInAMatch()
    {
        Boot();
        Do("press ButtonCancel", "press PracticeButton", "press StartButton", "wait 8");
        Transform camera = Camera.main.transform;
        foreach (string gesture in new[] { "pan 200 100", "pinch 1.5", "rotate 40", "press CameraSetupButton" })
        {
            Vector3 position = camera.position;
            Do(gesture, "wait 2");
            Assert.NotEqual(position, camera.position);
        }
        Do("press SettingsButton", "press SfxToggle");
        Assert.Equal(0, PlayerPrefs.GetInt("SfxEnable", 1));
        Assert.Empty(EngineLoop.Errors);
    }
}
