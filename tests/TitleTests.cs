/*
 * Covers the title scene and the helpers on it: the start delay, the how-to pages, the release log
 * filter and the fit of the content to the window size.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TitleTests
{
    [Fact]
    public void StartPlaysItsSoundAndLoadsTheGameAQuarterSecondLater()
    {
        using Play play = new Play();

        play.Do("click StartButton");
        Assert.Contains("sound: start volume 1", play.TakeOutput());
        // The start button locks after one click, and the game scene loads 0.25 s later, so it has
        // not loaded by 0.1 s.
        Assert.Equal("StartButton is not interactable", play.Refused("click StartButton"));

        play.Do("wait 0.1");
        Assert.Equal("TitleScene", EnginePlayer.LoadedSceneName);
        play.Do("wait 0.15");
        Assert.Equal("GamePlayScene", EnginePlayer.LoadedSceneName);
        Assert.True(play.Shown("AlphaShop"));
    }

    [Fact]
    public void HowToTurnsItsPagesAndClosesAfterTheLastOrWarnsWithoutPages()
    {
        using Play play = new Play();
        Assert.Equal("HowToPage is not active", play.Refused("click HowToPage"));

        play.Do("click HowToButton");
        Assert.Equal("howto_1", play.Object("HowToPage").GetComponent<Image>().sprite.name);
        play.Do("click HowToPage");
        Assert.Equal("howto_2", play.Object("HowToPage").GetComponent<Image>().sprite.name);
        // With three page sprites, the click on the last page closes the view.
        play.Do("click HowToPage", "click HowToPage");
        Assert.False(play.Shown("HowToPage"));

        HowToScreenController howTo = play.Object("TitleCanvas").GetComponent<HowToScreenController>();
        // Emptying the private page list makes HowToButton warn and leave the view closed.
        SceneKit.Set(howTo, "howToPageSprites", new List<Sprite>());
        play.TakeOutput();
        play.Do("click HowToButton");
        Assert.Contains("warning: How-to missing.", play.TakeOutput());
        Assert.False(howTo.IsHowToOpen());
        Assert.False(play.Shown("HowToPage"));
    }

    [Fact]
    public void ReleaseLogHidesNormalLogsUnlessTheyAreSwitchedOn()
    {
        using Play play = new Play();
        play.TakeOutput();

        Debug.Log("normal log");
        Debug.LogWarning("warning log");
        string shown = play.TakeOutput();
        Assert.DoesNotContain("normal log", shown);
        Assert.Contains("warning log", shown);

        GameObject logs = new GameObject("Logs");
        // The field is set while the object is inactive, so it is already in place when the
        // component becomes active.
        logs.SetActive(false);
        SceneKit.Set(logs.AddComponent<ReleaseLogController>(), "showNormalLogsInReleaseBuild", true);
        logs.SetActive(true);
        Debug.Log("normal log");
        Assert.Contains("normal log", play.TakeOutput());
    }

    [Fact]
    public void FitKeepsTheContentAtItsSizeAndScalesItToTheWindow()
    {
        using Play play = new Play();
        RectTransform content = play.Object("TitleCanvas/Content").GetComponent<RectTransform>();

        // Fit keeps the content at 1280 x 720 and scales it by the smaller ratio: 1920 x 1200
        // gives min(1.5, 1.667) = 1.5, and 640 x 720 gives min(0.5, 1) = 0.5.
        play.Do("size 1920 1200");
        Assert.Equal(1.5f, content.localScale.x, 3);
        Assert.Equal(1.5f, content.localScale.y, 3);
        Assert.Equal(1280f, content.rect.width);
        Assert.Equal(720f, content.rect.height);

        play.Do("size 640 720");
        Assert.Equal(0.5f, content.localScale.x, 3);
    }
}
