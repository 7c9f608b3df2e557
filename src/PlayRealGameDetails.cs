/*
 * Holds a game's id, its player list and its configuration as settable properties for
 * IGameDetails.
 */
using System.Collections.Generic;
using UnityEngine;
using com.zenmerix;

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

    public com.zenmerix.async.GameConfiguration configuration
    {
        get;
        set;
    }
}
