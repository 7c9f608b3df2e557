/*
 * Owns the action buttons and picks one for each requested action type. ShowButton maps a type
 * either to a single dedicated button (move, climb, reveal, hit king, kill king, enter castle) or
 * to the next button from a cyclic pool (arrest, attack, push). It shows that button on the tile,
 * sets its cost and wires it so that choosing it hides the others and confirming hides them all.
 * HideAllButtons also resets the pool cursors, so the next round starts again at index zero. Start
 * must run before either hide method, since it builds the list both walk.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActionButtonsController : MonoBehaviour {
	
    [SerializeField]
    private ActionButtonScript moveButton, climbButton;
    [SerializeField]
    private ActionButtonScript[] arrestButtons;
    [SerializeField]
    private ActionButtonScript[] attackButtons;
    [SerializeField]
    private ActionButtonScript hitKingButton, killKingButton;
    [SerializeField]
    private ActionButtonScript[] pushButtons;

    [SerializeField]
    private ActionButtonScript revealButton;
    [SerializeField]
    private ActionButtonScript enterCastleButton;

    /// <summary>
    /// Every managed button, single and pooled; built in Start and walked by both hide methods.
    /// </summary>
    List<ActionButtonScript> allButtons;

    /// <summary>
    /// Next index to use in each pool; each wraps to 0 after its last element and is reset by
    /// HideAllButtons.
    /// </summary>
    private int currentArrestButtonIndex;
    private int currentPushButtonIndex;
    private int currentAttackButtonIndex;

    // Use this for initialization
    private void Start () {
        currentArrestButtonIndex = 0;
        currentAttackButtonIndex = 0;
        currentPushButtonIndex = 0;
        allButtons = new List<ActionButtonScript>() {
            enterCastleButton, killKingButton, hitKingButton, climbButton, moveButton, revealButton
        };
        allButtons.AddRange(arrestButtons);
        allButtons.AddRange(attackButtons);
        allButtons.AddRange(pushButtons);
    }

    /// <summary>
    /// Cost is applied by ShowButton after this returns.
    /// </summary>
    public ActionButtonScript ShowMoveButton(BaseTileScript tile, int cost, bool onCharacter, bool isSecond)
    {
        moveButton.Show(tile, onCharacter, isSecond);
        return moveButton;
    }

    public ActionButtonScript ShowAttackButton(BaseTileScript tile, int cost,  bool onCharacter, bool isSecond) {
        // Takes the button at the cursor, then advances the cursor.
        var button = attackButtons[currentAttackButtonIndex++];
        button.Show(tile, onCharacter, isSecond);
        // Wraps the cursor: with 3 attack buttons, the third request takes index 2, the cursor
        // becomes 3, which is past the last index, so it goes back to 0 and a fourth request
        // reuses the first button.
        currentAttackButtonIndex = currentAttackButtonIndex > attackButtons.Length - 1 ? 0 : currentAttackButtonIndex;
        return button;
    }

    public ActionButtonScript ShowArrestButton(BaseTileScript tile, bool onCharacter, bool isSecond)
    {
        var button = arrestButtons[currentArrestButtonIndex++];
        button.Show(tile, onCharacter, isSecond);
        currentArrestButtonIndex = currentArrestButtonIndex > arrestButtons.Length - 1 ? 0 : currentArrestButtonIndex;
        return button;
    }

    public ActionButtonScript ShowPushButton(BaseTileScript tile, int cost, bool onCharacter, bool isSecond) {
        // All four push directions draw from this one pool; this method does not set the button's
        // Direction.
        var button = pushButtons[currentPushButtonIndex++];
        button.Show(tile, onCharacter, isSecond);
        currentPushButtonIndex = currentPushButtonIndex > pushButtons.Length - 1 ? 0 : currentPushButtonIndex;
        return button;
    }

    public ActionButtonScript ShowRevealButton(BaseTileScript tile, bool onCharacter, bool isSecond) {
        revealButton.Show(tile, onCharacter, isSecond);
        return revealButton;
    }

    public ActionButtonScript ShowClimbButton(BaseTileScript tile, bool onCharacter, bool isSecond) {
        climbButton.Show(tile, onCharacter, isSecond);
        return climbButton;
    }

	public ActionButtonScript ShowHitKingButton(BaseTileScript tile, bool onCharacter, bool isSecond) {
		hitKingButton.Show(tile, onCharacter, isSecond);
		return hitKingButton;
	}

	public ActionButtonScript ShowKillKingButton(BaseTileScript tile, bool onCharacter, bool isSecond) {
		killKingButton.Show(tile, onCharacter, isSecond);
		return killKingButton;
	}

	public ActionButtonScript ShowEnterCastleButton(BaseTileScript tile, bool onCharacter, bool isSecond) {
		enterCastleButton.Show(tile, onCharacter, isSecond);
		return enterCastleButton;
	}

	/// <summary>
	/// Reached through onChooseAction when a button is clicked, leaving that button alone on screen
	/// with its confirm control.
	/// </summary>
	public void HideAllExceptOne(ActionButtonScript buttonToStay) {
        foreach (var b in allButtons)
        {
            if (b != buttonToStay)
                b.Hide();
        }
    }

    public void HideAllButtons()
    {
        // Resets the cursors so the next batch of pooled buttons starts from each pool's first
        // element.
        currentArrestButtonIndex = 0;
        currentAttackButtonIndex = 0;
        currentPushButtonIndex = 0;
        foreach (var b in allButtons) {
            b.Hide();
        }
    }

    public ActionButtonScript ShowButton(ActionsRules.EActionType actionType, BaseTileScript tile, int cost, bool onCharacter, bool isSecond) {
        ActionButtonScript button = null;
        // A type with no case leaves button null, and null is returned with no cost or callbacks
        // set.
        switch (actionType) {
            case ActionsRules.EActionType.Arrest:
                button = ShowArrestButton(tile, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.EnterCastle:
                button = ShowEnterCastleButton(tile, onCharacter, isSecond);
            break;
			case ActionsRules.EActionType.HitKing:
				button = ShowHitKingButton(tile, onCharacter, isSecond);
				break;
			case ActionsRules.EActionType.KillKing:
				button = ShowKillKingButton(tile, onCharacter, isSecond);
				break;
			case ActionsRules.EActionType.Kill:
                button = ShowAttackButton(tile, cost, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.RevealAssassin:
                button = ShowRevealButton(tile, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.PushDown:
                button = ShowPushButton(tile, cost, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.PushLeft:
                button = ShowPushButton(tile, cost, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.PushRight:
                button = ShowPushButton(tile, cost, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.PushUp:
                button = ShowPushButton(tile, cost, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.Move:
                button = ShowMoveButton(tile, cost, onCharacter, isSecond);
            break;
            case ActionsRules.EActionType.Climb:
                button = ShowClimbButton(tile, onCharacter, isSecond);
            break;
        }

        // Overwrites onClickNoTarget and onChooseAction on every call, so confirming any shown
        // button hides the whole set; the target and push callbacks are left for the caller to set
        // on the returned button.
        if (button != null) {
            button.SetCost(cost);
            button.onClickNoTarget = HideAllButtons;
            button.onChooseAction = HideAllExceptOne;
        }
        return button;

    }
}
