/*
 * Spawns characters from prefabs onto grid tiles whose TileType flags mark start positions.
 * SetupCharacter parents each one under CharactersNode and links tile and character both ways.
 * Init must run first so the grid is set; the id-list PlaceAssassinsTeam sets the grid itself. The
 * role queries read CharactersNode's children at call time rather than keeping a list. The order
 * of citizensPrefabs is shared state: the random overload shuffles it, the id-list overload
 * rewrites it, and GetCitizensIds reports it. So with unique ids, ids read after one placement and
 * passed back to the id-list overload put the same citizens on the same tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterSpawner : MonoBehaviour
{
    /// <summary>
    /// Set by Init or by the id-list PlaceAssassinsTeam; every other placement method reads it and
    /// needs it set.
    /// </summary>
    private GridScript grid;
    [SerializeField]
    private BaseCharacterScript kingPrefab;
    [SerializeField]
    private BaseCharacterScript knightPrefab;
    /// <summary>
    /// The placement methods rewrite the order of this array; GetCitizenById searches it and
    /// GetCitizensIds reports it.
    /// </summary>
    [SerializeField]
    private CitizenScript[] citizensPrefabs;
    /// <summary>
    /// Parent of every spawned character; the Get* queries and RemoveAllCharacters work from its
    /// children.
    /// </summary>
    [SerializeField]
    private GameObject CharactersNode;
    /// <summary>
    /// SetupCharacter adds this to the tile position: x goes to world x and y goes to world z,
    /// while height stays the tile's.
    /// </summary>
    [SerializeField]
    private Vector2 TileOffset;

    /// <summary>
    /// Set whenever a king is spawned by the king placement methods or SpawnCharacter; Init clears
    /// it.
    /// </summary>
    public KingScript King { get; private set; }
    /// <summary>
    /// Height of CharactersNode, the parent under which every character is placed.
    /// </summary>
    public float OffsetY
    {
        get
        {
            return CharactersNode.transform.position.y;
        }
    }

    /// <summary>
    /// Clearing King here drops any reference left from an earlier board.
    /// </summary>
    public void Init(GridScript _grid)
    {
        grid = _grid;
        King = null;
    }

    /// <summary>
    /// Does nothing when no king has been spawned since Init.
    /// </summary>
    public void UpdateKingToken(bool shouldDisplayToken)
    {
        if (King != null)
        {
            King.UpdateDisplayTokens(shouldDisplayToken);
        }
    }

    /// <summary>
    /// Spawns citizens in the given id order, one per CitizenStart tile, scanning row by row (j),
    /// then column by column (i). citizensIds needs an entry for each such tile. Example: ids [3,
    /// 1] with start tiles (4, 0) and (2, 5) put citizen 3 on (4, 0) and citizen 1 on (2, 5),
    /// because row 0 is scanned before row 5.
    /// </summary>
    public void PlaceAssassinsTeam(List<int> citizensIds, GridScript _grid)
    {
        grid = _grid;
        Vector2 GridSize = grid.GridSize;
        var citizenIndex = 0;
        // Collects the spawned prefabs in spawn order. It is as long as citizensPrefabs, so the
        // board must not hold more CitizenStart tiles than there are prefabs.
        CitizenScript[] tmpCitizensPrefabs = new CitizenScript[citizensPrefabs.Length];
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                if ((tile.TileType & BaseTileScript.ETileType.CitizenStart) != 0)
                {
                    var citizenToSpawn = GetCitizenById(citizensIds[citizenIndex]);
                    var citizen = Instantiate<CitizenScript>(citizenToSpawn);
                    tmpCitizensPrefabs[citizenIndex++] = citizenToSpawn;
                    if (citizen != null)
                    {
                        // Both marker flags are off here, while the other overload passes
                        // userIsAssassin as the first flag.
                        citizen.ActivateMarkers(false, false);
                        SetupCharacter(citizen, tile);
                    }
                }
            }
        }
        // citizensPrefabs is replaced by the spawned order, so GetCitizensIds reports this order;
        // the prefabs left unspawned follow it, so the array keeps every prefab.
        citizensPrefabs.Except(tmpCitizensPrefabs).ToArray().CopyTo(tmpCitizensPrefabs, citizenIndex);
        citizensPrefabs = tmpCitizensPrefabs;
    }

    /// <summary>
    /// Spawns citizens in the current citizensPrefabs order onto CitizenStart tiles, scanning row
    /// by row, using the grid stored by Init. When asked to shuffle, the shuffled order is kept, so
    /// GetCitizensIds then reports the order actually used.
    /// </summary>
    public void PlaceAssassinsTeam(bool userIsAssassin, bool shouldRandomizeCitizens)
    {
        if (shouldRandomizeCitizens)
        {
            // The seed is the current clock second (0 to 59). Two calls within the same second,
            // starting from the same order, give the same shuffle.
            System.Random random = new System.Random(DateTime.Now.Second);
            // OrderBy sorts on one random key drawn per element, giving a shuffled copy that
            // replaces the array.
            citizensPrefabs = citizensPrefabs.OrderBy(x => random.Next()).ToArray();
        }
        Vector2 GridSize = grid.GridSize;
        var citizenIndex = 0;
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                if ((tile.TileType & BaseTileScript.ETileType.CitizenStart) != 0)
                {
                    var citizen = Instantiate<CitizenScript>(citizensPrefabs[citizenIndex++]);
                    if (citizen != null)
                    {
                        citizen.ActivateMarkers(userIsAssassin, false);
                        SetupCharacter(citizen, tile);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first prefab whose CitizenId matches, or null when none does.
    /// </summary>
    private CitizenScript GetCitizenById(int id)
    {
        return System.Array.Find(citizensPrefabs, x => x.CitizenId == id);
    }

    /// <summary>
    /// Spawns a king on each KingStart tile and a knight on each KnightStart tile. KingStart is
    /// tested first, so a tile with both flags gets only a king. With several KingStart tiles, King
    /// ends up as the last one scanned.
    /// </summary>
    public void PlaceKingTeam()
    {
        Vector2 GridSize = grid.GridSize;
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                BaseCharacterScript newChar = null;
                if ((tile.TileType & BaseTileScript.ETileType.KingStart) != 0)
                {
                    newChar = Instantiate<BaseCharacterScript>(kingPrefab);
                    King = newChar as KingScript;
                }
                else if ((tile.TileType & BaseTileScript.ETileType.KnightStart) != 0)
                {
                    newChar = Instantiate<BaseCharacterScript>(knightPrefab);
                }
                if (newChar != null)
                {
                    SetupCharacter(newChar, tile);
                }
            }
        }
    }

    /// <summary>
    /// Adds knights on KnightStart1 tiles and removes any character on KingStart2 tiles; no king is
    /// spawned here.
    /// </summary>
    public void PlaceKingTeamPos1()
    {
        Vector2 GridSize = grid.GridSize;
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                BaseCharacterScript newChar = null;
                if ((tile.TileType & BaseTileScript.ETileType.KnightStart1) != 0)
                {
                    newChar = Instantiate<BaseCharacterScript>(knightPrefab);
                }
                else if ((tile.TileType & BaseTileScript.ETileType.KingStart2) != 0)
                {
                    if (tile.Character != null)
                    {
                        Destroy(tile.Character.gameObject);
                    }
                    // Destroy only takes effect at the end of the frame, so the tile's reference
                    // is dropped right away.
                    tile.Character = null;
                }
                if (newChar != null)
                {
                    SetupCharacter(newChar, tile);
                }
            }
        }
    }

    /// <summary>
    /// Mirror of PlaceKingTeamPos1: knights go on KnightStart2 tiles and KingStart1 tiles are
    /// cleared.
    /// </summary>
    public void PlaceKingTeamPos2()
    {
        Vector2 GridSize = grid.GridSize;
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                BaseCharacterScript newChar = null;
                if ((tile.TileType & BaseTileScript.ETileType.KnightStart2) != 0)
                {
                    newChar = Instantiate<BaseCharacterScript>(knightPrefab);
                }
                else if ((tile.TileType & BaseTileScript.ETileType.KingStart1) != 0)
                {
                    if (tile.Character != null)
                    {
                        Destroy(tile.Character.gameObject);
                    }
                    tile.Character = null;
                }
                if (newChar != null)
                {
                    SetupCharacter(newChar, tile);
                }
            }
        }
    }

    /// <summary>
    /// Spawns the king on KingStart1 tiles and removes whatever stands on KingStart2 tiles, so a
    /// king left on the other start is taken off.
    /// </summary>
    public void PlaceKingPos1()
    {
        Vector2 GridSize = grid.GridSize;
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                BaseCharacterScript newChar = null;
                if ((tile.TileType & BaseTileScript.ETileType.KingStart1) != 0)
                {
                    newChar = Instantiate<BaseCharacterScript>(kingPrefab);
                    King = newChar as KingScript;
                }
                else if ((tile.TileType & BaseTileScript.ETileType.KingStart2) != 0)
                {
                    if (tile.Character != null)
                    {
                        Destroy(tile.Character.gameObject);
                        tile.Character = null;
                    }
                }
                if (newChar != null)
                {
                    SetupCharacter(newChar, tile);
                }
            }
        }
    }

    /// <summary>
    /// Same as PlaceKingPos1 with the two king starts swapped.
    /// </summary>
    public void PlaceKingPos2()
    {
        Vector2 GridSize = grid.GridSize;
        for (int j = 0; j < GridSize.y; ++j)
        {
            for (int i = 0; i < GridSize.x; ++i)
            {
                BaseTileScript tile = grid.GetTile(i, j);
                BaseCharacterScript newChar = null;
                if ((tile.TileType & BaseTileScript.ETileType.KingStart2) != 0)
                {
                    newChar = Instantiate<BaseCharacterScript>(kingPrefab);
                    King = newChar as KingScript;
                }
                else if ((tile.TileType & BaseTileScript.ETileType.KingStart1) != 0)
                {
                    if (tile.Character != null)
                    {
                        Destroy(tile.Character.gameObject);
                        tile.Character = null;
                    }
                }
                if (newChar != null)
                {
                    SetupCharacter(newChar, tile);
                }
            }
        }
    }

    /// <summary>
    /// Places the character at the tile position plus TileOffset, turns it to the tile's start
    /// rotation, and links character and tile in both directions.
    /// </summary>
    private void SetupCharacter(BaseCharacterScript character, BaseTileScript tile)
    {
        Vector3 newTilePos = tile.transform.position;
        newTilePos.x += TileOffset.x;
        newTilePos.z += TileOffset.y;
        character.transform.position = newTilePos;
        // Because worldPositionStays is false, the coordinates set above become local to
        // CharactersNode, and the node's own transform is applied on top of them.
        character.transform.SetParent(CharactersNode.transform, false);
        character.Rotate(tile.CharacterStartRotation);
        // A tile holds one character: any earlier occupant is destroyed before the link is
        // overwritten.
        if (tile.Character != null)
        {
            Destroy(tile.Character.gameObject);
        }
        character.tile = tile;
        tile.Character = character;
    }

    /// <summary>
    /// Returns citizens that are not hidden assassins. By default, GetComponentsInChildren skips
    /// inactive objects.
    /// </summary>
    public List<CitizenScript> GetCitizens()
    {
        List<CitizenScript> citizens = new List<CitizenScript>();
        citizens.AddRange(CharactersNode.transform.GetComponentsInChildren<CitizenScript>().Where(character => character.IsCitizen && !character.IsHiddenAssassin));
        return citizens;
    }
    /// <summary>
    /// Returns every CitizenScript under CharactersNode, whatever its role.
    /// </summary>
    public List<CitizenScript> GetAllCitizens()
    {
        List<CitizenScript> allCitizens = new List<CitizenScript>();
        allCitizens.AddRange(CharactersNode.transform.GetComponentsInChildren<CitizenScript>());
        return allCitizens;
    }

    /// <summary>
    /// Returns the citizens whose IsHiddenAssassin flag is set.
    /// </summary>
    public List<CitizenScript> GetHiddenAssassins()
    {
        List<CitizenScript> hiddenAssassins = new List<CitizenScript>();
        hiddenAssassins.AddRange(CharactersNode.transform.GetComponentsInChildren<CitizenScript>().Where(character => character.IsHiddenAssassin == true));
        return hiddenAssassins;
    }
    /// <summary>
    /// Returns the citizens whose IsAssassin flag is set.
    /// </summary>
    public List<CitizenScript> GetAssassins()
    {
        List<CitizenScript> assassins = new List<CitizenScript>();
        assassins.AddRange(CharactersNode.transform.GetComponentsInChildren<CitizenScript>().Where(character => character.IsAssassin == true));
        return assassins;
    }

    /// <summary>
    /// Knights are found through the IsKnight flag on every BaseCharacterScript under the node.
    /// </summary>
    public List<BaseCharacterScript> GetKnights()
    {
        List<BaseCharacterScript> knights = new List<BaseCharacterScript>();
        knights.AddRange(CharactersNode.transform.GetComponentsInChildren<BaseCharacterScript>().Where(character => character.IsKnight == true));
        return knights;
    }

    /// <summary>
    /// Citizens are included, since they are passed around as BaseCharacterScript.
    /// </summary>
    public BaseCharacterScript[] GetAllCharacters()
    {
        return CharactersNode.GetComponentsInChildren<BaseCharacterScript>();
    }

    /// <summary>
    /// Each child is detached before it is destroyed. Destroy is deferred, so without the detach
    /// childCount would not drop and the loop would never end.
    /// </summary>
    public void RemoveAllCharacters()
    {
        while (CharactersNode.transform.childCount > 0)
        {
            var t = CharactersNode.transform.GetChild(0);
            t.parent = null;
            Destroy(t.gameObject);
        }
    }

    public void RemoveAllCitizens()
    {
    }

    /// <summary>
    /// Only the game object is destroyed; King and the tile's Character link are not touched here.
    /// </summary>
    public void RemoveKing()
    {
        if (King != null)
        {
            Destroy(King.gameObject);
        }
    }

    /// <summary>
    /// Read after a placement, this list follows the order in which citizens were placed on
    /// CitizenStart tiles.
    /// </summary>
    public List<int> GetCitizensIds()
    {
        var citizensIds = new List<int>();
        foreach (var c in citizensPrefabs)
        {
            citizensIds.Add(c.CitizenId);
        }
        return citizensIds;
    }

    /// <summary>
    /// tileState packs the character type in the low 4 bits and the citizen id above them.
    /// Example: 0x25 gives type 5 (a hidden assassin) on the citizen whose id is 2.
    /// </summary>
    public void SpawnCharacter(int tileState, BaseTileScript tile)
    {
        BaseCharacterScript character = null;
        // The low four bits are the type; for example, 0x25 & 0b1111 gives 5.
        int charType = tileState & 0b1111;
        // The high bits are the citizen id; for example, 0x25 >> 4 gives 2.
        CitizenScript citizen = GetCitizenById(tileState >> 4);
        // HiddenAssassin and Assassin call SetupCharacter inside their own case and leave
        // character null. So the shared SetupCharacter below runs only for Citizen, King and
        // Knight.
        switch ((BaseCharacterScript.ECharacterType)charType)
        {
            case BaseCharacterScript.ECharacterType.Citizen:
                character = Instantiate<CitizenScript>(citizen);
                break;
            case BaseCharacterScript.ECharacterType.HiddenAssassin:
                {
                    var cit = Instantiate<CitizenScript>(citizen);
                    cit.MakeCharacterHiddenAssassin();
                    SetupCharacter(cit, tile);
                }
                break;
            case BaseCharacterScript.ECharacterType.Assassin:
                {
                    var cit = Instantiate<CitizenScript>(citizen);
                    cit.MakeCharacterHiddenAssassin();
                    // Assassin reuses the hidden-assassin setup and then calls ToggleAssassin on
                    // top of it.
                    cit.ToggleAssassin();
                    SetupCharacter(cit, tile);
                }
                break;
            case BaseCharacterScript.ECharacterType.King:
                character = Instantiate<BaseCharacterScript>(kingPrefab);
                King = character as KingScript;
                break;
            case BaseCharacterScript.ECharacterType.Knight:
                character = Instantiate<BaseCharacterScript>(knightPrefab);
                break;
        }
        // A type value matching none of the cases leaves character null, so nothing is spawned.
        if (character != null)
        {
            SetupCharacter(character, tile);
        }
    }
}
