using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The push arrow on the board: from the pushing knight's tile over the line of pushed pieces, in
/// the push direction.
/// </summary>
public class DynamicArrow : MonoBehaviour
{
    public List<BaseTileScript> Tiles { get; private set; } = new List<BaseTileScript>();
    public ActionsRules.EPushDirection Direction { get; private set; }

    public void CreateArrow(List<BaseTileScript> tiles, ActionsRules.EPushDirection direction)
    {
        Tiles = new List<BaseTileScript>(tiles);
        Direction = direction;
        Vector3 start = tiles[0].transform.position, end = tiles[tiles.Count - 1].transform.position;
        transform.position = (start + end) / 2;
        transform.localScale = new Vector3(1, 1, Vector3.Distance(start, end) + 1);
    }
}
