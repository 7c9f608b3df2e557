/*
 * Holds the king team's AI state and turns its decisions into board actions. Callers store the
 * king's route and waypoints, the guardian knights and a knight plan (acting knight, target, path,
 * action). The action methods read that plan, call GameManager to move, push, arrest or attack,
 * log each step to AILogger and pass a completion callback through. Init must supply the board
 * first, and OnGameStarted must refill the waypoints before SetKingsTarget. StartKingsLogic
 * enables this object's BehaviorTree and OnGameQuit disables it. A cheat-arrest chance is loaded
 * from PlayerPrefs, tuned by the difficulty methods and saved back.
 */
using System.Collections;
using System.Collections.Generic;

using DG.Tweening;

using UnityEngine;

using Random = UnityEngine.Random;


public class KingTeamAI : MonoBehaviour {
    /// <summary>
    /// Chosen by SetKingsTarget; map1Left is the only route that walks the queued waypoints in
    /// CheckIfKingReachedCurrentTarget.
    /// </summary>
    public enum KingsRoute {
        none,
        map1Left,
        map1Right,
        map2
    }
    private List<BaseTileScript> castleEntrances;

    /// <summary>
    /// Knights guarding the king this round. AssignKnightToGuard keeps each knight in the list
    /// once, and ResetKingsGuard hands the list to prevGuardians and starts a new one.
    /// </summary>
    [SerializeField]
    private List<BaseCharacterScript> guardiansAssigned = new List<BaseCharacterScript>();
    private List<BaseCharacterScript> prevGuardians = new List<BaseCharacterScript>();

    public enum GuardingSpots {
        head,
        rightWing,
        leftWing,
        back
    }
    // The Kings target and route info
    private BaseTileScript kingsCurrentTarget;
    /// <summary>
    /// Destination given to SetKingsTarget; kingsCurrentTarget becomes this tile once the waypoints
    /// run out or the king gets close.
    /// </summary>
    private BaseTileScript kingsFinalTarget;
    /// <summary>
    /// Waypoints for the left route on map 1, consumed front to back; OnGameStarted rebuilds this
    /// list because SetKingsTarget and CheckIfKingReachedCurrentTarget remove entries from it.
    /// </summary>
    private List<Vector2> map1leftPathMidpoints = new List<Vector2>() { new Vector2(3, 9), new Vector2(1, 5) };
    /// <summary>
    /// AlternateKingsRouteOnFirstMap puts this tile in place of the current left-route waypoint.
    /// </summary>
    private Vector2 map1leftAlternatePathMidpoint = new Vector2(3,8);
    /// <summary>
    /// The right route's single waypoint. It is never removed, and CheckIfKingReachedCurrentTarget
    /// switches to the final target as soon as the king stands on it.
    /// </summary>
    private Vector2 map1rightPathMidpoint = new Vector2(8, 3);

    // Tile the King will be in next.
    private BaseTileScript kingsNextTile;
    private BaseTileScript kingsPrevTile;
    /// <summary>
    /// Stored together with kingsNextTile by SetKingsNextTile.
    /// </summary>
    private ActionsRules.EPushDirection kingsMovementDir;

    // Kings guardian stuff
    [SerializeField]
    private BaseTileScript guardHeadPos;
    private BaseTileScript guardLeftPos;
    private BaseTileScript guardRightPos;
    /// <summary>
    /// Set through SetBreakMovementFlag and cleared by StartKingsLogic.
    /// </summary>
    private bool guardMovementBreakingFlag;

    /// <summary>
    /// Set by Init. King, knight and neighbour queries use it, while paths and moves go through
    /// gameManager.Board.
    /// </summary>
    private BoardController board;
    private bool shouldContinue;
    [SerializeField]
    private GameManager gameManager;

    // Knights action info
    private BaseCharacterScript knightThatWillDoAction;
    private BaseCharacterScript knightsTarget;
    private MovePath knightsPathToTarget;
    /// <summary>
    /// The action methods test this value bit by bit with &amp; (Arrest, Kill, push directions),
    /// but GetCostOfKnightsNextAction matches it by exact value.
    /// </summary>
    private ActionsRules.EActionType actionToDo;
    private CitizenScript citizenClosestToKing;
    /// <summary>
    /// Raised by AddMissedMovement and zeroed by ResetMissedMovements, which StartKingsLogic calls.
    /// </summary>
    private int knightsMissedMovementCounter;
    private int iterationCounter;
    private KingsRoute kingRoute;
    /// <summary>
    /// MoveKingToTileStartCoroutine sets the this-turn flag. SetKingMovedFlag moves it into the
    /// previous flag, and ResetKingMovedFlag clears both.
    /// </summary>
    private bool kingHasMovedPreviusly;
    private bool kingHasMovedThisTurn;
    private BaseTileScript knightsTileToGo;

