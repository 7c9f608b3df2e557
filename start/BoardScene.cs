/*
 * Builds the gameplay scene in code through a SceneBuilder, wiring components by setting their
 * serialized fields by name with SceneBuilder.Set. Build creates the GameManager and the board,
 * then calls Map for both maps, which reads each layout resource and makes one tile per cell
 * through Tile. The king start markers and the AI start tiles are then taken from those grids, so
 * the maps must be built first. Spawner and Piece make the piece prefabs, Controller lists their
 * animation states, and the GameManager receives its references last.
 */
using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime;
using UnityEngine;
using UnityEngine.Host;

/// <summary>
/// The board part of the "Gameplay" scene: the two maps with their tiles (colliders, highlights,
/// occupant markers) at their places, the king's start markers, the character spawner with the
/// pieces' prefabs (their animator states fire the animation events the pieces wait for), the two
/// computer players with their behaviour trees and values, the audio manager, and what the
/// GameManager holds of all this (board, rules, AIs, the decks' resource names).
/// </summary>
public static class BoardScene
{
    /// <summary>
    /// The masks given to the controller are built as 1 &lt;&lt; layer, so KingSideLayer 9 becomes
    /// 512 and CitizensLayer 10 becomes 1024; tiles, start markers and piece colliders are put on
    /// the matching layer.
    /// </summary>
    public const int TilesLayer = 8, KingSideLayer = 9, CitizensLayer = 10, StartPosLayer = 11;
    /// <summary>
    /// The spawner receives this many citizen prefabs, named Citizen1 to Citizen12 and given
    /// CitizenId 1 to 12.
    /// </summary>
    public const int CitizensCount = 12;
    /// <summary>
    /// Height of a roof tile in TilePosition; ground tiles sit at 0.
    /// </summary>
    const float RoofHeight = 0.6f;

