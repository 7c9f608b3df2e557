/*
 * Holds the board as rows of tile components assigned in the inspector. On Init it reads a text
 * map from Resources that gives each tile its type flags, coordinates and castle-entrance status.
 * It also spawns clickable action buttons on tiles, with cost tokens picked from prefab arrays in
 * turn, and tracks the push arrows it creates so they can be destroyed later. Direction lookups
 * bound-check against GridSize, which comes from the map rather than from the length of the grid
 * array. Init must run before the neighbour methods, since it sets the tile coordinates they read.
 */
using System.Collections.Generic;
using UnityEngine;

public class GridScript : MonoBehaviour {
    [System.Serializable]
    public struct GridRow
    {
        public BaseTileScript[] tiles;
    }

    /// <summary>
    /// 10 by 10 until Init replaces it with the size read from the map.
    /// </summary>
    private Vector2 gridSize = new Vector2(10, 10);
    public Vector2 GridSize
    {
        get
        {
            return gridSize;
        }
    }
    /// <summary>
    /// Indexed as grid[y].tiles[x] and filled in the inspector. Init does not resize it, so the map
    /// size must fit within it.
    /// </summary>
    public GridRow[] grid = new GridRow[10];
    /// <summary>
    /// Indexed [x, y], the reverse of grid; holds each tile's raw type value from the map.
    /// </summary>
    private int[,] gridDescription;

    [SerializeField]
    private string MapDescriptionFile;
    
    [SerializeField]
    private ActionButton[] pushActionPrefabs;
    [SerializeField]
    private ActionButton[] shackleTokenPrefabs;
    [SerializeField]
    private ActionButton[] attackTokenPrefabs;
    [SerializeField]
    private GameObject[] cost1Prefabs;
    [SerializeField]
    private GameObject[] cost2Prefabs;
    [SerializeField]
    private GameObject[] moveCostPrefabs;
    [SerializeField]
    private ActionButton hitKingTokenPrefab;
    [SerializeField]
    private ActionButton killKingTokenPrefab;
    [SerializeField]
    private ActionButton enterCastleTokenPrefab;
    [SerializeField]
    private ActionButton revealAssassinTokenPrefab;
    [SerializeField]
    private ActionButton moveTokenPrefab;
    [SerializeField]
    private ActionButton climbTokenPrefab;
    [SerializeField]
    private DynamicArrow dynamicArrowPrefab;
    [SerializeField]
    private DynamicArrow dynamicArrowBodyPrefab;

    /// <summary>
    /// Arrows made by SetArrow, tracked so that HidePushArrow can destroy them.
    /// </summary>
    private List<DynamicArrow> dynamicArrowList = new List<DynamicArrow>();

    /// <summary>
    /// Every button made by a Show*TokenOnTile method is added here.
    /// </summary>
    private List<ActionButton> activeActionButtons = new List<ActionButton>();
    private List<BaseTileScript> castleEntrances = new List<BaseTileScript>();
    public List<BaseTileScript> CastleEntrances
    {
        get
        {
            return castleEntrances;
        }
    }

    public void Init(string mapDiscriptionName = null)
    {
        TextAsset mapDescription;
        // A null name falls back to the serialized MapDescriptionFile.
        if (mapDiscriptionName == null)
        {
            mapDescription = Resources.Load<TextAsset>(MapDescriptionFile);
        }
        else
        {
            mapDescription = Resources.Load<TextAsset>(mapDiscriptionName);
        }
        // Splitting on '\n' can leave a trailing '\r' on each line; int.Parse accepts it as
        // trailing white space.
        string[] lines = mapDescription.text.Split('\n');
        int lineIndex = 0;
        int maxX = int.Parse(lines[++lineIndex]);
        int maxY = int.Parse(lines[++lineIndex]);
        gridSize = new Vector2(maxX, maxY);
        gridDescription = new int[maxX, maxY];
        for (int i = 0; i < maxY; ++i)
        {

            const char splitChar = ',';
            // Row i of the board is on line i + 3, after the skipped line and the two size lines.
            string[] characterNumbers = lines[i + 3].Split(splitChar);
            for (int j = 0; j < maxX; ++j)
            {
                gridDescription[j, i] = int.Parse(characterNumbers[j]);
            }
        }
        // The rotating prefab indices start again at the first prefab for each new board.
        attackTokenID = cost1PrefabID = cost2PrefabID = pushTokenID = shackleTokenID = 0;
        // Arrows left from an earlier board are destroyed before the tiles are set up.
        HidePushArrow();
        SetupBoardGrid();
    }

