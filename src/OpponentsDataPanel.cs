/*
 * Fills a profile panel for another player or for the signed-in user. It shows name, id, email,
 * karma dots, avatar, online rank, games played, won and lost, the role played more often, and add
 * or remove friend buttons. Data arrives through callbacks from hud and screensManager, and each
 * callback fills only its own fields. ResetData runs first, so placeholders show until the
 * callbacks arrive. Other players' stats come through OnReceivedData, which also shows the panel
 * and sets the friend buttons. The user's stats come through OnUserDataReceived, which shows the
 * player element. opponentsID links the setup to the add and remove friend requests.
 */
using System;
using System.Collections.Generic;
using AsmodeeNet.Azure;
using AsmodeeNet.Foundation;
using AsmodeeNet.Localization;
using RentaBex.Common.Plugin.Data;
using RentaBex.Common.Plugin.Domain;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using DigitalTutors;

public class OpponentsDataPanel : MonoBehaviour
{

    [SerializeField] private HUD hud;

    [SerializeField] private ScreensManager screensManager;

    [SerializeField] private Text nick;
    /// <summary>
    /// Set by SetupWithPlayerID and SetupPlayerData. Used by AddFriend, RemoveFriend and
    /// CheckIfFriendsAlready.
    /// </summary>
    private int opponentsID;
    private bool opponentIsFriend;

    [SerializeField] private Text gamesPlayed;
    [SerializeField] private Text gamesWon;
    [SerializeField] private Text gamesLost;

    [SerializeField] private Image assassinIcon;
    [SerializeField] private Image kingIcon;

    [SerializeField] private Text bestRank;
    [SerializeField] private Text rank;

    [SerializeField] public Image avatar;

    [SerializeField] private Text playerIDText;

    [SerializeField] private Text playerEmail;
    [SerializeField] private Text steamID;

    [SerializeField] private GameObject[] karmaDots;

    [SerializeField] private Button addFriendBtn;
    [SerializeField] private Button removeFriendBtn;

    [SerializeField] private GameObject playerElement;
    [SerializeField] private GameObject friendElement;
    [SerializeField] private Sprite defaultAvatar;
    private NetworkManager.OnlineFriendData currentlySelectedFriend;

    /// <summary>
    /// Both callbacks start as empty lambdas, so Hide can invoke them without subscribers.
    /// </summary>
    public System.Action<bool> OnPanelClose = (bool a) => { };
    public Action onHide = () => { };

    public void Show()
    {
        this.gameObject.SetActive(true);
    }

    public void Hide()
    {
        // OnPanelClose runs before the panel is deactivated, and onHide runs after.
        OnPanelClose(false);
        this.gameObject.SetActive(false);
        onHide();
    }

    /// <summary>
    /// Only the stats are requested here. Name, avatar and rank keep their previous values, and the
    /// panel shows when the stats arrive.
    /// </summary>
    public void SetupWithPlayerID(int id)
    {
        opponentsID = id;
        this.hud.GetSpecifiedUserData(id, OnReceivedData);
    }

    public void SetupFromPlayerData(NetworkManager.OnlineFriendData player)
    {
        this.currentlySelectedFriend = player;
        this.ResetData();
        this.hud.GetSpecifiedUserData(player.Id, OnReceivedData);

        this.SetupPlayerData(player);
        this.screensManager.GetPlayerOnlineRankByID(player.Id, (NetworkManager.OnlineRank onlineRank) =>
        {
            // A rank of 0 is shown as N/A.
            if (onlineRank.rank == 0)
                this.rank.text = "N/A";
            else
                this.rank.text = onlineRank.rank.ToString();
        });
    }

    public void SetupUserData()
    {
        this.ResetData();
        this.screensManager.GetUserCustomData(this.OnUserDataReceived);
        this.SetupPlayerData(this.screensManager.GetCurrentUser());
        this.screensManager.GetPlayerOnlineRank(
            (NetworkManager.OnlineRank onlineRank) =>
            {
                if (onlineRank.rank == 0)
                    this.rank.text = "N/A";
                else
                    this.rank.text = onlineRank.rank.ToString();
            });
    }

