using System;
using System.IO;
using UnityEngine;
using UnityEngine.Host;

/// <summary>
/// The host's part of what the Unity player does: registers the scenes of the build (the splash first, then
/// "Gameplay"), loads the first one and runs frames on the simulated clock.
/// </summary>
public static class GameHost
{
    public const string SplashSceneName = "Splash";
    public const string GameplaySceneName = "Gameplay";

    /// Starts the game on a profile folder (PlayerPrefs, logs, analytics), showing the splash scene. As a new run of
    /// the app, the texts take the language the profile keeps.
    public static void Boot(string profileFolder)
    {
        EngineLoop.Reset(Path.GetFullPath(profileFolder));
        Amplitude.Reset();
        typeof(LocalizationManager).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        EngineLoop.RegisterScene(SplashSceneName, BuildSplash);
        EngineLoop.RegisterScene(GameplaySceneName, GameplayScene.Build);
        EngineLoop.LoadScene(SplashSceneName);
    }

    static void BuildSplash()
    {
        new GameObject("Splash Camera", typeof(Camera)) { tag = "MainCamera" };
        new GameObject("SplashScreen", typeof(SplashScreen));
    }

    /// Runs frames until the condition holds or the time is up; tells whether it held.
    public static bool RunUntil(Func<bool> condition, float maxSeconds)
    {
        for (float t = 0; t < maxSeconds && !EngineLoop.QuitRequested; t += EngineLoop.FrameDelta)
        {
            if (condition()) return true;
            EngineLoop.RunFrame();
        }
        return condition();
    }
}
