/*
 * Renders one lobby row for an online game and reports the player's join or close clicks to
 * listeners. Setup stores the game data, fills names and map from it, then picks one of three
 * layouts: full game, waiting for an assassin, or waiting for a king. If the game belongs to the
 * user, it then switches to the own-game layout. UpdateGame repeats the same pass with fresh data,
 * so a row is refreshed in place, and the button callbacks read the stored data when clicked.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;
using static NetworkManager;

public class LobbyGameDetails : MonoBehaviour
{
    [SerializeField] private Image background;
    [SerializeField] private TextMeshProUGUI assassins;
    [SerializeField] private TextMeshProUGUI king;
    [SerializeField] private GameObject map1;
    [SerializeField] private GameObject map2;
    [SerializeField] private Toggle kingCheckmark;
    [SerializeField] private Toggle assassinsCheckmark;

    [SerializeField] private GameObject rankedGameMarker;
    [SerializeField] private Button joinButton;
    [SerializeField] private Button closeButton;
    [SerializeField] private Color myGameColor;
    [SerializeField] private Text waitingForKingText;
    [SerializeField] private Text waitingForAssasinText;

    public event System.Action<long, OnlineGameData> OnJoinGame;
    public event System.Action<long> OnCloseGame;

    private Text activeWaitingText;
    private Coroutine waitingTextAnim;

    private OnlineGameData gameData;
    public long GameId => gameData.GameID;

    public void Setup(OnlineGameData game)
    {
        gameData = game;

        SetupBaseData();
        // More than one player means both seats are taken; otherwise IsKing tells whether the
        // creator holds the king seat, so the row waits for the other side. The waiting animation
        // starts only once per row, guarded by the stored coroutine handle.
        if (gameData.playersNum > 1)
        {
            SetupFullGame();
        }
        else
        {
            if (gameData.IsKing)
            {
                SetupKingGame();
                if (waitingTextAnim == null)
                {
                    waitingTextAnim = StartCoroutine(WaitingTextAnim());
                }
            }
            else
            {
                SetupAssassinGame();
                if (waitingTextAnim == null)
                {
                    waitingTextAnim = StartCoroutine(WaitingTextAnim());
                }
            }
        }

        // Applied after the role layout so its button visibility overrides the one just set: own
        // games show only the close button, on the own-game background colour.
        if (gameData.isMyGame)
        {
            SetupMyGame();
        }

        if (gameData.RankedGame)
        {
            rankedGameMarker.SetActive(true);
        }
        else
        {
            rankedGameMarker.SetActive(false);
        }

        SetupButtonsCallbacks();
    }

    private void SetupButtonsCallbacks()
    {
        // Listeners are cleared first because Setup runs again on every update; without this, each
        // refresh would add another handler and one click would raise the event several times.
        joinButton.onClick.RemoveAllListeners();
        closeButton.onClick.RemoveAllListeners();
        joinButton.onClick.AddListener(() => OnJoin(gameData.GameID));
        closeButton.onClick.AddListener(() => OnClose(gameData.GameID));
    }

    private void SetupMyGame()
    {
        background.color = myGameColor;
        joinButton.gameObject.SetActive(false);
        closeButton.gameObject.SetActive(true);
    }

    private void SetupAssassinGame()
    {
        kingCheckmark.isOn = false;
        assassinsCheckmark.isOn = true;
        joinButton.gameObject.SetActive(true);
        closeButton.gameObject.SetActive(false);
    }

    private void SetupKingGame()
    {
        kingCheckmark.isOn = true;
        assassinsCheckmark.isOn = false;
        joinButton.gameObject.SetActive(true);
        closeButton.gameObject.SetActive(false);
    }

    private void SetupFullGame()
    {
        kingCheckmark.isOn = true;
        assassinsCheckmark.isOn = true;
        joinButton.gameObject.SetActive(false);
        closeButton.gameObject.SetActive(false);
        waitingForKingText.gameObject.SetActive(false);
        waitingForAssasinText.gameObject.SetActive(false);
        king.gameObject.SetActive(true);
        assassins.gameObject.SetActive(true);
    }

    private void SetupBaseData()
    {
        // MapId 0 shows the first map image and 1 the second; any other value hides both.
        map1.SetActive(gameData.MapId == 0);
        map2.SetActive(gameData.MapId == 1);
        king.text = gameData.kingPlayerName;
        assassins.text = gameData.assassinPlayerName;
        // For an open game, only the creator's name and the waiting text for the missing side are
        // shown, e.g. IsKing true shows the king name and the waiting-for-assassin text.
        // SetupFullGame later turns both names on and both waiting texts off.
        waitingForKingText.gameObject.SetActive(!gameData.IsKing);
        waitingForAssasinText.gameObject.SetActive(gameData.IsKing);

        king.gameObject.SetActive(gameData.IsKing);
        assassins.gameObject.SetActive(!gameData.IsKing);
        activeWaitingText = gameData.IsKing ? waitingForAssasinText : waitingForKingText;
    }

    public void OnJoin(long gameID)
    {
        if (OnJoinGame != null)
        {
            OnJoinGame(gameID, gameData);
        }
    }

    public void OnClose(long gameID)
    {
        // The close button is made non-interactable before the event is raised, so further presses
        // on this row do nothing.
        closeButton.interactable = false;
        if (OnCloseGame != null)
        {
            OnCloseGame(gameID);
        }
    }

    public void UpdateGame(OnlineGameData game)
    {
        Setup(game);
    }

    private IEnumerator WaitingTextAnim()
    {
        if (activeWaitingText == null)
        {
            yield return null;
        }

        // Cycles the localized text through zero to three trailing dots, half a second per step,
        // so one full cycle takes two seconds of scaled time.
        string baseText = LocalizationManager.Localize("ONLINE_GAME_WAITING_FORPLAYER_LOBBY");

        while(true)
        {
            string text = baseText;
            activeWaitingText.text = text;
            yield return new WaitForSeconds(0.5f);
            text = baseText + ".";
            activeWaitingText.text = text;
            yield return new WaitForSeconds(0.5f);
            text = baseText + "..";
            activeWaitingText.text = text;
            yield return new WaitForSeconds(0.5f);
            text = baseText + "...";
            activeWaitingText.text = text;
            yield return new WaitForSeconds(0.5f);
        }
    }
}
