/*
 * Builds the analytics events for a match's start and stop. Each event class holds public fields
 * set by the caller, and its LogEvent turns them into a property dictionary passed to
 * AmplitudeManager.LogEvent. The stop event adds the finish reason only for some stop reasons, and
 * the game statistics only when a GameStats is set. An online stop event can be stored in
 * AmplitudeManager until its rating change is known, then fetched and removed.
 */
using System.Collections.Generic;

public enum AmplitudeMatchStopReason
{
    NetworkError,
    QuitInGame,
    Victory,
    Defeat,
    PassAndPlayKingWon,
    PassAndPlayAssassinsWon
}

public class AmplitudeMathcStartEvent
{
    public string MapId;
    public GameManager.EGameMode Mode;
    public GameManager.EPlayerRole PlayerFaction;
    public string SessionId;
    public bool IsInviter;

    public void LogEvent()
    {
        AmplitudeManager.LogEvent("MATCH_START", new Dictionary<string, object>
        {
            { "map_id", MapId },
            { "mode", Mode.ToString() },
            { "player_faction", PlayerFaction.ToString() },
            { "session_id", SessionId },
            { "is_inviter", IsInviter }
        });
    }
}

public class AmplitudeMatchStopEvent
{
    public AmplitudeMatchStopReason SessionEndReason;
    public GameStats GameStats;
    public int TurnNum;
    public GameManager.EGameFinishedReason GameFinishReason;
    public int EloScoreStart;
    public int EloScoreEnd;

    public void LogEvent()
    {
        var properties = new Dictionary<string, object>
        {
            { "session_end_reason", SessionEndReason.ToString() },
            { "turn_num", TurnNum },
            { "elo_score_start", EloScoreStart },
            { "elo_score_end", EloScoreEnd }
        };
        // Only Victory, Defeat and the two pass-and-play outcomes send game_finish_reason;
        // NetworkError and QuitInGame leave the key out.
        if (SessionEndReason != AmplitudeMatchStopReason.NetworkError && SessionEndReason != AmplitudeMatchStopReason.QuitInGame)
        {
            properties.Add("game_finish_reason", GameFinishReason.ToString());
        }
        // With no GameStats the event is still logged, but without the session id, mode, faction
        // and the wound, kill and arrest counts.
        if (GameStats != null)
        {
            properties.Add("session_id", GameStats.GameID);
            properties.Add("mode", GameStats.GameMode.ToString());
            properties.Add("player_faction", GameStats.PlayerRole.ToString());
            properties.Add("king_wounded", GameStats.KingWounded);
            properties.Add("knights_killed", GameStats.KnightsKilled);
            properties.Add("assassins_killed", GameStats.AssassinsKilled);
            properties.Add("assassins_arrested", GameStats.AssassinsArrested);
            properties.Add("citizens_arrested", GameStats.CitizensArrested);
        }
        AmplitudeManager.LogEvent("MATCH_STOP", properties);
    }
}

/// <summary>
/// An online match's stop event waits here for the server's outcome, which adds the rating change before it is
/// logged.
/// </summary>
public static partial class AmplitudeManager
{
    static AmplitudeMatchStopEvent storedMatchStopEvent;

    public static void StoreMatchStopEvent(AmplitudeMatchStopEvent matchStopEvent)
    {
        // A later call replaces an event that has not been removed yet.
        storedMatchStopEvent = matchStopEvent;
    }

    public static AmplitudeMatchStopEvent GetStoredMatchStopEvent()
    {
        // With nothing stored, a fresh event is returned whose Elo scores are -1 rather than 0;
        // its other fields keep their defaults.
        return storedMatchStopEvent ?? new AmplitudeMatchStopEvent { EloScoreStart = -1, EloScoreEnd = -1 };
    }

    public static void RemoveStoredEvent()
    {
        storedMatchStopEvent = null;
    }
}
