using System.Collections.Generic;
using com.zenmerix.async;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The friends lobby of the friendly-match setup: the friends with who is online, the friend to invite picked
/// by a tap on its row, and the invitations received (at login, or live while the menu is open), each accepted
/// by a tap on its row or declined with its row's decline button. Rows are counted from 1, friends and invitations
/// each on their own.
/// </summary>
public class FriendsListPanel : MonoBehaviour
{
    [SerializeField] private ScreensManager screensManager;
    [SerializeField] private MainMenu mainMenu;
    [SerializeField] private MapSelectPopup mapSelectPopup;
    [SerializeField] private Text rowTemplate;
    [SerializeField] private Button declineButtonTemplate;
    [SerializeField] private VerticalLayoutGroup rowsScroll;

    private readonly List<Text> rows = new List<Text>();
    private List<NetworkManager.OnlineFriendData> friends = new List<NetworkManager.OnlineFriendData>();
    private List<StatusReport> invitations = new List<StatusReport>();
    private int selectedFriendId;

    void OnEnable()
    {
        mainMenu.onBuddiesUpdated += OnBuddiesUpdated;
        mainMenu.onRecievedInvitationList += OnRecievedInvitationList;
        friends = screensManager.GetFriends();
        invitations.Clear();
        selectedFriendId = 0;
        Refresh();
    }

    void OnDisable()
    {
        mainMenu.onBuddiesUpdated -= OnBuddiesUpdated;
        mainMenu.onRecievedInvitationList -= OnRecievedInvitationList;
    }

    public void OnFriendClick(int row)
    {
        NetworkManager.OnlineFriendData friend = friends[row - 1];
        selectedFriendId = friend.Id;
        mapSelectPopup.OnFriendSelected(friend.playerData);
        Refresh();
    }

    /// <summary>
    /// The invitation's data tell the board and the inviter's side; the invited player takes the other one.
    /// </summary>
    public void OnAcceptClick(int row)
    {
        StatusReport invitation = invitations[row - 1];
        NetworkManager.OnlineGameData game = PlayRealGameController.GetGameData(invitation.configuration.data);
        mapSelectPopup.AcceptFriendsInvitation(invitation.game_id, friends.Find(friend => friend.Name == game.Name), game.MapId, !game.IsKing);
    }

    public void OnDeclineClick(int row)
    {
        mainMenu.DeclineFriendsInvitation(invitations[row - 1].game_id);
        invitations.RemoveAt(row - 1);
        Refresh();
    }

    private void OnBuddiesUpdated(List<NetworkManager.OnlineFriendData> buddies)
    {
        friends = buddies;
        Refresh();
    }

    private void OnRecievedInvitationList(List<StatusReport> reports)
    {
        invitations = reports;
        Refresh();
    }

    private void Refresh()
    {
        foreach (Text row in rows)
        {
            Destroy(row.gameObject);
        }
        rows.Clear();
        for (int i = 0; i < friends.Count; i++)
        {
            NetworkManager.OnlineFriendData friend = friends[i];
            int number = i + 1;
            AddRow(string.Format("{0}. {1}★{2} ({3})", number, friend.Id == selectedFriendId ? "> " : string.Empty, friend.Name,
                LocalizationManager.Localize(friend.IsActive ? "FRIENDS_ONLINE" : "FRIENDS_OFFLINE")), () => OnFriendClick(number));
        }
        for (int i = 0; i < invitations.Count; i++)
        {
            NetworkManager.OnlineGameData game = PlayRealGameController.GetGameData(invitations[i].configuration.data);
            int number = i + 1;
            Text row = AddRow(number + ". " + string.Format(LocalizationManager.Localize("INVITATION_FROM"), game.Name, game.MapId + 1,
                LocalizationManager.Localize(game.IsKing ? "MAP_SCREEN_ROLE_ASSASSINS" : "MAP_SCREEN_ROLE_KING")), () => OnAcceptClick(number));
            Button decline = Instantiate(declineButtonTemplate, row.transform);
            decline.gameObject.SetActive(true);
            decline.onClick.AddListener(() => OnDeclineClick(number));
        }
    }

    /// <summary>
    /// A row is a button the panel wires to its handler, as rows are made at run time.
    /// </summary>
    private Text AddRow(string text, UnityAction onTap)
    {
        Text row = Instantiate(rowTemplate, rowsScroll.transform);
        row.gameObject.SetActive(true);
        row.text = text;
        row.GetComponent<Button>().onClick.AddListener(onTap);
        rows.Add(row);
        return row;
    }
}
