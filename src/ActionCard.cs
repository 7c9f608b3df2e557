/// <summary>
/// The action card of a round: the points of each pool (king, knights, assassins) and whether the
/// knights hold shackles to arrest with. The printed values are kept so the card can be restored.
/// </summary>
public class ActionCard
{
    private const int CHEAT_AP = 99;

    private readonly int kingAP, knightsAP, assassinsAP;
    private readonly bool shackles;

    /// <summary>
    /// A blank card (before the first draw) has ID -1, which no deck card uses.
    /// </summary>
    public ActionCard() : this(-1, 0, 0, 0, false)
    {
    }

    public ActionCard(int id, int kingAP, int knightsAP, int assassinsAP, bool shackles)
    {
        ID = id;
        this.kingAP = kingAP;
        this.knightsAP = knightsAP;
        this.assassinsAP = assassinsAP;
        this.shackles = shackles;
        ResetCard();
    }

    public int ID { get; private set; }
    public int KingAP { get; set; }
    public int KnightsAP { get; set; }
    public int AssassinsAP { get; set; }
    public bool Shackles { get; set; }

    public void UseKingAP(int points)
    {
        KingAP -= points;
    }

    public void UseKnightsAP(int points)
    {
        KnightsAP -= points;
    }

    public void UseAssassinsAP(int points)
    {
        AssassinsAP -= points;
    }

    public void UseShackles()
    {
        Shackles = false;
    }

    public void AddShackles()
    {
        Shackles = true;
    }

    public void CheatCard()
    {
        KingAP = KnightsAP = AssassinsAP = CHEAT_AP;
        Shackles = true;
    }

    public void ResetCard()
    {
        KingAP = kingAP;
        KnightsAP = knightsAP;
        AssassinsAP = assassinsAP;
        Shackles = shackles;
    }
}
