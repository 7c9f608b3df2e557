using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;

/// <summary>
/// A computer player's turn as its behaviour tree runs it: the turn's moves are started in OnStart
/// and chained through their callbacks; once the last one reports back, the turn ends with
/// GameManager.EndTurn(true).
/// </summary>
[System.Serializable]
public abstract class AITurnTask : Action
{
    [SerializeField]
    protected GameManager gameManager;

    private bool turnDone;
    private bool endTurn;

    public override void OnStart()
    {
        turnDone = false;
        endTurn = true;
        PlayTurn();
    }

    protected abstract void PlayTurn();

    /// <summary>
    /// Called by the last move of the turn; a turn that ended the match (the king escaped or was
    /// killed, the last assassin found) does not end the turn.
    /// </summary>
    protected void Finish(bool shouldEndTurn = true)
    {
        turnDone = true;
        endTurn = shouldEndTurn;
    }

    public override TaskStatus OnUpdate()
    {
        if (!turnDone)
        {
            return TaskStatus.Running;
        }
        if (endTurn && gameManager.Board.GetKing().IsAlive && gameManager.AssassinsRemaining > 0)
        {
            gameManager.Board.SetAITurnEnd();
            gameManager.EndTurn(true);
        }
        return TaskStatus.Success;
    }
}

/// <summary>
/// The assassins' turn: strike the king while possible, try a double assassination, kill the
/// cheapest knight, move the decoy and the crowd, then run a revealed assassin away.
/// </summary>
[System.Serializable]
public class AssassinsTurnTask : AITurnTask
{
    protected override void PlayTurn()
    {
        var ai = GetComponent<AssassinsTeamAI>();
        ai.TryHitKing(() =>
            ai.TryDoubleAssassination(() =>
                ai.TryKillKnight(() =>
                    ai.MoveFakeAssassin(() =>
                        ai.MoveCitizens(() =>
                            ai.EscapeAssassins(() => Finish())))), false));
    }
}

/// <summary>
/// The king's turn: the king walks its route towards a castle entrance and enters the castle from
/// it; then each knight action is the cheapest affordable kill of a revealed assassin or arrest of a
/// suspect (while the card has shackles); with none, a knight pushes a citizen out of the way of a
/// king that could not walk; with none, a knight takes a guard post around the king. A king that
/// could not walk first tries again after the knights, and steps to a free neighbouring tile if he
/// still cannot. The turn's guards are kept as the previous ones for the next turn.
/// </summary>
[System.Serializable]
public class KingTurnTask : AITurnTask
{
    private const int MAX_KNIGHT_ACTIONS = 6;
    private static readonly ActionsRules.EPushDirection[] Directions = { ActionsRules.EPushDirection.Down,
        ActionsRules.EPushDirection.Left, ActionsRules.EPushDirection.Right, ActionsRules.EPushDirection.Up };
    // The king's left and right hand as he moves None, Down, Left, Right or Up (y grows downward).
    private static readonly ActionsRules.EPushDirection[] LeftHand = { ActionsRules.EPushDirection.None,
        ActionsRules.EPushDirection.Right, ActionsRules.EPushDirection.Down, ActionsRules.EPushDirection.Up, ActionsRules.EPushDirection.Left };
    private static readonly ActionsRules.EPushDirection[] RightHand = { ActionsRules.EPushDirection.None,
        ActionsRules.EPushDirection.Left, ActionsRules.EPushDirection.Up, ActionsRules.EPushDirection.Down, ActionsRules.EPushDirection.Right };

    private KingTeamAI ai;

    private GameRules Rules => gameManager.GameRules;
    private GridScript Grid => gameManager.Board.Grid;
    private ActionCard Card => gameManager.CurrentActionCard;

    protected override void PlayTurn()
    {
        ai = GetComponent<KingTeamAI>();
        ai.CheckIfKingReachedCurrentTarget();
        if (!TryEnterCastle())
        {
            MoveKing(KnightsAct);
        }
    }

