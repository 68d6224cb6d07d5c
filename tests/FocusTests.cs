/*
 * Plays the focus-view features end to end: each test drives a Play through text commands such as
 * click, hover and wait, then reads the scene back through Text, Shown, Object, Refused and
 * TakeOutput. The private helpers at the bottom build shared starting states: Alpha bought and
 * focused, the gauge filled by waiting, and a whole fever run to Lv.2. They also turn widgets into
 * numbers: the gauge from the FeverGauge image, points from PointText, and popups from PopupLayer.
 * Each test owns its Play through using.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Jobs 7 to 13 (unit buttons, focus actions, auto-click, swap, fever, contract, permanent
/// contract) and the rules around them, played through the example's GamePlayScene.
/// </summary>
public class FocusTests
{
    [Fact]
    public void UnitButtonShowsLevelCountdownAndTooltipAndOpensFocusView()
    {
        using Play play = new Play().StartGame();
        // Buying Alpha spends the 10 start points, and its button then shows level 1 and a
        // three-minute contract countdown.
        play.Do("click AlphaShop");

        Assert.Equal("Lv.1", play.Text("AlphaUnit/UnitLevelText"));
        Assert.Equal("03:00", play.Text("AlphaUnit/ContractTimeText"));

        play.Do("wait 2", "hover AlphaUnit");

        Assert.Equal("02:58", play.Text("AlphaUnit/ContractTimeText"));
        Assert.Equal("Per sec1", play.Text("ShopTooltipCost"));
        Assert.False(play.Shown("Pat"));

        play.Do("leave AlphaUnit", "click AlphaUnit");

        Assert.False(play.Shown("ShopTooltip"));
        Assert.True(play.Shown("Pat"));
        Assert.Equal("Lv.1", play.Text("FocusedUnitLevel"));
    }

    [Fact]
    public void FocusActionPaysRewardWithPopupAndFillsGaugeButAboveUnitLevelShowsLowLevelMark()
    {
        using Play play = OpenAlpha();
        float fill = Fill(play);

        // Feed needs a higher level than Alpha's Lv.1, so it pays nothing, leaves the gauge alone
        // and shows the mark and a Low Lv popup.
        play.Do("click Feed");

        Assert.Equal("low_level_mark", play.Object("PopupLayer/FocusActionInsufficientLevelMark").GetComponent<Image>().sprite.name);
        Assert.Equal(new[] { "Low Lv" }, PopupTexts(play));
        Assert.Equal(fill, Fill(play));

        play.Do("wait 1");
        int points = Points(play);

        // The 10 start points went on Alpha; one second of its production came in, nothing from Feed.
        Assert.Equal(1, points);

        // The gauge is read again because it also rises with time: OpenAlphaWithFullGauge reaches
        // 1 after 20 s without any clicks.
        fill = Fill(play);
        play.TakeOutput();
        play.Do("click Pat");

        // Each Pat click plays its sound, shows a +1 popup and adds 0.05 to the gauge, which is
        // compared to 4 decimals.
        Assert.Contains("sound: pat volume 1", play.TakeOutput());
        Assert.Equal(new[] { "+1" }, PopupTexts(play));
        Assert.Equal(fill + 0.05f, Fill(play), 4);

        // 0.2 s is short of the next one-second production tick, so the only gain is Pat's reward
        // of 1.
        play.Do("wait 0.2", "hover Pat");

        Assert.Equal(points + 1, Points(play));
        Assert.StartsWith("1+ ", play.Text("ActionTooltipText"));
    }

    [Fact]
    public void AutoClickButtonTogglesPaymentEverySecondWithLoopSoundAndTooltip()
    {
        using Play play = OpenAlpha();
        play.Do("wait 1", "hover PatAuto");

        Assert.Equal("Pats by itself every second.", play.Text("ActionTooltipText"));

        play.TakeOutput();
        // Switching auto on starts the loop sound, swaps Pat's animator controller and adds Pat's
        // 1 / sec to Alpha's, for +2 / sec, so three seconds pay 6.
        play.Do("click PatAuto");

        Assert.Contains("sound: auto_loop volume 1", play.TakeOutput());
        Assert.Equal("ActionButtonLoop", play.Object("Pat").GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.Contains("+2 / sec", play.Text("PointText"));

        int points = Points(play);
        play.Do("wait 3");

        Assert.Equal(points + 6, Points(play));

        // Switching auto off restores the plain controller and +1 / sec, so three seconds pay 3.
        play.Do("click PatAuto");
        points = Points(play);
        play.Do("wait 3");

        Assert.Equal("ActionButton", play.Object("Pat").GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.Contains("+1 / sec", play.Text("PointText"));
        Assert.Equal(points + 3, Points(play));
    }

    [Fact]
    public void SwapButtonFromLevelTwoSwapsPatForCheerAndBack()
    {
        using Play play = OpenAlpha();

        // The swap button stays hidden at Lv.1 and appears once RunWholeFever brings Alpha to
        // Lv.2.
        Assert.False(play.Shown("PatSwap"));

        RunWholeFever(play);
        play.Do("hover PatSwap");

        Assert.Equal("Swap Pat for Cheer.", play.Text("ActionTooltipText"));

        play.Do("click PatSwap");

        Assert.True(play.Shown("Cheer"));
        Assert.False(play.Shown("Pat"));
        Assert.True(play.Shown("SwapEffectLayer/SwapEffect"));

        play.Do("hover PatSwap");

        Assert.Equal("Back to Pat.", play.Text("ActionTooltipText"));

        play.Do("click PatSwap");

        Assert.True(play.Shown("Pat"));
        Assert.False(play.Shown("Cheer"));
    }

    [Fact]
    public void FullGaugeStartsFeverThatDrainsWithSmokeAndFinishLevelsUnitUp()
    {
        using Play play = OpenAlphaWithFullGauge();

        Assert.False(play.Shown("Rush"));

        // One second in, the start button is gone, Rush and a smoke child have appeared, and the
        // gauge has drained from 1 to about 0.9, which means roughly ten seconds for the whole
        // drain.
        play.Do("click FeverStartButton", "wait 1");

        Assert.False(play.Shown("FeverStartButton"));
        Assert.True(play.Shown("Rush"));
        Assert.Contains("FocusedUnitFeverSmoke", ChildNames(play, "SmokeLayer"));
        Assert.InRange(Fill(play), 0.85f, 0.95f);
        Assert.EndsWith("is not interactable", play.Refused("click FeverFinishButton"));

        play.Do("wait 9");

        Assert.Equal(0f, Fill(play));
        Assert.Empty(ChildNames(play, "SmokeLayer"));

        play.TakeOutput();
        // The level-up lands 0.75 s after Finish, and the new level shows on the focus view, the
        // unit button and the facility level.
        play.Do("click FeverFinishButton", "wait 0.75");

        Assert.Contains("sound: fever_finish volume 1", play.TakeOutput());
        Assert.Equal(new[] { "Level UP!" }, PopupTexts(play));
        Assert.Equal("Alpha reached Lv.2!", play.Text("LevelMessage/MessageText"));
        Assert.True(play.Shown("Bonus"));
        Assert.False(play.Shown("Rush"));
        Assert.Equal("Lv.2", play.Text("FocusedUnitLevel"));
        Assert.Equal("Lv.2", play.Text("AlphaUnit/UnitLevelText"));
        Assert.Equal("Lv:   2", play.Text("FacilityLevelText"));
    }

    [Fact]
    public void ContractRunsOutShowsDoneAndReturnsUnitToShop()
    {
        using Play play = new Play().StartGame();
        // At 179.9 s into the 180 s contract, the 0.1 s left still shows as a whole second, 00:01.
        play.Do("click AlphaShop", "wait 179.9");

        Assert.Equal("00:01", play.Text("AlphaUnit/ContractTimeText"));

        // At 180 s the label reads Done!, ContractEnd is queued and the unit button refuses
        // clicks; 0.8 s later the shop button has replaced it.
        play.Do("wait 0.1");

        Assert.Equal("Done!", play.Text("AlphaUnit/ContractTimeText"));
        Assert.Contains("ContractEnd", play.Object("AlphaUnit").GetComponent<Animator>().PendingTriggers);
        Assert.EndsWith("is not interactable", play.Refused("click AlphaUnit"));

        play.Do("wait 0.8");

        Assert.True(play.Shown("AlphaShop"));
        Assert.False(play.Shown("AlphaUnit"));
    }

    [Fact]
    public void KeepBuysPermanentContractAndEndRefundsHalfItsCost()
    {
        using Play play = new Play().StartGame();
        // 20 s of Alpha's 1 / sec bring the points to 20, exactly the Keep price on the label.
        play.Do("click AlphaShop", "click AlphaUnit", "wait 20.5");

        Assert.Equal("Keep\n-20", play.Text("ContractLabel"));

        int points = Points(play);
        play.Do("click ContractButton", "wait 1.95");

        // Two seconds of Alpha's 1 / sec come in while the cost goes out.
        Assert.Equal(points - 20 + 2, Points(play));
        // A permanent contract hides the countdown, and the label now offers End for +10, half of
        // the 20 paid.
        Assert.False(play.Shown("AlphaUnit/ContractTimeText"));
        Assert.Equal("End!\n+10", play.Text("ContractLabel"));

        play.Do("wait 180");
        points = Points(play);

        Assert.True(play.Shown("AlphaUnit"));

        // End runs the same Done! sequence. After it, the 10 points come back and the unit returns
        // to the shop.
        play.Do("click ContractButton", "wait 0.5");

        Assert.Equal("Done!", play.Text("AlphaUnit/ContractTimeText"));

        play.Do("wait 2");

        Assert.Equal(points + 10, Points(play));
        Assert.True(play.Shown("AlphaShop"));
        Assert.False(play.Shown("AlphaUnit"));
    }

    [Fact]
    public void ActionRewardPercentIsFiveNormallyAndTenDuringFever()
    {
        using Play play = OpenAlphaWithFullGauge();
        play.Do("hover Pat");

        // The strings are compared exactly, padding included. During the fever the percent doubles
        // from 5 to 10 and Crest is added.
        Assert.Equal("1+ (% units/sec of    5％）", play.Text("ActionTooltipText"));

        play.Do("click FeverStartButton", "hover Pat");

        Assert.Equal("1+ (Crest)  (% units/sec of    10％）", play.Text("ActionTooltipText"));
    }

    [Fact]
    public void ClicksAtFullGaugePayButDoNotOverfillIt()
    {
        using Play play = OpenAlphaWithFullGauge();
        int points = Points(play);

        // Three clicks pay 1 each within 0.3 s, short of a production tick, while the gauge stays
        // at 1.
        play.Do("click Pat", "click Pat", "click Pat", "wait 0.3");

        Assert.Equal(1f, Fill(play));
        Assert.Equal(points + 3, Points(play));

        // The gauge is already empty and Finish is accepted before the 10 s that RunWholeFever
        // waits, so the clicks at full gauge did not lengthen the fever.
        play.Do("click FeverStartButton", "wait 9.95");

        Assert.Equal(0f, Fill(play));
        Assert.Null(play.Refused("click FeverFinishButton"));
    }

    [Fact]
    public void FeverFinishBonusActionShowsForThreeSeconds()
    {
        using Play play = OpenAlpha();
        // The Bonus action lasts 3 s after the level-up: it is still shown at 2.9 s and gone by
        // 3.1 s.
        RunWholeFever(play);
        play.Do("wait 2.9");

        Assert.True(play.Shown("Bonus"));

        play.Do("wait 0.2");

        Assert.False(play.Shown("Bonus"));
    }

    private static Play OpenAlpha()
    {
        return new Play().StartGame().Do("click AlphaShop", "click AlphaUnit");
    }

    /// <summary>
    /// Waits 20 s with no clicks so the gauge fills by time alone, and asserts that the fever can
    /// start before returning.
    /// </summary>
    private static Play OpenAlphaWithFullGauge()
    {
        Play play = OpenAlpha().Do("wait 20");
        Assert.Equal(1f, Fill(play));
        Assert.True(play.Shown("FeverStartButton"));
        return play;
    }

    /// <summary>
    /// From the open focus view: fills the gauge, runs the fever, and finishes it; ends on the frame
    /// the unit levels up.
    /// </summary>
    private static void RunWholeFever(Play play)
    {
        play.Do("wait 20", "click FeverStartButton", "wait 10", "click FeverFinishButton", "wait 0.75");
        Assert.Equal("Lv.2", play.Text("FocusedUnitLevel"));
    }

    private static float Fill(Play play)
    {
        return play.Object("FeverGauge").GetComponent<Image>().fillAmount;
    }

    /// <summary>
    /// Takes the number between the Points: prefix and the first newline. For example, Points:
    /// 15\n&lt;size=40&gt;... gives start 8 and length 2, which yields 15, and AllowThousands also
    /// accepts 1,234. A label without a newline gives a negative length and throws.
    /// </summary>
    private static int Points(Play play)
    {
        string text = play.Text("PointText");
        int start = "Points: ".Length;
        return int.Parse(text.Substring(start, text.IndexOf('\n') - start), NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only children with a TextMeshProUGUI count, so image marks on the same layer, such as the
    /// low-level mark, are skipped. The texts come in sibling order.
    /// </summary>
    private static List<string> PopupTexts(Play play)
    {
        List<string> texts = new List<string>();

        foreach (Transform child in Children(play, "PopupLayer"))
        {
            TextMeshProUGUI text = child.GetComponent<TextMeshProUGUI>();

            if (text != null)
            {
                texts.Add(text.text);
            }
        }

        return texts;
    }

    private static List<string> ChildNames(Play play, string name)
    {
        return Children(play, name).ConvertAll(child => child.gameObject.name);
    }

    private static List<Transform> Children(Play play, string name)
    {
        Transform parent = play.Object(name).transform;
        List<Transform> children = new List<Transform>();

        for (int i = 0; i < parent.childCount; i++)
        {
            children.Add(parent.GetChild(i));
        }

        return children;
    }
}
