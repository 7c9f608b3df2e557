/*
 * Runs the game's GameManager, GameRules and board on a booted engine host to check step costs,
 * which actions a piece may take, pushes, every way a match ends and rebuilding the board from its
 * state. Each test boots its own host through NewGame, or NewMatch when the assassins must be
 * chosen and the king must be on turn. It places pieces with Put, acts, then advances simulated
 * time with EngineLoop.RunFor so the game's callbacks finish before the checks. Match endings are
 * read back from the game_finish_reason field in the log at Amplitude.LogPath.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// The game's rules on the Calamity Market board as the start builds it, through GameRules and GameManager as
/// the game joins them (a pass-and-play match, the pieces put where a rule is tested).
public class RulesTests
{
    static GameManager NewGame()
    {
        // A fresh Guid gives each boot its own folder, so nothing one test leaves there reaches
        // another.
        GameHost.Boot(Path.Combine(Path.GetTempPath(), "rules-tests-" + System.Guid.NewGuid().ToString("N")));
        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 5));
        // Half a second for the scene to start, and another half after StartNewGamePassAndPlay
        // before the GameManager is looked up.
        EngineLoop.RunFor(0.5f);
        Object.FindObjectOfType<CoreScript>().StartNewGamePassAndPlay(0);
        EngineLoop.RunFor(0.5f);
        return Object.FindObjectOfType<GameManager>();
    }

    /// The match as its players get it going: three assassins chosen, then the king's first turn.
    static GameManager NewMatch()
    {
        GameManager gm = NewGame();
        // The first three citizens GetCitizens gives are marked, and each is reported to
        // GameManager with its tile.
        foreach (CitizenScript citizen in gm.Board.GetCitizens().Take(3))
        {
            citizen.ToggleAssassin();
            gm.AssassinToggled(true, citizen.tile);
        }
        // Ending the selection with false, then one second of time, must bring the king's turn.
        gm.AssassinSelectionComplete(false);
        EngineLoop.RunFor(1);
        Assert.Equal(GameRules.EGameState.KingTurn, gm.GameRules.GameState);
        return gm;
    }

    static BaseTileScript Tile(GameManager gm, int x, int y) => gm.Board.Grid.GetTile(x, y);

    /// <summary>
    /// Teleports the piece with no path or point cost and returns it typed as passed, so one call
    /// can both place and name it.
    /// </summary>
    static P Put<P>(GameManager gm, P piece, int x, int y) where P : BaseCharacterScript
    {
        gm.Board.TeleportCharacter(piece, Tile(gm, x, y));
        return piece;
    }

    /// <summary>
    /// Only points, shackles and kills vary, and the sixth argument is always false. Turn(knights:
    /// 2, shackles: true) is Setup(0, 2, 0, true, 0, false, PassPlay).
    /// </summary>
    static GameTurnData Turn(int assassins = 0, int knights = 0, int king = 0, bool shackles = false, int kills = 0)
    {
        var data = new GameTurnData();
        data.Setup(assassins, knights, king, shackles, kills, false, GameManager.EGameMode.PassPlay);
        return data;
    }

    [Fact]
    public void AStepCostsOneClimbingOntoARoofTwoAndPiecesBlockTheWay()
    {
        GameManager gm = NewGame();
        BaseCharacterScript knight = Put(gm, gm.Board.GetKnights()[0], 0, 1);
        // (2,1) is a roof: the step onto it from (1,1) costs 2, and the step back down costs 1.
        Assert.Equal(1, gm.GetSimpleMoveCost(Tile(gm, 0, 1), Tile(gm, 1, 1), knight));
        Assert.Equal(2, gm.GetSimpleMoveCost(Tile(gm, 1, 1), Tile(gm, 2, 1), knight));
        Assert.Equal(1, gm.GetSimpleMoveCost(Tile(gm, 2, 1), Tile(gm, 1, 1), knight));

        // Over the roofs of row 1: 1 + 2 + 1 + 1 + 1.
        MovePath path = gm.GetMovePath(Tile(gm, 0, 1), Tile(gm, 5, 1), knight, false);
        Assert.Equal(6, path.cost);
        Assert.Equal(Tile(gm, 5, 1), path.pathTiles.Last());
        // The king keeps to the streets.
        MovePath kingPath = gm.GameRules.CreatePath(Tile(gm, 0, 1), Tile(gm, 5, 1), gm.Board.Grid, BaseCharacterScript.ECharacterType.King, false, false);
        Assert.DoesNotContain(kingPath.pathTiles, t => t.IsRoof);
        Assert.False(gm.GameRules.IsDestinationAvailable(Tile(gm, 2, 1), BaseCharacterScript.ECharacterType.King));

        // With a citizen on (3,1), a last argument of false makes the path go round it, true lets
        // it run through it, and a path ending on it is empty.
        Put(gm, gm.Board.GetCitizens()[0], 3, 1);
        Assert.DoesNotContain(Tile(gm, 3, 1), gm.GetMovePath(Tile(gm, 0, 1), Tile(gm, 5, 1), knight, false).pathTiles);
        Assert.Contains(Tile(gm, 3, 1), gm.GetMovePath(Tile(gm, 0, 1), Tile(gm, 5, 1), knight, true).pathTiles);
        Assert.Empty(gm.GetMovePath(Tile(gm, 0, 1), Tile(gm, 3, 1), knight, false).pathTiles);

        // With 2 points the knight reaches (1,2) by two street steps. He cannot reach roof (2,1),
        // which costs 1 + 2 = 3, and his own tile does not count.
        var reachable = gm.GetAvailableTiles(knight, 2);
        Assert.Contains(Tile(gm, 1, 2), reachable);
        Assert.DoesNotContain(Tile(gm, 2, 1), reachable);
        Assert.DoesNotContain(Tile(gm, 0, 1), reachable);
    }

    [Fact]
    public void EachActionNeedsItsPiecesShacklesAndPoints()
    {
        GameManager gm = NewGame();
        GameRules rules = gm.GameRules;
        GridScript grid = gm.Board.Grid;
        BaseCharacterScript knight = Put(gm, gm.Board.GetKnights()[0], 0, 1);
        CitizenScript citizen = Put(gm, gm.Board.GetCitizens()[0], 1, 1);
        var right = ActionsRules.EPushDirection.Right;

        // Facing the citizen on his right with two points and shackles, the knight may arrest or
        // push; with one point and no shackles only the push is left.
        Assert.Equal(ActionsRules.EActionType.Arrest | ActionsRules.EActionType.PushRight,
            rules.GetAvailableActions(knight, knight.tile, grid, right, Turn(knights: 2, shackles: true)));
        Assert.Equal(ActionsRules.EActionType.PushRight, rules.GetAvailableActions(knight, knight.tile, grid, right, Turn(knights: 1)));
        // With a second knight at (2,1), behind the citizen, nothing is offered.
        Put(gm, gm.Board.GetKnights()[1], 2, 1);
        Assert.Equal(ActionsRules.EActionType.None, rules.GetAvailableActions(knight, knight.tile, grid, right, Turn(knights: 2)));

        // The hidden assassin at (0,0) has the knight below him, and one assassin point lets him
        // reveal and kill.
        CitizenScript assassin = Put(gm, gm.Board.GetCitizens()[1], 0, 0);
        assassin.MakeCharacterHiddenAssassin();
        var down = ActionsRules.EPushDirection.Down;
        Assert.Equal(ActionsRules.EActionType.RevealAndKill, rules.GetAvailableActions(assassin, assassin.tile, grid, down, Turn(assassins: 1)));
        // A second kill in a turn costs 2.
        Assert.Equal(ActionsRules.EActionType.None, rules.GetAvailableActions(assassin, assassin.tile, grid, down, Turn(assassins: 1, kills: 1)));
        Assert.Equal(ActionsRules.EActionType.RevealAssassin, rules.GetAvailableActions(assassin, grid, Turn(), false));
        // With the king to his right at (1,0), the hit needs two points; one point offers nothing.
        BaseCharacterScript king = Put(gm, gm.Board.GetKing(), 1, 0);
        Assert.Equal(ActionsRules.EActionType.None, rules.GetAvailableActions(assassin, assassin.tile, grid, right, Turn(assassins: 1)));
        Assert.Equal(ActionsRules.EActionType.HitKing, rules.GetAvailableActions(assassin, assassin.tile, grid, right, Turn(assassins: 2)));

        // Once revealed, his attack becomes a plain kill, and the knight at (0,1) facing him
        // upward may kill him with one point.
        assassin.RevealAssassinInstant();
        Assert.Equal(ActionsRules.EActionType.Kill, rules.GetAvailableActions(assassin, assassin.tile, grid, down, Turn(assassins: 1)));
        Assert.Equal(ActionsRules.EActionType.Kill, rules.GetAvailableActions(knight, knight.tile, grid, ActionsRules.EPushDirection.Up, Turn(knights: 1, shackles: true)));

        // On (0,2) one king point offers the castle; no points with a last argument of true offer
        // nothing.
        Put(gm, king, 0, 2);
        Assert.Equal(ActionsRules.EActionType.EnterCastle, rules.GetAvailableActions(king, grid, Turn(king: 1), false));
        Assert.Equal(ActionsRules.EActionType.None, rules.GetAvailableActions(king, grid, Turn(), true));
    }

    [Fact]
    public void APushMovesTheLineOnAndTheKnightIntoItsPlaceForTheKnightsStepCost()
    {
        GameManager gm = NewMatch();
        BaseCharacterScript knight = Put(gm, gm.Board.GetKnights()[0], 0, 1);
        CitizenScript first = Put(gm, gm.Board.GetCitizens()[0], 1, 1), second = Put(gm, gm.Board.GetCitizens()[1], 2, 1);
        Assert.Equal(new BaseCharacterScript[] { first, second }, gm.GetPushingCitizens(Tile(gm, 1, 1), ActionsRules.EPushDirection.Right));
        int knightsAP = gm.CurrentActionCard.KnightsAP;

        gm.DoPushAI(knight, ActionsRules.EPushDirection.Right);
        EngineLoop.RunFor(6);
        // Each piece moved one tile right and (3,1) now holds the last citizen. The knights paid 1
        // point, the cost of the knight's street step from (0,1) to (1,1).
        Assert.Equal(new[] { Tile(gm, 1, 1), Tile(gm, 2, 1), Tile(gm, 3, 1) }, new[] { knight.tile, first.tile, second.tile });
        Assert.Same(second, Tile(gm, 3, 1).Character);
        Assert.Equal(knightsAP - 1, gm.CurrentActionCard.KnightsAP);
    }

    [Theory]
    [InlineData("KingDead")]
    [InlineData("KingEscape")]
    [InlineData("AssassinsDead")]
    [InlineData("DeckEnds")]
    public void TheMatchEndsWhenTheKingDiesEscapesLosesHisAssassinsOrTheDeckEnds(string reason)
    {
        GameManager gm = NewMatch();
        BaseCharacterScript king = gm.Board.GetKing();
        switch (reason)
        {
            case "KingDead":
                // The assassin goes beside the king on his row: one column left of him, or column
                // 1 when the king stands in column 0.
                CitizenScript assassin = Put(gm, gm.Board.GetHiddenAssassins()[0], king.tile.GetCoord().x == 0 ? 1 : (int)king.tile.GetCoord().x - 1, (int)king.tile.GetCoord().y);
                assassin.RevealAssassinInstant();
                gm.Board.DoAttackAI(assassin, king);
                // A single attack leaves the king alive; the second one ends the match.
                EngineLoop.RunFor(3);
                Assert.True(((KingScript)king).IsAlive);
                gm.Board.DoAttackAI(assassin, king);
                break;
            case "KingEscape":
                Put(gm, king, 0, 2);
                gm.Board.DoEnterCastleAI(king);
                break;
            case "AssassinsDead":
                foreach (CitizenScript hidden in gm.Board.GetHiddenAssassins())
                {
                    gm.Board.DoArrestAI(gm.Board.GetKnights()[0], hidden);
                    EngineLoop.RunFor(3);
                }
                break;
            case "DeckEnds":
                // At most 24 end-turns, stopping as soon as the game state becomes None.
                for (int half = 0; half < 2 * 12 && gm.GameRules.GameState != GameRules.EGameState.None; half++)
                {
                    gm.EndTurn();
                    EngineLoop.RunFor(0.2f);
                }
                break;
        }
        EngineLoop.RunFor(3);
        Assert.Contains($"\"game_finish_reason\":\"{reason}\"", File.ReadAllText(Amplitude.LogPath));
    }

    [Fact]
    public void TheBoardsStateKeepsEveryPieceOfABoardWiderThanHigh()
    {
        GameManager gm = NewGame();
        // Calamity Market's first eight rows, ten tiles wide.
        string resources = Path.Combine(System.AppContext.BaseDirectory, "Resources");
        string[] map = File.ReadAllLines(Path.Combine(resources, "Map1.txt"));
        File.WriteAllLines(Path.Combine(resources, "RulesTestsWideMap.txt"), new[] { map[0], "10", "8" }.Concat(map.Skip(3).Take(8)));
        gm.Board.Grid.Init("RulesTestsWideMap");
        Assert.Equal(new[] { Tile(gm, 8, 0), Tile(gm, 0, 2) }, gm.Board.Grid.CastleEntrances);
        // Column 8 lies past the last row index, 7, so the round trip through GetState and
        // SynchroState must tell width from height to keep the knight on (8,0).
        BaseCharacterScript knight = Put(gm, gm.Board.GetKnights()[0], 8, 0);
        Assert.True(Tile(gm, 0, 1).IsEmpty);

        gm.Board.SynchroState(gm.Board.GetState());
        EngineLoop.RunFor(0.5f);
        Assert.Same(knight, Tile(gm, 8, 0).Character);
    }

    [Fact]
    public void ABoardRebuiltFromItsStateHasTheSameCitizensAndItsKing()
    {
        GameManager gm = NewGame();
        // The state is taken before citizen 12 and the king are destroyed. Their tiles are cleared
        // by hand, and half a second lets the destruction take effect.
        int[] state = gm.Board.GetState();
        BaseTileScript citizenTile = gm.Board.GetAllCitizens().Single(c => c.CitizenId == 12).tile, kingTile = gm.Board.GetKing().tile;
        foreach (BaseTileScript tile in new[] { citizenTile, kingTile })
        {
            Object.Destroy(tile.Character.gameObject);
            tile.Character = null;
        }
        EngineLoop.RunFor(0.5f);

        // Rebuilt from the earlier state, citizen 12 is back on his tile, and the king's tile
        // holds the piece GetKing returns.
        gm.Board.SynchroState(state);
        EngineLoop.RunFor(0.5f);
        Assert.Equal(12, ((CitizenScript)citizenTile.Character).CitizenId);
        Assert.Same(kingTile.Character, gm.Board.GetKing());
    }

    [Fact]
    public void CitizensPlacedInTheOtherSidesOrderOnFewerStartTilesKeepEveryCitizensId()
    {
        GameManager gm = NewGame();
        var ids = Enumerable.Range(1, BoardScene.CitizensCount).Reverse().ToList();
        // The first tutorial's layout has six citizen start tiles.
        gm.Board.Grid.Init("TutorialMapFirst");
        // The ids run from CitizensCount down to 1. On only six start tiles, the first six
        // citizens still take the first six ids in that order, and every id appears exactly once.
        gm.Board.SpawnCitizens(ids);
        Assert.Equal(ids.Take(6), gm.Board.GetCitizensIds().Take(6));
        Assert.Equal(Enumerable.Range(1, BoardScene.CitizensCount), gm.Board.GetCitizensIds().OrderBy(id => id));
    }

    [Fact]
    public void TheLastAssassinsArrestedOnTheLastCardAreTheKingsWinNotTheDecksEnd()
    {
        GameManager gm = NewMatch();
        while (gm.TurnsRemaining > 0 || gm.ActivePlayerRole != GameManager.EPlayerRole.King)
        {
            gm.EndTurn();
            EngineLoop.RunFor(0.2f);
        }
        // Arresting every hidden assassin on that last turn must log AssassinsDead, not DeckEnds.
        foreach (CitizenScript hidden in gm.Board.GetHiddenAssassins())
        {
            gm.Board.DoArrestAI(gm.Board.GetKnights()[0], hidden);
            EngineLoop.RunFor(3);
        }
        EngineLoop.RunFor(3);
        Assert.Contains("\"game_finish_reason\":\"AssassinsDead\"", File.ReadAllText(Amplitude.LogPath));
    }

    [Fact]
    public void TheComputersAssassinsKillAKnightOnlyTheFirstOfThemCanReach()
    {
        GameManager gm = NewMatch();
        var assassins = gm.Board.GetHiddenAssassins();
        // The first one a step from the knight at (4,6), the others far from every knight.
        Put(gm, assassins[0], 3, 5);
        Put(gm, assassins[1], 0, 0);
        Put(gm, assassins[2], 9, 0);
        assassins.ForEach(a => a.RevealAssassinInstant());
        var ai = Object.FindObjectOfType<AssassinsTeamAI>();
        // Reflection sets the private board field of the AssassinsTeamAI found in the scene to
        // this match's board before it acts.
        typeof(AssassinsTeamAI).GetField("board", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ai, gm.Board);
        bool done = false;
        // After five seconds the callback must have run, with six knights left on the board.
        ai.TryKillKnight(() => done = true);
        EngineLoop.RunFor(5);
        Assert.True(done);
        Assert.Equal(6, gm.Board.GetKnights().Count);
    }

    [Fact]
    public void RevealingAnAlreadyRevealedAssassinStillCompletesTheAction()
    {
        GameManager gm = NewMatch();
        CitizenScript assassin = gm.Board.GetHiddenAssassins()[0];
        gm.Board.DoRevealAssassinAI(assassin);
        EngineLoop.RunFor(2);
        Assert.True(assassin.IsAssassin);
        bool done = false;
        // The second reveal's callback must run within the call itself, since no time passes
        // before the check.
        gm.Board.DoRevealAssassinAI(assassin, () => done = true);
        Assert.True(done);
    }
}
