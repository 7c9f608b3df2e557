/*
 * Records one game move as plain data. Each static Create overload sets the action type plus only
 * the fields that kind of move needs, and leaves the rest at their defaults. Characters and tiles
 * are stored as board coordinates. GetCharacter, GetTargetTile and GetAffectedCharacter look them
 * up again on a BoardController when a caller needs the objects.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameAction
{
    public ActionsRules.EActionType ActionType { get; private set; }
    public ActionsRules.EPushDirection Direction { get; private set; }
    public int ActionCardID { get; private set; }
    /// <summary>
    /// IsCitizensIds and Cost are public fields that no Create overload sets; callers assign them
    /// after creation.
    /// </summary>
    public bool IsCitizensIds;
    public int KingStartPosition;
    public int Cost;
    public List<int> ListIds { get; private set; }
    public List<Vector2> ListPosition { get; private set; }


    /// <summary>
    /// These hold tile coordinates rather than object references. If a character moves after the
    /// action is built, the lookups return whatever stands at the stored position.
    /// </summary>
    private Vector2 characterPosition;
    private Vector2 targetPosition;
    private bool kingTurn;

    public GameAction()
    {
        // -1 marks "no king start position". The object initializers in the Create overloads run
        // this constructor too, so the value stays -1 unless it is set.
        KingStartPosition = -1;
    }

    /// <summary>
    /// _value goes to ActionCardID when isActionCard is true and to KingStartPosition otherwise.
    /// Example: Create(t, 3, true) gives ActionCardID 3 and KingStartPosition -1; Create(t, 3,
    /// false) gives KingStartPosition 3 and ActionCardID 0.
    /// </summary>
    public static GameAction Create(ActionsRules.EActionType _actionType, int _value, bool isActionCard)
    {
        var action = new GameAction();
        action.ActionType = _actionType;
        if(isActionCard == true)
        {
            action.ActionCardID = _value;
        } else
        {
            action.KingStartPosition = _value;
        }
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, List<Vector2> positions)
    {
        // Keeps the caller's list reference, so later changes to that list show in ListPosition;
        // the ids overload below does the same with ListIds.
        var action = new GameAction { ActionType = _actionType, ListPosition = positions };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, List<int> ids)
    {
        var action = new GameAction { ActionType = _actionType, ListIds = ids };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, bool _kingTurn)
    {
        var action = new GameAction { ActionType = _actionType, kingTurn = _kingTurn };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, BaseCharacterScript _character, BaseTileScript _targetTile)
    {
        // Reads both coordinates now, through the character's current tile; a character whose tile
        // is null throws here.
        var action = new GameAction { ActionType = _actionType, characterPosition = _character.tile.GetCoord(), targetPosition = _targetTile.GetCoord() };
        return action;
    }


    public static GameAction Create(ActionsRules.EActionType _actionType, BaseCharacterScript _character, BaseCharacterScript _affectedCharacter)
    {
        var action = new GameAction { ActionType = _actionType, characterPosition = _character.tile.GetCoord(), targetPosition = _affectedCharacter.tile.GetCoord() };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, Vector2 _characterPosition, Vector2 _affectedCharacterPosition)
    {
        var action = new GameAction { ActionType = _actionType, characterPosition = _characterPosition, targetPosition = _affectedCharacterPosition };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, Vector2 _characterPosition, ActionsRules.EPushDirection _direction)
    {
        var action = new GameAction { ActionType = _actionType, characterPosition = _characterPosition, Direction = _direction };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, BaseCharacterScript _character, ActionsRules.EPushDirection _direction)
    {
        var action = new GameAction { ActionType = _actionType, characterPosition = _character.tile.GetCoord(), Direction = _direction };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, BaseCharacterScript _character)
    {
        var action = new GameAction { ActionType = _actionType, characterPosition = _character.tile.GetCoord() };
        return action;
    }

    public static GameAction Create(ActionsRules.EActionType _actionType, Vector2 _characterPosition)
    {
        var action = new GameAction { ActionType = _actionType, characterPosition = _characterPosition };
        return action;
    }

    public BaseCharacterScript GetCharacter(BoardController board)
    {
        // Looks up the tile at characterPosition and returns its occupant. If no character
        // position was set, the lookup uses the default Vector2 (0,0).
        return board.Grid.GetTile(characterPosition).Character;
    }

    public BaseTileScript GetTargetTile(BoardController board)
    {
        return board.Grid.GetTile(targetPosition);
    }

    public BaseCharacterScript GetAffectedCharacter(BoardController board)
    {
        // Uses the same targetPosition as GetTargetTile and returns the character standing on that
        // tile.
        return board.Grid.GetTile(targetPosition).Character;
    }
}
