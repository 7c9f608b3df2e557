using UnityEngine;

/// <summary>
/// The log of the computer players' decisions (moves, kills, strikes, arrests, pushes, rounds and
/// games), written to the game log with an "AI" prefix.
/// </summary>
public class AILogger : MonoBehaviour
{
    private void Write(string text)
    {
        Debug.Log("AI " + text);
    }

    public void LogNewGame()
    {
        Write("new game");
    }

    public void LogNewRound(bool kingSide)
    {
        Write("new round: " + (kingSide ? "king" : "assassins"));
    }

    public void LogMovement(BaseCharacterScript.ECharacterType who, Vector2 from, Vector2 to)
    {
        Write(who + " moves " + from + " -> " + to);
    }

    public void LogKill(bool byKnight, Vector2 killer, Vector2 victim)
    {
        Write((byKnight ? "knight " : "assassin ") + killer + " kills " + victim);
    }

    public void LogHitKing(Vector2 assassin, Vector2 king)
    {
        Write("assassin " + assassin + " strikes the king " + king);
    }

    public void LogArrest(Vector2 knight, Vector2 citizen)
    {
        Write("knight " + knight + " arrests " + citizen);
    }

    public void LogPush(Vector2 knight, Vector2 target)
    {
        Write("knight " + knight + " pushes " + target);
    }
}
