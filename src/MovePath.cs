using System.Collections.Generic;

/// <summary>
/// A walk over the board: the tiles stepped on in order, without the start tile and ending at the
/// destination, and its action-point cost. No tiles means no path.
/// </summary>
public class MovePath
{
    public int cost;
    public List<BaseTileScript> pathTiles = new List<BaseTileScript>();
}
