using System.Collections;
using UnityEngine;

/// <summary>
/// One square of a board: its type from the map file, its grid coordinates, the piece standing on
/// it, and the highlights drawn on it (selection, reachable, path, target, blocked, occupant and
/// tutorial markers).
/// </summary>
public class BaseTileScript : MonoBehaviour
{
    /// <summary>
    /// Bit values as written in the map files (a tile's number is the sum of its flags).
    /// </summary>
    [System.Flags]
    public enum ETileType
    {
        Ground = 0,
        Roof = 1,
        CitizenStart = 2,
        KingStart = 4,
        KnightStart = 8,
        CastleEntrance = 16,
        KingStart1 = 32,
        KingStart2 = 64,
        KnightStart1 = 128,
        KnightStart2 = 256
    }

    private const float BLOCKED_BLINK_TIME = 0.5f;

    [SerializeField]
    private TileMarkerScript selectionMarker;
    [SerializeField]
    private TileMarkerScript availableMarker;
    [SerializeField]
    private TileMarkerScript pathMarker;
    [SerializeField]
    private TileMarkerScript targetMarker;
    [SerializeField]
    private TileMarkerScript blockedMarker;
    [SerializeField]
    private CharacterTileMarker characterMarker;
    [SerializeField]
    private GameObject kingTutorialMarkerPrefab;
    [SerializeField]
    private GameObject assassinsTutorialMarkerPrefab;
    [SerializeField]
    private float characterStartRotation;
    [SerializeField]
    private BaseCharacterScript.EFacingDirection castleEnterDirection = BaseCharacterScript.EFacingDirection.Up;

    private ETileType tileType;
    private Vector2 coord;
    private bool isSelected;
    private GameObject tutorialMarker;

    public BaseCharacterScript Character { get; set; }
    public ETileType TileType => tileType;
    public bool IsEmpty => Character == null;
    public bool IsOccupied => Character != null;
    public bool IsRoof => (tileType & ETileType.Roof) != 0;
    public bool IsCastleGate => (tileType & ETileType.CastleEntrance) != 0;
    public bool IsSelected => isSelected;
    public float CharacterStartRotation => characterStartRotation;
    public BaseCharacterScript.EFacingDirection CastleEnterDirection => castleEnterDirection;
    public bool IsAvailable => availableMarker.gameObject.activeSelf;
    public bool IsOnPath => pathMarker.gameObject.activeSelf || targetMarker.gameObject.activeSelf;

    public void Init(ETileType type)
    {
        tileType = type;
        Character = null;
        RemoveTutorialMarker();
    }

    public void SetCoord(int x, int y)
    {
        coord = new Vector2(x, y);
        name = "Tile " + x + "," + y;
    }

    public Vector2 GetCoord()
    {
        return coord;
    }

    public void ToggleSelection()
    {
        if (isSelected)
        {
            Deselect();
        }
        else
        {
            SelectCharacter();
        }
    }

    public void SelectCharacter()
    {
        isSelected = true;
        selectionMarker.SetActive(true);
    }

    /// <summary>
    /// Clears the selection and every highlight; with hideTutorialMarker the tutorial marker is
    /// hidden too (it stays spawned and comes back with ShowTutorialMarker).
    /// </summary>
    public void Deselect(bool hideTutorialMarker = false)
    {
        isSelected = false;
        selectionMarker.SetActive(false);
        availableMarker.SetActive(false);
        pathMarker.SetActive(false);
        targetMarker.SetActive(false);
        if (hideTutorialMarker && tutorialMarker != null)
        {
            tutorialMarker.SetActive(false);
        }
    }

    public IEnumerator ShowAsAvailable()
    {
        availableMarker.SetActive(true);
        yield return null;
    }

    public void ShowAsPath()
    {
        availableMarker.SetActive(false);
        pathMarker.SetActive(true);
    }

    public void ShowAsTarget()
    {
        pathMarker.SetActive(false);
        targetMarker.SetActive(true);
    }

    public void ShowAsBlocked()
    {
        StopCoroutine("BlinkBlocked");
        StartCoroutine("BlinkBlocked");
    }

    private IEnumerator BlinkBlocked()
    {
        blockedMarker.SetActive(true);
        yield return new WaitForSeconds(BLOCKED_BLINK_TIME);
        blockedMarker.SetActive(false);
    }

    public void ShowTileMarker()
    {
        characterMarker.UpdateTileMarker(Character);
    }

    public void HideTileMarker()
    {
        characterMarker.Hide();
    }

    /// <summary>
    /// The tutorial marker shows the side the user plays, on the tile the current step asks for.
    /// </summary>
    public void SpawnTutorialMarker(bool isUserKing)
    {
        RemoveTutorialMarker();
        tutorialMarker = Instantiate(isUserKing ? kingTutorialMarkerPrefab : assassinsTutorialMarkerPrefab, transform, false);
    }

    public void ShowTutorialMarker()
    {
        if (tutorialMarker != null)
        {
            tutorialMarker.SetActive(true);
        }
    }

    public void ToggleTutorialMarker()
    {
        if (tutorialMarker != null)
        {
            tutorialMarker.SetActive(!tutorialMarker.activeSelf);
        }
    }

    public void RemoveTutorialMarker()
    {
        if (tutorialMarker != null)
        {
            Destroy(tutorialMarker);
            tutorialMarker = null;
        }
    }
}
