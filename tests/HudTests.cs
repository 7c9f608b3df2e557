using System.IO;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

/// The texts of the screens as the start shows them.
public class HudTests
{
    [Fact]
    public void TextsFallBackToEnglishThenToTheKeyItself()
    {
        GameHost.Boot(Path.Combine(Path.GetTempPath(), "hud-tests-" + System.Guid.NewGuid().ToString("N")));
        Assert.True(GameHost.RunUntil(() => EngineLoop.ActiveScene == GameHost.GameplaySceneName, 5));
        EngineLoop.RunFor(0.5f);
        Text label = GameObject.Find("PlayerName").GetComponent<Text>();
        Assert.Equal("Not logged in", label.text);

        // A language without a table of its own shows the English texts.
        LocalizationManager.Instance.CurrentLanguage = "Portuguese";
        label.text = "";
        EngineLoop.RunFor(0.1f);
        Assert.Equal("Not logged in", label.text);
        // Player names are passed as keys.
        Assert.Equal("Player 7", LocalizationManager.Localize("Player 7"));
    }
}
