using System.IO;
using UnityEngine.Host;
using Xunit;

/// The start as the README runs it: the splash, the analytics boot event, then the Gameplay scene.
public class StartTests
{
    [Fact]
    public void SplashLogsTheAppBootEventAfterTwoSecondsThenActivatesGameplay()
    {
        string profile = Path.Combine(Path.GetTempPath(), "start-tests-" + System.Guid.NewGuid().ToString("N"));
        GameHost.Boot(profile);
        Assert.Equal(GameHost.SplashSceneName, EngineLoop.ActiveScene);
        EngineLoop.RunFor(1.5f);
        Assert.Equal(GameHost.SplashSceneName, EngineLoop.ActiveScene);
        Assert.False(File.Exists(Amplitude.LogPath));

        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 2));
        Assert.Contains("\"event\":\"APP_BOOT\"", File.ReadAllText(Amplitude.LogPath));
        Assert.Empty(EngineLoop.Errors);
    }
}
