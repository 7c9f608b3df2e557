using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the two tutorial parts: part 1 plays the king side, part 2 the assassins side. Each part is
/// a list of rounds; in a round the player goes through steps (one piece that may be selected and
/// the one tile it may go to or act on, with a message, an arrow and a tile marker), and the other
/// side plays scripted moves. A round may open with a popup. Each finished step is an analytics
/// event, and so is the step a player quits at.
/// </summary>
public class TutorialManager : MonoBehaviour
{
    private const string STEP_EVENT = "TUTORIAL_STEP";
    private const float AI_MOVE_DELAY = 0.5f;

    [Serializable]
    public class Step
    {
        /// <summary>The piece this step lets the player select.</summary>
        public Vector2 characterPosition;
        /// <summary>The only tile the piece may move to, or the tile of the piece it acts on.</summary>
        public Vector2 targetPosition;
        public bool isMove;
        /// <summary>The action a step that is no move asks for, the only one it offers (HitKing also
        /// for the strike that kills the wounded king).</summary>
        public ActionsRules.EActionType action;
        public string messageKey;
        /// <summary>Shown once the path to the target is drawn.</summary>
        public string secondMessageKey;
        public bool showArrow;
        /// <summary>The step is done when the camera button has gone through every view.</summary>
        public bool isCameraStep;
    }

    [Serializable]
    public class AIMove
    {
        public Vector2 characterPosition;
        public Vector2 targetPosition;
        /// <summary>Move, Arrest, Kill (a king target hits the king), RevealAssassin.</summary>
        public ActionsRules.EActionType action;
    }

    [Serializable]
    public class Round
    {
        public string popupTopKey;
        public string popupMiddleKey;
        public List<TutorialHighlight> popupHighlights;
        public List<Step> steps;
        public List<AIMove> aiMoves;
    }

    [SerializeField] private GameManager gameManager;
    [SerializeField] private BoardController board;

    [SerializeField] private string startTutorial1TopTextKey = "TUTORIAL1_POPUP_TOP_1";
    [SerializeField] private string startTutorial1MiddleTextKey = "TUTORIAL1_POPUP_MIDDLE_1";
    [SerializeField] private string startTutorial2TopTextKey = "TUTORIAL2_POPUP_TOP_1";
    [SerializeField] private string startTutorial2MiddleTextKey = "TUTORIAL2_POPUP_MIDDLE_1";

    /// <summary>The citizens made assassins at the start of each part.</summary>
    [SerializeField] private List<Vector2> tutorial1Assassins;
    [SerializeField] private List<Vector2> tutorial2Assassins;
    [SerializeField] private List<Round> tutorial1Rounds;
    [SerializeField] private List<Round> tutorial2Rounds;

    private int tutorialNum;
    private List<Round> rounds;
    private int roundIndex;
    private int stepIndex;
    private int stepsDone;
    private bool waitingForPopup;

    public string StartTutorial1TopTextKey { get { return startTutorial1TopTextKey; } }
    public string StartTutorial1MiddleTextKey { get { return startTutorial1MiddleTextKey; } }
    public string StartTutorial2TopTextKey { get { return startTutorial2TopTextKey; } }
    public string StartTutorial2MiddleTextKey { get { return startTutorial2MiddleTextKey; } }

    /// <summary>
    /// The first round of part 1: the first time the end-turn button is explained.
    /// </summary>
    public bool IsTutorialVeryFirstStep
    {
        get { return tutorialNum == 1 && roundIndex == 0; }
    }

    private Step CurrentStep
    {
        get
        {
            if (roundIndex < 0 || roundIndex >= rounds.Count || stepIndex >= rounds[roundIndex].steps.Count)
            {
                return null;
            }
            return rounds[roundIndex].steps[stepIndex];
        }
    }

    public void StartTutorial(int tutorial)
    {
        tutorialNum = tutorial;
        LogStepEvent("start");
    }

    public void PrepareFirstTutorial(GameManager.EMap map)
    {
        Prepare(1, tutorial1Rounds, tutorial1Assassins);
    }

    public void PrepareSecondTutorial(GameManager.EMap map)
    {
        Prepare(2, tutorial2Rounds, tutorial2Assassins);
        LogStepEvent("start");
    }

    private void Prepare(int tutorial, List<Round> tutorialRounds, List<Vector2> assassins)
    {
        StopAllCoroutines();
        tutorialNum = tutorial;
        rounds = tutorialRounds;
        roundIndex = -1;
        stepIndex = 0;
        stepsDone = 0;
        waitingForPopup = false;
        foreach (Vector2 position in assassins)
        {
            board.Grid.GetTile(position).Character.MakeCharacterHiddenAssassin();
        }
    }

    /// <summary>
    /// A new turn: the player's opens the next round (its popup first, if any); the other side's
    /// is played by OnAITurnStart.
    /// </summary>
    public void OnNewRound()
    {
        if (!gameManager.IsUserTurn)
        {
            return;
        }
        roundIndex++;
        stepIndex = 0;
        if (roundIndex >= rounds.Count)
        {
            return;
        }
        Round round = rounds[roundIndex];
        if (!string.IsNullOrEmpty(round.popupTopKey))
        {
            waitingForPopup = true;
            gameManager.ShowTutorialPopup(gameManager.GameRules.GameState, gameManager.ContinueTutorialAfterPopup,
                round.popupTopKey, round.popupMiddleKey, round.popupHighlights);
        }
        else
        {
            BeginStep();
        }
    }

