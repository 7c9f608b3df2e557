/*
 * Shows one player row in the lobby list and hands the stored player data to onInfoClick when info
 * is pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using static NetworkManager;

public class LobbyPlayerView : MonoBehaviour
{ 
    [SerializeField] private Text nameLabel;
    [SerializeField] private Color onlineBGColor;
    [SerializeField] private Color offlineTextColor;
    [SerializeField] private Image background;

    private OnlineFriendData playerData;

    public System.Action<OnlineFriendData> onInfoClick;

    public void Setup(OnlineFriendData data, bool isOnline, bool isUser)
    {
        // The label is built as a star for friends, then the localized self tag in brackets for
        // the user, then the name, so a friend who is the user reads "★(tag)Name".
        nameLabel.text = data.IsFriend ? "★" : string.Empty;

        if (isUser)
        {
            nameLabel.text += string.Format("({0})", LocalizationManager.Localize("GAME_STATS_ME"));
        }

        nameLabel.text += data.Name;

        if (!isOnline)
        {
            nameLabel.color = offlineTextColor;
        }

        if (isOnline)
        {
            background.color = onlineBGColor;
        }

        playerData = data;
    }

    public void OnInfoClick()
    {
        onInfoClick(playerData);
    }
}