    /// <summary>
    /// Builds an arrow body over the tile path only when the path spans more than one tile. A path
    /// whose first and last tiles are the same returns null and tracks nothing. tiles must hold at
    /// least one entry.
    /// </summary>
    public DynamicArrow SetArrow(List<BaseTileScript> tiles, ActionsRules.EPushDirection direction)
    {
        DynamicArrow arrow = null;
        BaseTileScript firstTile = tiles[0], lastTile = tiles[tiles.Count - 1];
        if (firstTile != lastTile)
        {
            arrow = Instantiate<DynamicArrow>(dynamicArrowBodyPrefab);
            arrow.CreateArrow(tiles, direction);
            dynamicArrowList.Add(arrow);
        }
        return arrow;
    }

    /// <summary>
    /// The cast truncates toward zero, so (2.7, 1.2) reads tile (2, 1).
    /// </summary>
    public BaseTileScript GetTile(Vector2 position)
    {
        return GetTile((int)position.x, (int)position.y);
    }

    /// <summary>
    /// Returns null outside 0 to GridSize - 1 on either axis instead of throwing.
    /// </summary>
    public BaseTileScript GetTile(int x, int y)
    {
        if (x < 0 || x >= GridSize.x || y < 0 || y >= GridSize.y)
        {
            return null;
        }
        return grid[y].tiles[x];
    }

    /// <summary>
    /// Next index into cost1Prefabs and cost2Prefabs. Each index wraps to 0 after its last prefab,
    /// so successive tokens cycle through the look variants.
    /// </summary>
    private int cost1PrefabID = 0;
    private int cost2PrefabID = 0;

    private void AddCost1TokenToButton(ActionButton button)
    {
        // The index is read, then advanced, and reset to 0 at the end of the array. With three
        // prefabs, calls use 0, 1, 2, 0 and so on.
        var cost1 = Instantiate<GameObject>(cost1Prefabs[cost1PrefabID++]);
        cost1PrefabID = cost1PrefabID >= cost1Prefabs.Length ? 0 : cost1PrefabID;
        cost1.transform.SetParent(button.transform, false);
    }
    private void AddCost2TokenToButton(ActionButton button)
    {
        var cost2 = Instantiate<GameObject>(cost2Prefabs[cost2PrefabID++]);
        cost2PrefabID = cost2PrefabID >= cost2Prefabs.Length ? 0 : cost2PrefabID;
        cost2.transform.SetParent(button.transform, false);
    }

    private void AddMoveCostTokenToButton(ActionButton button, int cost)
    {
        // Cost is clamped to Length, so any cost from Length up selects the last prefab; zero or
        // negative cost adds no token.
        cost = cost > moveCostPrefabs.Length ? moveCostPrefabs.Length : cost;
        if (cost > 0)
        {
            // Cost n picks prefab n - 1. With three prefabs, a cost of 2 shows the second and a
            // cost of 5 is clamped to show the third.
            var moveCostToken = Instantiate<GameObject>(moveCostPrefabs[cost - 1]);
            moveCostToken.transform.SetParent(button.transform, false);
        }
    }

