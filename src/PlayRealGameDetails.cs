using System.Collections.Generic;
using UnityEngine;
using com.daysofwonder;

/// <summary>
/// Plain data holder for one game: its ID, its players and its configuration, all set by the
/// caller.
/// </summary>
public class PlayRealGameDetails : IGameDetails
{
    public long game_id
    {
        get;
        set;
    }

    public List<Player> players
    {
        get;
        set;
    }

    public com.daysofwonder.async.GameConfiguration configuration
    {
        get;
        set;
    }
}
