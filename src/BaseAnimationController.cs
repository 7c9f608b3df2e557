/*
 * Forwards calls on its public methods to the matching assignable Action fields, doing nothing
 * when a field is unset. Character scripts reassign these fields for each action they start, so
 * only the handler assigned most recently runs.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class BaseAnimationController : MonoBehaviour {
	#pragma warning disable 0067
	public Action onAnimationFinished;
	public Action onStartSecondAnim;
	public Action onLaunchSmoke;
	public Action onStartClimbDown;
	public Action<AudioManager.ESfxId> onPlaySound;

	private Animator animator;

	// Use this for initialization
	void Start () {
		animator = GetComponent<Animator>();
	}

	public void OnStartSecondAnim() {
		if (onStartSecondAnim != null) {
			onStartSecondAnim();
		}
	}

	public void LaunchSmoke() {
		if (onLaunchSmoke != null) {
			onLaunchSmoke();
		}
	}

	public void OnAnimationFinished() {
		if (onAnimationFinished != null) {
			onAnimationFinished ();
		}
	}

	public void PlaySfx(AudioManager.ESfxId sfxId) {
		if (onPlaySound != null) {
			onPlaySound(sfxId);
		}
	}

	public void OnStartClimbDown() {
		if (onStartClimbDown != null) {
			onStartClimbDown();
		}
	}
}