    public static GameManager Build(SceneBuilder b)
    {
        var gameManager = b.Root("GameManager", typeof(GameManager)).GetComponent<GameManager>();
        GameObject board = b.Root("Board", typeof(BoardController), typeof(PushActionScript), typeof(BoxCollider));
        // The slab is 0.1 thick and centred 0.2 down, so it lies under the tile colliders, which
        // span y -0.1 to 0.1 on ground cells.
        board.GetComponent<BoxCollider>().size = new Vector3(11, 0.1f, 11);
        board.GetComponent<BoxCollider>().center = new Vector3(0, -0.2f, 0);
        var controller = board.GetComponent<BoardController>();
        // This single marker prefab is handed to every tile of both maps, and it fills both the
        // king and the assassins marker fields.
        GameObject tutorialMarker = b.Prefab("TutorialMarkerPrefab");
        // Each tuple names an entrance cell (x, y) and the direction stored as that tile's
        // castleEnterDirection; tiles that are not listed keep the field's default.
        MapScript map1 = Map(b, board, "Map1", tutorialMarker, new[] { (8, 0, BaseCharacterScript.EFacingDirection.Up), (0, 2, BaseCharacterScript.EFacingDirection.Left) });
        MapScript map2 = Map(b, board, "Map2", tutorialMarker, new[] { (4, 0, BaseCharacterScript.EFacingDirection.Up), (5, 0, BaseCharacterScript.EFacingDirection.Up) });
        // Passing true includes inactive objects, which is needed because Map deactivates each map
        // object before returning it.
        GridScript grid1 = map1.GetComponentInChildren<GridScript>(true), grid2 = map2.GetComponentInChildren<GridScript>(true);

        SceneBuilder.Set(controller, "gameManager", gameManager);
        SceneBuilder.Set(controller, "map1", map1);
        SceneBuilder.Set(controller, "map2", map2);
        SceneBuilder.Set(controller, "KingLayer", (LayerMask)(1 << KingSideLayer));
        SceneBuilder.Set(controller, "CitizensLayer", (LayerMask)(1 << CitizensLayer));
        // The selection mask covers both sides' layers: 512 | 1024 = 1536.
        SceneBuilder.Set(controller, "selectionMask", (LayerMask)((1 << KingSideLayer) | (1 << CitizensLayer)));
        SceneBuilder.Set(controller, "TilesLayer", (LayerMask)(1 << TilesLayer));
        SceneBuilder.Set(controller, "StartPosLayer", (LayerMask)(1 << StartPosLayer));
        // Both king start markers sit on map 2, at cells (1, 8) and (8, 8), so map 2's layout
        // needs at least 9 rows and 9 columns or the grid lookup throws.
        SceneBuilder.Set(controller, "StartPosMarker1", StartPos(b, map2, grid2, 1, 8, StartPosScript.EStartPosID.StartPos1));
        SceneBuilder.Set(controller, "StartPosMarker2", StartPos(b, map2, grid2, 8, 8, StartPosScript.EStartPosID.StartPos2));
        // One prefab holds both marks: its Blood and Shackle children become the bloodMark and the
        // arrestMark of its ActionTileMark.
        GameObject mark = b.Prefab("BloodSplit", typeof(ActionTileMark));
        SceneBuilder.Set(mark.GetComponent<ActionTileMark>(), "bloodMark", b.Child(mark, "Blood"));
        SceneBuilder.Set(mark.GetComponent<ActionTileMark>(), "arrestMark", b.Child(mark, "Shackle"));
        SceneBuilder.Set(controller, "bloodSplit", mark.GetComponent<ActionTileMark>());
        SceneBuilder.Set(controller, "characterSpawner", Spawner(b));

        // A single logger is shared by both AIs.
        var logger = b.Root("AILogger", typeof(AILogger)).GetComponent<AILogger>();
        GameObject assassinsAI = AI<AssassinsTeamAI>(b, "AssassinsAI", gameManager, logger, new AssassinsTurnTask());
        var assassins = assassinsAI.GetComponent<AssassinsTeamAI>();
        // Start tiles come from the grids built above and are looked up by (x, y), so every listed
        // cell must lie inside that map's layout.
        SceneBuilder.Set(assassins, "map1RoofStartPositions", Tiles(grid1, (5, 3), (2, 4), (8, 5), (0, 7)));
        SceneBuilder.Set(assassins, "map1Path1StartPositions", Tiles(grid1, (3, 2), (4, 4), (2, 6)));
        SceneBuilder.Set(assassins, "map1Path2StartPositions", Tiles(grid1, (6, 2), (7, 4), (8, 7)));
        SceneBuilder.Set(assassins, "map2RoofStartPositions", Tiles(grid2, (8, 1), (4, 2), (6, 5)));
        SceneBuilder.Set(assassins, "map2Path1StartPositions", Tiles(grid2, (0, 3), (2, 4), (3, 5), (1, 6)));
        SceneBuilder.Set(assassins, "map2Path2StartPositions", Tiles(grid2, (6, 3), (8, 4), (7, 6), (9, 7)));
        // Each tuple fills a pair of fields whose names are built by concatenation; for example,
        // DoubleKill sets minDoubleKillProbability to 0.3 and maxDoubleKillProbability to 0.9.
        foreach (var (name, min, max) in new[] { ("DoubleKill", 0.3f, 0.9f), ("CaptureAssassin", 0.1f, 0.6f), ("HitKing", 0.4f, 1f) })
        {
            SceneBuilder.Set(assassins, "min" + name + "Probability", min);
            SceneBuilder.Set(assassins, "max" + name + "Probability", max);
        }
        GameObject kingAI = AI<KingTeamAI>(b, "KingAI", gameManager, logger, new KingTurnTask());
        // The king AI gets only the capture pair, 0.3 to 0.9.
        SceneBuilder.Set(kingAI.GetComponent<KingTeamAI>(), "minCaptureAssassinProbability", 0.3f);
        SceneBuilder.Set(kingAI.GetComponent<KingTeamAI>(), "maxCaptureAssassinProbability", 0.9f);

        GameObject audio = b.Root("AudioManager", typeof(AudioManager));
        // Each of the four fields gets its own AudioSource, and all four are added to the same
        // object.
        foreach (string source in new[] { "musicSource", "sfxSource", "loopSource", "fadeSource" })
            SceneBuilder.Set(audio.GetComponent<AudioManager>(), source, audio.AddComponent<AudioSource>());

        // The board and a new GameRules are assigned directly and the rest by field name; the deck
        // fields receive resource names as strings, not loaded assets.
        gameManager.Board = controller;
        gameManager.GameRules = new GameRules();
        SceneBuilder.Set(gameManager, "assassinsAI", assassins);
        SceneBuilder.Set(gameManager, "kingAI", kingAI.GetComponent<KingTeamAI>());
        SceneBuilder.Set(gameManager, "DeckBoard1", "Deck1");
        SceneBuilder.Set(gameManager, "DeckBoard2", "Deck2");
        SceneBuilder.Set(gameManager, "TutorialDeck1", "TutorialDeck1");
        SceneBuilder.Set(gameManager, "TutorialDeck2", "TutorialDeck2");
        return gameManager;
    }

