/*
 * Covers the in-game menu: opening and closing it, the volume slider, the autosave toggle, erasing
 * the save, and exit to the title. Restart or a new StartGame is used to see what was saved.
 */
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void MenuOpensAndCloses()
    {
        using Play play = new Play().StartGame();
        Assert.False(play.Shown("MenuRoot"));

        play.Do("click MenuButton");
        Assert.True(play.Shown("VolumeButton"));
        Assert.True(play.Shown("EraseButton"));

        play.Do("click CloseButton");
        Assert.False(play.Shown("MenuRoot"));
    }

    [Fact]
    public void VolumeSetsAtOnceIsStoredByBackAndRestoredAtTheNextStart()
    {
        using Play play = new Play().StartGame();
        play.Do("click MenuButton", "click VolumeButton");
        // The volume panel replaces the menu list while it is open.
        Assert.False(play.Shown("MenuList"));

        play.Do("slide VolumeSlider 0.3");
        Assert.Equal(0.3f, AudioListener.volume, 3);
        play.Do("click VolumeBack");
        Assert.True(play.Shown("MenuList"));
        // 0.8 is set but never confirmed with VolumeBack, so the next run still plays at the 0.3
        // that Back stored.
        play.Do("click VolumeButton", "slide VolumeSlider 0.8");
        Assert.Equal(0.8f, AudioListener.volume, 3);

        using Play again = play.Restart();
        again.StartGame().TakeOutput();
        Assert.Contains("sound: purchase volume 0.3", again.Do("click AlphaShop").TakeOutput());
    }

    [Fact]
    public void AutosaveToggleLabelSaysOnOrOff()
    {
        using Play play = new Play().StartGame();
        play.Do("click MenuButton");
        Assert.Equal("Autosave: ON ", play.Text("AutoSaveLabel"));

        play.Do("click AutoSaveButton");
        Assert.Equal("Autosave: OFF ", play.Text("AutoSaveLabel"));

        using Play again = play.Restart();
        again.StartGame().Do("click MenuButton");
        Assert.Equal("Autosave: OFF ", again.Text("AutoSaveLabel"));
    }

    [Fact]
    public void EraseUnlocksAfterFiveSecondsThenErasesTheSaveAndGoesToTheTitle()
    {
        using Play play = new Play().StartGame();
        // Exiting and starting again gives a saved game with Alpha, the state that the erase must
        // wipe.
        play.Do("click AlphaShop", "click MenuButton", "click ExitButton", "wait 0.1", "click StartButton", "wait 0.3");
        Assert.True(play.Shown("AlphaUnit"));

        play.Do("click MenuButton", "click EraseButton");
        Assert.Equal("Erase data?", play.Text("EraseMessage"));
        play.Do("click EraseCancel");
        Assert.True(play.Shown("MenuList"));
        Assert.False(play.Shown("ErasePanel"));

        // EraseOK stays locked for 5 s: it is refused at 4.8 s and accepted at 5.0 s.
        play.Do("click EraseButton", "wait 4.8");
        Assert.Equal("EraseOK is not interactable", play.Refused("click EraseOK"));
        play.Do("wait 0.2", "click EraseOK", "wait 0.1");
        Assert.Equal("TitleScene", EnginePlayer.LoadedSceneName);

        // After the erase, the title leads to a fresh game with Alpha back in the shop.
        play.StartGame();
        Assert.False(play.Shown("AlphaUnit"));
        Assert.True(play.Shown("AlphaShop"));
    }

    [Fact]
    public void ExitSavesAndGoesToTheTitle()
    {
        using Play play = new Play().StartGame();
        // Exit saves the 5 points earned in 5.5 s at 1 / sec before the title loads.
        play.Do("click AlphaShop", "wait 5.5", "click MenuButton", "click ExitButton", "wait 0.1");
        Assert.Equal("TitleScene", EnginePlayer.LoadedSceneName);

        play.StartGame();
        Assert.True(play.Shown("AlphaUnit"));
        Assert.StartsWith("Points: 5\n", play.Text("PointText"));
    }
}