    [SerializeField]
    private AILogger aiLogger;

    /// <summary>
    /// Base chance for ShouldCheatArrest. Init overwrites the serialized value with the saved
    /// PlayerPrefs value (0.66 if none is saved), and the difficulty methods keep it inside [min,
    /// max].
    /// </summary>
    [SerializeField]
    private float captureAssassinProbability;
    [SerializeField]
    private float minCaptureAssassinProbability;
    [SerializeField]
    private float maxCaptureAssassinProbability;

    public BaseTileScript KingsCurrentTarget {
        get { return kingsCurrentTarget; }
    }
    public BaseTileScript KingsFinalTarget {
        get { return kingsFinalTarget; }
    }
    public BaseTileScript KingsNextTile
    {
        get { return kingsNextTile; }
    }
    public BaseTileScript KingsPrevTile {
        get { return kingsPrevTile; }
    }
    public ActionsRules.EPushDirection KingsMovementDir {
        get { return kingsMovementDir; }
    }
    public BaseTileScript GuardHeadPos {
        get { return guardHeadPos; }
    }
    public BaseTileScript GuardLeftPos {
        get { return guardLeftPos; }
    }
    public BaseTileScript GuardRightPos {
        get { return guardRightPos; }
    }
    public bool GuardMovementBreakingFlag {
        get { return guardMovementBreakingFlag; }
    }
    public List<BaseCharacterScript> GuardiansAssigned {
        get { return guardiansAssigned; }
    }
    public List<BaseCharacterScript> PrevGuardians {
        get { return prevGuardians; }
    }
    public BaseCharacterScript KnightThatWillDoAction {
        get { return knightThatWillDoAction; }
    }
    public BaseCharacterScript KnightsTarget {
        get { return knightsTarget; }
    }
    public MovePath KnightsPathToTarget {
        get { return knightsPathToTarget; }
    }
    public CitizenScript CitizenClosestToKing {
        get { return citizenClosestToKing; }
    }
    public int KnightsMissedMovementCounter {
        get { return knightsMissedMovementCounter; }
    }
    public int IterationCounter {
        get { return iterationCounter; }
    }
    public KingsRoute KingRoute {
        get { return kingRoute; }
    }
    public bool KingHasMovedPrev {
        get { return kingHasMovedPreviusly; }
    }
    public bool KingHasMovedThisTurn {
        get { return kingHasMovedThisTurn; }
    }
    public BaseTileScript KnightsTileToGo {
        get { return knightsTileToGo; }
    }

    public void SetKingsNextTile(BaseTileScript nextTile, ActionsRules.EPushDirection dir) {
        kingsNextTile = nextTile;
        kingsMovementDir = dir;
    }

    public void AssignKnightToGuard(BaseCharacterScript knight) {
        if(! guardiansAssigned.Contains(knight)) {
            guardiansAssigned.Add(knight);
        }
    }
    /// <summary>
    /// prevGuardians takes the list reference itself. Because a new list is then assigned, the old
    /// list keeps last round's guardians unchanged.
    /// </summary>
    public void ResetKingsGuard() {
        if(guardiansAssigned != null) {
            prevGuardians = guardiansAssigned;
        }
        guardiansAssigned = new List<BaseCharacterScript>();
    }
    public void SetBreakMovementFlag(bool flag) {
        guardMovementBreakingFlag = flag;
    }
    public bool IsKnightGuardian(BaseCharacterScript knight) {
        if(guardiansAssigned.Contains(knight)) {
            return true;
        }
        return false;
    }
    public bool IsKnightPrevGuardian(BaseCharacterScript knight) {
        if(prevGuardians.Contains(knight)) {
            return true;
        }
        return false;
    }
    public void SetGuardHeadPos(BaseTileScript tile) {
        guardHeadPos = tile;
    }
    public void SetGuardRightPos(BaseTileScript tile) {
        guardRightPos = tile;
    }
    public void SetGuardLeftPos(BaseTileScript tile) {
        guardLeftPos = tile;
    }