    /// <summary>
    /// These rotate the same way as the cost-token indices, but for attack and shackle button
    /// prefabs.
    /// </summary>
    private int attackTokenID = 0;
    private int shackleTokenID = 0;
    /// <summary>
    /// Places an Arrest button bound to the character on the tile, with a one-cost token.
    /// </summary>
    public ActionButton ShowShackleTokenOnTile(BaseTileScript tile)
    {
        var shackleButton = Instantiate<ActionButton>(shackleTokenPrefabs[shackleTokenID++]);
        shackleTokenID = shackleTokenID >= shackleTokenPrefabs.Length ? 0 : shackleTokenID;
        shackleButton.Character = tile.Character;
        shackleButton.ActionType = ActionsRules.EActionType.Arrest;
        activeActionButtons.Add(shackleButton);
        shackleButton.transform.SetParent(tile.transform, false);
        AddCost1TokenToButton(shackleButton);
        return shackleButton;
    }


    /// <summary>
    /// Move buttons carry no character, only the Move action type and a cost token of the given
    /// size.
    /// </summary>
    public ActionButton ShowMoveTokenOnTile(BaseTileScript tile, int cost)
    {
        var moveButton = Instantiate<ActionButton>(moveTokenPrefab);
        moveButton.ActionType = ActionsRules.EActionType.Move;
        activeActionButtons.Add(moveButton);
        moveButton.transform.SetParent(tile.transform, false);
        AddMoveCostTokenToButton(moveButton, cost);
        return moveButton;
    }

    /// <summary>
    /// Uses the climb prefab but sets the same Move action type as ShowMoveTokenOnTile, so only the
    /// look differs.
    /// </summary>
    public ActionButton ShowClimbTokenOnTile(BaseTileScript tile, int cost)
    {
        var moveButton = Instantiate<ActionButton>(climbTokenPrefab);
        moveButton.ActionType = ActionsRules.EActionType.Move;
        activeActionButtons.Add(moveButton);
        moveButton.transform.SetParent(tile.transform, false);
        AddMoveCostTokenToButton(moveButton, cost);
        return moveButton;
    }


    /// <summary>
    /// The reveal button gets no cost token.
    /// </summary>
    public ActionButton ShowRevealAssassinTokenOnTile(BaseTileScript tile)
    {
        var revealButton = Instantiate<ActionButton>(revealAssassinTokenPrefab);
        revealButton.Character = tile.Character;
        activeActionButtons.Add(revealButton);
        revealButton.ActionType = ActionsRules.EActionType.RevealAssassin;
        revealButton.transform.SetParent(tile.transform, false);
        return revealButton;
    }

    /// <summary>
    /// A cost above 1 shows the two-cost token; a cost of 1 or less, zero included, shows the
    /// one-cost token.
    /// </summary>
    public ActionButton ShowAttackTokenOnTile(BaseTileScript tile, int cost)
    {
        var attackButton = Instantiate<ActionButton>(attackTokenPrefabs[attackTokenID++]);
        attackTokenID = attackTokenID >= attackTokenPrefabs.Length ? 0 : attackTokenID;
        attackButton.Character = tile.Character;
        attackButton.ActionType = ActionsRules.EActionType.Kill;
        activeActionButtons.Add(attackButton);
        attackButton.transform.SetParent(tile.transform, false);
        if (cost > 1)
        {
            AddCost2TokenToButton(attackButton);
        }
        else
        {
            AddCost1TokenToButton(attackButton);
        }
        return attackButton;
    }

    public ActionButton ShowEnterCastleTokenOnTile(BaseTileScript tile)
    {
        var enterCastleButton = Instantiate<ActionButton>(enterCastleTokenPrefab);
        enterCastleButton.Character = tile.Character;
        enterCastleButton.ActionType = ActionsRules.EActionType.EnterCastle;
        activeActionButtons.Add(enterCastleButton);
        enterCastleButton.transform.SetParent(tile.transform, false);
        AddCost1TokenToButton(enterCastleButton);
        return enterCastleButton;
    }

    public ActionButton ShowHitKingTokenOnTile(BaseTileScript tile)
    {
        var hitKingButton = Instantiate<ActionButton>(hitKingTokenPrefab);
        hitKingButton.Character = tile.Character;
        hitKingButton.ActionType = ActionsRules.EActionType.HitKing;
        activeActionButtons.Add(hitKingButton);
        hitKingButton.transform.SetParent(tile.transform, false);
        AddCost2TokenToButton(hitKingButton);
        return hitKingButton;
    }

