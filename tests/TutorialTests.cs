/*
 * Plays both tutorial parts by tapping board coordinates and pressing buttons through a shared
 * Device. It checks the instruction texts, which buttons appear, the results screen and the
 * analytics log. Each test must call Boot first, because Boot replaces the static device that Do
 * and Act use. Act presses a button, then its ConfirmButton child, then waits.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

/// The two tutorial parts played on the scene as the start builds it.
public class TutorialTests
{
    /// <summary>
    /// Static, so every test in the class shares it. The tests run one at a time, and Boot replaces
    /// it.
    /// </summary>
    static Device device;

    internal static void Boot(string profile = null)
    {
        // A profile passed in is reused. Otherwise a new temp path gives a first start.
        GameHost.Boot(profile ?? Path.Combine(Path.GetTempPath(), "tutorial-tests-" + System.Guid.NewGuid().ToString("N")));
        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 5));
        EngineLoop.RunFor(0.5f);
        device = new Device();
    }

    internal static void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            string result = device.Execute(command);
            Assert.False(result.StartsWith("error"), command + ": " + result);
        }
    }

    internal static void Act(string button, float seconds) => Do($"press {button}", $"press {button}/ConfirmButton", $"wait {seconds}");

    /// <summary>
    /// The null-conditional calls return null when the object or its Text is missing, so the
    /// assertion fails on the value instead of throwing.
    /// </summary>
    internal static string Text(string name) => GameObject.Find(name)?.GetComponent<Text>()?.text;

    internal static bool Shown(string name) => GameObject.Find(name) != null;

    /// Tiles with the tutorial's mark, as `show` draws the board.
    static int Marked() => Device.BoardView().Skip(2).Sum(line => line.Count(c => c == 'o' || c == '@'));

    /// <summary>
    /// True while the Confirmation child of the green end-turn button is active.
    /// </summary>
    static bool Asking() => GameObject.Find("EndTurnButtonGreen").transform.Find("Confirmation").gameObject.activeSelf;

    [Fact]
    public void PartOneLeadsTheKingIntoTheCastleThenOffersPartTwo()
    {
        Boot();
        // OK accepts the first-start offer. Two popup confirmations then lead to the first
        // instruction.
        Do("press ButtonOK", "wait 1", "press TutorialPopup/ConfirmButton", "wait 1",
            "press TutorialPopup/ConfirmButton", "wait 4");
        Assert.Equal("Tap the king, then the marked tile.", Text("MessageText"));
        // Only the step's piece may be selected, and it may only go to the step's tile.
        Do("tap 5 3", "tap 7 4");
        Assert.False(Shown("ArrestButton1") || Shown("MoveButton"));
        Do("tap 7 5", "tap 7 4");
        Assert.False(Shown("MoveButton"));
        // Of the taps so far, only 7 2 moves the instruction on to the move button.
        Do("tap 7 2");
        Assert.Equal("Tap the move button to walk there.", Text("MessageText"));
        Act("MoveButton", 6);
        // The arrest step offers the arrest only, not the push of the suspect.
        Do("tap 5 3");
        Assert.False(Shown("PushButton1"));
        Act("ArrestButton1", 5);
        // No point left: the green button asks to end the turn; back closes the question, a press asks again.
        Assert.True(Asking());
        Do("back");
        Assert.False(Asking());
        Do("press EndTurnButtonGreen");
        Assert.True(Asking());
        // The second press answers the question and ends the turn.
        Do("press EndTurnButtonGreen", "wait 10");
        Assert.Equal("The assassins strike", Text("TopTextLocalization"));

        // Three camera presses, each followed by a wait of 2, come before the instruction to lead
        // the king.
        Do("press TutorialPopup/ConfirmButton", "wait 2", "press CameraSetupButton", "wait 2",
            "press CameraSetupButton", "wait 2", "press CameraSetupButton", "wait 2");
        Assert.Equal("Lead the king towards the castle gate.", Text("MessageText"));
        Do("tap 7 2", "tap 6 0");
        Act("MoveButton", 6);
        Do("tap 9 3", "tap 9 2");
        Act("MoveButton", 4);
        Act("AttackButton1", 5);
        // After the next turn the king goes from 6 0 to 5 0 and enters the castle.
        Do("press EndTurnButtonGreen", "wait 10", "press TutorialPopup/ConfirmButton", "wait 2", "tap 6 0", "tap 5 0");
        Act("MoveButton", 4);
        Act("EnterCastleButton", 6);
        Assert.Equal("Well done!", Text("TopTextLocalization"));

        Do("press TutorialPopup/ConfirmButton", "wait 4");
        Assert.Equal("You win!", Text("GameResultText"));
        Assert.Equal("The king reached the castle", Text("KingResultDetailText"));
        Assert.Equal("King\nWounded", Text("KingCondition"));
        Assert.Equal("Assassins arrested\n1/3", Text("AssassinsArrested"));
        Assert.Equal("Assassins lost\n1/3", Text("AssassinsLost"));
        Assert.Equal("Continue", Text("ProceedText"));
        // The analytics log must record tutorial 1 reaching step 8 with status done.
        Assert.Contains("\"tutorial\":1,\"step\":8,\"status\":\"done\"", File.ReadAllText(Amplitude.LogPath));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void PartTwoKillsTheKingWithTwoStrikesThenGoesBackToTheMenu()
    {
        Boot();
        Do("press ButtonCancel");
        // Part two is started directly on the ScreensManager after the offer is turned down.
        Object.FindObjectOfType<ScreensManager>().StartSecondTutorial();
        Do("wait 1", "press TutorialPopup/ConfirmButton", "wait 10");
        Do("tap 7 4");
        // Neither 7 4 nor 2 5 offers a move or a reveal. Only 3 5 can move in this step.
        Assert.False(Shown("MoveButton") || Shown("RevealButton"));
        Do("tap 2 5");
        Assert.False(Shown("RevealButton"));
        Do("tap 3 5");
        Act("MoveButton", 4);
        Do("tap 7 4");
        Act("RevealButton", 4);
        Act("AttackButton1", 5);
        Do("tap 3 5");
        Act("HitKingButton", 5);
        Do("press EndTurnButtonGreen", "wait 10");
        Assert.Equal("The king is wounded", Text("TopTextLocalization"));

        // The finished steps' marks are gone: only this step's tile is marked.
        Do("press TutorialPopup/ConfirmButton", "wait 2");
        // A count of 1 means a single mark character is left on the drawn board.
        Assert.Equal(1, Marked());
        Do("tap 3 5", "tap 3 6");
        Act("MoveButton", 4);
        Act("KillKingButton", 6);
        Assert.Equal("Victory!", Text("TopTextLocalization"));
        Do("press TutorialPopup/ConfirmButton", "wait 4");
        Assert.Equal("The king is dead", Text("AssassinResultDetailText"));
        Assert.Equal("Knights lost\n1/7", Text("KnightsLost"));
        // Proceeding from the results screen returns to the main menu.
        Do("press ProceedButton", "wait 2");
        Assert.True(Shown("MainMenu"));
        Assert.Empty(EngineLoop.Errors);
    }
}