    /// The world position of tile (x, y): row 0 (the castle side) is the far side of the board.
    public static Vector3 TilePosition(int x, int y, bool roof) => new Vector3(x - 4.5f, roof ? RoofHeight : 0, 4.5f - y);

    /// A map (hidden until a game picks it) whose grid holds a tile object for every cell of its layout.
    static MapScript Map(SceneBuilder b, GameObject board, string layout, GameObject tutorialMarker,
        (int x, int y, BaseCharacterScript.EFacingDirection dir)[] entrances)
    {
        // The layout name is used three times: as the map object's name, as the grid's description
        // file and as the text resource read below.
        GameObject mapObject = b.Child(board, layout, typeof(MapScript));
        var map = mapObject.GetComponent<MapScript>();
        map.CameraPosition = new Vector3(0, 12, -8);
        map.MinCameraAngle = -30;
        map.MaxCameraAngle = 30;
        map.TacticalViewAngle = 0;
        var grid = b.Child(mapObject, "Grid", typeof(GridScript)).GetComponent<GridScript>();
        SceneBuilder.Set(grid, "MapDescriptionFile", layout);
        SceneBuilder.Set(grid, "dynamicArrowBodyPrefab", b.Prefab("PushArrow", typeof(DynamicArrow)).GetComponent<DynamicArrow>());
        // In the split text, entry 1 holds the width, entry 2 the height, and entry 3 + y the
        // comma-separated tile type numbers of row y; entry 0 is not read. A missing resource
        // makes Resources.Load return null, and the .text access then throws.
        string[] lines = Resources.Load<TextAsset>(layout).text.Split('\n');
        int width = int.Parse(lines[1]), height = int.Parse(lines[2]);
        grid.grid = new GridScript.GridRow[height];
        for (int y = 0; y < height; y++)
        {
            // A row needs at least width numbers; an empty entry, such as one left by a trailing
            // comma, makes int.Parse throw.
            int[] types = lines[3 + y].Split(',').Select(int.Parse).ToArray();
            grid.grid[y].tiles = new BaseTileScript[width];
            for (int x = 0; x < width; x++)
            {
                // The type is read as bit flags: any value with the Roof bit set is a roof cell
                // and is raised to RoofHeight, whatever its other bits are.
                bool roof = (types[x] & (int)BaseTileScript.ETileType.Roof) != 0;
                BaseTileScript tile = Tile(b, grid.gameObject, TilePosition(x, y, roof), tutorialMarker);
                // An entrance whose cell lies outside the layout matches no tile and is ignored.
                foreach (var entrance in entrances.Where(e => e.x == x && e.y == y))
                    SceneBuilder.Set(tile, "castleEnterDirection", entrance.dir);
                SceneBuilder.Set(tile, "characterStartRotation", 180f);
                grid.grid[y].tiles[x] = tile;
            }
        }
        mapObject.SetActive(false);
        return map;
    }