    /// <summary>
    /// Used for other players only: it passes isUser as false and then makes the panel visible.
    /// </summary>
    private void OnReceivedData(OnlineSaveData data)
    {
        this.SetupOnReceiveOnlineSaveData(data, false);
        this.Show();
    }

    private void ResetData()
    {
        // Each localized format takes the count as {0}, shown as 0 until real stats arrive.
        this.gamesPlayed.text = string.Format(LocalizationManager.Localize("STATS_GAMES_PLAYED"), 0);
        this.gamesWon.text = string.Format(LocalizationManager.Localize("STATS_GAMES_WON"), 0);
        this.gamesLost.text = string.Format(LocalizationManager.Localize("STATS_GAMES_LOST"), 0);

        this.bestRank.text = "N/A";
    }

    private void SetupPlayerData(NetworkManager.OnlineFriendData playerData)
    {
        this.nick.text = playerData.Name;
        // Integer division: karma 45 gives level 2, which lights three dots. C# truncates toward
        // zero, so karma -5 gives level 0 and one dot, and -25 gives -1 and no dots.
        int karmaLevel = playerData.Karma / 20;
        this.playerIDText.text = "#" + playerData.Id;
        this.playerEmail.text = playerData.Email;
        opponentsID = playerData.Id;

        foreach (GameObject currKarmaDot in this.karmaDots)
            currKarmaDot.SetActive(false);

        // The loop is inclusive, so level 0 still lights one dot; karma at or above 20 times the
        // dot count lights them all.
        for (int i = 0; i <= karmaLevel && i < this.karmaDots.Length; i++)
            this.karmaDots[i].SetActive(true);

        // The default sprite is shown first, so it stays in place until a loaded avatar replaces
        // it.
        this.avatar.sprite = this.defaultAvatar;

        // With no avatar URL, the user details are fetched and the avatar loads from the URL they
        // return.
        if (playerData.AvatarURL == null || playerData.AvatarURL == string.Empty)
            screensManager.GetUserDetails(playerData.Id, (NetworkManager.OnlineFriendData player) =>
            {
                DynamicAvatarLoader.LoadPlayerAvatar(this, player.AvatarURL, this.avatar);
            });
        else
            DynamicAvatarLoader.LoadPlayerAvatar(this, playerData.AvatarURL, this.avatar);
    }

    private void SetupOnReceiveOnlineSaveData(OnlineSaveData data, bool isUser)
    {
        int kingsPlayed = 0;
        // TryParse leaves 0 when the text is null or not a number. Equal counts show the king
        // icon.
        int.TryParse(data.kingPlayed, out kingsPlayed);

        int assassinsPlayed = 0;
        int.TryParse(data.assassinsPlayed, out assassinsPlayed);

        if (kingsPlayed >= assassinsPlayed)
        {
            this.assassinIcon.gameObject.SetActive(false);
            this.kingIcon.gameObject.SetActive(true);
        }
        else
        {
            this.assassinIcon.gameObject.SetActive(true);
            this.kingIcon.gameObject.SetActive(false);
        }

        int gamesPlayed = 0;
        int.TryParse(data.gamesPlayed, out gamesPlayed);

        int gamesWon = 0;
        int.TryParse(data.gamesWon, out gamesWon);

        // Played and won show the raw strings, but lost is computed from the parsed values. For
        // example, "12" and "5" show 7 lost, and an unparsable value counts as 0.
        this.gamesPlayed.text = string.Format(LocalizationManager.Localize("STATS_GAMES_PLAYED"), data.gamesPlayed);
        this.gamesWon.text = string.Format(LocalizationManager.Localize("STATS_GAMES_WON"), data.gamesWon);

        this.gamesLost.text = string.Format(LocalizationManager.Localize("STATS_GAMES_LOST"), gamesPlayed - gamesWon);
        if (data.bestRank != null)
        {
            // Both "0" and "9999" are shown as N/A.
            if (data.bestRank == "0" || data.bestRank == "9999")
                this.bestRank.text = "N/A";
            else
                this.bestRank.text = data.bestRank;
        }
        else
        {
            this.bestRank.text = "N/A";
        }

        // isUser picks which element is shown. The friendship check runs only for other players.
        if (isUser)
        {
            this.playerElement.SetActive(true);
            this.friendElement.SetActive(false);
        }
        else
        {
            this.playerElement.SetActive(false);
            this.friendElement.SetActive(true);
            CheckIfFriendsAlready();
        }
    }

