/*
 * Sends and shows preset chat messages between the two sides of a match. Start subscribes to every
 * preset button. Setup must run before any message is sent or received, since it decides which
 * bubble belongs to the player and which to the opponent. Outgoing text is wrapped with the
 * current turn number, sent to the screens manager as JSON and shown in the player's bubble.
 * Incoming JSON is parsed and shown in the opponent's bubble.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ChatController : MonoBehaviour {

	[SerializeField] private ChatMessage[] presetMesseges;
	[SerializeField] private GameObject presetMessagesKing;
	[SerializeField] private GameObject presetMessagesAssassins;
	[SerializeField] private ChatMessageUI chatMessageAssassin;
	[SerializeField] private ChatMessageUI chatMessageKing;

	[SerializeField] private ScreensManager screensManager;

	private const float MESSAGE_DISPLAY_TIME = 2f;

	private ChatMessageUI myChatMessage;
	private ChatMessageUI opponentChatMessage;

	[HideInInspector]
	public bool PlayerIsKing;

	private void Start() {
		foreach (var presetMessage in presetMesseges) {
			presetMessage.onClick += SendChatMessege;
		}
	}

	public void Init() {
		chatMessageAssassin.Disable();
		chatMessageKing.Disable();
	}

	public void Setup (bool playerIsKing) {
		if (playerIsKing) {
			myChatMessage = chatMessageKing;
			opponentChatMessage = chatMessageAssassin;
		}
		else {
			myChatMessage = chatMessageAssassin;
			opponentChatMessage = chatMessageKing;
		}
    }
	
	public void ShowPresetMesseges(bool kingSide) {
		// false opens the assassins' presets and true opens the king's.
		if (!kingSide) {
            presetMessagesKing.SetActive(false);
			presetMessagesAssassins.SetActive(true);
		}
        else {
            presetMessagesKing.SetActive(true);
            presetMessagesAssassins.SetActive(false);
        }
	}

	public void SendChatMessege(string msg) {
		var messege = new ChatMessageJSon() {
			Message = msg,
			turnNumber = screensManager.TurnNum
		};
		string jsonMess = JsonUtility.ToJson(messege);
		screensManager.SendChatMessage(jsonMess);
		// Closes the presets at the end of the frame, after the click that sent the message has
		// been handled.
		StartCoroutine(OnMessageSend());
		myChatMessage.ShowChatMessage(messege);
    }

    private IEnumerator OnMessageSend() {
        yield return new WaitForEndOfFrame();
        presetMessagesAssassins.SetActive(false);
        presetMessagesKing.SetActive(false);
    }

    public void OnMessegeReceived(string msg) {
		// Expects the JSON shape that SendChatMessege writes.
		var messege = JsonUtility.FromJson<ChatMessageJSon>(msg);
        opponentChatMessage.ShowChatMessage(messege);
    }

	public void ClosePresetMessages() {
		presetMessagesAssassins.SetActive(false);
		presetMessagesKing.SetActive(false);
	}
}
