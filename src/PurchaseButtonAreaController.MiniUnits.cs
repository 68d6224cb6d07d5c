/*
 * Runs the mini-unit part of the purchase panel, where points are spent in three ways: buying a
 * mini unit from its purchase button, levelling it from its button in the mini unit area, and
 * buying per-second upgrades from a nested upgrade button. A purchase stamps an increasing
 * purchaseOrder, and RefreshMiniUnitButtons rebuilds the area from scratch in that order. The
 * rebuild also refills the dictionaries keyed by MiniUnitData that the text refreshes, the opaque
 * pass and the pointer check read later. Every click handler checks ownership and affordability,
 * subtracts the cost from currentPoints with a clamp at zero, changes the unit, then refreshes the
 * dependent UI. The hover handlers share the hovered* fields, and each enter handler here clears
 * the other kinds before recording its own unit.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// A null or already bought unit gets no purchase button. Otherwise only
    /// ShowCondition.GameStart returns true; Never and any other value fall through to false.
    /// </summary>
    private bool CanShowMiniUnitPurchaseButton(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return false;
        }

        if (miniUnitData.isPurchased)
        {
            return false;
        }

        switch (miniUnitData.showCondition)
        {
            case ShowCondition.GameStart:
                return true;

            case ShowCondition.Never:
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// A negative purchaseCost is clamped to 0, so a bad value makes the unit free rather than
    /// adding points on purchase. A null unit also costs 0.
    /// </summary>
    private double GetMiniUnitPurchaseCost(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return 0d;
        }

        return Math.Max(0d, miniUnitData.purchaseCost);
    }

    /// <summary>
    /// Compares against the clamped cost, so a unit priced below zero counts as affordable with any
    /// non-negative balance.
    /// </summary>
    private bool CanAffordMiniUnitPurchase(MiniUnitData miniUnitData)
    {
        return currentPoints >= GetMiniUnitPurchaseCost(miniUnitData);
    }

    /// <summary>
    /// Expects a non-null unit with purchaseButtonPrefab set, since both are dereferenced without
    /// checks. It instantiates the prefab under purchaseButtonArea, wires hover and click, and
    /// records the Button in miniUnitPurchaseButtonInstanceMap under the unit.
    /// </summary>
    private void CreateMiniUnitPurchaseButton(MiniUnitData miniUnitData)
    {
        GameObject miniUnitPurchaseButtonObject = Instantiate(
            miniUnitData.purchaseButtonPrefab,
            purchaseButtonArea
        );

        Button miniUnitPurchaseButton = miniUnitPurchaseButtonObject.GetComponent<Button>();
        // When the prefab has no Button, the instantiated object stays in the area but gets no
        // listeners and no map entry.
        if (miniUnitPurchaseButton == null)
        {
            Debug.LogWarning(miniUnitData.miniUnitName + " purchaseButtonPrefab has no Button component. ");
            return;
        }

        PurchaseButtonScrollDragForwarder miniUnitPurchaseButtonDragForwarder =
            miniUnitPurchaseButtonObject.GetComponent<PurchaseButtonScrollDragForwarder>();

        // Reuses a forwarder already on the prefab, or adds one, so that every purchase button
        // ends up pointed at purchaseButtonScrollRect.
        if (miniUnitPurchaseButtonDragForwarder == null)
        {
            miniUnitPurchaseButtonDragForwarder =
                miniUnitPurchaseButtonObject.AddComponent<PurchaseButtonScrollDragForwarder>();
        }

        miniUnitPurchaseButtonDragForwarder.SetTargetScrollRect(purchaseButtonScrollRect);

        // Interactability is only set here from the balance at creation time. Later changes depend
        // on callers such as UpdatePurchaseButtonInteractabilityStates.
        miniUnitPurchaseButton.interactable = CanAffordMiniUnitPurchase(miniUnitData);
        // Indexer assignment replaces any earlier entry for the same unit instead of throwing on a
        // duplicate key.
        miniUnitPurchaseButtonInstanceMap[miniUnitData] = miniUnitPurchaseButton;

        // Each delegate captures this call's miniUnitData, so every button's callbacks act on its
        // own unit.
        AddEventTriggerListener(
            miniUnitPurchaseButtonObject,
            EventTriggerType.PointerEnter,
            delegate (BaseEventData eventData)
            {
                OnPointerEnterMiniUnitPurchaseButton(miniUnitData);
            }
        );

        AddEventTriggerListener(
            miniUnitPurchaseButtonObject,
            EventTriggerType.PointerExit,
            delegate (BaseEventData eventData)
            {
                OnPointerExitMiniUnitPurchaseButton(miniUnitData);
            }
        );

        miniUnitPurchaseButton.onClick.AddListener(
            delegate ()
            {
                OnClickMiniUnitPurchaseButton(miniUnitData);
            }
        );
    }

    /// <summary>
    /// Clears the three other hovered fields before setting this one, so a hover recorded on a
    /// different kind of button cannot stay set alongside it.
    /// </summary>
    private void OnPointerEnterMiniUnitPurchaseButton(MiniUnitData miniUnitData)
    {
        hoveredPurchaseButtonData = null;
        hoveredMiniUnitButtonData = null;
        hoveredMiniUnitUpgradeButtonData = null;
        hoveredMiniUnitPurchaseButtonData = miniUnitData;

        ShowPurchaseTooltip(miniUnitData);
    }

    /// <summary>
    /// Exits for a unit that is no longer the hovered one are ignored. If another button's enter
    /// already replaced the hover, that button's tooltip is therefore not hidden.
    /// </summary>
    private void OnPointerExitMiniUnitPurchaseButton(MiniUnitData miniUnitData)
    {
        if (hoveredMiniUnitPurchaseButtonData != miniUnitData)
        {
            return;
        }

        hoveredMiniUnitPurchaseButtonData = null;
        HidePurchaseTooltip();
    }

    /// <summary>
    /// Runs before isPurchased is set. Whatever level and upgrade count the data held beforehand
    /// are overwritten, so production and costs start from level 1 with multiplier 1.
    /// </summary>
    private void PrepareMiniUnitForPurchase(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return;
        }

        // 購入時点でミニユニットは Lv1 かつ強化0段階の状態から始める。
        // ここで必要なミニユニット初期化だけを行う。
        miniUnitData.level = 1;
        miniUnitData.currentUpgradeCount = 0;
    }

    /// <summary>
    /// The guards repeat the button's own state checks, because interactability may be stale by the
    /// time of the click. After that the order is: charge, reset, mark purchased, assign order,
    /// refresh.
    /// </summary>
    private void OnClickMiniUnitPurchaseButton(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return;
        }

        if (miniUnitData.isPurchased)
        {
            return;
        }

        if (!CanAffordMiniUnitPurchase(miniUnitData))
        {
            return;
        }

        // The affordability check means the subtraction should not go negative. The clamp still
        // pins the balance at zero if it ever does.
        currentPoints -= GetMiniUnitPurchaseCost(miniUnitData);
        currentPoints = Math.Max(0d, currentPoints);

        PrepareMiniUnitForPurchase(miniUnitData);

        miniUnitData.isPurchased = true;
        // The counter is read and then advanced, so each purchase gets a larger order than the one
        // before. Buying A and then B with the counter at 4 gives A 4 and B 5, and the sort in
        // RefreshMiniUnitButtons lists A first.
        miniUnitData.purchaseOrder = nextMiniUnitPurchaseOrder;
        nextMiniUnitPurchaseOrder += 1;

        PlayPurchaseSe();

        // These calls come after isPurchased and purchaseOrder are set, so any rebuild they
        // trigger already sees the unit as owned and in order.
        RefreshAllUI();
        UpdatePurchaseButtonInteractabilityStates();
        UpdatePointText();

        // The cost is recomputed for the log. It matches the amount charged, because
        // PrepareMiniUnitForPurchase does not touch purchaseCost.
        Debug.Log("Mini buy:Unit= " + miniUnitData.miniUnitName + " / Cost=" + GetMiniUnitPurchaseCost(miniUnitData));
    }

    // ==========
    // ミニユニットボタン
    // ==========

    public void RefreshMiniUnitButtons()
    {
        // The hover fields and all four maps are cleared before ClearChildren runs on
        // miniUnitArea. This drops references to buttons and labels that the rebuild replaces, and
        // the maps are then refilled only for purchased units.
        hoveredMiniUnitButtonData = null;
        hoveredMiniUnitUpgradeButtonData = null;

        miniUnitButtonInstanceMap.Clear();
        miniUnitLevelTextMap.Clear();
        miniUnitNextCostTextMap.Clear();
        miniUnitUpgradeButtonMap.Clear();

        ClearChildren(miniUnitArea);

        List<MiniUnitData> purchasedMiniUnitList = new List<MiniUnitData>();

        for (int i = 0; i < miniUnitList.Count; i++)
        {
            if (miniUnitList[i].isPurchased)
            {
                purchasedMiniUnitList.Add(miniUnitList[i]);
            }
        }

        // List.Sort is not stable, so units with equal purchaseOrder may swap places between
        // rebuilds. Orders 3, 1, 2 come out as 1, 2, 3.
        purchasedMiniUnitList.Sort(
            delegate (MiniUnitData a, MiniUnitData b)
            {
                return a.purchaseOrder.CompareTo(b.purchaseOrder);
            }
        );

        for (int i = 0; i < purchasedMiniUnitList.Count; i++)
        {
            CreateMiniUnitButton(purchasedMiniUnitList[i]);
        }
    }

    private void CreateMiniUnitButton(MiniUnitData miniUnitData)
    {
        // Without miniUnitArea nothing is created and a warning is logged. A null unit or missing
        // prefab returns silently instead.
        if (miniUnitArea == null)
        {
            Debug.LogWarning("miniUnitArea unset  ");
            return;
        }

        if (miniUnitData == null || miniUnitData.miniUnitButtonPrefab == null)
        {
            return;
        }

        GameObject miniUnitButtonObject = Instantiate(
            miniUnitData.miniUnitButtonPrefab,
            miniUnitArea
        );

        Button miniUnitButton = miniUnitButtonObject.GetComponent<Button>();
        if (miniUnitButton == null)
        {
            // The instantiated object stays under miniUnitArea but has no map entries, labels or
            // listeners.
            Debug.LogWarning(miniUnitData.miniUnitName + " miniUnitButtonPrefab has no Button.           ");
            return;
        }

        miniUnitButtonInstanceMap[miniUnitData] = miniUnitButton;

        // Each label is put into its map before its refresh call, because RefreshMiniUnitLevelText
        // and RefreshMiniUnitNextCostText return early when the map has no entry.
        TextMeshProUGUI miniUnitLevelText = GetOrCreateMiniUnitLevelText(miniUnitButtonObject);
        miniUnitLevelTextMap[miniUnitData] = miniUnitLevelText;
        RefreshMiniUnitLevelText(miniUnitData);

        TextMeshProUGUI miniUnitNextCostText = GetOrCreateMiniUnitNextCostText(miniUnitButtonObject);
        miniUnitNextCostTextMap[miniUnitData] = miniUnitNextCostText;
        RefreshMiniUnitNextCostText(miniUnitData);

        // ミニなので常に操作可能
        miniUnitButton.interactable = true;

        AddEventTriggerListener(
            miniUnitButtonObject,
            EventTriggerType.PointerEnter,
            delegate (BaseEventData eventData)
            {
                OnPointerEnterMiniUnitButton(miniUnitData);
            }
        );

        AddEventTriggerListener(
            miniUnitButtonObject,
            EventTriggerType.PointerExit,
            delegate (BaseEventData eventData)
            {
                OnPointerExitMiniUnitButton(miniUnitData);
            }
        );

        miniUnitButton.onClick.AddListener(
            delegate ()
            {
                OnClickMiniUnitButton(miniUnitData);
            }
        );

        DisableButtonDarkening(miniUnitButton);
        // The upgrade button must be created and entered in miniUnitUpgradeButtonMap before the
        // opaque pass below. That pass skips graphics inside registered upgrade buttons, so their
        // own look is left untouched.
        CreateMiniUnitUpgradeButton(miniUnitData, miniUnitButtonObject);

        // 通常ミニユニットボタン側の暗転Image/CanvasGroupを残さない
        ForceMiniUnitButtonVisualOpaque(miniUnitButton);
    }

    private void ForceAllMiniUnitButtonVisualsOpaque()
    {
        // Reapplies the opaque pass to every registered main button. Destroyed buttons compare
        // equal to null under Unity's overloaded equality and are skipped.
        foreach (KeyValuePair<MiniUnitData, Button> pair in miniUnitButtonInstanceMap)
        {
            Button miniUnitButton = pair.Value;

            if (miniUnitButton == null)
            {
                continue;
            }

            ForceMiniUnitButtonVisualOpaque(miniUnitButton);
        }
    }

    /// <summary>
    /// Only alpha is changed, and it is set to 1; RGB values are kept. The pass covers the target
    /// graphic and every CanvasGroup and Image under the button, except those inside any registered
    /// upgrade button.
    /// </summary>
    private void ForceMiniUnitButtonVisualOpaque(Button miniUnitButton)
    {
        if (miniUnitButton == null)
        {
            return;
        }

        // ボタンが持っていたGraphicの黒暗転を解消
        if (miniUnitButton.targetGraphic != null)
        {
            // Color is a struct, so it is copied, edited and assigned back. Editing the alpha
            // directly on the property result would not compile.
            Color normalGraphicColor = miniUnitButton.targetGraphic.color;
            normalGraphicColor.a = 1f;
            miniUnitButton.targetGraphic.color = normalGraphicColor;
        }

        // 配下にある暗転レイヤーらしいCanvasGroupとImageを元に戻す
        CanvasGroup[] canvasGroupList = miniUnitButton.GetComponentsInChildren<CanvasGroup>(true);
        // GetComponentsInChildren also returns components on the button's own GameObject. The true
        // argument includes inactive children, so hidden layers are reset as well.
        for (int i = 0; i < canvasGroupList.Length; i++)
        {
            if (canvasGroupList[i] == null)
            {
                continue;
            }

            // 強化ボタン側の明るさは絶対に触らない
            // 黒暗転処理に引っ張られて本体ボタンの明るさだけ変わる対策も兼ねる
            if (IsTransformInsideAnyMiniUnitUpgradeButton(canvasGroupList[i].transform))
            {
                continue;
            }

            canvasGroupList[i].alpha = 1f;
        }

        // Same exclusion as for the CanvasGroups, applied to every Image, including the target
        // graphic if it is an Image.
        Image[] imageList = miniUnitButton.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < imageList.Length; i++)
        {
            if (imageList[i] == null)
            {
                continue;
            }

            // 強化ボタン側の黒暗転Imageは絶対に触らない
            if (IsTransformInsideAnyMiniUnitUpgradeButton(imageList[i].transform))
            {
                continue;
            }

            Color imageColor = imageList[i].color;
            imageColor.a = 1f;
            imageList[i].color = imageColor;
        }
    }

    private bool IsTransformInsideAnyMiniUnitUpgradeButton(Transform targetTransform)
    {
        if (targetTransform == null)
        {
            return false;
        }

        foreach (KeyValuePair<MiniUnitData, Button> pair in miniUnitUpgradeButtonMap)
        {
            Button upgradeButton = pair.Value;

            if (upgradeButton == null)
            {
                continue;
            }

            if (targetTransform == upgradeButton.transform)
            {
                return true;
            }

            // IsChildOf matches at any nesting depth, so graphics several levels inside an upgrade
            // button are also excluded.
            if (targetTransform.IsChildOf(upgradeButton.transform))
            {
                return true;
            }
        }

        return false;
    }

    // ==========
    // ミニユニット強化ボタン
    // ==========

    private double GetMiniUnitUpgradeMultiplier(MiniUnitData miniUnitData)
    {
        // The multiplier is 2 to the power of the upgrade count. Three upgrades give 8, and a
        // negative count is clamped to 0, giving 1. A null unit also yields 1.
        if (miniUnitData == null)
        {
            return 1d;
        }

        int currentUpgradeCount = Mathf.Max(0, miniUnitData.currentUpgradeCount);
        return Math.Pow(2d, currentUpgradeCount);
    }

    private bool HasRemainingMiniUnitUpgrade(MiniUnitData miniUnitData)
    {
        // An upgrade remains while the count is below the number of steps. With 2 steps, upgrades
        // are available at counts 0 and 1 and none at 2. Unpurchased units never have one.
        if (miniUnitData == null)
        {
            return false;
        }

        if (!miniUnitData.isPurchased)
        {
            return false;
        }

        // Assumes upgradeSteps is non-null for any purchased unit.
        return miniUnitData.currentUpgradeCount < miniUnitData.upgradeSteps.Count;
    }

    private MiniUnitUpgradeStepData GetCurrentMiniUnitUpgradeStepData(MiniUnitData miniUnitData)
    {
        // The current count doubles as the index of the next step to buy. Count 0 returns
        // upgradeSteps[0], and a negative or exhausted count returns null.
        if (miniUnitData == null)
        {
            return null;
        }

        int currentUpgradeCount = miniUnitData.currentUpgradeCount;
        if (currentUpgradeCount < 0)
        {
            return null;
        }

        if (currentUpgradeCount >= miniUnitData.upgradeSteps.Count)
        {
            return null;
        }

        return miniUnitData.upgradeSteps[currentUpgradeCount];
    }

    private double GetMiniUnitUpgradeCost(MiniUnitData miniUnitData)
    {

        // With no step left the cost is 0, and a negative upgradeCost is clamped to 0.
        MiniUnitUpgradeStepData stepData = GetCurrentMiniUnitUpgradeStepData(miniUnitData);
        if (stepData == null)
        {
            return 0d;
        }

        return Math.Max(0d, stepData.upgradeCost);
    }

    private bool CanAffordMiniUnitUpgrade(MiniUnitData miniUnitData)
    {
        // Checks remaining upgrades first, so an exhausted unit is unaffordable even though its
        // cost reads 0.
        if (!HasRemainingMiniUnitUpgrade(miniUnitData))
        {
            return false;
        }

        return currentPoints >= GetMiniUnitUpgradeCost(miniUnitData);
    }

    private string GetMiniUnitUpgradeTooltipDescription(MiniUnitData miniUnitData)
    {
        // A non-null step implies a non-null unit, so reading currentUpgradeCount below is guarded
        // by this check.
        MiniUnitUpgradeStepData stepData = GetCurrentMiniUnitUpgradeStepData(miniUnitData);

        if (stepData == null)
        {
            return "";
        }

        // The title shows the upgrade about to be bought, one higher than the count. Count 0
        // yields "Upgrade 1".
        int nextUpgradeNumber = miniUnitData.currentUpgradeCount + 1;

        string result = "Upgrade " + nextUpgradeNumber.ToString();

        if (string.IsNullOrEmpty(stepData.upgradeDescription))
        {
            // The fallback line matches GetMiniUnitUpgradeMultiplier, which doubles production
            // with each step.
            return result + "\nMini unit per-sec x2 again.";
        }

        return result + "\n" + stepData.upgradeDescription;
    }

    private void ShowMiniUnitUpgradeTooltip(MiniUnitData miniUnitData)
    {
        // With no step left, the tooltip receives cost 0, canAfford false and an empty
        // description.
        if (miniUnitData == null)
        {
            return;
        }

        double upgradeCost = GetMiniUnitUpgradeCost(miniUnitData);
        bool canAfford = CanAffordMiniUnitUpgrade(miniUnitData);
        string description = GetMiniUnitUpgradeTooltipDescription(miniUnitData);

        ShowPurchaseTooltipByValues(upgradeCost, canAfford, description);
    }

    private void OnPointerEnterMiniUnitUpgradeButton(MiniUnitData miniUnitData)
    {
        // Mirrors the purchase-button enter handler: the other three hovered fields are cleared
        // and the upgrade field holds this unit.
        hoveredPurchaseButtonData = null;
        hoveredMiniUnitPurchaseButtonData = null;
        hoveredMiniUnitButtonData = null;
        hoveredMiniUnitUpgradeButtonData = miniUnitData;

        ShowMiniUnitUpgradeTooltip(miniUnitData);
    }

    private void OnPointerExitMiniUnitUpgradeButton(MiniUnitData miniUnitData)
    {
        // Clears any hovered field that points at this unit, and the tooltip is hidden even when
        // none matched. By contrast, the purchase-button exit returns early on a mismatch.
        if (hoveredMiniUnitUpgradeButtonData == miniUnitData)
        {
            hoveredMiniUnitUpgradeButtonData = null;
        }

        if (hoveredMiniUnitButtonData == miniUnitData)
        {
            hoveredMiniUnitButtonData = null;
        }

        if (hoveredMiniUnitPurchaseButtonData == miniUnitData)
        {
            hoveredMiniUnitPurchaseButtonData = null;
        }

        HidePurchaseTooltip();
    }

    private bool IsPointerOverMiniUnitButton(MiniUnitData miniUnitData)
    {
        // Hit-tests the main button's rect for this unit against Input.mousePosition. A missing
        // map entry, destroyed button or absent RectTransform yields false.
        if (miniUnitData == null)
        {
            return false;
        }

        Button miniUnitButton;

        if (!miniUnitButtonInstanceMap.TryGetValue(miniUnitData, out miniUnitButton))
        {
            return false;
        }

        if (miniUnitButton == null)
        {
            return false;
        }

        RectTransform miniUnitRectTransform = miniUnitButton.GetComponent<RectTransform>();
        if (miniUnitRectTransform == null)
        {
            return false;
        }

        Camera eventCamera = null;

        Canvas parentCanvas = miniUnitButton.GetComponentInParent<Canvas>();
        // RectTransformUtility expects a null camera for Screen Space Overlay canvases. Other
        // render modes use the canvas's worldCamera.
        if (parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            eventCamera = parentCanvas.worldCamera;
        }

        return RectTransformUtility.RectangleContainsScreenPoint(
            miniUnitRectTransform,
            Input.mousePosition,
            eventCamera
        );
    }

    private void CreateMiniUnitUpgradeButton(MiniUnitData miniUnitData, GameObject miniUnitButtonObject)
    {
        if (miniUnitData == null || miniUnitButtonObject == null)
        {
            return;
        }

        // No upgrade button is made once the steps are used up. Because upgrades rebuild the whole
        // area, the button disappears right after the last step is bought.
        if (!HasRemainingMiniUnitUpgrade(miniUnitData))
        {
            return;
        }

        if (miniUnitData.upgradeButtonPrefab == null)
        {
            Debug.LogWarning(miniUnitData.miniUnitName + " upgradeButtonPrefab not set. ");
            return;
        }

        GameObject upgradeButtonObject = Instantiate(
            miniUnitData.upgradeButtonPrefab,
            miniUnitButtonObject.transform
        );

        RectTransform upgradeRectTransform = upgradeButtonObject.GetComponent<RectTransform>();
        if (upgradeRectTransform != null)
        {
            // With anchors and pivot all at the centre, upgradeButtonOffset is measured from the
            // parent button's centre and sizeDelta equals the final size. An offset of (0, 40)
            // places it 40 units above the centre.
            upgradeRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            upgradeRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            upgradeRectTransform.pivot = new Vector2(0.5f, 0.5f);
            upgradeRectTransform.anchoredPosition = miniUnitData.upgradeButtonOffset;
            upgradeRectTransform.sizeDelta = miniUnitData.upgradeButtonSizeDelta;
            upgradeRectTransform.localScale = Vector3.one;
        }

        Button upgradeButton = upgradeButtonObject.GetComponent<Button>();
        if (upgradeButton == null)
        {
            Debug.LogWarning(miniUnitData.miniUnitName + " upgradeButtonPrefab has no Button component. ");
            return;
        }

        // Registration here is what lets the later opaque pass and
        // IsTransformInsideAnyMiniUnitUpgradeButton recognise this button's graphics.
        miniUnitUpgradeButtonMap[miniUnitData] = upgradeButton;

        // Kept interactable whatever the balance. Affordability is checked on click instead, and
        // the tooltip shows it through canAfford.
        upgradeButton.interactable = true;

        AddEventTriggerListener(
            upgradeButtonObject,
            EventTriggerType.PointerEnter,
            delegate (BaseEventData eventData)
            {
                OnPointerEnterMiniUnitUpgradeButton(miniUnitData);
            }
        );

        AddEventTriggerListener(
            upgradeButtonObject,
            EventTriggerType.PointerExit,
            delegate (BaseEventData eventData)
            {
                OnPointerExitMiniUnitUpgradeButton(miniUnitData);
            }
        );

        upgradeButton.onClick.AddListener(
            delegate ()
            {
                OnClickMiniUnitUpgradeButton(miniUnitData);
            }
        );

        DisableButtonDarkening(upgradeButton);
    }

    private void OnClickMiniUnitUpgradeButton(MiniUnitData miniUnitData)
    {
        // The cost is read before the count increments, so the charge is for the step being
        // bought.
        if (miniUnitData == null)
        {
            return;
        }

        if (!HasRemainingMiniUnitUpgrade(miniUnitData))
        {
            return;
        }

        if (!CanAffordMiniUnitUpgrade(miniUnitData))
        {
            return;
        }

        double usedCost = GetMiniUnitUpgradeCost(miniUnitData);

        currentPoints -= usedCost;
        currentPoints = Math.Max(0d, currentPoints);

        miniUnitData.currentUpgradeCount += 1;
        miniUnitData.currentUpgradeCount = Mathf.Max(0, miniUnitData.currentUpgradeCount);

        // The hover state and tooltip are cleared here because RefreshMiniUnitButtons clears the
        // hover fields and replaces the button under the pointer.
        hoveredMiniUnitUpgradeButtonData = null;
        HidePurchaseTooltip();

        // A full rebuild, rather than a text refresh, drops the upgrade button once steps run out
        // and recomputes the texts for the new state.
        RefreshMiniUnitButtons();
        UpdatePurchaseButtonInteractabilityStates();
        UpdatePointText();

        Debug.Log(
            "Mini upgrade:Unit=  " + miniUnitData.miniUnitName
            + " / UpgradeCount="
            + miniUnitData.currentUpgradeCount + " / Cost=" + usedCost
        );
    }

    // ==========
    // ミニユニット表示
    // ==========

    private TextMeshProUGUI GetOrCreateMiniUnitLevelText(GameObject buttonObject)
    {
        // Reuses a direct child named MiniUnitLevelText that has a TextMeshProUGUI, or creates
        // one; Transform.Find without a path searches direct children only. If such a child exists
        // without the component, a second object with the same name is added.
        if (buttonObject == null)
        {
            return null;
        }

        Transform existingLevelTextTransform = buttonObject.transform.Find("MiniUnitLevelText");

        TextMeshProUGUI levelText = null;

        if (existingLevelTextTransform != null)
        {
            levelText = existingLevelTextTransform.GetComponent<TextMeshProUGUI>();
        }

        if (levelText == null)
        {
            GameObject levelTextObject = new GameObject(
                "MiniUnitLevelText",
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );

            levelTextObject.transform.SetParent(buttonObject.transform, false);

            levelText = levelTextObject.GetComponent<TextMeshProUGUI>();
        }

        // Layout and style are reapplied on every call, so the controller's fields override
        // whatever a prefab-supplied label had.
        RectTransform levelTextRectTransform = levelText.rectTransform;

        // 中央基準で配置する
        levelTextRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        levelTextRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        levelTextRectTransform.pivot = new Vector2(0.5f, 0.5f);
        levelTextRectTransform.anchoredPosition = miniUnitLevelTextAnchoredPosition;
        levelTextRectTransform.sizeDelta = miniUnitLevelTextSizeDelta;
        levelTextRectTransform.localScale = Vector3.one;

        levelText.fontSize = miniUnitLevelTextFontSize;
        levelText.alignment = TextAlignmentOptions.Center;
        // Disabling raycastTarget keeps the label from intercepting pointer events meant for the
        // button beneath it.
        levelText.raycastTarget = false;
        levelText.enableWordWrapping = false;
        levelText.overflowMode = TextOverflowModes.Overflow;
        levelText.color = miniUnitLevelTextColor;

        if (miniUnitLevelTextFontAsset != null)
        {
            levelText.font = miniUnitLevelTextFontAsset;
        }

        return levelText;
    }

    private void RefreshMiniUnitLevelText(MiniUnitData miniUnitData)
    {
        // Needs a map entry from CreateMiniUnitButton. The level shown is at least 1, so level 0
        // is displayed as "Lv.1".
        TextMeshProUGUI levelText;

        if (!miniUnitLevelTextMap.TryGetValue(miniUnitData, out levelText))
        {
            return;
        }

        if (levelText == null || miniUnitData == null)
        {
            return;
        }

        levelText.gameObject.SetActive(true);
        levelText.color = miniUnitLevelTextColor;
        levelText.text = "Lv." + Mathf.Max(1, miniUnitData.level);
    }

    private TextMeshProUGUI GetOrCreateMiniUnitNextCostText(GameObject buttonObject)
    {
        // Same reuse-or-create pattern as the level label. Colour is left to
        // RefreshMiniUnitNextCostText, which sets it by affordability.
        if (buttonObject == null)
        {
            return null;
        }

        Transform existingCostTextTransform =
            buttonObject.transform.Find("MiniUnitNextCostText");

        TextMeshProUGUI costText = null;

        if (existingCostTextTransform != null)
        {
            costText = existingCostTextTransform.GetComponent<TextMeshProUGUI>();
        }

        if (costText == null)
        {
            GameObject costTextObject = new GameObject(
                "MiniUnitNextCostText",
                typeof(RectTransform),
                typeof(TextMeshProUGUI)
            );

            costTextObject.transform.SetParent(buttonObject.transform, false);

            costText = costTextObject.GetComponent<TextMeshProUGUI>();
        }

        RectTransform costTextRectTransform = costText.rectTransform;

        // 中央基準で配置する
        costTextRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        costTextRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        costTextRectTransform.pivot = new Vector2(0.5f, 0.5f);
        costTextRectTransform.anchoredPosition = miniUnitNextCostTextAnchoredPosition;
        costTextRectTransform.sizeDelta = miniUnitNextCostTextSizeDelta;
        costTextRectTransform.localScale = Vector3.one;

        costText.fontSize = miniUnitNextCostTextFontSize;
        costText.alignment = TextAlignmentOptions.Center;
        costText.raycastTarget = false;
        costText.enableWordWrapping = false;
        costText.overflowMode = TextOverflowModes.Overflow;

        if (miniUnitNextCostTextFontAsset != null)
        {
            costText.font = miniUnitNextCostTextFontAsset;
        }

        return costText;
    }

    private void RefreshMiniUnitNextCostText(MiniUnitData miniUnitData)
    {
        TextMeshProUGUI costText;

        // Shows the price of the next level with its prefix. The colour reflects affordability
        // only as of this call and changes only when the method runs again.
        if (!miniUnitNextCostTextMap.TryGetValue(miniUnitData, out costText))
        {
            return;
        }

        if (costText == null || miniUnitData == null)
        {
            return;
        }

        double costValue = GetMiniUnitLevelUpCost(miniUnitData);

        costText.gameObject.SetActive(true);
        costText.text = miniUnitNextCostTextPrefix + FormatJapanesePointValue(costValue);

        costText.color = CanAffordMiniUnitLevelUp(miniUnitData)
            ? miniUnitNextCostAffordableTextColor
            : miniUnitNextCostUnaffordableTextColor;
    }

    // ==========
    // ミニユニット レベルアップ計算
    // ==========

    private double GetMiniUnitPointProductionPerSecond(MiniUnitData miniUnitData)
    {
        // Production is base times level times 2 to the power of upgrades. Base 2, level 3 and 2
        // upgrades give 2 × 3 × 4 = 24. Unpurchased units produce 0, and negative bases and levels
        // below 1 are clamped.
        if (miniUnitData == null)
        {
            return 0d;
        }

        if (!miniUnitData.isPurchased)
        {
            return 0d;
        }

        double basePointProductionPerSecond =
            Math.Max(0d, miniUnitData.basePointProductionPerSecond);

        int currentLevel = Mathf.Max(1, miniUnitData.level);

        double upgradeMultiplier = GetMiniUnitUpgradeMultiplier(miniUnitData);

        return basePointProductionPerSecond * currentLevel * upgradeMultiplier;
    }

    private double GetMiniUnitLevelUpCost(MiniUnitData miniUnitData)
    {
        // The cost is ceil(initial × m^(level − 1)), so level 1 costs exactly the initial value.
        // With initial 10, m 1.15 and level 3: 10 × 1.3225 = 13.225, which rounds up to 14.
        if (miniUnitData == null)
        {
            return 0d;
        }

        double initialLevelUpCost = Math.Max(0d, miniUnitData.initialLevelUpCost);

        int currentLevel = Mathf.Max(1, miniUnitData.level);
        // Clamping the multiplier to at least 1 keeps costs from falling as the level rises.
        double multiplier = Math.Max(1d, miniUnitLevelUpCostMultiplier);

        double levelUpCost = initialLevelUpCost * Math.Pow(
            multiplier,
            Math.Max(0, currentLevel - 1)
        );

        return Math.Ceiling(levelUpCost);
    }

    private bool CanAffordMiniUnitLevelUp(MiniUnitData miniUnitData)
    {
        if (miniUnitData == null)
        {
            return false;
        }

        if (!miniUnitData.isPurchased)
        {
            return false;
        }

        return currentPoints >= GetMiniUnitLevelUpCost(miniUnitData);
    }

    private void OnClickMiniUnitButton(MiniUnitData miniUnitData)
    {
        // Guards, then charge, level up and refresh only this unit's labels. No rebuild happens,
        // so the button under the pointer survives the click.
        if (miniUnitData == null)
        {
            return;
        }

        if (!miniUnitData.isPurchased)
        {
            return;
        }

        if (!CanAffordMiniUnitLevelUp(miniUnitData))
        {
            return;
        }

        // The pointer position is read before any state changes, so the level-up popup appears
        // where the click landed.
        Vector2 clickScreenPosition = GetCurrentPointerScreenPosition();

        // The cost is taken before the level increments, so the click pays the current level's
        // price, matching the text shown beforehand.
        double usedCost = GetMiniUnitLevelUpCost(miniUnitData);

        currentPoints -= usedCost;
        currentPoints = Math.Max(0d, currentPoints);

        miniUnitData.level += 1;
        miniUnitData.level = Mathf.Max(1, miniUnitData.level);

        ShowLevelUpPopupAtScreenPosition(clickScreenPosition);

        // Only this unit's labels are refreshed here; the cost colours of other mini units are not
        // recomputed in this method.
        RefreshMiniUnitLevelText(miniUnitData);
        RefreshMiniUnitNextCostText(miniUnitData);
        UpdatePurchaseButtonInteractabilityStates();
        UpdatePointText();
        RefreshFacilityLevelDisplay();

        Debug.Log(
            "Mini LvUp:Unit=  " + miniUnitData.miniUnitName
            + " / Level=" + miniUnitData.level
            + " / Cost=" + usedCost
        );
    }

    private bool IsFocusedOverlayInputLocked()
    {
        // Input is locked exactly while isFeverFinishSequenceRunning is true.
        return isFeverFinishSequenceRunning;
    }

    private void RegisterFocusedOverlayButton(Button button)
    {
        // Appends without a duplicate check, so a button registered twice is visited twice.
        if (button == null)
        {
            return;
        }

        focusedOverlayButtonInstanceList.Add(button);
    }

    private void RefreshFocusedOverlayButtonInteractableStates()
    {
        // Overlay buttons follow the lock through interactable. Action canvas groups stay fully
        // visible and interactable but stop blocking raycasts while locked, so they remain drawn
        // yet receive no pointer events. Destroyed entries are skipped but never removed from the
        // lists.
        bool allowFocusedOverlayClick = !IsFocusedOverlayInputLocked();

        for (int i = 0; i < focusedOverlayButtonInstanceList.Count; i++)
        {
            if (focusedOverlayButtonInstanceList[i] != null)
            {
                focusedOverlayButtonInstanceList[i].interactable = allowFocusedOverlayClick;
            }
        }

        for (int i = 0; i < focusedActionButtonCanvasGroupList.Count; i++)
        {
            CanvasGroup canvasGroup = focusedActionButtonCanvasGroupList[i];

            if (canvasGroup == null)
            {
                continue;
            }

            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = allowFocusedOverlayClick;
        }
    }

    private void RegisterFocusedActionButtonCanvasGroup(CanvasGroup canvasGroup)
    {
        // Null is ignored; any non-null group is appended, including repeats.
        if (canvasGroup == null)
        {
            return;
        }

        focusedActionButtonCanvasGroupList.Add(canvasGroup);
    }


    private void TryShowUnitLevelReachedMessage(
        PurchaseButtonData unitData,
        int reachedLevel
    )
    {
        // Nothing is shown when no message matches the reached level, because the text comes back
        // empty.
        if (unitData == null)
        {
            return;
        }

        string messageText = GetUnitLevelReachedMessageText(unitData, reachedLevel);

        if (string.IsNullOrEmpty(messageText))
        {
            return;
        }

        ShowUnitLevelReachedMessage(messageText);
    }

    private string GetUnitLevelReachedMessageText(
        PurchaseButtonData unitData,
        int reachedLevel
    )
    {
        // Gathers every non-empty message whose target level, clamped to at least 1, equals
        // reachedLevel. The messages are kept in list order and joined with a blank line, so two
        // level-10 entries "A" and "B" yield "A\n\nB". A target of 0 matches level 1.
        if (unitData == null)
        {
            return "";
        }

        List<string> messageTextList = new List<string>();

        for (int i = 0; i < unitData.levelReachedMessages.Count; i++)
        {
            UnitLevelReachedMessageData messageData =
                unitData.levelReachedMessages[i];

            if (messageData == null)
            {
                continue;
            }

            int targetLevel = Mathf.Max(1, messageData.targetLevel);

            if (targetLevel != reachedLevel)
            {
                continue;
            }

            if (string.IsNullOrEmpty(messageData.messageText))
            {
                continue;
            }

            messageTextList.Add(messageData.messageText);
        }

        // An empty string tells TryShowUnitLevelReachedMessage to show nothing.
        if (messageTextList.Count <= 0)
        {
            return "";
        }

        string result = "";

        for (int i = 0; i < messageTextList.Count; i++)
        {
            if (i > 0)
            {
                result += "\n\n";
            }

            result += messageTextList[i];
        }

        return result;
    }
}
