using com.zenmerix.async;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Friendly-match wait panel over the map popup. The inviter sends the invitation (board and side) to the
/// friend and waits for the answer: an accepted one starts the friendly match, a declined one closes the
/// panel and says so; Cancel withdraws the invitation. The invited player, having accepted, starts at once.
/// </summary>
public class InvitationWaitPopup : MonoBehaviour
{
    [SerializeField] private ScreensManager screensManager;
    [SerializeField] private MapSelectPopup mapSelectPopup;
    [SerializeField] private Text friendName;

    private int mapId;
    private bool isSender;
    private long gameId = -1;

    public void Show(NetworkManager.OnlineFriendData friend, int mapId, bool isKing, bool isSender)
    {
        this.mapId = mapId;
        this.isSender = isSender;
        if (!isSender)
        {
            // The invited player plays the side the inviter left.
            if (isKing)
                screensManager.PlayAsKing();
            else
                screensManager.PlayAsAssassins();
            StartFriendlyGame();
            return;
        }

        gameId = -1;
        gameObject.SetActive(true);
        friendName.text = friend.Name;
        screensManager.onCreatedInvitationalGame += OnCreatedInvitationalGame;
        screensManager.onInvitationAnswered += OnInvitationAnswered;
        screensManager.CreateInvitationGame(mapId, isKing, new byte[0], friend.Id);
    }

    public void OnCancel()
    {
        Hide();
        if (gameId > 0)
        {
            screensManager.DeclineInvitation(gameId);
        }
    }

    private void Hide()
    {
        screensManager.onCreatedInvitationalGame -= OnCreatedInvitationalGame;
        screensManager.onInvitationAnswered -= OnInvitationAnswered;
        gameObject.SetActive(false);
    }

    private void OnCreatedInvitationalGame(GameCreatedRequest request)
    {
        gameId = request.details.game_id;
    }

    private void OnInvitationAnswered(InvitationAnsweredRequest answer)
    {
        if (answer.game_id != gameId)
            return;
        Hide();
        if (answer.accept)
        {
            StartFriendlyGame();
        }
        else
        {
            screensManager.ShowPopup("HEADER_WARNING", "INVITATION_DECLINED", true);
        }
    }

    private void StartFriendlyGame()
    {
        mapSelectPopup.Hide();
        AudioManager.instance.FadeToIngameMusic();
        screensManager.StartNewFriendlyGame(mapId, isSender);
    }
}