    /// <summary>
    /// Walks the king as far as the card pays towards its current target (on board 1's left route,
    /// through the alternate waypoint when no free walk leads to the first waypoint), or straight
    /// towards its final target when he cannot walk towards the current one; then enters the castle
    /// if it stands at an entrance; otherwise goes on with next. The way of his last step is kept as
    /// the way he moves.
    /// </summary>
    private void MoveKing(System.Action next)
    {
        var king = gameManager.Board.GetKing();
        var dest = FarthestAffordableTile(king, ai.KingsCurrentTarget, Card.KingAP);
        if (dest == null && ai.KingRoute == KingTeamAI.KingsRoute.map1Left && ai.KingsCurrentTarget != ai.KingsFinalTarget
            && Rules.CreatePath(king.tile, ai.KingsCurrentTarget, Grid, king.CharacterType, false, false).pathTiles.Count == 0)
        {
            ai.AlternateKingsRouteOnFirstMap(false);
            dest = FarthestAffordableTile(king, ai.KingsCurrentTarget, Card.KingAP);
        }
        dest = dest ?? FarthestAffordableTile(king, ai.KingsFinalTarget, Card.KingAP);
        if (dest == null)
        {
            next();
            return;
        }
        var walk = WayTo(king, dest);
        ai.SetKingsNextTile(dest, Rules.GetDirectionToTile(walk.Count > 1 ? walk[walk.Count - 2] : king.tile, dest));
        ai.MoveKingToTileStartCoroutine(dest, () =>
        {
            ai.CheckIfKingReachedCurrentTarget();
            if (!TryEnterCastle())
            {
                next();
            }
        });
    }

    private bool TryEnterCastle()
    {
        var king = gameManager.Board.GetKing();
        if ((gameManager.GetAvailableActions(king) & ActionsRules.EActionType.EnterCastle) == 0)
        {
            return false;
        }
        gameManager.Board.DoEnterCastleAI(king, () => Finish(false));
        return true;
    }

    /// <summary>
    /// The walk towards target: around the pieces, or through them when there is no way around.
    /// </summary>
    private List<BaseTileScript> WayTo(BaseCharacterScript character, BaseTileScript target)
    {
        var path = Rules.CreatePath(character.tile, target, Grid, character.CharacterType, true, false).pathTiles;
        return path.Count > 0 ? path : Rules.CreatePath(character.tile, target, Grid, character.CharacterType, true, true).pathTiles;
    }

    /// <summary>
    /// The last free tile of the walk towards target that the points pay for (characters standing on
    /// the way end the walk before them); the king does not stop next to a citizen or an assassin.
    /// </summary>
    private BaseTileScript FarthestAffordableTile(BaseCharacterScript character, BaseTileScript target, int points)
    {
        var path = WayTo(character, target);
        BaseTileScript dest = null, tile = character.tile;
        var cost = 0;
        foreach (var next in path)
        {
            cost += Rules.GetSimpleMoveCost(tile, next, character, Grid);
            if (cost > points || next.IsOccupied)
            {
                break;
            }
            tile = next;
            if (!character.IsKing || !Directions.Any(d =>
                Grid.GetNextTileByDirection(next, d)?.Character is CitizenScript suspect && suspect != null))
            {
                dest = next;
            }
        }
        return dest;
    }

    private void KnightsAct()
    {
        if (gameManager.AssassinsRemaining == 0)
        {
            Finish(false);
            return;
        }
        ai.AddValueToIterationCounter();
        if (ai.IterationCounter > MAX_KNIGHT_ACTIONS || Card.KnightsAP <= 0 || !ai.IsAnyKnightOnBoard())
        {
            KnightsDone();
            return;
        }
        if (PlanKnightAction())
        {
            var knight = ai.KnightThatWillDoAction;
            var target = ai.KnightsTarget;
            ai.MoveKnightToAssassin(() =>
            {
                var direction = Rules.GetDirectionToTile(knight.tile, target.tile);
                var actions = gameManager.GetAvailableActions(knight, direction);
                if (target.IsAssassin && (actions & ActionsRules.EActionType.Kill) != 0)
                {
                    ai.MakeKnightKillAssassin(KnightsAct);
                }
                else if (!target.IsAssassin && (actions & ActionsRules.EActionType.Arrest) != 0)
                {
                    ai.MakeKnightArrestCitizen(KnightsAct);
                }
                else
                {
                    KnightsAct();
                }
            });
        }
        else if (PlanPush())
        {
            var knight = ai.KnightThatWillDoAction;
            System.Action push = () => ai.PushCitizen(knight, ai.KnightsTarget.tile, KnightsAct);
            if (knight.tile == ai.KnightsTileToGo)
            {
                push();
            }
            else
            {
                ai.MoveKnightToTile(knight, ai.KnightsTileToGo, push);
            }
        }
        else if (!GuardKing())
        {
            KnightsDone();
        }
    }

