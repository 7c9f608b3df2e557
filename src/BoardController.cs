/*
 * Runs the game board: screen taps become raycasts, and the current EBoardState decides whether a
 * tap selects a character, previews a path and action buttons, toggles an assassin or picks the
 * king's start position. GameManager answers rule questions (available tiles, actions, paths,
 * pushed rows) and is told about selections and actions, CharacterSpawner owns the pieces, and
 * GridScript owns the tiles. currentCharacter, activeMovePath, activeAvailableTiles and
 * skipNextTap carry state from the tap that shows options to the button press that runs the
 * action. SetupMap or SetupTutorialMap must run first, since they assign Grid and enable the tap
 * recognizer; AI entry points set currentCharacter themselves and then share the user's action
 * code. Moves, pushes, arrests, attacks, king hits and reveals end in OnActionCompleted, which
 * keeps or drops the selection and reports to GameManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using DG.Tweening;
using uTools;

public class BoardController : MonoBehaviour
{
    [SerializeField] private GameManager gameManager;

    /// <summary>
    /// Selectable layer for the king's side; OnTap, TrySelectCharacter and
    /// CheckForCharacterSelection use CitizensLayer instead when the active role is Assassins.
    /// </summary>
    [SerializeField] private LayerMask KingLayer;
    [SerializeField] private LayerMask CitizensLayer;

    [SerializeField] private LayerMask ActionButtonLayer;

    /// <summary>
    /// SetupMap and SetupTutorialMap activate exactly one of these two maps, deactivate the other
    /// and take Grid from a GridScript among the active map's children.
    /// </summary>
    [SerializeField] private MapScript map1;
    [SerializeField] private MapScript map2;

    [SerializeField] private CharacterSpawner characterSpawner;

    /// <summary>
    /// Prefab cloned by CreateTileMarker for every arrest or kill mark; a new instance is made each
    /// time.
    /// </summary>
    [SerializeField] private ActionTileMark bloodSplit;

    /// <summary>
    /// Shown and initialised by ShowKingStartPosMarkers and hidden once a position is chosen by the
    /// AI or confirmed; ChooseKingStartPositionAI also reads their arrow state in multiplayer.
    /// </summary>
    [SerializeField] private StartPosScript StartPosMarker1;
    [SerializeField] private StartPosScript StartPosMarker2;

    /// <summary>
    /// Raycast filters: selectionMask for taps in WaitingForAction (IsCharacterSelected),
    /// TilesLayer for IsTileSelected, and StartPosLayer for start-position taps.
    /// </summary>
    [SerializeField] private LayerMask selectionMask;
    [SerializeField] private LayerMask TilesLayer;
    [SerializeField] private LayerMask StartPosLayer;
    
    /// <summary>
    /// Exposed inverted through CanRotate; every setup and every finished move or push sets it back
    /// to false.
    /// </summary>
    private bool lockRotation = false;
    /// <summary>
    /// Raised for one second after each board rotation by SelectionLockCoroutine and cleared by
    /// Start and both setup methods.
    /// </summary>
    private bool lockSelection = false;

    /// <summary>
    /// Set by Pause and cleared 0.25 s after UnPause; MoveCharacterCoroutine waits on it before it
    /// returns.
    /// </summary>
    public bool paused;

    private MapScript activeMap;

    /// <summary>
    /// Last character passed to HandleCharacterSelected and the Time.time of that call; together
    /// with REVEAL_DOUBLETAP_DELAY they detect a double tap on a hidden assassin.
    /// </summary>
    private BaseCharacterScript prevTappedCharacter;

    private const float REVEAL_DOUBLETAP_DELAY = 0.3f;
    private float characterSelectionTime;

    public MapScript ActiveMap => activeMap;
    public GridScript Grid { get; private set; }

    private BaseCharacterScript currentCharacter;
    private BaseTileScript currentTile;

    private StartPosScript currentStartPos;
    /// <summary>
    /// Written only by StartPositionConfirmed, after the king team has been placed at that
    /// position.
    /// </summary>
    public StartPosScript.EStartPosID StartPosition { get; private set; }

    public List<BaseTileScript> CastleEntranceTiles { get; private set; }

    /// <summary>
    /// OnTap reads the current value to decide what a tap means; SetState guards every ordinary
    /// change of it.
    /// </summary>
    private enum EBoardState
    {
        WaitingForAction,           //when user can tap isn't in any other state
        CharacterActionInProgress,  //when character performing action
        CharacterSelected,          //after character selected
        ChoosingAssassins,          //between midgame - pass_and_play mode - select assassins
        ChoosingStartPos,           //between midgame - pass_and_play mode - select initial king pos
        NewTurn,                    // between midgame - pass_and_play mode - flip screen to next player
        Freezed,                    //when game is over, or in midgame between turns on single mode
        AITurn,                     //while ai makes move
        Pause,                      //unused
    };

    private EBoardState boardState;
    public bool CanRotate { get { return !lockRotation; } }
    public bool AreAssassinsMarkersShown { get; private set; }

    private const string TUTORIAL_FIRST = "TutorialMapFirst";
    private const string TUTORIAL_SECOND = "TutorialMapSecond";

    /// <summary>
    /// AITurn is sticky: while the AI plays, ordinary calls are ignored, so callbacks from
    /// AI-driven actions (OnActionCompleted, OnCharacterMoveComplete, DoArrest) cannot drop the
    /// board into a user state. Example: in AITurn, SetState(CharacterSelected) leaves AITurn in
    /// place, while SetState(CharacterSelected, true) switches. SetAITurnEnd and Clean leave AITurn
    /// by assigning boardState directly.
    /// </summary>
    private void SetState(EBoardState state, bool force = false)
    {
        if (boardState != EBoardState.AITurn || force)
        {
            boardState = state;
        }
    }

    /// <summary>
    /// Bypasses SetState's guard so the AI turn can start from any state.
    /// </summary>
    public void SetAITurnStart()
    {
        boardState = EBoardState.AITurn;
    }

    /// <summary>
    /// Ends the AI turn by direct assignment and restores the tile markers that MakeAIMove and
    /// OnActionButtonClick hid.
    /// </summary>
    public void SetAITurnEnd()
    {
        boardState = EBoardState.WaitingForAction;
        this.Grid.ShowTilesMarkers();
    }

    private TKTapRecognizer tapRecongizer;

    /// <summary>
    /// One tap recognizer per board forwards each recognized tap's screen position to OnTap. It is
    /// registered with TouchKit here but left disabled, so no tap arrives before SetupMap,
    /// SetupTutorialMap or ResetMap enables it; Pause and Clean disable it again.
    /// </summary>
    void Awake()
    {
        tapRecongizer = new TKTapRecognizer();

        tapRecongizer.gestureRecognizedEvent += (TKTapRecognizer r) =>
        {
            this.OnTap(tapRecongizer.touchLocation());
        };

        TouchKit.addGestureRecognizer(tapRecongizer);
        tapRecongizer.enabled = false;
    }

    void Start()
    {
        lockRotation = false;
        lockSelection = false;
    }
		

    /// <summary>
    /// Started by method name, so the string must match SelectionLockCoroutine. Each rotation
    /// starts another one-second lock, and the first of overlapping locks to finish clears the
    /// flag.
    /// </summary>
    public void OnBoardRotate()
    {
        StartCoroutine("SelectionLockCoroutine");
    }

    IEnumerator SelectionLockCoroutine()
    {
        lockSelection = true;
        yield return new WaitForSeconds(1f);
        lockSelection = false;
        yield return null;
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void Freeze()
    {
        SetState(EBoardState.Freezed);
    }

    /// <summary>
    /// Prepares a normal game on the chosen map: assigns Grid before anything uses it, initialises
    /// the grid with no tutorial layout and the spawner on that grid, drops any selection and
    /// start-position choice, and enables taps. No pieces are placed here, and the board ends
    /// Freezed, so taps are ignored until the game flow moves it to ChoosingAssassins,
    /// ChoosingStartPos or WaitingForAction.
    /// </summary>
    public void SetupMap(GameManager.EMap mapId, GameManager.EPlayerRole userPlayerRole)
    {
        if (mapId == GameManager.EMap.Map1)
        {
            map1.SetActive(true);
            map2.SetActive(false);

            activeMap = map1;

            this.Grid = map1.GetComponentInChildren<GridScript>();
        }
        else
        {
            map1.SetActive(false);
            map2.SetActive(true);

            activeMap = map2;

            this.Grid = map2.GetComponentInChildren<GridScript>();
        }

        lockRotation = false;
        lockSelection = false;

        // Cleared so that a button tap still pending from the previous game does not swallow the
        // first tap of this one.
        skipNextTap = false;

        this.Grid.Init(null);
        characterSpawner.Init(this.Grid);

        this.currentCharacter = null;

        StartPosMarker1.Hide();
        StartPosMarker2.Hide();
        currentStartPos = null;

        paused = false;

        tapRecongizer.enabled = true;

        this.SetState(EBoardState.Freezed);
        
    }

    /// <summary>
    /// Tutorial variant: as the code stands, Map1 loads the TUTORIAL_SECOND layout and Map2 loads
    /// TUTORIAL_FIRST. Unlike SetupMap, it places both teams at once, citizens randomized and the
    /// user not marked as assassin, and starts in WaitingForAction so the first tap already
    /// selects.
    /// </summary>
    public void SetupTutorialMap(GameManager.EMap mapId)
    {
        if (mapId == GameManager.EMap.Map1)
        {
            map1.SetActive(true);
            map2.SetActive(false);

            activeMap = map1;

            this.Grid = map1.GetComponentInChildren<GridScript>();

            this.Grid.Init(TUTORIAL_SECOND);
        }
        else
        {
            map1.SetActive(false);
            map2.SetActive(true);

            activeMap = map2;

            this.Grid = map2.GetComponentInChildren<GridScript>();

            this.Grid.Init(TUTORIAL_FIRST);
        }

        characterSpawner.Init(this.Grid);

        lockRotation = false;
        lockSelection = false;

        PlaceAssassinsTeam(false, true);
        PlaceKingTeam();

        this.currentCharacter = null;

        StartPosMarker1.Hide();
        StartPosMarker2.Hide();
        currentStartPos = null;

        paused = false;

        tapRecongizer.enabled = true;

        this.SetState(EBoardState.WaitingForAction);

    }

    /// <summary>
    /// Raycasts the EventSystem at the tap position; any hit means a UI element lies under the
    /// finger, and OnTap then ignores the tap for the board.
    /// </summary>
    private bool IsPointerOverUIObject(Vector2 position)
    {
        PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);

        eventDataCurrentPosition.position = position;
        var results = new List<RaycastResult>();

        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);

        return results.Count > 0;
    }

    /// <summary>
    /// ORing the character's layer bit into the mask leaves the mask unchanged only when that bit
    /// is already set. Example: mask 0b0100 with a character on layer 2 adds bit 0b0100 and stays
    /// equal, so true; on layer 3 the result is 0b1100, not equal, so false.
    /// </summary>
    private bool IsCharacterWithLayerMask(BaseCharacterScript character, LayerMask layer)
    {
        if (layer == (layer | (1 << character.gameObject.layer)))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    private Queue<BaseBoardEvent> eventsQueue = new Queue<BaseBoardEvent>();
    public void AddEvent(BaseBoardEvent newEvent)
    {
        eventsQueue.Enqueue(newEvent);
    }

    /// <summary>
    /// Requires a non-null argument: Select is called on it without a check.
    /// </summary>
    private void ChangeSelectedCharacter(BaseCharacterScript characterToSelect)
    {
        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        currentCharacter = characterToSelect;
        currentCharacter.Select();
    }

    /// <summary>
    /// The value assigned first is overwritten by ShowAssassinMarkers or HideAssasinMarkers, so the
    /// flag ends up matching what is displayed; with show false while the user plays assassins in
    /// single-player, multiplayer or tutorial mode, markers are shown and the flag ends true.
    /// </summary>
    public void RefreshAssassinsTokens(bool show)
    {
        this.AreAssassinsMarkersShown = show;

        if (show || CanShowAssassinMarkersInCurrentGameMode())
        {
            this.ShowAssassinMarkers();
        }
        else
        {
            this.HideAssasinMarkers();
        }

        // Rebuilds the selected character's buttons and highlights for the new marker visibility,
        // except during GameReady and king start-position choosing. Deselect comes first because
        // afterMarkerRefresh makes HandleCharacterSelected skip its own selection toggle and the
        // double-tap reveal; if the character can no longer act, that call clears the selection
        // instead.
        if(currentCharacter != null && 
           this.gameManager.GameRules.GameState != GameRules.EGameState.GameReady &&
           this.gameManager.GameRules.GameState != GameRules.EGameState.ChoosingKingStartPosition)
        {
            currentCharacter.Deselect();
            
            this.HandleCharacterSelected(currentCharacter, true);
        }
    }

    /// <summary>
    /// True when the user plays assassins in multiplayer, single-player or tutorial mode, and in
    /// single-player test mode whatever the user's role.
    /// </summary>
    private bool CanShowAssassinMarkersInCurrentGameMode()
    {
        return (gameManager.IsMultiplayerMode && gameManager.IsUserAssassins) ||
        (gameManager.IsSinglePlayerMode && gameManager.IsUserAssassins) ||
        (gameManager.IsTutorialMode && gameManager.IsUserAssassins) ||
            gameManager.IsSinglePlayerTestMode;
    }

    /// <summary>
    /// When set, the next OnTap call returns at once and clears it. OnActionButtonClick sets it for
    /// user-chosen actions; AI actions pass isAI true and leave it false, and DoEnterCastleAI,
    /// MakeMove and the double-tap reveal clear it afterwards.
    /// </summary>
    private bool skipNextTap = false;

    /// <summary>
    /// Shared teardown before an action starts: tutorial markers of the current character and tile,
    /// highlighted tiles, action buttons, push arrows and tile markers all go. It must run while
    /// currentCharacter still names the acting character, because RemoveTutorialMarkers reads it.
    /// </summary>
    private void OnActionButtonClick(bool isAI)
    {
        RemoveTutorialMarkers();

        ClearAvailableTiles();

        gameManager.HideActionButtons();
        Grid.HidePushArrow();

        Grid.HideTilesMarkers();

        skipNextTap = !isAI;
    }

    /// <summary>
    /// Entry point for each recognized tap. Taps over UI, and the one tap after a user-chosen
    /// action, are dropped first; everything else is routed by boardState.
    /// </summary>
    void OnTap(Vector2 position)
    {

        if (IsPointerOverUIObject(position) || skipNextTap)
        {
            skipNextTap = false;
            return;
        }

        // ShowTileAction passes false when a hit-king or enter-castle button appears; each new tap
        // starts again from true.
        characterSpawner.UpdateKingToken(true);

        switch (boardState)
        {
            case EBoardState.WaitingForAction:
                // Only characters of the active side can be picked: the Citizens layer while
                // assassins play, the King layer otherwise.
                CheckForCharacterSelection(position, gameManager.ActivePlayerRole == GameManager.EPlayerRole.Assassins ? CitizensLayer : KingLayer);

                break;

            // Handled in three stages, each running only if no earlier stage dealt with the tap:
            // the tile under the tap, then a character mesh, then the board itself.
            case EBoardState.CharacterSelected:
                
                BaseCharacterScript character;
                BaseTileScript tile;

                RaycastHit[] hitObjects = GetTouchedObjects(position);

                bool shouldCheckForTile = true;

                if (shouldCheckForTile)
                {
                    tile = GetTileHit(hitObjects);

                    if (tile)
                    {
                        // An empty tile is a move target: old buttons and arrows go, and
                        // TryShowPath draws the path and adds a Move or Climb button on its last
                        // tile.
                        if (tile.IsEmpty)
                        {
                            gameManager.HideActionButtons();
                            Grid.HidePushArrow();

                            characterSpawner.UpdateKingToken(true);

                            if (currentCharacter.IsHiddenAssassin)
                            {
                                CitizenScript currrentCitizen = currentCharacter as CitizenScript;
                                currrentCitizen.ShowAssassinMarker();
                            }

                            currentTile = tile;
                            TryShowPath(tile, true, true);
                            shouldCheckForTile = false;
                        }
                        else
                        {
                            // An occupied tile is treated like a tap on its occupant.
                            character = tile.Character;

                            // In a tutorial only the character the current step allows is
                            // selected, but the tap is consumed either way.
                            if (gameManager.IsTutorialMode)
                            {
                                if (gameManager.CanSelectCharacterInTutorialStep(character))
                                {
                                    ClearActivePath();
                                    HandleCharacterSelected(character);
                                }

                                shouldCheckForTile = false;
                            }
                            else if (IsCharacterWithLayerMask(character, gameManager.ActivePlayerRole == GameManager.EPlayerRole.Assassins ? CitizensLayer : KingLayer))
                            {
                                HandleCharacterSelected(character);

                                shouldCheckForTile = false;

                                if (currentCharacter != null)
                                {
                                    ShowCharacterPossibilities();
                                }
                            }
                            else
                            {
                                // A character of the other side blinks as blocked; with something
                                // selected, its options are shown again and the tap ends here,
                                // otherwise the tap continues to the later stages.
                                character.tile.ShowAsBlocked();

                                if(currentCharacter != null)
                                {
                                    ShowCharacterPossibilities();

                                    shouldCheckForTile = false;
                                }
                            }

                        }
                    }
                }

                if (shouldCheckForTile)
                {
                    // Reached when no tile was hit or the tile stage left the tap open;
                    // GetCharacterHit finds colliders whose parent carries the character.
                    character = GetCharacterHit(hitObjects);

                    if (character)
                    {
                        if (gameManager.IsTutorialMode)
                        {
                            if (gameManager.CanSelectCharacterInTutorialStep(character))
                            {
                                HandleCharacterSelected(character);
                            }

                            shouldCheckForTile = false;
                        }
                        else if (IsCharacterWithLayerMask(character, gameManager.ActivePlayerRole == GameManager.EPlayerRole.Assassins ? CitizensLayer : KingLayer))
                        {
                            HandleCharacterSelected(character);
                            shouldCheckForTile = false;
                        }
                        else
                        {
                            // Here shouldCheckForTile stays true, so the board stage below still
                            // runs for this tap.
                            character.tile.ShowAsBlocked();

                            if (currentCharacter != null)
                            {
                                ShowCharacterPossibilities();
                            }
                        }
                    }
                }

                if (shouldCheckForTile)
                {
                    // A tap that missed this board's own collider drops the selection, path and
                    // highlights; a tap on bare board with nothing else hit keeps them.
                    if (!IsBoardTouched(hitObjects))
                    {
                        ClearSelection();

                        ClearActivePath();
                        ClearAvailableTiles();
                    }
                }

                break;

            case EBoardState.ChoosingAssassins:
           
                BaseCharacterScript selectedCitizen;

                // Any citizen can be toggled as assassin here, regardless of the active role.
                if (IsCharacterSelectedWithLayer(position, CitizensLayer, out selectedCitizen))
                {
                    HandleAssassinSelected(selectedCitizen);
                }

                break;

            case EBoardState.ChoosingStartPos:
                StartPosScript startPos = null;

                if(IsStartPositionClicked(position, out startPos))
                {
                    HandleStartPositionClicked(startPos);
                }
                break;

            // Any tap dismisses the turn-change screen and play resumes.
            case EBoardState.NewTurn:
                this.SetState(EBoardState.WaitingForAction);    //player continue game
                break;

            // Taps are ignored while an action animates, the game is frozen or the AI plays.
            case EBoardState.CharacterActionInProgress:
            case EBoardState.Freezed:
            case EBoardState.AITurn:
            case EBoardState.Pause:
                break;

        }
    }
    /// <summary>
    /// Redraws everything a selected character can do: action buttons on its neighbours and own
    /// tile, then reachable tiles, the latter only when the tutorial step allows moving.
    /// OnActionCompleted calls it by name through Invoke, so the name must stay.
    /// </summary>
    private void ShowCharacterPossibilities()
    {
        ShowAvailableActions(currentCharacter);

        this.ClearActivePath();

        if (gameManager.IsTutorialMode)
        {
            if(gameManager.CanMoveInTutorialStep())
            {
                this.ShowPossibleMoves();
            }
        }
        else
        {
            this.ShowPossibleMoves();
        }

    }

    public void OnIngamePopupOpen()
    {
        Pause();
    }

    public void OnIngamePopupClosed()
    {
        UnPause();
    }

    /// <summary>
    /// Pending unpause; Pause stops it so a popup reopened within 0.25 s of closing keeps taps
    /// disabled. Example: close at t, reopen at t + 0.1 s, and the coroutine is stopped before it
    /// re-enables the recognizer.
    /// </summary>
    private Coroutine unPauseCoroutine = null;

    public void Pause()
    {
        if(unPauseCoroutine != null)
        {
            StopCoroutine(unPauseCoroutine);
        }

        // Resets any gesture in progress before the recognizer is disabled.
        tapRecongizer.state = TKGestureRecognizerState.FailedOrEnded;
        tapRecongizer.enabled = false;

        paused = true;
    }

    /// <summary>
    /// Restarts the current map: Clean removes every piece and disables taps, the grid is rebuilt
    /// without a tutorial layout, only the king team is placed, and taps come back. boardState
    /// stays Freezed as Clean left it.
    /// </summary>
    public void ResetMap(GameManager.EMap currentMap, GameManager.EPlayerRole userPlayerRole)
    {
        Clean();

        Grid.Init(null);

        PlaceKingTeam();

        tapRecongizer.enabled = true;
    }

    public void UnPause()
    {
        unPauseCoroutine = StartCoroutine(UnPauseCoroutine());
    }

    /// <summary>
    /// Taps count again only 0.25 s after the popup closes.
    /// </summary>
    private IEnumerator UnPauseCoroutine()
    {
        yield return new WaitForSeconds(0.25f);

        tapRecongizer.enabled = true;
        paused = false;
    }

    /// <summary>
    /// Toggles the assassin flag of the citizen on each given tile; every tile must hold a
    /// CitizenScript, since the as-cast yields null otherwise. Toggling twice returns a citizen to
    /// its first state.
    /// </summary>
    public void RespawnAssasins(BaseTileScript[] startedAssassinsTiles)
    {
        foreach (BaseTileScript tile in startedAssassinsTiles)
        {
            CitizenScript citizen = tile.Character as CitizenScript;
            citizen.ToggleAssassin();
        }
    }

    /// <summary>
    /// Drops the selection and returns to WaitingForAction; highlighted tiles and the path are left
    /// for the caller to clear.
    /// </summary>
    public void ClearSelection()
    {
        gameManager.HideActionButtons();
        Grid.HidePushArrow();

        if (currentCharacter)
        {
            currentCharacter.Deselect();
        }
        currentCharacter = null;
        currentTile = null;
        this.SetState(EBoardState.WaitingForAction);
    }

    /// <summary>
    /// Hands the character to HandleCharacterSelected only if it belongs to the active side, and
    /// returns whether it did.
    /// </summary>
    private bool TrySelectCharacter(BaseCharacterScript character)
    {
        bool result = false;

        if (IsCharacterWithLayerMask(character, gameManager.ActivePlayerRole == GameManager.EPlayerRole.Assassins ? CitizensLayer : KingLayer))
        {
            HandleCharacterSelected(character);
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Tiles of the path currently shown; TryShowPath and MakeMove replace it with GameManager's
    /// result, and MoveCharacterCoroutine walks it.
    /// </summary>
    List<BaseTileScript> activeMovePath = new List<BaseTileScript>();
    private void ClearActivePath()
    {
        foreach (BaseTileScript tile in activeMovePath)
        {
            tile.Deselect(false);
        }

        activeMovePath.Clear();
    }

    public void TeleportCharacter(BaseCharacterScript character, BaseTileScript targetTile)
    {
        character.TeleportToTile(targetTile, characterSpawner.OffsetY);
    }
		/// <summary>
		/// Returns the first raycast hit carrying a BaseTileScript, or null. RaycastAll does not
		/// sort its hits by distance, so first means array order, not nearest.
		/// </summary>
		BaseTileScript GetTileHit(RaycastHit[] hitObjects)
		{
				RaycastHit[] tilesHits = Array.FindAll(hitObjects, delegate (RaycastHit element) { 
						GameObject gob = element.transform.gameObject; 
						return element.transform.GetComponent<BaseTileScript>() != null; 
				});

				BaseTileScript resultTile = null;

				if (tilesHits.Any())
				{
						resultTile = tilesHits[0].transform.GetComponent<BaseTileScript>();
				}

				return resultTile;
		}
		
		/// <summary>
		/// Character colliders sit on a child, so a hit counts when its transform's parent holds a
		/// BaseCharacterScript; roots without a parent are skipped. Returns null when nothing
		/// matches.
		/// </summary>
		BaseCharacterScript GetCharacterHit(RaycastHit[] hitObjects)
		{
				RaycastHit[] characterHits = Array.FindAll(hitObjects, delegate (RaycastHit element) { 
						GameObject gob = element.transform.gameObject; 
						
						return element.transform.parent && 
								element.transform.parent.GetComponent<BaseCharacterScript>() != null; 
				});

				BaseCharacterScript resultCharacter = null;

				if (characterHits.Any())
				{
						resultCharacter = characterHits[0].transform.parent.GetComponent<BaseCharacterScript>();
				}

				return resultCharacter;
		}
		
		/// <summary>
		/// True only when this component's own GameObject was among the hits, meaning the board's
		/// collider itself was tapped.
		/// </summary>
		bool IsBoardTouched(RaycastHit[] hitObjects)
		{
				foreach (RaycastHit rch in hitObjects)
				{
						if (rch.transform.gameObject == gameObject)
						{
								return true;
						}
				}

				return false;
		}

    /// <summary>
    /// Tiles currently highlighted as reachable; ShowPossibleMoves replaces the list and
    /// ClearAvailableTiles empties it.
    /// </summary>
    List<BaseTileScript> activeAvailableTiles = new List<BaseTileScript>();
    public void ClearAvailableTiles()
    {
        foreach (BaseTileScript tile in activeAvailableTiles)
        {
            tile.Deselect(true);
        }

        activeAvailableTiles.Clear();
    }
    /// <summary>
    /// Highlights reachable tiles for currentCharacter. Nothing is shown with no selection or on
    /// the AI's turn in an AI game; old highlights are cleared before the pass-and-play assassin
    /// check, so a hidden assassin ends with none shown.
    /// </summary>
    private void ShowPossibleMoves()
    {
        if (currentCharacter == null || (gameManager.IsAgainstAI && !gameManager.IsUserTurn))
        {
            return;
        }

        ClearAvailableTiles();

        //assassin should not see avail places !!!
        if (currentCharacter.IsHiddenAssassin && AreAssassinsMarkersShown && gameManager.IsPassAndPlayMode)
        {
            return;
        }

        // GameManager decides reachability; each tile animates its highlight in its own coroutine
        // and also shows a tutorial marker.
        this.activeAvailableTiles = gameManager.GetAvailableTiles(currentCharacter);

        foreach (BaseTileScript tile in this.activeAvailableTiles)
        {
            StartCoroutine(tile.ShowAsAvailable());
            tile.ShowTutorialMarker();
        }
    }

    private Coroutine blinkDelayCoroutine = null;

    /// <summary>
    /// Creates action buttons for the orthogonal neighbours that exist and for the character's own
    /// tile. Bounds: left needs x &gt; 0, up y &gt; 0, right x &lt; GridSize.x - 1, down y &lt;
    /// GridSize.y - 1. Example: at (0, 3) the left check is skipped, and up (0, 2), right (1, 3)
    /// and down (0, 4) are asked, down only if 4 lies within the grid. Skipped during the AI turn
    /// or with no character.
    /// </summary>
    private void ShowAvailableActions(BaseCharacterScript character)
    {
        if(boardState == EBoardState.AITurn || character == null)
        {
            return;
        }

        gameManager.HideActionButtons();
        Grid.HidePushArrow();

        BaseTileScript characterTile = character.tile;

        BaseTileScript checkedTile;

        Vector2 currentTileCoords = characterTile.GetCoord();

        ActionsRules.EActionType actions;
        //left
        if (currentTileCoords.x > 0)
        {
            checkedTile = Grid.GetTile((int)currentTileCoords.x - 1, (int)currentTileCoords.y);

            actions = gameManager.GetAvailableActions(character, ActionsRules.EPushDirection.Left, -1);

            ShowTileAction(checkedTile, actions, character);
        }
        //up
        if (currentTileCoords.y > 0)
        {
            checkedTile = Grid.GetTile((int)currentTileCoords.x, (int)currentTileCoords.y - 1);

            actions = gameManager.GetAvailableActions(character, ActionsRules.EPushDirection.Up, -1);

            ShowTileAction(checkedTile, actions, character);
        }
        //right
        if (currentTileCoords.x < Grid.GridSize.x - 1)
        {
            checkedTile = Grid.GetTile((int)currentTileCoords.x + 1, (int)currentTileCoords.y);

            actions = gameManager.GetAvailableActions(character, ActionsRules.EPushDirection.Right, -1);

            ShowTileAction(checkedTile, actions, character);
        }
        //down
        if (currentTileCoords.y < Grid.GridSize.y - 1)
        {
            checkedTile = Grid.GetTile((int)currentTileCoords.x, (int)currentTileCoords.y + 1);

            actions = gameManager.GetAvailableActions(character, ActionsRules.EPushDirection.Down, -1);

            ShowTileAction(checkedTile, actions, character);
        }
        
        // The second overload asks for actions on the character's own tile, and their button is
        // placed on that tile.
        actions = gameManager.GetAvailableActions(character, false);
        ShowTileAction(character.tile, actions, character);
    }

    public void SpawnCitizens(List<int> citizensIds)
    {
        characterSpawner.PlaceAssassinsTeam(citizensIds, this.Grid);
    }
    
    /// <summary>
    /// Shows at most one main action and at most one push for a tile. Main actions are tried in
    /// order Arrest, Kill, HitKing, EnterCastle, RevealAssassin, and the first flag present wins;
    /// pushes are tried Down, Left, Right, Up. Only Arrest or Kill pass isSecondAction true to the
    /// push button.
    /// </summary>
    private void ShowTileAction(BaseTileScript tile, ActionsRules.EActionType action, BaseCharacterScript character)
    {
        if (gameManager.IsTutorialMode)
        {
            // In a tutorial the action flags are narrowed to the ones the step allows for this
            // tile.
            action &= gameManager.GetTutorialStepAction(tile);
        }

        ActionButtonScript actionButtonScript = null;

        bool isSecondAction = false;

        //apply battle
        if ((action & ActionsRules.EActionType.Arrest) != 0)
        {
            isSecondAction = true;
            actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.Arrest, character, tile, true, false);
            actionButtonScript.onClickWithTarget = (BaseCharacterScript target) =>
            {
                DoArrest(target);
            };
        }
        else if ((action & ActionsRules.EActionType.Kill) != 0)
        {
            isSecondAction = true;
            actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.Kill, character, tile, true, false);
            actionButtonScript.onClickWithTarget = (BaseCharacterScript target) =>
            {
                DoAttack(target);
            };
        }
        //apply actions
        else if ((action & ActionsRules.EActionType.HitKing) != 0)
        {
            characterSpawner.UpdateKingToken(false);

            KingScript king = characterSpawner.King;

            //knight killing wounded king
            if (king.IsWounded)
            {
                actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.KillKing, character, tile, true, false);
            }
            else
            {
                actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.HitKing, character, tile, true, false);
            }

            actionButtonScript.onClickWithTarget = (BaseCharacterScript target) =>
            {
                DoHitKing(target);
            };
        }
        else if ((action & ActionsRules.EActionType.EnterCastle) != 0)
        {
            characterSpawner.UpdateKingToken(false);
            actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.EnterCastle, character, tile, true, false);
            actionButtonScript.onClickWithTarget = (BaseCharacterScript target) => { DoEnterCastle(target); };
        }
        else if ((action & ActionsRules.EActionType.RevealAssassin) != 0)
        {
            actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.RevealAssassin, character, tile, true, false);
            actionButtonScript.onClickWithTarget = (BaseCharacterScript target) =>
            {
                DoRevealAssassin(target);
            };

            // Hides the assassin marker of the citizen on that tile while the reveal button is
            // offered.
            CitizenScript citizen = tile.Character as CitizenScript;

            if (citizen != null) 
            {
                citizen.HideAssassinMarker();
            }
        }
        // Choosing the main action hides the push arrows and the reachable-tile highlights.
        if (actionButtonScript != null)
        {
            actionButtonScript.onChooseAction += (chosenButton) =>
            {
                Grid.HidePushArrow();
                ClearAvailableTiles();
            };
        }

        //apply push actions
        if (ActionsRules.IsPushAction(action))
        {

            if ((action & ActionsRules.EActionType.PushDown) != 0)
            {
                actionButtonScript = this.CreatePushAction(ActionsRules.EPushDirection.Down, tile, character, actionButtonScript, isSecondAction);
            }
            else if ((action & ActionsRules.EActionType.PushLeft) != 0)
            {
                actionButtonScript = this.CreatePushAction(ActionsRules.EPushDirection.Left, tile, character, actionButtonScript, isSecondAction);
            }
            else if ((action & ActionsRules.EActionType.PushRight) != 0)
            {
                actionButtonScript = this.CreatePushAction(ActionsRules.EPushDirection.Right, tile, character, actionButtonScript, isSecondAction);
            }
            else if ((action & ActionsRules.EActionType.PushUp) != 0)
            {
                actionButtonScript = this.CreatePushAction(ActionsRules.EPushDirection.Up, tile, character, actionButtonScript, isSecondAction);
            }

            if (actionButtonScript != null)
            {
                // actionButtonScript now refers to the push button, and the main button's handler
                // is already attached; a chosen push passes its own arrow to HidePushArrow.
                actionButtonScript.onChooseAction += (actionButton) =>
                {
                    Grid.HidePushArrow(actionButton.PushingArrow);
                    ClearAvailableTiles();
                };
            }
        }
    }

    /// <summary>
    /// Adds a push button for one direction and draws its arrow; the button passed in is replaced
    /// by the new one. The arrow runs from currentCharacter's tile through the tiles of the
    /// characters GameManager says would be pushed from the target tile.
    /// </summary>
    private ActionButtonScript CreatePushAction(ActionsRules.EPushDirection direction, BaseTileScript tile, BaseCharacterScript character, ActionButtonScript button, bool isSecondButton)
    {
        button = gameManager.ShowActionButton(ActionsRules.GetPushActionFromDirection(direction), character, tile, true, isSecondButton);
        button.Direction = direction;
        button.onPushAction = (target, dir) => { DoPush(target, dir); };

        List<BaseTileScript> tiles = GetTilesFromCharacterList(gameManager.GetPushingCitizens(tile, direction));
        tiles.Insert(0, currentCharacter.tile);

        button.PushingArrow = Grid.SetArrow(tiles, direction);

        return button;
    }

    /// <summary>
    /// Convert.ChangeType passes a non-IConvertible object through only when T is its exact runtime
    /// type, so T must match the occupant's concrete class; an empty tile yields null for a
    /// reference T.
    /// </summary>
    public T GetCharacter<T>(Vector2 assassinPos)
    {
        BaseCharacterScript character = Grid.GetTile(assassinPos).Character;

        return (T)Convert.ChangeType(character, typeof(T));
    }

    /// <summary>
    /// Maps characters to their tiles, keeping the list order.
    /// </summary>
    private List<BaseTileScript> GetTilesFromCharacterList(List<BaseCharacterScript> characters)
    {
        List<BaseTileScript> tiles = new List<BaseTileScript>();

        foreach (BaseCharacterScript character in characters)
        {
            tiles.Add(character.tile);
        }

        return tiles;
    }

    //used to execute king AI command, callback needed to everbid game over state 
    public void DoEnterCastleAI(BaseCharacterScript king, System.Action callback = null)
    {
        DoEnterCastle(king);
        // DoEnterCastle runs OnActionButtonClick with isAI false, which sets skipNextTap; it is
        // cleared here so the user's next tap counts. The callback below runs as soon as the
        // animation starts, not when it ends.
        skipNextTap = false;

        if (callback != null)
        {
            callback();
        }
    }

    private void DoEnterCastle(BaseCharacterScript character)
    {
        DoEnterCastle(character, null);
    }

    //allow hide UI on king enter castle
    private void DoEnterCastle(BaseCharacterScript character, System.Action callback = null)
    {
        // Runs synchronously up to the OnKingEnterCastle report; the EnterCastle callback runs
        // later, when the animation ends, and clears the selection, reports the escape and
        // destroys the king object.
        OnActionButtonClick(false);

        character.EnterCastle(() =>
        {
            if (currentCharacter != null)
            {
                currentCharacter.Deselect();
            }

            currentCharacter = null;

            gameManager.KingEscaped();

            Destroy(character.gameObject);
        });

        // The freeze is ignored during the AI turn, since SetState keeps AITurn.
        SetState(EBoardState.Freezed);


        gameManager.OnKingEnterCastle(characterSpawner.King);
    }

    /// <summary>
    /// Unlinks tile and character both ways before destroying, so the tile reads as empty at once
    /// even though Unity destroys the object only at the end of the frame.
    /// </summary>
    private void RemoveCharacter(BaseCharacterScript character)
    {
        BaseTileScript characterTile = character.tile;

        character.tile = null;
        characterTile.Character = null;

        Destroy(character.gameObject);
    }

    /// <summary>
    /// Instant arrest with no animation: an arrest mark (kill false) on the citizen's tile, then
    /// removal.
    /// </summary>
    public void DoArrestInstant(BaseCharacterScript citizen)
    {
        CreateTileMarker(false, citizen.tile);
        RemoveCharacter(citizen);
    }

    //used for knight arrest
    public void DoArrestAI(BaseCharacterScript knight, BaseCharacterScript citizen, System.Action callback = null)
    {
        // DoArrest uses currentCharacter as the arrester, so the knight is installed first; the
        // previous selection is not deselected here.
        currentCharacter = knight;

        DoArrest(citizen, true, callback);
    }

    private void DoArrest(BaseCharacterScript character)
    {
        DoArrest(character, false, null);
    }

    /// <summary>
    /// Animation chain: the arrester's Arrest plays, then the citizen's Captured moves toward the
    /// arrester's tile; Captured's first callback drops the arrest mark, and its second runs the
    /// caller's callback and then OnActionCompleted. GameManager.OnArrestCitizen is called right
    /// away, before any animation finishes.
    /// </summary>
    private void DoArrest(BaseCharacterScript character, bool isAI, System.Action callback = null)
    {
        OnActionButtonClick(isAI);

        SetState(EBoardState.CharacterActionInProgress);

        // Saved up front so the mark lands where the citizen stood when the arrest began.
        BaseTileScript citizenTile = character.tile;

        currentCharacter.Arrest(character, () =>
        {
            character.Captured(
                currentCharacter.tile, 
                () =>
                {
                    CreateTileMarker(false, citizenTile);
                }
                , 
                () => 
                {
                    if (callback != null)
                    {
                        callback();
                    }

                    OnActionCompleted();
                }
            );
        });

        gameManager.OnArrestCitizen(currentCharacter, character as CitizenScript);
    }
		
    /// <summary>
    /// Applies a hit with no animation and updates the king's display tokens.
    /// </summary>
    public void HitKingInstant()
    {
        KingScript king = characterSpawner.King;

        king.HitInstant();

        king.UpdateDisplayTokens(true);
    }

    private void DoHitKing(BaseCharacterScript character)
    {
        DoHitKing(character, false, null);
    }

    /// <summary>
    /// Unlike DoArrest and DoAttack, this does not switch to CharacterActionInProgress. The chain
    /// is the attack animation, then the king's Hit; inside it tokens update, a dead king clears
    /// the selection and freezes the board, a kill mark is drawn, OnActionCompleted runs and
    /// finally the caller's callback, after OnActionCompleted rather than before it as in DoArrest.
    /// </summary>
    private void DoHitKing(BaseCharacterScript character, bool isAI, System.Action callback = null)
    {
        OnActionButtonClick(isAI);

        KingScript king = characterSpawner.King;

        king.PrepareToDie(currentCharacter.tile);

        currentCharacter.Attack(king.tile, () =>
        {
            king.Hit(() =>
            {
                king.UpdateDisplayTokens(true);

                if (!king.IsAlive)
                {
                    if (currentCharacter != null)
                    {
                        currentCharacter.Deselect();
                    }

                    currentCharacter = null;

                    SetState(EBoardState.Freezed);
                }

                CreateTileMarker(true, king.tile);

                OnActionCompleted();

                if (callback != null)
                {
                    callback();
                }
            });

        }, null);

        // IsAlive is read when the attack starts, not inside the Hit callback.
        gameManager.OnHitKing(currentCharacter, king, king.IsAlive);
    }

    public void DoRevealAssassinAI(BaseCharacterScript assassin, System.Action callback = null)
    {
        // The reveal acts on currentCharacter, so the assassin is installed first.
        currentCharacter = assassin;

        DoRevealAssassin(assassin, true, callback);
    }

    private void DoRevealAssassin(BaseCharacterScript character)
    {
        DoRevealAssassin(character, false, null);
    }

    /// <summary>
    /// The citizen revealed is currentCharacter; the character argument is only passed to
    /// GameManager.OnRevealAssassin, so callers set currentCharacter to the same character first.
    /// </summary>
    private void DoRevealAssassin(BaseCharacterScript character, bool isAI, System.Action callback = null)
    {
        OnActionButtonClick(isAI);
        SetState(EBoardState.CharacterActionInProgress);

        CitizenScript citizenScript = currentCharacter as CitizenScript;

        // An assassin already revealed is not revealed again; the action still completes.
        if (citizenScript.IsRevealed)
        {
            this.OnActionCompleted();

            if (callback != null)
            {
                callback();
            }

            return;
        }

        if (citizenScript != null)
        {
            citizenScript.RevealAssassin(() => {
                this.OnActionCompleted();

                if (callback != null)
                {
                    callback();
                }
            });
        }

        // Path tiles lose their highlight, but activeMovePath itself is kept.
        foreach (BaseTileScript tile in activeMovePath)
        {
            tile.Deselect(false);
        }

        gameManager.OnRevealAssassin(character);

        // Cancels a blocked blink queued by the first tap of a double tap, so it does not fire
        // after the reveal.
        if (blinkDelayCoroutine != null)
        {
            StopCoroutine(blinkDelayCoroutine);
        }
    }

    /// <summary>
    /// kill true draws the kill mark (attacks, king hits, instant kills); false draws the arrest
    /// mark.
    /// </summary>
    private void CreateTileMarker(bool kill, BaseTileScript tile)
    {
        ActionTileMark actionTileMark = Instantiate(bloodSplit);

        actionTileMark.Setup(gameManager, tile.transform, kill);
    }
    /// <summary>
    /// Instant kill with no animation: a kill mark on the victim's tile, then removal.
    /// </summary>
    public void DoInstantKill(BaseCharacterScript killer, BaseCharacterScript victim)
    {
        CreateTileMarker(true, victim.tile);
        RemoveCharacter(victim);
    }

    private void DoAttack(BaseCharacterScript victim)
    {
        DoAttack(victim, null, false);
    }

    /// <summary>
    /// Same chain as DoArrest with Die in place of Captured: the attacker's animation, then the
    /// victim dies toward the attacker's tile; Die's first callback drops the kill mark, and its
    /// second runs OnActionCompleted and then the caller's callback. GameManager hears of assassin
    /// and knight kills right away; other victims are not reported here.
    /// </summary>
    private void DoAttack(BaseCharacterScript victim, System.Action callback, bool isAI)
    {
        OnActionButtonClick(isAI);
        SetState(EBoardState.CharacterActionInProgress);

        // Saved before PrepareToDie and Die so the mark uses the tile the victim stood on.
        BaseTileScript victimTile = victim.tile;

        victim.PrepareToDie(currentCharacter.tile);

        currentCharacter.Attack(victim.tile, () =>
        {
            victim.Die(currentCharacter.tile, () => 
            {
                CreateTileMarker(true, victimTile);
            }, () => 
            {
                OnActionCompleted();

                if(callback != null)
                {
                    callback();
                }
            });
        }, null);  

        if (victim.IsAssassin)
        {
            gameManager.OnKillAssassin(currentCharacter, victim);
        }
        else if (victim.IsKnight)
        {
            gameManager.OnKillKnight(currentCharacter, victim);
        }
    }

    /// <summary>
    /// Calls OnActionCompleted after five seconds, whether or not an animation has reported back.
    /// </summary>
    private IEnumerator ForceCallAnimationCallback()
    {
        yield return new WaitForSeconds(5f);

        this.OnActionCompleted();
    }

    /// <summary>
    /// AI attack: the killer replaces any selection, and a king victim goes through DoHitKing
    /// instead of DoAttack.
    /// </summary>
    public void DoAttackAI(BaseCharacterScript killer, BaseCharacterScript victim, System.Action callback = null)
    {
        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        currentCharacter = killer;

        if (victim.IsKing)
        {
            DoHitKing(victim, true, callback);
        }
        else
        {
            DoAttack(victim, callback, true);
        }
    }

    /// <summary>
    /// Teleports each character in the pushed row one tile along direction, with no animation.
    /// Iterating from the end means that, when the list runs from near to far, the farthest
    /// character moves into the free tile before the one behind it moves into the tile it left.
    /// </summary>
    public void DoInstantPush(BaseCharacterScript knight, ActionsRules.EPushDirection direction)
    {
        List<BaseCharacterScript> charactersInRow = gameManager.GetPushingCitizens(knight.tile, direction);

        for (int i = charactersInRow.Count - 1; i >= 0; i--)
        {
            BaseCharacterScript pushedCharacter = charactersInRow[i];

            BaseTileScript nextTile = this.Grid.GetNextTileByDirection(pushedCharacter.tile, direction);
            TeleportCharacter(pushedCharacter, nextTile);
        }
    }

    //used for knight AI push
    public void DoPushAI(BaseCharacterScript knight, ActionsRules.EPushDirection direction, System.Action callback = null)
    {
        // The pushed character is whoever stands on the adjacent tile in that direction; that tile
        // must be occupied, since DoPush reads the character's tile.
        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        currentCharacter = knight;

        DoPush(Grid.GetNextTileByDirection(knight.tile, direction).Character, direction, callback, true);
    }

    private void DoPush(BaseCharacterScript character, ActionsRules.EPushDirection direction)
    {
        DoPush(character, direction, null, false);
    }

    /// <summary>
    /// Shared push code: GameManager is told first, PushActionScript animates the acting character
    /// and the row returned by GetPushingCitizens from the pushed character's tile, and
    /// OnPushCompleted, then the caller's callback, run when it finishes.
    /// </summary>
    private void DoPush(BaseCharacterScript character, ActionsRules.EPushDirection direction, System.Action callback, bool isAI)
    {
        OnActionButtonClick(isAI);

        currentCharacter.Deselect();

        gameManager.OnStartPushCitizens(currentCharacter, direction);

        // Looked up lazily on this GameObject; Grid is assigned on every push because SetupMap can
        // switch maps between games.
        if (pushAction == null)
        {
            pushAction = GetComponent<PushActionScript>();
        }

        pushAction.Grid = this.Grid;

        List<BaseCharacterScript> pushingCitizens = gameManager.GetPushingCitizens(character.tile, direction);

        pushAction.DoAction(currentCharacter, pushingCitizens, direction, characterSpawner.OffsetY, () =>
        {
            this.OnPushCompleted();

            if(callback != null)
            {
                callback();
            }
        });

        SetState(EBoardState.CharacterActionInProgress);

        currentTile = null;
    }

    private PushActionScript pushAction;

    /// <summary>
    /// Selects the king as if the user had tapped it. Any earlier selection is deselected first, so
    /// if the king was already selected the toggle in HandleCharacterSelected selects it again
    /// instead of dropping it.
    /// </summary>
    public void AutoSelectKing()
    {
        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        HandleCharacterSelected(characterSpawner.King);
    }

    public void AutoSelectCharacter(BaseCharacterScript character)
    {
        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        HandleCharacterSelected(character);
    }

    /// <summary>
    /// Assassin picking: tapping a picked citizen unpicks it, and tapping another picks it only
    /// while GameManager reports the maximum is not reached; otherwise nothing changes. Either way
    /// the hidden assassins are renumbered.
    /// </summary>
    private void HandleAssassinSelected(BaseCharacterScript citizen)
    {
        if (citizen.IsSelected)
        {
            (citizen as CitizenScript).ToggleAssassin();  //hide assassin

            // Unpicking reports false and leaves currentCharacter untouched.
            gameManager.AssassinToggled(false, citizen.tile);

            citizen.ToggleSelection();
        }   
        else if (!gameManager.IsMaxAssassinsSelected)
        {
            this.currentCharacter = citizen;
            this.currentCharacter.ToggleSelection();

            (currentCharacter as CitizenScript).ToggleAssassin();

            gameManager.AssassinToggled(currentCharacter.IsHiddenAssassin, currentCharacter.tile);
        }

        UpdateAssassinMarkers();
    }

    /// <summary>
    /// Numbers hidden assassins 0, 1, 2 and so on in the spawner's list order. Example: citizens
    /// [plain, assassin, plain, assassin] give markers 0 and 1 to the second and fourth.
    /// </summary>
    public void UpdateAssassinMarkers()
    {
        List<CitizenScript> characters = characterSpawner.GetAllCitizens();

		int id = 0;
        
		foreach (CitizenScript character in characters)
        {
            if(character.IsHiddenAssassin)
            {
                character.SetActiveMarker(id);

                id++;
            }
        }
    }

    /// <summary>
    /// Casts up to 100 units against StartPosLayer only; the StartPosScript may sit on the hit
    /// object or its parent. Every collider on that layer must carry one of the two, because a hit
    /// returns true and HandleStartPositionClicked then reads startPos.
    /// </summary>
    private bool IsStartPositionClicked(Vector2 position, out StartPosScript startPos)
    {
        startPos = null;

        RaycastHit hit;
        Ray ray = Camera.main.ScreenPointToRay(position);

        if (Physics.Raycast(ray, out hit,100f,StartPosLayer))
        {
            startPos = hit.transform.GetComponent<StartPosScript>();
            if (startPos == null)
            {
                startPos = hit.transform.parent.GetComponent<StartPosScript>();
            }

            return true;
        }else
        {
            return false;
        }
    }

    /// <summary>
    /// Tapping the marked start position again does nothing; a different one unmarks the old one,
    /// marks the new one and moves only the king there, leaving the team for
    /// StartPositionConfirmed. GameManager receives the id as an int.
    /// </summary>
    private void HandleStartPositionClicked(StartPosScript startPos)
    {
        if(currentStartPos)
        {
            if (startPos.StartPosID == currentStartPos.StartPosID)
            {
                return;
            }
            else
            {
                currentStartPos.ToggleSelect();
            }
        }

        currentStartPos = startPos;
        currentStartPos.ToggleSelect();

        if(currentStartPos.StartPosID == StartPosScript.EStartPosID.StartPos1)
        {
            PlaceKingPos1();
        }else
        {
            PlaceKingPos2();
        }

        gameManager.OnStartPositionChanged((int)currentStartPos.StartPosID);

    }

    /// <summary>
    /// In a tutorial only the step's allowed character is taken; otherwise a character outside
    /// layer blinks as blocked.
    /// </summary>
    private void CheckForCharacterSelection(Vector2 position, LayerMask layer)
    {
        BaseCharacterScript character;

        if (IsCharacterSelected(position, out character))
        {
            if (gameManager.IsTutorialMode)
            {
                if(gameManager.CanSelectCharacterInTutorialStep(character))
                {
                    HandleCharacterSelected(character);
                }
            }
            else if (IsCharacterWithLayerMask(character, layer))
            {
                HandleCharacterSelected(character);
            }
            else
            {
                character.tile.ShowAsBlocked();
            }
        }
    }

    /// <summary>
    /// All hits within 100 units on any layer; an empty array when there is no main camera, so
    /// callers just see no hits.
    /// </summary>
    private RaycastHit[] GetTouchedObjects(Vector2 position)
    {
        RaycastHit[] hitObjects = new RaycastHit[0];

        if (Camera.main != null)
        {
            Ray ray = Camera.main.ScreenPointToRay(position);
            hitObjects = Physics.RaycastAll(ray, 100f);
        }

        return hitObjects;
    }

    /// <summary>
    /// False with no current character; otherwise the first tile hit on TilesLayer.
    /// </summary>
    private bool IsTileSelected(Vector2 position, out BaseTileScript tile)
    {
        tile = null;

        if(this.currentCharacter == null)
        {
            return false;
        }

        Ray ray = Camera.main.ScreenPointToRay(position);

        RaycastHit[] hitObjects = Physics.RaycastAll(ray,100f,TilesLayer);

        foreach(RaycastHit hit in hitObjects)
        {
            BaseTileScript tileScript = hit.transform.GetComponent<BaseTileScript>();

            if (tileScript != null)
            {
                tile = tileScript;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Two tries: a hit on layer whose parent holds a character, else the first hit on any layer if
    /// it is a tile whose occupant is on layer. The second try lets a tap on the tile select the
    /// citizen standing there.
    /// </summary>
    private bool IsCharacterSelectedWithLayer(Vector2 position, LayerMask layer, out BaseCharacterScript character)
    {
        character = null;

        RaycastHit hit;
        Ray ray = Camera.main.ScreenPointToRay(position);

        if (Physics.Raycast(ray, out hit,100f, layer))
        {
            if (hit.transform != null)
            {
                BaseCharacterScript charScript = hit.transform.parent.GetComponent<BaseCharacterScript>();

                if (charScript != null)
                {
                    character = charScript;
                    return true;
                }
            }
        }

        if (character == null)
        {
            if (Physics.Raycast(ray, out hit, 100f))
            {
                if (hit.transform != null)
                {
                    BaseTileScript tileScript = hit.transform.GetComponent<BaseTileScript>();

                    if (tileScript != null)
                    {
                        if (tileScript.IsOccupied)
                        {
                            // Bit test: with layer mask 0b1000, an occupant on layer 3 gives 1 <<
                            // 3 = 0b1000 and a non-zero AND.
                            if (((1 << tileScript.Character.gameObject.layer) & layer) != 0)
                            {
                                character = tileScript.Character;
                                return true;
                            }
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Used in WaitingForAction; requires a main camera and a collider in selectionMask whose
    /// parent holds the character.
    /// </summary>
    private bool IsCharacterSelected(Vector2 position, out BaseCharacterScript character)
    {
        character = null;

        if (Camera.main != null)
        {
            RaycastHit hit;
            Ray ray = Camera.main.ScreenPointToRay(position);

            if (Physics.Raycast(ray, out hit,100f, selectionMask))
            {
                if (hit.transform != null && hit.transform.parent != null)
                {
                    BaseCharacterScript charScript = hit.transform.parent.GetComponent<BaseCharacterScript>();

                    if (charScript != null)
                    {
                        character = charScript;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Central selection logic, shared by taps, auto-selection and marker refreshes. In order: a
    /// double tap on a hidden assassin reveals it; a character that can still act is toggled and
    /// its options shown; a refresh for a current character that can no longer act clears the
    /// selection; another tap on such a character blinks it as blocked; any other character blinks
    /// after a short delay. Every path records the character and time for the next double-tap test.
    /// </summary>
    private void HandleCharacterSelected(BaseCharacterScript selectedCharacter, bool afterMarkerRefresh = false)
    {
        // Treats a second tap as a reveal when all of these hold: same hidden assassin, within
        // REVEAL_DOUBLETAP_DELAY (0.3 s) of the previous tap, in a later frame, not coming
        // from a marker refresh, and in a tutorial only where the step asks for it. The Time.time
        // inequality stops a single frame from counting twice.
        if(prevTappedCharacter != null && prevTappedCharacter == selectedCharacter && 
           selectedCharacter.IsHiddenAssassin &&
           characterSelectionTime != Time.time &&
           (characterSelectionTime + REVEAL_DOUBLETAP_DELAY) >= Time.time && !afterMarkerRefresh &&
           (!gameManager.IsTutorialMode || gameManager.GetTutorialStepAction(selectedCharacter.tile) == ActionsRules.EActionType.RevealAssassin))
        {
            // currentCharacter is set first because DoRevealAssassin reveals whatever
            // currentCharacter is; skipNextTap, set by its OnActionButtonClick, is cleared below
            // so the next tap counts.
            currentCharacter = selectedCharacter;
            DoRevealAssassin(selectedCharacter);

            gameManager.HideActionButtons();
            Grid.HidePushArrow();

            selectedCharacter.tile.Deselect(false);
            this.skipNextTap = false;
        }
        else  if (gameManager.CanDoAnyAction(selectedCharacter, true))
        {
            gameManager.HideActionButtons();
            Grid.HidePushArrow();

            // A different previous selection is dropped; the same character is left for
            // ToggleSelection to flip, so a second tap on it unselects it.
            if (currentCharacter != null && currentCharacter != selectedCharacter)
            {
                currentCharacter.Deselect();
            }

            characterSpawner.UpdateKingToken(true);
            currentCharacter = selectedCharacter;

            // A refresh keeps the current selection flag instead of flipping it.
            if (!afterMarkerRefresh)
            {
                currentCharacter.ToggleSelection();
            }

                if (currentCharacter.IsSelected)
                {
                    this.SetState(EBoardState.CharacterSelected);

                        ShowCharacterPossibilities();
                        
                }
                else if(!afterMarkerRefresh)
                {
                    currentCharacter = null;
                    this.SetState(EBoardState.WaitingForAction);

                    this.ClearActivePath();
                    ClearAvailableTiles();
                }

            // Called whether the character ended selected or not; after a tap that unselects, it
            // receives null.
            gameManager.OnCharacterSelected(currentCharacter);

        }else if (selectedCharacter == currentCharacter && afterMarkerRefresh && boardState != EBoardState.ChoosingStartPos)
        {
            gameManager.HideActionButtons();
            Grid.HidePushArrow();

            ClearAvailableTiles();
            ClearActivePath();

            currentCharacter = null;
            this.SetState(EBoardState.WaitingForAction);
        }
        else if (selectedCharacter == currentCharacter)
        {
            this.ClearAvailableTiles();
            ClearActivePath();

            selectedCharacter.tile.ShowAsBlocked();
        }
        else
        {
         // Another character that cannot act blinks only when the last call is more than 0.3 s
         // old, so a quick repeat tap does not queue a second blink. Example: a tap at 1.00 s
         // queues a blink for 1.20 s; a reveal at 1.15 s stops it through DoRevealAssassin.
         if ((characterSelectionTime + REVEAL_DOUBLETAP_DELAY) < Time.time)
         {
          if(blinkDelayCoroutine != null)
          {
              StopCoroutine(blinkDelayCoroutine);
          }

              blinkDelayCoroutine = StartCoroutine(this.BlinkDelayCoroutine(selectedCharacter));
         }
            
            
        }

        prevTappedCharacter = selectedCharacter;
        this.characterSelectionTime = Time.time;
    }

    /// <summary>
    /// Delays the blocked blink by 0.2 s so a quick follow-up tap can cancel it.
    /// </summary>
    private IEnumerator BlinkDelayCoroutine(BaseCharacterScript character)
    {
        yield return new WaitForSeconds(0.2f);

        character.tile.ShowAsBlocked();
    }

    //AI method
    public void MakeMove(BaseCharacterScript character, BaseTileScript destTile)
    {
        // AI move without preview: path and highlights are cleared, GameManager's path is stored
        // in activeMovePath and walked right away; an empty path only logs an error.
        ClearActivePath();
        ClearAvailableTiles();

        currentCharacter = character;

        this.activeMovePath = gameManager.TryGetMovePath(character.tile, destTile, character);

        if (activeMovePath.Count > 0)
        {
            this.MoveCharacter();
            // An AI or opponent move had no button tap, so the next tap must not be swallowed.
            this.skipNextTap = false;
        }
        else
        {
            Debug.LogError("OnCharacterMove - cannot find path! - " + character.tile.GetCoord() + "->" + destTile.GetCoord());
        }
    }

    //try show character path on tile selection, return false if path not found
    private bool TryShowPath(BaseTileScript destTile, bool shouldShowButton, bool shouldShowMoves = true)
    {
        // Recomputes the path from currentCharacter to destTile, refreshing reachable highlights
        // first. A path counts as found only when it is non-empty and the character is not a
        // hidden assassin while assassin markers are shown in pass-and-play.
        bool foundPath = false;

        ClearActivePath();
        ShowPossibleMoves();

        this.activeMovePath = gameManager.TryGetMovePath(currentCharacter.tile, destTile, currentCharacter);

        if (this.activeMovePath.Count > 0 &&
            (!currentCharacter.IsHiddenAssassin || !this.AreAssassinsMarkersShown || !gameManager.IsPassAndPlayMode))
        {
	            // The path is drawn on the user's turn, in pass-and-play or in cheat mode; on the
	            // AI's turn in an AI game it is still used but not drawn.
	            if (gameManager.IsUserTurn || gameManager.IsPassAndPlayMode || gameManager.IsCheatMode)
	            {
		            foreach (BaseTileScript tile in this.activeMovePath)
		            {
			            tile.ShowAsPath();
		            }

		            this.activeMovePath.Last().ShowAsTarget();
	            }


            if (shouldShowButton)
            {
                ActionButtonScript actionButtonScript;

					  // Move when start and destination are both roof or both not roof, otherwise
					  // Climb. Example: from a non-roof tile to a roof tile gives Climb.
					  if ((currentCharacter.tile.IsRoof && destTile.IsRoof) || 
						  (!currentCharacter.tile.IsRoof && !destTile.IsRoof))
					  {
						  actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.Move, currentCharacter, activeMovePath[activeMovePath.Count - 1], false, false);
					  }
					  else
					  {
						  actionButtonScript = gameManager.ShowActionButton(ActionsRules.EActionType.Climb, currentCharacter, activeMovePath[activeMovePath.Count - 1], false, false);
					  }

					  activeMovePath[activeMovePath.Count - 1].ToggleTutorialMarker();

                actionButtonScript.onClickNoTarget = () =>
                {
                    this.MoveCharacter();
                };

                // Assigned with =, replacing any earlier handler on that button, where
                // ShowTileAction adds its handlers with +=.
                actionButtonScript.onChooseAction = (chosenButton) =>
                {
                    ClearAvailableTiles();
                };
            }

            foundPath = true;
        }
        else
        {
            // No path: the target blinks as blocked except on the AI's turn, the selection stays,
            // and options are redrawn when shouldShowMoves is set.
            if (this.boardState != EBoardState.AITurn)
            {
                destTile.ShowAsBlocked();
            }

            this.SetState(EBoardState.CharacterSelected);

            if (currentCharacter != null && shouldShowMoves)
            {
                ShowCharacterPossibilities();
            }

            foundPath = false;
        }

        return foundPath;
    }

    //used for AI moves - check and prepear path than move character
    public IEnumerator MakeAIMove(BaseCharacterScript character, BaseTileScript tile, System.Action callback = null)
    {
        // AI move to a given tile: markers are hidden, the character replaces any selection, and
        // the path is checked without a button and without redrawing options on failure. On
        // success the coroutine finishes only after the move; on failure the callback runs at
        // once.
        Grid.HideTilesMarkers();

        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        currentCharacter = character;

        if (this.TryShowPath(tile, false, false))
        {
            yield return StartCoroutine(this.MoveCharacterCoroutine(callback));
        }else
        {
            if (callback != null)
            {
                callback();
            }
        }
    }

    //used for AI moves - check and prepear path than move character
    public IEnumerator MakeAIMove(BaseCharacterScript character, ActionsRules.EPushDirection direction, System.Action callback = null)
    {
        // One-step AI move to the adjacent tile in direction; unlike the tile overload, a failed
        // path redraws options, which ShowAvailableActions skips while boardState is AITurn.
        Grid.HideTilesMarkers();

        BaseTileScript destinationTile = Grid.GetNextTileByDirection(character.tile, direction);

        if (currentCharacter != null)
        {
            currentCharacter.Deselect();
        }

        currentCharacter = character;

        Debug.Log(character.tile.name + " -> " + destinationTile.name);

        //force show path to avail tile
        if (this.TryShowPath(destinationTile, false, true))
        {
            yield return StartCoroutine(this.MoveCharacterCoroutine(callback));
        }
        else
        {
            if (callback != null)
            {
                callback();
            }
        }
    }

    private void MoveCharacter()
    {
        // User path: teardown with isAI false, so skipNextTap is set, then the move runs in its
        // own coroutine.
        OnActionButtonClick(false);

        StartCoroutine(this.MoveCharacterCoroutine());
    }

    private IEnumerator MoveCharacterCoroutine(System.Action callback = null)
    {
        // GameManager hears of the move, the character is deselected and the board locked in
        // CharacterActionInProgress before walking starts. UseActionPoints is charged for each
        // step, and the completion callback runs OnCharacterMoveComplete before the caller's
        // callback.
        gameManager.MakeMove(currentCharacter);

        currentCharacter.Deselect();

        SetState(EBoardState.CharacterActionInProgress);
        gameManager.OnStartAction();

        yield return StartCoroutine(currentCharacter.MoveAlongPath(activeMovePath, characterSpawner.OffsetY, this.UseActionPoints, () =>
                    {
                        OnCharacterMoveComplete(currentCharacter);

                        if (callback != null)
                        {
                            callback();
                        }
                    }));

        // Holds the coroutine open while paused, so MakeAIMove, which yields on it, does not
        // resume under an open popup.
        while (paused)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Cost of the step from the character's current tile in the direction of nextTile, according
    /// to GameRules.
    /// </summary>
    private int GetCostOfNextStep(BaseCharacterScript character, BaseTileScript nextTile)
    {
        ActionsRules.EPushDirection direction = gameManager.GameRules.GetDirectionToTile(character.tile, nextTile);
        return gameManager.GameRules.GetSimpleMoveCost(character.tile, character, direction, Grid);
    }

    private void UseActionPoints(BaseCharacterScript character, BaseTileScript nextTile)
    {
        // Citizens and assassins are charged with the first flag true, the king with the third
        // flag true, and every other character with both false.
        int stepCost = GetCostOfNextStep(character, nextTile);

        if (character.IsCitizen || character.IsAssassin)
        {
            gameManager.RemoveMovementPoints(true, stepCost, false);
        }else if (character.IsKing)
        {
            gameManager.RemoveMovementPoints(false, stepCost, true);
        }else
        {
            gameManager.RemoveMovementPoints(false, stepCost, false);
        }
    }

    public void PlaceAssassinsTeam(bool userIsAssassin, bool shouldRandomizeCitizens)
    {
        characterSpawner.PlaceAssassinsTeam(userIsAssassin, shouldRandomizeCitizens);
    }

    public List<int> GetCitizensIds()
    {
        return characterSpawner.GetCitizensIds();
    }

    /// <summary>
    /// Places the king team and shows tile markers, which the assassin placement does not do.
    /// </summary>
    public void PlaceKingTeam()
    {
        characterSpawner.PlaceKingTeam();

        Grid.ShowTilesMarkers();
    }

    /// <summary>
    /// The Team variants place the whole king team and are used on confirmation or AI choice; the
    /// PlaceKingPos variants move only the king and are also used for the preview when a start
    /// marker is tapped.
    /// </summary>
    private void PlaceKingTeamPos1()
    {
        characterSpawner.PlaceKingTeamPos1();
    }

    private void PlaceKingTeamPos2()
    {
        characterSpawner.PlaceKingTeamPos2();
    }

    private void PlaceKingPos1()
    {
        characterSpawner.PlaceKingPos1();
    }

    private void PlaceKingPos2()
    {
        characterSpawner.PlaceKingPos2();
    }

    /// <summary>
    /// Runs when the walk ends: rotation is unlocked, the path cleared, and OnActionCompleted
    /// decides whether the mover stays selected. Setting CharacterSelected has no effect during the
    /// AI turn.
    /// </summary>
    private void OnCharacterMoveComplete(BaseCharacterScript movedCharacter)
    {
        lockRotation = false;

        ClearActivePath();

        SetState(EBoardState.CharacterSelected);

        gameManager.OnFinishMoving(currentCharacter);

        this.OnActionCompleted();

    }

    /// <summary>
    /// Same finish as a move, run after the push animation.
    /// </summary>
    private void OnPushCompleted()
    {
        lockRotation = false;

        ClearActivePath();

        SetState(EBoardState.CharacterSelected);

        gameManager.OnFinishMoving(currentCharacter);

        this.OnActionCompleted();
    }

    /// <summary>
    /// If the current character can still act, it stays selected and its options reappear after 0.1
    /// s, but during the AI turn nothing is shown and only selected becomes true. Otherwise it is
    /// dropped and the board returns to WaitingForAction. Any exception inside the block is caught
    /// and discarded, so gameManager.OnActionCompleted runs in every case.
    /// </summary>
    private void OnActionCompleted()
    {
        bool selected = false;

        try
        {
            if (currentCharacter)
            {
                if (gameManager.CanDoAnyAction(currentCharacter, false))
                {
                    selected = true;

                    if (boardState != EBoardState.AITurn)
                    {
                        currentCharacter.Select();

                        SetState(EBoardState.CharacterSelected);
                        // Invoked by name with a 0.1 s delay, so this string must match
                        // ShowCharacterPossibilities.
                        Invoke("ShowCharacterPossibilities", 0.1f);
                    }
                        
                }
                else
                {
                    SetState(EBoardState.WaitingForAction);
                    currentCharacter.Deselect();
                    currentCharacter = null;
                }
            }

            if (boardState != EBoardState.AITurn)
            {
                Grid.ShowTilesMarkers();
            }
        }
        catch (Exception)
        {
            
        }
        
        gameManager.OnActionCompleted(selected);
    }

    public void ChooseAssassins()
    {
        SetState(EBoardState.ChoosingAssassins);
    }

    /// <summary>
    /// Resets the board between turns: selection, path, highlights, buttons and arrows go, the king
    /// token is restored, assassin markers are set for the incoming side, and taps select again.
    /// </summary>
    public void NewTurn()
    {
        currentCharacter = null;

        this.DeselectAll();

        foreach (BaseTileScript tile in activeMovePath)
        {
            tile.Deselect(false);
        }

        activeMovePath.Clear();
        ClearAvailableTiles();

        gameManager.HideActionButtons();
        Grid.HidePushArrow();

        characterSpawner.UpdateKingToken(true);

        this.ManageAssassinsTokensOnTurnEnd();
			
	    this.SetState(EBoardState.WaitingForAction);
    }

    /// <summary>
    /// Cheat mode shows markers on the assassins' turn and requests hiding otherwise; pass-and-play
    /// requests hiding when the king side is to play and changes nothing otherwise; the tutorial
    /// shows them only on the user's assassin turn. RefreshAssassinsTokens can still show markers
    /// after a false request.
    /// </summary>
    private void ManageAssassinsTokensOnTurnEnd()
    {
        if (gameManager.IsCheatMode)
        {
            if (gameManager.ActivePlayerRole == GameManager.EPlayerRole.Assassins)
            {
                this.RefreshAssassinsTokens(true);
            }
            else
            {
                this.RefreshAssassinsTokens(false);
            }
        }
        else if (gameManager.IsPassAndPlayMode && gameManager.ActivePlayerRole != GameManager.EPlayerRole.Assassins)
        {
            this.RefreshAssassinsTokens(false);
        }
        else if (gameManager.IsTutorialMode)
        {
            if (gameManager.ActivePlayerRole == GameManager.EPlayerRole.Assassins && gameManager.IsUserAssassins)
            {
                this.RefreshAssassinsTokens(true);
            }
        }
    }

    /// <summary>
    /// Starts each hidden assassin's smoke effect 0.1 s after the previous one. Example: three
    /// hidden assassins start at 0, 0.1 and 0.2 s.
    /// </summary>
    private IEnumerator HideAssassinsWithSmoke()
    {
        List<CitizenScript> citizens = characterSpawner.GetAllCitizens();

        foreach (CitizenScript citizen in citizens)
        {
            if (citizen.IsHiddenAssassin)
            {
                this.StartCoroutine(citizen.HideAssassinWithSmoke());

                yield return new WaitForSeconds(0.1f);
            }
        }
    }

    /// <summary>
    /// Immediate variant, used when no smoke is wanted.
    /// </summary>
    public void HideAssassins()
    {
        List<CitizenScript> characters = characterSpawner.GetAllCitizens();

        foreach (CitizenScript character in characters)
        {
            if (character.IsHiddenAssassin)
            {
                character.HideAssassin();
            }
        }
    }

    /// <summary>
    /// Sets markers on every citizen, with the first flag true only for hidden assassins, and
    /// records that markers are shown.
    /// </summary>
    public void ShowAssassinMarkers()
    {
		List<CitizenScript> characters = characterSpawner.GetAllCitizens();

		foreach (CitizenScript character in characters)
		{
				if (character.IsHiddenAssassin)
				{
					character.ActivateMarkers(true, true);
				}
				else
				{
					character.ActivateMarkers(false, true);
				}
		}

        AreAssassinsMarkersShown = true;
    }

    /// <summary>
    /// Turns off markers on every citizen and records that none are shown. Not the same as
    /// HideAssassinMarkers, which only hides the hidden assassins' markers and leaves the flag
    /// alone.
    /// </summary>
    public void HideAssasinMarkers()
    {
		List<CitizenScript> characters = characterSpawner.GetAllCitizens();

		foreach (CitizenScript character in characters)
		{
				character.ActivateMarkers(false, true);
		}
        
        AreAssassinsMarkersShown = false;
    }

    /// <summary>
    /// Ends assassin picking: assassins are hidden at once when the change is instant or markers
    /// are hidden, otherwise with staggered smoke; all selections are cleared, then assassin
    /// markers are optionally hidden.
    /// </summary>
    public void AssassinSelectionComplete(bool shouldHideMarkers, bool instantChange)
    {
        if (instantChange || shouldHideMarkers)
        {
            HideAssassins();
        }
        else
        {
            StartCoroutine(HideAssassinsWithSmoke());
        }

        this.DeselectAll();

        if (shouldHideMarkers)
        {
            HideAssassinMarkers();
        }
    }

    //hide only Assassins marker
    private void HideAssassinMarkers()
    {
        List<CitizenScript> characters = characterSpawner.GetAllCitizens();

        foreach (CitizenScript character in characters)
        {
            if (character.IsHiddenAssassin)
            {
                character.HideAssassinMarker();
            }
        }
    }

    /// <summary>
    /// Clears the current selection and deselects every character the spawner reports.
    /// </summary>
    private void DeselectAll()
    {
        currentCharacter = null;

        BaseCharacterScript[] characters = characterSpawner.GetAllCharacters();

        foreach (BaseCharacterScript character in characters)
        {
            character.Deselect();
        }
    }

    /// <summary>
    /// Assigns Freezed directly, bypassing SetState, so it also ends an AI turn. Taps stay disabled
    /// until SetupMap, SetupTutorialMap or ResetMap runs.
    /// </summary>
    public void Clean()
    {
        boardState = EBoardState.Freezed;

        DeselectAll();

        RemoveTutorialMarkers();

        characterSpawner.RemoveAllCharacters();
        gameManager.HideActionButtons();

        this.currentStartPos = null;

        this.tapRecongizer.enabled = false;

        Grid.HidePushArrow();
    }

    /// <summary>
    /// Shows both markers; HandleStartPositionClicked then previews each tap, and
    /// StartPositionConfirmed places the team.
    /// </summary>
    public void ChooseKingStartPosition()
    {
        ShowKingStartPosMarkers();
        SetState(EBoardState.ChoosingStartPos);
    }

    /// <summary>
    /// Picks 0 or 1 from Unity's random generator seeded with the current millisecond (0 to 999); 0
    /// places at StartPos1 and 1 at StartPos2. In multiplayer, a marker whose arrow is inactive is
    /// avoided: marker 1 inactive forces 1, else marker 2 inactive forces 0, else the random pick
    /// stands, and GameManager is told before placement.
    /// </summary>
    public void ChooseKingStartPositionAI()
    {
        System.DateTime today = System.DateTime.Now;

        UnityEngine.Random.InitState(today.Millisecond);

        int nextPos = UnityEngine.Random.Range(0, 2);

        if (gameManager.IsMultiplayerMode)
        {
            //AI has a filled start pos! -> Place there another! - in case when AI was previously selected as a King player
            if (!StartPosMarker1.IsArrowActive)
            {
                nextPos = 1;
            }else if(!StartPosMarker2.IsArrowActive)
            {
                nextPos = 0;
            }

            // The computer's position is the one confirmed and sent, not the user's unconfirmed pick.
            currentStartPos = null;
            gameManager.OnStartPositionChanged(nextPos);
        }

        if (nextPos == 0)
        {
            PlaceKingTeamPos1();
            PlaceKingPos1();

        }else
        {
            PlaceKingPos2();
            PlaceKingTeamPos2();
        }

        DisableVisualsForKingSelection();

        gameManager.OnStartPositionByAIConfirmed(nextPos);
    }

    private void DisableVisualsForKingSelection()
    {
        StartPosMarker1.Hide();
        StartPosMarker2.Hide();

        gameManager.DisableVisualsForKingSelection();
    }

    private void ShowKingStartPosMarkers()
    {
        StartPosMarker1.Show();
        StartPosMarker2.Show();
        StartPosMarker1.Init();
        StartPosMarker2.Init();
    }

    /// <summary>
    /// A start marker picked on this board wins over PositionID, which is used only when none is
    /// picked. Example: with StartPos2 tapped and StartPos1 passed, the team goes to StartPos2.
    /// Either way StartPosition records where it went and tile markers are shown.
    /// </summary>
    public void StartPositionConfirmed(StartPosScript.EStartPosID PositionID)
    {
        StartPosMarker1.Hide();
        StartPosMarker2.Hide();

        if (currentStartPos != null)
        {
            if (currentStartPos.StartPosID == StartPosScript.EStartPosID.StartPos1)
            {
                PlaceKingTeamPos1();
                PlaceKingPos1();

                StartPosition = StartPosScript.EStartPosID.StartPos1;
            }
            else
            {
                PlaceKingTeamPos2();
                PlaceKingPos2();

                StartPosition = StartPosScript.EStartPosID.StartPos2;
            }

            currentStartPos = null;
        }else 
        {
            if (PositionID == StartPosScript.EStartPosID.StartPos1)
            {
                PlaceKingTeamPos1();
                PlaceKingPos1();

                StartPosition = StartPosScript.EStartPosID.StartPos1;
            }
            else
            {
                PlaceKingTeamPos2();
                PlaceKingPos2();

                StartPosition = StartPosScript.EStartPosID.StartPos2;
            }
        }

        Grid.ShowTilesMarkers();
    }

    /// <summary>
    /// Rotates the main camera by -2.25 degrees about the world up axis through the board's
    /// position, once per call.
    /// </summary>
    public void OnTest()
    {
        Camera.main.transform.RotateAround(transform.position, Vector3.up, -2.25f);
    }

    /// <summary>
    /// These getters pass straight through to CharacterSpawner.
    /// </summary>
    public List<CitizenScript> GetCitizens()
    {
        return characterSpawner.GetCitizens();
    }

    public List<CitizenScript> GetAllCitizens()
    {
        return characterSpawner.GetAllCitizens();
    }

    public List<CitizenScript> GetHiddenAssassins()
    {
        return characterSpawner.GetHiddenAssassins();
    }

    public List<CitizenScript> GetAssassins()
    {
        return characterSpawner.GetAssassins();
    }

    public List<BaseCharacterScript> GetKnights()
    {
        return characterSpawner.GetKnights();
    }

    public KingScript GetKing()
    {
        return characterSpawner.King;
    }

    /// <summary>
    /// Collects up to four empty orthogonal neighbours in order down, left, right, up; null results
    /// from GetNextTileByDirection are skipped. Example: a character in a corner with both
    /// neighbours empty gets two tiles.
    /// </summary>
    public List<BaseTileScript> GetAllEmptyTilesAroundCharacter(BaseCharacterScript target)
    {
        List<BaseTileScript> allTiles = new List<BaseTileScript>();

        BaseTileScript newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Down);

        if (newTile != null && newTile.IsEmpty)
        {
            allTiles.Add(newTile);
        }

        newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Left);

        if (newTile != null && newTile.IsEmpty)
        {
            allTiles.Add(newTile);
        }

        newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Right);

        if (newTile != null && newTile.IsEmpty)
        {
            allTiles.Add(newTile);
        }

        newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Up);

        if (newTile != null && newTile.IsEmpty)
        {
            allTiles.Add(newTile);
        }

        return allTiles;
    }

    /// <summary>
    /// Same order as GetAllEmptyTilesAroundCharacter, but occupied neighbours are included.
    /// </summary>
    public List<BaseTileScript> GetAllTilesAroundCharacter(BaseCharacterScript target)
    {
        List<BaseTileScript> allTiles = new List<BaseTileScript>();

        BaseTileScript newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Down);

        if (newTile != null)
        {
            allTiles.Add(newTile);
        }

        newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Left);

        if (newTile != null)
        {
            allTiles.Add(newTile);
        }

        newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Right);

        if (newTile != null)
        {
            allTiles.Add(newTile);
        }

        newTile = Grid.GetNextTileByDirection(target.tile, ActionsRules.EPushDirection.Up);

        if (newTile != null)
        {
            allTiles.Add(newTile);
        }

        return allTiles;
    }

    public void ShowTutorialMarker(Vector2 markerPosition)
    {
        // Coordinates are truncated to ints, so (2.9, 1.2) names tile (2, 1).
        BaseTileScript tile = Grid.GetTile((int)markerPosition.x, (int)markerPosition.y);

        tile.SpawnTutorialMarker(gameManager.IsUserKing);
    }

    /// <summary>
    /// Clears tutorial markers on the acting character's tile and on the chosen destination tile,
    /// whichever are set.
    /// </summary>
    private void RemoveTutorialMarkers()
    {
        if (currentCharacter != null)
        {
            currentCharacter.tile.RemoveTutorialMarker();
        }

        if (currentTile != null)
        {
            currentTile.RemoveTutorialMarker();
        }
    }

    /// <summary>
    /// Packs the board into one int per tile. 0 means empty. The low 4 bits hold CharacterType, and
    /// for citizens and revealed assassins CitizenId is shifted into the bits above. Example: type 3
    /// with citizen id 5 gives (5 &lt;&lt; 4) + 3 = 83.
    /// </summary>
    public int[] GetState()
    {
        Vector2 mapSize = Grid.GridSize;

        // Length is GridSize.x times GridSize.y; rows (y) are the outer loop and columns (x) the
        // inner, and every cell is written, zero when empty.
        int[] map = new int[(int)mapSize.x * (int)mapSize.y];
        for (int i = 0; i < mapSize.y; i++)
        {
            for (int j = 0; j < mapSize.x; j++)
            {
                // The index is j + i * GridSize.x. SynchroState reads with the same formula, so
                // both must change together.
                map[j + i * (int)(mapSize.x)] = 0;

                // Example on a grid 6 wide: tile (x 2, y 3) goes to index 2 + 3 * 6 = 20.
                BaseTileScript tile = Grid.GetTile(j, i);
                if (tile.Character != null)
                {
                    int tileState = (int)tile.Character.CharacterType;

                    if (tile.Character.IsCitizen || tile.Character.IsAssassin)
                    {
                        CitizenScript citizen = tile.Character as CitizenScript;
                        int id = citizen.CitizenId;
                        id <<= 4;
                        tileState += id;
                    }

                    map[j + i * (int)(mapSize.x)] = tileState;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Applies a packed state from GetState to the board, tile by tile in the same index order;
    /// state needs at least GridSize.x times GridSize.y entries. Zero removes an occupant, a value
    /// on an empty tile spawns one, and an occupant whose type differs from the low 4 bits is
    /// replaced. An occupant whose type matches is kept even if the citizen id in the upper bits
    /// differs.
    /// </summary>
    public void SynchroState(int[] state)
    {
        Vector2 mapSize = Grid.GridSize;

        for (int i = 0; i < mapSize.y; i++)
        {
            for (int j = 0; j < mapSize.x; j++)
            {
                // Example: a tile holding type 3 with state 83 matches, since 83 & 0xF is 3, so
                // nothing changes there.
                int tileState = state[j + i * (int)(mapSize.x)];

                BaseTileScript tile = Grid.GetTile(j, i);
                if (tileState == 0 && tile.IsOccupied)
                {
                    // Destroyed and unlinked so the tile reads as empty at once.
                    Destroy(tile.Character.gameObject);
                    tile.Character = null;
                }
                else if (tileState > 0 && tile.IsEmpty)
                {
                    characterSpawner.SpawnCharacter(tileState, tile);
                }
                else if (tile.IsOccupied && ((int)tile.Character.CharacterType) != (tileState & 0xF))
                {
                    Destroy(tile.Character.gameObject);

                    characterSpawner.SpawnCharacter(tileState, tile);
                }
            }
        }
    }
}
