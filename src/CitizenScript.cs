/*
 * A citizen that may secretly be an assassin: it holds a citizen model and an assassin model, and
 * a set of markers, one of which, chosen by index, can show while the assassin is hidden. The
 * animated reveal runs RevealAssassin, then AnimateRevealing, then OnRevealAnimFinished.
 * RevealAssassinInstant reaches the same state at once. Both point the base class's animator,
 * animationController and walkSpeed at the assassin model and swap the jump and pushed sounds.
 * characterType moves between Citizen, HiddenAssassin and Assassin.
 */
using UnityEngine;
using System.Collections;
using DG.Tweening;

public sealed class CitizenScript : BaseCharacterScript {
    [SerializeField] GameObject[] assassinMarker = null;
    [SerializeField] GameObject citizen = null;
    [SerializeField] GameObject assassin = null;
	[SerializeField] float assassinWalkSpeed;
    public int CitizenId;

    [SerializeField] 
	AudioClip jumpAssassinSfx;

	[SerializeField] 
	AudioClip pushedAssassinSfx;

    int activeMarkerNum;

    bool isRevealed;
    public bool IsRevealed {
        get { return isRevealed; }
    }

	/// <summary>
	/// Gates ShowAssassinMarker; ActivateMarkers sets it even when it changes no visibility.
	/// </summary>
	bool canShowMarker;

    protected override void Start()
    {
        isRevealed = false;
        base.Start();
    }

    public void ActivateMarkers(bool showMarkers, bool forceShow = false)
    {
		canShowMarker = showMarkers;
		// Without forceShow only the flag changes, and visibility follows at the next selection
		// change.
		if (!forceShow) {
			return;
		}

		if (showMarkers)
        {
            ShowAssassinMarker();
        }
        else{
            HideAssassinMarker();
        }
    }

    //===============================================================================================

    public override void ToggleSelection()
    {
        base.ToggleSelection();
        // The marker comes back once a hidden assassin ends up unselected.
        if (!IsSelected && IsHiddenAssassin)
        {
            ShowAssassinMarker();
        }
    }

    public override void Select()
    {
        base.Select();
    }

    public override void Deselect()
    {
        if (IsHiddenAssassin)
        {
            ShowAssassinMarker();
        }
        base.Deselect();
    }
        
    //===============================================================================================

    public void ShowAssassinMarker() {
		if (canShowMarker) {
			// Once revealed, this hides the marker at the active index instead of showing it.
			this.assassinMarker[activeMarkerNum].SetActive(!isRevealed);
		}
    }

    public void HideAssassinMarker() {
        foreach(GameObject marker in assassinMarker) {
            marker.SetActive(false);
        }
    }

    public void SetActiveMarker(int val)
    {
        this.activeMarkerNum = val;
    }


    // REVEAL
    public void RevealAssassin(System.Action callback) {
        LaunchSmoke();
        // Deselect can show the marker again; HideAssassinMarker below hides it afterwards.
        Deselect();
        activeActionCallback = callback;
        animator.SetTrigger("reveal");
        animationController.onAnimationFinished = AnimateRevealing;
        HideAssassinMarker();
		isRevealed = true;

		jumpSfx = jumpAssassinSfx;
		pushedSfx = pushedAssassinSfx;

        // Fallback: if the assassin model is still inactive 0.5 s later, the swap is forced
        // without waiting for the finish event.
        StartCoroutine(RevealAnimMakeSure());
    }

    IEnumerator RevealAnimMakeSure()
    {
        yield return new WaitForSeconds(0.5f);
        if (assassin.activeSelf == false)
        {
            AnimateRevealing();
        }
    }

    void AnimateRevealing()
    {
        assassin.SetActive(true);
        citizen.SetActive(false);
        // From here on, base-class animation and sound hooks act on the assassin model's
        // components.
        animator = assassin.GetComponent<Animator>();
		walkSpeed = assassinWalkSpeed;
		animationController = assassin.GetComponent<BaseAnimationController>();
		animationController.onLaunchSmoke = LaunchSmoke;
		animationController.onPlaySound = PlaySfx;
		animationController.onAnimationFinished = OnRevealAnimFinished;

        animator.SetTrigger("reveal");

    }

    void OnRevealAnimFinished()
    {
        // The type becomes Assassin only after the assassin model's reveal animation, and the
        // character is reattached to its tile.
        characterType = ECharacterType.Assassin;
        tile.Character = this;
        if (activeActionCallback != null)
        {
            activeActionCallback();
        }
    }

    // HIDING

    void ShowAssassin()
    {
        assassin.SetActive(true);
        citizen.SetActive(false);
    }

    public IEnumerator HideAssassinWithSmoke()
    {
        // Smoke plays only when the assassin model is visible; after 0.25 s the citizen model is
        // shown either way.
        if (assassin.activeSelf == true)
        {
            LaunchSmoke();
        }
        yield return new WaitForSeconds(0.25f);
        assassin.SetActive(false);
        citizen.SetActive(true);
    }

    public void HideAssassin()
    {
        assassin.SetActive(false);
        citizen.SetActive(true);
    }

    public void MarkAsAssassin() {
        characterType = ECharacterType.HiddenAssassin;
    }

    public void ToggleAssassin()
    {
        // A revealed Assassin is not a HiddenAssassin, so toggling it gives HiddenAssassin with
        // the assassin model shown.
        if (IsHiddenAssassin)
        {
            characterType = ECharacterType.Citizen;
            HideAssassin();
        }
        else
        {
            characterType = ECharacterType.HiddenAssassin;
            ShowAssassin();
        }
    }

    //========================================================================================

    public void RevealAssassinInstant()
    {
        // Same end state as the animated reveal, but with no animation or callback and no
        // reassignment of tile.Character.
        ShowAssassin();
        HideAssassinMarker();
        animator = assassin.GetComponent<Animator>();
		walkSpeed = assassinWalkSpeed;
		animationController = assassin.GetComponent<BaseAnimationController>();
		animationController.onLaunchSmoke = LaunchSmoke;
		animationController.onPlaySound = PlaySfx;
		characterType = ECharacterType.Assassin;
		isRevealed = true;
		jumpSfx = jumpAssassinSfx;
		pushedSfx = pushedAssassinSfx;
    }

    //========================================================================

	public IEnumerator MoveBack(BaseTileScript destTile, float offsetY, float delay, System.Action callback)
	{
		// Faces opposite to the direction of travel before the delay, then plays "push", or
		// "down_push" across levels, and eases in and out over MOVE_DURATION. The tile is cleared
		// and nextTile set right after the tween starts, before OnComplete; callback is required
		// here.
		RotateOppositeToTile (destTile);

        yield return new WaitForSeconds(delay);

		string animTriggerName = "push";
	
		if (this.tile.IsRoof != destTile.IsRoof) {
			animTriggerName = "down_push";
        }

		if (animator) {
			animator.SetTrigger(animTriggerName);
		}

        transform.DOMove(destTile.transform.position + new Vector3(0, offsetY, 0), MOVE_DURATION).SetEase(Ease.InOutSine)
        .OnComplete(() => {
			OnMoveCompleteInternal();
			callback();
		});
		this.tile.Character = null;
        nextTile = destTile;
	}

	public void MakeCitizen() {
		characterType = ECharacterType.Citizen;
	}
}
