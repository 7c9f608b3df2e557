/*
 * Shows a quick-play popup naming the player's side and map, then counts down and hides itself.
 * Show picks the side text and sets the map text key. A coroutine then appends the map number and
 * updates the countdown once a second until the count falls below zero.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ChangedRolePopup : MonoBehaviour {

	private const string PLAY_AS_ASSASSINS_KEY = "QUICK_PLAY_YOU_PLAY_AS_ASSASSINS";
	private const string PLAY_AS_KING_KEY = "QUICK_PLAY_YOU_PLAY_AS_KING";
	private const string YOU_PLAY_ON_MAP_KEY = "QUICK_PLAY_YOU_PLAY_ON_MAP"; 

	[SerializeField] private Localize youPlayAsText;
	[SerializeField] private Text youPlayOnMapText;
	[SerializeField] private Text countdownText;

	private int countdownStart;

	public void Show(bool playAsAssassins, bool map1, int _countdownStart) {
		gameObject.SetActive(true);
		// The label shows the start value at once, so the coroutine begins one lower: starting at
		// 3, it shows 3, then 2, 1 and 0 a second apart, and hides right after showing 0, about
		// three seconds after Show.
		countdownStart = _countdownStart - 1;
		countdownText.text = _countdownStart.ToString();
		if (playAsAssassins) {
			youPlayAsText.UpdateWithNewKey(PLAY_AS_ASSASSINS_KEY);
		}
		else {
			youPlayAsText.UpdateWithNewKey(PLAY_AS_KING_KEY);
		}
		if (map1) {
			youPlayOnMapText.GetComponent<Localize>().UpdateWithNewKey(YOU_PLAY_ON_MAP_KEY);
		}
		else {
			youPlayOnMapText.GetComponent<Localize>().UpdateWithNewKey(YOU_PLAY_ON_MAP_KEY);
		}
		StartCoroutine(CountTime(map1));
	}

	private IEnumerator CountTime(bool map1) {
		// Waits one frame before appending the map number to the localized text set in Show.
		yield return null;
		if (map1)
			youPlayOnMapText.text += " 1";
		else
			youPlayOnMapText.text += " 2";
		while (countdownStart >= 0) {
			yield return new WaitForSeconds(1);
			countdownText.text = countdownStart.ToString();
			countdownStart--;
		}
		OnCountdownFinished();
	}

	private void OnCountdownFinished() {
		Hide();
	}

	public void Hide() {
		// Stops the countdown, so hiding early ends it.
		StopAllCoroutines();
		gameObject.SetActive(false);
	}
}