    public void SetCitizenClosestToKing(CitizenScript _citizen) {
        citizenClosestToKing = _citizen;
    }

    /// <summary>
    /// Stores the plan that GetCostOfKnightsNextAction, MoveKnightToAssassin,
    /// MakeKnightArrestCitizen and MakeKnightKillAssassin read, so it must be set before calling
    /// any of them.
    /// </summary>
    public void SetKnightTargetActionCombination(BaseCharacterScript knight, BaseCharacterScript assassin, MovePath path, ActionsRules.EActionType _actionToDo) {
        knightThatWillDoAction = knight;
        knightsTarget = assassin;
        knightsPathToTarget = path;
        actionToDo = _actionToDo;
    }
    public void SetKnightsTileToGo(BaseTileScript tile) {
        knightsTileToGo = tile;
    }
    public void AimCitizen(BaseCharacterScript citizen) {
        knightsTarget = citizen;
    }
    public void SetKnightThatWillDoAction(BaseCharacterScript knight) {
        knightThatWillDoAction = knight;
    }
    public void SetKnightsNextActionToDo(ActionsRules.EActionType _action) {
        actionToDo = _action;
    }
    public void SetKnightsNextPath(MovePath _path) {
        knightsPathToTarget = _path;
    }
    /// <summary>
    /// Adds one for each of the four push actions because the push is an extra step. For example, a
    /// path cost of 3 with PushLeft gives 4, while Arrest or Kill stays 3. Any value not listed
    /// returns the plain path cost.
    /// </summary>
    public int GetCostOfKnightsNextAction() {
        int costForAction = knightsPathToTarget.cost;
        switch (actionToDo) {
        case ActionsRules.EActionType.Arrest:
            return costForAction;
        case ActionsRules.EActionType.Kill:
            return costForAction;
        case ActionsRules.EActionType.PushDown:
            return costForAction + 1;
        case ActionsRules.EActionType.PushLeft:
            return costForAction + 1;
        case ActionsRules.EActionType.PushRight:
            return costForAction + 1;
        case ActionsRules.EActionType.PushUp:
            return costForAction + 1;
        }
        return costForAction;
    }
    /// <summary>
    /// Moves the knight to the second-to-last path tile, stopping one tile short of the path's end;
    /// a 4-tile path sends it to index 2. If the path is null or has fewer than two tiles, nothing
    /// moves and the callback runs at once.
    /// </summary>
    public void MoveKnightToAssassin(System.Action callback) {
        if(knightThatWillDoAction == null || knightsTarget == null) {
            Debug.LogError("knight or assassin not specified!");
        }
        if (knightsPathToTarget.pathTiles != null && knightsPathToTarget.pathTiles.Count > 1) {
            LogMovement(false, knightsPathToTarget.pathTiles[knightsPathToTarget.pathTiles.Count-2], knightThatWillDoAction);
            MoveKnightToTile(knightThatWillDoAction, knightsPathToTarget.pathTiles[knightsPathToTarget.pathTiles.Count-2], callback);
        } else {
            callback.Invoke();
        }
    }
    /// <summary>
    /// With the Arrest bit set, the knight arrests directly. Otherwise the first push bit found, in
    /// the order Down, Left, Right, picks the direction, with Up as the fallback. The push runs
    /// first and the arrest happens in its completion callback, so it reads the knight's tile after
    /// the push.
    /// </summary>
    public void MakeKnightArrestCitizen(System.Action callback) {
        if((actionToDo&ActionsRules.EActionType.Arrest) != 0) {
            aiLogger.LogArrest(knightThatWillDoAction.tile.GetCoord(), knightsTarget.tile.GetCoord());
            gameManager.DoArrestAI(knightThatWillDoAction, knightsTarget, callback);
        } else {
            ActionsRules.EPushDirection dir;
            if ((actionToDo & ActionsRules.EActionType.PushDown) != 0) {
                dir = ActionsRules.EPushDirection.Down;
            } else if ((actionToDo & ActionsRules.EActionType.PushLeft) != 0) {
                dir = ActionsRules.EPushDirection.Left;
            } else if ((actionToDo & ActionsRules.EActionType.PushRight) != 0) {
                dir = ActionsRules.EPushDirection.Right;
            } else {
                dir = ActionsRules.EPushDirection.Up;
            }
            // The target tile is taken as the knight's neighbour in the push direction, read
            // before the push moves anything.
            aiLogger.LogPush(knightThatWillDoAction.tile.GetCoord(), gameManager.Board.Grid.GetNextTileByDirection(knightThatWillDoAction.tile, dir).GetCoord());
            gameManager.DoPushAI(knightThatWillDoAction, dir, () => {
                aiLogger.LogArrest(knightThatWillDoAction.tile.GetCoord(), knightsTarget.tile.GetCoord());
                gameManager.DoArrestAI(knightThatWillDoAction, knightsTarget, callback);
            });

        }
    }
    /// <summary>
    /// Unlike the arrest method, the push-then-kill branch clears knightThatWillDoAction and
    /// knightsTarget before invoking the callback. The direct kill leaves both set.
    /// </summary>
    public void MakeKnightKillAssassin(System.Action callback) {
        // Kill is tested as a flag, like Arrest above; an action without it is push then kill.
        if((actionToDo&ActionsRules.EActionType.Kill) != 0) {
            aiLogger.LogKill(true, knightThatWillDoAction.tile.GetCoord(), knightsTarget.tile.GetCoord());
            gameManager.DoAttackAI(knightThatWillDoAction, knightsTarget, callback);
        } else {
            ActionsRules.EPushDirection dir;
            if ((actionToDo & ActionsRules.EActionType.PushDown) != 0) {
                dir = ActionsRules.EPushDirection.Down;
            } else if ((actionToDo & ActionsRules.EActionType.PushLeft) != 0) {
                dir = ActionsRules.EPushDirection.Left;
            } else if ((actionToDo & ActionsRules.EActionType.PushRight) != 0) {
                dir = ActionsRules.EPushDirection.Right;
            } else {
                dir = ActionsRules.EPushDirection.Up;
            }
            aiLogger.LogPush(knightThatWillDoAction.tile.GetCoord(), gameManager.Board.Grid.GetNextTileByDirection(knightThatWillDoAction.tile, dir).GetCoord());
            gameManager.DoPushAI(knightThatWillDoAction, dir, () => {
                aiLogger.LogKill(true, knightThatWillDoAction.tile.GetCoord(), knightsTarget.tile.GetCoord());
                gameManager.DoAttackAI(knightThatWillDoAction, knightsTarget, () => {
                    // Cleared only after the attack finishes, so code inside the callback sees
                    // both as null.
                    knightThatWillDoAction = null;
                    knightsTarget = null;
                    callback.Invoke();
                });
            });
        }
    }
    public void MoveKnightToTile(BaseCharacterScript knight, BaseTileScript tile, System.Action callback) {
        LogMovement(false, tile, knight);
        gameManager.MakeAIMove(knight, tile, callback);
    }
    /// <summary>
    /// The push direction comes from GameRules.GetDirectionToTile between the knight's current tile
    /// and the given tile.
    /// </summary>
    public void PushCitizen(BaseCharacterScript knight, BaseTileScript tile, System.Action callback) {
        aiLogger.LogPush(knight.tile.GetCoord(), tile.GetCoord());
        gameManager.DoPushAI(knight, gameManager.GameRules.GetDirectionToTile(knight.tile, tile), callback);
    }

