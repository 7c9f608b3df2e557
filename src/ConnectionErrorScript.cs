/*
 * Shows the connection error marker when a disconnect is reported and hides it when the game is
 * ready to resume or authentication succeeds; on authentication it also asks the HUD to reconnect
 * the online game.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


public class ConnectionErrorScript : MonoBehaviour {

	[SerializeField]
	private GameObject connectionErrorMarker;

	private const int RECONNECT_TIMEOUT = 10;

	private bool internetConnected;
	private bool isLoggedIn;
	private bool waitingForReconnect;

	[SerializeField]
	private HUD hud;

	public void Init() {
		waitingForReconnect = false;
	}

	public void OnDisconnect(bool _internetConnected, bool _isLoggedIn) {
		connectionErrorMarker.SetActive(true);
	}

	public void OnConnect() {
	}

	IEnumerator ConnectionErrorCoroutine() {
		waitingForReconnect = true;
		// WaitForSecondsRealtime ignores Time.timeScale, so the ten seconds elapse even while the
		// game is paused.
		yield return new WaitForSecondsRealtime(RECONNECT_TIMEOUT);
		waitingForReconnect = false;
		connectionErrorMarker.SetActive(false);
	}
	public void OnResumeGameReady() {
		connectionErrorMarker.SetActive(false);
	}
	public void OnAuthenticated() {
		waitingForReconnect = false;
		connectionErrorMarker.SetActive(false);
		hud.ReconnectOnlineGame();
	}
}
