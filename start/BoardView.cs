using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// The device's view of the board: where a tile lies for `tap`, and the board as drawn for `show`, each tile with
/// the piece a player sees on it (a hidden assassin looks like a citizen unless its markers show) and the arrow or
/// the tutorial's mark drawn on it.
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
        var arrows = new HashSet<BaseTileScript>(Object.FindObjectsOfType<TutorialArrowScript>().Where(a => a.gameObject.activeInHierarchy).Select(a => a.Tile));
        yield return "board (K king, k wounded king, N knight, C citizen, A assassin, a hidden assassin with its marker;"
            + " ^ roof, # castle entrance; * reachable, + path, > selected; v arrow, o tutorial's marked tile, @ both):";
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
                    .Append(Mark(tile != null && arrows.Contains(tile), tile != null && Marked(tile)));
            }
            yield return row.ToString().TrimEnd();
        }
    }

    /// An arrow points at the tile (the tutorial's piece to play, the king's start positions); the tutorial marks
    /// the tile to go to or act on.
    static char Mark(bool arrow, bool marked) => arrow ? (marked ? '@' : 'v') : marked ? 'o' : ' ';

    static bool Marked(BaseTileScript tile) => SceneBuilder.Get<GameObject>(tile, "tutorialMarker") is GameObject m && m != null && m.activeInHierarchy;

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