    /// <summary>
    /// Must run before anything that uses board, such as CanMoveKing, MoveKingRandom,
    /// IsAnyKnightOnBoard or SetupCheatArrest. Reading from PlayerPrefs carries the tuned
    /// difficulty over between sessions.
    /// </summary>
    public void Init(BoardController _board) {
        board = _board;
        captureAssassinProbability = PlayerPrefs.GetFloat("aiKingCaptureAssassinProb", 0.66f);
    }
    public void PassCastleEntrances(List<BaseTileScript> entrances) {
        castleEntrances = entrances;
    }

    /// <summary>
    /// On map 1, rightWay picks the route. Right goes to its fixed waypoint; left takes and removes
    /// the first queued waypoint, which needs OnGameStarted to have refilled the list, since
    /// indexing an empty list throws. Any other map aims straight at finalTarget.
    /// </summary>
    public void SetKingsTarget(int map, bool rightWay, BaseTileScript finalTarget) {
        if (map == 1) {
            if (rightWay) {
                kingRoute = KingsRoute.map1Right;
                kingsCurrentTarget = gameManager.Board.Grid.GetTile((int)map1rightPathMidpoint.x, (int)map1rightPathMidpoint.y);
            } else {
                kingRoute = KingsRoute.map1Left;
                kingsCurrentTarget = gameManager.Board.Grid.GetTile((int)map1leftPathMidpoints[0].x, (int)map1leftPathMidpoints[0].y);
                map1leftPathMidpoints.RemoveAt(0);
            }
        } else {
            kingRoute = KingsRoute.map2;
            kingsCurrentTarget = finalTarget;
        }
        kingsFinalTarget = finalTarget;
    }
    /// <summary>
    /// Returns true if any in-grid orthogonal neighbour is empty. Each bound test runs before its
    /// GetTile, so a king on an edge tile never reads outside the grid. MoveKingRandom applies the
    /// same four tests.
    /// </summary>
    public bool CanMoveKing() {
        BaseCharacterScript king = board.GetKing();
        bool canMove = false;
        BaseTileScript tile = king.tile;
        Vector2 coord = tile.GetCoord();

        if (coord.y > 0 && board.Grid.GetTile((int)coord.x, (int)coord.y-1).IsEmpty) {
            canMove = true;
        }
        if (coord.x > 0 && board.Grid.GetTile((int)coord.x-1, (int)coord.y).IsEmpty) {
            canMove = true;
        }
        if (coord.y < (board.Grid.GridSize.y-1)  && board.Grid.GetTile((int)coord.x, (int)coord.y+1).IsEmpty) {
            canMove = true;
        }
        if (coord.x < (board.Grid.GridSize.x-1) && board.Grid.GetTile((int)coord.x+1, (int)coord.y).IsEmpty) {
            canMove = true;
        }

        return canMove;
    }

