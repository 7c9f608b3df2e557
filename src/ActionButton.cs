using UnityEngine;

/// <summary>
/// An action token placed on a board tile: the piece it acts on and the kind of action.
/// </summary>
public class ActionButton : MonoBehaviour
{
    public BaseCharacterScript Character { get; set; }
    public ActionsRules.EActionType ActionType { get; set; }
}