    public void OnPopupClosed()
    {
        if (waitingForPopup)
        {
            waitingForPopup = false;
            BeginStep();
        }
    }

    private void BeginStep()
    {
        Step step = CurrentStep;
        if (step == null)
        {
            return;
        }
        gameManager.ShowTutorialMessage(step.messageKey, false, step.isCameraStep, false);
        if (step.isCameraStep)
        {
            return;
        }
        if (step.showArrow)
        {
            gameManager.ShowTutorialArrow(step.characterPosition);
        }
        board.ShowTutorialMarker(step.targetPosition);
    }

    /// <summary>
    /// Wired to the camera button's onCheckAllViews.
    /// </summary>
    public void OnCameraViewsChecked()
    {
        Step step = CurrentStep;
        if (step != null && step.isCameraStep)
        {
            NextStep();
        }
    }

    public void OnUserActionDone()
    {
        if (CurrentStep != null)
        {
            NextStep();
        }
    }

    private void NextStep()
    {
        RemoveArrows();
        board.Grid.GetTile(CurrentStep.targetPosition).RemoveTutorialMarker();
        stepIndex++;
        stepsDone++;
        LogStepEvent("done");
        BeginStep();
    }

    public bool CanSelectCharacter(BaseCharacterScript character)
    {
        Step step = CurrentStep;
        return step != null && !step.isCameraStep && gameManager.IsUserTurn && character.tile.GetCoord() == step.characterPosition;
    }

    /// <summary>
    /// The action the current step asks for on the piece on this tile (None on any other tile): the
    /// only action a step offers.
    /// </summary>
    public ActionsRules.EActionType GetStepAction(BaseTileScript tile)
    {
        Step step = CurrentStep;
        return step != null && !step.isMove && !step.isCameraStep && tile.GetCoord() == step.targetPosition ? step.action : ActionsRules.EActionType.None;
    }

    public bool CanMoveInCurrentStep()
    {
        Step step = CurrentStep;
        return step != null && step.isMove;
    }

    public Vector2 GetAvailableTilePositionForStep()
    {
        Step step = CurrentStep;
        return step != null ? step.targetPosition : new Vector2(-1, -1);
    }

    /// <summary>
    /// Asked when an action ends, before the step moves on: the piece stays selected only if the
    /// next step uses it again.
    /// </summary>
    public bool ShouldDeselectCharacter()
    {
        Step step = CurrentStep;
        if (step == null || stepIndex + 1 >= rounds[roundIndex].steps.Count)
        {
            return true;
        }
        Vector2 piecePosition = step.isMove ? step.targetPosition : step.characterPosition;
        return rounds[roundIndex].steps[stepIndex + 1].characterPosition != piecePosition;
    }

    public void TryShowSecondMessage()
    {
        Step step = CurrentStep;
        if (step != null && !string.IsNullOrEmpty(step.secondMessageKey))
        {
            gameManager.ShowTutorialMessage(step.secondMessageKey, false, false, false);
        }
    }

    /// <summary>
    /// Plays the other side's scripted moves of this round one after another, then gives the board
    /// back to the player and ends the turn.
    /// </summary>
    public void OnAITurnStart()
    {
        int round = gameManager.IsUserKing ? roundIndex : roundIndex + 1;
        List<AIMove> moves = round >= 0 && round < rounds.Count ? rounds[round].aiMoves : new List<AIMove>();
        StartCoroutine(PlayAIMoves(moves));
    }

    private IEnumerator PlayAIMoves(List<AIMove> moves)
    {
        foreach (AIMove move in moves)
        {
            yield return new WaitForSeconds(AI_MOVE_DELAY);
            bool done = false;
            Action callback = () => { done = true; };
            BaseCharacterScript character = board.Grid.GetTile(move.characterPosition).Character;
            BaseTileScript target = board.Grid.GetTile(move.targetPosition);
            switch (move.action)
            {
                case ActionsRules.EActionType.Move:
                    gameManager.MakeAIMove(character, target, callback);
                    break;
                case ActionsRules.EActionType.Arrest:
                    gameManager.DoArrestAI(character, target.Character, callback);
                    break;
                case ActionsRules.EActionType.Kill:
                    gameManager.DoAttackAI(character, target.Character, callback);
                    break;
                case ActionsRules.EActionType.RevealAssassin:
                    gameManager.DoRevealAssassinAI(character, callback);
                    break;
            }
            while (!done)
            {
                yield return null;
            }
        }
        yield return new WaitForSeconds(AI_MOVE_DELAY);
        board.SetAITurnEnd();
        gameManager.EndTurn(true);
    }

    public void Terminate()
    {
        StopAllCoroutines();
        RemoveArrows();
        waitingForPopup = false;
    }

    public void SendStepQuitEvent()
    {
        LogStepEvent("quit");
    }

    private void LogStepEvent(string status)
    {
        AmplitudeManager.LogEvent(STEP_EVENT, new Dictionary<string, object>
        {
            { "tutorial", tutorialNum },
            { "step", stepsDone },
            { "status", status }
        });
    }

    private void RemoveArrows()
    {
        foreach (TutorialArrowScript arrow in FindObjectsOfType<TutorialArrowScript>())
        {
            arrow.RemoveArrow();
        }
    }
}