    /// <summary>
    /// Differs from ShowHitKingTokenOnTile only in its prefab; it also sets HitKing as the action
    /// type.
    /// </summary>
    public ActionButton ShowKillKingTokenOnTile(BaseTileScript tile)
    {
        var hitKingButton = Instantiate<ActionButton>(killKingTokenPrefab);
        hitKingButton.Character = tile.Character;
        hitKingButton.ActionType = ActionsRules.EActionType.HitKing;
        activeActionButtons.Add(hitKingButton);
        hitKingButton.transform.SetParent(tile.transform, false);
        AddCost2TokenToButton(hitKingButton);
        return hitKingButton;
    }

    private int pushTokenID = 0;
    /// <summary>
    /// isSecondButton moves the button one unit along its local y, stacking it above a first push
    /// button on the same tile.
    /// </summary>
    public ActionButton ShowPushButtonOnTile(BaseTileScript tile, ActionsRules.EPushDirection direction, bool isSecondButton, int cost)
    {
        var pushButton = Instantiate<ActionButton>(pushActionPrefabs[pushTokenID++]);
        pushTokenID = pushTokenID >= pushActionPrefabs.Length ? 0 : pushTokenID;
        pushButton.Character = tile.Character;

        activeActionButtons.Add(pushButton);
        pushButton.transform.SetParent(tile.transform, false);
        if (isSecondButton)
        {
            pushButton.transform.Translate(new Vector3(0.0f, 1.0f, 0.0f));
        }
        // A direction outside the four cases leaves ActionType at the prefab's value.
        switch (direction)
        {
            case ActionsRules.EPushDirection.Up:
                pushButton.ActionType = ActionsRules.EActionType.PushUp;
                break;
            case ActionsRules.EPushDirection.Down:
                pushButton.ActionType = ActionsRules.EActionType.PushDown;
                break;
            case ActionsRules.EPushDirection.Left:
                pushButton.ActionType = ActionsRules.EActionType.PushLeft;
                break;
            case ActionsRules.EPushDirection.Right:
                pushButton.ActionType = ActionsRules.EActionType.PushRight;
                break;
        }
        // Same cost rule as the attack button: above 1 uses the two-cost token, anything else the
        // one-cost token.
        if (cost > 1)
        {
            AddCost2TokenToButton(pushButton);
        }
        else
        {
            AddCost1TokenToButton(pushButton);
        }
        return pushButton;
    }

    /// <summary>
    /// Destroys every tracked arrow except keepThisArrow, which becomes the only tracked arrow even
    /// if it was not tracked before. A null argument destroys them all.
    /// </summary>
    public void HidePushArrow(DynamicArrow keepThisArrow)
    {
        if (keepThisArrow == null)
        {
            HidePushArrow();
            return;
        }
        foreach (var a in dynamicArrowList)
        {
            if (a != keepThisArrow)
            {
                Destroy(a.gameObject);
            }
        }
        dynamicArrowList.Clear();
        dynamicArrowList.Add(keepThisArrow);
    }

    /// <summary>
    /// Destroys all tracked arrows and empties the list.
    /// </summary>
    public void HidePushArrow()
    {
        foreach (var a in dynamicArrowList)
        {
            Destroy(a.gameObject);
        }
        dynamicArrowList.Clear();
    }

    /// <summary>
    /// castleEntrances is rebuilt on each Init, so a tutorial layout's entrances do not stay on for
    /// the next game.
    /// </summary>
    private void SetupBoardGrid()
    {
        castleEntrances.Clear();
        // Setup grid
        for (int i = 0; i < GridSize.y; ++i)
        {
            for (int j = 0; j < GridSize.x; ++j)
            {
                BaseTileScript tile = GetTile(j, i);
                // The raw map value is cast straight to the tile-type flags, so one value can
                // combine several flags.
                tile.Init((BaseTileScript.ETileType)gridDescription[j, i]);
                if ((gridDescription[j, i] & (int)BaseTileScript.ETileType.CastleEntrance) != 0)
                {
                    castleEntrances.Add(tile);
                }
                tile.Deselect(false);
                // Stores (column, row), which GetCoord returns for the direction lookups below.
                tile.SetCoord(j, i);
            }
        }
    }

