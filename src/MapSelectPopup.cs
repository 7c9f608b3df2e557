/*
 * Sets up the map and role selection popup for one game mode, then starts that mode's game with
 * the chosen map and role. One of the SetupPanelFor methods must run first. It records gameMode,
 * shows the solo or online buttons and sets the role toggles, header and labels. OnStartGame
 * reports the chosen role to screensManager and hands the map index and king flag to StartNewGame,
 * which branches on gameMode. Offline modes start through a coroutine that shows the loading
 * indicator for one second. Ranked online play instead calls the callback stored by
 * SetupPanelForOnlinePlay, and friendly play opens the invitation wait panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AsmodeeTools.Localization;
using com.zenmerix;
using com.zenmerix.@async;
using Lod.Client;
using Lod.Common;
using Lod.Server;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using ScalableServer;

public class MapSelectPopup : MonoBehaviour
{
    /// <summary>
    /// Receives the role choice and starts games; it also provides the loading indicator, the
    /// friends list and the login state.
    /// </summary>
    [SerializeField] private ScreensManager screensManager;

    [SerializeField] MainMenu mainMenu;

    [SerializeField] private RoleToggle kingToggle;
    [SerializeField] private RoleToggle assassinToggle;

    [SerializeField] private Toggle map1Toggle;
    [SerializeField] private Toggle map2Toggle;

    [SerializeField] private ToggleGroup rolesGroup;

    [SerializeField] private Localize roleLabel;
    [SerializeField] private Localize mapLabel;
    [SerializeField] private Localize header;

    [SerializeField] private GameObject onlineButtons;
    [SerializeField] private GameObject soloButtons;

    [SerializeField] private Toggle rankedGameToggle;
    [SerializeField] private Text rankedLabel;

    [SerializeField] private GameObject blockingLayer;

    [SerializeField] private Transform mainLayout;

    [SerializeField] private InvitationWaitPopup invitationWaitPanel;
    [SerializeField] private FriendsListPanel friendsList;

    [SerializeField] private Toggle AISelectToggle; 
    [SerializeField] private MainCharactersController mainCharacterController;

    /// <summary>
    /// Set only by SetupPanelForOnlinePlay and null until then. The Multiplayer branch of
    /// StartNewGame calls it with the map index, the king flag and the ranked toggle's value.
    /// </summary>
    private System.Action<int, bool, bool> setupCompleted;
    
    /// <summary>
    /// Replaced on each friendly setup with a handler that looks the player up in the friends list
    /// by id.
    /// </summary>
    public System.Action<Player> OnFriendSelected;
    /// <summary>
    /// Cleared by each friendly setup and passed by OnStartGame to StartNewGame, where a null value
    /// means no invitation is sent.
    /// </summary>
    private NetworkManager.OnlineFriendData friendSelected;

    public System.Action onCancel;

    /// <summary>
    /// Written by each setup method and by OnSelectTutorial. StartNewGame branches on it, and
    /// OnCancel checks it.
    /// </summary>
    private GameManager.EGameMode gameMode;
    
    /// <summary>
    /// The argument is not read; every call hides the AI-only toggle, which only the test game's
    /// setup shows again.
    /// </summary>
    public void Show(bool activateMapButtons)
    {       
        this.gameObject.SetActive(true);

        AISelectToggle.gameObject.SetActive(false);
    }

    public void Hide()
    {
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Starts as an empty lambda, so it can be invoked without any subscriber.
    /// </summary>
    public System.Action<GameCreatedRequest> onRecievedGameInvitation = (a) => { };
    private void OnRecievedGameInvitation(GameCreatedRequest invitation)
    {
        Debug.Log("Invited by: "+ invitation.invited_by);
    }

    /// <summary>
    /// Sets the header and role label to nothing new, so they keep whatever text the previous setup
    /// left.
    /// </summary>
    public void SetupPanelForCheatPlay()
    {
        gameMode = GameManager.EGameMode.Cheat;

        rankedGameToggle.gameObject.SetActive(false);

        soloButtons.SetActive(true);
        this.onlineButtons.SetActive(false);
        // Both role toggles share rolesGroup here. Pass-and-play instead gives them no group and
        // the same arguments.
        this.kingToggle.SetupToggle(true, true, this.rolesGroup);
        this.assassinToggle.SetupToggle(false, true, this.rolesGroup);        

        mainCharacterController.ShowKingLight(true);
    }

    public void SetupPanelForPassAndPlay()
    {
        gameMode = GameManager.EGameMode.PassPlay;

        rankedGameToggle.gameObject.SetActive(false);

        soloButtons.SetActive(true);
        this.onlineButtons.SetActive(false);

        this.kingToggle.SetupToggle(true, false, null);
        this.assassinToggle.SetupToggle(true, false, null);
        // Pass-and-play has both players share the device, so the label names both roles.
        this.header.UpdateWithNewKey("MAIN_MENU_PLAY_PASS");

        this.roleLabel.UpdateWithNewKey("MAP_SCREEN_ROLE_BOTH");

        mainCharacterController.ShowBothLight();
    }

    public void SetupPanelForSoloPlay(bool isTestGame)
    {
        // The test flag only changes which start method StartNewGame calls later.
        gameMode = isTestGame ? GameManager.EGameMode.SingleTest : GameManager.EGameMode.Single;

        rankedGameToggle.gameObject.SetActive(false);

        this.header.UpdateWithNewKey("MAP_SCREEN_HEADER_PRECTICE");

        soloButtons.SetActive(true);
        this.onlineButtons.SetActive(false);
        this.kingToggle.SetupToggle(true, true, this.rolesGroup);
        this.assassinToggle.SetupToggle(false, true, this.rolesGroup);
        this.roleLabel.UpdateWithNewKey("MAP_SCREEN_ROLE_KING");
        // The test game offers computer against computer, off at each opening.
        AISelectToggle.gameObject.SetActive(isTestGame);
        AISelectToggle.isOn = false;
           
        mainCharacterController.ShowKingLight(true);
    }

    /// <summary>
    /// The callback is stored rather than called here. It runs only when the player confirms a
    /// non-friendly game.
    /// </summary>
    public void SetupPanelForOnlinePlay(bool againstFriend, System.Action<int, bool, bool> onSetupCompleted)
    {
        setupCompleted = onSetupCompleted;

        this.header.UpdateWithNewKey("MAP_SCREEN_HEADER_PVP");

        soloButtons.SetActive(false);
        this.onlineButtons.SetActive(true);
        this.kingToggle.SetupToggle(true, true, this.rolesGroup);
        this.assassinToggle.SetupToggle(false, true, this.rolesGroup);
        this.roleLabel.UpdateWithNewKey("MAP_SCREEN_ROLE_KING");

        mainCharacterController.ShowKingLight(true);

        // Refresh the label from the toggle's current state, which keeps its last value between
        // openings; a friendly game is never ranked.
        SetRankedText(rankedGameToggle.isOn && !againstFriend);

        // Friendly games are never ranked, so the ranked toggle is hidden for them; the friend to invite
        // is picked in the friends list.
        friendsList.gameObject.SetActive(againstFriend);
        if (againstFriend)
        {
            gameMode = GameManager.EGameMode.MultiplayerFriendly;
            rankedGameToggle.gameObject.SetActive(false);
            friendSelected = null;
            // List.Find returns null when no friend has the player's id, so friendSelected stays
            // null and no invitation is shown.
            OnFriendSelected = player => friendSelected = screensManager.GetFriends().Find(friend => friend.Id == player.w_w_w_id);
        }
        else
        {
            gameMode = GameManager.EGameMode.Multiplayer;
            rankedGameToggle.gameObject.SetActive(true);
        }
    }

    private void SetRankedText(bool isOn)
    {
        // Builds "label: answer" from two localized strings, choosing the yes or no key from isOn.
        rankedLabel.text = string.Format("{0}: {1}", LocalizationManager.Localize("GAME_SETUP_RANKED_GAME"), isOn ? LocalizationManager.Localize("YES_BUTTON") : LocalizationManager.Localize("NO_BUTTON"));
    }

    /// <summary>
    /// Hides this popup and clears the blocking layer before joining the invited game, then shows
    /// the wait panel with the inviter's map and role.
    /// </summary>
    public void AcceptFriendsInvitation(long gameId, NetworkManager.OnlineFriendData currentlySelectedFriend, int mapId, bool isKing)
    {
        this.blockingLayer.SetActive(false);
        this.Hide();
        this.screensManager.AcceptFriendsInvitation(gameId);
        this.invitationWaitPanel.Show(currentlySelectedFriend, mapId, isKing, false);
    }

    public void PLayAivsAi()
    {
        this.screensManager.PlayAIOnly();
    }

    public void OnSelectAIOnly(bool isOn)
    {
        this.screensManager.PlayAIOnly();
    }

    public void OnSelectTutorial()
    {
        // The tutorial start ignores the map index and role, so the 1 and false passed below have
        // no effect on it.
        gameMode = GameManager.EGameMode.Tutorial1;

        this.blockingLayer.SetActive(false);
        this.StartNewGame(1, false);
    }

    /// <summary>
    /// The one-second wait uses scaled time. This overload starts the game before fading to in-game
    /// music, and the overload without a map fades first.
    /// </summary>
    IEnumerator StartGameWithFakeLoading(System.Action<int> startGame, int mapId)
    {
        screensManager.ShowLoadingIndicator(true);
        yield return new WaitForSeconds(1.0f);       
        Hide();
        screensManager.HideLoadingIndicator();

        startGame(mapId);
        AudioManager.instance.FadeToIngameMusic();
    }

    IEnumerator StartGameWithFakeLoading(System.Action startGame)
    {
        screensManager.ShowLoadingIndicator(true);
        yield return new WaitForSeconds(1.0f);

        Hide();

        screensManager.HideLoadingIndicator();

        AudioManager.instance.FadeToIngameMusic();
        startGame();
    }
         
    /// <summary>
    /// Friend defaults to null; OnStartGame passes the one picked in the friends list, and the friendly
    /// branch invites no one until a friend is picked.
    /// </summary>
    private void StartNewGame(int mapID, bool playAsKing, NetworkManager.OnlineFriendData friendSelected = null)
    {
        // Game modes with no case here do nothing, and the popup stays open.
        switch (this.gameMode)
        {
            case GameManager.EGameMode.Cheat:
                StartCoroutine(StartGameWithFakeLoading(screensManager.StartNewGameCheat, mapID));
                break;

            case GameManager.EGameMode.Multiplayer:
                // The popup is hidden and input blocked before the callback runs, so the next
                // screen takes over.
                this.blockingLayer.SetActive(true);
                this.Hide();               
                setupCompleted(mapID, playAsKing, rankedGameToggle.isOn);
                this.mainCharacterController.ShowBothDark();
                break;

            case GameManager.EGameMode.MultiplayerFriendly:
                // A logged-in player with no friend picked gets no response, and the popup stays
                // open.
                if (this.screensManager.IsLogged)
                {
                    if (friendSelected != null)
                        this.invitationWaitPanel.Show(friendSelected, mapID, playAsKing, true);
                }
                else
                {
                    blockingLayer.SetActive(true);
                    this.screensManager.ShowConnectionScreen();
                }
                break;

            case GameManager.EGameMode.PassPlay:
                StartCoroutine(StartGameWithFakeLoading(screensManager.StartNewGamePassAndPlay, mapID));
                break;

            case GameManager.EGameMode.Single:
                StartCoroutine(StartGameWithFakeLoading(screensManager.StartNewGameSingle, mapID));
                break;

            case GameManager.EGameMode.SingleTest:
                StartCoroutine(StartGameWithFakeLoading(screensManager.StartNewGameSingleTest, mapID));
                break;

            case GameManager.EGameMode.Tutorial1:
                StartCoroutine(StartGameWithFakeLoading(screensManager.StartNewGameTutorial));
                break;

            case GameManager.EGameMode.Tutorial2:
                StartCoroutine(StartGameWithFakeLoading(screensManager.StartNewGameTutorial));
                break;
        }
    }

    public void OnStartGame()
    {
        // Cheat play always plays as assassins, whatever the role toggles show.
        if (gameMode == GameManager.EGameMode.Cheat)
        {
            screensManager.PlayAsAssassins();
        }
        else
        {
            // The AI toggle is read in every non-cheat mode, but it is reset to off only by the
            // solo setup.
            if (AISelectToggle.isOn)
            {
                screensManager.PlayAIOnly();
            }
            else
            {
                if (this.assassinToggle.IsOn)
                    this.screensManager.PlayAsAssassins();
                else
                    this.screensManager.PlayAsKing();
            }
        }

        this.blockingLayer.SetActive(false);
        // Only map1Toggle is read: on gives map 0, anything else gives map 1.
        this.StartNewGame(map1Toggle.isOn ? 0 : 1, kingToggle.IsOn, friendSelected);
    }

    public void OnCancel()
    {
        // The blocking layer stays on after cancelling only for ranked online play.
        this.blockingLayer.SetActive(gameMode == GameManager.EGameMode.Multiplayer);

        if (onCancel != null)
            onCancel();

        this.Hide();

        mainCharacterController.ShowBothDark();
    }

    /// <summary>
    /// Refreshes only the label. StartNewGame reads the toggle itself when the game starts.
    /// </summary>
    public void OnRankedModeChanged(bool isRanked)
    {
        SetRankedText(isRanked);
    }
}
