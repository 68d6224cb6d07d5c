/*
 * Checks the main loop through Play commands: production each second, the shop and its prices,
 * mini units and upgrades, facility level, the lucky and key bonuses, autosave, save on close, and
 * shop scrolling. Saves live in the prefs file at play.PrefsPath. Tests seed it through
 * PlayerPrefs before StartGame, open a second Play on the same path, or call Restart to see what a
 * later run of the program loads.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class GameTests
{
    /// <summary>
    /// A save with Alpha bought at level 2 and 100 s of contract left. It is stored under the
    /// game's save key before StartGame so that it gets loaded.
    /// </summary>
    private const string AlphaAtLevelTwo =
        "{\"currentPoints\":0,\"nextPurchaseOrder\":1,\"mainUnits\":[{\"buttonName\":\"Alpha\",\"isPurchased\":true,"
        + "\"purchaseOrder\":0,\"level\":2,\"currentContractRemainingSeconds\":100}]}";

    [Fact]
    public void OwnedUnitsAndMiniUnitsProduceEachSecond()
    {
        using Play play = new Play().StartGame();
        Assert.Equal("Points: 10\n<size=40>+0 / sec</size>", play.Text("PointText"));

        // Alpha costs 10, leaving 0, and 15 whole seconds at 1 / sec give 15.
        play.Do("click AlphaShop", "wait 15.5");
        Assert.Equal("Points: 15\n<size=40>+1 / sec</size>", play.Text("PointText"));

        // Helper costs 15, leaving 0, and three seconds at 2 / sec give 6.
        play.Do("click HelperShop", "wait 3");
        Assert.Equal("Points: 6\n<size=40>+2 / sec</size>", play.Text("PointText"));
    }

    [Fact]
    public void ShopShowsItsButtonsWithTooltipsAndSellsOnlyWhatIsAffordable()
    {
        using Play play = new Play().StartGame();
        Assert.False(play.Shown("BetaShop"));

        play.Do("hover AlphaShop");
        Assert.Equal("Cost10", play.Text("ShopTooltipCost"));
        Assert.Equal("Alpha makes 1 a second.", play.Text("ShopTooltipText"));
        play.Do("leave AlphaShop");
        Assert.False(play.Shown("ShopTooltip"));

        // 10 points are below Helper's 15, so its shop button refuses the click.
        Assert.Equal("HelperShop(Clone) is not interactable", play.Refused("click HelperShop"));
        play.TakeOutput();
        play.Do("click AlphaShop", "wait 1");
        Assert.Contains("sound: purchase volume 1", play.TakeOutput());
        Assert.False(play.Shown("AlphaShop"));
        Assert.True(play.Shown("UnitArea/AlphaUnit"));
        Assert.StartsWith("Points: 1\n", play.Text("PointText"));
    }

    [Fact]
    public void ShopButtonOfAUnitShowsOnceTheUnitItNeedsReachesItsLevel()
    {
        using Play play = new Play();
        PlayerPrefs.SetString("ClickerGameSaveData", AlphaAtLevelTwo);
        play.StartGame();

        Assert.Equal("Lv.2", play.Text("AlphaUnit/UnitLevelText"));
        Assert.True(play.Shown("BetaShop"));
    }

    [Fact]
    public void MiniUnitsLevelUpForARisingCostAndUpgradesDoubleTheirOutput()
    {
        using Play play = new Play().StartGame();
        play.Do("click AlphaShop", "wait 15.5", "hover HelperShop");
        Assert.Equal("Cost15", play.Text("ShopTooltipCost"));
        play.Do("click HelperShop");

        Assert.Equal("Lv.1", play.Text("MiniUnitLevelText"));
        Assert.Equal("Req:10", play.Text("MiniUnitNextCostText"));
        play.Do("click Helper");
        Assert.Equal("Lv.1", play.Text("MiniUnitLevelText"));

        play.Do("wait 5", "hover Helper");
        Assert.Equal("Click:LvUp\nNeed 10", play.Text("ShopTooltipCost"));
        // Five seconds at 2 / sec gave exactly 10. Each level raises the cost by 2 and the
        // helper's rate by 1.
        play.Do("click Helper");
        Assert.Equal("Lv.2", play.Text("MiniUnitLevelText"));
        Assert.Equal("Req:12", play.Text("MiniUnitNextCostText"));
        Assert.Equal("Level UP!", play.Text("PopupLayer/Popup"));

        // Four seconds at 3 / sec give 12 for the next level, making 1 + 3 = 4 / sec.
        play.Do("wait 4", "click Helper");
        Assert.Equal("Req:14", play.Text("MiniUnitNextCostText"));
        Assert.EndsWith("+4 / sec</size>", play.Text("PointText"));

        play.Do("wait 8", "hover HelperUpgrade");
        Assert.Equal("Cost30", play.Text("ShopTooltipCost"));
        Assert.Equal("Upgrade 1\nBetter tools.", play.Text("ShopTooltipText"));
        // Eight seconds at 4 / sec give 32, enough for the 30 upgrade. The upgrade doubles the
        // helper's 3 to 6, for 1 + 6 = 7 / sec.
        play.Do("click HelperUpgrade");
        Assert.EndsWith("+7 / sec</size>", play.Text("PointText"));
    }

    [Fact]
    public void FacilityLevelAndTitleFollowPurchasesAndLevelUps()
    {
        using Play play = new Play().StartGame();
        Assert.Equal("Lv:   0", play.Text("FacilityLevelText"));
        Assert.Equal("None ", play.Text("FacilityTitleText"));

        play.Do("click AlphaShop");
        Assert.Equal("Lv:   1", play.Text("FacilityLevelText"));
        Assert.Equal("Stall", play.Text("FacilityTitleText"));

        play.Do("wait 15.5", "click HelperShop", "wait 5", "click Helper");
        // Alpha's Lv.1 plus Helper's Lv.2 give 3, so the facility level adds up the unit levels.
        Assert.Equal("Lv:   3", play.Text("FacilityLevelText"));
        Assert.Equal("Shop", play.Text("FacilityTitleText"));
    }

    [Fact]
    public void LuckyButtonMultipliesThePointsAndExpiresWhenLeft()
    {
        using Play play = new Play().StartGame();
        GameObject taken = WaitForLuckyButton(play);

        play.Do("click LuckyButton");
        Assert.Equal("BONUS!", play.Text("PopupLayer/Popup"));
        Assert.StartsWith("Points: 12\n", play.Text("PointText"));
        play.Do("wait 1");
        Assert.True(taken == null);

        GameObject left = WaitForLuckyButton(play);
        // A button left unclicked outlives another 269 s but not 300.1 s. The click right after
        // its expiry finds a fresh button and takes the points from 12 to 14.
        play.Do("wait 269");
        Assert.False(left == null);
        play.Do("wait 31.1");
        Assert.True(left == null);
        Assert.StartsWith("Points: 14\n", play.Do("click LuckyButton").Text("PointText"));
    }

    private static GameObject WaitForLuckyButton(Play play)
    {
        // Waits at most 20 times 30 s, ten minutes in all, and stops after the first wait that
        // shows the button.
        for (int i = 0; i < 20 && !play.Shown("LuckyButton"); i++)
        {
            play.Do("wait 30");
        }

        return play.Object("LuckyButton");
    }

    [Fact]
    public void TenPressesOfWShowTheButtonThatDoublesThePoints()
    {
        using Play play = new Play().StartGame();

        for (int i = 0; i < 9; i++)
        {
            play.Do("key w");
        }

        // Nine presses leave the button hidden; the tenth shows it, and it doubles 10 to 20.
        Assert.False(play.Shown("DevX2Button"));
        play.Do("key w", "click DevX2Button");
        Assert.StartsWith("Points: 20\n", play.Text("PointText"));
    }

    [Fact]
    public void AutosaveSavesEveryMinuteWhileItIsOn()
    {
        using Play play = new Play().StartGame();
        Assert.Equal("Auto: ON ", play.Text("AutoSaveStatusText"));

        // Nothing is saved before 60 s: at 59 s the prefs file lacks the save key, and at 60 s it
        // holds it and shows Saved, which is hidden again 2.5 s later.
        play.Do("wait 59");
        Assert.False(File.Exists(play.PrefsPath) && File.ReadAllText(play.PrefsPath).Contains("ClickerGameSaveData"));
        play.Do("wait 1");
        Assert.Equal("Saved.       ", play.Text("AutoSaveMessageText"));
        Assert.Contains("ClickerGameSaveData", File.ReadAllText(play.PrefsPath));
        play.Do("wait 2.5");
        Assert.False(play.Shown("AutoSaveMessageText"));

        // With autosave switched off in the menu, another minute shows neither the status nor the
        // message.
        play.Do("click MenuButton", "click AutoSaveButton", "click CloseButton", "wait 60");
        Assert.False(play.Shown("AutoSaveStatusText"));
        Assert.False(play.Shown("AutoSaveMessageText"));
    }

    [Fact]
    public void AutosavedProgressComesBackInANewRunOfTheProgram()
    {
        using Play play = new Play().StartGame();
        play.Do("click AlphaShop", "wait 15.5", "click HelperShop", "wait 50");

        using Play again = new Play(play.PrefsPath);
        again.StartGame();
        Assert.True(again.Shown("AlphaUnit"));
        Assert.True(again.Shown("MiniUnitArea/Helper"));
        Assert.Equal("Points: 88\n<size=40>+2 / sec</size>", again.Text("PointText"));
    }

    [Fact]
    public void ClosingTheProgramSavesEvenWithAutosaveOff()
    {
        using Play play = new Play().StartGame();
        play.Do("click MenuButton", "click AutoSaveButton", "click CloseButton", "click AlphaShop", "wait 5.5");

        using Play again = play.Restart();
        again.StartGame();
        Assert.True(again.Shown("AlphaUnit"));
        Assert.StartsWith("Points: 5\n", again.Text("PointText"));
    }

    [Fact]
    public void DragAndScrollStartingOnAShopButtonScrollTheShop()
    {
        using Play play = new Play().StartGame();
        RectTransform list = play.Object("ShopList").GetComponent<RectTransform>();

        // Both gestures begin on shop buttons yet move the ShopList content, with the drag adding
        // its 50 to anchoredPosition.y.
        play.Do("drag AlphaShop 50");
        Assert.Equal(50f, list.anchoredPosition.y);
        play.Do("scroll HelperShop 2");
        Assert.Contains("ShopScroll scroll=10", play.Screen());
    }
}
