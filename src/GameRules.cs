using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The rules of the game: the phase of the match (a state machine that GameManager.Update reads
/// every frame) and the rule queries the board, the game and the AIs ask.
/// Moves are orthogonal steps of 1 point; climbing from the street onto a roof costs 2, coming down
/// costs 1. The king never goes on a roof. Pieces block a path unless told to ignore them.
/// Knights arrest a citizen next to them while they hold shackles (1 point), kill a revealed
/// assassin (1) and push a line of citizens one tile on when the tile behind the line is free
/// (the cost of the knight's step). Assassins kill a knight (1 for the first kill of the turn, 2
/// for each later one; a hidden one reveals to do it) and strike the king (2; the second strike
/// kills). A hidden assassin reveals itself for free. The king enters the castle from a castle
/// entrance (1).
/// </summary>
[System.Serializable]
public class GameRules
{
    public enum EGameState
    {
        None,
        Waiting,
        ChooseAssassins,
        ChoosingAssassins,
        ChooseKingStartPosition,
        ChoosingKingStartPosition,
        GameReady,
        StartKingTurn,
        KingTurn,
        StartAssassinsTurn,
        AssassinsTurn
    }

    private const int STEP_COST = 1;
    private const int CLIMB_COST = 2;
    private const int NO_PATH_COST = 100;

    private static readonly ActionsRules.EPushDirection[] Directions =
    {
        ActionsRules.EPushDirection.Down, ActionsRules.EPushDirection.Left,
        ActionsRules.EPushDirection.Right, ActionsRules.EPushDirection.Up
    };

    public EGameState GameState { get; private set; }

    // ---- Phases ----

    public void StartGame()
    {
        GameState = EGameState.ChooseAssassins;
    }

    /// <summary>
    /// The tutorial waits for its first popup, which continues with the king's turn.
    /// </summary>
    public void StartTutorial(GameManager.EMap map)
    {
        GameState = EGameState.Waiting;
    }

    /// <summary>
    /// A resumed match waits while its actions are replayed; the replay then sets the turn.
    /// </summary>
    public void ResumeGame()
    {
        GameState = EGameState.Waiting;
    }

    public void HandleChooseAssassins()
    {
        GameState = EGameState.ChoosingAssassins;
    }

    public void ChooseAssassinsComplete(bool isMultiplayer, bool resumeOrOnline)
    {
        GameState = EGameState.ChooseKingStartPosition;
    }

    public void HandleChooseKingStartPos()
    {
        GameState = EGameState.ChoosingKingStartPosition;
    }

    /// <summary>
    /// The caller announces the ready match itself; the king's first turn follows.
    /// </summary>
    public void ChooseStartPositionComplete(bool isMultiplayer)
    {
        GameState = EGameState.StartKingTurn;
    }

    public void StartGameConfirmed()
    {
        GameState = EGameState.StartKingTurn;
    }

    public void HandleNewTurn()
    {
        if (GameState == EGameState.StartKingTurn)
        {
            GameState = EGameState.KingTurn;
        }
        else if (GameState == EGameState.StartAssassinsTurn)
        {
            GameState = EGameState.AssassinsTurn;
        }
    }

    public void HandleNextTurn()
    {
        if (GameState == EGameState.KingTurn)
        {
            GameState = EGameState.StartAssassinsTurn;
        }
        else if (GameState == EGameState.AssassinsTurn)
        {
            GameState = EGameState.StartKingTurn;
        }
    }

    public void ForceSetKingTurn()
    {
        GameState = EGameState.StartKingTurn;
    }

    public void ForceSetAssassinsTurn()
    {
        GameState = EGameState.StartAssassinsTurn;
    }

    public void ContinueTutorialAfterPopup(EGameState gameState)
    {
        GameState = gameState;
    }

    // ---- Moves ----

    public static bool CanStandOn(BaseTileScript tile, BaseCharacterScript.ECharacterType type)
    {
        return tile != null && (!tile.IsRoof || type != BaseCharacterScript.ECharacterType.King);
    }

    public bool IsDestinationAvailable(BaseTileScript tile, BaseCharacterScript.ECharacterType type)
    {
        return tile != null && tile.IsEmpty && CanStandOn(tile, type);
    }

    public int GetSimpleMoveCost(BaseTileScript startTile, BaseCharacterScript character,
        ActionsRules.EPushDirection direction, GridScript grid)
    {
        return GetSimpleMoveCost(startTile, grid.GetNextTileByDirection(startTile, direction), character, grid);
    }

    /// <summary>
    /// The cost of one step between neighbouring tiles: climbing onto a roof costs 2, any other
    /// step 1. No tile (off the board) costs nothing.
    /// </summary>
    public int GetSimpleMoveCost(BaseTileScript startTile, BaseTileScript endTile, BaseCharacterScript character,
        GridScript grid)
    {
        if (startTile == null || endTile == null)
        {
            return 0;
        }
        return !startTile.IsRoof && endTile.IsRoof ? CLIMB_COST : STEP_COST;
    }

    public ActionsRules.EPushDirection GetDirectionToTile(BaseTileScript from, BaseTileScript to)
    {
        Vector2 d = to.GetCoord() - from.GetCoord();
        if (d == Vector2.up)
        {
            return ActionsRules.EPushDirection.Down;
        }
        if (d == Vector2.down)
        {
            return ActionsRules.EPushDirection.Up;
        }
        if (d == Vector2.left)
        {
            return ActionsRules.EPushDirection.Left;
        }
        if (d == Vector2.right)
        {
            return ActionsRules.EPushDirection.Right;
        }
        return ActionsRules.EPushDirection.None;
    }

    /// <summary>
    /// The cheapest walk from one tile to another. With toOccupiedTile the destination may hold a
    /// piece (a walk up to a target); with ignoreCharacters no piece blocks the way. No path (also
    /// from or to no tile, as for a piece taken off the board) gives no tiles and a cost no card can
    /// pay.
    /// </summary>
    public MovePath CreatePath(BaseTileScript from, BaseTileScript to, GridScript grid,
        BaseCharacterScript.ECharacterType type, bool toOccupiedTile, bool ignoreCharacters)
    {
        var path = new MovePath();
        if (from == to)
        {
            return path;
        }
        if (from == null || to == null)
        {
            path.cost = NO_PATH_COST;
            return path;
        }
        var costs = Search(from, grid, type, int.MaxValue, ignoreCharacters, toOccupiedTile ? to : null, out var previous);
        if (!costs.ContainsKey(to) || !CanStandOn(to, type))
        {
            path.cost = NO_PATH_COST;
            return path;
        }
        path.cost = costs[to];
        for (var tile = to; tile != from; tile = previous[tile])
        {
            path.pathTiles.Insert(0, tile);
        }
        return path;
    }

    /// <summary>
    /// The walk up to a piece, ending on the tile next to it; other pieces do not block it, so its
    /// first steps may have to wait for them to move.
    /// </summary>
    public MovePath CreatePathToCharacter(BaseTileScript from, BaseTileScript characterTile, GridScript grid,
        BaseCharacterScript.ECharacterType type)
    {
        var path = CreatePath(from, characterTile, grid, type, true, true);
        if (path.pathTiles.Count > 0)
        {
            path.pathTiles.RemoveAt(path.pathTiles.Count - 1);
            path.cost = 0;
            var tile = from;
            foreach (var next in path.pathTiles)
            {
                path.cost += GetSimpleMoveCost(tile, next, null, grid);
                tile = next;
            }
        }
        return path;
    }

    /// <summary>
    /// Every free tile the piece can walk to from start with the given points.
    /// </summary>
    public List<BaseTileScript> GetAllAvailableTiles(BaseTileScript start, BaseCharacterScript character,
        GridScript grid, int points)
    {
        var costs = Search(start, grid, character.CharacterType, points, false, null, out _);
        costs.Remove(start);
        return new List<BaseTileScript>(costs.Keys);
    }

    /// <summary>
    /// Cheapest costs from start over tiles the piece can stand on (Dijkstra), up to maxCost. Tiles
    /// holding a piece are entered only when ignoreCharacters is set, or when it is the target.
    /// </summary>
    private Dictionary<BaseTileScript, int> Search(BaseTileScript start, GridScript grid,
        BaseCharacterScript.ECharacterType type, int maxCost, bool ignoreCharacters, BaseTileScript target,
        out Dictionary<BaseTileScript, BaseTileScript> previous)
    {
        var costs = new Dictionary<BaseTileScript, int> { { start, 0 } };
        previous = new Dictionary<BaseTileScript, BaseTileScript>();
        var open = new List<BaseTileScript> { start };
        while (open.Count > 0)
        {
            var tile = open[0];
            foreach (var t in open)
            {
                if (costs[t] < costs[tile])
                {
                    tile = t;
                }
            }
            open.Remove(tile);
            if (tile == target)
            {
                continue;
            }
            foreach (var direction in Directions)
            {
                var next = grid.GetNextTileByDirection(tile, direction);
                if (!CanStandOn(next, type) || (next.IsOccupied && !ignoreCharacters && next != target))
                {
                    continue;
                }
                var cost = costs[tile] + GetSimpleMoveCost(tile, next, null, grid);
                if (cost <= maxCost && (!costs.ContainsKey(next) || cost < costs[next]))
                {
                    costs[next] = cost;
                    previous[next] = tile;
                    open.Add(next);
                }
            }
        }
        return costs;
    }

    // ---- Actions ----

    /// <summary>
    /// What the piece can do on its own tile (enter the castle, reveal itself); with
    /// checkForEndTurn also whether it can still move and what it can do to its neighbours, so
    /// None means the piece has nothing left to do this turn.
    /// </summary>
    public ActionsRules.EActionType GetAvailableActions(BaseCharacterScript character, GridScript grid,
        GameTurnData data, bool checkForEndTurn)
    {
        var actions = ActionsRules.EActionType.None;
        var tile = character.tile;
        if (character.IsKing && tile.IsCastleGate && data.KingAP >= GetActionCost(ActionsRules.EActionType.EnterCastle))
        {
            actions |= ActionsRules.EActionType.EnterCastle;
        }
        if (character.IsHiddenAssassin)
        {
            actions |= ActionsRules.EActionType.RevealAssassin;
        }
        if (checkForEndTurn)
        {
            if (GetAllAvailableTiles(tile, character, grid, GetPoints(character, data)).Count > 0)
            {
                actions |= ActionsRules.EActionType.Move;
            }
            foreach (var direction in Directions)
            {
                actions |= GetAvailableActions(character, tile, grid, direction, data);
            }
        }
        return actions;
    }

    /// <summary>
    /// What the piece, standing on startTile, can do to the piece on the neighbouring tile in that
    /// direction.
    /// </summary>
    public ActionsRules.EActionType GetAvailableActions(BaseCharacterScript character, BaseTileScript startTile,
        GridScript grid, ActionsRules.EPushDirection direction, GameTurnData data)
    {
        var actions = ActionsRules.EActionType.None;
        var tile = grid.GetNextTileByDirection(startTile, direction);
        if (tile == null || tile.IsEmpty || tile.Character == character)
        {
            return actions;
        }
        var other = tile.Character;
        var points = GetPoints(character, data);
        if (character.IsKnight)
        {
            if (other.IsCitizen && data.Shackles && points >= GetActionCost(ActionsRules.EActionType.Arrest))
            {
                actions |= ActionsRules.EActionType.Arrest;
            }
            if (other.IsAssassin && points >= GetActionCost(ActionsRules.EActionType.Kill))
            {
                actions |= ActionsRules.EActionType.Kill;
            }
            if (CanPush(startTile, grid, direction) && points >= GetSimpleMoveCost(startTile, tile, character, grid))
            {
                actions |= ActionsRules.GetPushActionFromDirection(direction);
            }
        }
        else if (character.IsAssassin || character.IsHiddenAssassin)
        {
            var killCost = data.AssassinationsThisTurn == 0 ? 1 : 2;
            if (other.IsKnight && points >= killCost)
            {
                actions |= character.IsAssassin ? ActionsRules.EActionType.Kill : ActionsRules.EActionType.RevealAndKill;
            }
            if (other.IsKing && points >= GetActionCost(ActionsRules.EActionType.HitKing))
            {
                actions |= ActionsRules.EActionType.HitKing;
            }
        }
        return actions;
    }

    /// <summary>
    /// A push needs a line of citizens or assassins from the neighbouring tile on, and a free tile
    /// behind it that the last one can stand on.
    /// </summary>
    private bool CanPush(BaseTileScript startTile, GridScript grid, ActionsRules.EPushDirection direction)
    {
        var line = GetPushingCitizens(grid, grid.GetNextTileByDirection(startTile, direction), direction);
        if (line.Count == 0)
        {
            return false;
        }
        foreach (var character in line)
        {
            if (!character.IsCitizen && !character.IsAssassin)
            {
                return false;
            }
        }
        var behind = grid.GetNextTileByDirection(line[line.Count - 1].tile, direction);
        return behind != null && behind.IsEmpty;
    }

    /// <summary>
    /// The unbroken line of pieces from tile on, going in the direction, nearest first.
    /// </summary>
    public List<BaseCharacterScript> GetPushingCitizens(GridScript grid, BaseTileScript tile,
        ActionsRules.EPushDirection direction)
    {
        var line = new List<BaseCharacterScript>();
        for (var t = tile; t != null && t.IsOccupied; t = grid.GetNextTileByDirection(t, direction))
        {
            line.Add(t.Character);
        }
        return line;
    }

    public int GetActionCost(ActionsRules.EActionType action)
    {
        switch (action)
        {
            case ActionsRules.EActionType.HitKing:
            case ActionsRules.EActionType.KillKing:
            case ActionsRules.EActionType.Climb:
                return 2;
            case ActionsRules.EActionType.RevealAssassin:
            case ActionsRules.EActionType.EndTurn:
            case ActionsRules.EActionType.None:
                return 0;
        }
        return 1;
    }

    private static int GetPoints(BaseCharacterScript character, GameTurnData data)
    {
        if (character.IsKing)
        {
            return data.KingAP;
        }
        return character.IsKnight ? data.KnightsAP : data.AssassinsAP;
    }
}
