/// <summary>
/// What the rules need to know about the turn being played: the points left in each pool, the
/// shackles, how many kills the assassins already made, and the mode.
/// </summary>
public class GameTurnData
{
    public int AssassinsAP;
    public int KnightsAP;
    public int KingAP;
    public bool Shackles;
    public int AssassinationsThisTurn;
    public bool AssassinsMarkersShown;
    public GameManager.EGameMode GameMode;

    public void Setup(int assassinsAP, int knightsAP, int kingAP, bool shackles, int assassinationsThisTurn,
        bool assassinsMarkersShown, GameManager.EGameMode gameMode)
    {
        AssassinsAP = assassinsAP;
        KnightsAP = knightsAP;
        KingAP = kingAP;
        Shackles = shackles;
        AssassinationsThisTurn = assassinationsThisTurn;
        AssassinsMarkersShown = assassinsMarkersShown;
        GameMode = gameMode;
    }
}