    private void OnUserDataReceived(OnlineSaveData data)
    {
        this.SetupOnReceiveOnlineSaveData(data, true);
    }

    public void OnCloseButtonClick(bool ingame)
    {
        if (ingame)
            this.hud.OnIngamePopupClosing();
        else
        {
            // Reports the screen change to analytics before hiding the panel.
            CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close");
            Hide();
        }
    }

    #region Network Friend Functions
    public void AddFriend()
    {
        // The button stays disabled until OnFriendAdded runs, which swaps it for the remove
        // button.
        this.addFriendBtn.interactable = false;
        this.hud.AddFriend(opponentsID, OnFriendAdded);
    }

    private void OnFriendAdded()
    {
        this.addFriendBtn.interactable = true;
        this.addFriendBtn.gameObject.SetActive(false);
        this.removeFriendBtn.gameObject.SetActive(true);
    }

    public void RemoveFriend()
    {
        // Mirrors AddFriend: the remove button stays disabled until OnFriendRemoved swaps the
        // buttons back.
        this.removeFriendBtn.interactable = false;
        this.hud.RemoveFriend(opponentsID, OnFriendRemoved);
    }

    private void OnFriendRemoved()
    {
        this.removeFriendBtn.interactable = true;
        this.addFriendBtn.gameObject.SetActive(true);
        this.removeFriendBtn.gameObject.SetActive(false);
    }

    /// <summary>
    /// Scans the friends list for opponentsID. A null list is treated as no friendship, which shows
    /// the add button.
    /// </summary>
    public void CheckIfFriendsAlready()
    {
        this.opponentIsFriend = false;
        List<NetworkManager.OnlineFriendData> playerFriends = this.screensManager.GetFriends();
        if (playerFriends != null)
        {
            for (int i = 0; i < playerFriends.Count; i++)
            {
                if (playerFriends[i].Id == this.opponentsID)
                {
                    this.opponentIsFriend = true;
                    break;
                }
            }
        }

        if (this.opponentIsFriend)
        {
            this.removeFriendBtn.gameObject.SetActive(true);
            this.addFriendBtn.gameObject.SetActive(false);
        }
        else
        {
            this.removeFriendBtn.gameObject.SetActive(false);
            this.addFriendBtn.gameObject.SetActive(true);
        }
    }

    #endregion

    public void OnDisconnect()
    {
        this.screensManager.ConnectionLogout();
        this.Hide();
    }

    public void ResetPassword()
    {
        // The handler is added before the request and removes itself when it runs, so it reacts to
        // one email notification.
        this.screensManager.onResetPasswordEmailSent += this.ResetPasswdCompleted;
        this.screensManager.ResetPassword();
    }

    private void ResetPasswdCompleted()
    {
        screensManager.onResetPasswordEmailSent -= ResetPasswdCompleted;
        screensManager.ShowPopup("SETTINGS_RESET_PASSWORD", "CONNECTION_RESET_PASSWORD_EMAIL", true, null, null);
    }

    public void OnEditProfile()
    {
        // The browser opens only when the player confirms the warning popup.
        screensManager.ShowPopup("HEADER_WARNING", "WEB_BROWSER_WARNING", false, () => Application.OpenURL("https://account.gamestudio.example/"), null);
    }
}