    static BaseTileScript Tile(SceneBuilder b, GameObject parent, Vector3 position, GameObject tutorialMarker)
    {
        GameObject go = b.Child(parent, "Tile", typeof(BaseTileScript), typeof(BoxCollider));
        go.layer = TilesLayer;
        go.transform.position = position;
        // The collider is one cell wide and one cell deep, matching the spacing of 1 in
        // TilePosition, so neighbouring tiles touch without overlapping.
        go.GetComponent<BoxCollider>().size = new Vector3(1, 0.2f, 1);
        var tile = go.GetComponent<BaseTileScript>();
        // Each name is both the child's name and the tile field it fills, and every marker starts
        // hidden.
        foreach (string marker in new[] { "selectionMarker", "availableMarker", "pathMarker", "targetMarker", "blockedMarker" })
        {
            GameObject m = b.Child(go, marker, typeof(TileMarkerScript));
            m.SetActive(false);
            SceneBuilder.Set(tile, marker, m.GetComponent<TileMarkerScript>());
        }
        // The occupant marker starts hidden and holds one colour for each kind of piece.
        GameObject occupant = b.Child(go, "characterMarker", typeof(MeshRenderer), typeof(CharacterTileMarker));
        occupant.SetActive(false);
        var colors = occupant.GetComponent<CharacterTileMarker>();
        SceneBuilder.Set(colors, "citizenTileColor", Color.grey);
        SceneBuilder.Set(colors, "assassinTileColor", Color.red);
        SceneBuilder.Set(colors, "knigtTileColor", Color.white);
        SceneBuilder.Set(colors, "kingTileColor", Color.yellow);
        SceneBuilder.Set(tile, "characterMarker", colors);
        SceneBuilder.Set(tile, "kingTutorialMarkerPrefab", tutorialMarker);
        SceneBuilder.Set(tile, "assassinsTutorialMarkerPrefab", tutorialMarker);
        return tile;
    }

    static StartPosScript StartPos(SceneBuilder b, MapScript map, GridScript grid, int x, int y, StartPosScript.EStartPosID id)
    {
        BaseTileScript tile = grid.grid[y].tiles[x];
        // The name adds 1 to the id's numeric value, so an id of 0 gives StartPos1.
        GameObject go = b.Child(map.gameObject, "StartPos" + ((int)id + 1), typeof(StartPosScript), typeof(BoxCollider));
        go.layer = StartPosLayer;
        // Raised 0.3 above the tile and placed on the layer that matches the StartPosLayer mask
        // given to the controller.
        go.transform.position = tile.transform.position + new Vector3(0, 0.3f, 0);
        var startPos = go.GetComponent<StartPosScript>();
        SceneBuilder.Set(startPos, "tile", tile);
        SceneBuilder.Set(startPos, "startPosID", id);
        SceneBuilder.Set(startPos, "arrow", b.Child(go, "Arrow", typeof(TutorialArrowScript)).GetComponent<TutorialArrowScript>());
        return startPos;
    }

    /// <summary>
    /// Tiles come back in the order the cells are given; a cell out of range throws
    /// IndexOutOfRangeException.
    /// </summary>
    static BaseTileScript[] Tiles(GridScript grid, params (int x, int y)[] cells) =>
        cells.Select(c => grid.grid[c.y].tiles[c.x]).ToArray();

    static GameObject AI<T>(SceneBuilder b, string name, GameManager gameManager, AILogger logger, AITurnTask task) where T : Component
    {
        GameObject go = b.Root(name, typeof(T), typeof(BehaviorTree));
        SceneBuilder.Set(go.GetComponent<T>(), "gameManager", gameManager);
        SceneBuilder.Set(go.GetComponent<T>(), "aiLogger", logger);
        // The caller creates the task, which gets the same GameManager as the AI component.
        SceneBuilder.Set(task, "gameManager", gameManager);
        go.GetComponent<BehaviorTree>().Task = task;
        // The tree is disabled here, so it does not run until something enables it.
        go.GetComponent<BehaviorTree>().enabled = false;
        return go;
    }