    /// <summary>
    /// If a king path to the final target has 1 to 3 tiles, the king heads straight there and skips
    /// any remaining waypoints; an empty path does not count as close. Otherwise, only when the
    /// king stands on the current waypoint, the map-1 left route takes the next queued waypoint, or
    /// the final target once none are left, and every other route switches to the final target. On
    /// the left route the sequence is (3,9), (1,5), then final.
    /// </summary>
    public void CheckIfKingReachedCurrentTarget() {
        MovePath movePath = gameManager.GameRules.CreatePath(gameManager.Board.GetKing().tile, KingsFinalTarget, gameManager.Board.Grid, BaseCharacterScript.ECharacterType.King, true, true);
        if(movePath.pathTiles.Count > 0 && movePath.pathTiles.Count < 4) {
            if(kingsCurrentTarget != kingsFinalTarget) {
                kingsCurrentTarget = kingsFinalTarget;
            }
        } else {
            if(gameManager.Board.GetKing().tile == kingsCurrentTarget && kingsCurrentTarget != kingsFinalTarget) {
                if(gameManager.CurrentMap == GameManager.EMap.Map1 && KingRoute == KingsRoute.map1Left) {
                    if(map1leftPathMidpoints.Count > 0) {
                        kingsCurrentTarget = gameManager.Board.Grid.GetTile((int)map1leftPathMidpoints[0].x, (int)map1leftPathMidpoints[0].y);
                        map1leftPathMidpoints.RemoveAt(0);
                    } else {
                        kingsCurrentTarget = kingsFinalTarget;
                    }
                } else {
                    kingsCurrentTarget = kingsFinalTarget;
                }
            }
        }
    }
    public bool IsAnyKnightOnBoard() {
        return board.GetKnights().Count > 0;
    }

