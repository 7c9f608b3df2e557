/*
 * Tracks the king piece's wounded and alive state, plays its hit or death animation, and switches
 * three token objects that show whether it is wounded, standing on a castle gate, or both. Hit
 * stores a callback that OnHitAnimFinished runs after refreshing the tokens. Moving clears the
 * castle flag, and OnMoveCompleteInternal sets it again when the final tile is a castle gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class KingScript : BaseCharacterScript
{
	private bool wounded;

	/// <summary>
	/// Read and cleared by Start, which then begins the king wounded; Hit, HitInstant and
	/// MakeHimSuffer set it.
	/// </summary>
	private bool beWoundedOnStart;

	private bool alive;

	[SerializeField]
	private GameObject woundedToken;

	[SerializeField]
	private GameObject enterCastleToken;

	[SerializeField]
	private GameObject castleAndWoundedToken;

	[SerializeField]
	private Vector3 topTokenPosition;

	[SerializeField]
	private Vector3 bottomTokenPosition;

	[SerializeField]
	private AudioClip woundedWalkSfx;

	[SerializeField]
	private AudioClip dieSfx;

	private bool canEnterCastle;

	public bool IsWounded
	{
		get
		{
			return this.wounded;
		}
	}

	public bool IsAlive
	{
		get
		{
			return this.alive;
		}
	}

	protected override string StopAnimTriggerName
	{
		get
		{
			return (!this.wounded) ? "stop" : "stopWounded";
		}
	}

	private void Start()
	{
		this.alive = true;
		this.wounded = false;
		this.canEnterCastle = false;
		if (this.beWoundedOnStart)
		{
			this.wounded = true;
			this.beWoundedOnStart = false;
			this.UpdateDisplayWoundedToken();
		}
		base.Start();
	}

	public void Hit(Action callback)
	{
		this.activeActionCallback = callback;
		this.animationController.onAnimationFinished = this.OnHitAnimFinished;
		// The first hit only wounds; a hit on an already wounded king plays the death animation
		// and marks it not alive.
		if (this.wounded)
		{
			this.animator.SetTrigger("die");
			this.alive = false;
		}
		else
		{
			this.animator.SetTrigger("hit");
		}
		// The flags change at once, but the tokens refresh only in OnHitAnimFinished, once the
		// animation ends.
		this.beWoundedOnStart = true;
		this.wounded = true;
	}

	/// <summary>
	/// No animation and no death check here, so alive is left unchanged and no callback runs.
	/// </summary>
	public void HitInstant()
	{
		this.beWoundedOnStart = true;
		this.wounded = true;
		this.UpdateDisplayTokens(true);
	}

	private void OnHitAnimFinished()
	{
		this.UpdateDisplayTokens(true);
		if (this.activeActionCallback != null)
		{
			this.activeActionCallback();
		}
	}

	public void UpdateDisplayTokens(bool shouldDisplay)
	{
		if (shouldDisplay)
		{
			this.UpdateDisplayWoundedToken();
			this.UpdateDisplayCastleToken();
		}
		else
		{
			this.HideWoundedToken();
			this.HideCastleEntranceToken();
		}
	}

	private void UpdateDisplayWoundedToken()
	{
		this.woundedToken.SetActive(this.wounded && this.alive);
		// On a castle gate, the combined token replaces the plain wounded token.
		if (this.canEnterCastle)
		{
			this.woundedToken.SetActive(false);
			this.castleAndWoundedToken.SetActive(this.wounded && this.alive);
		}
	}

	public override IEnumerator MoveAlongPath(List<BaseTileScript> path, float offsetY, Action<BaseCharacterScript, BaseTileScript> UseMovementPoints, Action callback)
	{
		// The flag is cleared before moving, so no castle token shows during the walk.
		this.canEnterCastle = false;
		this.UpdateDisplayTokens(true);
		if (this.wounded)
		{
			AudioManager.instance.PlaySingleWithFadeOut(this.woundedWalkSfx, 1f, 1f, 1f);
		}
		yield return base.StartCoroutine(base.MoveAlongPath(path, offsetY, UseMovementPoints, callback));
		yield break;
	}

	private void HideWoundedToken()
	{
		this.woundedToken.SetActive(false);
		this.castleAndWoundedToken.SetActive(false);
	}

	private void HideCastleEntranceToken()
	{
		this.enterCastleToken.SetActive(false);
	}

	private void UpdateDisplayCastleToken()
	{
		if (this.wounded)
		{
			this.enterCastleToken.SetActive(false);
			// A dead king shows neither the combined token nor the wounded token.
			this.castleAndWoundedToken.SetActive(this.canEnterCastle && this.alive);
			this.woundedToken.SetActive(!this.canEnterCastle && this.alive);
		}
		else
		{
			this.enterCastleToken.SetActive(this.canEnterCastle);
		}
	}

	protected override void OnMoveCompleteInternal()
	{
		base.OnMoveCompleteInternal();
		// The flag is reset first, so it reflects only the tile where the move ended.
		this.canEnterCastle = false;
		if (this.tile.IsCastleGate)
		{
			this.canEnterCastle = true;
		}
		this.UpdateDisplayCastleToken();
	}

	public void MakeHimSuffer()
	{
		// Only the start flag is set; the refresh below still uses the current wounded value.
		this.beWoundedOnStart = true;
		this.UpdateDisplayWoundedToken();
	}

	protected override void PlaySfx(AudioManager.ESfxId sfxId)
	{
		if (sfxId == AudioManager.ESfxId.KingDie)
		{
			AudioManager.instance.PlaySingle(this.dieSfx, 1f, 1f);
		}
		else
		{
			base.PlaySfx(sfxId);
		}
	}
}