    static CharacterSpawner Spawner(SceneBuilder b)
    {
        var spawner = b.Root("CharacterSpawner", typeof(CharacterSpawner)).GetComponent<CharacterSpawner>();
        SceneBuilder.Set(spawner, "CharactersNode", b.Child(spawner.gameObject, "CharactersNode"));
        // King and knight share the controller whose push state is KnightPush, while citizens and
        // their assassin models use the one whose push state is PushOriginal; all other states are
        // the same in both.
        RuntimeAnimatorController pieceController = Controller("KnightPush"), citizenController = Controller("PushOriginal");

        // The model of the king and the knight is not used further, so the out value is discarded.
        BaseCharacterScript king = Piece<KingScript>(b, "King", BaseCharacterScript.ECharacterType.King, KingSideLayer, pieceController, out _);
        // Each token is a hidden child stored in the king's field of the same name.
        foreach (string token in new[] { "woundedToken", "enterCastleToken", "castleAndWoundedToken" })
        {
            GameObject t = b.Child(king.gameObject, token);
            t.SetActive(false);
            SceneBuilder.Set(king, token, t);
        }
        SceneBuilder.Set(spawner, "kingPrefab", king);
        SceneBuilder.Set(spawner, "knightPrefab", Piece<BaseCharacterScript>(b, "Knight", BaseCharacterScript.ECharacterType.Knight, KingSideLayer, pieceController, out _));

        var citizens = new CitizenScript[CitizensCount];
        for (int i = 0; i < CitizensCount; i++)
        {
            // The citizen model is stored in the citizen field, and a second, hidden assassin
            // model with the same controller is added beside it.
            CitizenScript citizen = citizens[i] = Piece<CitizenScript>(b, "Citizen" + (i + 1), BaseCharacterScript.ECharacterType.Citizen, CitizensLayer, citizenController, out GameObject model);
            citizen.CitizenId = i + 1;
            // Citizens also get an assassin walk speed of 1.25, separate from the walkSpeed of 1
            // that Piece sets.
            SceneBuilder.Set(citizen, "assassinWalkSpeed", 1.25f);
            SceneBuilder.Set(citizen, "citizen", model);
            GameObject assassin = b.Child(citizen.gameObject, "assassin", typeof(Animator), typeof(BaseAnimationController));
            assassin.GetComponent<Animator>().runtimeAnimatorController = citizenController;
            assassin.SetActive(false);
            SceneBuilder.Set(citizen, "assassin", assassin);
            // Three hidden markers, assassinMarker1 to assassinMarker3, are passed as one array.
            var markers = new GameObject[3];
            for (int m = 0; m < markers.Length; m++)
            {
                markers[m] = b.Child(citizen.gameObject, "assassinMarker" + (m + 1));
                markers[m].SetActive(false);
            }
            SceneBuilder.Set(citizen, "assassinMarker", markers);
        }
        SceneBuilder.Set(spawner, "citizensPrefabs", citizens);
        return spawner;
    }

    /// A piece's prefab: the script on the root (on the side's layer), its model with the Animator, a
    /// collider child on the same layer, and the smoke of its appearing and vanishing.
    static T Piece<T>(SceneBuilder b, string name, BaseCharacterScript.ECharacterType type, int layer,
        RuntimeAnimatorController animatorController, out GameObject model) where T : BaseCharacterScript
    {
        GameObject go = b.Prefab(name, typeof(T));
        go.layer = layer;
        var piece = go.GetComponent<T>();
        model = b.Child(go, "model", typeof(Animator), typeof(BaseAnimationController));
        model.GetComponent<Animator>().runtimeAnimatorController = animatorController;
        GameObject collider = b.Child(go, "Collider", typeof(BoxCollider));
        collider.layer = layer;
        // The box is 1.2 tall and centred 0.6 up, so it spans from the piece's base at y 0 up to
        // 1.2.
        collider.transform.localPosition = new Vector3(0, 0.6f, 0);
        collider.GetComponent<BoxCollider>().size = new Vector3(0.6f, 1.2f, 0.6f);
        SceneBuilder.Set(piece, "characterType", type);
        SceneBuilder.Set(piece, "walkSpeed", 1f);
        SceneBuilder.Set(piece, "walkSfxPitch", 1f);
        SceneBuilder.Set(piece, "idleAnimName", "Idle");
        SceneBuilder.Set(piece, "animator", model.GetComponent<Animator>());
        SceneBuilder.Set(piece, "animationController", model.GetComponent<BaseAnimationController>());
        // The tile a piece stands on and its point of interest are scene tiles, which a prefab does not hold.
        b.LeaveEmpty(piece, "tile");
        b.LeaveEmpty(piece, "AiPoi");
        SceneBuilder.Set(piece, "smokeEffect", b.Child(go, "smokeEffect", typeof(ParticleSystem)).GetComponent<ParticleSystem>());
        return piece;
    }

