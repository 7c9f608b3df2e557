using System.Collections.Generic;
using AsmodeeNet.Foundation;
using RentaBex.Common.Plugin.Domain;
using RentaBex.CrossPromo.Plugin.Domain;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rankings screen with two lists: the online ranking as the server sends it (rank, name, score, games
/// played), and a leaderboard's best scores, loaded a page at a time as the list is scrolled to its end.
/// The user's own row is marked.
/// </summary>
public class LbScrollerController : MonoBehaviour
{
    [SerializeField] private ScreensManager screensManager;
    [SerializeField] private MainMenu mainMenu;
    [SerializeField] private Localize header;
    [SerializeField] private Text rowTemplate;
    [SerializeField] private VerticalLayoutGroup rowsScroll;

    [Header("Leaderboard")]
    [SerializeField] private string leaderboardName;
    [SerializeField] private string leaderboardPeriod;
    [SerializeField] private int pageSize = 20;

    private readonly List<Text> rows = new List<Text>();
    private bool showingLeaderboard;
    private int loadedScores;

    public void Show()
    {
        gameObject.SetActive(true);
        screensManager.onRankingReceived -= OnRankingReceived;
        screensManager.onRankingReceived += OnRankingReceived;
        ShowRanking();
    }

    public void Hide()
    {
        screensManager.onRankingReceived -= OnRankingReceived;
        gameObject.SetActive(false);
    }

    public void OnCloseButtonClick()
    {
        CoreApplication.Instance.AnalyticsManager.SetCurrentScreen("main_menu", "click_close", (Product)null);
        Hide();
        mainMenu.OnBackToMainMenu();
    }

    public void ShowRanking()
    {
        showingLeaderboard = false;
        header.UpdateWithNewKey("LEADERBOARD_RANKING");
        ClearRows();
        screensManager.GetOnlineRanking();
    }

    public void ShowLeaderboard()
    {
        showingLeaderboard = true;
        header.UpdateWithNewKey("LEADERBOARD_SCORES");
        ClearRows();
        loadedScores = 0;
        mainMenu.GetScoresFromLeaderboard(leaderboardName, leaderboardPeriod, pageSize, 0, OnScoresReceived);
    }

    /// <summary>
    /// The list was scrolled to its last row: the leaderboard's next page, once the previous one came full.
    /// </summary>
    public void OnScrolledToEnd()
    {
        if (showingLeaderboard && loadedScores > 0 && loadedScores % pageSize == 0)
        {
            mainMenu.GetScoresFromLeaderboard(leaderboardName, leaderboardPeriod, pageSize, loadedScores, OnScoresReceived);
        }
    }

    private void OnRankingReceived(List<NetworkManager.OnlineRank> ranks)
    {
        if (showingLeaderboard)
            return;
        ClearRows();
        foreach (NetworkManager.OnlineRank rank in ranks)
        {
            AddRow(rank.rank, rank.name, string.Format("{0} ({1})", rank.score, rank.nbgames), rank.id);
        }
    }

    /// <summary>
    /// Pages that arrive after the player left the leaderboard list are dropped.
    /// </summary>
    private void OnScoresReceived(ApiResponseUser[] scores)
    {
        if (!showingLeaderboard || !isActiveAndEnabled)
            return;
        foreach (ApiResponseUser score in scores)
        {
            AddRow(score.rank, score.login_name, score.score.ToString(), score.user_id);
        }
        loadedScores += scores.Length;
    }

    private void AddRow(long rank, string name, string value, int playerId)
    {
        bool isUser = playerId == screensManager.GetCurrentUser().Id;
        Text row = Instantiate(rowTemplate, rowsScroll.transform);
        row.gameObject.SetActive(true);
        row.text = string.Format("{0}. {1}{2}  {3}", rank, name, isUser ? " " + LocalizationManager.Localize("GAME_STATS_ME") : string.Empty, value);
        rows.Add(row);
    }

    private void ClearRows()
    {
        foreach (Text row in rows)
        {
            Destroy(row.gameObject);
        }
        rows.Clear();
    }
}
