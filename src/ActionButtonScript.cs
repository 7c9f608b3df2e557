/*
 * A screen-space button that tracks a board tile. Show stores the tile, its character and a world
 * anchor, and Update projects that anchor through the main camera each frame. A first click plays
 * a sound, shows the confirm control and reports the button through onChooseAction. Confirming
 * fires the target, push and no-target callbacks in that order and then clears all three, so
 * callers must assign them again before the next confirmation.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ActionButtonScript : MonoBehaviour {
	public Action<BaseCharacterScript> onClickWithTarget = (a) => { };
	public Action<BaseCharacterScript, ActionsRules.EPushDirection> onPushAction = (a, b) => { };
	public Action onClickNoTarget = () => { };
	public Action<ActionButtonScript> onChooseAction = (a) => { };

    protected BaseTileScript targetTile;
    protected bool isVisible;

    public ActionsRules.EPushDirection Direction;

    [SerializeField]
    private GameObject confirmButton;
	[SerializeField]
	protected Text costLabel;
    [SerializeField]
    protected AudioClip clickSound;
	protected float secondButtonOffset;
    public DynamicArrow PushingArrow;

	protected virtual void Start() {
        // Scales with screen size against an 800-pixel height; aspect times height is the width,
        // so a 1600x900 screen gives 1600/800*50 = 100 pixels.
        secondButtonOffset = Camera.main.aspect * Screen.height / 800f * 50;
    }

	protected BaseCharacterScript targetCharacter;

	protected Vector3 targetPosition3D;

	protected bool second; 

	public void Show(BaseTileScript tile, bool onCharacter, bool isSecond) {
	    gameObject.SetActive(true);
        confirmButton.SetActive(false);
        targetTile = tile;
		isVisible = true;
		targetCharacter = tile.Character;
		second = isSecond;
		targetPosition3D = targetTile.transform.position;
		// Raises the anchor one world unit so the button sits above a character rather than on the
		// tile.
		if (onCharacter)
			targetPosition3D.y++;
		// Positions the button right away, so it does not show at its old spot for a frame before
		// Update runs.
		Update();
	}

    public void Hide() {
        confirmButton.SetActive(false);
        gameObject.SetActive(false);
        isVisible = false;
    }

    public void SetCost(int cost) {
        costLabel.text = cost.ToString();
    }

    protected virtual void Update() {
	    if (targetTile != null && isVisible && Camera.main != null) 
        {
	        var targetPos = Camera.main.WorldToScreenPoint(targetPosition3D);
	        // A second button on the same tile is raised so the two do not overlap.
	        if (second) 
                targetPos.y += secondButtonOffset;
	        transform.position = targetPos;
	    }
	}

	public void OnClick() {
        AudioManager.instance.PlaySingle(clickSound, 1, 1);
        confirmButton.SetActive(true);
        if (onChooseAction != null)
            onChooseAction(this);
    }

	public void OnActionConfirmed() {
        confirmButton.SetActive(false);
		if (onClickWithTarget != null) {
			onClickWithTarget(targetCharacter);
        }
        if (onPushAction != null) {
            onPushAction(targetCharacter, Direction);
        }
        if (onClickNoTarget != null) {
            onClickNoTarget();
        }

        // Cleared after firing, so a repeated confirm does nothing until new callbacks are set;
        // the null checks above then skip them.
        onClickNoTarget = null;
        onClickWithTarget = null;
        onPushAction = null;
    }   
}
