/// <summary>
/// The numbers of one match shown at its end and sent with the match-stop event. The mode is set
/// before the match is set up, so Reset keeps it and clears only the match's counters.
/// </summary>
public class GameStats
{
    public GameManager.EGameMode GameMode { get; private set; }
    public GameManager.EPlayerRole PlayerRole { get; private set; }
    public int MapId { get; private set; }
    public string GameID { get; private set; }
    public int GameDurationTime { get; private set; }
    public bool KingWounded { get; private set; }
    public int AssassinsKilled { get; private set; }
    public int KnightsKilled { get; private set; }
    public int AssassinsArrested { get; private set; }
    public int CitizensArrested { get; private set; }

    public bool IsPassNPlay => GameMode == GameManager.EGameMode.PassPlay;
    public bool IsFirstTutorial => GameMode == GameManager.EGameMode.Tutorial1;
    /// <summary>
    /// Only the two multiplayer modes count as online; PassPlay, Tutorial1 and any other mode give
    /// false.
    /// </summary>
    public bool IsOnline =>
        GameMode == GameManager.EGameMode.Multiplayer ||
        GameMode == GameManager.EGameMode.MultiplayerFriendly;

    /// <summary>
    /// Reset also leaves PlayerRole, MapId and GameID as they are; a new match must set them again
    /// if they change.
    /// </summary>
    public void Reset()
    {
        GameDurationTime = 0;
        KingWounded = false;
        AssassinsKilled = KnightsKilled = AssassinsArrested = CitizensArrested = 0;
    }

    public void SetGameMode(GameManager.EGameMode mode)
    {
        GameMode = mode;
    }

    public void SetPlayerRole(GameManager.EPlayerRole role)
    {
        PlayerRole = role;
    }

    public void SetMapId(int mapId)
    {
        MapId = mapId;
    }

    public void SetGameID(string gameID)
    {
        GameID = gameID;
    }

    /// <summary>
    /// The value replaces the previous one as given; this class never counts time itself.
    /// </summary>
    public void SetGameDurationTime(int seconds)
    {
        GameDurationTime = seconds;
    }

    public void AssassinArrested()
    {
        // Each call adds one, so two arrests give 2; only Reset brings it back to 0.
        AssassinsArrested++;
    }

    public void CitizenArrested()
    {
        CitizensArrested++;
    }

    public void AssassinDead()
    {
        AssassinsKilled++;
    }

    public void KnightDead()
    {
        KnightsKilled++;
    }

    public void KingHit()
    {
        // The flag stays true however many hits follow, until Reset.
        KingWounded = true;
    }
}