    /// <summary>
    /// kingsPrevTile is recorded before the move because afterwards the king's tile is the new one.
    /// The log call also reads the king's start tile, so it must come first.
    /// </summary>
    public void MoveKingToTileStartCoroutine(BaseTileScript tile, System.Action callback) {
        LogMovement(true, tile);
        kingHasMovedThisTurn = true;
        kingsPrevTile = board.GetKing().tile;
        MoveKingToTile(tile, callback);
    }
    /// <summary>
    /// For the king, the start tile is read from the board. For a knight, theKnight has to be
    /// passed, because its tile is read.
    /// </summary>
    private void LogMovement(bool king, BaseTileScript targetTile, BaseCharacterScript theKnight = null) {
        Vector2 targetPos = new Vector2(targetTile.GetCoord().x, targetTile.GetCoord().y);
        if (king) {
            BaseTileScript kingPos = gameManager.Board.GetKing().tile;
            Vector2 kingPosition = new Vector2(kingPos.GetCoord().x, kingPos.GetCoord().y);
            aiLogger.LogMovement(BaseCharacterScript.ECharacterType.King, kingPosition, targetPos);
        } else {
            BaseTileScript knightPos = theKnight.tile;
            Vector2 knightPosition = new Vector2(knightPos.GetCoord().x, knightPos.GetCoord().y);
            aiLogger.LogMovement(BaseCharacterScript.ECharacterType.Knight, knightPosition, targetPos);
        }
    }
    public void ResetKingMovedFlag() {
        kingHasMovedPreviusly = false;
        kingHasMovedThisTurn = false;
    }
    /// <summary>
    /// Marks that the king moved previously and clears this turn's flag, whatever this turn's flag
    /// held.
    /// </summary>
    public void SetKingMovedFlag() {
        kingHasMovedThisTurn = false;
        kingHasMovedPreviusly = true;
    }
    private void MoveKingToTile(BaseTileScript tile, System.Action callback) {
        gameManager.MakeAIMove(board.GetKing(), tile, callback);
    }
    /// <summary>
    /// A coroutine, so it must be run with StartCoroutine. It collects the empty in-grid
    /// neighbours, naming y-1 Up and y+1 Down, picks one uniformly (the int overload of
    /// Random.Range excludes its max) and waits for GameManager's direction-based move. With no
    /// empty neighbour it ends without moving.
    /// </summary>
    public IEnumerator MoveKingRandom() {
        var king = board.GetKing();
        var tile = king.tile;
        var possibleDirections = new List<ActionsRules.EPushDirection>();
        var coord = tile.GetCoord();

        if (coord.y > 0 && board.Grid.GetTile((int)coord.x, (int)coord.y - 1).IsEmpty)
            possibleDirections.Add(ActionsRules.EPushDirection.Up);
        if (coord.x > 0 && board.Grid.GetTile((int)coord.x - 1, (int)coord.y).IsEmpty)
            possibleDirections.Add(ActionsRules.EPushDirection.Left);
        if (coord.y < (board.Grid.GridSize.y - 1) && board.Grid.GetTile((int)coord.x, (int)coord.y + 1).IsEmpty)
            possibleDirections.Add(ActionsRules.EPushDirection.Down);
        if (coord.x < (board.Grid.GridSize.x - 1) && board.Grid.GetTile((int)coord.x + 1, (int)coord.y).IsEmpty)
            possibleDirections.Add(ActionsRules.EPushDirection.Right);

        if (possibleDirections.Count > 0) {
            var index = Random.Range(0, possibleDirections.Count);

            switch (possibleDirections[index]) {
                case ActionsRules.EPushDirection.Down:
                    yield return StartCoroutine(gameManager.MakeAIMove(king, ActionsRules.EPushDirection.Down, null));
                    break;
                case ActionsRules.EPushDirection.Left:
                    yield return StartCoroutine(gameManager.MakeAIMove(king, ActionsRules.EPushDirection.Left, null));
                    break;
                case ActionsRules.EPushDirection.Right:
                    yield return StartCoroutine(gameManager.MakeAIMove(king, ActionsRules.EPushDirection.Right, null));
                    break;
                case ActionsRules.EPushDirection.Up:
                    yield return StartCoroutine(gameManager.MakeAIMove(king, ActionsRules.EPushDirection.Up, null));
                    break;
            }
        }
    }



    /// <summary>
    /// Unlike ResetKingsGuard, this replaces the guardian list without saving it to prevGuardians.
    /// </summary>
    public void StartKingsLogic() {
        ResetIterationCounter();
        ResetMissedMovements();
        guardMovementBreakingFlag = false;
        guardiansAssigned = new List<BaseCharacterScript>();

        GetComponent<BehaviorDesigner.Runtime.BehaviorTree>().enabled = true;
        aiLogger.LogNewRound(true);
    }
    /// <summary>
    /// Runs once per game, before SetKingsTarget. The order of the list is the order in which the
    /// king visits the left-route waypoints.
    /// </summary>
    public void OnGameStarted() {
        aiLogger.LogNewGame();
        map1leftPathMidpoints = new List<Vector2>();
        map1leftPathMidpoints.Add(new Vector2(3, 9));
        map1leftPathMidpoints.Add(new Vector2(1, 5));
    }
    public void AddMissedMovement() {
        knightsMissedMovementCounter++;
    }
    public void ResetMissedMovements() {
        knightsMissedMovementCounter = 0;
    }
    public void AddValueToIterationCounter() {
        iterationCounter++;
    }
    public void ResetIterationCounter() {
        iterationCounter = 0;
    }
    /// <summary>
    /// The left route's alternate waypoint stands beside its first one and in for it alone: it is not
    /// taken once the king heads for the second waypoint (none left on the list).
    /// </summary>
    public void AlternateKingsRouteOnFirstMap(bool right) {
        if (right) {
            Debug.LogError("NOT IMPLEMENTED ALTERNATE ROUTE!");
        } else if (map1leftPathMidpoints.Count > 0) {
            // Only the current target changes and the queued waypoints stay. Once the king stands
            // on (3,8), CheckIfKingReachedCurrentTarget moves on to the next queued waypoint.
            kingsCurrentTarget = gameManager.Board.Grid.GetTile((int)map1leftAlternatePathMidpoint.x, (int)map1leftAlternatePathMidpoint.y);
        }
    }

