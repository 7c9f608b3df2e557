using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// The device's view of the board: where a tile lies for `tap`, and the board as drawn for `show`, each tile with
/// the piece a player sees on it (a hidden assassin looks like a citizen unless its markers show).
/// </summary>
public static class BoardView
{
    public static void Attach()
    {
        Device.TilePosition = (x, y) => ShownGrid()?.GetTile(x, y)?.transform.position;
        Device.BoardView = Lines;
    }

    static GridScript ShownGrid()
    {
        BoardController board = Object.FindObjectOfType<BoardController>();
        return board != null && board.Grid != null && board.Grid.gameObject.activeInHierarchy ? board.Grid : null;
    }

    static IEnumerable<string> Lines()
    {
        GridScript grid = ShownGrid();
        if (grid == null) yield break;
        int w = (int)grid.GridSize.x, h = (int)grid.GridSize.y;
        yield return "board (K king, k wounded king, N knight, C citizen, A assassin, a hidden assassin with its marker;"
            + " ^ roof, # castle entrance; * reachable, + path, > selected):";
        yield return ("    " + string.Concat(Enumerable.Range(0, w).Select(x => x.ToString().PadRight(4)))).TrimEnd();
        for (int y = 0; y < h; y++)
        {
            var row = new StringBuilder(y.ToString().PadLeft(2) + "  ");
            for (int x = 0; x < w; x++)
            {
                BaseTileScript tile = grid.GetTile(x, y);
                row.Append(Piece(tile?.Character))
                    .Append(tile == null ? ' ' : tile.IsCastleGate ? '#' : tile.IsRoof ? '^' : ' ')
                    .Append(tile == null ? ' ' : tile.IsSelected ? '>' : tile.IsOnPath ? '+' : tile.IsAvailable ? '*' : ' ')
                    .Append(' ');
            }
            yield return row.ToString().TrimEnd();
        }
    }

    static char Piece(BaseCharacterScript c)
    {
        if (c == null) return '.';
        if (c.IsKing) return ((KingScript)c).IsWounded ? 'k' : 'K';
        if (c.IsKnight) return 'N';
        if (c.IsAssassin) return 'A';
        if (c.IsHiddenAssassin && SceneBuilder.Get<GameObject[]>(c, "assassinMarker").Any(m => m != null && m.activeInHierarchy)) return 'a';
        return 'C';
    }
}
