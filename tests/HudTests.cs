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
        Text caption = GameObject.Find("ButtonOkCaption").GetComponent<Text>();
        Assert.Equal("Play tutorial", caption.text);

        LocalizationManager.Instance.CurrentLanguage = "Italian";
        caption.text = "";
        EngineLoop.RunFor(0.1f);
        Assert.Equal("Play tutorial", caption.text);
        // Player names are passed as keys.
        Assert.Equal("Player 7", LocalizationManager.Localize("Player 7"));
        LocalizationManager.Instance.CurrentLanguage = "English";
    }
}