    /// The pieces' animation states: each trigger's state, its length, and the animation events its
    /// clip would fire (the second piece's part of an action, the climb-down jump, the smoke, the end).
    static RuntimeAnimatorController Controller(string pushState)
    {
        // Each entry gives the state name, trigger, length, next state and events, and event times
        // fall within the length. For example, Attack fires OnStartSecondAnim and its sound at
        // 0.4, then OnAnimationFinished at 1, its full length. Die, Captured and Escape have no
        // next state, and ClimbDown and Down both fire OnStartClimbDown at 0.4.
        var states = new List<AnimationStateData>
        {
            State("Idle", "idle", 1, "Idle"),
            State("Stop", "stop", 0.1f, "Idle"),
            State("StopWounded", "stopWounded", 0.1f, "Idle"),
            State("Walk", "walk", 1, "Walk"),
            State("ClimbUp", "climb", 1, "Idle"),
            State("ClimbDown", "goDown", 1, "Idle", (0.4f, "OnStartClimbDown", null)),
            State("Down", "down", 1, "Idle", (0.4f, "OnStartClimbDown", null)),
            State(pushState, "push", 1, "Idle"),
            State("DownPush", "down_push", 1, "Idle"),
            State("Attack", "attack", 1, "Idle", (0.4f, "OnStartSecondAnim", null), (0.4f, "PlaySfx", AudioManager.ESfxId.AttackNormal), (1, "OnAnimationFinished", null)),
            State("AttackRoof", "attackRoof", 1, "Idle", (0.4f, "OnStartSecondAnim", null), (0.4f, "PlaySfx", AudioManager.ESfxId.AttackFromRoof), (1, "OnAnimationFinished", null)),
            State("Die", "die", 1, null, (0.3f, "OnStartSecondAnim", null), (0.3f, "PlaySfx", AudioManager.ESfxId.KingDie), (1, "OnAnimationFinished", null)),
            State("Hit", "hit", 0.8f, "Idle", (0.2f, "PlaySfx", AudioManager.ESfxId.Hurt), (0.8f, "OnAnimationFinished", null)),
            State("Arrest", "arrest", 1, "Idle", (0.4f, "OnStartSecondAnim", null), (1, "OnAnimationFinished", null)),
            State("ArrestRoof", "arrestRoof", 1, "Idle", (0.4f, "OnStartSecondAnim", null), (1, "OnAnimationFinished", null)),
            State("Captured", "captured", 1, null, (0.3f, "OnStartSecondAnim", null), (0.3f, "PlaySfx", AudioManager.ESfxId.Captured), (1, "OnAnimationFinished", null)),
            State("Escape", "escape", 1, null, (1, "OnAnimationFinished", null)),
            State("Reveal", "reveal", 0.6f, "Idle", (0.1f, "LaunchSmoke", null), (0.6f, "OnAnimationFinished", null)),
        };
        return new RuntimeAnimatorController { states = states };
    }

    /// <summary>
    /// Each event tuple becomes an AnimationEvent with its time, its function name and its argument
    /// as objectParameter, so the sound ids travel as boxed enum values; with no tuples, the event
    /// list is empty.
    /// </summary>
    static AnimationStateData State(string name, string trigger, float length, string next, params (float time, string function, object arg)[] events) =>
        new AnimationStateData
        {
            name = name,
            trigger = trigger,
            length = length,
            next = next,
            events = events.Select(e => new AnimationEvent { time = e.time, functionName = e.function, objectParameter = e.arg }).ToList(),
        };
}