    /// <summary>
    /// A king the knights' first moves kept from walking tries again once they are done.
    /// </summary>
    private void KnightsDone()
    {
        if (!ai.KingHasMovedThisTurn && Card.KingAP > 0)
        {
            MoveKing(() => ai.StartCoroutine(StepKing()));
        }
        else
        {
            EndKingTurn();
        }
    }

    /// <summary>
    /// A king that could not walk towards his targets steps to a free neighbouring tile, if he has one.
    /// </summary>
    private System.Collections.IEnumerator StepKing()
    {
        if (!ai.KingHasMovedThisTurn && ai.CanMoveKing())
        {
            yield return ai.StartCoroutine(ai.MoveKingRandom());
        }
        EndKingTurn();
    }

    /// <summary>
    /// Picks the cheapest affordable knight, target and action into the AI's plan.
    /// </summary>
    private bool PlanKnightAction()
    {
        BaseCharacterScript bestKnight = null, bestTarget = null;
        MovePath bestPath = null;
        var bestAction = ActionsRules.EActionType.None;
        var bestCost = int.MaxValue;
        var suspect = Card.Shackles ? ChooseSuspect() : null;
        foreach (var knight in OnBoard(gameManager.Board.GetKnights()))
        {
            var targets = new List<BaseCharacterScript>(OnBoard(gameManager.Board.GetAssassins()));
            if (suspect != null)
            {
                targets.Add(suspect);
            }
            foreach (var target in targets)
            {
                var path = Rules.CreatePath(knight.tile, target.tile, Grid, BaseCharacterScript.ECharacterType.Knight, true, false);
                var action = target.IsAssassin ? ActionsRules.EActionType.Kill : ActionsRules.EActionType.Arrest;
                ai.SetKnightTargetActionCombination(knight, target, path, action);
                var cost = ai.GetCostOfKnightsNextAction();
                if (path.pathTiles.Count > 0 && cost <= Card.KnightsAP && cost < bestCost)
                {
                    bestCost = cost;
                    bestKnight = knight;
                    bestTarget = target;
                    bestPath = path;
                    bestAction = action;
                }
            }
        }
        ai.SetKnightTargetActionCombination(bestKnight, bestTarget, bestPath, bestAction);
        return bestKnight != null;
    }

