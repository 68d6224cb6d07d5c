/*
 * Tracks the player's point balance and turns it into on-screen text, tooltips and popups. When
 * points change, AnimateDisplayedPoints eases displayedPointsValue toward currentPoints each frame
 * and rewrites the label only when the shown whole number changes.
 * UpdatePurchaseButtonInteractabilityStates should follow any balance change: it works out again
 * which buttons are affordable and re-renders whichever tooltip is hovered, so cost colours match
 * the new balance. The hovered* fields record which element owns the shared purchase tooltip, and
 * each exit handler hides it only while its own element is still the owner. Focus action rewards
 * come from the summed production of all active units and purchased MiniUnits.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// PurchaseButtonAreaController
/// 購入ボタンエリアに置かれたスクリプト。
/// ポイント増加処理、購入ボタンによる購入成功判定、ユニット生成処理を受け持つ。
/// </summary>
public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// Counts W key presses, one per frame at most, and reveals the developer doubling button once
    /// the count reaches developerDoublePointButtonUnlockWPressCount. The counter is never reset
    /// here, so presses add up across the whole session.
    /// </summary>
    private void ProcessDeveloperDoublePointButtonUnlockInput()
    {
        // The guards run in this order, so presses made while the feature is off, after unlocking,
        // without a button reference or without a keyboard are not counted.
        if (!enableDeveloperDoublePointButtonFeature)
        {
            return;
        }

        if (isDeveloperDoublePointButtonUnlocked)
        {
            return;
        }

        if (developerDoublePointButton == null)
        {
            return;
        }

        if (UnityEngine.InputSystem.Keyboard.current == null)
        {
            return;
        }

        // wasPressedThisFrame is true only on the frame the key goes down, so holding W counts as
        // a single press.
        if (!UnityEngine.InputSystem.Keyboard.current.wKey.wasPressedThisFrame)
        {
            return;
        }

        developerDoublePointButtonCurrentWPressCount++;

        // Uses >= rather than ==, so the button still appears if the count passes the threshold,
        // for example when the threshold is 0 or lower.
        if (developerDoublePointButtonCurrentWPressCount >= developerDoublePointButtonUnlockWPressCount)
        {
            ShowDeveloperDoublePointButton();
        }
    }

    private void ShowDeveloperDoublePointButton()
    {
        // Setting the flag first makes later calls to the input method return early, so the button
        // is shown only once.
        isDeveloperDoublePointButtonUnlocked = true;

        if (developerDoublePointButton != null)
        {
            developerDoublePointButton.gameObject.SetActive(true);
        }

        Debug.Log("Dev x2 button shown.");
    }

    /// <summary>
    /// 開発者ボタンを押したときに呼ばれる。
    /// マナ、表示値、表示中のマナ/秒、購入ボタンの購入可否状態をまとめて更新する。
    /// </summary>
    private void OnClickDeveloperDoublePointButton()
    {
        if (!enableDeveloperDoublePointButtonFeature)
        {
            return;
        }

        // Doubles the balance; Math.Max keeps a negative balance from going further negative, so
        // it ends at 0 (for example -5 becomes 0, 12.5 becomes 25).
        currentPoints = Math.Max(0d, currentPoints * 2d);

        // Sets the displayed values straight to the new balance so the label jumps at once instead
        // of counting up through AnimateDisplayedPoints.
        displayedPointsValue = currentPoints;
        displayedPointsWhole = Math.Floor(currentPoints);

        UpdatePointText();
        // Doubling can make more purchases affordable, so button states and the hovered tooltip
        // are refreshed right away.
        UpdatePurchaseButtonInteractabilityStates();

        Debug.Log("Dev x2 pressed. Mana:      " + currentPoints);
    }

    /// <summary>
    /// ポイント状態をリセットする。
    /// </summary>
    private void ResetPointState()
    {
        // A negative startPoints is clamped to 0. The displayed value and whole part are synced to
        // the same number so the animation has nothing left to catch up.
        currentPoints = Math.Max(0d, startPoints);
        displayedPointsValue = currentPoints;
        displayedPointsWhole = Math.Floor(currentPoints);
        currentTotalPointProductionPerSecond = 0d;
        // Clears the timer along with the balance, so any interval counted on pointTimer starts
        // again from zero after a reset.
        pointTimer = 0f;
        UpdatePointText();
    }

    /// <summary>
    /// 稼働中のユニットと購入済み MiniUnit の毎秒生産量の合計を計算する。
    /// </summary>
    private double GetCurrentTotalPointProductionPerSecond()
    {
        // Sums per-second production over two sources: purchase-button units that
        // IsUnitActiveForGameplay accepts, and MiniUnits marked isPurchased. Each source is
        // clamped at 0 before adding, so one negative entry cannot lower the total. With no active
        // units and no purchased MiniUnits the result is 0.
        double total = 0d;

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData btn = purchaseButtonList[i];
            if (IsUnitActiveForGameplay(btn))
            {
                double unitProduction = GetUnitPointProductionPerSecond(btn);
                if (unitProduction < 0d)
                {
                    unitProduction = 0d;
                }

                total += unitProduction;
            }
        }

        // Unpurchased MiniUnits are skipped here, before their production is even looked up.
        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData mini = miniUnitList[i];
            if (!mini.isPurchased)
            {
                continue;
            }

            double miniProduction = GetMiniUnitPointProductionPerSecond(mini);
            if (miniProduction < 0d)
            {
                miniProduction = 0d;
            }

            total += miniProduction;
        }

        return total;
    }

    /// <summary>
    /// ポイント表示を更新する。
    /// 所持ポイントの下に毎秒の生産量を小さめの文字で表示する。
    /// 日本式単位を使って短縮表示する。
    /// </summary>
    private void UpdatePointText()
    {
        // The balance uses the floored whole value, so fractions never appear. The per-second
        // figure is floored as well inside FormatJapanesePointValue, so 2.7 per second shows as
        // "+2 / sec".
        string displayedPointsText = FormatJapanesePointValue(displayedPointsWhole);

        double displayedTotalPointPerSecond = GetDisplayedTotalPointPerSecond();
        string totalPointPerSecondText = FormatJapanesePointValue(displayedTotalPointPerSecond);

        // Wraps the per-second line in a rich-text size tag so it renders smaller than the balance
        // line above it.
        string pointPerSecondText = "<size=" + pointPerSecondFontSize + ">" + "+" + totalPointPerSecondText + " / sec" + "</size>";
        string displayedText =
            pointTextPrefix + displayedPointsText +
            "\n" +
            pointPerSecondText;

        // Either text component may be assigned; each one that exists gets the same string.
        if (pointTextTMP != null)
        {
            pointTextTMP.text = displayedText;
        }

        if (pointTextLegacy != null)
        {
            // Legacy Text shows the size tag as literal characters unless rich text is on, so the
            // flag is forced before assigning.
            pointTextLegacy.supportRichText = true;
            pointTextLegacy.text = displayedText;
        }
    }

    /// <summary>
    /// 表示中ポイントを目標値へ補間する（一気に増える見た目を防止）。
    /// 小数演算の微小誤差で末尾増えが2連発しないよう、整数境界では厳密停止する。
    /// </summary>
    private void AnimateDisplayedPoints()
    {
        // Tolerance for treating two doubles as equal, so tiny rounding gaps neither keep the
        // animation running nor cause a duplicate label update.
        const double epsilon = 0.0000001d;

        // Already at the target: only repairs the shown whole number if it drifted away from
        // floor(currentPoints), then stops. The label is not rewritten otherwise.
        if (Math.Abs(displayedPointsValue - currentPoints) <= epsilon)
        {
            // 浮動小数誤差で固着したときも、floor(currentPoints) へ再収束できるようにする。
            double expectedWhole = Math.Floor(currentPoints);
            if (Math.Abs(displayedPointsWhole - expectedWhole) > epsilon)
            {
                displayedPointsValue = currentPoints;
                displayedPointsWhole = expectedWhole;
                UpdatePointText();
            }

            return;
        }

        // Speed is chosen so the remaining gap would close in pointDisplayCatchUpTime seconds, but
        // never slower than pointDisplayMinSpeed. A catch-up time of 0 or less uses the gap itself
        // as the per-second speed. Example: gap 10, catch-up 0.5 s, minimum speed 5, deltaTime 0.1
        // gives max(5, 20) × 0.1 = 2 units this frame.
        double diff = Math.Abs(currentPoints - displayedPointsValue);
        double catchUpSpeed = pointDisplayCatchUpTime <= 0f ? diff : diff / pointDisplayCatchUpTime;
        double moveAmount = Math.Max(pointDisplayMinSpeed, catchUpSpeed) * Time.deltaTime;

        if (displayedPointsValue < currentPoints)
        {
            // Clamped to currentPoints so a large step cannot overshoot the target.
            displayedPointsValue = Math.Min(displayedPointsValue + moveAmount, currentPoints);
        }
        else
        {
            displayedPointsValue = Math.Max(displayedPointsValue - moveAmount, currentPoints);
        }

        // Rising values use Floor and falling values use Ceiling, so the shown number never
        // crosses past the target on its way. Example: falling from 97.4 toward 95 shows 98, not
        // 97.
        double nextWholeValue;
        if (displayedPointsValue < currentPoints)
        {
            nextWholeValue = Math.Floor(displayedPointsValue);
        }
        else
        {
            nextWholeValue = Math.Ceiling(displayedPointsValue);
        }

        // 目標値に僅差で接近した段階で丸め、目標値の整数部へ厳密一致させる。
        if (Math.Abs(displayedPointsValue - currentPoints) <= epsilon)
        {
            displayedPointsValue = currentPoints;
            nextWholeValue = Math.Floor(currentPoints);
        }

        // Rewrites the label only when the whole number changes, so frames that move only the
        // fractional part cost no text rebuild.
        if (Math.Abs(nextWholeValue - displayedPointsWhole) > epsilon)
        {
            displayedPointsWhole = nextWholeValue;
            UpdatePointText();
        }
    }

    /// <summary>
    /// Turns a point value into display text. NaN shows "0", infinities show "∞" or "-∞", finite
    /// negatives become 0, and fractions are always floored away.
    /// </summary>
    private string FormatJapanesePointValue(double value)
    {
        if (double.IsNaN(value))
        {
            return "0";
        }

        if (double.IsPositiveInfinity(value))
        {
            return "∞";
        }

        if (double.IsNegativeInfinity(value))
        {
            return "-∞";
        }

        double absolute = Math.Floor(Math.Max(0d, value));
        // Below 1e8 the full number is shown with thousands separators, for example 12345678.9
        // shows as "12,345,678".
        if (absolute < 1e8)
        {
            return absolute.ToString("#,0");
        }

        int unitIndex = 0;
        double divisor = 1e8;
        // From 1e8 upward the divisor grows by 10000 per step while the value is at least ten
        // thousand times the current divisor, stopping at the last suffix in JapaneseLargeUnits.
        // Example: 3.5e12 moves to index 1 with divisor 1e12, giving "3.5" plus
        // JapaneseLargeUnits[1]. Past the last suffix the leading part just gets larger.
        while (unitIndex + 1 < JapaneseLargeUnits.Length && absolute >= divisor * 10000d)
        {
            unitIndex++;
            divisor *= 10000d;
        }

        double compact = absolute / divisor;
        // Keeps up to four decimals and drops trailing zeros, so 1.23456 shows as "1.2346" and 2.0
        // shows as "2".
        string text = compact.ToString("#,0.####");
        return text + JapaneseLargeUnits[unitIndex];
    }

    private double GetPurchaseCost(PurchaseButtonData buttonData)
    {
        // A negative configured cost counts as 0, which makes that button affordable at any
        // balance that is not negative.
        return Math.Max(0d, buttonData.purchaseCost);
    }

    /// <summary>
    /// 指定購入ボタンが現在の所持ポイントで購入可能かを返す。
    /// </summary>
    private bool CanAffordPurchase(PurchaseButtonData buttonData)
    {
        return currentPoints >= GetPurchaseCost(buttonData);
    }

    /// <summary>
    /// 大本5種と MiniUnit の購入ボタンは、購入可否に応じて interactable を切り替える。
    /// MiniUnit 本体とレベルアップボタンは常に押せる状態を維持する。
    /// </summary>
    private void UpdatePurchaseButtonInteractabilityStates()
    {
        // Purchase buttons for the main units are enabled only when the current balance covers
        // their cost. Null button entries are skipped.
        foreach (KeyValuePair<PurchaseButtonData, Button> pair in purchaseButtonInstanceMap)
        {
            PurchaseButtonData buttonData = pair.Key;
            Button purchaseButton = pair.Value;

            if (purchaseButton == null)
            {
                continue;
            }

            purchaseButton.interactable = CanAffordPurchase(buttonData);
        }

        foreach (KeyValuePair<MiniUnitData, Button> pair in miniUnitPurchaseButtonInstanceMap)
        {
            MiniUnitData miniUnitData = pair.Key;
            Button miniUnitPurchaseButton = pair.Value;
            if (miniUnitPurchaseButton == null)
            {
                continue;
            }

            miniUnitPurchaseButton.interactable = CanAffordMiniUnitPurchase(miniUnitData);
        }

        // MiniUnit bodies and upgrade buttons are forced interactable whatever the balance is, so
        // clicks still reach their handlers even when the player cannot afford anything.
        foreach (KeyValuePair<MiniUnitData, Button> pair in miniUnitButtonInstanceMap)
        {
            Button miniUnitButton = pair.Value;
            if (miniUnitButton == null)
            {
                continue;
            }

            // MiniUnit 本体は常に押下可能にし、見た目も不透明に保つ。
            miniUnitButton.interactable = true;
            ForceMiniUnitButtonVisualOpaque(miniUnitButton);
        }

        foreach (KeyValuePair<MiniUnitData, Button> pair in miniUnitUpgradeButtonMap)
        {
            Button upgradeButton = pair.Value;
            if (upgradeButton == null)
            {
                continue;
            }

            // レベルアップボタン本体は常時押下可能にしておく。
            upgradeButton.interactable = true;
        }

        // 購入済み MiniUnit の次回レベルアップ価格表示を更新する。
        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData mini = miniUnitList[i];
            if (mini.isPurchased)
            {
                RefreshMiniUnitNextCostText(mini);
            }
        }

        // Re-renders the tooltip for the hovered element so its cost colour and figures match the
        // new balance. The chain checks main purchase buttons first and MiniUnit upgrade buttons
        // last, so only one tooltip is refreshed even if several hover fields are set.
        if (hoveredPurchaseButtonData != null)
        {
            ShowPurchaseTooltip(hoveredPurchaseButtonData);
        }
        else if (hoveredUnitButtonData != null)
        {
            ShowUnitButtonProductionTooltip(hoveredUnitButtonData);
        }
        else if (hoveredMiniUnitPurchaseButtonData != null)
        {
            ShowPurchaseTooltip(hoveredMiniUnitPurchaseButtonData);
        }
        else if (hoveredMiniUnitButtonData != null)
        {
            ShowMiniUnitBodyTooltip(hoveredMiniUnitButtonData);
        }
        else if (hoveredMiniUnitUpgradeButtonData != null)
        {
            ShowMiniUnitUpgradeTooltip(hoveredMiniUnitUpgradeButtonData);
        }

        RefreshFocusedUnitPermanentContractButton();
    }

    /// <summary>
    /// EventTrigger を追加して、UI 要素にマウスホバー時のイベントを追加する。
    /// ボタンのマウスホバー、離れたときなどのアクションに対してイベントを追加できる。
    /// </summary>
    private void AddEventTriggerListener(GameObject targetObject, EventTriggerType eventType, Action<BaseEventData> callbackAction)
    {
        // Reuses an existing EventTrigger instead of adding a second component. Each call appends
        // a new entry, so registering the same event twice makes the callback fire twice.
        EventTrigger eventTrigger = targetObject.GetComponent<EventTrigger>();
        if (eventTrigger == null)
        {
            eventTrigger = targetObject.AddComponent<EventTrigger>();
        }

        // Fills in a null triggers list before Add, which would otherwise throw.
        if (eventTrigger.triggers == null)
        {
            eventTrigger.triggers = new List<EventTrigger.Entry>();
        }

        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = eventType;
        entry.callback = new EventTrigger.TriggerEvent();
        // The lambda adapts the plain Action to the UnityEvent listener signature that
        // TriggerEvent expects.
        entry.callback.AddListener((eventData) =>
        {
            callbackAction(eventData);
        });

        eventTrigger.triggers.Add(entry);
    }

    /// <summary>
    /// ポインターが購入ボタンに入ったとき、そのボタンの価格表示を出す。
    /// </summary>
    private void OnPointerEnterPurchaseButton(PurchaseButtonData buttonData)
    {
        // Takes ownership of the tooltip. Other hover fields are left unchanged, but this field
        // comes first in the refresh chain, so it wins there.
        hoveredPurchaseButtonData = buttonData;
        ShowPurchaseTooltip(buttonData);
    }

    /// <summary>
    /// ポインターが購入ボタンから離れたときにヒントを消す。
    /// </summary>
    private void OnPointerExitPurchaseButton(PurchaseButtonData buttonData)
    {
        // Ignores an exit from a button that no longer owns the tooltip, so a late exit from the
        // old element does not hide the tooltip another element just showed.
        if (hoveredPurchaseButtonData != buttonData)
        {
            return;
        }

        hoveredPurchaseButtonData = null;
        HidePurchaseTooltip();
    }

    /// <summary>
    /// 文字列と数値を渡して共通のコスト表示へ統一する。
    /// </summary>
    private void ShowPurchaseTooltipByValues(string costLabel, double cost, bool canAfford, string description)
    {
        // Without a tooltip root nothing is shown, and the cost and description texts are not
        // touched either.
        if (purchaseTooltipRoot == null)
        {
            return;
        }

        purchaseTooltipRoot.SetActive(true);

        if (purchaseTooltipCostText != null)
        {
            // The cost goes through FormatJapanesePointValue, so it is floored. The colour marks
            // whether the player can pay it now.
            purchaseTooltipCostText.text = costLabel + FormatJapanesePointValue(cost);
            purchaseTooltipCostText.color = canAfford
                ? purchaseTooltipAffordableCostColor
                : purchaseTooltipUnaffordableCostColor;
        }

        if (purchaseTooltipDescriptionText != null)
        {
            purchaseTooltipDescriptionText.text = description;
        }
    }

    /// <summary>
    /// ラベル指定がない場合は Cost ラベルで表示する。
    /// </summary>
    private void ShowPurchaseTooltipByValues(double cost, bool canAfford, string description)
    {
        // Convenience overload that always uses "Cost" as the cost label.
        ShowPurchaseTooltipByValues("Cost", cost, canAfford, description);
    }

    /// <summary>
    /// 購入ボタン用ツールチップを表示する。
    /// </summary>
    private void ShowPurchaseTooltip(PurchaseButtonData buttonData)
    {
        if (buttonData == null)
        {
            return;
        }

        // Reads cost and affordability through the same helpers the interactable check uses, so
        // the tooltip colour and the button state agree.
        ShowPurchaseTooltipByValues(GetPurchaseCost(buttonData), CanAffordPurchase(buttonData), buttonData.purchaseDescription);
    }

    private void ShowPurchaseTooltip(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return;
        }

        // MiniUnit purchase buttons share the same tooltip layout but use the MiniUnit cost and
        // affordability checks.
        ShowPurchaseTooltipByValues(
            GetMiniUnitPurchaseCost(miniUnitData),
            CanAffordMiniUnitPurchase(miniUnitData),
            miniUnitData.purchaseDescription);
    }

    /// <summary>
    /// 指定レベルでの MiniUnit 1体ぶんの毎秒生産量を計算する。
    /// </summary>
    private double GetMiniUnitPointProductionPerSecondAtLevel(MiniUnitData miniUnitData, int level)
    {
        if (miniUnitData == null)
        {
            return 0d;
        }

        // Unpurchased MiniUnits produce 0 at every level, so their body tooltip shows 0 for both
        // current and next level and a gain of 0.
        if (!miniUnitData.isPurchased)
        {
            return 0d;
        }

        double baseProduction = Math.Max(0d, miniUnitData.basePointProductionPerSecond);
        // Production grows linearly with level and is scaled by the upgrade multiplier. Levels
        // below 1 count as 1. Example: base 2, level 3, multiplier 1.5 gives 2 × 3 × 1.5 = 9 per
        // second.
        int safeLevel = Mathf.Max(1, level);
        double upgradeMultiplier = GetMiniUnitUpgradeMultiplier(miniUnitData);

        return baseProduction * safeLevel * upgradeMultiplier;
    }

    /// <summary>
    /// MiniUnit のマウス上ツールチップ用文章（現在値とレベルアップ後表示値の差分を含む）。
    /// 増加量も必ず数値として表示する。
    /// </summary>
    private string GetMiniUnitBodyTooltipDescription(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return "";
        }

        // A stored level below 1 is treated as 1, so the preview compares level 1 with level 2.
        int currentLevel = Mathf.Max(1, miniUnitData.level);
        int nextLevel = currentLevel + 1;

        double currentDisplayedPointsPerSecond = GetMiniUnitPointProductionPerSecondAtLevel(miniUnitData, currentLevel);
        double nextDisplayedPointsPerSecond = GetMiniUnitPointProductionPerSecondAtLevel(miniUnitData, nextLevel);
        // Gain is the difference between the two level results, clamped at 0. Example: base 2 and
        // multiplier 1.5 give 9 at level 3 and 12 at level 4, so the gain is 3.
        double gainPerSecond = Math.Max(0d, nextDisplayedPointsPerSecond - currentDisplayedPointsPerSecond);

        return
            "Current" + FormatJapanesePointValue(currentDisplayedPointsPerSecond) + " /sec" + "\n" +
            "Lv Up:  " + FormatJapanesePointValue(nextDisplayedPointsPerSecond) + " /sec" +
            " (+   " + FormatJapanesePointValue(gainPerSecond) + " / sec" + "）";
    }


    /// <summary>
    /// MiniUnit本体上のマウスホバーで、現在値と +Lv の増加量をツールチップ表示する。
    /// </summary>
    private void ShowMiniUnitBodyTooltip(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return;
        }

        // Reuses the purchase tooltip, but with the level-up cost and level-up affordability
        // instead of the purchase cost.
        ShowPurchaseTooltipByValues(
            "Click:LvUp\nNeed ",
            GetMiniUnitLevelUpCost(miniUnitData),
            CanAffordMiniUnitLevelUp(miniUnitData),
            GetMiniUnitBodyTooltipDescription(miniUnitData));
    }

    /// <summary>
    /// 生産ユニット本体上のマウスホバーで、
    /// 毎秒の生産量（自動生産 + 自動クリック分）と自動クリック分の内訳を表示する。
    /// </summary>
    private void OnPointerEnterUnitButton(PurchaseButtonData unitData)
    {
        // Clears every other hover owner so the refresh chain in
        // UpdatePurchaseButtonInteractabilityStates shows this unit's tooltip and not an older
        // one.
        hoveredPurchaseButtonData = null;
        hoveredMiniUnitPurchaseButtonData = null;
        hoveredMiniUnitUpgradeButtonData = null;
        hoveredMiniUnitButtonData = null;
        hoveredUnitButtonData = unitData;
        ShowUnitButtonProductionTooltip(unitData);
    }

    private void OnPointerExitUnitButton(PurchaseButtonData unitData)
    {
        if (hoveredUnitButtonData != unitData)
        {
            return;
        }

        hoveredUnitButtonData = null;
        HidePurchaseTooltip();
    }

    /// <summary>
    /// Estimates auto-click income: for each displayed focus action with auto-click on that the
    /// unit's level allows, it adds the per-press reward divided by the auto-click interval.
    /// Inactive units give 0.
    /// </summary>
    private double GetUnitDisplayedAutoClickPointPerSecond(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return 0d;
        }

        if (!IsUnitActiveForGameplay(unitData))
        {
            return 0d;
        }

        double autoClickPointPerSecond = 0d;
        // The interval is floored at 0.01 seconds so a zero or negative setting cannot divide by
        // zero. Example: a reward of 7 every 0.5 s adds 14 per second.
        float autoClickInterval = Mathf.Max(0.01f, focusActionAutoClickInterval);
        for (int i = 0; i < unitData.focusActionButtons.Count; i++)
        {
            FocusActionButtonData actionData = GetDisplayedFocusActionButtonData(unitData.focusActionButtons[i]);
            if (actionData != null && actionData.isAutoClickModeEnabled && CanPressFocusActionButton(unitData, actionData))
            {
                double autoClickRewardPoints = GetFocusedActionButtonRewardPoints(unitData, actionData);
                autoClickPointPerSecond += autoClickRewardPoints / autoClickInterval;
            }
        }

        return autoClickPointPerSecond;
    }

    private double GetUnitDisplayedTotalPointPerSecond(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return 0d;
        }

        if (!IsUnitActiveForGameplay(unitData))
        {
            return 0d;
        }

        // The total adds time-based production to auto-click income.
        // GetCurrentTotalPointProductionPerSecond does not include the auto-click part.
        double timeBasedPointPerSecond = GetUnitPointProductionPerSecond(unitData);
        double autoClickPointPerSecond = GetUnitDisplayedAutoClickPointPerSecond(unitData);
        return timeBasedPointPerSecond + autoClickPointPerSecond;
    }

    private void ShowUnitButtonProductionTooltip(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return;
        }

        double totalPointPerSecond = GetUnitDisplayedTotalPointPerSecond(unitData);
        double autoClickPointPerSecond = GetUnitDisplayedAutoClickPointPerSecond(unitData);

        // canAfford is always true here, so the figure always uses the affordable colour; it is a
        // production rate, not a price.
        ShowPurchaseTooltipByValues(
            "Per sec",
            totalPointPerSecond,
            true,
            "(Auto:     " +
            FormatJapanesePointValue(autoClickPointPerSecond) +
            " / sec" + "）");
    }

    /// <summary>
    /// MiniUnit本体のマウスホバー処理。
    /// 以前ホバーしていた要素のExit処理に左右されず、
    /// Enter された MiniUnit 本体のツールチップを優先表示する。
    /// </summary>
    private void OnPointerEnterMiniUnitButton(MiniUnitData miniUnitData)
    {
        // If the same MiniUnit's upgrade button currently owns the tooltip, entering the body
        // leaves that tooltip as it is.
        if (hoveredMiniUnitUpgradeButtonData == miniUnitData)
        {
            return;
        }

        // Clears every other hover owner so this MiniUnit body becomes the only tooltip source for
        // the refresh chain.
        hoveredPurchaseButtonData = null;
        hoveredMiniUnitPurchaseButtonData = null;
        hoveredMiniUnitUpgradeButtonData = null;
        hoveredMiniUnitButtonData = miniUnitData;
        hoveredUnitButtonData = null;
        ShowMiniUnitBodyTooltip(miniUnitData);
    }

    private void OnPointerExitMiniUnitButton(MiniUnitData miniUnitData)
    {
        if (hoveredMiniUnitButtonData != miniUnitData)
        {
            return;
        }

        hoveredMiniUnitButtonData = null;
        HidePurchaseTooltip();
    }

    /// <summary>
    /// 購入ボタン用ツールチップを非表示にする。
    /// </summary>
    private void HidePurchaseTooltip()
    {
        if (purchaseTooltipRoot == null)
        {
            return;
        }

        // Only deactivates the root; the text and colour stay and are overwritten the next time a
        // tooltip is shown.
        purchaseTooltipRoot.SetActive(false);
    }

    /// <summary>
    /// 指定アクションボタンを押したときに加算される報酬率（% / 毎秒）を取得する。
    /// </summary>
    private double GetFocusedActionButtonRewardPercent(PurchaseButtonData unitData, FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return 0d;
        }

        // Negative rates in the data are treated as 0. The fever rate replaces the normal one
        // while isFeverModeActive is set; the two are not added. A null unit always gets the
        // normal rate.
        double normalRewardPercent = Math.Max(0d, actionData.rewardPercentOfCurrentPointPerSecond);
        double feverDrainRewardPercent = Math.Max(0d, actionData.rewardPercentOfCurrentPointPerSecondDuringFeverDrain);

        if (unitData != null && unitData.isFeverModeActive)
        {
            return feverDrainRewardPercent;
        }

        return normalRewardPercent;
    }

    /// <summary>
    /// 指定アクションボタンを押したときに加算される実獲得マナ数を取得する。
    /// 計算: 現在の毎秒総生産量 × 報酬率（%）
    ///  - 端数は発生させない（floor で切り捨て）。
    ///  - 報酬率が 0 より大きければ、獲得数は必ず 1 以上になる。
    ///  - フィーバー中はフィーバー中報酬率を使う。
    /// </summary>
    private double GetFocusedActionButtonRewardPoints(PurchaseButtonData unitData, FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return 0d;
        }

        double rewardPercent = GetFocusedActionButtonRewardPercent(unitData, actionData);
        // A zero rate gives no reward at all; the minimum of 1 below applies only when the rate is
        // positive.
        if (rewardPercent <= 0d)
        {
            return 0d;
        }

        // The percentage applies to total production across all units, not just this one. Example:
        // 250 per second at 3% gives floor(7.5) = 7; at 0.1% it gives floor(0.25) = 0, which is
        // raised to 1.
        double baseRewardPoints = Math.Floor((GetCurrentTotalPointProductionPerSecond() * rewardPercent) / 100d);
        return Math.Max(1d, baseRewardPoints);
    }

    /// <summary>
    /// アクションボタンのマウス上ツールチップを表示する。
    /// </summary>
    private void OnPointerEnterFocusActionButton(FocusActionButtonData actionData)
    {
        // While the focused overlay's input is locked, hovering neither takes ownership nor shows
        // the tooltip.
        if (IsFocusedOverlayInputLocked())
        {
            return;
        }

        // Clears the swap-button hover state so only the focus action tooltip is active.
        hoveredSwapBaseActionData = null;
        hoveredSwapTargetData = null;
        hoveredSwapButtonWillRestoreOriginal = false;
        hoveredFocusActionButtonData = actionData;
        ShowFocusActionTooltip(actionData);
    }

    private void OnPointerExitFocusActionButton(FocusActionButtonData actionData)
    {
        // Like the other exit handlers, does nothing unless this action still owns the tooltip.
        if (hoveredFocusActionButtonData != actionData)
        {
            return;
        }

        hoveredFocusActionButtonData = null;
        HideFocusActionTooltip();
    }

    /// <summary>
    /// 報酬率表示用の文字列（小数点以下は最大 4 桁まで表示する）。
    /// 0 以下が渡された場合は "0" を返す。
    /// </summary>
    private string FormatPercentValue(double value)
    {
        // Negative values show as "0". At most four decimals are kept, so 2.50 shows as "2.5" and
        // 0.00004 shows as "0".
        double safe = Math.Max(0d, value);
        return safe.ToString("#,0.####");
    }

    /// <summary>
    /// マウスホバー中のアクションボタンに対するツールチップ文字列を組み立てる。
    /// 次回押下時に獲得予定のマナと報酬率を表示する。
    /// </summary>
    private string GetFocusActionTooltipMessage(FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return "";
        }

        // With auto-click enabled, the tooltip gives a fixed message instead of a reward preview.
        if (actionData.isAutoClickModeEnabled)
        {
            return "AUTO-clickoff";
        }

        if (currentFocusedUnitData == null)
        {
            return "+0 ";
        }

        // Rate and points both follow the focused unit's fever state, so the preview matches what
        // the next press would award.
        double rewardPercent = GetFocusedActionButtonRewardPercent(currentFocusedUnitData, actionData);
        double rewardPoints = GetFocusedActionButtonRewardPoints(currentFocusedUnitData, actionData);
        string pointText = FormatJapanesePointValue(rewardPoints);
        string percentText = FormatPercentValue(rewardPercent);
        string feverText = currentFocusedUnitData.isFeverModeActive ? "(Crest)  " : "";

        return pointText + "+ " + feverText + "(% units/sec of    " + percentText + "％）";
    }

    /// <summary>
    /// アクションボタンのマウス上ツールチップを表示する。
    /// </summary>
    private void ShowFocusActionTooltip(FocusActionButtonData actionData)
    {
        // A missing tooltip root disables this tooltip entirely, and the text is not updated
        // either.
        if (focusActionTooltipRoot == null)
        {
            return;
        }

        focusActionTooltipRoot.SetActive(true);

        if (focusActionTooltipText != null)
        {
            focusActionTooltipText.text = GetFocusActionTooltipMessage(actionData);
        }
    }

    /// <summary>
    /// アクションボタンのマウス上ツールチップを非表示にする。
    /// </summary>
    private void HideFocusActionTooltip()
    {
        if (focusActionTooltipRoot == null)
        {
            return;
        }

        focusActionTooltipRoot.SetActive(false);
    }

    /// <summary>
    /// 現在のポインター座標を取得する。
    /// </summary>
    private Vector2 GetCurrentPointerScreenPosition()
    {
        // Mouse position wins when a mouse exists; otherwise the primary touch is used. With
        // neither device, the screen origin (0, 0) is returned.
        if (Mouse.current != null)
        {
            return Mouse.current.position.ReadValue();
        }

        if (Touchscreen.current != null)
        {
            return Touchscreen.current.primaryTouch.position.ReadValue();
        }

        return Vector2.zero;
    }

    /// <summary>
    /// 演出ポップアップの親Canvasイベントカメラを返す。
    /// </summary>
    private Camera GetPopupLayerEventCamera()
    {
        if (focusActionRewardPopupLayer == null)
        {
            return null;
        }

        // Uses the nearest parent Canvas, which sets the camera used for converting screen points
        // to local points.
        Canvas rootCanvas = focusActionRewardPopupLayer.GetComponentInParent<Canvas>();
        if (rootCanvas == null)
        {
            return null;
        }

        // Screen Space Overlay canvases need a null camera for RectTransformUtility conversions;
        // other render modes use the canvas worldCamera.
        if (rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return rootCanvas.worldCamera;
    }

    /// <summary>
    /// LEVEL UP の文字ポップアップを画面座標へ表示する。
    /// </summary>
    private void ShowLevelUpPopupAtScreenPosition(Vector2 screenPosition)
    {
        if (focusActionRewardPopupLayer == null)
        {
            return;
        }

        if (focusActionRewardPopupPrefab == null)
        {
            return;
        }

        Vector2 localPoint;
        // If the screen point cannot be mapped onto the popup layer, no popup is created.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                focusActionRewardPopupLayer,
                screenPosition,
                GetPopupLayerEventCamera(),
                out localPoint))
        {
            return;
        }

        // The reward popup prefab is reused for level-up text, so size, auto-sizing, raycast and
        // overflow settings are overridden to suit this message. raycastTarget false keeps the
        // popup from blocking clicks under it.
        TextMeshProUGUI popupText = Instantiate(focusActionRewardPopupPrefab, focusActionRewardPopupLayer);
        popupText.text = levelUpPopupText;
        popupText.color = levelUpPopupTextColor;
        popupText.fontSize = levelUpPopupFontSize;
        popupText.enableAutoSizing = false;
        popupText.raycastTarget = false;
        popupText.overflowMode = TextOverflowModes.Overflow;

        RectTransform rect = popupText.rectTransform;
        // Centre anchors and pivot make anchoredPosition measured from the layer's centre, which
        // matches the local point returned by the conversion.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = localPoint + levelUpPopupSpawnOffset;
        rect.localScale = Vector3.one;

        StartCoroutine(PlayLevelUpPopupCoroutine(popupText));
    }

    /// <summary>
    /// Moves the popup up by levelUpPopupRiseDistance and fades its alpha to 0 at a linear rate,
    /// then destroys it. The duration is floored at 0.01 s.
    /// </summary>
    private IEnumerator PlayLevelUpPopupCoroutine(TextMeshProUGUI popupText)
    {
        if (popupText == null)
        {
            yield break;
        }

        RectTransform popupRect = popupText.rectTransform;
        Vector2 startPos = popupRect.anchoredPosition;
        Vector2 endPos = startPos + new Vector2(0f, levelUpPopupRiseDistance);
        // The fade starts from the configured colour rather than the popup's current colour.
        Color startColor = levelUpPopupTextColor;

        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, levelUpPopupDuration);

        while (elapsed < duration)
        {
            // Stops quietly if the popup was destroyed while the coroutine was still running.
            if (popupText == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;
            // Clamp01 keeps t at 1 on the last frame even when elapsed overshoots the duration, so
            // the popup ends exactly at endPos and fully transparent.
            float t = Mathf.Clamp01(elapsed / duration);

            popupRect.anchoredPosition = Vector2.Lerp(startPos, endPos, t);

            Color nextColor = startColor;
            nextColor.a = Mathf.Lerp(startColor.a, 0f, t);
            popupText.color = nextColor;

            yield return null;
        }

        // A popup destroyed earlier is skipped, so nothing is destroyed twice.
        if (popupText != null)
        {
            Destroy(popupText.gameObject);
        }
    }

    /// <summary>
    /// 獲得報酬のポップアップを演出用Textで表示する。
    /// </summary>
    private void ShowFocusActionRewardPopup(double rewardPoints, PointerEventData pointerEventData)
    {
        if (focusActionRewardPopupLayer == null)
        {
            return;
        }

        if (focusActionRewardPopupPrefab == null)
        {
            return;
        }

        // Needs the pointer event because the position and press camera come from the click
        // itself, not from GetPopupLayerEventCamera.
        if (pointerEventData == null)
        {
            return;
        }

        Vector2 localPoint;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                focusActionRewardPopupLayer,
                pointerEventData.position,
                pointerEventData.pressEventCamera,
                out localPoint))
        {
            return;
        }

        TextMeshProUGUI popupText = Instantiate(focusActionRewardPopupPrefab, focusActionRewardPopupLayer);
        // Shows the reward with a leading plus, floored and shortened the same way as the balance.
        popupText.text = "+" + FormatJapanesePointValue(rewardPoints);
        popupText.color = focusActionRewardPopupColor;

        RectTransform rect = popupText.rectTransform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = localPoint + focusActionRewardPopupSpawnOffset;
        rect.localScale = Vector3.one;

        StartCoroutine(PlayFocusActionRewardPopupCoroutine(popupText));
    }

    /// <summary>
    /// 指定のアクションボタンを押せる Unit レベルかを返す。
    /// </summary>
    private bool HasReachedRequiredUnitLevel(PurchaseButtonData unitData, int requiredLevel)
    {
        if (unitData == null)
        {
            return false;
        }

        // Required levels below 1 are treated as 1, so a unit at level 0 or below never qualifies.
        int safeRequiredLevel = Mathf.Max(1, requiredLevel);
        return unitData.level >= safeRequiredLevel;
    }

    private int GetFocusActionButtonRequiredLevel(FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return 1;
        }

        // Returns at least 1; a null action requires level 1.
        return Mathf.Max(1, actionData.requiredUnitLevel);
    }

    /// <summary>
    /// 指定のアクションボタンを押す事ができるかを判定する。
    /// </summary>
    private bool CanPressFocusActionButton(PurchaseButtonData unitData, FocusActionButtonData actionData)
    {
        if (unitData == null || actionData == null)
        {
            return false;
        }

        int requiredUnitLevel = GetFocusActionButtonRequiredLevel(actionData);
        // Checks only level. Auto-click income and the auto-click toggle both rely on this check.
        return unitData.level >= requiredUnitLevel;
    }

    /// <summary>
    /// 演出ポップアップ用Canvasローカル座標を求める。
    /// </summary>
    private bool TryGetFocusActionPopupLocalPoint(PointerEventData pointerEventData, out Vector2 localPoint)
    {
        // localPoint is set before the guards, so callers get (0, 0) whenever false is returned.
        localPoint = Vector2.zero;

        if (focusActionRewardPopupLayer == null)
        {
            return false;
        }

        if (pointerEventData == null)
        {
            return false;
        }

        // Uses the pointer's press camera, like the reward popup, so marks land where the click
        // happened.
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(
            focusActionRewardPopupLayer,
            pointerEventData.position,
            pointerEventData.pressEventCamera,
            out localPoint);
    }

    /// <summary>
    /// 自動クリックモード解放に必要な Unit レベルを返す。
    /// </summary>
    private int GetFocusActionAutoClickUnlockLevel(FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return 1;
        }

        // Values below 1 count as 1, and a null action returns 1.
        return Mathf.Max(1, actionData.autoClickUnlockUnitLevel);
    }

    /// <summary>
    /// 自動クリックモード切替ボタンを表示できる条件か確認する。
    /// - prefab が設定されている
    /// - アクションボタン可視性条件
    /// - 自動クリックモード解放レベル
    /// - 必要 Unit レベル
    /// いずれかを満たさない場合は false を返す。
    /// </summary>
    private bool CanShowFocusActionAutoClickModeButton(PurchaseButtonData unitData, FocusActionButtonData actionData)
    {
        if (unitData == null || actionData == null)
        {
            return false;
        }

        // The checks run from cheapest to most involved; any single failure hides the toggle.
        if (actionData.autoClickModeButtonPrefab == null)
        {
            return false;
        }

        if (!CanShowFocusActionButton(unitData, actionData))
        {
            return false;
        }

        // The unlock level and the press level are checked separately, so the toggle appears only
        // when the unit level meets both of them.
        if (unitData.level < GetFocusActionAutoClickUnlockLevel(actionData))
        {
            return false;
        }

        if (!CanPressFocusActionButton(unitData, actionData))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// 表示中のアクションボタンに対して変身ボタンを表示してよいかどうかを返す。
    /// </summary>
    private bool CanShowFocusActionSwapButtons(PurchaseButtonData unitData, FocusActionButtonData displayedActionData)
    {
        if (unitData == null || displayedActionData == null)
        {
            return false;
        }

        // Swap buttons follow the same visibility rule as the action button they belong to.
        return CanShowFocusActionButton(unitData, displayedActionData);
    }

    /// <summary>
    /// 必要な Unit レベルに達しておらずボタンを押せないときの
    /// 演出をまとめて表示する。
    /// </summary>
    private void ShowFocusActionInsufficientLevelFeedback(PointerEventData pointerEventData)
    {
        // Shows the mark first and then the text popup, at the same pointer position. Each one
        // skips itself on its own if its resources are missing.
        ShowFocusActionInsufficientLevelMark(pointerEventData);
        ShowFocusActionInsufficientLevelTextPopup(pointerEventData);
    }

    private void ShowFocusActionInsufficientLevelMark(PointerEventData pointerEventData)
    {
        if (focusActionRewardPopupLayer == null)
        {
            return;
        }

        // マークSpriteが未設定ならスキップする
        if (focusActionInsufficientLevelMarkSprite == null)
        {
            // Without a sprite no object is created at all.
            return;
        }

        Vector2 localPoint;
        if (!TryGetFocusActionPopupLocalPoint(pointerEventData, out localPoint))
        {
            return;
        }

        // 演出専用GameObjectを動的生成
        GameObject markObject = new GameObject(
            "FocusActionInsufficientLevelMark",
            typeof(RectTransform),
            typeof(Image));

        // worldPositionStays false keeps the new object's local values, so anchoredPosition below
        // is relative to the popup layer.
        markObject.transform.SetParent(focusActionRewardPopupLayer, false);

        Image markImage = markObject.GetComponent<Image>();
        markImage.sprite = focusActionInsufficientLevelMarkSprite;
        markImage.preserveAspect = true;
        // raycastTarget false lets clicks pass through the mark to the buttons under it.
        markImage.raycastTarget = false;
        markImage.color = focusActionInsufficientLevelMarkColor;

        RectTransform markRect = markImage.rectTransform;
        markRect.anchorMin = new Vector2(0.5f, 0.5f);
        markRect.anchorMax = new Vector2(0.5f, 0.5f);
        markRect.pivot = new Vector2(0.5f, 0.5f);
        markRect.anchoredPosition = localPoint;
        markRect.sizeDelta = focusActionInsufficientLevelMarkSizeDelta;
        markRect.localScale = Vector3.one;

        // The object is passed to this coroutine, which runs its animation after creation.
        StartCoroutine(PlayFocusActionInsufficientLevelMarkCoroutine(markImage));
    }
}