    public void OnGameQuit() {
        GetComponent<BehaviorDesigner.Runtime.BehaviorTree>().enabled = false;
    }


    /// <summary>
    /// Random.value lies in [0,1], so the test passes with roughly captureAssassinProbability
    /// chance.
    /// </summary>
    public bool ShouldCheatArrest() {
        var randomValue = UnityEngine.Random.value;
        return randomValue <= captureAssassinProbability;
    }
    /// <summary>
    /// Scales the base chance by 1.25 - 0.25*cost. Cost 0 gives x1.25, cost 1 x1.0, cost 2 x0.75
    /// and cost 3 x0.5, so a base of 0.66 at cost 2 gives 0.495. At cost 5 the product is 0, and
    /// above that it goes negative and never passes.
    /// </summary>
    public bool ShouldCheatArrest(int cost) {
        var randomValue = Random.value;
        double costBasedProb = (captureAssassinProbability) * (-0.25 * cost + 1.25f);
        return randomValue <= costBasedProb;
    }
    /// <summary>
    /// Tries every knight against every hidden assassin and keeps the pair with the cheapest Knight
    /// path. The comparison is strict, so ties keep the earlier pair, and 999 marks that no pair
    /// has been chosen yet, so the first pair is always taken. With no knights or no hidden
    /// assassins, both are set to null. The path and action are left unchanged.
    /// </summary>
    public void SetupCheatArrest(System.Action callback) {
        var smallestCost = 999;
        BaseCharacterScript newKnight = null;
        CitizenScript newCitizenTarget = null;
        var knights = board.GetKnights();
        var hiddenAssassins = board.GetHiddenAssassins();
        for (var i = 0; i < knights.Count; i++) {
            foreach (var hiddenAssassin in hiddenAssassins) {
                var path = gameManager.GameRules.CreatePath(knights[i].tile, hiddenAssassin.tile, gameManager.Board.Grid, BaseCharacterScript.ECharacterType.Knight, true, false);
                if (path.cost < smallestCost || smallestCost == 999) {
                    smallestCost = path.cost;
                    newKnight = knights[i];
                    newCitizenTarget = hiddenAssassin;
                }
            }
        }
        SetKnightThatWillDoAction(newKnight);
        AimCitizen(newCitizenTarget);
        callback.Invoke();
    }

    /// <summary>
    /// Raises the chance by 0.03 (for example 0.66 to 0.69 unless the max is lower), clamps it and
    /// saves it so the next Init reloads it.
    /// </summary>
    public void IncreaseDifficultyLevel() {
        captureAssassinProbability += 0.03f;

        captureAssassinProbability = Mathf.Clamp(captureAssassinProbability, minCaptureAssassinProbability, maxCaptureAssassinProbability);

        PlayerPrefs.SetFloat("aiKingCaptureAssassinProb", captureAssassinProbability);
    }
    /// <summary>
    /// Lowers the chance by 0.05 (for example 0.66 to 0.61 unless the min is higher), clamps it and
    /// saves it like the increase.
    /// </summary>
    public void DecreaseDifficultyLevel() {
        captureAssassinProbability -= 0.05f;
        captureAssassinProbability = Mathf.Clamp(captureAssassinProbability, minCaptureAssassinProbability, maxCaptureAssassinProbability);

        PlayerPrefs.SetFloat("aiKingCaptureAssassinProb", captureAssassinProbability);
    }
}