    /// <summary>
    /// With the king kept from his first step (by a knight standing on it, or by the citizens beside
    /// it), the first knight that can walk next to a citizen beside that step and push it away from the
    /// king's way, ending off the way itself (the knight standing on the step pushes from there), into
    /// the AI's plan.
    /// </summary>
    private bool PlanPush()
    {
        var way = WayTo(gameManager.Board.GetKing(), ai.KingsCurrentTarget);
        if (ai.KingHasMovedThisTurn || way.Count == 0 || !way[0].IsEmpty && !way[0].Character.IsKnight)
        {
            return false;
        }
        foreach (var side in Directions)
        {
            var citizen = Grid.GetNextTileByDirection(way[0], side)?.Character as CitizenScript;
            if (citizen == null || way.Contains(citizen.tile))
            {
                continue;
            }
            foreach (var from in Directions)
            {
                var tile = Grid.GetNextTileByDirection(citizen.tile, from);
                var push = tile == null ? ActionsRules.EPushDirection.None : Rules.GetDirectionToTile(tile, citizen.tile);
                if (tile == null || way.Contains(Grid.GetNextTileByDirection(citizen.tile, push)) || !way[0].IsEmpty && tile != way[0])
                {
                    continue;
                }
                foreach (var knight in OnBoard(gameManager.Board.GetKnights()))
                {
                    var path = Rules.CreatePath(knight.tile, tile, Grid, BaseCharacterScript.ECharacterType.Knight, false, false);
                    ai.SetKnightsNextPath(path);
                    ai.SetKnightsNextActionToDo(ActionsRules.GetPushActionFromDirection(push));
                    if ((tile == knight.tile || path.pathTiles.Count > 0) && ai.GetCostOfKnightsNextAction() <= Card.KnightsAP
                        && (gameManager.GetAvailableActions(knight, push, tile) & ActionsRules.GetPushActionFromDirection(push)) != 0)
                    {
                        ai.SetKnightThatWillDoAction(knight);
                        ai.AimCitizen(citizen);
                        ai.SetKnightsTileToGo(tile);
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The citizen to arrest: by the AI's arrest chance a hidden assassin it should not know of,
    /// otherwise the citizen nearest the king.
    /// </summary>
    private BaseCharacterScript ChooseSuspect()
    {
        ai.SetupCheatArrest(() => { });
        if (ai.KnightsTarget != null && ai.KnightThatWillDoAction != null)
        {
            var cost = Rules.CreatePath(ai.KnightThatWillDoAction.tile, ai.KnightsTarget.tile, Grid,
                BaseCharacterScript.ECharacterType.Knight, true, false).cost;
            if (ai.ShouldCheatArrest(cost))
            {
                return ai.KnightsTarget;
            }
        }
        var king = gameManager.Board.GetKing();
        CitizenScript nearest = null;
        var nearestCost = int.MaxValue;
        foreach (var citizen in OnBoard(gameManager.Board.GetAllCitizens()))
        {
            var cost = Rules.CreatePath(king.tile, citizen.tile, Grid, BaseCharacterScript.ECharacterType.Knight, true, true).cost;
            if (citizen.IsCitizen && cost < nearestCost)
            {
                nearestCost = cost;
                nearest = citizen;
            }
        }
        ai.SetCitizenClosestToKing(nearest);
        return nearest;
    }

    /// <summary>
    /// Sets the king's guard posts into the AI: ahead of him and at his left and right hand as he
    /// last moved, each left free where his way to his target goes (around the pieces or through
    /// them), so no guard stops him. A knight standing on a post guards it; the first free post
    /// gets a knight not guarding yet (one the points take there first; of those one standing on
    /// the king's way, which it clears, then a previous turn's guard, then the nearest), walking as
    /// far as the points pay but never stopping short on the king's way. A knight falling short of
    /// its post, or a post no knight can walk towards, is a missed movement that ends the guard moves
    /// of the turn; false then, or when every post is held.
    /// </summary>
    private bool GuardKing()
    {
        var king = gameManager.Board.GetKing();
        var way = WayTo(king, ai.KingsCurrentTarget).Concat(Rules.CreatePath(king.tile, ai.KingsCurrentTarget, Grid,
            king.CharacterType, true, true).pathTiles).ToList();
        System.Func<ActionsRules.EPushDirection, BaseTileScript> post = side =>
            way.Contains(Grid.GetNextTileByDirection(king.tile, side)) ? null : Grid.GetNextTileByDirection(king.tile, side);
        ai.SetGuardHeadPos(post(ai.KingsMovementDir));
        ai.SetGuardLeftPos(post(LeftHand[(int)ai.KingsMovementDir]));
        ai.SetGuardRightPos(post(RightHand[(int)ai.KingsMovementDir]));
        var posts = new[] { ai.GuardHeadPos, ai.GuardLeftPos, ai.GuardRightPos };
        var knights = OnBoard(gameManager.Board.GetKnights()).ToList();
        knights.Where(knight => posts.Contains(knight.tile)).ToList().ForEach(ai.AssignKnightToGuard);
        var free = posts.FirstOrDefault(tile => tile != null && tile.IsEmpty);
        if (ai.GuardMovementBreakingFlag || free == null)
        {
            return false;
        }
        System.Func<BaseCharacterScript, int> cost = knight => Rules.CreatePath(knight.tile, free, Grid, knight.CharacterType, false, false).cost;
        var guard = knights.Where(knight => !ai.IsKnightGuardian(knight)).OrderBy(knight => cost(knight) > Card.KnightsAP)
            .ThenBy(knight => !way.Contains(knight.tile)).ThenBy(knight => !ai.IsKnightPrevGuardian(knight)).ThenBy(cost)
            .FirstOrDefault(knight => FarthestAffordableTile(knight, free, Card.KnightsAP) is var stop && stop != null
                && (stop == free || !way.Contains(stop)));
        var dest = guard == null ? null : FarthestAffordableTile(guard, free, Card.KnightsAP);
        if (dest != free)
        {
            ai.AddMissedMovement();
            ai.SetBreakMovementFlag(true);
        }
        if (guard == null)
        {
            return false;
        }
        ai.AssignKnightToGuard(guard);
        ai.MoveKnightToTile(guard, dest, KnightsAct);
        return true;
    }

    /// <summary>
    /// The pieces still standing on a tile: one just killed or arrested stays among the board's pieces
    /// until the end of the frame.
    /// </summary>
    private static IEnumerable<T> OnBoard<T>(IEnumerable<T> pieces)
        where T : BaseCharacterScript
    {
        return pieces.Where(piece => piece.tile != null);
    }

    private void EndKingTurn()
    {
        ai.ResetKingsGuard();
        if (ai.KingHasMovedThisTurn)
        {
            ai.SetKingMovedFlag();
        }
        else
        {
            ai.ResetKingMovedFlag();
        }
        Finish();
    }
}
