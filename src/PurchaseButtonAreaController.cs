/*
 * Runs a clicker-style unit shop and its unit focus screen. Start resets purchase and point state,
 * wires the fever and permanent-contract buttons, hides overlays, loads any saved game and the
 * auto-save setting, and then builds every button list. Update advances contracts, fever modes and
 * smoke, then recomputes the production rate. It pays passive production in whole intervals, adds
 * auto-click output, and then runs display animation, auto-save, developer input and lucky-button
 * spawning. Buying a unit deducts its cost, stamps a rising purchase order and rebuilds all UI.
 * Focusing a unit shows its animator or sprite and rebuilds overlay action buttons, whose draw
 * order comes from each entry's order and then its creation index.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using TMPro;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    [Header("レベルアップ到達メッセージ")]
    [SerializeField] private RectTransform unitLevelReachedMessageLayer;
    [SerializeField] private GameObject unitLevelReachedMessagePrefab;
    [SerializeField] private TMP_FontAsset unitLevelTextFontAsset;

    [Header("ユニット上の文字フォント")]
    [SerializeField] private TMP_FontAsset unitContractTimeFontAsset;

    [Header("注視ユニットの永久契約ボタン")]
    [SerializeField] private GameObject focusedUnitPermanentContractButtonRoot;
    [SerializeField] private Button focusedUnitPermanentContractButton;
    [SerializeField] private TextMeshProUGUI focusedUnitPermanentContractButtonText;

    [Header("ミニユニットを並べる親")]
    [SerializeField] private Transform miniUnitArea;
    [SerializeField] private TMP_FontAsset miniUnitLevelTextFontAsset;
    [SerializeField] private TMP_FontAsset miniUnitNextCostTextFontAsset;
    /// <summary>
    /// Mini-unit data whose purchase button is under the pointer; ResetPurchaseState and
    /// RefreshPurchaseButtons set it to null, because the buttons it refers to are destroyed on
    /// rebuild.
    /// </summary>
    private MiniUnitData hoveredMiniUnitPurchaseButtonData;
    /// <summary>
    /// Counter for mini-unit purchases; ResetPurchaseState returns it to 0.
    /// </summary>
    private int nextMiniUnitPurchaseOrder = 0;

    [Header("購入ボタンを並べる親")]
    [SerializeField] private Transform purchaseButtonArea;
    [SerializeField] private ScrollRect purchaseButtonScrollRect;
    [Header("ユニットボタンを並べる親")]
    [SerializeField] private Transform unitButtonArea;
    [Header("注視ユニットの大きい画像")]
    [SerializeField] private Image focusedUnitImage;

    [Header("注視ユニットのAnimator")]
    [SerializeField] private Animator focusedUnitAnimator;

    private MiniUnitData hoveredMiniUnitUpgradeButtonData;
    private bool isFeverFinishSequenceRunning;

    [Header("注視画面の上に重ねるボタンレイヤー")]
    [SerializeField] private RectTransform focusedUnitButtonLayer;

    [Header("注視中ボタンホバー説明")]
    [SerializeField] private GameObject focusActionTooltipRoot;
    [SerializeField] private TextMeshProUGUI focusActionTooltipText;
    private FocusActionButtonData hoveredFocusActionButtonData;
    private FocusActionButtonData hoveredAutoClickModeButtonData;

    [Header("ボタン差し替え演出")]
    [SerializeField] private RectTransform focusActionSwapAnimationLayer;
    private MiniUnitData hoveredMiniUnitButtonData;
    private FocusActionButtonData hoveredSwapBaseActionData;
    private FocusActionButtonSwapTargetData hoveredSwapTargetData;
    /// <summary>
    /// Cleared to false with the other swap hover fields whenever the focused action buttons are
    /// rebuilt.
    /// </summary>
    private bool hoveredSwapButtonWillRestoreOriginal;
    [Header("注視中ボタン報酬ポップアップ")]
    [SerializeField] private RectTransform focusActionRewardPopupLayer;
    [SerializeField] private TextMeshProUGUI focusActionRewardPopupPrefab;
    [Header("注視中ボタン レベル不足演出")]
    [SerializeField] private Sprite focusActionInsufficientLevelMarkSprite;

    [Header("購入ボタンホバー説明")]
    [SerializeField] private GameObject purchaseTooltipRoot;
    
    [SerializeField] private TextMeshProUGUI purchaseTooltipCostText;
    [SerializeField] private TextMeshProUGUI purchaseTooltipDescriptionText;

    private PurchaseButtonData hoveredPurchaseButtonData;
    private PurchaseButtonData hoveredUnitButtonData;

    [Header("ポイント")]
    [SerializeField] private double startPoints = 0;
    /// <summary>
    /// Update raises this with passive and auto-click output, and a purchase lowers it by the cost,
    /// clamped so it never drops below 0.
    /// </summary>
    [SerializeField] private double currentPoints;
    /// <summary>
    /// Cached production rate. Update compares it with a freshly computed rate and redraws the
    /// point text and open tooltips only when the two differ by more than 1e-7.
    /// </summary>
    [SerializeField] private double currentTotalPointProductionPerSecond = 0;

    [Header("ポイント表示")]
    [SerializeField] private TextMeshProUGUI pointTextTMP;
    [SerializeField] private Text pointTextLegacy;

    /// <summary>
    /// Seconds collected toward the next passive payout. Only the fraction left after whole
    /// intervals is kept, and it is zeroed while the production rate is not positive.
    /// </summary>
    private float pointTimer = 0f;

    [Header("施設レベル表示")]
    [SerializeField] private TextMeshProUGUI facilityLevelText;
    [SerializeField] private TextMeshProUGUI facilityTitleText;
    private double displayedPointsValue;
    private double displayedPointsWhole;
    /// <summary>
    /// Next purchase order to hand out. Each purchase takes the current value and increments it, so
    /// unit buttons can be listed in buying order.
    /// </summary>
    private int nextPurchaseOrder = 0;

    [SerializeField] private TextMeshProUGUI autoSaveStatusText;
    [SerializeField] private TextMeshProUGUI autoSaveMessageText;
    private const string AutoSaveEnabledSaveKey = "ClickerGameAutoSaveEnabled";

    private float autoSaveTimer;
    private Coroutine autoSaveMessageCoroutine;

    [Header("開発用セーブ設定")]
    [SerializeField] private bool saveOnApplicationQuitInEditor = false;
    [SerializeField] private Button developerDoublePointButton;
    private int developerDoublePointButtonCurrentWPressCount;
    private bool isDeveloperDoublePointButtonUnlocked;

    [Header("ラッキーボタン")]
    [SerializeField] private RectTransform luckyButtonSpawnArea;
    [SerializeField] private GameObject luckyButtonPrefab;
    private float luckyButtonSpawnCheckTimer;

    /// <summary>
    /// Unit shown on the focus screen. ShowFocusedUnit sets it before the visual is built, and
    /// ResetPurchaseState clears it.
    /// </summary>
    private PurchaseButtonData currentFocusedUnitData;
    private GameObject currentUnitLevelReachedMessageObject;
    /// <summary>
    /// Tie-breaker for overlay entries with equal order. RefreshFocusedActionButtons resets it to
    /// 0, and each registered entry increments it.
    /// </summary>
    private int focusOverlayCreationCounter;

    [Header("注視ユニットのフィーバーゲージ")]
    [SerializeField] private Image focusedUnitFeverGaugeFillImage;

    [Header("注視ユニットのフィーバーボタン")]
    [SerializeField] private GameObject focusedUnitFeverStartButtonRoot;
    [SerializeField] private Button focusedUnitFeverStartButton;
    [SerializeField] private GameObject focusedUnitFeverFinishButtonRoot;
    [SerializeField] private Button focusedUnitFeverFinishButton;
    [Header("注視ユニットのレベル表示")]
    [SerializeField] private TextMeshProUGUI focusedUnitLevelText;

    [Header("注視ユニットのフィーバー煙演出")]
    [SerializeField] private RectTransform focusedUnitFeverSmokeLayer;
    [SerializeField] private RectTransform focusedUnitFeverSmokeSpawnArea;
    [SerializeField] private Sprite focusedUnitFeverSmokeSprite;
    private float focusedUnitFeverSmokeSpawnTimer = 0f;

    [Header("購入ボタン 効果音")]
    [SerializeField] private AudioSource purchaseSeAudioSource;
    [SerializeField] private AudioClip purchaseSeClip;

    [Header("注視中ボタン 効果音")]
    [SerializeField] private AudioSource focusedActionSeAudioSource;

    private Coroutine focusedActionManualSeCoroutine;
    private bool isFocusedActionManualSePlaying = false;
    private bool isFocusedActionAutoClickLoopSePlaying = false;
    private AudioClip currentFocusedActionAutoClickLoopSeClip;
    private int focusedActionSeRequestVersion = 0;
    private Coroutine focusedActionFinishSeCoroutine;
    private bool isFocusedActionFinishSePlaying = false;

    private const string GameSaveDataKey = "ClickerGameSaveData";


    /// <summary>
    /// Appends one overlay entry tagged with the current creation index. A null list or rect
    /// returns early without using an index.
    /// </summary>
    private void RegisterFocusOverlayEntry(List<FocusOverlayEntry> list, RectTransform rect, int order)
    {
        if (list == null || rect == null)
        {
            return;
        }

        list.Add(new FocusOverlayEntry
        {
            rect = rect,
            order = order,
            creationIndex = focusOverlayCreationCounter
        });

        // Incremented after adding, so three entries registered with the same order get indices 0,
        // 1 and 2 and keep their registration order.
        focusOverlayCreationCounter++;
    }

    /// <summary>
    /// Sorts entries by order and then by creation index, and gives each rect its sorted position
    /// as its sibling index. In Unity UI, later siblings draw on top, so higher orders appear above
    /// lower ones. For example, (order 2, index 0), (order 1, index 1) and (order 1, index 2)
    /// become sibling indices 2, 0 and 1.
    /// </summary>
    private void ApplyFocusOverlayDrawOrder(List<FocusOverlayEntry> list)
    {
        // Returns without reordering if the button layer is unset.
        if (list == null || focusedUnitButtonLayer == null)
        {
            return;
        }

        // List.Sort is not stable, so the creation-index comparison is what keeps equal-order
        // entries in a fixed order.
        list.Sort((a, b) =>
        {
            int orderCompare = a.order.CompareTo(b.order);

            if (orderCompare != 0)
            {
                return orderCompare;
            }

            return a.creationIndex.CompareTo(b.creationIndex);
        });

        // Indices are assigned in ascending order, so each move to position i happens after the
        // earlier entries are already in place. An entry with a null rect still takes up its
        // position i.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].rect != null)
            {
                list[i].rect.SetSiblingIndex(i);
            }
        }
    }

    /// <summary>
    /// State is reset before LoadGameIfExists runs, and RefreshAllUI runs only after loading and
    /// reading the auto-save setting. This means the first buttons built already reflect the loaded
    /// purchase state.
    /// </summary>
    private void Start()
    {
        ResetPurchaseState();
        ResetPointState();
        hoveredFocusActionButtonData = null;
        hoveredAutoClickModeButtonData = null;
        // The audio source is ensured before StopFocusedActionSe is called on it.
        EnsureFocusedActionSeAudioSource();
        StopFocusedActionSe();
        EnsurePurchaseSeAudioSource();

        // Listeners are added once here, and a button left unassigned in the inspector is skipped.
        if (focusedUnitFeverStartButton != null)
        {
            focusedUnitFeverStartButton.onClick.AddListener(OnClickFocusedUnitFeverStartButton);
        }

        if (focusedUnitFeverFinishButton != null)
        {
            focusedUnitFeverFinishButton.onClick.AddListener(OnClickFocusedUnitFeverFinishButton);
        }

        if (focusedUnitPermanentContractButton != null)
        {
            focusedUnitPermanentContractButton.onClick.AddListener(OnClickFocusedUnitPermanentContractButton);
            DisableButtonDarkening(focusedUnitPermanentContractButton);
        }

        InitializeDeveloperDoublePointButton();


        // Every overlay starts hidden before the save is loaded. Opening a focused unit or
        // hovering a button brings them back.
        HideFocusView();
        HidePurchaseTooltip();
        HideFocusActionTooltip();
        HideFocusedUnitFeverButtons();
        HideFocusedUnitPermanentContractButton();

        LoadGameIfExists();
        LoadAutoSaveSetting();
        RefreshAutoSaveStatusText();
        HideAutoSaveMessageText();

        RefreshAllUI();
        UpdatePointText();
        HideUnitLevelReachedMessage();

    }

    /// <summary>
    /// The order within each frame matters. Contract and fever states are advanced first, so the
    /// production rate computed below already reflects them.
    /// </summary>
    private void Update()
    {
        ProcessUnitContractStates();
        ProcessFeverModeStates();
        ProcessFeverFinishBonusButtons();
        ProcessFocusedUnitFeverSmoke();

        double newTotalPointProductionPerSecond = GetCurrentTotalPointProductionPerSecond();
        

        // The 1e-7 tolerance keeps tiny floating-point differences from redrawing the point text
        // and tooltips every frame. When the rate does change, any open focus-action or unit
        // tooltip is shown again so it displays the new value.
        if (System.Math.Abs(newTotalPointProductionPerSecond - currentTotalPointProductionPerSecond) > 0.0000001d)
        {
            currentTotalPointProductionPerSecond = newTotalPointProductionPerSecond;
            UpdatePointText();

            if (hoveredFocusActionButtonData != null)
            {
                ShowFocusActionTooltip(hoveredFocusActionButtonData);
            }

            if (hoveredUnitButtonData != null)
            {
                ShowUnitButtonProductionTooltip(hoveredUnitButtonData);
            }

        }



        // Passive production runs only while the rate is positive. Otherwise the timer is zeroed,
        // so time spent at zero production is not paid out later.
        if (currentTotalPointProductionPerSecond > 0d)
        {
            pointTimer += Time.deltaTime;

            if (pointTimer >= pointAddInterval)
            {
                // Pays every whole interval that has passed. For example, with an interval of 0.1
                // and pointTimer at 0.35, processCount is 3, ProcessPassiveUnitProduction(3) runs,
                // and 0.05 carries over. A long frame catches up this way without losing the
                // remainder.
                int processCount = Mathf.FloorToInt(pointTimer / pointAddInterval);
                double produced = ProcessPassiveUnitProduction(processCount);
                currentPoints += produced;
                pointTimer -= pointAddInterval * processCount;
                // Button affordability is rechecked only when points were actually added.
                UpdatePurchaseButtonInteractabilityStates();
            }
        }
        else
        {
            pointTimer = 0f;
        }

        // Auto-click output is added whether or not passive production is running.
        double autoClickProduced = ProcessFocusActionAutoClickModes();
        if (autoClickProduced > 0d)
        {
            currentPoints += autoClickProduced;
            UpdatePurchaseButtonInteractabilityStates();
        }

        // The loop sound state is refreshed after auto-click modes have been processed in this
        // frame.
        RefreshFocusedActionAutoClickLoopSeState();

        AnimateDisplayedPoints();
        ProcessAutoSave();
        ProcessDeveloperDoublePointButtonUnlockInput();
        ProcessLuckyButtonSpawn();

    }

    /// <summary>
    /// LateUpdate runs after every Update and after animation evaluation, so the mini-unit buttons
    /// end each frame opaque, whatever changed their visuals earlier in that frame.
    /// </summary>
    private void LateUpdate()
    {
        ForceAllMiniUnitButtonVisualsOpaque();
    }

    /// <summary>
    /// Marks every unit and mini unit as unbought, with purchaseOrder -1, and clears fever,
    /// contract and hover state. Purchase counters restart at 0, and the auto-click activation
    /// counter restarts at 1.
    /// </summary>
    private void ResetPurchaseState()
    {
        nextPurchaseOrder = 0;
        nextMiniUnitPurchaseOrder = 0;
        nextAutoClickActivationOrder = 1;
        currentFocusedUnitData = null;
        hoveredPurchaseButtonData = null;
        hoveredUnitButtonData = null;
        hoveredMiniUnitPurchaseButtonData = null;
        hoveredMiniUnitUpgradeButtonData = null;
        hoveredMiniUnitButtonData = null;

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            purchaseButtonList[i].isPurchased = false;
            purchaseButtonList[i].purchaseOrder = -1;
            purchaseButtonList[i].currentFeverGaugeValue = 0d;
            purchaseButtonList[i].isFeverModeActive = false;
            purchaseButtonList[i].isWaitingForFeverFinishButton = false;
            purchaseButtonList[i].isFeverFinishButtonPressed = false;
            purchaseButtonList[i].currentContractRemainingSeconds = 0f;
            purchaseButtonList[i].isContractExpired = false;
            purchaseButtonList[i].isContractEndSequenceRunning = false;
            purchaseButtonList[i].isPermanentContractActive = false;
            // Level is at least 1. An initialLevel of 0 or less gives 1, and an initialLevel of 3
            // gives 3.
            purchaseButtonList[i].level = Mathf.Max(1, purchaseButtonList[i].initialLevel);

            // Each focus action button, including its nested ones, is reset by the recursive
            // helper.
            for (int j = 0; j < purchaseButtonList[i].focusActionButtons.Count; j++)
            {
                ResetFocusActionButtonRuntimeStateRecursive(purchaseButtonList[i].focusActionButtons[j]);
            }
        }

        for (int i = 0; i < miniUnitList.Count; i++)
        {
            miniUnitList[i].isPurchased = false;
            miniUnitList[i].purchaseOrder = -1;
            // Mini units always return to level 1 with no upgrades, unlike main units, which use
            // initialLevel.
            miniUnitList[i].level = 1;
            miniUnitList[i].currentUpgradeCount = 0;
        }
    }

    /// <summary>
    /// Rebuilds the shop, the owned-unit list and the mini units, then the facility display, in
    /// that order.
    /// </summary>
    public void RefreshAllUI()
    {
        RefreshPurchaseButtons();
        RefreshUnitButtons();
        RefreshMiniUnitButtons();
        RefreshFacilityLevelDisplay();
    }

    /// <summary>
    /// Hover data is cleared and the tooltip hidden before the buttons are destroyed, and both
    /// instance maps are emptied so no entry points at a destroyed Button. Main-unit purchase
    /// buttons are created before mini-unit ones, and affordability is applied once at the end.
    /// </summary>
    public void RefreshPurchaseButtons()
    {
        hoveredPurchaseButtonData = null;
        hoveredMiniUnitPurchaseButtonData = null;
        HidePurchaseTooltip();
        purchaseButtonInstanceMap.Clear();
        miniUnitPurchaseButtonInstanceMap.Clear();

        ClearChildren(purchaseButtonArea);

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData buttonData = purchaseButtonList[i];

            if (!CanShowPurchaseButton(buttonData))
            {
                continue;
            }

            CreatePurchaseButton(buttonData);
        }

        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData miniUnitData = miniUnitList[i];

            if (!CanShowMiniUnitPurchaseButton(miniUnitData))
            {
                continue;
            }

            CreateMiniUnitPurchaseButton(miniUnitData);
        }

        UpdatePurchaseButtonInteractabilityStates();
    }

    /// <summary>
    /// Rebuilds one button for each purchased unit. All per-button maps are emptied first, because
    /// they hold components of the instances that ClearChildren removes.
    /// </summary>
    public void RefreshUnitButtons()
    {
        hoveredUnitButtonData = null;
        unitButtonInstanceMap.Clear();
        unitButtonAnimatorMap.Clear();
        unitContractTimeTextMap.Clear();
        unitLevelTextMap.Clear();
        ClearChildren(unitButtonArea);

        List<PurchaseButtonData> purchasedButtonList = new List<PurchaseButtonData>();

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            if (!purchaseButtonList[i].isPurchased)
            {
                continue;
            }

            purchasedButtonList.Add(purchaseButtonList[i]);
        }

        // Units are sorted by ascending purchaseOrder, so orders 2, 0 and 1 are created in the
        // order 0, 1, 2. Orders handed out by nextPurchaseOrder are distinct.
        purchasedButtonList.Sort((a, b) =>
        {
            return a.purchaseOrder.CompareTo(b.purchaseOrder);
        });

        for (int i = 0; i < purchasedButtonList.Count; i++)
        {
            PurchaseButtonData buttonData = purchasedButtonList[i];
            CreateUnitButton(buttonData);
        }
    }

    /// <summary>
    /// Null or already-bought entries are hidden. GameStart always shows, RequiredMainUnitLevel
    /// depends on a prerequisite unit, and Never or any other enum value hides the entry.
    /// </summary>
    private bool CanShowPurchaseButton(PurchaseButtonData buttonData)
    {
        if (buttonData == null)
        {
            return false;
        }

        if (buttonData.isPurchased)
        {
            return false;
        }

        switch (buttonData.showCondition)
        {
            case ShowCondition.GameStart:
                return true;

            case ShowCondition.RequiredMainUnitLevel:
                return CanShowPurchaseButtonByRequiredMainUnitLevel(buttonData);

            case ShowCondition.Never:
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Linear search by exact name. The first match wins if names repeat, and a null or empty name
    /// returns null.
    /// </summary>
    private PurchaseButtonData FindPurchaseButtonDataByButtonName(string buttonName)
    {
        if (string.IsNullOrEmpty(buttonName))
        {
            return null;
        }

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData buttonData = purchaseButtonList[i];
            if (buttonData == null)
            {
                continue;
            }

            if (buttonData.buttonName == buttonName)
            {
                return buttonData;
            }
        }

        return null;
    }

    /// <summary>
    /// Shows the entry only if the named prerequisite exists, has been bought, and has reached
    /// requiredMainUnitLevelToShowPurchaseButton according to HasReachedRequiredUnitLevel. Missing
    /// any of these keeps it hidden.
    /// </summary>
    private bool CanShowPurchaseButtonByRequiredMainUnitLevel(PurchaseButtonData buttonData)
    {
        if (buttonData == null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(buttonData.requiredMainUnitButtonName))
        {
            return false;
        }

        PurchaseButtonData requiredUnitButtonData = FindPurchaseButtonDataByButtonName(buttonData.requiredMainUnitButtonName);
        if (requiredUnitButtonData == null)
        {
            return false;
        }

        if (!requiredUnitButtonData.isPurchased)
        {
            return false;
        }

        return HasReachedRequiredUnitLevel(requiredUnitButtonData, buttonData.requiredMainUnitLevelToShowPurchaseButton);
    }

    /// <summary>
    /// The prefab root must carry a Button. If it does not, a warning is logged and the
    /// instantiated object stays in the area with no map entry and no listeners.
    /// </summary>
    private void CreatePurchaseButton(PurchaseButtonData buttonData)
    {
        GameObject buttonObject = Instantiate(buttonData.purchaseButtonPrefab, purchaseButtonArea);

        Button button = buttonObject.GetComponent<Button>();
        if (button == null)
        {
            Debug.LogWarning(buttonData.buttonName + " purchaseButtonPrefab has no Button component. ");
            return;
        }

        // A drag forwarder is added when the prefab lacks one and is given
        // purchaseButtonScrollRect as its target.
        PurchaseButtonScrollDragForwarder dragForwarder = buttonObject.GetComponent<PurchaseButtonScrollDragForwarder>();
        if (dragForwarder == null)
        {
            dragForwarder = buttonObject.AddComponent<PurchaseButtonScrollDragForwarder>();
        }

        dragForwarder.SetTargetScrollRect(purchaseButtonScrollRect);

        // Interactability here reflects affordability at creation. Later point changes update it
        // through UpdatePurchaseButtonInteractabilityStates, which finds the button through
        // purchaseButtonInstanceMap.
        button.interactable = CanAffordPurchase(buttonData);
        purchaseButtonInstanceMap[buttonData] = button;

        // Each lambda captures this call's buttonData, so every button reports its own unit on
        // hover and click.
        AddEventTriggerListener(buttonObject, EventTriggerType.PointerEnter, (eventData) =>
        {
            OnPointerEnterPurchaseButton(buttonData);
        });

        AddEventTriggerListener(buttonObject, EventTriggerType.PointerExit, (eventData) =>
        {
            OnPointerExitPurchaseButton(buttonData);
        });

        button.onClick.AddListener(() =>
        {
            OnClickPurchaseButton(buttonData);
        });
    }

    /// <summary>
    /// Builds one owned-unit button. The level and contract-time texts are stored in their maps
    /// before RefreshUnitLevelText and RefreshUnitContractTimeText are called with the same data.
    /// The stored Animator can be null if the prefab has none.
    /// </summary>
    private void CreateUnitButton(PurchaseButtonData buttonData)
    {
        GameObject buttonObject = Instantiate(buttonData.unitButtonPrefab, unitButtonArea);

        Button button = buttonObject.GetComponent<Button>();
        if (button == null)
        {
            Debug.LogWarning(buttonData.buttonName + " unitButtonPrefab has no Button component. ");
            return;
        }

        unitButtonInstanceMap[buttonData] = button;

        Animator unitAnimator = buttonObject.GetComponent<Animator>();
        unitButtonAnimatorMap[buttonData] = unitAnimator;

        TextMeshProUGUI unitLevelTextInstance = GetOrCreateUnitLevelText(buttonObject);
        unitLevelTextMap[buttonData] = unitLevelTextInstance;
        RefreshUnitLevelText(buttonData);

        TextMeshProUGUI contractTimeTextInstance = GetOrCreateUnitContractTimeText(buttonObject);
        unitContractTimeTextMap[buttonData] = contractTimeTextInstance;
        RefreshUnitContractTimeText(buttonData);

        // Clicks are disabled while a contract's end sequence runs or after the contract has
        // expired.
        button.interactable = !buttonData.isContractEndSequenceRunning && !buttonData.isContractExpired;

        AddEventTriggerListener(buttonObject, EventTriggerType.PointerEnter, (eventData) =>
        {
            OnPointerEnterUnitButton(buttonData);
        });

        AddEventTriggerListener(buttonObject, EventTriggerType.PointerExit, (eventData) =>
        {
            OnPointerExitUnitButton(buttonData);
        });

        button.onClick.AddListener(() =>
        {
            OnClickUnitButton(buttonData);
        });

        DisableButtonDarkening(button);

        // A rebuild replaces the button instance, so the contract-end animation is restarted on
        // the new one if the sequence is still in progress.
        if (buttonData.isContractEndSequenceRunning)
        {
            PlayUnitContractEndAnimation(buttonData);
        }
    }

    /// <summary>
    /// Rechecks ownership and affordability, because the button's interactable state is refreshed
    /// only at certain points. Affordability is tested before any points are deducted.
    /// </summary>
    private void OnClickPurchaseButton(PurchaseButtonData buttonData)
    {
        if (buttonData.isPurchased)
        {
            return;
        }

        if (!CanAffordPurchase(buttonData))
        {
            return;
        }

        currentPoints -= GetPurchaseCost(buttonData);
        // The result is clamped at 0, so a cost even slightly above currentPoints cannot leave a
        // negative balance.
        currentPoints = System.Math.Max(0d, currentPoints);

        // PrepareUnitForPurchase runs before isPurchased and the purchase order are set.
        PrepareUnitForPurchase(buttonData);
        buttonData.isPurchased = true;
        buttonData.purchaseOrder = nextPurchaseOrder;
        nextPurchaseOrder++;

        PlayPurchaseSe();

        // RefreshAllUI removes the bought entry from the shop, since CanShowPurchaseButton rejects
        // purchased data, and adds its unit button at the end of the purchase-order list.
        RefreshAllUI();
        UpdatePointText();
    }

    /// <summary>
    /// Smoke and action sounds from the previously focused unit are stopped before switching.
    /// currentFocusedUnitData is already set when the visual is attempted, so a failed visual calls
    /// HideFocusView with the new unit recorded. Fever smoke starts again only if this unit's fever
    /// mode is active.
    /// </summary>
    private void ShowFocusedUnit(PurchaseButtonData buttonData)
    {
        if (!CanOpenFocusedUnit(buttonData))
        {
            HideFocusView();
            return;
        }

        StopFocusedUnitFeverSmoke();
        StopFocusedActionSe();
        currentFocusedUnitData = buttonData;

        if (!ShowFocusedUnitVisual(buttonData))
        {
            HideFocusView();
            return;
        }

        RefreshFocusedActionButtons(buttonData);
        RefreshFocusedUnitPermanentContractButton();
        RefreshFocusedUnitAutoClickLoopState();
        RefreshFocusedActionAutoClickLoopSeState();
        RefreshFocusedUnitFeverGauge();
        RefreshFocusedUnitFeverButtons();
        RefreshFocusedUnitLevelText();

        if (buttonData.isFeverModeActive)
        {
            StartFocusedUnitFeverSmoke();
        }
    }

    /// <summary>
    /// An animator is preferred when both the component and the unit's controller exist. Otherwise
    /// the unit's sprite is used, and false means nothing could be shown.
    /// </summary>
    private bool ShowFocusedUnitVisual(PurchaseButtonData buttonData)
    {
        if (focusedUnitImage == null)
        {
            Debug.LogWarning("focusedUnitImage unset  ");
            return false;
        }

        if (CanPlayFocusedUnitAnimation(buttonData))
        {
            PlayFocusedUnitAnimation(buttonData.focusedUnitAnimatorController);
            return true;
        }

        return ShowFocusedUnitSprite(buttonData);
    }


    private bool CanPlayFocusedUnitAnimation(PurchaseButtonData buttonData)
    {
        if (focusedUnitAnimator == null)
        {
            return false;
        }

        if (buttonData.focusedUnitAnimatorController == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Image is enabled with its sprite cleared before the controller is swapped. Triggers are
    /// reset both before and after the swap. Play(0, 0, 0f) starts layer 0 at time 0, and
    /// Update(0f) evaluates that pose immediately instead of on the next frame.
    /// </summary>
    private void PlayFocusedUnitAnimation(RuntimeAnimatorController animatorController)
    {
        focusedUnitImage.enabled = true;
        focusedUnitImage.sprite = null;

        ResetFocusedUnitAnimatorTriggers();

        focusedUnitAnimator.enabled = true;
        focusedUnitAnimator.runtimeAnimatorController = animatorController;
        ResetFocusedUnitAnimatorTriggers();
        focusedUnitAnimator.Play(0, 0, 0f);
        focusedUnitAnimator.Update(0f);
    }

    /// <summary>
    /// The animator is stopped first so it cannot overwrite the sprite. A missing sprite disables
    /// the Image and returns false, which makes ShowFocusedUnit hide the focus view.
    /// </summary>
    private bool ShowFocusedUnitSprite(PurchaseButtonData buttonData)
    {
        StopFocusedUnitAnimation();

        if (buttonData.focusedUnitSprite == null)
        {
            Debug.LogWarning(buttonData.buttonName + " focusedUnitSprite not set. ");
            focusedUnitImage.sprite = null;
            focusedUnitImage.enabled = false;
            return false;
        }

        focusedUnitImage.sprite = buttonData.focusedUnitSprite;
        focusedUnitImage.enabled = true;
        return true;
    }

    /// <summary>
    /// Clears the old overlay buttons, hover state, tooltip and lookup maps before checking the
    /// layer. Even with an unset layer, no map keeps entries for destroyed buttons.
    /// </summary>
    private void RefreshFocusedActionButtons(PurchaseButtonData unitData)
    {
        ClearChildren(focusedUnitButtonLayer);
        hoveredFocusActionButtonData = null;
        hoveredAutoClickModeButtonData = null;
        hoveredSwapBaseActionData = null;
        hoveredSwapTargetData = null;
        hoveredSwapButtonWillRestoreOriginal = false;


        HideFocusActionTooltip();

        focusActionButtonAnimatorMap.Clear();
        focusActionAutoClickModeButtonMap.Clear();
        focusActionButtonDefaultAnimatorControllerMap.Clear();
        focusedOverlayButtonInstanceList.Clear();
        focusedActionButtonCanvasGroupList.Clear();
        focusActionSwapButtonVisualEntryList.Clear();

        if (focusedUnitButtonLayer == null)
        {
            Debug.LogWarning("focusedUnitButtonLayer unset  ");
            return;
        }

        focusedUnitButtonLayer.gameObject.SetActive(true);

        if (unitData == null)
        {
            return;
        }

        List<FocusOverlayEntry> overlayEntryList = new List<FocusOverlayEntry>();
        // The creation counter is restarted so that tie-breaking indices start at 0 for each
        // rebuild.
        focusOverlayCreationCounter = 0;
        
        for (int i = 0; i < unitData.focusActionButtons.Count; i++)
        {
            FocusActionButtonData actionData = unitData.focusActionButtons[i];

            if (actionData == null)
            {
                continue;
            }

            // Uses the currently displayed variant of the action. If that variant appears only
            // after fever finishes, the base action is used instead, and the entry is skipped if
            // even that is null or limited to after fever.
            FocusActionButtonData displayedActionData = GetDisplayedFocusActionButtonData(actionData);
            FocusActionButtonData targetActionData = displayedActionData;

            if (displayedActionData != null && displayedActionData.showOnlyAfterFeverFinish)
            {
                targetActionData = actionData;
            }

            if (targetActionData == null || targetActionData.showOnlyAfterFeverFinish)
            {
                continue;
            }

            if (!CanShowFocusActionButton(unitData, targetActionData))
            {
                continue;
            }

            CreateFocusedActionButton(unitData, targetActionData, overlayEntryList);
            CreateFocusActionAutoClickModeButton(unitData, targetActionData, overlayEntryList);
            // Swap buttons receive both the base action and the shown action, so that swapping can
            // be resolved against the base.
            CreateFocusActionSwapButtons(unitData, actionData, targetActionData, overlayEntryList);
        }

        // Bonus buttons revealed after fever finishes are added after the regular ones and get
        // auto-click mode buttons but no swap buttons.
        List<FocusActionButtonData> visibleFeverFinishBonusButtonList = CollectVisibleFeverFinishBonusButtons(unitData);
        for (int i = 0; i < visibleFeverFinishBonusButtonList.Count; i++)
        {
            FocusActionButtonData bonusActionData = visibleFeverFinishBonusButtonList[i];

            if (bonusActionData == null)
            {
                continue;
            }

            CreateFocusedActionButton(unitData, bonusActionData, overlayEntryList);
            CreateFocusActionAutoClickModeButton(unitData, bonusActionData, overlayEntryList);
        }

        // Draw order is applied only after every overlay button has registered its entry. Swap
        // visuals and interactable states are refreshed after that.
        ApplyFocusOverlayDrawOrder(overlayEntryList);

        RefreshFocusActionSwapButtonVisuals();

        RefreshFocusedOverlayButtonInteractableStates();
    }

    /// <summary>
    /// Walks the action and every swap target's action depth-first. It collects each action that
    /// appears only after fever finishes and is currently marked visible. Null inputs or null
    /// targets are skipped.
    /// </summary>
    private void CollectVisibleFeverFinishBonusButtonsRecursive(
        PurchaseButtonData unitData,
        FocusActionButtonData actionData,
        List<FocusActionButtonData> resultList)
    {
        if (unitData == null || actionData == null || resultList == null)
        {
            return;
        }

        if (actionData.showOnlyAfterFeverFinish && actionData.isBonusVisibleAfterFeverFinish)
        {
            // The Contains check keeps an action reachable through several swap paths from being
            // added twice.
            if (!resultList.Contains(actionData))
            {
                resultList.Add(actionData);
            }
        }

        for (int i = 0; i < actionData.swapTargets.Count; i++)
        {
            FocusActionButtonSwapTargetData targetData = actionData.swapTargets[i];
            if (targetData == null || targetData.swappedActionButtonData == null)
            {
                continue;
            }

            CollectVisibleFeverFinishBonusButtonsRecursive(
                unitData,
                targetData.swappedActionButtonData,
                resultList);
        }
    }
}
