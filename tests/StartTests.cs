/*
 * Boots the game on a fresh or reused save profile and drives it through a Device with text
 * commands, then checks the active scene, visible objects, saved preferences and the analytics
 * log. Booting one profile twice is how a test sees what the first start kept.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

// The engine's statics (objects, clock, PlayerPrefs) are one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The start as the README runs it: the splash, the analytics boot event, the Gameplay scene and the main menu.
public class StartTests
{
    /// <summary>
    /// A new GUID on each call gives every test an empty profile, so no saved state carries over
    /// between tests.
    /// </summary>
    static string NewProfile() => Path.Combine(Path.GetTempPath(), "start-tests-" + System.Guid.NewGuid().ToString("N"));

    static Device BootToMenu(string profile)
    {
        GameHost.Boot(profile);
        // The test fails unless Gameplay becomes active within the limit of 5. The engine then
        // runs 0.5 more before the Device is created.
        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 5));
        EngineLoop.RunFor(0.5f);
        return new Device();
    }

    static void Do(Device device, params string[] commands)
    {
        foreach (string command in commands)
        {
            string result = device.Execute(command);
            // The failing command goes into the message, so a broken step in a long chain can be
            // found.
            Assert.False(result.StartsWith("error"), command + ": " + result);
        }
    }

    static bool Shown(string name) => GameObject.Find(name) != null;

    [Fact]
    public void SplashLogsTheAppBootEventAfterTwoSecondsThenActivatesGameplay()
    {
        GameHost.Boot(NewProfile());
        Assert.Equal(GameHost.SplashSceneName, EngineLoop.ActiveScene);
        EngineLoop.RunFor(1.5f);
        // At 1.5 the splash is still active and no analytics log exists yet.
        Assert.Equal(GameHost.SplashSceneName, EngineLoop.ActiveScene);
        Assert.False(File.Exists(Amplitude.LogPath));

        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 2));
        Assert.Contains("\"event\":\"APP_BOOT\"", File.ReadAllText(Amplitude.LogPath));
        Assert.Empty(EngineLoop.Errors);
    }

    [Fact]
    public void OnlyTheFirstStartOffersTheTutorial()
    {
        string profile = NewProfile();
        BootToMenu(profile);
        // The first boot offers the tutorial. The second boot on the same profile shows no popup
        // and goes straight to the practice button.
        Assert.Equal("Play tutorial", GameObject.Find("ButtonOkCaption").GetComponent<Text>().text);
        BootToMenu(profile);
        Assert.False(Shown("GenericPopup"));
        Assert.True(Shown("PracticeButton"));
    }

    [Fact]
    public void MenuSettingsAreKeptAndBackClosesTheTopScreenThenAsksToQuit()
    {
        string profile = NewProfile();
        Device device = BootToMenu(profile);
        // ButtonCancel turns down the first-start offer before music is switched off and French is
        // chosen.
        Do(device, "press ButtonCancel", "press MenuSettingsButton", "press MusicToggle", "press FrLangToggle", "press CreditsButton");
        Assert.True(Shown("CreditsHeader"));
        // Each back closes the top screen. Only a back with nothing open shows the quit question.
        Do(device, "back", "press MenuSettingsButton", "back");
        Assert.False(Shown("SettingsPopup"));
        Assert.False(Shown("QuitMessage"));
        Do(device, "back");
        Assert.True(Shown("QuitMessage"));
        Do(device, "press QuitYesButton");
        Assert.True(EngineLoop.QuitRequested);

        // Rebooting the same profile checks that the toggles were saved and that French is applied
        // to the menu text.
        BootToMenu(profile);
        Assert.False(AudioManager.instance.MusicEnable);
        Assert.True(AudioManager.instance.SfxEnable);
        Assert.Equal("French", PlayerPrefs.GetString("language", ""));
        Assert.Equal("Entraînement", GameObject.Find("PracticeButton").GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void ScreensAndAMatchFromStartToCapitulationAreRecorded()
    {
        Device device = BootToMenu(NewProfile());
        Do(device, "press ButtonCancel", "press PracticeButton", "press StartButton", "wait 6",
            "press SettingsButton", "press CapitulateButton", "press CapitulateYesButton");
        Assert.True(Shown("PracticeButton"));
        string log = File.ReadAllText(Amplitude.LogPath);
        // The fragments are matched as exact text, so key order and the null user id matter as
        // well as the values.
        foreach (string expected in new[] { "\"screen_current\":\"game_setup\"", "\"screen_current\":\"hud\"",
            "\"event\":\"MATCH_START\",\"user_id\":null,\"out_of_session\":false,\"properties\":{\"map_id\":\"Calamity Market\",\"mode\":\"Single\"",
            "\"session_end_reason\":\"QuitInGame\"", "\"screen_previous\":\"settings_ingame\",\"screen_current\":\"main_menu\"" })
            Assert.Contains(expected, log);
        Assert.Empty(EngineLoop.Errors);
    }
}
