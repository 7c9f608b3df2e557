/*
 * Runs the computer-controlled assassins team on the game board: it picks starting assassins,
 * moves citizens and a fake assassin, and tries to kill knights or hit the king. Each search
 * method fills the shared availableActions list with ActionData candidates, picks the cheapest (or
 * an ordered pair for a double kill), and runs it through DoAction. DoAction chains asynchronous
 * GameManager calls and invokes the given callback only when the whole chain ends. Init must run
 * before StartAssassinsLogic, and StartAssassinsLogic before any turn method, since it caches the
 * board those methods read. The random rolls use probabilities loaded from PlayerPrefs, and the
 * difficulty methods raise or lower them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime;
using UnityEngine;
using DG.Tweening;
public class AssassinsTeamAI : MonoBehaviour
{
	/// <summary>
	/// One candidate move-and-strike. It is a struct, so each copy placed in availableActions
	/// stands alone. Cost is the only field used to rank candidates, and a null TargetTile means
	/// the assassin strikes from where it stands.
	/// </summary>
	struct ActionData
	{
		public CitizenScript Assassin;
		
		public BaseCharacterScript TargetCharacter;
		public BaseTileScript TargetTile;
		
		public ActionsRules.EActionType ActionType;
		
		public int Cost;
	}
	
	[SerializeField]
	private GameManager gameManager;

	[SerializeField]
	private BaseTileScript[] map1RoofStartPositions;
	[SerializeField]
	private BaseTileScript[] map1Path1StartPositions;
	[SerializeField]
	private BaseTileScript[] map1Path2StartPositions;
	
	[SerializeField]
	private BaseTileScript[] map2RoofStartPositions;
	[SerializeField]
	private BaseTileScript[] map2Path1StartPositions;
	[SerializeField]
	private BaseTileScript[] map2Path2StartPositions;

	[SerializeField]
	private BaseTileScript[] POIMap1;
	[SerializeField]
	private BaseTileScript[] POIMap2;

	private BaseTileScript[] actualPOI;

	[SerializeField]
	private AILogger aiLogger;
	
	private BoardController board;
	
	private CitizenScript fakeAssassin;

	[SerializeField]
	private int REVEAL_ASSASSIN_CHANCE_PERC = 10;

	/// <summary>
	/// Shared scratch list for all action searches. TryKillKnight, TryHitKing and
	/// TryDoubleAssassination each clear it first, and the double-kill chain consumes it from the
	/// front.
	/// </summary>
	private readonly List<ActionData> availableActions = new List<ActionData>();
	
	/// <summary>
	/// Final callback of a multi-step chain (MoveCitizens or the double-kill actions), invoked once
	/// the chain runs out of work.
	/// </summary>
	private System.Action activeCallback;
	/// <summary>
	/// Counts random citizen moves in MoveSingleCitizen. It is reset only in MoveFakeAssassin, so
	/// the budget there counts from the last fake-assassin move.
	/// </summary>
	private int moveAttempt;
	private const int MAX_MOVE_ATTEMPT = 7;
	
	private List<CitizenScript> citizensToMove;

	[SerializeField]
	private float doubleKillProbability;

	/// <summary>
	/// Clamp bounds for the difficulty methods. Init loads the stored values without clamping them.
	/// </summary>
	[SerializeField]
	private float minDoubleKillProbability;
	[SerializeField]
	private float maxDoubleKillProbability;
	
	[SerializeField]
	private float captureAssassinProbability;

	[SerializeField]
	private float minCaptureAssassinProbability;
	[SerializeField]
	private float maxCaptureAssassinProbability;
	
	[SerializeField]
	private float hitKingProbability;
	
	[SerializeField]
	private float minHitKingProbability;
	[SerializeField]
	private float maxHitKingProbability;
	
	public void Init(GameManager.EMap mapId)
	{
		// Clearing the fake assassin here makes StartAssassinsLogic pick a new one for the next
		// game.
		fakeAssassin = null;
		if (mapId == GameManager.EMap.Map1)
		{
			actualPOI = POIMap1;
		}
		else
		{
			actualPOI = POIMap2;
		}
		// These stored values override the serialized ones. The defaults apply only when a key was
		// never saved. The keys match those written by the difficulty methods.
		doubleKillProbability = PlayerPrefs.GetFloat("aiDoubleKillProb", 0.6f);
		hitKingProbability = PlayerPrefs.GetFloat("aiHitKingProb", 0.7f);
		captureAssassinProbability = PlayerPrefs.GetFloat("aiCaptureIsAssassin", 0.3f);
	}
	
	public void StartAssassinsLogic()
	{
		this.GetComponent<BehaviorTree>().enabled = true;
		
		// Cached here, so every method that reads board depends on this call having run.
		board = gameManager.Board;
		
		if (fakeAssassin == null)
		{
			fakeAssassin = ChooseFakeAssassin();
		}
	}
	
	/**
	 * Tries to choose random available spawn tile and a random citizen
	 * */
	public BaseCharacterScript ChooseAssassinOnRoof(GameManager.EMap mapID)
	{
		return ChooseAssassinWithParams(mapID == GameManager.EMap.Map1 ? map1RoofStartPositions : map2RoofStartPositions);
	}

	public BaseCharacterScript ChooseAssassinOnPath1(GameManager.EMap mapID)
	{
		return ChooseAssassinWithParams(mapID == GameManager.EMap.Map1 ? map1Path1StartPositions : map2Path1StartPositions);
	}

	public BaseCharacterScript ChooseAssassinOnPath2(GameManager.EMap mapID)
	{
		return ChooseAssassinWithParams(mapID == GameManager.EMap.Map1 ? map1Path2StartPositions : map2Path2StartPositions);
	}

	private BaseCharacterScript ChooseAssassinWithParams(BaseTileScript[] tiles)
	{
		int ArrayLenght = tiles.Length;
		CitizenScript citizen;
		do
		{
			var random = UnityEngine.Random.Range(0, ArrayLenght);
			// The cast assumes each listed tile holds a CitizenScript. The loop redraws while the
			// drawn citizen is already a hidden assassin, so repeated calls don't pick the same
			// citizen twice.
			citizen = tiles[random].Character as CitizenScript;
		} while (citizen.IsHiddenAssassin);
		
		citizen.ToggleAssassin();
		
		// Reports the state after the toggle, so GameManager sees the citizen's new
		// hidden-assassin flag and its tile.
		gameManager.AssassinToggled(citizen.IsHiddenAssassin, citizen.tile);
		
		return citizen;
	}

	public void EscapeAssassins(System.Action callback)
	{
		var assassins = board.GetAssassins();
		
		if (assassins.Count > 0 && gameManager.CurrentActionCard.AssassinsAP > 0)
		{
			// Only the first assassin returned by the board gets to run, even when several are on
			// it.
			RunAwayAssassin(assassins[0], callback);
		}
		else
		{
			callback.Invoke();
		}
	}

	private void RunAwayAssassin(CitizenScript assassin, System.Action callback)
	{
		if (gameManager.CurrentActionCard.AssassinsAP > 0)
		{
			var availableTiles = gameManager.GetAvailableTiles(assassin);
			// A reachable roof tile wins outright. The first one in list order is taken, and
			// distance from knights isn't weighed.
			var roofTile = availableTiles.Find(tile => tile.IsRoof);
			
			if (roofTile != null)
			{
				aiLogger.LogMovement(assassin.CharacterType, assassin.tile.GetCoord(), roofTile.GetCoord());
				gameManager.MakeAIMove(assassin, roofTile, callback);
				return;
			}
			
			var max = 0;
			BaseTileScript farthestTile = null;
			
			foreach (var tile in availableTiles)
			{
				var value = EstimateRunAwayTileValue(tile);
				// The comparison is strict and max starts at 0, so ties keep the earlier tile and
				// a tile scoring 0 is never chosen. When no knight is on the board, every tile
				// scores 999 and the first tile is taken.
				if (value > max)
				{
					max = value;
					farthestTile = tile;
				}
			}

			if (farthestTile != null)
			{
				aiLogger.LogMovement(assassin.CharacterType, assassin.tile.GetCoord(), farthestTile.GetCoord());
				gameManager.MakeAIMove(assassin, farthestTile, callback);
			}
			else
			{
				callback.Invoke();
			}
		}
		else
		{
			callback.Invoke();
		}
	}

	private int EstimateRunAwayTileValue(BaseTileScript tile)
	{
		var knights = board.GetKnights();
		// Scores a tile by the cheapest knight path cost to reach it. For example, knights at
		// costs 4 and 2 give 2, so a higher score means farther from the nearest knight.
		var minDist = 999;
		
		foreach (var knight in knights)
		{
			// Knights without a tile are skipped. This includes a knight lifted off the board
			// during the double-kill search.
			if (knight.tile != null)
			{
				var movePath = gameManager.GetMovePath(knight.tile, tile, knight, false);
				minDist = movePath.cost < minDist ? movePath.cost : minDist;
			}
		}

		return minDist;
	}
	
	/**
	 * 1 - Searches all good possible assassins with knights next to them, the possible blocking/kill tiles and then tries to double assassinate two knights.
	 */
	private bool ShouldTryDoubleKill()
	{
		var turnsRemaining = gameManager.TurnsRemaining;
		
		// Integer division sets the thresholds. For example, with MaxTurnNumber 20 this returns
		// true when 5 or fewer turns remain, when 10 or fewer remain with at least 2 assassins
		// left, or at any time with exactly 3 assassins left.
		if (turnsRemaining <= gameManager.MaxTurnNumber / 4 ||
		    (turnsRemaining <= gameManager.MaxTurnNumber / 2 && gameManager.AssassinsRemaining >= 2) ||
			(gameManager.AssassinsRemaining == 3))
		{
			return true;
		}
		
		return false;
	}

	public void TryDoubleAssassination(System.Action callback, bool secondMustBeKing)
	{
		activeCallback = null;
		availableActions.Clear();

		// A king-targeted call skips the timing check and always searches.
		if (!ShouldTryDoubleKill() && !secondMustBeKing)
		{
			callback.Invoke();
			return;
		}
				
		// For example, with AssassinsAP 5 the search may spend 2 points on moving and striking.
		var points = gameManager.CurrentActionCard.AssassinsAP - 3;

		if (points < 0) //we should always have 3 spare points to have a change to run
		{
			callback.Invoke();
			return;
		}
		
		var potentialAssassins = board.GetAssassins();
		
		// While some assassins are still hidden, any citizen counts as a possible assassin, after
		// the revealed ones.
		if (!gameManager.IsAllAssassinsRevealed())
		{
			potentialAssassins.AddRange(board.GetCitizens());
		}	
		
		TryIfAnyAssassinDoubleKill(potentialAssassins, points, secondMustBeKing);

		var probability = secondMustBeKing ? hitKingProbability : doubleKillProbability;
		
		if (availableActions.Count > 0 && ShouldDoAction(probability))
		{
			// Set before DoAllActions starts, because the chain ends through activeCallback, even
			// when its actions finish at once.
			activeCallback = callback;
			DoAllActions();
		}
		else
		{
			callback.Invoke();
		}
	}

	private void TryIfAnyAssassinDoubleKill(IEnumerable<CitizenScript>potentialAssassins, int points, bool secondMustBeKing)
	{
		// The first double kill found ends the whole search. Order goes revealed assassins then
		// citizens, the current tile then reachable tiles, and directions Down, Left, Right, Up.
		foreach (var potentialAssassin in potentialAssassins)
		{
			var startingTiles = new List<BaseTileScript>
			{
				potentialAssassin.tile
			};

			startingTiles.AddRange(gameManager.GetAvailableTiles(potentialAssassin, points));

			foreach (var tile in startingTiles)
			{
				if (TryDoubleKillKnight(potentialAssassin, tile, ActionsRules.EPushDirection.Down, points, secondMustBeKing))
				{
					return;
				}

				if (TryDoubleKillKnight(potentialAssassin, tile, ActionsRules.EPushDirection.Left, points, secondMustBeKing))
				{
					return;
				}
				
				if (TryDoubleKillKnight(potentialAssassin, tile, ActionsRules.EPushDirection.Right, points, secondMustBeKing))
				{
					return;
				}
				
				if (TryDoubleKillKnight(potentialAssassin, tile, ActionsRules.EPushDirection.Up, points, secondMustBeKing))
				{
					return;
				}
			}
		}
	}

	private bool TryDoubleKillKnight(CitizenScript potentialAssassin, 
		BaseTileScript tile, ActionsRules.EPushDirection direction, int points, bool mustBeKing)
	{
		var isCitizen = potentialAssassin.IsCitizen;
        if (isCitizen)
        { 
        	// Temporarily treats a citizen as a hidden assassin so the rule checks allow it to
        	// kill. The matching MakeCitizen call at the end restores it on every path.
        	potentialAssassin.MakeCharacterHiddenAssassin();
        }
		
		var actionType = gameManager.GetAvailableActions(potentialAssassin, direction, tile, -1);
		
		var double_kill = false;
		
		if ((actionType & ActionsRules.EActionType.RevealAndKill) != 0 || 
			(actionType & ActionsRules.EActionType.Kill) != 0)
		{
			// The first victim is lifted off the board, on both its tile and its own tile link.
			// This keeps the second-kill search from targeting it again and lets the assassin's
			// paths treat that square as free. It is put back once the search ends.
			var tileToCheck = board.Grid.GetNextTileByDirection(tile, direction);

			var knight = tileToCheck.Character;
			
			tileToCheck.Character = null;
			knight.tile = null;
			
			var movePath = gameManager.GetMovePath(potentialAssassin.tile, tile, potentialAssassin, false);
			// Points left after walking from the assassin's tile to the strike tile. The second
			// search may move only within this budget.
			var newPoints = points - movePath.cost;
			//controlla se ce un knight da ammazzare
			TryAssassinateSecondKnight(potentialAssassin, tile, newPoints, mustBeKing);

			// The list holds at most the single second kill here, since the caller cleared it and
			// earlier failed attempts add nothing. It is rebuilt as first kill then second kill so
			// DoAllActions runs them in that order.
			if (availableActions.Count > 0)
			{
				var data = new ActionData
				{
					ActionType = ActionsRules.EActionType.Kill,
					Assassin = potentialAssassin,
					TargetCharacter = knight,
					TargetTile = tile,
					Cost = 1 + gameManager.GetMovePath(potentialAssassin.tile, tile, potentialAssassin, false).cost
				};

				var killData = availableActions[0];
				availableActions.Clear();
				
				availableActions.Add(data);
				availableActions.Add(killData);
				
				double_kill = true;
			}
			
			tileToCheck.Character = knight;
			knight.tile = tileToCheck;
		}
		
		if (isCitizen)
		{
			potentialAssassin.MakeCitizen();
		}

		return double_kill;
	}

	private void TryAssassinateSecondKnight(CitizenScript assassin, BaseTileScript startTile, int points, bool mustBeKing)
	{
		// Costs here are measured from startTile, the first strike position, not from the
		// assassin's current tile.
		var tiles = new List<BaseTileScript> {startTile};
		tiles.AddRange(gameManager.GetAvailableTiles(assassin, startTile, points));

		var actionList = new List<ActionData>();
		
		foreach (var tile in tiles)
		{
			var pointsToSpend = gameManager.GetMovePath(startTile, tile, assassin, false).cost;
			
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Down))
			{
				var checkKingNextToKnight =
					board.Grid.GetNextTileByDirection(tile, ActionsRules.EPushDirection.Down);
				// When mustBeKing is false, only non-king targets qualify. When it is true, only
				// the king does.
				if (checkKingNextToKnight.Character.IsKing == mustBeKing)
					actionList.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Down, pointsToSpend));
			}
			
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Up))
			{
				var checkKingNextToKnight =
					board.Grid.GetNextTileByDirection(tile, ActionsRules.EPushDirection.Up);
				if (checkKingNextToKnight.Character.IsKing == mustBeKing)
					actionList.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Up, pointsToSpend));
			}
			
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Right))
			{
				var checkKingNextToKnight = 
					board.Grid.GetNextTileByDirection(tile, ActionsRules.EPushDirection.Right);
				if (checkKingNextToKnight.Character.IsKing == mustBeKing)
					actionList.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Right, pointsToSpend));
			}
			
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Left))
			{
				var checkKingNextToKnight =
					board.Grid.GetNextTileByDirection(tile, ActionsRules.EPushDirection.Left);
				if (checkKingNextToKnight.Character.IsKing == mustBeKing)
					actionList.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Left, pointsToSpend));
			}
		}

		if (actionList.Count > 0)
		{
			// OrderBy is stable, so among equal costs the earlier tile, and within it the order
			// Down, Up, Right, Left, wins.
			actionList = actionList.OrderBy(action => action.Cost).ToList();
			
			availableActions.Add(actionList.First());
		}
	}

	private ActionData CreateKillActionData(CitizenScript assassin, BaseTileScript tile, 
		ActionsRules.EPushDirection direction, int cost)
	{
		var data = new ActionData
		{
			ActionType = ActionsRules.EActionType.Kill,
			Assassin = assassin,
			TargetCharacter = board.Grid.GetNextTileByDirection(tile, direction).Character,
			TargetTile = tile,
			Cost = cost
		};
		
		return data;
	}

	private bool CanAssassinate(CitizenScript assassin, BaseTileScript tile, ActionsRules.EPushDirection direction)
	{
		// -1 is passed through to GameManager unchanged, and the same value is used by every rule
		// query in this class.
		var actionType = gameManager.GetAvailableActions(assassin, direction, tile, -1);

		if ((actionType & ActionsRules.EActionType.RevealAndKill) != 0 || 
		    (actionType & ActionsRules.EActionType.Kill) != 0)
		{
			return true;
		}
		
		return false;
	}

	public void TryKillKnight(System.Action callback)
	{
		availableActions.Clear();
		
		var assassins = board.GetAssassins();
		
		if (assassins.Count > 0)
		{
			foreach (var assassin in assassins)
			{
				CheckIfCanKillAnyKnight(assassin);
			}
			
			if (availableActions.Count > 0)
			{
				// Picks the cheapest kill across all assassins. Ties go to the assassin listed
				// first, since OrderBy is stable.
				var orderedActions = availableActions.OrderBy(action => action.Cost);
				
				DoAction(orderedActions.First(), callback);
			}
			else
			{
				callback.Invoke();
			}
		}
		else
		{
			callback.Invoke();
		}
	}
	
	public void CheckIfCanKillAnyKnight(CitizenScript assassin)
	{
		// Adds to the shared list, which TryKillKnight clears before its loop, so every assassin's
		// best kill is kept.
		// One point is held back for the kill itself, so only tiles reachable with AP minus 1 are
		// considered.
		var points = gameManager.CurrentActionCard.AssassinsAP - 1;
		var availableTiles = gameManager.GetAvailableTiles(assassin, points);
		var localTarget = new List<ActionData>();

		foreach (var tile in availableTiles)
		{
			// The recorded cost is only the move. The held-back kill point is not added, so costs
			// compare movement alone.
			var pointsToSpend = gameManager.GetMovePath(assassin.tile, tile, assassin, false).cost;
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Down))
			{
				localTarget.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Down, pointsToSpend));
			}

			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Up))
			{
				localTarget.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Up, pointsToSpend));
			}
			
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Left))
			{
				localTarget.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Left, pointsToSpend));
			}
			
			if (CanAssassinate(assassin, tile, ActionsRules.EPushDirection.Right))
			{
				localTarget.Add(CreateKillActionData(assassin, tile, ActionsRules.EPushDirection.Right, pointsToSpend));
			}
		}
		
		if (localTarget.Count > 0)
		{
			localTarget = localTarget.OrderBy(action => action.Cost).ToList();
				
			availableActions.Add(localTarget.First());
		}
	}
	
	public CitizenScript ChooseFakeAssassin()
	{
		List<CitizenScript> citizens = gameManager.Board.GetCitizens();
		// Random.Range with int bounds excludes the upper bound, so any index in the citizen list
		// can be chosen.
		int index = UnityEngine.Random.Range(0, citizens.Count);
		
		return citizens[index];
	}

	public void MoveFakeAssassin(System.Action callback)
	{
		moveAttempt = 0;
		//the fake assassin should always start on a citizen tile UNLESS he was killed
		if (fakeAssassin != null)
		{
			List<BaseTileScript> path;

			if (fakeAssassin.AiPoi != null)
			{
				path = gameManager.GetMovePath(fakeAssassin.tile, fakeAssassin.AiPoi, fakeAssassin, true).pathTiles;
			}
			else
			{
				//go to the nearest king if there are no empty PoI
				path = gameManager.GetPathToKing(fakeAssassin);
			}
			
			// Moves a single step per call, and only onto an empty first path tile. Otherwise it
			// passes the turn straight to the callback.
			if (path.Count > 0 && path[0].IsEmpty)
			{
				aiLogger.LogMovement(fakeAssassin.CharacterType, fakeAssassin.tile.GetCoord(), path[0].GetCoord());
				gameManager.MakeAIMove(fakeAssassin, path[0], callback);
			}
			else
			{
				callback.Invoke();
			}
		}
		else
		{
			callback.Invoke();
		}
	}
	
	private void MoveSingleCitizen()
	{
		if (gameManager.CurrentActionCard.AssassinsAP <= 0)
		{
			activeCallback.Invoke();
			return;
		}
		
		// The check comes before the increment, so at most eight attempts run, for moveAttempt 0
		// through 7.
		if (moveAttempt > MAX_MOVE_ATTEMPT)
		{
			activeCallback.Invoke();
			return;
		}
		
		moveAttempt++;
		
		var citizens = gameManager.Board.GetAllCitizens();
		var random = UnityEngine.Random.Range(0, citizens.Count);
		
		// All citizens are drawn from, and the same citizen may be drawn again.
		var randomCitizen = citizens[random];

		if (randomCitizen.AiPoi == null)
		{
			TryAssignPoi(randomCitizen);
		}
		
		List<BaseTileScript> path;
		
		if (randomCitizen.AiPoi != null)
		{
			path = gameManager.GetMovePath(randomCitizen.tile, randomCitizen.AiPoi, randomCitizen, true).pathTiles;
		}
		else
		{
			//go to the nearest king if there are no empty PoI
			path = gameManager.GetPathToKing(randomCitizen);
		}

		// Random.Range(0, 2) yields 0 or 1. With more than one path tile the clamp leaves that
		// choice unchanged.
		if (path.Count > 1)
		{
			var pathIndex = UnityEngine.Random.Range(0, 2);
			pathIndex = Math.Min(path.Count - 1, pathIndex);
			
			aiLogger.LogMovement(randomCitizen.CharacterType, randomCitizen.tile.GetCoord(), path[pathIndex].GetCoord());
			
			// Passing this method as the move's callback keeps the loop going. Each finished move
			// starts the next attempt until AP runs out or the attempt budget is spent.
			gameManager.MakeAIMove(randomCitizen,  path[pathIndex], MoveSingleCitizen);
		}
		else
		{
			// A path too short to move along still uses up an attempt before the next draw.
			MoveSingleCitizen();
		}
	}
	
	private void TryAssignPoi(CitizenScript citizen)
	{
	}

	public void MoveCitizens(System.Action callback)
	{
		if (gameManager.CurrentActionCard.AssassinsAP <= 0)
		{
			callback.Invoke();
			return;
		}

		// Stored so the recursive MoveSingleCitizen can end the chain, since it takes no
		// parameters.
		activeCallback = callback;

		MoveSingleCitizen();
	}
	
	/**
	 * 2 - Searches all good possible assassins with knights next to them, the possible blocking/kill tiles and then tries hit the king with one assassin.
	 */
	public void TryHitKing(System.Action callback)
	{
		availableActions.Clear();

		var potentialAssassins = board.GetAssassins();
		
		if (!gameManager.IsAllAssassinsRevealed())
		{
			potentialAssassins.AddRange(board.GetCitizens());
		}	
		
		foreach (var potentialAssassin in potentialAssassins)
		{
			// Each candidate adds at most one hit option, either from beside the king or after
			// moving next to it.
			CanHitKing(potentialAssassin);
		}
		
		if (availableActions.Count > 0 && ShouldDoAction(hitKingProbability))
		{
			var orderedActions = availableActions.OrderBy(action => action.Cost);
			// After a hit, the whole search repeats with the same callback, so hits keep coming
			// while options exist and each probability roll passes. The first failure falls
			// through to the king-targeted double kill.
			DoAction(orderedActions.First(), () => TryHitKing(callback));
		}
		else
		{
			TryDoubleAssassination(callback, true);
		}
	}

	private void DoAllActions()
	{
		if (availableActions.Count > 0)
		{
			// Takes actions from the front so the double kill runs in its stored order.
			// OnActionFinished continues the same chain.
			var actionData = availableActions[0];
			availableActions.RemoveAt(0);
			DoAction(actionData, OnActionFinished);
		}
		else
		{
			activeCallback();
		}
	}

	private void OnActionFinished()
	{
		if (availableActions.Count > 0)
		{
			var actionData = availableActions[0];
			availableActions.RemoveAt(0);
			DoAction(actionData, OnActionFinished);
		}
		else
		{
			activeCallback();
		}
	}

	private void CallbackLocal()
	{
		
	}
	
	private void DoAction(ActionData action, System.Action callback)
	{
		if (action.ActionType == ActionsRules.EActionType.HitKing)
		{			
			gameManager.SwitchToAssassin(action.Assassin);

			if (!action.Assassin.IsAssassin)
			{
				// An unrevealed candidate is revealed first. Then this same action runs again from
				// the start once the reveal callback fires.
				gameManager.DoRevealAssassinAI(action.Assassin, () => DoAction(action, callback));
			}
			else if (action.TargetTile != null)
			{
				aiLogger.LogMovement(action.Assassin.CharacterType, action.Assassin.tile.GetCoord(), action.TargetTile.GetCoord());
				
				// The move finishes before the strike, so the attack starts from the stored target
				// tile.
				gameManager.MakeAIMove(action.Assassin, action.TargetTile,
					() => 
					{
						if (action.TargetCharacter != null)
						{
							aiLogger.LogHitKing(action.Assassin.tile.GetCoord(), action.TargetCharacter.tile.GetCoord());
							gameManager.DoAttackAI(action.Assassin, action.TargetCharacter, callback);
						}
						else
						{
							callback.Invoke();
						}
					});
			}
			else
			{
				// A null TargetTile means the assassin already stands beside the king and strikes
				// without moving.
				if (action.TargetCharacter != null)
				{
					aiLogger.LogHitKing(action.Assassin.tile.GetCoord(), action.TargetCharacter.tile.GetCoord());
					gameManager.DoAttackAI(action.Assassin, action.TargetCharacter, callback);
				}
				else
				{
					callback.Invoke();
				}
			}
		}
		else if (action.ActionType == ActionsRules.EActionType.RevealAndKill ||
		         action.ActionType == ActionsRules.EActionType.Kill)
		{
			gameManager.SwitchToAssassin(action.Assassin);

			if (!action.Assassin.IsAssassin)
			{
				gameManager.DoRevealAssassinAI(action.Assassin, () => DoAction(action, callback));
			}
			else if (action.TargetTile != null)
			{
				aiLogger.LogMovement(action.Assassin.CharacterType, action.Assassin.tile.GetCoord(), action.TargetTile.GetCoord());
				
				gameManager.MakeAIMove(action.Assassin, action.TargetTile,
					() => 
					{
						if (action.TargetCharacter != null)
						{
							aiLogger.LogKill(false, action.Assassin.tile.GetCoord(), action.TargetCharacter.tile.GetCoord());
							gameManager.DoAttackAI(action.Assassin, action.TargetCharacter, callback);
						}
						else
						{
							callback.Invoke();
						}
					});
			}
			else
			{
				if (action.TargetCharacter != null)
				{
					aiLogger.LogKill(false, action.Assassin.tile.GetCoord(), action.TargetCharacter.tile.GetCoord());
					gameManager.DoAttackAI(action.Assassin, action.TargetCharacter, callback);
				}
				else
				{
					callback.Invoke();
				}
			}
		}
	}

	private void CanHitKing(CitizenScript potentialAssassin)
	{
		var isCitizen = potentialAssassin.IsCitizen;
        if (isCitizen)
        { 
        	potentialAssassin.MakeCharacterHiddenAssassin();
        }
        
		if (CanHitKingNextTo(potentialAssassin))
		{
			if (isCitizen)
			{
				potentialAssassin.MakeCitizen();
			}
			
			return;
		}
        
		// The fallback: the assassin moves onto an empty tile around the king and then strikes.
		var tiles = board.GetAllEmptyTilesAroundCharacter(board.GetKing());

		if (tiles.Count > 0)
		{
			var min = 99;
			BaseTileScript targetTile = null;
			
			foreach (var tile in tiles)
			{
				//this check runs the same A* and see if it is possible to reach. if not null, it means it's possible
				if (CanReachTile(potentialAssassin, tile))
				{
					// Read directly after CanReachTile because it returns the cost of the path
					// that call just found.
					var cost = gameManager.GetActivePathCost();
					
					if (cost < min)
					{
						min = cost;
						targetTile = tile;
					}
				}
			}

			// The two extra points cover the strike, in line with the cost of 2 used when hitting
			// from an adjacent tile. If no tile was reachable, min stays 99 and targetTile stays
			// null.
			if (min + 2 <= gameManager.GetAvailablePointsForPlayer(potentialAssassin))
			{
				var data = new ActionData
				{
					Assassin = potentialAssassin,
					Cost = min + 2,
					ActionType = ActionsRules.EActionType.HitKing,
					TargetTile = targetTile,
					TargetCharacter = board.GetKing()
				};
				
				availableActions.Add(data);
				
				if (isCitizen)
				{
					potentialAssassin.MakeCitizen();
				}

				return;
			}

			if (isCitizen)
			{
				potentialAssassin.MakeCitizen();
			}
		}
		else
		{
			if (isCitizen)
			{
				potentialAssassin.MakeCitizen();
			}
		}
	}
	
	private bool CanHitKingNextTo(CitizenScript assassin)
	{
		if (CanHitKingFromAnySide(assassin))
		{
			var data = new ActionData
			{
				Assassin = assassin,
				Cost = 2,
				ActionType = ActionsRules.EActionType.HitKing,
				TargetTile = null,
				TargetCharacter = board.GetKing()
			};
			
			availableActions.Add(data);

			return true;
		}

		return false;
	}

	private bool CanHitKingFromAnySide(CitizenScript assassin)
	{
		return CanHitKingNextToSide(assassin, ActionsRules.EPushDirection.Down) || 
		       CanHitKingNextToSide(assassin, ActionsRules.EPushDirection.Left) || 
		       CanHitKingNextToSide(assassin, ActionsRules.EPushDirection.Right) || 
		       CanHitKingNextToSide(assassin, ActionsRules.EPushDirection.Up);
	}

	private bool CanHitKingNextToSide(CitizenScript assassin, ActionsRules.EPushDirection direction)
	{
		// This overload takes no tile, so it checks from the assassin's current position.
		return (gameManager.GetAvailableActions(assassin, direction, -1) & ActionsRules.EActionType.HitKing) != 0;
	}

	private bool CanReachTile(CitizenScript citizen, BaseTileScript target)
	{
		var takenPath = gameManager.TryGetMovePath(citizen.tile, target, citizen);

		if (takenPath.Count > 0)
		{
			return true;
		}
		
		return false;
	}
	
	public void OnGameQuit()
	{
		this.GetComponent<BehaviorTree>().enabled = false;
	}

	private bool ShouldDoAction(float probability)
	{
		// Random.value lies between 0 and 1 inclusive. For example, a probability of 0.7 passes
		// about 70% of the time, and 1 or more always passes.
		var randomValue = UnityEngine.Random.value;
		
		return randomValue <= probability;
	}

	public void OnArrestCitizen(CitizenScript citizen, int turnNum)
	{
		// A higher captureAssassinProbability makes an arrested citizen more often switch to an
		// assassin.
		if (ShouldDoAction(captureAssassinProbability))
		{
			gameManager.SwitchToAssassin(citizen);
		}
		else
		{
			gameManager.TryToSwitchToCitizen(citizen);
		}
	}

	public void IncreaseDifficultyLevel()
	{
		// For example, 0.6 becomes 0.63, then the value is clamped to the serialized bounds and
		// saved under the key Init reads.
		doubleKillProbability += 0.03f;
		doubleKillProbability = Mathf.Clamp(doubleKillProbability, minDoubleKillProbability, maxDoubleKillProbability);
		PlayerPrefs.SetFloat("aiDoubleKillProb", doubleKillProbability);
		
		hitKingProbability += 0.03f;
		hitKingProbability = Mathf.Clamp(hitKingProbability, minHitKingProbability, maxHitKingProbability);
		PlayerPrefs.SetFloat("aiHitKingProb", hitKingProbability);
		
		// Lowering the capture probability makes arrests less often land on an assassin, which
		// favours the AI.
		captureAssassinProbability -= 0.03f;
		captureAssassinProbability = Mathf.Clamp(captureAssassinProbability, minCaptureAssassinProbability, maxCaptureAssassinProbability);
		PlayerPrefs.SetFloat("aiCaptureIsAssassin", captureAssassinProbability);
	}

	public void DecreaseDifficultyLevel()
	{
		// The decrease steps are 0.05, larger than the 0.03 increase steps, so an increase
		// followed by a decrease leaves each probability lower than before, unless the clamp stops
		// it.
		doubleKillProbability -= 0.05f;
		doubleKillProbability = Mathf.Clamp(doubleKillProbability, minDoubleKillProbability, maxDoubleKillProbability);
		PlayerPrefs.SetFloat("aiDoubleKillProb", doubleKillProbability);
		
		hitKingProbability -= 0.05f;
		hitKingProbability = Mathf.Clamp(hitKingProbability, minHitKingProbability, maxHitKingProbability);
		PlayerPrefs.SetFloat("aiHitKingProb", hitKingProbability);
		
		captureAssassinProbability += 0.05f;
		captureAssassinProbability = Mathf.Clamp(captureAssassinProbability, minCaptureAssassinProbability, maxCaptureAssassinProbability);
		PlayerPrefs.SetFloat("aiCaptureIsAssassin", captureAssassinProbability);
	}
}
