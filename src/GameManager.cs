/*
 * Runs one match of a two-sided board game between the king's side (the king and his knights) and
 * assassins hidden among citizens, from setup through to the final result. Update reads
 * GameRules.GameState every frame and drives the setup phases in order: choosing assassins,
 * choosing the king's start position, then game ready. After that the two sides take alternating
 * turns, and each king round draws an ActionCard whose points for king, knights and assassins
 * (plus shackles) pay for every action. The mode decides who plays the opponent: AI scripts
 * started as coroutines, a second local player, or a remote player whose moves arrive in a queue.
 * A resumed online match is rebuilt by replaying its recorded GameActions. UI, networking and
 * results all go through core.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    //Max time to choose assassins/start position
    private const int CHOOSING_TIME_LIMIT = 30;
    /// <summary>
    /// Time.timeScale used in SingleTest mode. SetupGame and OnUnPause both apply it, so the test
    /// game keeps running at double speed even after a pause.
    /// </summary>
    private const float TEST_GAME_SPEED = 2f;
    /// <summary>
    /// Loaded in SetupGame from DeckBoard1 or DeckBoard2 by map, or beforehand by SetTutorialDeck
    /// in tutorials. Its DeckSize becomes turnsNum.
    /// </summary>
    private CardDeck activeDeck;
    /// <summary>
    /// Zero after SetupGame. It is raised when a king round starts (SetupNewRound), when a replayed
    /// assassins' EndTurn hands play to the king, and when a replayed king start position is
    /// confirmed.
    /// </summary>
    private int currentTurnNum;
    /// <summary>
    /// Set from the deck size. StartNewRound ends the game once currentTurnNum reaches this value.
    /// </summary>
    private int turnsNum;
    /// <summary>
    /// The path last built by TryGetMovePath. MakeMove, GetActivePathCost and the Move/Climb button
    /// cost all read it, so they only hold for the move whose path was requested last.
    /// </summary>
    private MovePath activeMovePath;

    /// <summary>
    /// Knights killed by assassins in the current turn. The first kill costs 1 point and each later
    /// kill costs 2. StartNewRound and a replayed EndTurn reset it.
    /// </summary>
    private int assassinationsThisTurn;

    [SerializeField]
    private AssassinsTeamAI assassinsAI;

    /// <summary>
    /// Number of assassin tiles picked during the choosing phase. It also serves as the write index
    /// into startedAssassinsTiles.
    /// </summary>
    private int assassinsNumChosen;
    /// <summary>
    /// Reset at the start of every round. Reaching 3 raises OnPlayerRevealedAllAssassins.
    /// </summary>
    private int assassinsRevealedByPlayer;
    public BoardController Board;
    /// <summary>
    /// Not null only while a countdown is running, which lets StopChoosingTimer be called
    /// repeatedly without harm.
    /// </summary>
    private Coroutine choosingTimerCoroutine;

    [SerializeField]
    private CoreScript core;

    [SerializeField]
    private string DeckBoard1;

    [SerializeField]
    private string DeckBoard2;

    /// <summary>
    /// Set by every finish path. Once set it blocks new rounds, character actions, a second resume
    /// and a second online finish report.
    /// </summary>
    private bool gameFinished;
    private EGameMode gameMode;

    private bool gamePaused;

    public GameRules GameRules;

    private DateTime gameStartTime;

    /// <summary>
    /// Assassins neither revealed nor removed. IsAllAssassinsRevealed is true when this reaches 0.
    /// </summary>
    private int hiddenAssassinsOnBoard;

    /// <summary>
    /// One-shot flag stored before StartGameMultiplayer, which shows the changed-role popup and
    /// clears it.
    /// </summary>
    private bool joinedGameWithDifferentSetup;

    [SerializeField]
    private KingTeamAI kingAI;

    /// <summary>
    /// Sent as the second flag of every OnNewTurn call. A hit on the king sets it, and SetupGame
    /// clears it.
    /// </summary>
    private bool kingWounded;
    /// <summary>
    /// True once the card for the coming king round has been drawn or synchronized. UpdateDeck
    /// reads it to avoid a second draw.
    /// </summary>
    private bool newCardTaken;
    /// <summary>
    /// Remote actions waiting to be played. UpdateOnlineActionQueue takes them one at a time.
    /// </summary>
    private readonly Queue<OnlineAction> onlineActionsQueue = new Queue<OnlineAction>();
    public Action OnGameQuit;
    public Action OnGameSetup;
    /// <summary>
    /// Set when a queued remote action starts and cleared in OnActionCompleted. Later queued
    /// actions therefore wait until the running one has finished.
    /// </summary>
    private bool onlineActionInProgress;

    //UI Events
    public Action<EGameMode, EPlayerRole, int[], bool[]> OnNewTurn;

    /// <summary>
    /// Raised by OnRevealAssassin when the third reveal of a round happens.
    /// </summary>
    public Action OnPlayerRevealedAllAssassins;
    public Action<int, bool> OnSendActionCard;
    public Action<bool> OnWaitingForOnlinePlayer;
    /// <summary>
    /// Passed to core with every game result.
    /// </summary>
    private bool rankedGame;
    /// <summary>
    /// While true, StartChoosingTimer starts no countdown.
    /// </summary>
    private bool resumedGame;
    /// <summary>
    /// Requests a card draw at the next king round. UpdateDeck consumes it, and EndTurn by the
    /// assassins or any replayed EndTurn sets it.
    /// </summary>
    private bool shouldTakeNewCard;

    //Smart camera
    [SerializeField]
    private SmartCameraScript smartCamera;

    /// <summary>
    /// Three slots for the chosen assassin tiles. AssassinToggled fills them, as does a replayed
    /// assassin placement.
    /// </summary>
    private BaseTileScript[] startedAssassinsTiles;

    [SerializeField]
    private string TutorialDeck1;

    [SerializeField]
    private string TutorialDeck2;

    [SerializeField]
    private TutorialManager tutorialManager;

    [SerializeField]
    private Camera mainCamera;

    [SerializeField]
    private Camera actionCamera;

    [SerializeField]
    private AudioClip crowdSfx;

    /// <summary>
    /// None in AI-only play, in which case IsUserTurn is false for both sides.
    /// </summary>
    private EPlayerRole userPlayerRole;
    /// <summary>
    /// Set in OnStartPositionByAIConfirmed when the assassins still have to finish their part of
    /// the setup.
    /// </summary>
    private bool waitingForAssassinsOnline;
    /// <summary>
    /// Checked in OnStartPositionByAIConfirmed; when true, the start position completes the setup
    /// at once.
    /// </summary>
    private bool waitingForKingOnline;

    public GameStats GameStats { get; private set; }

    public bool IsLogged => core.IsLogged;

    /// <summary>
    /// Compares the local user's role with the side whose turn it is. In pass-and-play the user
    /// role stays fixed, so the callers also check IsPassAndPlayMode.
    /// </summary>
    public bool IsUserTurn => userPlayerRole == ActivePlayerRole;

    /// <summary>
    /// Rounds left in the deck. For example, turnsNum 12 and currentTurnNum 5 give 7.
    /// </summary>
    public int TurnsRemaining => turnsNum - currentTurnNum;

    public int MaxTurnNumber => turnsNum;

    public bool IsFirstRound => currentTurnNum == 1;

    /// <summary>
    /// Includes MultiplayerAI. ReplaceOpponentByAI switches an online match to Single, so these
    /// checks then treat it as an AI game.
    /// </summary>
    public bool IsSinglePlayerMode =>
        gameMode == EGameMode.Single ||
        gameMode == EGameMode.MultiplayerAI;

    public bool IsSinglePlayerTestMode => gameMode == EGameMode.SingleTest;
    public bool IsPassAndPlayMode => gameMode == EGameMode.PassPlay;

    public bool IsMultiplayerMode =>
        gameMode == EGameMode.Multiplayer ||
        gameMode == EGameMode.MultiplayerFriendly;

    public bool IsMultiplayerAIMode => gameMode == EGameMode.MultiplayerAI;
    public bool IsCheatMode => gameMode == EGameMode.Cheat;

    public bool IsTutorialMode =>
        gameMode == EGameMode.Tutorial1 ||
        gameMode == EGameMode.Tutorial2;

    /// <summary>
    /// True for every mode with a computer opponent. PassPlay, Cheat, Multiplayer and
    /// MultiplayerFriendly are left out.
    /// </summary>
    public bool IsAgainstAI =>
        gameMode == EGameMode.Single ||
        gameMode == EGameMode.SingleTest ||
        gameMode == EGameMode.Tutorial1 ||
        gameMode == EGameMode.Tutorial2 ||
        gameMode == EGameMode.MultiplayerAI;

    public EMap CurrentMap { get; private set; }

    //Role selection info
    public bool IsUserAssassins => userPlayerRole == EPlayerRole.Assassins;
    public bool IsUserKing => userPlayerRole == EPlayerRole.King;

    public EPlayerRole ActivePlayerRole { get; private set; }

    /// <summary>
    /// Three assassins are always chosen. ChooseAssassinAuto and the size of startedAssassinsTiles
    /// rely on the same count.
    /// </summary>
    public bool IsMaxAssassinsSelected => assassinsNumChosen == 3;
    public int TurnNum => currentTurnNum;
    public bool GameStarted { get; private set; }
    public ActionCard CurrentActionCard { get; private set; }

    public int AssassinsRemaining { get; private set; }

    public int CurrentStartPosition { get; private set; }

    /// <summary>
    /// The board stays hidden until SetupGame shows it. GameStats and the assassin slot array are
    /// created here, before any game can start.
    /// </summary>
    private void Start()
    {
        Board.Hide();
        GameStarted = false;
        GameStats = new GameStats();
        startedAssassinsTiles = new BaseTileScript[3];
    }

    public void ShowTutorialArrow(Vector2 position)
    {
        // Vector2 coordinates are truncated to grid indices, so (2.9, 4.1) reads tile (2, 4).
        var targetTile = Board.Grid.GetTile((int)position.x, (int)position.y);
        core.ShowTutorialArrow(targetTile);
    }

    /// <summary>
    /// Nothing runs until SetupGame sets GameStarted.
    /// </summary>
    private void Update()
    {
        if (!GameStarted)
        {
            return;
        }

        // Every Choose and Start state is acted on in each frame it persists, so the GameRules
        // handler called for it has to move the state on, or the step runs again on the next
        // frame.
        switch (GameRules.GameState)
        {
            case GameRules.EGameState.ChooseAssassins:
                ActivePlayerRole = EPlayerRole.Assassins;
                GameRules.HandleChooseAssassins();
                ChooseAssassins();
                break;
            case GameRules.EGameState.ChooseKingStartPosition:
                ActivePlayerRole = EPlayerRole.King;
                GameRules.HandleChooseKingStartPos();
                ChooseKingStartPosition();
                // Assassin tokens are hidden while the king picks his start position.
                RefreshAssassinsTokens(false);
                break;
            case GameRules.EGameState.GameReady:
                OnGameReady(false);
                break;
            case GameRules.EGameState.StartKingTurn:
                ActivePlayerRole = EPlayerRole.King;
                StartNewRound();
                break;
            case GameRules.EGameState.StartAssassinsTurn:
                ActivePlayerRole = EPlayerRole.Assassins;
                StartNewRound();
                break;
            case GameRules.EGameState.KingTurn:
            case GameRules.EGameState.AssassinsTurn:
                // In online matches, only the remote player's turn plays queued actions. During
                // the user's own turn the queue is left untouched.
                if (IsMultiplayerMode && !IsUserTurn)
                {
                    UpdateOnlineActionQueue();
                }

                break;
            case GameRules.EGameState.Waiting:
            case GameRules.EGameState.None:
                break;
        }
    }

    public void ShowCameraTutorial()
    {
        core.ShowCameraTutorial();
    }

    /// <summary>
    /// Two popups are chained. Closing the first opens the second, and closing the second continues
    /// the game through ContinueTutorialAfterPopup.
    /// </summary>
    public void ShowPassAndPlayTutorial()
    {
        core.ShowPassAndPlayTutorialPopup(
            GameRules.GameState, (_gameState, objectsToUnhighlight) =>
            {
                core.ShowPassAndPlayTutorialPopup(GameRules.GameState, ContinueTutorialAfterPopup,
                    "PASS_PLAY_TUTORIAL_HEADER", "PASS_PLAY_TUTORIAL_MESSAGE2", true);
            },
            "PASS_PLAY_TUTORIAL_HEADER", "PASS_PLAY_TUTORIAL_MESSAGE1", false
        );
    }

    /// <summary>
    /// Hands the remote opponent's side to the local AI partway through a match. The mode becomes
    /// Single while GameStats keeps the original mode, which is what lets TurnOffOpponentAI switch
    /// back.
    /// </summary>
    public void ReplaceOpponentByAI()
    {
        StopChoosingTimer();
        gameMode = EGameMode.Single;
        kingAI.Init(Board);
        assassinsAI.Init(CurrentMap);
        if (!IsUserKing)
        {
            // When the AI plays the king, it needs a target entrance chosen from where the king
            // currently stands.
            SetKingAIPath();
        }

        // A card still owed to this round is drawn now, so the AI has points to spend.
        if (shouldTakeNewCard)
        {
            TakeNewCard();
        }

        // If the opponent was due to act, the AI picks up the pending phase: assassin choice,
        // start position, or a normal turn.
        if (!IsUserTurn)
        {
            if (GameRules.GameState == GameRules.EGameState.ChoosingAssassins)
            {
                ChooseAssassins();
            }
            else if (GameRules.GameState == GameRules.EGameState.ChoosingKingStartPosition)
            {
                ChooseKingStartPosition();
            }
            else
            {
                StartAIRound();
            }
        }
    }

    public void TurnOffOpponentAI()
    {
        // Restores the mode recorded by the StartGame method that opened this match.
        gameMode = GameStats.GameMode;
    }

    /// <summary>
    /// Only Map2 offers a start-position choice; on Map1 the position is confirmed directly.
    /// Online, the king user on Map2 picks with a countdown that falls back to the board's AI
    /// choice, while an assassins user here does nothing and waits. Offline, the user king or a
    /// pass-and-play player picks on Map2, and the AI picks otherwise.
    /// </summary>
    private void ChooseKingStartPosition()
    {
        if (IsMultiplayerMode)
        {
            if (CurrentMap == EMap.Map2 && userPlayerRole == EPlayerRole.King)
            {
                core.OnChooseKingStartPos(IsMultiplayerMode);
                Board.ChooseKingStartPosition();
                StartChoosingTimer(Board.ChooseKingStartPositionAI);
            }
            else if (IsUserKing)
            {
                core.OnStartPositionConfirmed();
            }
        }
        else
        {
            if ((userPlayerRole == EPlayerRole.King ||
                 gameMode == EGameMode.PassPlay) &&
                CurrentMap == EMap.Map2)
            {
                core.OnChooseKingStartPos(IsMultiplayerMode);
                Board.ChooseKingStartPosition();
            }
            else
            {
                if (CurrentMap == EMap.Map2)
                {
                    Board.ChooseKingStartPositionAI();
                }
                else
                {
                    core.OnStartPositionConfirmed();
                }
            }
        }
    }

    public void SetTutorialDeck(EMap mapID)
    {
        // The first tutorial runs on Map2, so Map2 loads TutorialDeck1 and any other map loads
        // TutorialDeck2.
        if (mapID == EMap.Map2)
        {
            activeDeck = CardDeck.Load(TutorialDeck1);
        }
        else
        {
            activeDeck = CardDeck.Load(TutorialDeck2);
        }
    }

    /// <summary>
    /// Prepares the match after both setup choices are made. The resuming flag stops an online
    /// resume from reshuffling and resending a deck that the replay synchronizes instead.
    /// </summary>
    private void OnGameReady(bool resuming)
    {
        // Both map branches do the same thing: the king AI gets its entrances in single-player and
        // test modes.
        if (CurrentMap == EMap.Map1)
        {
            if (IsSinglePlayerMode || IsSinglePlayerTestMode)
            {
                GiveKingsAIEntrances();
            }
        }
        else
        {
            if (IsSinglePlayerMode || IsSinglePlayerTestMode)
            {
                GiveKingsAIEntrances();
            }
        }

        // Offline games shuffle locally. Online, only the king user's client shuffles, and it
        // sends the card ids so both clients share one order; the other client receives it through
        // SynchronizeDeck.
        if (!IsMultiplayerMode)
        {
            activeDeck.Shuffle();
        }
        else if (IsMultiplayerMode && IsUserKing && !resuming)
        {
            activeDeck.Shuffle();
            core.SendDeck(activeDeck.GetCardsIds());
        }

        // Every match starts with three assassins, all hidden.
        AssassinsRemaining = hiddenAssassinsOnBoard = 3;
        core.OnGameReady(gameMode, userPlayerRole == EPlayerRole.Assassins);
    }

    /// <summary>
    /// On Map1 the AI king is sent to one of two entrances chosen at random; Range(0, 2) on
    /// integers returns 0 or 1. On Map2 the single entrance is passed as both arguments.
    /// </summary>
    private void GiveKingsAIEntrances()
    {
        kingAI.PassCastleEntrances(Board.Grid.CastleEntrances);
        if (CurrentMap == EMap.Map1)
        {
            var randomTarget = UnityEngine.Random.Range(0, 2);
            if (randomTarget == 0)
            {
                kingAI.SetKingsTarget(1, true, Board.Grid.CastleEntrances[0]);
            }
            else
            {
                kingAI.SetKingsTarget(1, false, Board.Grid.CastleEntrances[1]);
            }
        }
        else
        {
            kingAI.SetKingsTarget(2, Board.Grid.CastleEntrances[0],
                Board.Grid.CastleEntrances[0]);
        }
    }

    /// <summary>
    /// Unlike GiveKingsAIEntrances, this picks the cheaper entrance from the king's current tile,
    /// measured with characters ignored. A tie goes to entrance 0; for example, costs 7 and 4
    /// choose entrance 1, and costs 5 and 5 choose entrance 0.
    /// </summary>
    private void SetKingAIPath()
    {
        kingAI.PassCastleEntrances(Board.Grid.CastleEntrances);
        if (CurrentMap == EMap.Map1)
        {
            var entrance1Cost = GetMovePath(Board.GetKing().tile,
                Board.Grid.CastleEntrances[0], Board.GetKing(), true).cost;
            var entrance2Cost = GetMovePath(Board.GetKing().tile,
                Board.Grid.CastleEntrances[1], Board.GetKing(), true).cost;
            if (entrance1Cost > entrance2Cost)
            {
                kingAI.SetKingsTarget(1, false, Board.Grid.CastleEntrances[1]);
            }
            else
            {
                kingAI.SetKingsTarget(1, true, Board.Grid.CastleEntrances[0]);
            }
        }
        else
        {
            kingAI.SetKingsTarget(2, Board.Grid.CastleEntrances[0],
                Board.Grid.CastleEntrances[0]);
        }
    }

    public void OnStartGameConfirmed()
    {
        // The deck is shuffled before GameRules is told to start, so the first card drawn comes
        // from the new order.
        activeDeck.Shuffle();
        GameRules.StartGameConfirmed();
    }

    /// <summary>
    /// The king's team is placed before the assassins are chosen. The counter restarts at zero on
    /// every call, including calls made from a replay or from ReplaceOpponentByAI.
    /// </summary>
    private void ChooseAssassins()
    {
        Board.PlaceKingTeam();
        assassinsNumChosen = 0;
        if (userPlayerRole == EPlayerRole.Assassins)
        {
            core.OnChooseAssassins(true, IsMultiplayerMode);
            Board.ChooseAssassins();
            // Only online play puts a time limit on the user's choice. When it runs out, the AI
            // completes the selection.
            if (IsMultiplayerMode)
            {
                StartChoosingTimer(ChooseAssassinAuto);
            }
        }
        else
        {
            // An online king user just waits. In every other case the AI places the assassins.
            if (IsMultiplayerMode && userPlayerRole == EPlayerRole.King)
            {
                OnWaitingForOnlinePlayer(false);
            }
            else
            {
                ChooseAssassinAuto();
            }
        }
    }

    /// <summary>
    /// Picks the remaining assassins: the first on a roof, the second and third on the two paths.
    /// The loop body never changes assassinsNumChosen, so each AI choice call must raise the
    /// counter itself for the loop to end. After a timeout the loop continues from however many the
    /// user had already picked.
    /// </summary>
    private void ChooseAssassinAuto()
    {
        while (assassinsNumChosen < 3)
        {
            switch (assassinsNumChosen)
            {
                case 0:
                    assassinsAI.ChooseAssassinOnRoof(CurrentMap);
                    break;
                case 1:
                    assassinsAI.ChooseAssassinOnPath1(CurrentMap);
                    break;
                case 2:
                    assassinsAI.ChooseAssassinOnPath2(CurrentMap);
                    break;
            }
        }

        Board.UpdateAssassinMarkers();
        // Online, the result is reported through core for the assassins user. Offline, the
        // selection completes at once.
        if (IsMultiplayerMode)
        {
            OnAIChosenAssassinsPosInOnline();
        }
        else
        {
            AssassinSelectionComplete(true);
        }
    }

    public void OnJoinedGameWithDifferentSetup(bool _joinedGameWithDefferentSetup)
    {
        joinedGameWithDifferentSetup = _joinedGameWithDefferentSetup;
    }

    private void EnableChoosingTimer(int startTime)
    {
        core.OnChoosingTimerEnable(startTime);
    }

    /// <summary>
    /// The user's choice in a new online match is counted down each second; at 0 the computer
    /// makes it. A resumed match gives no time limit.
    /// </summary>
    private void StartChoosingTimer(Action onTimeOut)
    {
        if (!resumedGame)
        {
            choosingTimerCoroutine = StartCoroutine(CountChoosingTime(onTimeOut));
        }
    }

    /// <summary>
    /// Shows the full limit, then counts down 29 to 0 with one second between updates, so onTimeOut
    /// runs about 30 seconds after the start. WaitForSeconds follows Time.timeScale, so test speed
    /// shortens the wait.
    /// </summary>
    private IEnumerator CountChoosingTime(Action onTimeOut)
    {
        EnableChoosingTimer(CHOOSING_TIME_LIMIT);
        for (var time = CHOOSING_TIME_LIMIT - 1; time >= 0; time--)
        {
            yield return new WaitForSeconds(1);
            core.UpdateChoosingTimer(time);
        }

        onTimeOut();
    }

    private void DisableChoosingTimer()
    {
        core.OnChoosingTimerDisable();
    }

    public int[] GetBoardState()
    {
        return Board.GetState();
    }

    /// <summary>
    /// Does nothing when no countdown is running. Otherwise it stops the countdown and hides the
    /// timer UI, so onTimeOut never fires.
    /// </summary>
    private void StopChoosingTimer()
    {
        if (choosingTimerCoroutine != null)
        {
            StopCoroutine(choosingTimerCoroutine);
            choosingTimerCoroutine = null;
            DisableChoosingTimer();
        }
    }

    /// <summary>
    /// Ids other than 0 and 1 leave CurrentMap as it was.
    /// </summary>
    public void SetMap(int mapID)
    {
        switch (mapID)
        {
            case 0:
                CurrentMap = EMap.Map1;
                break;
            case 1:
                CurrentMap = EMap.Map2;
                break;
        }
    }

    public void RefreshAssassinsTokens(bool show)
    {
        Board.RefreshAssassinsTokens(show);
    }

    public void StartAI()
    {
        // During a tutorial, the tutorial manager is told that a new round has begun before the AI
        // acts.
        if (IsTutorialMode && !IsUserTurn)
        {
            tutorialManager.OnNewRound();
        }

        StartAIRound();
    }

    public void PlayAsAssassins()
    {
        userPlayerRole = EPlayerRole.Assassins;
        ActivePlayerRole = EPlayerRole.Assassins;
    }

    public void PlayAsKing()
    {
        userPlayerRole = EPlayerRole.King;
        ActivePlayerRole = EPlayerRole.King;
    }

    /// <summary>
    /// No local player. Assassins move first and both sides are run by AI.
    /// </summary>
    public void PlayAIOnly()
    {
        userPlayerRole = EPlayerRole.None;
        ActivePlayerRole = EPlayerRole.Assassins;
    }

    public void StartGameCheat()
    {
        // Cheat mode sets no game id and records no mode in GameStats.
        gameMode = EGameMode.Cheat;
        SetupGame(string.Empty, false);
    }

    /// <summary>
    /// Each new-game entry point sets the mode before SetupGame, because SetupGame branches on it.
    /// AI modes also initialise both AI scripts first.
    /// </summary>
    public void StartGameSingle(string gameID)
    {
        rankedGame = false;
        gameMode = EGameMode.Single;
        GameStats.SetGameMode(EGameMode.Single);
        kingAI.Init(Board);
        assassinsAI.Init(CurrentMap);
        SetupGame(gameID, false);
    }

    public void StartGameSingleTest(string gameID)
    {
        rankedGame = false;
        gameMode = EGameMode.SingleTest;
        GameStats.SetGameMode(EGameMode.SingleTest);
        kingAI.Init(Board);
        assassinsAI.Init(CurrentMap);
        SetupGame(gameID, false);
    }

    public void StartGamePassAndPlay(string gameID)
    {
        rankedGame = false;
        gameMode = EGameMode.PassPlay;
        GameStats.SetGameMode(EGameMode.PassPlay);
        SetupGame(gameID, false);
    }

    /// <summary>
    /// Rebuilds an online match from scratch. isResume stops SetupGame from placing and sending
    /// citizens and turns off choosing countdowns. The recorded actions then arrive through
    /// ResumeGameMultiplayer.
    /// </summary>
    public void StartResumeGameMultiplayer(string gameID, bool isRanked)
    {
        rankedGame = isRanked;
        gameMode = EGameMode.Multiplayer;
        GameStats.SetGameMode(EGameMode.Multiplayer);
        waitingForAssassinsOnline = false;
        waitingForKingOnline = false;
        onlineActionsQueue.Clear();
        SetupGame(gameID, true);
        GameRules.ResumeGame();
    }

    public void StartGameMultiplayer(string gameID, bool isRanked)
    {
        rankedGame = isRanked;
        gameMode = EGameMode.Multiplayer;
        GameStats.SetGameMode(EGameMode.Multiplayer);
        waitingForAssassinsOnline = false;
        waitingForKingOnline = false;
        onlineActionsQueue.Clear();
        SetupGame(gameID, false);
        // Makes the first king round draw a card.
        shouldTakeNewCard = true;
        if (joinedGameWithDifferentSetup)
        {
            joinedGameWithDifferentSetup = false;
            core.ShowChangedRolePopup(IsUserAssassins, CurrentMap == EMap.Map1, CHOOSING_TIME_LIMIT);
        }
    }

    public void StartFriendlyGame(string gameID)
    {
        rankedGame = false;
        gameMode = EGameMode.MultiplayerFriendly;
        GameStats.SetGameMode(EGameMode.MultiplayerFriendly);
        waitingForAssassinsOnline = false;
        waitingForKingOnline = false;
        onlineActionsQueue.Clear();
        SetupGame(gameID, false);
        shouldTakeNewCard = true;
    }

    /// <summary>
    /// Resets turn, counters, board and deck before replaying, so the replay starts from an empty
    /// game state. OnGameReady(true) restores the assassin counts without reshuffling the deck.
    /// </summary>
    public void ResumeGameMultiplayer(List<GameAction> actions)
    {
        if (gameFinished)
        {
            return;
        }

        assassinsNumChosen = 0;
        currentTurnNum = 0;
        resumedGame = true;
        OnGameReady(true);
        // Undoes any earlier switch to AI by restoring the mode stored in GameStats.
        gameMode = GameStats.GameMode;
        Board.ResetMap(CurrentMap, userPlayerRole);
        ActivePlayerRole = EPlayerRole.King;
        AssassinsRemaining = 3;
        hiddenAssassinsOnBoard = 3;
        assassinationsThisTurn = 0;
        onlineActionInProgress = false;
        CurrentActionCard = new ActionCard();
        // The deck is reset so the replayed card ids can be taken from it again.
        activeDeck.Reset();
        ReplayGame(actions);
        RefreshAssassinsTokens(IsUserAssassins);
        core.RestoreActionPoints(CurrentActionCard);
        Board.Grid.ShowTilesMarkers();

        Debug.Log("Resume game Finished");
    }

    private void ReplayGame(List<GameAction> actions)
    {
        // With nothing recorded, the match simply starts over as a new game.
        if (actions.Count == 0)
        {
            SetupGame(GameStats.GameID, false);
            return;
        }

        var isKingTurn = true;
        GameAction lastAction = null;
        // The final EndTurn in the list is marked so that its replay does not fire OnNewTurn. Only
        // turns already closed announce themselves; the turn in progress is announced by the
        // normal round start. If there is no EndTurn at all, the last action stands in as "last",
        // so a citizen list counts as last only when nothing was recorded after it.
        lastAction = actions[actions.Count - 1];
        foreach (var action in actions)
        {
            if (action.ActionType == ActionsRules.EActionType.EndTurn)
            {
                lastAction = action;
            }
        }

        // isKingTurn starts true and flips on every replayed EndTurn.
        foreach (var action in actions)
        {
            isKingTurn = ReplayGameAction(action, isKingTurn, action == lastAction);
        }

        // Once play is past the setup phases, the recorded side gets the turn. The king's turn
        // number is lowered by one so that the increment SetupNewRound makes when a king round
        // starts does not count that turn twice.
        if (
            GameRules.GameState != GameRules.EGameState.ChoosingAssassins &&
            GameRules.GameState != GameRules.EGameState.ChoosingKingStartPosition &&
            GameRules.GameState != GameRules.EGameState.ChooseKingStartPosition &&
            GameRules.GameState != GameRules.EGameState.GameReady
        )
        {
            if (isKingTurn)
            {
                GameRules.ForceSetKingTurn();
                ActivePlayerRole = EPlayerRole.King;
                currentTurnNum--;
            }
            else
            {
                GameRules.ForceSetAssassinsTurn();
                ActivePlayerRole = EPlayerRole.Assassins;
            }
        }
    }

    /// <summary>
    /// Applies one recorded action instantly, without animation, and charges the same costs as live
    /// play. It returns whose turn it is after the action, which only an EndTurn changes.
    /// </summary>
    private bool ReplayGameAction(GameAction action, bool isKingTurn, bool isLast)
    {
        Debug.Log("ReplayGameAction: " + action.ActionType);
        var actionChar = action.GetCharacter(Board);
        var affectedCharacter = action.GetAffectedCharacter(Board);
        var cost = 0;
        switch (action.ActionType)
        {
            // An arrest costs 1 knight point and uses the card's shackles. Arresting an assassin
            // lowers both assassin counters.
            case ActionsRules.EActionType.Arrest:
                Board.DoArrestInstant(affectedCharacter);
                cost = 1;
                CurrentActionCard.UseShackles();
                if (affectedCharacter.IsHiddenAssassin || affectedCharacter.IsAssassin)
                {
                    AssassinsRemaining--;
                    hiddenAssassinsOnBoard--;
                }

                core.RemoveMovementPoints(false, cost);
                core.RemoveShackles();
                break;
            case ActionsRules.EActionType.Move:
                // The path is found with characters treated as obstacles. When no tile path
                // exists, the character stays put and no points are charged.
                if (actionChar != null)
                {
                    var target = action.GetTargetTile(Board);

                    var path = GetMovePath(actionChar.tile, target, actionChar, false);
                    if (path.pathTiles.Count > 0)
                    {
                        cost = path.cost;
                        Board.TeleportCharacter(actionChar, target);
                    }
                }

                break;
            // The kill cost follows the live rules: knights 1 then 2 each, assassins 1, and a hit
            // on the king 2, which also marks him as wounded.
            case ActionsRules.EActionType.Kill:
                if (affectedCharacter.IsKnight)
                {
                    Board.DoInstantKill(actionChar, affectedCharacter);
                    assassinationsThisTurn++;
                    cost = assassinationsThisTurn == 1 ? 1 : 2;
                }
                else if (affectedCharacter.IsAssassin)
                {
                    Board.DoInstantKill(actionChar, affectedCharacter);

                    cost = 1;
                    AssassinsRemaining--;
                    hiddenAssassinsOnBoard--;
                }
                else if (affectedCharacter.IsKing)
                {
                    Board.HitKingInstant();
                    kingWounded = true;
                    cost = 2;
                }

                break;
            // The cost is taken from a path that ignores characters, computed for the knight's step
            // before the push moves him.
            case ActionsRules.EActionType.PushDown:
                var pushTarget = Board.Grid.GetNextTileByDirection(actionChar.tile, action.Direction);
                var pushPath = GetMovePath(actionChar.tile, pushTarget, actionChar, true);
                Board.DoInstantPush(actionChar, action.Direction);
                cost = pushPath.cost;
                break;
            case ActionsRules.EActionType.RevealAssassin:
                var citizen = actionChar as CitizenScript;
                if (citizen != null)
                {
                    citizen.RevealAssassinInstant();
                }

                break;
            // After a king turn, the card's king-side points and shackles are cleared and the
            // assassins take over. After an assassins turn, the king takes over and the turn
            // number goes up.
            case ActionsRules.EActionType.EndTurn:
                assassinationsThisTurn = 0;
                isKingTurn = !isKingTurn;
                if (ActivePlayerRole == EPlayerRole.King)
                {
                    CurrentActionCard.KnightsAP = 0;
                    CurrentActionCard.KingAP = 0;
                    CurrentActionCard.Shackles = false;
                    core.ClearActionPoints(true);
                    cost = 0;
                    ActivePlayerRole = EPlayerRole.Assassins;
                }
                else
                {
                    ActivePlayerRole = EPlayerRole.King;
                    currentTurnNum++;
                }
                shouldTakeNewCard = true;
                // Every recorded EndTurn except the last announces its turn.
                if (!isLast)
                {
                    OnNewTurn(gameMode, ActivePlayerRole, new[] { currentTurnNum, turnsNum },
                        new[] { IsUserTurn, kingWounded });
                }

                break;
            // A None action carries setup data rather than a move. It holds, in order of checks,
            // assassin positions, a list of citizen ids or deck ids, a king start position, or
            // else an action card id.
            case ActionsRules.EActionType.None:
                if (action.ListPosition != null)
                {
                    core.HideWaitingPopup();
                    // On the assassins client the recorded tiles respawn the team. On the king
                    // client the citizens at those positions are only marked as assassins.
                    if (userPlayerRole == EPlayerRole.Assassins)
                    {
                        var tileIdx = 0;
                        foreach (var vec in action.ListPosition)
                        {
                            startedAssassinsTiles[tileIdx++] = Board.Grid.GetTile(vec);
                        }

                        core.HideAssassinsSelectionPopup();
                        Board.RespawnAssasins(startedAssassinsTiles);
                        AssassinSelectionComplete(true);
                        Board.UpdateAssassinMarkers();

                    }
                    else
                    {
                        AssassinSelectionCompleteOnline(action.ListPosition);
                    }
                }
                else if (action.ListIds != null)
                {
                    if (action.IsCitizensIds)
                    {
                        SynchronizeCitizens(action.ListIds);
                        // A citizen list that is the last thing recorded means assassin selection
                        // never finished, so the choosing phase starts again.
                        if (isLast)
                        {
                            GameRules.HandleChooseAssassins();
                            ChooseAssassins();
                        }
                    }
                    else
                    {
                        SynchronizeDeck(action.ListIds);
                    }
                }
                else if (action.KingStartPosition >= 0)
                {
                    GameRules.ChooseStartPositionComplete(IsMultiplayerMode);
                    Board.StartPositionConfirmed((StartPosScript.EStartPosID)action.KingStartPosition);
                    core.HideKingStartPosPopup();
                    core.HideWaitingPopup();
                    core.ShowPlayersPanels(gameMode, IsUserTurn);
                    // Confirming the start position counts as the start of the first turn.
                    currentTurnNum++;
                }
                else
                {
                    var cardID = action.ActionCardID;
                    Debug.Log("Reply action card: " + cardID);
                    // The card is taken out of the deck by id, and this round will not draw
                    // another. SynchronizeActionCard swaps the current card only when its id
                    // differs.
                    shouldTakeNewCard = false;
                    activeDeck.GetCard(cardID, true);
                    SynchronizeActionCard(cardID);
                    CurrentActionCard.ResetCard();
                }

                break;
        }

        // Points are charged to the side that ActivePlayerRole names, which the replayed EndTurns
        // keep up to date.
        if (cost > 0)
        {
            ConsumeActionPoints(actionChar, cost);
        }

        return isKingTurn;
    }

    /// <summary>
    /// The first tutorial always uses Map2. It skips both choosing phases by declaring the game
    /// ready directly, then opens an intro popup that chains into a second one through
    /// ContinueNextTutorialPopup.
    /// </summary>
    public void StartGameTutorial(string gameId)
    {
        gameMode = EGameMode.Tutorial1;
        CurrentMap = EMap.Map2;
        GameStats.SetGameMode(EGameMode.Tutorial1);
        SetupGame(gameId, false);
        tutorialManager.StartTutorial(1);
        tutorialManager.PrepareFirstTutorial(CurrentMap);
        AssassinsRemaining = hiddenAssassinsOnBoard = 3;
        core.OnGameReady(gameMode, false);
        ShowTutorialPopup(GameRules.EGameState.StartKingTurn, ContinueNextTutorialPopup,
            tutorialManager.StartTutorial1TopTextKey, tutorialManager.StartTutorial1MiddleTextKey, null);
    }

    public void ShowTutorialPopup(GameRules.EGameState nextGameState, Action<GameRules.EGameState,
        List<TutorialHighlight>> continueAfterClosePopup,
        string _topTextKey, string _middleTextKey, List<TutorialHighlight> _objectsToHighlight)
    {
        core.ShowTutorialPopup(nextGameState, continueAfterClosePopup,
            _topTextKey, _middleTextKey, _objectsToHighlight);
    }

    public void SynchronizeCitizens(List<int> citizensIds)
    {
        Board.SpawnCitizens(citizensIds);
    }

    /// <summary>
    /// Closing a tutorial popup resumes play, moves GameRules to the state the popup named and
    /// removes highlights from the last one backwards.
    /// </summary>
    public void ContinueTutorialAfterPopup(GameRules.EGameState gameState,
        List<TutorialHighlight> objectsToUnhighlight)
    {
        OnUnPause();
        GameRules.ContinueTutorialAfterPopup(gameState);
        if (objectsToUnhighlight != null)
        {
            for (var i = objectsToUnhighlight.Count - 1; i >= 0; i--)
            {
                objectsToUnhighlight[i].Unhighlight();
            }
        }

        if (IsTutorialMode)
        {
            tutorialManager.OnPopupClosed();
        }
    }

    /// <summary>
    /// Used only after the first tutorial popup. It clears highlights, then shows the second intro
    /// popup, whose close continues the game.
    /// </summary>
    private void ContinueNextTutorialPopup(GameRules.EGameState gameState,
        List<TutorialHighlight> objectsToUnhighlight)
    {
        if (objectsToUnhighlight != null)
        {
            for (var i = objectsToUnhighlight.Count - 1; i >= 0; i--)
            {
                objectsToUnhighlight[i].Unhighlight();
            }
        }

        ShowTutorialPopup(GameRules.EGameState.StartKingTurn, ContinueTutorialAfterPopup,
            tutorialManager.StartTutorial1TopTextKey, "TUTORIAL1_POPUP_MIDDLE_2", null);
    }

    /// <summary>
    /// The second tutorial runs on Map1 with the user as the assassins, under a freshly created
    /// game id. Its start is logged as an analytics event before the board shows the assassin
    /// markers.
    /// </summary>
    public void StartSecondTutorial()
    {
        AudioManager.instance.PlayIngameMusic();
        gameMode = EGameMode.Tutorial2;
        CurrentMap = EMap.Map1;
        var gameId = CoreScript.CreateGameID();
        SetupGame(gameId, false);
        GameStats.SetGameMode(EGameMode.Tutorial2);
        tutorialManager.PrepareSecondTutorial(CurrentMap);
        AssassinsRemaining = hiddenAssassinsOnBoard = 3;
        var ampStartEvent = new AmplitudeMathcStartEvent
        {
            MapId = "Calamity Market",
            Mode = EGameMode.Tutorial2,
            PlayerFaction = EPlayerRole.Assassins,
            SessionId = gameId,
            IsInviter = false
        };
        ampStartEvent.LogEvent();
        core.OnGameReady(gameMode, true);
        Board.UpdateAssassinMarkers();
        ShowTutorialPopup(GameRules.EGameState.StartKingTurn, ContinueTutorialAfterPopup,
            tutorialManager.StartTutorial2TopTextKey, tutorialManager.StartTutorial2MiddleTextKey, null);
    }

    public void OnlineGameReady(string gameId)
    {
        // Only the assassins client of a match that has not started yet sets up here.
        if (IsUserAssassins && !GameStarted)
        {
            SetupGame(gameId, false);
        }
    }

    /// <summary>
    /// Order matters. The map is built before the assassin team is placed, the tutorial deck is
    /// loaded before this runs, and turnsNum is read only after the deck is initialised.
    /// </summary>
    private void SetupGame(string gameID, bool isResume)
    {
        resumedGame = isResume;
        CurrentActionCard = new ActionCard();
        Board.Show();
        GameStats.Reset();
        gameStartTime = DateTime.Now;

        if (IsTutorialMode)
        {
            Board.SetupTutorialMap(CurrentMap);
            GameRules.StartTutorial(CurrentMap);
            SetTutorialDeck(CurrentMap);
        }
        else
        {
            Board.SetupMap(CurrentMap, userPlayerRole);
            GameRules.StartGame();
            // Offline games place the assassin team here. Online, only a new game on the assassins
            // client places it and sends the citizen ids; the king client gets them through
            // SynchronizeCitizens.
            if (!IsMultiplayerMode)
            {
                Board.PlaceAssassinsTeam(IsUserAssassins, true);
            }
            else if (IsUserAssassins && !isResume)
            {
                Board.PlaceAssassinsTeam(true, true);
                core.SendCitizensOnline(Board.GetCitizensIds());
            }
        }

        smartCamera.Init(Board.ActiveMap.CameraPosition, Board.ActiveMap.MinCameraAngle,
            Board.ActiveMap.MaxCameraAngle, Board.ActiveMap.TacticalViewAngle);
        GameStats.SetPlayerRole(userPlayerRole);
        GameStats.SetMapId(CurrentMap == EMap.Map1 ? 0 : 1);
        GameStats.SetGameID(gameID);
        // The test speed applies from the first frame of play.
        Time.timeScale = IsSinglePlayerTestMode ? TEST_GAME_SPEED : 1f;
        kingWounded = false;
        GameStarted = true;
        gameFinished = false;
        gamePaused = false;
        onlineActionInProgress = false;
        kingAI.OnGameStarted();
        // Tutorials keep the deck loaded by SetTutorialDeck. Every other mode loads the deck for
        // the current map.
        activeDeck = IsTutorialMode ? activeDeck : CardDeck.Load(CurrentMap == EMap.Map1 ? DeckBoard1 : DeckBoard2);
        AudioManager.instance.PlaySingleWithFadeOut(crowdSfx, 3f, 0.5f, 0.8f);
        activeDeck.Init();
        turnsNum = activeDeck.DeckSize;
        currentTurnNum = 0;
        shouldTakeNewCard = false;
        // A resume clears newCardTaken so that card drawing depends only on the replayed state.
        if (isResume)
        {
            newCardTaken = false;
        }

        if (OnGameSetup != null)
        {
            OnGameSetup();
        }
    }

    /// <summary>
    /// StopAllCoroutines also ends any choosing countdown and any pending AI turn. The time scale
    /// goes back to 1 because a pause or test speed could still be in effect.
    /// </summary>
    public void QuitGame()
    {
        AudioManager.instance.StopPlaying();
        Board.Clean();
        Board.Hide();
        StopAllCoroutines();
        GameStarted = false;
        assassinsAI.OnGameQuit();
        kingAI.OnGameQuit();
        Time.timeScale = 1f;
        if (IsTutorialMode)
        {
            tutorialManager.Terminate();
            // A tutorial left before it finishes is reported as a quit step.
            if (!gameFinished)
            {
                tutorialManager.SendStepQuitEvent();
            }
        }

        if (OnGameQuit != null)
        {
            OnGameQuit.Invoke();
        }
    }

    /// <summary>
    /// The slot written is chosen by the current count, not by which tile was toggled. For example,
    /// with two picks a deselect writes the tile into slot 2 and drops the count to 1, and the next
    /// pick then overwrites slot 1.
    /// </summary>
    public void AssassinToggled(bool selected, BaseTileScript assassinTile)
    {
        if (assassinsNumChosen < 3)
        {
            startedAssassinsTiles[assassinsNumChosen] = assassinTile;
        }

        if (selected)
        {
            assassinsNumChosen++;
        }
        else
        {
            assassinsNumChosen--;
        }

        // The second argument tells core that all three assassins have been chosen.
        core.OnAssassinSelected(assassinsNumChosen, assassinsNumChosen == 3);
    }

    public BaseTileScript[] GetSelectedAssassins()
    {
        return startedAssassinsTiles;
    }

    /// <summary>
    /// Moves the hidden-assassin role onto a true citizen. The first hidden assassin found becomes
    /// a citizen, so the number of assassins does not change.
    /// </summary>
    public void SwitchToAssassin(CitizenScript citizen)
    {
        if (!citizen.IsTrueCitizen)
        {
            return;
        }

        var hiddenAssassins = Board.GetHiddenAssassins();
        if (hiddenAssassins.Count > 0)
        {
            hiddenAssassins[0].MakeCitizen();
            citizen.MakeCharacterHiddenAssassin();
        }

        if (IsSinglePlayerTestMode)
        {
            Board.ShowAssassinMarkers();
        }
    }

    /// <summary>
    /// The reverse swap. This character becomes a citizen and the first citizen returned by the
    /// board becomes a hidden assassin; when the board returns no citizens, nothing changes.
    /// </summary>
    public void TryToSwitchToCitizen(CitizenScript character)
    {
        if (character.IsTrueCitizen)
        {
            return;
        }

        var citizens = Board.GetCitizens();
        if (citizens.Count > 0)
        {
            character.MakeCitizen();
            citizens[0].MakeCharacterHiddenAssassin();
        }

        if (IsSinglePlayerTestMode)
        {
            Board.ShowAssassinMarkers();
        }
    }

    /// <summary>
    /// The king client receives only positions, so it marks whichever citizens stand on them.
    /// </summary>
    public void AssassinSelectionCompleteOnline(IEnumerable<Vector2> assassinsPos)
    {
        foreach (var pos in assassinsPos)
        {
            var citizen = Board.GetCharacter<CitizenScript>(pos);
            citizen.MarkAsAssassin();
        }

        AssassinSelectionComplete(true);
    }

    /// <summary>
    /// Every branch completes the selection on the board and in GameRules. An online assassins user
    /// also stops the countdown and starts waiting for the opponent.
    /// </summary>
    public void AssassinSelectionComplete(bool resumeOrOnline)
    {
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.Assassins)
            {
                StopChoosingTimer();
                Board.AssassinSelectionComplete(userPlayerRole == EPlayerRole.King, resumeOrOnline);
                GameRules.ChooseAssassinsComplete(IsMultiplayerMode, resumeOrOnline);
                OnWaitingForOnlinePlayer(true);
            }
            else
            {
                Board.AssassinSelectionComplete(userPlayerRole == EPlayerRole.King, resumeOrOnline);
                GameRules.ChooseAssassinsComplete(IsMultiplayerMode, resumeOrOnline);
            }
        }
        else
        {
            Board.AssassinSelectionComplete(userPlayerRole == EPlayerRole.King, resumeOrOnline);
            GameRules.ChooseAssassinsComplete(IsMultiplayerMode, resumeOrOnline);
        }
    }

    public void SynchronizeDeck(List<int> cardsIds)
    {
        activeDeck.Synchronize(cardsIds);
    }

    /// <summary>
    /// Ends the match from outside normal play. Null checks on Board, GameStats and activeDeck let
    /// it run before setup has finished; without a deck the turn reported is 0.
    /// </summary>
    public void ForceGameFinish(bool forceVictory, EGameFinishedReason gameFinishedReason, bool shouldSend)
    {
        StopChoosingTimer();
        CurrentActionCard.AssassinsAP = 0;
        CurrentActionCard.KnightsAP = 0;
        CurrentActionCard.KingAP = 0;
        gameFinished = true;

        //Clear current turn selection
        if (Board != null)
        {
            Board.ClearAvailableTiles();
            Board.ClearSelection();
            Board.Freeze();
        }

        var gameDuration = DateTime.Now - gameStartTime;
        if (GameStats != null)
        {
            GameStats.SetGameDurationTime((int)gameDuration.TotalSeconds);
        }

        if (activeDeck != null)
        {
            core.OnGameFinished(gameFinishedReason, shouldSend, forceVictory, rankedGame, GameStats, currentTurnNum);
        }
        else
        {
            core.OnGameFinished(gameFinishedReason, shouldSend, forceVictory, rankedGame, GameStats, 0);
        }
    }

    public void OnIngamePopupOpen()
    {
        Board.OnIngamePopupOpen();
    }

    public void OnIngamePopupClosed()
    {
        Board.OnIngamePopupClosed();
    }

    private bool CheckIfGameShouldFinish()
    {
        //Check for king death
        if (!Board.GetKing().IsAlive)
        {
            if (IsTutorialMode)
            {
                HideTutorialMessage();
                ShowTutorialPopup(GameRules.GameState,
                    (gameState, highlightedItems) => { OnGameFinished(false); }, "TUTORIAL2_POPUP_TOP_5",
                    "TUTORIAL2_POPUP_MIDDLE_5", new List<TutorialHighlight>());
            }
            else
            {
                OnGameFinished(false);
            }

            return true;
        }

        // Online, only the assassins client reports this finish. Both clients still return true so
        // the board is cleared.
        if (AssassinsRemaining == 0)
        {
            if (IsMultiplayerMode)
            {
                if (userPlayerRole == EPlayerRole.Assassins)
                {
                    OnGameFinished(true);
                }
            }
            else
            {
                OnGameFinished(true);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// On the assassins' turn, the moving character's remaining moves count first; otherwise any
    /// assassin action counts, which may auto-select a character. A tutorial overrides this with
    /// the assassin points alone. On the king's turn the result depends only on the king and knight
    /// points.
    /// </summary>
    private bool CheckIfCanDoAnyAction(bool currentCharacterHasMoves)
    {
        var canDoAction = currentCharacterHasMoves;
        if (ActivePlayerRole == EPlayerRole.Assassins)
        {
            ///check assassins first
            if (!canDoAction)
            {
                canDoAction = CheckIfAssassinsCanDoAction(true);
            }

            if (IsTutorialMode)
            {
                canDoAction = CurrentActionCard.AssassinsAP > 0;
            }
        }
        else if (ActivePlayerRole == EPlayerRole.King)
        {
            canDoAction = CurrentActionCard.KingAP > 0;
            canDoAction |= CurrentActionCard.KnightsAP > 0;
        }

        return canDoAction;
    }

    /// <summary>
    /// Called after every finished action. Clearing onlineActionInProgress here is what lets the
    /// next queued remote action start.
    /// </summary>
    public void OnActionCompleted(bool currentCharacterHasMoves)
    {
        if (IsTutorialMode && IsUserTurn)
        {
            tutorialManager.OnUserActionDone();
        }

        //check for game finish
        if (CheckIfGameShouldFinish())
        {
            //Clean the board but keep all characters
            Board.ClearAvailableTiles();
            HideActionButtons();
            Board.Grid.HidePushArrow();
            Board.Grid.HideTilesMarkers();
            Board.ClearSelection();
        }
        else
        {
            var canDoAction = CheckIfCanDoAnyAction(currentCharacterHasMoves);

            onlineActionInProgress = false;
            // Only the player acting on this device gets the action-completed UI; an AI or remote
            // turn skips it.
            if (IsUserTurn || IsPassAndPlayMode || IsCheatMode)
            {
                if (!gameFinished)
                {
                    if (IsTutorialMode)
                    {
                        core.OnActionCompleted(canDoAction, IsTutorialMode,
                            tutorialManager.IsTutorialVeryFirstStep);

                        if (!canDoAction)
                        {
                            Board.ClearSelection();
                        }
                    }
                    else
                    {
                        core.OnActionCompleted(canDoAction, IsTutorialMode, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Any assassin points left mean true straight away. Otherwise every citizen is checked for an
    /// action other than None or RevealAssassin, with end-of-turn checking on.
    /// </summary>
    private bool CheckIfAssassinsCanDoAction(bool autoselect = false)
    {
        var canDoAction = false;
        if (CurrentActionCard.AssassinsAP > 0)
        {
            return true;
        }

        var citizens = Board.GetAllCitizens();
        var count = citizens.Count;
        for (var i = 0; i < count; i++)
        {
            var tileAction = GetAvailableActions(citizens[i], true);

            if (tileAction != ActionsRules.EActionType.None &&
                tileAction != ActionsRules.EActionType.RevealAssassin)
            {
                canDoAction = true;
                if (autoselect)
                {
                    // && binds tighter than ||, so outside pass-and-play any capable character
                    // qualifies. In pass-and-play it must be a revealed character able to Move, or
                    // a hidden assassin while the markers are shown.
                    if (citizens[i].IsRevealed && tileAction == ActionsRules.EActionType.Move ||
                        citizens[i].IsHiddenAssassin && Board.AreAssassinsMarkersShown || gameMode != EGameMode.PassPlay)
                    {
                        if (userPlayerRole == EPlayerRole.Assassins)
                        {
                            Board.AutoSelectCharacter(citizens[i]);
                            return true;
                        }
                    }
                }
            }
        }

        return canDoAction;
    }

    /// <summary>
    /// Decides whether a character may be selected or used now. The king and knights depend on
    /// their own points. With assassin points left, the assassin side can use any of its
    /// characters, except that in pass-and-play with markers shown only hidden assassins qualify.
    /// Without points, only a hidden assassin clicked with markers shown (if it can reveal) or
    /// another non-citizen with any action qualifies.
    /// </summary>
    public bool CanDoAnyAction(BaseCharacterScript character, bool onClickSelection = false)
    {
        if (gameFinished)
        {
            return false;
        }

        // During a tutorial, the current step decides, unless the call comes from a click.
        if (IsUserTurn && IsTutorialMode && !onClickSelection)
        {
            return !tutorialManager.ShouldDeselectCharacter();
        }

        bool canDoAction;
        if (character.IsKing)
        {
            canDoAction = CurrentActionCard.KingAP > 0;
        }
        else if (character.IsKnight)
        {
            canDoAction = CurrentActionCard.KnightsAP > 0;
        }
        else
        {
            if (CurrentActionCard.AssassinsAP > 0)
            {
                if (!Board.AreAssassinsMarkersShown ||
                    !IsPassAndPlayMode)
                {
                    canDoAction = true;
                }
                else
                {
                    canDoAction = character.IsHiddenAssassin;
                }
            }
            else
            {
                if (character.IsCitizen && !character.IsHiddenAssassin)
                {
                    canDoAction = false;
                }
                else if (character.IsHiddenAssassin && !Board.AreAssassinsMarkersShown ||
                         character.IsHiddenAssassin && !onClickSelection)
                {
                    canDoAction = false;
                }
                else
                {
                    if (Board.AreAssassinsMarkersShown && character.IsHiddenAssassin)
                    {
                        var action = GetAvailableActions(character, true);
                        canDoAction = (action & ActionsRules.EActionType.RevealAssassin) != 0;
                    }
                    else
                    {
                        var action = GetAvailableActions(character, true);
                        canDoAction = action != ActionsRules.EActionType.None;
                    }
                }
            }
        }

        return canDoAction;
    }

    /// <summary>
    /// Draws the next card, marks this round's card as taken and shows its points.
    /// </summary>
    private void TakeNewCard(bool secondTutorialStart = false)
    {
        CurrentActionCard = activeDeck.GetNextCard();
        shouldTakeNewCard = false;
        newCardTaken = true;
        if (!CurrentActionCard.Shackles)
        {
            if (IsSinglePlayerMode || IsSinglePlayerTestMode)
            {
                // Against the AI king, an assassins round whose king did not move last turn gets
                // shackles on its card, and the deck is asked to remove shackles from a random
                // remaining card.
                if (ActivePlayerRole == EPlayerRole.Assassins &&
                    !IsTutorialMode &&
                    !kingAI.KingHasMovedPrev)
                {
                    SwitchCardForOneWithShackles();
                }
            }
        }

        if (IsCheatMode)
        {
            CurrentActionCard.CheatCard();
        }

        core.RestoreActionPoints(CurrentActionCard, secondTutorialStart);
    }

    public void SwitchCardForOneWithShackles()
    {
        CurrentActionCard.AddShackles();
        activeDeck.RemoveShacklesFromRandomRemaining();
    }

    /// <summary>
    /// An id equal to the current card is ignored, so a card already drawn locally is not taken
    /// twice.
    /// </summary>
    public void SynchronizeActionCard(int actionCardID)
    {
        if (CurrentActionCard.ID != actionCardID)
        {
            shouldTakeNewCard = false;
            newCardTaken = true;
            CurrentActionCard = activeDeck.GetCard(actionCardID, false);
            core.RestoreActionPoints(CurrentActionCard);
            core.UpdateDeck(currentTurnNum, turnsNum);
        }
    }

    /// <summary>
    /// The deck check runs before SetupNewRound raises the turn number. With turnsNum 10, a king
    /// round starting at 9 passes and moves to 10, and the next StartNewRound ends the game with
    /// the king's loss flag.
    /// </summary>
    public void StartNewRound()
    {
        if (gameFinished)
        {
            return;
        }

        if (currentTurnNum < turnsNum)
        {
            UpdateDeck();
        }
        else
        {
            OnGameFinished(false);
            return;
        }

        assassinsRevealedByPlayer = 0;
        assassinationsThisTurn = 0;
        //Before starting new round in AI game or Ready for new round - unfreeze the characters
        //This is to allow characters to have animation
        OnUnPause();
        Board.NewTurn();
        GameRules.HandleNewTurn();
        SetupNewRound();
    }

    /// <summary>
    /// The pass-and-play help shows only on the first assassins round, and only while the stored
    /// preference is 1, which is also the default when none is saved.
    /// </summary>
    public void OnNewRoundReady()
    {
        if (IsTutorialMode && IsUserTurn)
        {
            tutorialManager.OnNewRound();
        }

        var isTutorialShown = PlayerPrefs.GetInt("ShowPassPlayTutorial", 1) == 1;
        if (gameMode == EGameMode.PassPlay &&
            ActivePlayerRole == EPlayerRole.Assassins &&
            IsFirstRound &&
            isTutorialShown)
        {
            ShowPassAndPlayTutorial();
        }
    }

    private void SetupNewRound()
    {
        if (ActivePlayerRole == EPlayerRole.King)
        {
            // Only the king's round raises the turn number, so one king round plus one assassins
            // round count as a single turn.
            currentTurnNum++; // king won't start game on 0 turn like assassins
        }

        if (IsSinglePlayerMode || IsSinglePlayerTestMode || IsTutorialMode)
        {
            if (!IsUserTurn)
            {
                core.MarkAITurn();
            }
        }

        // The second OnNewTurn flag is always true in pass-and-play and cheat modes, since the
        // local players control both sides. Online, the board also switches between opponent and
        // user turn, and the device vibrates when it is the user's turn.
        if (IsPassAndPlayMode ||
            IsCheatMode)
        {
            OnNewTurn(gameMode, ActivePlayerRole, new[] { currentTurnNum, turnsNum }, new[] { true, kingWounded });
        }
        else if (IsMultiplayerMode)
        {
            if (!IsUserTurn)
            {
                Board.SetAITurnStart();
            }
            else
            {
                Board.SetAITurnEnd();
                Handheld.Vibrate();
            }

            OnNewTurn(gameMode, ActivePlayerRole, new[] { currentTurnNum, turnsNum }, new[] { IsUserTurn, kingWounded });
        }
        else
        {
            OnNewTurn(gameMode, ActivePlayerRole, new[] { currentTurnNum, turnsNum }, new[] { IsUserTurn, kingWounded });
        }
    }

    /// <summary>
    /// Draws only when a king round starts. A round already given a card, for example by
    /// synchronization, skips the draw unless a draw was requested. newCardTaken is cleared so the
    /// following king round is judged afresh. Offline, a card is always drawn.
    /// </summary>
    private void UpdateDeck()
    {
        Debug.Log($"UpdateDeck: {ActivePlayerRole} {newCardTaken} {shouldTakeNewCard}");
        if (GameRules.GameState == GameRules.EGameState.StartKingTurn)
        {
            if (!newCardTaken)
            {
                shouldTakeNewCard = true;
            }

            newCardTaken = false;
            if (ActivePlayerRole == EPlayerRole.King)
            {
                if (!IsMultiplayerMode)
                {
                    TakeNewCard();
                }
                else if (IsMultiplayerMode && shouldTakeNewCard)
                {
                    TakeNewCard();
                    if (userPlayerRole == EPlayerRole.King)
                    {
                        OnSendActionCard(CurrentActionCard.ID, false);
                    }
                }
                else if (IsMultiplayerAIMode && ActivePlayerRole == EPlayerRole.King)
                {
                    TakeNewCard();
                }
            }
            else
            {
                shouldTakeNewCard = false;
            }
        }
        else
        {
            shouldTakeNewCard = false;
        }
    }

    /// <summary>
    /// A tutorial lets its manager play the AI side. Otherwise an AI coroutine starts for the side
    /// whose turn it is, but only when that side is not the user's.
    /// </summary>
    private void StartAIRound()
    {
        Board.SetAITurnStart();
        if (IsTutorialMode)
        {
            tutorialManager.OnAITurnStart();
        }
        else if (userPlayerRole != ActivePlayerRole)
        {
            if (ActivePlayerRole == EPlayerRole.Assassins)
            {
                StartCoroutine(AssassinAITurn());
            }
            else if (ActivePlayerRole == EPlayerRole.King)
            {
                StartCoroutine(KingAITurn());
            }
        }
    }

    private IEnumerator AssassinAILoop()
    {
        // Waiting one frame lets the turn-start updates settle before the AI begins its logic.
        yield return null;
        assassinsAI.StartAssassinsLogic();
    }

    private IEnumerator AssassinAITurn()
    {
        yield return StartCoroutine(AssassinAILoop());
    }

    private IEnumerator KingAILoop()
    {
        yield return null;
        kingAI.StartKingsLogic();
    }

    private IEnumerator KingAITurn()
    {
        yield return StartCoroutine(KingAILoop());
    }

    /// <summary>
    /// A true pause stops game time and sounds. Otherwise only the board is paused while time keeps
    /// running.
    /// </summary>
    public void OnPause(bool truePause)
    {
        if (truePause)
        {
            Time.timeScale = 0f;
            AudioManager.instance.PauseSounds();
        }

        gamePaused = true;
        Board.Pause();
    }

    public void OnUnPause()
    {
        AudioManager.instance.ResumeSounds();
        Time.timeScale = IsSinglePlayerTestMode ? TEST_GAME_SPEED : 1f;
        gamePaused = false;
        Board.UnPause();
    }

    /// <summary>
    /// Ignored while either side is still choosing. The ending side's points are zeroed: the king
    /// side also loses its shackles, and the assassins' end requests a card for the next king
    /// round. GameRules then passes the turn.
    /// </summary>
    public void EndTurn(bool isAI = false)
    {
        if (GameRules.GameState == GameRules.EGameState.ChoosingAssassins ||
            GameRules.GameState == GameRules.EGameState.ChoosingKingStartPosition)
        {
            return;
        }

        if (ActivePlayerRole == EPlayerRole.King)
        {
            CurrentActionCard.KnightsAP = 0;
            CurrentActionCard.KingAP = 0;
            CurrentActionCard.Shackles = false;
            core.ClearActionPoints(true);
        }
        else
        {
            CurrentActionCard.AssassinsAP = 0;
            core.ClearActionPoints(false);
            shouldTakeNewCard = true;
        }

        GameRules.HandleNextTurn();
        // AI turns in an online match are also reported to core.
        if (isAI)
        {
            core.EndTurnOnlineAI();
        }
    }

    private void DoArrestOnline(Vector2 knightPos, Vector2 citizenPos)
    {
        // Set before the lookups, so the queue stays blocked until an action completes.
        onlineActionInProgress = true;
        var knight = GetCharacterFromVector(knightPos);
        var citizen = GetCharacterFromVector(citizenPos);
        // An empty tile has already requested the resync.
        if (IsUserKing == false && knight != null && citizen != null)
        {
            Board.DoArrestAI(knight, citizen, null);
        }
    }

    private void DoPushOnline(Vector2 knightPos, ActionsRules.EPushDirection direction)
    {
        onlineActionInProgress = true;
        var knight = GetCharacterFromVector(knightPos);
        // Pushes are only played on the assassins client, where the king is the remote side.
        if (IsUserKing == false && knight != null)
        {
            Board.DoPushAI(knight, direction);
        }
    }

    /// <summary>
    /// The move is sent with cost 0 and the AI flag set before it is animated locally.
    /// </summary>
    public void DoPushAI(BaseCharacterScript knight, ActionsRules.EPushDirection direction, Action callback = null)
    {
        core.SendPushCitizensOnline(knight, direction, 0, true);
        Board.DoPushAI(knight, direction, callback);
    }

    /// <summary>
    /// Looks up the character on the given tile, with coordinates truncated. An empty tile means
    /// the two clients disagree, so a resync is requested and null is returned, which every caller
    /// must check.
    /// </summary>
    private BaseCharacterScript GetCharacterFromVector(Vector2 position)
    {
        var tile = Board.Grid.GetTile((int)position.x, (int)position.y);
        var character = tile.Character;
        if (character == null)
        {
            // We have a mismatch, we need to reload saved game
            core.ForceSynchroOnlineGame();
        }

        return character;
    }

    /// <summary>
    /// Each overload queues one remote action. Fields not given keep their default values, such as
    /// a zero Vector2 or a null board state.
    /// </summary>
    public void AddOnlineAction(ActionsRules.EActionType actionType, Vector2 character1Pos, Vector2 character2Pos)
    {
        var onlineAction = new OnlineAction
        {
            ActionType = actionType,
            Character1Position = character1Pos,
            Character2Position = character2Pos
        };
        onlineActionsQueue.Enqueue(onlineAction);
    }

    public void AddOnlineAction(ActionsRules.EActionType actionType, Vector2 characterPos)
    {
        var onlineAction = new OnlineAction
        {
            ActionType = actionType,
            Character1Position = characterPos
        };
        onlineActionsQueue.Enqueue(onlineAction);
    }

    public void AddOnlineAction(ActionsRules.EActionType actionType)
    {
        var onlineAction = new OnlineAction
        {
            ActionType = actionType
        };
        onlineActionsQueue.Enqueue(onlineAction);
    }

    public void AddOnlineAction(ActionsRules.EActionType actionType, int[] boardState)
    {
        var onlineAction = new OnlineAction
        {
            ActionType = actionType,
            BoardState = boardState
        };
        onlineActionsQueue.Enqueue(onlineAction);
    }

    /// <summary>
    /// Plays at most one queued action per call, and none while another is still running. An
    /// EndTurn first applies the board state sent with it, then passes the turn locally. HitKing
    /// and Kill take the same path.
    /// </summary>
    public void UpdateOnlineActionQueue()
    {
        if (!onlineActionInProgress && onlineActionsQueue.Count > 0)
        {
            var action = onlineActionsQueue.Dequeue();
            switch (action.ActionType)
            {
                case ActionsRules.EActionType.Arrest:
                    DoArrestOnline(action.Character1Position, action.Character2Position);
                    break;
                case ActionsRules.EActionType.EnterCastle:
                    DoEscapeKingOnline(action.Character1Position);
                    break;
                case ActionsRules.EActionType.HitKing:
                    DoKillOnline(action.Character1Position, action.Character2Position);
                    break;
                case ActionsRules.EActionType.Kill:
                    DoKillOnline(action.Character1Position, action.Character2Position);
                    break;
                case ActionsRules.EActionType.Move:
                    DoMoveOnline(action.Character1Position, action.Character2Position);
                    break;
                case ActionsRules.EActionType.RevealAssassin:
                    DoRevealAssassinOnline(action.Character1Position);
                    break;
                case ActionsRules.EActionType.EndTurn:
                    Debug.Log("UpdateOnlineActionQueue - endturn");
                    Board.SynchroState(action.BoardState);
                    EndTurn();
                    break;
                case ActionsRules.EActionType.PushDown:
                    DoPushOnline(action.Character1Position, ActionsRules.EPushDirection.Down);
                    break;
                case ActionsRules.EActionType.PushLeft:
                    DoPushOnline(action.Character1Position, ActionsRules.EPushDirection.Left);
                    break;
                case ActionsRules.EActionType.PushRight:
                    DoPushOnline(action.Character1Position, ActionsRules.EPushDirection.Right);
                    break;
                case ActionsRules.EActionType.PushUp:
                    DoPushOnline(action.Character1Position, ActionsRules.EPushDirection.Up);
                    break;
            }
        }
    }

    /// <summary>
    /// Accepts only characters of the remote side: citizens and assassins when the user is king,
    /// otherwise the king and knights.
    /// </summary>
    private bool CanUseCharacter(BaseCharacterScript character)
    {
        return IsUserKing ?
            character.IsCitizen || character.IsAssassin :
            character.IsKing || character.IsKnight;
    }

    private void DoMoveOnline(Vector2 startPos, Vector2 destPos)
    {
        Debug.Log("DoMoveOnline :" + startPos + " " + destPos);
        onlineActionInProgress = true;
        var tileStart = Board.Grid.GetTile((int)startPos.x, (int)startPos.y);
        var tileDest = Board.Grid.GetTile((int)destPos.x, (int)destPos.y);
        var character = tileStart.Character;
        // An empty start tile or a character of the wrong side means the clients disagree, and
        // both trigger a resync instead of a move.
        if (character == null)
        {
            // We have a mismatch, we need to reload saved game
            core.ForceSynchroOnlineGame();
            return;
        }

        if (CanUseCharacter(character))
        {
            Board.MakeMove(character, tileDest);
        }
        else
        {
            core.ForceSynchroOnlineGame();
        }
    }

    /// <summary>
    /// The move is sent with cost 0 and the AI flag set before it is animated.
    /// </summary>
    public void MakeAIMove(BaseCharacterScript character, BaseTileScript tile, Action callback = null)
    {
        core.SendCharacterMoveOnline(character, tile, 0, true);
        StartCoroutine(Board.MakeAIMove(character, tile, callback));
    }

    /// <summary>
    /// The destination is one tile away in the given direction, which is what gets sent before the
    /// animation runs.
    /// </summary>
    public IEnumerator MakeAIMove(BaseCharacterScript character, ActionsRules.EPushDirection direction,
        Action callback = null)
    {
        core.SendCharacterMoveOnline(character, Board.Grid.GetNextTileByDirection(character.tile, direction), 0, true);
        yield return StartCoroutine(Board.MakeAIMove(character, direction, callback));
    }

    /// <summary>
    /// An empty list means the move is not allowed. During a tutorial, only the tile the current
    /// step names is accepted. The path is stored in activeMovePath even when it cannot be
    /// afforded, and its tiles are returned only if its cost fits the character's points.
    /// </summary>
    public List<BaseTileScript> TryGetMovePath(BaseTileScript startTile, BaseTileScript endTile,
        BaseCharacterScript character)
    {
        var path = new List<BaseTileScript>();
        if (!GameRules.IsDestinationAvailable(endTile, character.CharacterType))
        {
            return path;
        }

        if (IsTutorialMode && IsUserTurn)
        {
            if (!tutorialManager.CanMoveInCurrentStep())
            {
                return path;
            }

            var availableTile = Board.Grid.GetTile(tutorialManager.GetAvailableTilePositionForStep());
            if (availableTile != endTile)
            {
                return path;
            }

            tutorialManager.TryShowSecondMessage();
        }

        activeMovePath = GameRules.CreatePath(startTile, endTile, Board.Grid, character.CharacterType, false, false);
        return CanMoveOnPath(character) ? activeMovePath.pathTiles : path;
    }

    public ActionButtonScript ShowActionButton(ActionsRules.EActionType action, BaseCharacterScript character,
        BaseTileScript tile, bool onCharacter, bool isSecond)
    {
        // Fixed costs: 1 for Arrest and EnterCastle, 2 for HitKing and KillKing, and 0 for
        // RevealAssassin. A Kill costs 1 for the king's side, and 1 then 2 for the assassins. A
        // push costs one step in its direction, and Move or Climb use the cost of the last path
        // built.
        var cost = 0;
        switch (action)
        {
            case ActionsRules.EActionType.Arrest:
                cost = 1;
                break;
            case ActionsRules.EActionType.EnterCastle:
                cost = 1;
                break;
            case ActionsRules.EActionType.HitKing:
                cost = 2;
                break;
            case ActionsRules.EActionType.KillKing:
                cost = 2;
                break;
            case ActionsRules.EActionType.Kill:
                if (ActivePlayerRole == EPlayerRole.King)
                {
                    cost = 1;
                }
                else
                {
                    cost = assassinationsThisTurn == 0 ? 1 : 2;
                }

                break;
            case ActionsRules.EActionType.RevealAssassin:
                cost = 0;
                break;
            case ActionsRules.EActionType.PushDown:
                cost = GameRules.GetSimpleMoveCost(character.tile, character, ActionsRules.EPushDirection.Down,
                    Board.Grid);
                break;
            case ActionsRules.EActionType.PushLeft:
                cost = GameRules.GetSimpleMoveCost(character.tile, character, ActionsRules.EPushDirection.Left,
                    Board.Grid);
                break;
            case ActionsRules.EActionType.PushRight:
                cost = GameRules.GetSimpleMoveCost(character.tile, character, ActionsRules.EPushDirection.Right,
                    Board.Grid);
                break;
            case ActionsRules.EActionType.PushUp:
                cost = GameRules.GetSimpleMoveCost(character.tile, character, ActionsRules.EPushDirection.Up,
                    Board.Grid);
                break;
            case ActionsRules.EActionType.Move:
            case ActionsRules.EActionType.Climb:
                cost = GetActivePathCost();
                break;
        }

        return core.ShowActionButton(action, tile, onCharacter, isSecond, cost);
    }

    public void HideActionButtons()
    {
        core.HideActionButtons();
    }

    /// <summary>
    /// ignoreCharacters lets the path pass through occupied tiles. The replay and the AI entrance
    /// choice use this to measure cost alone.
    /// </summary>
    public MovePath GetMovePath(BaseTileScript startTile, BaseTileScript endTile, BaseCharacterScript character,
        bool ignoreCharacters)
    {
        return GameRules.CreatePath(startTile, endTile, Board.Grid, character.CharacterType, false, ignoreCharacters);
    }

    /// <summary>
    /// Only the tile list is returned; the cost of the path to the king is dropped.
    /// </summary>
    public List<BaseTileScript> GetPathToKing(BaseCharacterScript character)
    {
        return GameRules.CreatePathToCharacter(character.tile, Board.GetKing().tile, Board.Grid,
            character.CharacterType).pathTiles;
    }

    /// <summary>
    /// The move fits when its cost is no more than the points left. For example, cost 3 with 3
    /// points passes, while cost 4 fails.
    /// </summary>
    private bool CanMoveOnPath(BaseCharacterScript character)
    {
        var canMove = false;

        var points = GetAvailablePointsForPlayer(character);
        if (activeMovePath.cost <= points)
        {
            canMove = true;
        }

        return canMove;
    }

    /// <summary>
    /// Chosen by whose turn it is. Every character on the assassins' side spends AssassinsAP, while
    /// on the king's side the king and the knights have separate points.
    /// </summary>
    public int GetAvailablePointsForPlayer(BaseCharacterScript character)
    {
        var points = 0;
        if (ActivePlayerRole == EPlayerRole.Assassins)
        {
            points = CurrentActionCard.AssassinsAP;
        }
        else if (character.IsKing)
        {
            points = CurrentActionCard.KingAP;
        }
        else
        {
            points = CurrentActionCard.KnightsAP;
        }

        return points;
    }

    public bool CanSelectCharacterInTutorialStep(BaseCharacterScript character)
    {
        return tutorialManager.CanSelectCharacter(character);
    }

    public ActionsRules.EActionType GetTutorialStepAction(BaseTileScript tile)
    {
        return IsUserTurn ? tutorialManager.GetStepAction(tile) : ActionsRules.EActionType.None;
    }

    public bool CanMoveInTutorialStep()
    {
        return tutorialManager.CanMoveInCurrentStep() && IsUserTurn;
    }

    public int GetActivePathCost()
    {
        return activeMovePath.cost;
    }

    /// <summary>
    /// Charges the cost of the last path. Online, only the user's own moves are sent, with the
    /// path's final tile as the destination.
    /// </summary>
    public void MakeMove(BaseCharacterScript character)
    {
        ConsumeActionPoints(character, activeMovePath.cost);
        if (IsMultiplayerMode)
        {
            if (ActivePlayerRole == userPlayerRole)
            {
                core.SendCharacterMoveOnline(character,
                    activeMovePath.pathTiles[activeMovePath.pathTiles.Count - 1],
                    activeMovePath.cost,
                    false);
            }
        }
    }

    /// <summary>
    /// Like GetAvailablePointsForPlayer, the pool charged depends on the active side and, on the
    /// king's side, on whether the character is the king.
    /// </summary>
    private void ConsumeActionPoints(BaseCharacterScript character, int points)
    {
        if (ActivePlayerRole == EPlayerRole.Assassins)
        {
            CurrentActionCard.UseAssassinsAP(points);
        }
        else if (character.IsKing)
        {
            CurrentActionCard.UseKingAP(points);
        }
        else
        {
            CurrentActionCard.UseKnightsAP(points);
        }
    }

    public void RemoveMovementPoints(bool assassinsSide, int cost, bool kingMovement = false)
    {
        core.RemoveMovementPoints(assassinsSide, cost, kingMovement);
    }

    public void OnCharacterSelected(BaseCharacterScript character)
    {
        core.OnCharacterSelected(character);
    }

    /// <summary>
    /// Every reveal lowers the hidden count and the round's reveal count. The third reveal in a
    /// round raises OnPlayerRevealedAllAssassins.
    /// </summary>
    public void OnRevealAssassin(BaseCharacterScript assassin)
    {
        hiddenAssassinsOnBoard--;
        assassinsRevealedByPlayer++;
        if (assassinsRevealedByPlayer == 3)
        {
            OnPlayerRevealedAllAssassins();
        }

        core.OnRevealAssassin();
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.Assassins)
            {
                core.SendAssassinRevealed(assassin, 0, false);
            }
        }
    }

    /// <summary>
    /// The king is selected automatically only once the knights have no points left and the king
    /// still has some.
    /// </summary>
    private void TryAutoSelectKing()
    {
        if (CurrentActionCard.KnightsAP == 0 && CurrentActionCard.KingAP > 0)
        {
            Board.AutoSelectKing();
        }
    }

    /// <summary>
    /// Picks a random knight when the knights still have points.
    /// </summary>
    public void TryAutoSelectKnight()
    {
        if (CurrentActionCard.KnightsAP > 0 && Board.GetKnights().Count > 0)
        {
            var knights = Board.GetKnights();
            var randomPos = UnityEngine.Random.Range(0, knights.Count);
            Board.AutoSelectCharacter(knights[randomPos]);
        }
    }

    /// <summary>
    /// The push costs as much as one simple step in that direction, paid from the knights' points.
    /// Online, only the king user sends it.
    /// </summary>
    public void OnStartPushCitizens(BaseCharacterScript character, ActionsRules.EPushDirection direction)
    {
        var cost = GameRules.GetSimpleMoveCost(character.tile, character, direction, Board.Grid);
        CurrentActionCard.UseKnightsAP(cost);
        core.RemoveMovementPoints(false, cost);
        core.OnStartMoving();
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.King)
            {
                core.SendPushCitizensOnline(character, direction, cost, false);
            }
        }
    }

    /// <summary>
    /// An arrest uses the shackles and 1 knight point. When the AI plays the assassins, it is told
    /// which citizen was taken on which turn. An arrested assassin lowers both counters and is
    /// counted separately in the stats from an arrested citizen.
    /// </summary>
    public void OnArrestCitizen(BaseCharacterScript knight, CitizenScript citizen)
    {
        OnStartAction();
        const int cost = 1;
        CurrentActionCard.UseShackles();
        CurrentActionCard.UseKnightsAP(cost);
        if (!IsUserAssassins)
        {
            if (IsSinglePlayerMode || IsSinglePlayerTestMode)
            {
                assassinsAI.OnArrestCitizen(citizen, currentTurnNum);
            }
        }

        if (citizen.IsHiddenAssassin || citizen.IsAssassin)
        {
            AssassinsRemaining--;
            hiddenAssassinsOnBoard--;
            GameStats.AssassinArrested();
        }
        else
        {
            GameStats.CitizenArrested();
        }

        core.RemoveMovementPoints(false, cost);
        core.RemoveShackles();
        TryAutoSelectKing();
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.King)
            {
                core.SendCitizenCapturedOnline(knight, citizen, cost, false);
            }
        }
    }

    /// <summary>
    /// The AI arrest is sent first, then played on the board. The cast assumes the target is a
    /// CitizenScript whenever the AI plays the assassins.
    /// </summary>
    public void DoArrestAI(BaseCharacterScript knight, BaseCharacterScript character, Action callback = null)
    {
        core.SendCitizenCapturedOnline(knight, character, 1, true);
        if (!IsUserAssassins)
        {
            if (IsSinglePlayerMode || IsSinglePlayerTestMode)
            {
                var citizen = (CitizenScript)character;
                assassinsAI.OnArrestCitizen(citizen, currentTurnNum);
            }
        }

        Board.DoArrestAI(knight, character, callback);
    }

    private void DoEscapeKingOnline(Vector2 kingPos)
    {
        onlineActionInProgress = true;
        var king = GetCharacterFromVector(kingPos);
        // The king entering the castle is played once the character is found.
        if (king != null)
        {
            Board.DoEnterCastleAI(king, null);
        }
    }

    private void DoRevealAssassinOnline(Vector2 assassinPos)
    {
        var assassin = GetCharacterFromVector(assassinPos);
        // Reveals are only played on the king client, where the assassins are the remote side.
        if (IsUserKing && assassin != null)
        {
            Board.DoRevealAssassinAI(assassin);
        }
    }

    public void DoRevealAssassinAI(BaseCharacterScript hiddenAssassin, Action callback = null)
    {
        core.SendAssassinRevealed(hiddenAssassin, 0, true);
        Board.DoRevealAssassinAI(hiddenAssassin, callback);
    }

    private void DoKillOnline(Vector2 killerPos, Vector2 victimPos)
    {
        onlineActionInProgress = true;
        var killer = GetCharacterFromVector(killerPos);
        var victim = GetCharacterFromVector(victimPos);
        // An empty tile has already requested the resync.
        if (killer == null || victim == null)
        {
            return;
        }

        if (CanUseCharacter(killer))
        {
            Board.DoAttackAI(killer, victim);
        }
        else
        {
            core.ForceSynchroOnlineGame();
        }
    }

    /// <summary>
    /// A hidden assassin is revealed first, and the kill is sent and played only in the reveal's
    /// callback, so the reveal message always goes out before the kill message.
    /// </summary>
    public void DoAttackAI(BaseCharacterScript killer, BaseCharacterScript victim, Action callback = null)
    {
        if (killer.IsHiddenAssassin)
        {
            DoRevealAssassinAI(killer,
                () =>
                {
                    core.SendCharacterKilled(killer, victim, 0, true);
                    Board.DoAttackAI(killer, victim,
                        () =>
                        {
                            if (callback != null)
                            {
                                callback();
                            }
                        });
                });
        }
        else
        {
            core.SendCharacterKilled(killer, victim, 0, true);
            Board.DoAttackAI(killer, victim,
                () =>
                {
                    if (callback != null)
                    {
                        callback();
                    }
                });
        }
    }

    public bool IsAllAssassinsRevealed()
    {
        return hiddenAssassinsOnBoard == 0;
    }

    /// <summary>
    /// Killing an assassin costs 1 knight point. The king is then auto-selected if the knights have
    /// run out of points.
    /// </summary>
    public void OnKillAssassin(BaseCharacterScript killer, BaseCharacterScript victim)
    {
        OnStartAction();
        const int cost = 1;
        CurrentActionCard.UseKnightsAP(cost);
        core.RemoveMovementPoints(false, cost);
        AssassinsRemaining--;
        TryAutoSelectKing();
        GameStats.AssassinDead();
        core.OnKillAssassin();
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.King)
            {
                core.SendCharacterKilled(killer, victim, cost, false);
            }
        }
    }

    /// <summary>
    /// The cost rises after the first kill of a turn: the first knight costs 1, and the second and
    /// any later ones cost 2 each.
    /// </summary>
    public void OnKillKnight(BaseCharacterScript killer, BaseCharacterScript victim)
    {
        OnStartAction();
        assassinationsThisTurn++;
        var cost = assassinationsThisTurn == 1 ? 1 : 2;
        CurrentActionCard.UseAssassinsAP(cost);
        core.RemoveMovementPoints(true, cost);
        GameStats.KnightDead();
        core.OnKillKnight();
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.Assassins)
            {
                core.SendCharacterKilled(killer, victim, cost, false);
            }
        }
    }

    /// <summary>
    /// Hitting the king costs 2 assassin points, marks him as wounded and updates the card shown on
    /// screen.
    /// </summary>
    public void OnHitKing(BaseCharacterScript killer, BaseCharacterScript victim, bool kingAlive)
    {
        OnStartAction();
        kingWounded = true;
        const int cost = 2;
        CurrentActionCard.UseAssassinsAP(cost);
        core.RemoveMovementPoints(true, cost);
        core.OnHitKing();
        core.UpdateActionCard(CurrentActionCard);
        GameStats.KingHit();
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.Assassins)
            {
                core.SendCharacterKilled(killer, victim, cost, false);
            }
        }
    }

    /// <summary>
    /// Entering the castle costs 1 king point; the final flag tells core that the king's points
    /// changed.
    /// </summary>
    public void OnKingEnterCastle(BaseCharacterScript king)
    {
        OnStartAction();
        const int cost = 1;
        CurrentActionCard.UseKingAP(cost);
        core.RemoveMovementPoints(false, cost, true);
        if (IsMultiplayerMode)
        {
            if (userPlayerRole == EPlayerRole.King)
            {
                core.SendKingEscape(king, cost);
            }
        }
    }

    /// <summary>
    /// In a tutorial the win waits until the closing popup is dismissed; otherwise the king's side
    /// wins at once.
    /// </summary>
    public void KingEscaped()
    {
        if (IsTutorialMode)
        {
            tutorialManager.OnUserActionDone();
        }

        if (IsTutorialMode)
        {
            HideTutorialMessage();
            ShowTutorialPopup(GameRules.GameState,
                (gameState, highlightedItems) => { OnGameFinished(true); }, "TUTORIAL1_POPUP_TOP_4",
                "TUTORIAL1_POPUP_MIDDLE_6",
                new List<TutorialHighlight>());
        }
        else
        {
            OnGameFinished(true);
        }
    }

    public void OnStartAction()
    {
        OnCharacterSelected(null);
        core.OnStartMoving();
    }

    /// <summary>
    /// Only the side acting on this device reacts. On the king's side, after a knight moves the
    /// king is auto-selected if the knights are out of points, and after the king moves with no
    /// points left a random knight is, except in tutorials.
    /// </summary>
    public void OnFinishMoving(BaseCharacterScript movedCharacter)
    {
        if (userPlayerRole == ActivePlayerRole || IsPassAndPlayMode || IsCheatMode)
        {
            if (ActivePlayerRole == EPlayerRole.King)
            {
                if (!movedCharacter.IsKing)
                {
                    TryAutoSelectKing();
                }
                else if (!movedCharacter.IsKnight && CurrentActionCard.KingAP == 0 && !IsTutorialMode)
                {
                    TryAutoSelectKnight();
                }
            }

            core.OnFinishMoving();
        }
    }

    /// <summary>
    /// Handles a start position picked by the AI or by timeout. The assassins client finishes setup
    /// only if the king's choice was already awaited; otherwise it confirms the position and marks
    /// that the assassins are still needed. The king client always confirms and stops its
    /// countdown.
    /// </summary>
    public void OnStartPositionByAIConfirmed(int positionId)
    {
        if (IsMultiplayerMode)
        {
            core.SendKingStartPosition();
        }

        if (userPlayerRole == EPlayerRole.Assassins)
        {
            if (waitingForKingOnline)
            {
                Board.StartPositionConfirmed((StartPosScript.EStartPosID)positionId);
                GameRules.ChooseStartPositionComplete(IsMultiplayerMode);
                OnGameReady(false);
            }
            else
            {
                waitingForAssassinsOnline = true;
                OnStartPositionConfirmed(positionId);
            }
        }
        else
        {
            OnStartPositionConfirmed(positionId);
            StopChoosingTimer();
            if (waitingForKingOnline)
            {
                GameRules.ChooseStartPositionComplete(IsMultiplayerMode);
                OnGameReady(false);
            }
            else
            {
                if (CurrentMap == EMap.Map2)
                {
                    waitingForAssassinsOnline = true;
                }
            }
        }
    }

    /// <summary>
    /// The default of -1 is passed on as a start position id when no choice was made.
    /// </summary>
    public void OnStartPositionConfirmed(int positionID = -1)
    {
        StopChoosingTimer();
        Board.StartPositionConfirmed((StartPosScript.EStartPosID)positionID);
        GameRules.ChooseStartPositionComplete(IsMultiplayerMode);
        OnGameReady(false);
    }

    /// <summary>
    /// Stores the highlighted choice and updates the UI; the choice is confirmed separately.
    /// </summary>
    public void OnStartPositionChanged(int positionID)
    {
        CurrentStartPosition = positionID;
        core.OnStartPositionChanged();
    }

    /// <summary>
    /// Judged against a fresh snapshot of the card, the kill count and the marker state.
    /// </summary>
    public ActionsRules.EActionType GetAvailableActions(BaseCharacterScript character, bool checkForEndTurn = false)
    {
        return GameRules.GetAvailableActions(character, Board.Grid, CreateGameTurnData(), checkForEndTurn);
    }


    /// <summary>
    /// Chosen by the character's type, unlike GetAvailablePointsForPlayer, which follows the active
    /// side.
    /// </summary>
    private int GetRemainingAP(BaseCharacterScript character)
    {
        var points = 0;
        if (character.IsCitizen || character.IsAssassin)
        {
            points = CurrentActionCard.AssassinsAP;
        }
        else if (character.IsKnight)
        {
            points = CurrentActionCard.KnightsAP;
        }
        else if (character.IsKing)
        {
            points = CurrentActionCard.KingAP;
        }

        return points;
    }

    /// <summary>
    /// A tutorial offers only the single tile its current step names. Otherwise reachable tiles are
    /// bounded by the points of the character's side; an unknown character type gives an empty
    /// list.
    /// </summary>
    public List<BaseTileScript> GetAvailableTiles(BaseCharacterScript currentCharacter)
    {
        var availableTiles = new List<BaseTileScript>();
        if (IsTutorialMode)
        {
            var tile = Board.Grid.GetTile(tutorialManager.GetAvailableTilePositionForStep());
            availableTiles.Add(tile);
        }
        else if (currentCharacter.IsAssassin || currentCharacter.IsHiddenAssassin || currentCharacter.IsCitizen)
        {
            availableTiles =
                GameRules.GetAllAvailableTiles(currentCharacter.tile, currentCharacter, Board.Grid,
                    CurrentActionCard.AssassinsAP);
        }
        else if (currentCharacter.IsKnight)
        {
            availableTiles =
                GameRules.GetAllAvailableTiles(currentCharacter.tile, currentCharacter, Board.Grid,
                    CurrentActionCard.KnightsAP);
        }
        else if (currentCharacter.IsKing)
        {
            availableTiles =
                GameRules.GetAllAvailableTiles(currentCharacter.tile, currentCharacter, Board.Grid,
                    CurrentActionCard.KingAP);
        }

        return availableTiles;
    }

    public List<BaseTileScript> GetAvailableTiles(BaseCharacterScript currentCharacter, int points)
    {
        return GetAvailableTiles(currentCharacter, currentCharacter.tile, points);
    }

    public List<BaseTileScript> GetAvailableTiles(BaseCharacterScript currentCharacter, BaseTileScript tile, int points)
    {
        return GameRules.GetAllAvailableTiles(tile, currentCharacter, Board.Grid, points);
    }

    /// <summary>
    /// A positive points value replaces, in the snapshot only, the pool of that character's side.
    /// For example, a knight with 2 checks actions as if KnightsAP were 2. The default of -1, or 0,
    /// keeps the card's points.
    /// </summary>
    public ActionsRules.EActionType GetAvailableActions(BaseCharacterScript character,
        ActionsRules.EPushDirection direction, int points = -1)
    {
        var data = CreateGameTurnData();
        if (points > 0)
        {
            if (character.IsKing)
            {
                data.KingAP = points;
            }
            else if (character.IsKnight)
            {
                data.KnightsAP = points;
            }
            else
            {
                data.AssassinsAP = points;
            }
        }

        return GameRules.GetAvailableActions(character, character.tile, Board.Grid, direction, data);
    }

    /// <summary>
    /// Evaluates from startTile instead of the character's tile, using the card's current points.
    /// </summary>
    public ActionsRules.EActionType GetAvailableActions(BaseCharacterScript character,
        ActionsRules.EPushDirection direction,
        BaseTileScript startTile, int points = -1)
    {
        return GameRules.GetAvailableActions(character, startTile, Board.Grid, direction, CreateGameTurnData());
    }

    /// <summary>
    /// A new snapshot is built on every call, so rule checks work on current values without
    /// touching the card itself.
    /// </summary>
    public GameTurnData CreateGameTurnData()
    {
        var gameTurnData = new GameTurnData();
        gameTurnData.Setup(CurrentActionCard.AssassinsAP, CurrentActionCard.KnightsAP, CurrentActionCard.KingAP,
            CurrentActionCard.Shackles, assassinationsThisTurn,
            Board.AreAssassinsMarkersShown, gameMode);
        return gameTurnData;
    }

    public List<BaseCharacterScript> GetPushingCitizens(BaseTileScript tile, ActionsRules.EPushDirection direction)
    {
        return GameRules.GetPushingCitizens(Board.Grid, tile, direction);
    }

    public int GetSimpleMoveCost(BaseTileScript startTile, BaseCharacterScript character,
        ActionsRules.EPushDirection direction)
    {
        return GameRules.GetSimpleMoveCost(startTile, character, direction, Board.Grid);
    }

    public int GetSimpleMoveCost(BaseTileScript startTile, BaseTileScript endTile, BaseCharacterScript character)
    {
        return GameRules.GetSimpleMoveCost(startTile, endTile, character, Board.Grid);
    }

    //Online network action
    public void OnlineGameFinished(EGameFinishedReason reason)
    {
        if (!gameFinished)
        {
            CurrentActionCard.AssassinsAP = 0;
            CurrentActionCard.KnightsAP = 0;
            CurrentActionCard.KingAP = 0;
            gameFinished = true;
            Board.Freeze();
            var isWinner = false;
            switch (reason)
            {
                case EGameFinishedReason.AssassinsDead:
                    isWinner = userPlayerRole == EPlayerRole.King;
                    break;
                case EGameFinishedReason.DeckEnds:
                    isWinner = userPlayerRole == EPlayerRole.Assassins;
                    break;
                case EGameFinishedReason.KingDead:
                    isWinner = userPlayerRole == EPlayerRole.Assassins;
                    break;
                case EGameFinishedReason.KingEscape:
                    isWinner = userPlayerRole == EPlayerRole.King;
                    break;
            }

            var gameDuration = DateTime.Now - gameStartTime;
            GameStats.SetGameDurationTime((int)gameDuration.TotalSeconds);
            core.OnGameFinished(reason, false, isWinner, rankedGame, GameStats, currentTurnNum);
        }
    }

    /// <summary>
    /// Picks the finish reason in order of precedence. Losing all assassins overrides a king death.
    /// A finish with the deck empty and none of these (the king alive, assassins left: the next
    /// round has no card) is the deck's end; one in the last round keeps its own reason.
    /// </summary>
    public void OnGameFinished(bool kingWon)
    {
        CurrentActionCard.AssassinsAP = 0;
        CurrentActionCard.KnightsAP = 0;
        CurrentActionCard.KingAP = 0;
        gameFinished = true;
        //Clear current turn selection
        Board.ClearAvailableTiles();
        Board.ClearSelection();
        Board.Grid.HideTilesMarkers();
        Board.Freeze();
        // kingWon only picks the starting reason; the checks below may replace it.
        var reason = kingWon ? EGameFinishedReason.KingEscape : EGameFinishedReason.KingDead;

        if (AssassinsRemaining == 0)
        {
            reason = EGameFinishedReason.AssassinsDead;
        }

        if (!activeDeck.IsCardAvailable() && reason == EGameFinishedReason.KingDead && Board.GetKing().IsAlive)
        {
            reason = EGameFinishedReason.DeckEnds;
        }

        // The winner follows kingWon, not the final reason.
        bool isWinner;
        if (kingWon)
        {
            isWinner = userPlayerRole == EPlayerRole.King;
        }
        else
        {
            isWinner = userPlayerRole == EPlayerRole.Assassins;
        }

        var gameDuration = DateTime.Now - gameStartTime;
        GameStats.SetGameDurationTime((int)gameDuration.TotalSeconds);
        core.OnGameFinished(reason, true, isWinner, rankedGame, GameStats, currentTurnNum);
        // Against the AI, a user win raises the opponent AI's difficulty and a user loss lowers
        // it.
        if (IsSinglePlayerMode || IsSinglePlayerTestMode)
        {
            if (isWinner && userPlayerRole == EPlayerRole.Assassins)
            {
                kingAI.IncreaseDifficultyLevel();
            }
            else if (isWinner && userPlayerRole == EPlayerRole.King)
            {
                assassinsAI.IncreaseDifficultyLevel();
            }
            else if (!isWinner && userPlayerRole == EPlayerRole.Assassins)
            {
                kingAI.DecreaseDifficultyLevel();
            }
            else if (!isWinner && userPlayerRole == EPlayerRole.King)
            {
                assassinsAI.DecreaseDifficultyLevel();
            }
        }
    }

    /// <summary>
    /// Starts from the rules' base cost. A push uses the cost of one step in its direction, and a
    /// kill by a revealed assassin costs 1 first, then 2.
    /// </summary>
    public int GetActionCost(ActionsRules.EActionType action, BaseCharacterScript character,
        ActionsRules.EPushDirection direction = ActionsRules.EPushDirection.None)
    {
        var cost = GameRules.GetActionCost(action);
        if (action == ActionsRules.EActionType.PushDown ||
            action == ActionsRules.EActionType.PushLeft ||
            action == ActionsRules.EActionType.PushRight ||
            action == ActionsRules.EActionType.PushUp)
        {
            cost = GameRules.GetSimpleMoveCost(character.tile, character, direction, Board.Grid);
        }
        else if (action == ActionsRules.EActionType.Kill && character.IsAssassin)
        {
            cost = assassinationsThisTurn == 0 ? 1 : 2;
        }

        return cost;
    }

    /// <summary>
    /// Tries the directions in the fixed order Down, Left, Right, Up and returns the neighbour from
    /// the first direction that allows a kill, a reveal-and-kill or a king hit. Actions are bit
    /// flags, so each is tested with a mask. Returns null when no direction allows an attack.
    /// </summary>
    public BaseCharacterScript TryFindVictim(BaseCharacterScript killer)
    {
        var action = GetAvailableActions(killer, ActionsRules.EPushDirection.Down);
        if ((action & ActionsRules.EActionType.RevealAndKill) != 0 ||
            (action & ActionsRules.EActionType.Kill) != 0 ||
            (action & ActionsRules.EActionType.HitKing) != 0)
        {
            return Board.Grid.GetNextTileByDirection(killer.tile, ActionsRules.EPushDirection.Down).Character;
        }

        action = GetAvailableActions(killer, ActionsRules.EPushDirection.Left);
        if ((action & ActionsRules.EActionType.RevealAndKill) != 0 ||
            (action & ActionsRules.EActionType.Kill) != 0 ||
            (action & ActionsRules.EActionType.HitKing) != 0)
        {
            return Board.Grid.GetNextTileByDirection(killer.tile, ActionsRules.EPushDirection.Left).Character;
        }

        action = GetAvailableActions(killer, ActionsRules.EPushDirection.Right);
        if ((action & ActionsRules.EActionType.RevealAndKill) != 0 ||
            (action & ActionsRules.EActionType.Kill) != 0 ||
            (action & ActionsRules.EActionType.HitKing) != 0)
        {
            return Board.Grid.GetNextTileByDirection(killer.tile, ActionsRules.EPushDirection.Right).Character;
        }

        action = GetAvailableActions(killer, ActionsRules.EPushDirection.Up);
        if ((action & ActionsRules.EActionType.RevealAndKill) != 0 ||
            (action & ActionsRules.EActionType.Kill) != 0 ||
            (action & ActionsRules.EActionType.HitKing) != 0)
        {
            return Board.Grid.GetNextTileByDirection(killer.tile, ActionsRules.EPushDirection.Up).Character;
        }

        return null;
    }

    /// <summary>
    /// Uses the same direction order as TryFindVictim, but looks only for an Arrest flag.
    /// </summary>
    public BaseCharacterScript TryArrest(BaseCharacterScript knight)
    {
        var action = GetAvailableActions(knight, ActionsRules.EPushDirection.Down);
        if ((action & ActionsRules.EActionType.Arrest) != 0)
        {
            return Board.Grid.GetNextTileByDirection(knight.tile, ActionsRules.EPushDirection.Down).Character;
        }

        action = GetAvailableActions(knight, ActionsRules.EPushDirection.Left);
        if ((action & ActionsRules.EActionType.Arrest) != 0)
        {
            return Board.Grid.GetNextTileByDirection(knight.tile, ActionsRules.EPushDirection.Left).Character;
        }

        action = GetAvailableActions(knight, ActionsRules.EPushDirection.Right);
        if ((action & ActionsRules.EActionType.Arrest) != 0)
        {
            return Board.Grid.GetNextTileByDirection(knight.tile, ActionsRules.EPushDirection.Right).Character;
        }

        action = GetAvailableActions(knight, ActionsRules.EPushDirection.Up);
        if ((action & ActionsRules.EActionType.Arrest) != 0)
        {
            return Board.Grid.GetNextTileByDirection(knight.tile, ActionsRules.EPushDirection.Up).Character;
        }

        return null;
    }


    /// <summary>
    /// Returns the first direction, in the order Down, Left, Right, Up, whose push flag is set, or
    /// None if no push is possible.
    /// </summary>
    public ActionsRules.EPushDirection TryPushCitizens(BaseCharacterScript knight)
    {
        var action = GetAvailableActions(knight, ActionsRules.EPushDirection.Down);
        if ((action & ActionsRules.EActionType.PushDown) != 0)
        {
            return ActionsRules.EPushDirection.Down;
        }

        action = GetAvailableActions(knight, ActionsRules.EPushDirection.Left);
        if ((action & ActionsRules.EActionType.PushLeft) != 0)
        {
            return ActionsRules.EPushDirection.Left;
        }

        action = GetAvailableActions(knight, ActionsRules.EPushDirection.Right);
        if ((action & ActionsRules.EActionType.PushRight) != 0)
        {
            return ActionsRules.EPushDirection.Right;
        }

        action = GetAvailableActions(knight, ActionsRules.EPushDirection.Up);
        if ((action & ActionsRules.EActionType.PushUp) != 0)
        {
            return ActionsRules.EPushDirection.Up;
        }

        return ActionsRules.EPushDirection.None;
    }

    public void OnAIChosenAssassinsPosInOnline()
    {
        // Only the assassins client reports an assassin placement chosen by the AI.
        if (userPlayerRole == EPlayerRole.Assassins)
        {
            core.OnAIChosenAssassinsPosInOnline();
        }
    }

    public void DisableVisualsForKingSelection()
    {
        core.DisableVisualsForKingSelection();
    }

    public void ShowTutorialMessage(string message, bool isTapToContinue, bool isCameraTutorial, bool withBlocker,
        List<TutorialHighlight> objectsToHighlight = null)
    {
        core.ShowTutorialMessage(message, isTapToContinue, isCameraTutorial, withBlocker, objectsToHighlight);
    }

    public void HideTutorialMessage()
    {
        core.HideTutorialMessage();
    }

    /// <summary>
    /// Shows a close-up from a second camera for 2 seconds. The camera sits above the midpoint
    /// between the tiles and to one side of the line joining them. When the tiles share an x value,
    /// the offset is along x; otherwise it is along z. For example, tiles at x 2, z 4 and x 2, z 6
    /// aim at z 5 from x 3.5 at height 0.8.
    /// </summary>
    private IEnumerator ShowActionCloseup(BaseTileScript actionTile1, BaseTileScript actionTile2)
    {
        var ACTION_CAMERA_OFFSET_Y = 0.8f;
        var ACTION_CAMERA_OFFSET_X = 1.5f;
        mainCamera.enabled = false;
        actionCamera.enabled = true;
        var actionPosition = Vector3.Lerp(actionTile1.transform.position,
            actionTile2.transform.position, 0.5f);
        var cameraPosition = actionPosition;
        cameraPosition.y += ACTION_CAMERA_OFFSET_Y;
        // The linecast hits every layer except 16. If the first side is blocked, the opposite side
        // is used without being checked.
        var layerMask = 1 << 16;
        layerMask = ~layerMask;
        if (actionTile1.transform.position.x == actionTile2.transform.position.x)
        {
            var camPos = cameraPosition;
            camPos.x += ACTION_CAMERA_OFFSET_X;
            if (!Physics.Linecast(camPos, actionPosition, layerMask))
            {
                cameraPosition = camPos;
            }
            else
            {
                cameraPosition.x -= ACTION_CAMERA_OFFSET_X;
            }
        }
        else
        {
            var camPos = cameraPosition;
            camPos.z += ACTION_CAMERA_OFFSET_X;
            if (!Physics.Linecast(camPos, actionPosition, layerMask))
            {
                cameraPosition = camPos;
            }
            else
            {
                cameraPosition.z -= ACTION_CAMERA_OFFSET_X;
            }
        }

        actionCamera.transform.position = cameraPosition;
        actionCamera.transform.LookAt(actionPosition);
        yield return new WaitForSeconds(2f);
        mainCamera.enabled = true;
        actionCamera.enabled = false;
    }

    /// <summary>
    /// Restores the main camera straight away, without waiting for the close-up to finish.
    /// </summary>
    private void BackToNormalCamera()
    {
        mainCamera.enabled = true;
        actionCamera.enabled = false;
    }

    //Debug Helpers
    public string DebugGetCurrectCardString()
    {
        // One line per card: id, then king, knight and assassin points, then shackles.
        return string.Format("ID: {0} AP: {1} {2} {3} S:{4}\n", CurrentActionCard.ID,
            CurrentActionCard.KingAP, CurrentActionCard.KnightsAP, CurrentActionCard.AssassinsAP,
            CurrentActionCard.Shackles);
    }

    public string DebugGetDeck()
    {
        // Builds the same per-card line as DebugGetCurrectCardString for each card in the deck's
        // list.
        var realString = string.Empty;
        foreach (var card in activeDeck.cards)
        {
            realString += string.Format("ID: {0} AP: {1} {2} {3} S:{4}\n", card.ID, card.KingAP, card.KnightsAP,
                card.AssassinsAP, card.Shackles);
        }

        return realString;
    }

    /// <summary>
    /// OnGameFinished produces only DeckEnds, KingDead, AssassinsDead and KingEscape; the other
    /// values reach core only as arguments to ForceGameFinish or OnlineGameFinished.
    /// </summary>
    public enum EGameFinishedReason
    {
        DeckEnds,
        KingDead,
        AssassinsDead,
        KingEscape,
        OpponentForfit,
        OpponentTimeout,
        PlayerTimeout
    }

    /// <summary>
    /// The Is-mode properties group these values; MultiplayerAI counts as single-player as well as
    /// an AI game.
    /// </summary>
    public enum EGameMode
    {
        PassPlay,
        Cheat,
        Single,
        SingleTest,
        Multiplayer,
        MultiplayerAI,
        MultiplayerFriendly,
        Tutorial1,
        Tutorial2
    }

    /// <summary>
    /// SetMap turns ids 0 and 1 into these values, and GameStats stores the same 0 or 1.
    /// </summary>
    public enum EMap
    {
        Map1,
        Map2
    }

    /// <summary>
    /// None means nobody plays on this device, as in PlayAIOnly.
    /// </summary>
    public enum EPlayerRole
    {
        Assassins,
        King,
        None
    }

    /// <summary>
    /// One remote action waiting in the queue; the overload that queued it decides which fields are
    /// filled.
    /// </summary>
    private struct OnlineAction
    {
        public ActionsRules.EActionType ActionType;

        public Vector2 Character1Position;
        public Vector2 Character2Position;
        public int[] BoardState;
    }
}