    /// <summary>
    /// Visits every tile within GridSize, row by row.
    /// </summary>
    public void ShowTilesMarkers()
    {
        for (int i = 0; i < GridSize.y; ++i)
        {
            for (int j = 0; j < GridSize.x; ++j)
            {
                BaseTileScript tile = GetTile(j, i);
                tile.ShowTileMarker();
            }
        }
    }

    /// <summary>
    /// Visits every tile within GridSize, row by row.
    /// </summary>
    public void HideTilesMarkers()
    {
        for (int i = 0; i < GridSize.y; ++i)
        {
            for (int j = 0; j < GridSize.x; ++j)
            {
                BaseTileScript tile = GetTile(j, i);
                tile.HideTileMarker();
            }
        }
    }

    /// <summary>
    /// True only when the neighbour in that direction is on the board and IsEmpty, so an edge tile
    /// gives false for the outward direction. Up is y - 1 and Down is y + 1.
    /// </summary>
    public bool IsNextTileAvailableAndEmpty(BaseTileScript tile, ActionsRules.EPushDirection direction)
    {
        Vector2 tileCoord = tile.GetCoord();
        bool retVal = false;
        // Avoid edge case for the pushing tiles
        switch (direction)
        {
            case ActionsRules.EPushDirection.Up:
                // && short-circuits, so IsEmpty is read only from a tile within the bounds.
                if (tileCoord.y > 0 && GetTile((int)tileCoord.x, (int)tileCoord.y - 1).IsEmpty)
                {
                    retVal = true;
                }
                break;
            case ActionsRules.EPushDirection.Left:
                if (tileCoord.x > 0 && GetTile((int)tileCoord.x - 1, (int)tileCoord.y).IsEmpty)
                {
                    retVal = true;
                }
                break;
            case ActionsRules.EPushDirection.Down:
                if (tileCoord.y < GridSize.y - 1 && GetTile((int)tileCoord.x, (int)tileCoord.y + 1).IsEmpty)
                {
                    retVal = true;
                }
                break;
            case ActionsRules.EPushDirection.Right:
                if (tileCoord.x < GridSize.x - 1 && GetTile((int)tileCoord.x + 1, (int)tileCoord.y).IsEmpty)
                {
                    retVal = true;
                }
                break;
        }
        return retVal;
    }

    /// <summary>
    /// Uses the same direction rules as IsNextTileAvailableAndEmpty, without the emptiness test,
    /// and returns null at the edge. Example: from (0, 3), Left gives null and Down gives (0, 4)
    /// when 4 &lt; GridSize.y.
    /// </summary>
    public BaseTileScript GetNextTileByDirection(BaseTileScript startTile, ActionsRules.EPushDirection direction)
    {
        Vector2 tileCoord = startTile.GetCoord();
        var retVal = (BaseTileScript)null;
        switch (direction)
        {
            case ActionsRules.EPushDirection.Down:
                if (tileCoord.y < GridSize.y - 1)
                {
                    retVal = GetTile((int)tileCoord.x, (int)tileCoord.y + 1);
                }
                break;
            case ActionsRules.EPushDirection.Left:
                if (tileCoord.x > 0)
                {
                    retVal = GetTile((int)tileCoord.x - 1, (int)tileCoord.y);
                }
                break;
            case ActionsRules.EPushDirection.Right:
                if (tileCoord.x < GridSize.x - 1)
                {
                    retVal = GetTile((int)tileCoord.x + 1, (int)tileCoord.y);
                }
                break;
            case ActionsRules.EPushDirection.Up:
                if (tileCoord.y > 0)
                {
                    retVal = GetTile((int)tileCoord.x, (int)tileCoord.y - 1);
                }
                break;
        }

        return retVal;
    }
}
