/*
 * Boots the game on a fresh profile with the first-launch flag cleared and waits for the gameplay
 * scene before sending device commands. Each test then checks which named objects exist. Back
 * closes the more-games popup without opening the quit popup, and the profile button, with no
 * account, opens the connection screen, which back closes. The more-games test also reads the
 * analytics log file for the screen and context entries.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// The main menu's screens in the scene as the start builds it, past the first-launch tutorial offer.
public class MenuTests
{
    static Device StartMenu()
    {
        GameHost.Boot(Path.Combine(Path.GetTempPath(), "menu-tests-" + System.Guid.NewGuid().ToString("N")));
        PlayerPrefs.SetInt("is_first_launch", 0);
        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 5));
        // An extra half second lets the menu finish building after the scene becomes active.
        EngineLoop.RunFor(0.5f);
        return new Device();
    }

    [Fact]
    public void BackClosesTheMoreGamesPopupNotTheMenuAndItsScreensReachAnalytics()
    {
        Device device = StartMenu();
        Assert.Equal("ok", device.Execute("press MoreGamesButton"));
        Assert.NotNull(GameObject.Find("MoreGamesPopup"));

        device.Execute("back");
        Assert.Null(GameObject.Find("MoreGamesPopup"));
        Assert.Null(GameObject.Find("QuitPopup"));
        Assert.NotNull(GameObject.Find("MainMenuContent"));
        // The entries are matched as raw JSON fragments, so a change in key names or formatting in
        // the log fails this test.
        string log = File.ReadAllText(Amplitude.LogPath);
        Assert.Contains("\"screen_current\":\"more_games\",", log);
        Assert.Contains("\"context\":\"more_games\"", log);
    }

    [Fact]
    public void ProfileWithoutAccountOpensTheConnectionScreenAndBackReturnsToTheMenu()
    {
        Device device = StartMenu();
        device.Execute("press ProfileButton");
        Assert.NotNull(GameObject.Find("LoginOrEmailInput"));
        Assert.Null(GameObject.Find("MainMenuContent"));

        device.Execute("back");
        Assert.Null(GameObject.Find("ConnectionScreen"));
        Assert.NotNull(GameObject.Find("MainMenuContent"));
    }
}
