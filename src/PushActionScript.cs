/*
 * Animates a push in which a knight shoves a chain of citizens one tile in a direction, and
 * reports back once every participant has finished moving. DoAction puts the knight and the
 * citizens into a shared pending list and starts a delayed BePushed coroutine for each citizen,
 * then starts the knight's own move. Each coroutine's finish callback removes its character from
 * the list, and the stored callback fires when the list is empty. Start must run before DoAction
 * because it creates the list, and each call overwrites the list and callback, so only one push is
 * tracked at a time.
 */
using AsmodeeNet.Network.BaseServices.DTO;
using KingAssassinsDTO;
using System.Collections.Generic;
using UnityEngine;

public class PushActionScript : MonoBehaviour
{
	/*** External references ***/
	public GridScript Grid;

	/*** Callbacks ***/
	public System.Action OnActionCompleted;

	/*** Internal & cached ***/
	private List<BaseCharacterScript> pushingCharacters;

	/// <summary>
	/// Each citizen further down the chain starts this much later than the one before, so the push
	/// ripples outward.
	/// </summary>
	private const float BE_PUSHED_DELAY = 0.4f;
	/// <summary>
	/// Added when the chain steps up onto a roof relative to the previous character; the from-roof
	/// value below is added when it steps down instead.
	/// </summary>
	private const float BE_PUSHED_ON_ROOF_EXTRA_DELAY = 0.35f;
	private const float BE_PUSHED_FROM_ROOF_EXTRA_DELAY = 1.2f;
	
	public void Start ()
	{
		pushingCharacters = new List<BaseCharacterScript> ();
	}

	public void DoAction (BaseCharacterScript knight, List<BaseCharacterScript> citizensToPush, ActionsRules.EPushDirection direction, float offsetY, System.Action callback)
	{
		// Clearing drops anything left from an earlier push so completion is counted only for this
		// one.
		pushingCharacters.Clear ();
		// Adding a knight doesn't meen he is moving, just that he is part of the action. Depending on the circumstance, he might or might not move.
		pushingCharacters.Add (knight);
		pushingCharacters.AddRange (citizensToPush);

		// Stored before any coroutine starts, because a move that finishes without yielding would
		// otherwise report completion before a callback exists.
		OnActionCompleted = callback;

		// Pushing characters first
		PushCitizens (citizensToPush, direction, offsetY, knight.tile.IsRoof);

        // Finally move the knight
        BaseTileScript nextTile = Grid.GetNextTileByDirection(knight.tile, direction);
        StartCoroutine (knight.PushingMove (nextTile, offsetY, () => OnCharacterFinishMoving (knight)));
    }

	void PushCitizens(List<BaseCharacterScript> citizensToPush, ActionsRules.EPushDirection direction, float offsetY, bool knightOnRoof)
	{
		// Roof tracking starts from the knight's tile, so the first citizen gets an extra delay if
		// its roof level differs from the knight's.
		bool tileOfCurrentCitizenToPushIsOnTheRoof = knightOnRoof;
		float delay = 0f;
		BaseTileScript nextTile;
		foreach (BaseCharacterScript citizen in citizensToPush)
		{
            nextTile = Grid.GetNextTileByDirection(citizen.tile, direction);

            // Delay never resets, so it accumulates: three ground-level citizens behind a
            // ground-level knight wait 0.4, 0.8 and 1.2 s; if the second and third are on a roof,
            // they wait 0.4, 1.15 (0.8 + 0.35) and 1.55 s.
            delay += BE_PUSHED_DELAY;

			if (citizen.tile.IsRoof != tileOfCurrentCitizenToPushIsOnTheRoof)
			{
				delay += citizen.tile.IsRoof ? BE_PUSHED_ON_ROOF_EXTRA_DELAY : BE_PUSHED_FROM_ROOF_EXTRA_DELAY;
			}
			tileOfCurrentCitizenToPushIsOnTheRoof = citizen.tile.IsRoof;

			// Shove the citizen
			StartCoroutine (citizen.BePushed(nextTile, offsetY, delay, () => OnCharacterFinishMoving (citizen)));
		}
	}

	private void OnCharacterFinishMoving (BaseCharacterScript character)
	{
		pushingCharacters.Remove (character);

		// With no citizens, only the knight's own move is awaited before completion fires.
		if (pushingCharacters.Count == 0) {
			OnPushActionCompleted ();
		}
	}

	private void OnPushActionCompleted()
	{
		OnActionCompleted ();
	}
}
