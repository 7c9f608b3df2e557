/*
 * Drives a character standing on a board tile: facing neighbouring tiles, walking or climbing
 * along a path, and playing attack, death, escape, arrest, capture and push animations. Movement
 * methods clear the old tile's Character and later call OnMoveCompleteInternal, which moves tile
 * to nextTile and reattaches the character, so nextTile must be set first. Attack, Die,
 * EnterCastle and Captured store the caller's callback in activeActionCallback and point the
 * animation controller's onAnimationFinished at a handler that runs it; with no animator the
 * handler runs at once. Level steps use DOTween moves, climbs wait on the animator state, and
 * walking sound is looped through AudioManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class BaseCharacterScript : MonoBehaviour {
    /// <summary>
    /// HiddenAssassin counts as a citizen for IsCitizen but not for IsTrueCitizen; CitizenScript
    /// moves characters between Citizen, HiddenAssassin and Assassin at runtime.
    /// </summary>
    public enum ECharacterType {
        Citizen = 1,
		Knight = 2,
		King = 3,
		Assassin = 4,
        HiddenAssassin = 5
    }

	/// <summary>
	/// RotateByFacing maps these to a Y rotation of Down 0°, Right 90°, Up 180° and Left 270°.
	/// </summary>
	public enum EFacingDirection {
		Up = 0,
		Down,
		Left,
		Right
	}

	public BaseTileScript tile = null;
	protected BaseTileScript nextTile = null;
	[SerializeField] protected Animator animator		= null;
	[SerializeField] protected BaseAnimationController animationController;
	/// <summary>
	/// Played in Start from a random normalized time between 0 and 1, so characters begin at
	/// different points of the idle cycle.
	/// </summary>
	[SerializeField] private string idleAnimName;
    
	[SerializeField] private AudioClip walkSfx;
	[SerializeField] protected AudioClip jumpSfx;
	[SerializeField] private AudioClip attackSfx;
	[SerializeField] private AudioClip attackRoofSfx;
	[SerializeField] private AudioClip hurtSfx;
	[SerializeField] private AudioClip capturedSfx;
	[SerializeField] protected AudioClip pushedSfx;
	[SerializeField] private AudioClip poofSfx;
	[SerializeField] private float walkSfxPitch;

	/// <summary>
	/// Used as the animator speed while walking and as the divisor of MOVE_DURATION for each level
	/// step in MoveAlongPath.
	/// </summary>
	[SerializeField] protected float walkSpeed;

	[SerializeField] private ParticleSystem smokeEffect;

	public BaseTileScript AiPoi;

	[SerializeField] protected ECharacterType characterType;

	/// <summary>
	/// Set just before WaitForAnimFinished; climbs and pushes are not tweened, so the transform is
	/// snapped here once the animation ends.
	/// </summary>
	Vector3 targetPositionOnAnimCompleted;

	/// <summary>
	/// One slot shared by every animated action; starting a new action overwrites a callback that
	/// has not yet run.
	/// </summary>
	protected Action activeActionCallback;
	EFacingDirection facingDirection;

	/// <summary>
	/// Seconds per tile at walkSpeed 1; MoveToTile and CitizenScript.MoveBack use it unscaled.
	/// </summary>
	protected const float MOVE_DURATION = 1.08f;

    public bool IsAssassin {
        get { return characterType == ECharacterType.Assassin; }
    }

    public bool IsHiddenAssassin {
        get { return characterType == ECharacterType.HiddenAssassin; }
    }

    public bool IsTrueCitizen {
        get { return characterType == ECharacterType.Citizen; }
    }

    public bool IsCitizen {
        get { return characterType == ECharacterType.Citizen || characterType == ECharacterType.HiddenAssassin; }
    }

    public bool IsKnight {
        get { return characterType == ECharacterType.Knight; }
    }

	public bool IsKing {
		get { return characterType == ECharacterType.King; }
	}

	/// <summary>
	/// Reads through tile, which Die and OnCapturedAnimationFinished set to null.
	/// </summary>
	public bool IsSelected { get { return tile.IsSelected; } }

	public ECharacterType CharacterType { get { return characterType; } }


	/// <summary>
	/// Overriding it changes the trigger set when MoveAlongPath finishes.
	/// </summary>
	protected virtual string StopAnimTriggerName { get { return "stop"; } }

	// Use this for initialization
	protected virtual void Start () {
		// Replaces any serialized reference with the first BaseAnimationController found in this
		// object or its children; the hook assignments below need one to exist.
		animationController = GetComponentInChildren<BaseAnimationController>();

		if (animator == null) {
			animator = GetComponentInChildren<Animator>();
		}

		if (animator) {
			animator.Play(idleAnimName, 0, UnityEngine.Random.Range (0f, 1f));
		}

		animationController.onLaunchSmoke = LaunchSmoke;
		animationController.onPlaySound = PlaySfx;
	}

	/// <summary>
	/// Maps each sound id to this character's clip; ids without a case play nothing. jumpSfx and
	/// pushedSfx are protected so CitizenScript can swap them after a reveal.
	/// </summary>
	protected virtual void PlaySfx(AudioManager.ESfxId sfxId) {
		switch (sfxId) {
		case AudioManager.ESfxId.Jump:
			AudioManager.instance.PlaySingle(jumpSfx);
			break;
		case AudioManager.ESfxId.AttackNormal:
			AudioManager.instance.PlaySingle(attackSfx);
			break;
		case AudioManager.ESfxId.Hurt:
			AudioManager.instance.PlaySingle(hurtSfx);
			break;
		case AudioManager.ESfxId.Captured:
			AudioManager.instance.PlaySingle(capturedSfx);
			break;
		case AudioManager.ESfxId.Pushed:
			AudioManager.instance.PlaySingle(pushedSfx);
			break;
		case AudioManager.ESfxId.AttackFromRoof:
			AudioManager.instance.PlaySingle(attackRoofSfx);
			break;
		}
	}

	/// <summary>
	/// The transform turns by angle relative to its current rotation, but facingDirection comes
	/// from the angle value alone: 180 gives Up, 90 Right, 270 Left, and any other value, such as
	/// 45, gives Down.
	/// </summary>
	public void Rotate(float angle) {
		transform.Rotate(0, angle, 0);

		facingDirection = EFacingDirection.Down;
		if (angle == 180) {
			facingDirection = EFacingDirection.Up;
		} else if (angle == 90) {
			facingDirection = EFacingDirection.Right;
		} else if (angle == 270) {
			facingDirection = EFacingDirection.Left;
		}
	}

	public virtual void ToggleSelection() {
		tile.ToggleSelection();
	}

	public virtual void Select() {
		tile.SelectCharacter();
	}

	public virtual void Deselect() {
		// tile is null after Die or a capture, so the call is skipped then.
		if (tile != null)
			tile.Deselect();
	}

	protected void LaunchSmoke() {
		smokeEffect.Play();
		AudioManager.instance.PlaySingle(poofSfx);
	}


//===================================================================================

	public virtual IEnumerator MoveAlongPath(List<BaseTileScript> path, float offsetY, Action<BaseCharacterScript, BaseTileScript> useMovementPoints, Action callback) {
		// Steps through path one tile at a time, calling useMovementPoints with each tile before
		// moving onto it. A step between roof and ground plays a climb and snaps to the tile when
		// it ends; a level step tweens there. The character stays off every tile until
		// OnMoveCompleteInternal attaches it to the last path tile, and callback runs after that.
		this.tile.Character = null;
		// Tracks the looped walk sound, so consecutive level steps start it once; a climb stops it
		// and the next level step starts it again.
		bool sfxPlaying = false;

		for (int i = 0; i < path.Count; i++) {
			BaseTileScript nextTilePath = path[i];

			useMovementPoints(this, nextTilePath);

			animator.ResetTrigger ("stop");
			if (this.tile.IsRoof != nextTilePath.IsRoof) {
				// Snaps the rotation instead of tweening over 0.5 s, so the climb starts already
				// facing the target.
				RotateByMoveTile(nextTilePath, false);
				AudioManager.instance.StopPlaying();
				sfxPlaying = false;

				animator.ResetTrigger("walk");
				string animTriggerName = "walk";
				string animName;
				// tile still holds the origin tile here, since it is reassigned after the trigger,
				// so a roof origin means climbing down.
				if (tile.IsRoof) {
					animName = "ClimbDown";
					animTriggerName = "goDown";
					// Moves the character onto the lower tile at the point where the descent
					// animation invokes this hook; the hook stays assigned until BePushed clears
					// it or another climb down replaces it.
					animationController.onStartClimbDown = () => { transform.position = nextTilePath.transform.position + new Vector3(0, offsetY, 0); };
				} else {
					animName = "ClimbUp";
					animTriggerName = "climb";
				}
				animator.SetTrigger(animTriggerName);
				animator.speed = 1f;

				this.tile = nextTilePath;

				targetPositionOnAnimCompleted = nextTilePath.transform.position + new Vector3(0, offsetY, 0);
				yield return StartCoroutine(WaitForAnimFinished(animName, true));
			} else {
				RotateByMoveTile(nextTilePath, true);

				if (!sfxPlaying) {
					AudioManager.instance.PlayLooped(walkSfx, walkSfxPitch);
					sfxPlaying = true;
				}

				if (animator) {
					animator.SetTrigger("walk");
                    animator.speed = walkSpeed;
				}
				this.tile = nextTilePath;

				Vector3 destPosition = nextTilePath.transform.position + new Vector3(0, offsetY, 0);
				// Each level step lasts MOVE_DURATION / walkSpeed, e.g. 1.08 / 1.2 = 0.9 s.
				yield return transform.DOMove(destPosition, MOVE_DURATION / walkSpeed).SetEase(Ease.Linear).WaitForCompletion();
			}
			this.tile.Deselect();
		}

		// Clears every movement trigger so that none left over fires on a later transition, then
		// sets the stop trigger.
		AudioManager.instance.StopPlaying();
		if (animator) {
			animator.ResetTrigger("walk");
			animator.ResetTrigger("climb");
			animator.ResetTrigger("goDown");
			animator.SetTrigger(StopAnimTriggerName);
		}

		// With an empty path nextTile falls back to the current tile, so OnMoveCompleteInternal
		// reattaches the character where it stands.
		nextTile = tile;
		if (path.Count > 0) {
			nextTile = path[path.Count - 1];
        }
		OnMoveCompleteInternal();
		callback();
		yield return null;
	}

	IEnumerator WaitForAnimFinished(string animName, bool shouldTeleportToTarget) {
		// The 0.5 s pause gives the trigger time to move the animator into animName; the loop then
		// waits while that state plays with normalizedTime below 1, and exits at once if the
		// animator is in another state.
		yield return new WaitForSeconds(0.5f);
		while (animator.GetCurrentAnimatorStateInfo(0).IsName(animName) &&
		       animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f) {
			yield return null;
		}

		if (shouldTeleportToTarget) {
			transform.position = targetPositionOnAnimCompleted;
		}
		animator.SetTrigger("stop");
		yield return new WaitForSeconds(0.05f);
	}

	/// <summary>
	/// Plays "attack" when both tiles are on the same level and "attackRoof" otherwise.
	/// startDieAnim is hooked to onStartSecondAnim, so the victim's death starts when the attack
	/// animation invokes that hook; without an animator only callback runs and startDieAnim is
	/// never called.
	/// </summary>
	public void Attack(BaseTileScript victimTile, Action startDieAnim, Action callback) {
		RotateByMoveTile(victimTile, true);

		activeActionCallback = callback;
		if (animator) {
			animationController.onAnimationFinished = OnAttackAnimFinished;
			animationController.onStartSecondAnim = startDieAnim;

			animator.SetTrigger((this.tile.IsRoof == victimTile.IsRoof) ? "attack" : "attackRoof");
		} else {
			OnAttackAnimFinished();
		}
	}

	public virtual void OnAttackAnimFinished() {
		Debug.Log("OnAttackAnimFinished");
		if (activeActionCallback != null) {
			Debug.Log("launch delegate");
			activeActionCallback();
		}
	}

	/// <summary>
	/// Only turns, with a tween, to face the killer's tile.
	/// </summary>
	public void PrepareToDie(BaseTileScript killerTile) {
		RotateByMoveTile(killerTile, true);
	}

	/// <summary>
	/// Unlike Captured, the character leaves its tile before the animation starts, so tile is
	/// already null while it plays.
	/// </summary>
	public void Die(BaseTileScript killerTile, Action midCallback, Action callback) {
		RotateByMoveTile(killerTile, true);
		this.tile.Character = null;
		tile = null;

		activeActionCallback = callback;

		if (animator) {
			animator.SetTrigger("die");
			animationController.onStartSecondAnim = midCallback;
			animationController.onAnimationFinished = OnDieAnimationFinished;
		} else {
			OnDieAnimationFinished();
		}
	}

	public virtual void OnDieAnimationFinished() {
		// Unity destroys the object at the end of the frame, so the callback below still runs.
		Destroy(gameObject);
		if (activeActionCallback != null) {
			activeActionCallback();
		}
	}

	public void EnterCastle(Action callback) {
		// Faces the tile's castle entrance; the tile's Character is left as it is.
		RotateByDirection(tile.CastleEnterDirection);

		activeActionCallback = callback;

		if (animator) {
			animator.SetTrigger("escape");
			animationController.onAnimationFinished = OnEscapeAnimFinished;
		} else {
			OnEscapeAnimFinished();
		}
	}

	public void OnEscapeAnimFinished() {
		if (activeActionCallback != null) {
			activeActionCallback();
		}
	}

	public void Arrest(BaseCharacterScript citizen, Action onStartCaptureAnim) {
		// Clears the slot, so OnArrestAnimationFinished runs no callback unless a subclass or
		// caller sets one; without an animator onStartCaptureAnim is never called.
		activeActionCallback = null;
		RotateByMoveTile(citizen.tile, true);

		if (animator) {
			animator.SetTrigger((tile.IsRoof == citizen.tile.IsRoof) ? "arrest" : "arrestRoof");
			animationController.onStartSecondAnim = onStartCaptureAnim;
			animationController.onAnimationFinished = OnArrestAnimationFinished;
			return;
		} else {
			OnArrestAnimationFinished();
		}
	}

	public virtual void OnArrestAnimationFinished() {
		if (activeActionCallback != null) {
			activeActionCallback();
		}
	}

	/// <summary>
	/// The tile stays assigned while the animation plays and is cleared only in
	/// OnCapturedAnimationFinished.
	/// </summary>
	public void Captured(BaseTileScript knightTile, Action midCallback, Action callback) {
		RotateByMoveTile(knightTile, true);

		activeActionCallback = callback;
		if (animator) {
			animator.SetTrigger("captured");
			animationController.onStartSecondAnim = midCallback;
			animationController.onAnimationFinished = OnCapturedAnimationFinished;
		} else {
			OnCapturedAnimationFinished();
		}
	}

	public virtual void OnCapturedAnimationFinished() {
		this.tile.Character = null;
		tile = null;
		Destroy(gameObject);
		if (activeActionCallback != null) {
			activeActionCallback();
		}
	}

	public IEnumerator BePushed(BaseTileScript pushTile, float offsetY, float delay, Action callback) {
		// The old tile is freed before the delay, but tile keeps pointing at it until the push
		// ends, for the IsRoof comparison and the facing.
		this.tile.Character = null;
		yield return new WaitForSeconds(delay);
		animator.ResetTrigger ("stop");
		// Clears any climb-down hook left by an earlier move, which would otherwise move the
		// character during this animation.
		animationController.onStartClimbDown = null;

		string animTriggerName = "push";
        string pushedAnimName = "PushOriginal";
		if (this.tile.IsRoof != pushTile.IsRoof) {
			RotateByMoveTile(pushTile, false);
			animTriggerName = "goDown";
            pushedAnimName = "ClimbDown";
            // On a level change the character is placed on pushTile before ClimbDown plays,
            // whichever way the level changes.
            transform.position = pushTile.transform.position + new Vector3(0, offsetY, 0);
            } else {
			// Faces opposite to the direction of travel: for a push from (3,5) to (3,4) the facing
			// is Down.
			RotateOppositeToTile(pushTile);
		}

		animator.SetTrigger(animTriggerName);

		targetPositionOnAnimCompleted = pushTile.transform.position + new Vector3(0, offsetY, 0);
        yield return StartCoroutine(WaitForAnimFinished(pushedAnimName, true));
		tile = pushTile;
		tile.Character = this;
        callback();
	}


	/// <summary>
	/// On a level change the pusher itself climbs into destTile, taking the tile before the
	/// animation and snapping there at its end. Otherwise it plays KnightPush in place and then
	/// walks in with MoveToTile, which receives callback.
	/// </summary>
	public IEnumerator PushingMove(BaseTileScript destTile, float offsetY, Action callback) {
		string animTriggerName = "push";
        string pushAnimName = "KnightPush";
		bool climbing = false;
		if (this.tile.IsRoof != destTile.IsRoof) {
			RotateByMoveTile(destTile, false);
			climbing = true;
			// tile is still the origin here, so a roof origin selects the descent.
			animTriggerName = (this.tile.IsRoof) ? "goDown" : "climb";
            pushAnimName = (this.tile.IsRoof) ? "ClimbDown" : "ClimbUp";

            targetPositionOnAnimCompleted = destTile.transform.position + new Vector3(0, offsetY, 0);
			if (this.tile.IsRoof) {
				animationController.onStartClimbDown = () => { transform.position = destTile.transform.position + new Vector3(0, offsetY, 0); };
			}

			tile.Character = null;
			tile = destTile;
			nextTile = destTile;
        }
		else {
			RotateByMoveTile(destTile, true);
		}

		animator.ResetTrigger("stop");
		animator.SetTrigger(animTriggerName);

        yield return StartCoroutine(WaitForAnimFinished(pushAnimName, climbing));

		if (climbing == false) {
			MoveToTile(destTile, offsetY, callback);
		} else {
			OnMoveCompleteInternal();
			callback();
		}
	}

	/// <summary>
	/// Moves exactly one tile in MOVE_DURATION, not scaled by walkSpeed. A roof-to-ground move uses
	/// the "down" trigger, not MoveAlongPath's "goDown". callback may be null.
	/// </summary>
	public void MoveToTile(BaseTileScript destTile, float offsetY, Action callback) {
		RotateByMoveTile(destTile, true);
		
		string animTriggerName = "walk";
		AudioManager.instance.PlayLooped(walkSfx, walkSfxPitch);
		if (this.tile.IsRoof != destTile.IsRoof) {
			if (this.tile.IsRoof) {
				animTriggerName = "down";
			}
			else {
				animTriggerName = "climb";
			}
		}

		if (animator) {
			animator.ResetTrigger("stop");
			animator.SetTrigger(animTriggerName);
		}

		Vector3 targetPos = destTile.transform.position + new Vector3(0, offsetY, 0);
		transform.DOMove(targetPos, MOVE_DURATION).SetEase(Ease.Linear)
		.OnComplete(() => {
			if (animator) {
				animator.ResetTrigger("walk");
				animator.ResetTrigger("climb");
				animator.ResetTrigger("down");
				animator.SetTrigger("stop");
			}

			OnMoveCompleteInternal();
			AudioManager.instance.StopPlaying();

			if (callback != null) {
				callback();
			}
		});
		// Runs right after the tween is scheduled and long before OnComplete, so nextTile is set
		// by the time OnMoveCompleteInternal reads it.
		this.tile.Character = null;
		this.nextTile = destTile;
	}

	protected void RotateByMoveTile(BaseTileScript nextTile, bool withAnim = true) {
		Vector2 currentCoord = this.tile.GetCoord();
		Vector2 nextCoord = nextTile.GetCoord();
		// Example: current (3,5), next (3,4) gives (0,1) = Vector2.up, so the facing is Up (180°).
		// Diagonal or non-adjacent differences match no case and keep the previous facing.
		Vector2 dirTile = currentCoord - nextCoord;

		if (dirTile == Vector2.up) {
			facingDirection = EFacingDirection.Up;
		} else if (dirTile == Vector2.down) {
			facingDirection = EFacingDirection.Down;
		} else if (dirTile == Vector2.left) {
			facingDirection = EFacingDirection.Left;
		} else if (dirTile == Vector2.right) {
			facingDirection = EFacingDirection.Right;
		}
	
		RotateByFacing(withAnim);
	}

	void RotateByDirection(EFacingDirection direction) {
		facingDirection = direction;
		RotateByFacing(true);
	}

	protected void RotateOppositeToTile(BaseTileScript nextTile) {
		Vector2 currentCoord = this.tile.GetCoord();
		Vector2 nextCoord = nextTile.GetCoord();
		Vector2 dirTile = currentCoord - nextCoord;

		if (dirTile == Vector2.up) {
			facingDirection = EFacingDirection.Down;
		} else if (dirTile == Vector2.down) {
			facingDirection = EFacingDirection.Up;
		} else if (dirTile == Vector2.left) {
			facingDirection = EFacingDirection.Right;
		} else if (dirTile == Vector2.right) {
			facingDirection = EFacingDirection.Left;
		}

		RotateByFacing(true);
	}

	/// <summary>
	/// Snaps straight to the tile with no tween or animation.
	/// </summary>
	public void TeleportToTile(BaseTileScript targetTile, float offsetY) {
		BaseTileScript oldTile = tile;
		targetTile.Character = this;
		tile = targetTile;
		oldTile.Character = null;

		transform.position = targetTile.transform.position + new Vector3 (0, offsetY, 0);
	}

	void RotateByFacing(bool withAnim) {
		Quaternion rotationQuat = Quaternion.identity;
		Vector3 rotationVector = Vector3.zero;
		switch (facingDirection) {
			case EFacingDirection.Down:
			rotationQuat.eulerAngles = Vector3.zero;
			rotationVector.y = 0;
			break;
			case EFacingDirection.Left:
			rotationQuat.eulerAngles = new Vector3(0, 270f, 0);
			rotationVector.y = 270;
			break;
			case EFacingDirection.Right:
			rotationQuat.eulerAngles = new Vector3(0, 90f, 0);
			rotationVector.y = 90;
			break;
			case EFacingDirection.Up:
            rotationQuat.eulerAngles = new Vector3(0, 180f, 0);
			rotationVector.y = 180;
			break;
		}
		// A 0.5 s DOTween rotation when animating, otherwise an immediate set to the same angle.
		if (withAnim) {
			transform.DORotate(rotationVector, 0.5f);
		} else {
			transform.rotation = rotationQuat;
		}
	}

	/// <summary>
	/// Restores animator speed 1 after walking at walkSpeed, then attaches the character to
	/// nextTile, which must not be null.
	/// </summary>
	protected virtual void OnMoveCompleteInternal() {
		if (animator) {
			animator.speed = 1f;
			animator.SetTrigger("idle");
		}
		tile = nextTile;
		tile.Character = this;
	}

    public void MakeCharacterHiddenAssassin() {
        characterType = ECharacterType.HiddenAssassin;
    }
}
