/// <summary>
/// Index of each statistic in the 6-byte user data a player sends when creating or joining an online game.
/// </summary>
public enum SaveHighscoreStats
{
    GamesPlayed = 0,
    GamesWon = 1,
    KingsPlayed = 2,
    KingsWon = 3,
    AssassinsPlayed = 4,
    AssassinsWon = 5
}
