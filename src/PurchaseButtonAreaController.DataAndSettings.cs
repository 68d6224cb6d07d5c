/*
 * Declares the settings and runtime state behind a points game in which main units and mini units
 * are bought and levelled, along with the lookup tables the controller uses. Each main unit entry
 * (PurchaseButtonData) nests focus action buttons, and each focus action button can nest swap
 * targets and weighted click sounds. Mini units nest upgrade steps, while level messages and
 * facility titles sit in separate lists. Runtime state lives in HideInInspector fields on the same
 * objects that hold the settings, and GameSaveData with MainUnitSaveData copies part of that
 * state. The private dictionaries are keyed by these data objects, tying each entry to the
 * buttons, animators and texts spawned for it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// An alternative setup that a focus action button can be switched to. Its
    /// swappedActionButtonData is itself a FocusActionButtonData, and that class holds a list of
    /// this type again, so the inspector nesting is recursive. Unity's serializer stops inlining
    /// such nested classes at a fixed depth.
    /// </summary>
    [System.Serializable]
    public class FocusActionButtonSwapTargetData
    {
        public string swapTargetName;

        [Header("ボタン差し替えボタン")]
        public GameObject swapButtonPrefab;

        [Header("差し替え後の注視中ボタン")]
        public FocusActionButtonData swappedActionButtonData;

        /// <summary>
        /// There are two texts here, one for switching to this target and one for switching back.
        /// Both are multi-line inspector boxes showing 2 to 5 lines.
        /// </summary>
        [TextArea(2, 5)]
        public string swapTooltipDescription;
        [TextArea(2, 5)]
        public string restoreTooltipDescription;

        [Header("差し替え演出")]
        public GameObject swapAnimationPrefab;

        [Header("解放条件")]
        public int unlockUnitLevel = 2;

        /// <summary>
        /// The default x offset of -90 mirrors the +90 of
        /// FocusActionButtonData.autoClickModeButtonOffset. With both defaults, the two extra
        /// buttons sit on opposite horizontal sides of whatever they are offset from.
        /// </summary>
        public Vector2 swapButtonOffset = new Vector2(-90f, 0f);
        public Vector2 swapButtonSizeDelta = new Vector2(80f, 80f);
        /// <summary>
        /// Defaults to 2, one above the 1 of FocusActionButtonData.autoClickDrawOrderOffset, so the
        /// two offsets differ unless one is changed.
        /// </summary>
        public int swapButtonDrawOrderOffset = 2;
        public Vector2 swapAnimationAnchoredPosition = Vector2.zero;
        public Vector2 swapAnimationSizeDelta = new Vector2(220f, 220f);
        public float swapAnimationWaitSeconds = 0.6f;
    }
    /// <summary>
    /// Settings for one button offered while a unit is focused, together with that button's runtime
    /// auto-click, bonus and swap state.
    /// </summary>
    [System.Serializable]
    public class FocusActionButtonData
    {
        public string actionButtonName;
        public GameObject buttonPrefab;

        public RuntimeAnimatorController buttonAnimatorController;
        public Vector2 anchoredPosition;

        [Header("自動押下モード")]
        public GameObject autoClickModeButtonPrefab;
        [TextArea(2, 5)]
        public string autoClickModeDescription;

        /// <summary>
        /// HideInInspector only hides these runtime fields. Because they are public, Unity still
        /// serializes them with the scene or prefab, so a value stored there overrides the
        /// initializer shown.
        /// </summary>
        [HideInInspector] public bool isAutoClickModeEnabled = false;
        [HideInInspector] public float autoClickTimer = 0f;
        public RuntimeAnimatorController autoClickLoopAnimatorController;
        public RuntimeAnimatorController focusedUnitAutoClickLoopAnimatorController;
        /// <summary>
        /// Defaults to 0, while the shared nextAutoClickActivationOrder counter starts at 1, so an
        /// untouched entry never holds that counter's first value.
        /// </summary>
        [HideInInspector] public int autoClickActivationOrder = 0;

        [Header("フィーバー表示")]
        public bool showOnlyInFeverMode = false;
        public bool hideDuringFeverMode = false;

        [Header("フィーバー終了後ボーナス表示")]
        public bool showOnlyAfterFeverFinish = false;
        /// <summary>
        /// Runtime pair for the bonus window after a fever finishes. Its configured length is
        /// bonusVisibleSecondsAfterFeverFinish, which is 3 by default.
        /// </summary>
        [HideInInspector] public bool isBonusVisibleAfterFeverFinish = false;
        [HideInInspector] public float bonusVisibleRemainingSeconds = 0f;

        [Header("表示レイヤー（重なり順）")]
        public int drawOrder = 0;

        [Header("効果音")]
        public AudioClip clickSeClip;

        public Vector2 sizeDelta = new Vector2(100f, 100f);
        /// <summary>
        /// Reward per press is this percent of the current total points per second; for example 5
        /// with 200 points per second gives 10 points.
        /// </summary>
        public double rewardPercentOfCurrentPointPerSecond = 5;

        /// <summary>
        /// Same percent-of-points-per-second rule as the field above, but defaulting to 10. At 200
        /// points per second, a press would give 20 points instead of 10.
        /// </summary>
        [Header("フィーバー減少中の獲得％（ゲージ減少中のみ）")]
        public double rewardPercentOfCurrentPointPerSecondDuringFeverDrain = 10;

        [Header("押下レベル制限")]
        public int requiredUnitLevel = 1;

        [Header("自動押下モード解放レベル")]
        public int autoClickUnlockUnitLevel = 1;

        public Vector2 autoClickModeButtonOffset = new Vector2(90f, 0f);
        public float bonusVisibleSecondsAfterFeverFinish = 3f;

        [Header("フィーバー表示レベル条件")]
        public int showOnlyInFeverModeRequiredUnitLevel = 1;
        public int hideDuringFeverModeRequiredUnitLevel = 1;
        public int showOnlyAfterFeverFinishRequiredUnitLevel = 1;
        public int autoClickDrawOrderOffset = 1;

        [Header("ボタン差し替え")]
        public List<FocusActionButtonSwapTargetData> swapTargets = new List<FocusActionButtonSwapTargetData>();

        /// <summary>
        /// -1 lies outside every valid index of swapTargets, so it can mark that no swap is
        /// applied. A value of 0 would already name the first target.
        /// </summary>
        [HideInInspector]
        public int currentSwapTargetIndex = -1;

        /// <summary>
        /// This list is separate from the single clickSeClip above. Its entries default to weight
        /// 1, so new entries count equally until their weights are changed.
        /// </summary>
        public List<WeightedSeClipData> weightedClickSeClips = new List<WeightedSeClipData>();
    }
    [System.Serializable]
    public class WeightedSeClipData
    {
        public string entryName;
        public AudioClip seClip;
        public int weight = 1;
    }
    [System.Serializable]
    public class UnitLevelReachedMessageData
    {
        public string entryName;
        [TextArea(2, 6)]
        public string messageText;
        /// <summary>
        /// Defaults to 2, one above the default starting level of 1.
        /// </summary>
        public int targetLevel = 2;
    }
    /// <summary>
    /// Settings for one main unit and its runtime state. Some of the HideInInspector fields are
    /// written to and read from MainUnitSaveData.
    /// </summary>
    [System.Serializable]
    public class PurchaseButtonData
    {
        public string buttonName;
        public GameObject purchaseButtonPrefab;
        public GameObject unitButtonPrefab;

        public Sprite focusedUnitSprite;
        public RuntimeAnimatorController focusedUnitAnimatorController;

        public ShowCondition showCondition;

        /// <summary>
        /// Names another entry by its text. MainUnitSaveData also identifies a unit only by
        /// buttonName, so buttonName values are what link entries to each other and to saves.
        /// Duplicate names would leave a save record ambiguous.
        /// </summary>
        [Header("購入ボタン解放条件：別メインユニットLv")]
        public string requiredMainUnitButtonName;

        [HideInInspector] public bool isPurchased;
        /// <summary>
        /// Order in which units were bought, taken from the nextPurchaseOrder counter and saved
        /// with the unit.
        /// </summary>
        [HideInInspector] public int purchaseOrder;
        [TextArea(2, 5)]
        public string purchaseDescription;

        /// <summary>
        /// Gauge fill is stored as a double, like the point values. MainUnitSaveData copies this
        /// value, but the fever flags below are not part of that record.
        /// </summary>
        [HideInInspector] public double currentFeverGaugeValue = 0;

        [Header("フィーバー状態")]
        [HideInInspector] public bool isFeverModeActive = false;
        [HideInInspector] public bool isWaitingForFeverFinishButton = false;
        [HideInInspector] public bool isFeverFinishButtonPressed = false;

        /// <summary>
        /// Seconds left on the contract, as a float. contractDurationSeconds gives the full length,
        /// and MainUnitSaveData keeps this value across saves.
        /// </summary>
        [HideInInspector] public float currentContractRemainingSeconds;
        [HideInInspector] public bool isContractExpired = false;
        [HideInInspector] public bool isContractEndSequenceRunning = false;

        [HideInInspector] public bool isPermanentContractActive = false;

        [Header("自動押下中 効果音")]
        public AudioClip autoClickLoopSeClip;

        [Header("フィーバーフィニッシュ 効果音")]
        public AudioClip feverFinishSeClip;

        /// <summary>
        /// Costs, production and points are doubles. The largest suffix step in JapaneseLargeUnits,
        /// 10^68, is far beyond the maximum of long, which is about 9.2 x 10^18.
        /// </summary>
        public double purchaseCost = 10;
        public int requiredMainUnitLevelToShowPurchaseButton = 1;

        [Header("注視中に押せるボタン")]
        public List<FocusActionButtonData> focusActionButtons = new List<FocusActionButtonData>();

        public double pointProductionPerSecond = 1;

        [Header("フィーバーゲージ")]
        public double feverGaugeMaxValue = 100;

        [Header("フィーバーゲージ上限 レベル倍率")]
        public double feverGaugeMaxLevelMultiplierX = 1.25;

        [Header("フィーバーフィニッシュ演出（待ち時間）")]
        public float feverFinishAnimationWaitSeconds = 0.8f;

        [Header("フィーバーフィニッシュ演出 解放レベル")]
        public int feverFinishAnimationRequiredUnitLevel = 1;

        /// <summary>
        /// initialLevel is the configured start and level is the hidden runtime value. Both default
        /// to 1, and only level is mirrored in MainUnitSaveData.
        /// </summary>
        [Header("初期レベル")]
        public int initialLevel = 1;

        [Header("レベル")]
        [HideInInspector] public int level = 1;

        [Header("レベル倍率（X）")]
        public double levelMultiplierX = 2;

        [Header("レベル到達メッセージ")]
        public List<UnitLevelReachedMessageData> levelReachedMessages = new List<UnitLevelReachedMessageData>();

        [Header("契約")]
        public float contractDurationSeconds = 1800f; // 0:30:00
        public float contractEndAnimationWaitSeconds = 0.8f;

        [Header("永久契約")]
        public double permanentContractCost = 1000;
    }

    [System.Serializable]
    public class FacilityTitleData
    {
        public string entryName;
        public int requiredFacilityLevel;

        [TextArea(1, 3)]
        public string titleText = "Junk ";
    }

    /// <summary>
    /// Settings and runtime state for a mini unit. Unlike PurchaseButtonData, it has no contract,
    /// fever or focus-button fields.
    /// </summary>
    [System.Serializable]
    public class MiniUnitData
    {
        public string miniUnitName;
        public GameObject purchaseButtonPrefab;
        public GameObject miniUnitButtonPrefab;

        public ShowCondition showCondition;

        [TextArea(2, 5)]
        public string purchaseDescription;

        [Header("アップグレード")]
        public GameObject upgradeButtonPrefab;
        /// <summary>
        /// With the default offset of (0, -44) and size of 140 x 36, the upgrade button is wide and
        /// short, with its centre 44 units below its reference point.
        /// </summary>
        public Vector2 upgradeButtonOffset = new Vector2(0f, -44f);
        public Vector2 upgradeButtonSizeDelta = new Vector2(140f, 36f);

        public List<MiniUnitUpgradeStepData> upgradeSteps = new List<MiniUnitUpgradeStepData>();

        [HideInInspector] public bool isPurchased;
        [HideInInspector] public int purchaseOrder;

        /// <summary>
        /// Hidden runtime count that starts at 0. The configured steps it relates to are in
        /// upgradeSteps.
        /// </summary>
        [HideInInspector] public int currentUpgradeCount = 0;

        public double purchaseCost = 10;
        [Header("毎秒生産")]
        public double basePointProductionPerSecond = 1;
        [Header("レベルアップ")]
        public double initialLevelUpCost = 10;
        [HideInInspector] public int level = 1;
    }

    [System.Serializable]
    public class MiniUnitUpgradeStepData
    {
        public string upgradeStepName;
        [TextArea(2, 5)]
        public string upgradeDescription;

        public double upgradeCost = 100;
    }

    /// <summary>
    /// Links a spawned swap button to the focus action data it belongs to. swapTargetIndex picks an
    /// entry of baseActionData.swapTargets and starts at 0, the first entry.
    /// </summary>
    private class FocusActionSwapButtonVisualEntry
    {
        public Button button;
        public FocusActionButtonData baseActionData;
        public int swapTargetIndex = 0;
    }

    /// <summary>
    /// An overlay rectangle with an order value. creationIndex keeps entries that share the same
    /// order distinguishable.
    /// </summary>
    private class FocusOverlayEntry
    {
        public RectTransform rect;
        public int order = 0;
        public int creationIndex = 0;
    }

    /// <summary>
    /// Root save record. The two next-order counters are stored with the points, so the counters
    /// that feed purchaseOrder survive a save. saveVersion defaults to 1.
    /// </summary>
    [System.Serializable]
    private class GameSaveData
    {
        public double currentPoints;
        public int nextPurchaseOrder;
        public int nextMiniUnitPurchaseOrder;
        public int saveVersion = 1;

        public List<MainUnitSaveData> mainUnits = new List<MainUnitSaveData>();
        public List<MiniUnitSaveData> miniUnits = new List<MiniUnitSaveData>();
    }

    /// <summary>
    /// Per-unit save record that holds six values besides buttonName. Runtime fields such as
    /// isFeverModeActive, isContractExpired and the auto-click state are not included.
    /// </summary>
    [System.Serializable]
    private class MainUnitSaveData
    {
        public string buttonName;
        public bool isPurchased;
        public int purchaseOrder;
        public int level;
        public float currentContractRemainingSeconds;
        public bool isPermanentContractActive;
        public double currentFeverGaugeValue;
    }

    [SerializeField] private Vector2 unitLevelReachedMessageAnchoredPosition = Vector2.zero;
    [SerializeField] private Vector2 unitLevelReachedMessageSizeDelta = new Vector2(520f, 180f);
    /// <summary>
    /// These maps are keyed by the data objects themselves. None of these classes overrides Equals
    /// or GetHashCode, so lookups match by reference, and two entries with identical settings are
    /// still separate keys.
    /// </summary>
    private Dictionary<PurchaseButtonData, Button> purchaseButtonInstanceMap = new Dictionary<PurchaseButtonData, Button>();
    private Dictionary<PurchaseButtonData, Button> unitButtonInstanceMap = new Dictionary<PurchaseButtonData, Button>();
    private Dictionary<PurchaseButtonData, Animator> unitButtonAnimatorMap = new Dictionary<PurchaseButtonData, Animator>();

    private Dictionary<PurchaseButtonData, TextMeshProUGUI> unitContractTimeTextMap = new Dictionary<PurchaseButtonData, TextMeshProUGUI>();

    [Header("ユニット上のレベル表示")]
    [SerializeField] private Vector2 unitLevelTextAnchoredPosition = new Vector2(0f, 78f);
    [SerializeField] private Vector2 unitLevelTextSizeDelta = new Vector2(180f, 30f);
    [SerializeField] private int unitLevelTextFontSize = 22;
    [SerializeField] private Color unitLevelTextColor = Color.white;
    private Dictionary<PurchaseButtonData, TextMeshProUGUI> unitLevelTextMap = new Dictionary<PurchaseButtonData, TextMeshProUGUI>();

    [Header("ユニット契約表示")]
    [SerializeField] private Vector2 unitContractTimeTextAnchoredPosition = new Vector2(0f, 48f);
    [SerializeField] private Vector2 unitContractTimeTextSizeDelta = new Vector2(180f, 36f);
    [SerializeField] private int unitContractTimeTextFontSize = 24;
    [SerializeField] private Color unitContractTimeTextColor = Color.white;
    [SerializeField] private Color unitContractEndedTextColor = Color.red;
    [SerializeField] private string unitContractEndedText = "Done!";
    [SerializeField] private string unitContractEndTriggerName = "ContractEnd";
    /// <summary>
    /// Has the same 0.8 default as PurchaseButtonData.contractEndAnimationWaitSeconds, so the two
    /// values agree until one of them is changed.
    /// </summary>
    [SerializeField] private float defaultUnitContractEndAnimationWaitSeconds = 0.8f;

    [SerializeField] private string focusedUnitPermanentContractBuyText = "Keep";
    [SerializeField] private string focusedUnitPermanentContractCancelText = "End!";
    [SerializeField] private Color focusedUnitPermanentContractAffordableTextColor = Color.white;
    [SerializeField] private Color focusedUnitPermanentContractUnaffordableTextColor = Color.red;
    [SerializeField] private Color focusedUnitPermanentContractCancelTextColor = Color.white;

    [Header("ミニユニット一覧")]
    [SerializeField] private List<MiniUnitData> miniUnitList = new List<MiniUnitData>();
    [Header("ミニユニット レベルアップコスト倍率")]
    [SerializeField] private double miniUnitLevelUpCostMultiplier = 1.15;
    [Header("ミニユニット上のレベル表示")]
    [SerializeField] private Vector2 miniUnitLevelTextAnchoredPosition = new Vector2(0f, 42f);
    [SerializeField] private Vector2 miniUnitLevelTextSizeDelta = new Vector2(180f, 30f);
    [SerializeField] private int miniUnitLevelTextFontSize = 22;
    [SerializeField] private Color miniUnitLevelTextColor = Color.white;

    [Header("ミニユニット上の次レベルコスト表示")]
    [SerializeField] private Vector2 miniUnitNextCostTextAnchoredPosition = new Vector2(0f, 14f);
    [SerializeField] private Vector2 miniUnitNextCostTextSizeDelta = new Vector2(220f, 28f);
    [SerializeField] private int miniUnitNextCostTextFontSize = 18;
    [SerializeField] private Color miniUnitNextCostAffordableTextColor = Color.white;
    [SerializeField] private Color miniUnitNextCostUnaffordableTextColor = Color.red;
    [SerializeField] private string miniUnitNextCostTextPrefix = "Req:";

    /// <summary>
    /// Same reference-keyed pattern as the main-unit maps, applied here to MiniUnitData.
    /// </summary>
    private Dictionary<MiniUnitData, Button> miniUnitPurchaseButtonInstanceMap = new Dictionary<MiniUnitData, Button>();
    private Dictionary<MiniUnitData, Button> miniUnitButtonInstanceMap = new Dictionary<MiniUnitData, Button>();
    private Dictionary<MiniUnitData, TextMeshProUGUI> miniUnitLevelTextMap = new Dictionary<MiniUnitData, TextMeshProUGUI>();
    private Dictionary<MiniUnitData, TextMeshProUGUI> miniUnitNextCostTextMap = new Dictionary<MiniUnitData, TextMeshProUGUI>();
    private Dictionary<MiniUnitData, Button> miniUnitUpgradeButtonMap = new Dictionary<MiniUnitData, Button>();

    [SerializeField] private string focusedReactionTriggerName = "React";

    [SerializeField] private string focusedFeverFinishTriggerName = "FeverFinish";
    [SerializeField] private string focusedFeverEndReturnTriggerName = "FeverEndReturn";
    [SerializeField] private float focusedFeverFinishAnimationWaitSeconds = 0.8f;

    [SerializeField] private string focusedActionButtonReactionTriggerName = "PressedReact";

    /// <summary>
    /// Range only limits the inspector slider. Code can still assign values outside 0 to 1.
    /// </summary>
    [SerializeField, Range(0f, 1f)]
    private float focusedActionButtonAlphaHitThreshold = 0.1f;

    [SerializeField] private Vector2 focusActionRewardPopupSpawnOffset = new Vector2(0f, 30f);

    [SerializeField] private float focusActionRewardPopupRiseDistance = 90f;
    [SerializeField] private float focusActionRewardPopupDuration = 0.8f;
    [SerializeField] private Color focusActionRewardPopupColor = Color.white;

    [SerializeField] private string levelUpPopupText = "Level UP!";
    [SerializeField] private int levelUpPopupFontSize = 48;
    [SerializeField] private Color levelUpPopupTextColor = Color.yellow;
    [SerializeField] private Vector2 levelUpPopupSpawnOffset = new Vector2(0f, 40f);
    [SerializeField] private float levelUpPopupRiseDistance = 110f;
    [SerializeField] private float levelUpPopupDuration = 0.9f;

    [SerializeField] private Vector2 focusActionInsufficientLevelMarkSizeDelta = new Vector2(72f, 72f);
    [SerializeField] private float focusActionInsufficientLevelMarkDuration = 0.35f;
    [SerializeField] private Color focusActionInsufficientLevelMarkColor = Color.white;

    [SerializeField] private string focusActionInsufficientLevelText = "Low Lv";
    [SerializeField] private Color focusActionInsufficientLevelTextColor = Color.red;
    [SerializeField] private Vector2 focusActionInsufficientLevelTextSpawnOffset = new Vector2(0f, 30f);
    [SerializeField] private float focusActionInsufficientLevelTextRiseDistance = 90f;
    [SerializeField] private float focusActionInsufficientLevelTextDuration = 0.8f;

    [Header("注視中ボタン 自動押下モード")]
    [SerializeField] private float focusActionAutoClickInterval = 1f;
    /// <summary>
    /// The on colour is a light green at full alpha, and the off colour is plain white.
    /// </summary>
    [SerializeField] private Color focusActionAutoClickModeOnColor = new Color(0.6f, 1f, 0.6f, 1f);
    [SerializeField] private Color focusActionAutoClickModeOffColor = Color.white;

    [Header("購入ボタン一覧")]
    [SerializeField] private List<PurchaseButtonData> purchaseButtonList = new List<PurchaseButtonData>();

    [SerializeField] private Color purchaseTooltipAffordableCostColor = Color.white;
    [SerializeField] private Color purchaseTooltipUnaffordableCostColor = Color.red;

    [SerializeField] private float pointAddInterval = 1f;
    [SerializeField] private int pointPerSecondFontSize = 40;
    [SerializeField] private string pointTextPrefix = "Points: ";

    [Header("ポイント表示演出")]
    [SerializeField] private float pointDisplayCatchUpTime = 0.85f;
    [SerializeField] private double pointDisplayMinSpeed = 12.0;

    [SerializeField] private string facilityLevelTextPrefix = "Lv:   ";
    [SerializeField]
    private string defaultFacilityTitleText = "None ";


    [SerializeField]
    private List<FacilityTitleData> facilityTitleList =
        new List<FacilityTitleData>();

    [Header("オートセーブ")]
    [SerializeField] private bool autoSaveDefaultEnabled = true;
    [SerializeField] private float autoSaveIntervalSeconds = 60f;
    /// <summary>
    /// The trailing spaces in these status and message texts are part of the strings.
    /// </summary>
    [SerializeField] private string autoSaveStatusOnText = "Auto: ON ";
    [SerializeField] private string autoSaveCompleteMessageText = "Saved.       ";
    [SerializeField] private float autoSaveMessageVisibleSeconds = 1.2f;
    [SerializeField] private float autoSaveMessageFadeSeconds = 1f;
    /// <summary>
    /// Private and not serialized, so it starts as true from this initializer, whatever
    /// autoSaveDefaultEnabled holds, until code assigns it.
    /// </summary>
    private bool isAutoSaveEnabled = true;

    /// <summary>
    /// These maps have no access modifier, so they are private. Like the other maps they are keyed
    /// by instance, so a swappedActionButtonData is a different key from the button data it stands
    /// in for.
    /// </summary>
    Dictionary<FocusActionButtonData, Animator> focusActionButtonAnimatorMap = new Dictionary<FocusActionButtonData, Animator>();
    Dictionary<FocusActionButtonData, Button> focusActionAutoClickModeButtonMap = new Dictionary<FocusActionButtonData, Button>();
    Dictionary<FocusActionButtonData, RuntimeAnimatorController> focusActionButtonDefaultAnimatorControllerMap = new Dictionary<FocusActionButtonData, RuntimeAnimatorController>();

    [Header("開発用ポイント2倍ボタン")]
    [SerializeField] private bool enableDeveloperDoublePointButtonFeature = true;
    [SerializeField] private int developerDoublePointButtonUnlockWPressCount = 10;

    [SerializeField] private float luckyButtonSpawnCheckIntervalSeconds = 30f;
    /// <summary>
    /// Range limits the inspector value to 0 to 1. If one roll is made per check, a 0.15 chance
    /// every 30 seconds averages one spawn per 200 seconds, which is shorter than the 300-second
    /// lifetime.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float luckyButtonSpawnChance = 0.15f;
    [SerializeField] private float luckyButtonLifetimeSeconds = 300f;
    [SerializeField] private double luckyButtonPointMultiplier = 1.2;
    [SerializeField] private string luckyButtonBonusText = "BONUS!";
    [SerializeField] private Color luckyButtonBonusTextColor = Color.yellow;
    [SerializeField] private int luckyButtonBonusTextFontSize = 48;
    [SerializeField] private Vector2 luckyButtonBonusPopupOffset = new Vector2(0f, 30f);
    [SerializeField] private float luckyButtonBonusPopupRiseDistance = 90f;
    [SerializeField] private float luckyButtonBonusPopupDuration = 0.8f;
    [SerializeField] private float luckyButtonDisappearDuration = 0.35f;
    [SerializeField] private float luckyButtonDisappearScaleMultiplier = 1.25f;

    /// <summary>
    /// Runtime-only private lists of spawned swap buttons, overlay buttons and their CanvasGroups.
    /// </summary>
    private List<FocusActionSwapButtonVisualEntry> focusActionSwapButtonVisualEntryList =
    new List<FocusActionSwapButtonVisualEntry>();
    private List<Button> focusedOverlayButtonInstanceList = new List<Button>();
    private List<CanvasGroup> focusedActionButtonCanvasGroupList = new List<CanvasGroup>();

    private int nextAutoClickActivationOrder = 1;

    [SerializeField] private float feverGaugeDrainDuration = 60f;
    /// <summary>
    /// The min/max pairs from here down are paired ranges for the size, lifetime, rise, sway
    /// amplitude and sway frequency of each smoke puff.
    /// </summary>
    [SerializeField] private Vector2 focusedUnitFeverSmokeSizeMin = new Vector2(40f, 40f);
    [SerializeField] private Vector2 focusedUnitFeverSmokeSizeMax = new Vector2(90f, 90f);

    [SerializeField] private float focusedUnitFeverSmokeLifetimeMin = 1.0f;
    [SerializeField] private float focusedUnitFeverSmokeLifetimeMax = 1.8f;

    [SerializeField] private float focusedUnitFeverSmokeRiseDistanceMin = 120f;
    [SerializeField] private float focusedUnitFeverSmokeRiseDistanceMax = 220f;

    [SerializeField] private float focusedUnitFeverSmokeSwayAmplitudeMin = 8f;
    [SerializeField] private float focusedUnitFeverSmokeSwayAmplitudeMax = 28f;

    [SerializeField] private float focusedUnitFeverSmokeSwayFrequencyMin = 1.2f;
    [SerializeField] private float focusedUnitFeverSmokeSwayFrequencyMax = 2.4f;

    /// <summary>
    /// The low-gauge interval of 0.08 s is shorter than the full-gauge interval of 0.45 s. Toward
    /// the low end, that means about 12.5 puffs per second, against about 2.2 at full gauge.
    /// </summary>
    [SerializeField] private float focusedUnitFeverSmokeSpawnIntervalAtFullGauge = 0.45f;
    [SerializeField] private float focusedUnitFeverSmokeSpawnIntervalAtLowGauge = 0.08f;

    [SerializeField, Range(0f, 1f)]
    private float focusedUnitFeverSmokeStartAlpha = 0.7f;

    [SerializeField] private float focusedUnitFeverSmokeStartScaleMin = 0.8f;
    [SerializeField] private float focusedUnitFeverSmokeStartScaleMax = 1.15f;
    /// <summary>
    /// Applied to a start scale between 0.8 and 1.15, a multiplier of 1.8 gives an end scale
    /// between 1.44 and 2.07.
    /// </summary>
    [SerializeField] private float focusedUnitFeverSmokeEndScaleMultiplier = 1.8f;

    /// <summary>
    /// These volumes are limited to 0 to 1 in the inspector, the same range that AudioSource volume
    /// uses.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float purchaseSeVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float focusedActionClickSeVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float focusedActionAutoClickLoopSeVolume = 1f;
    [SerializeField, Range(0f, 1f)] private float focusedActionFeverFinishSeVolume = 1f;
    /// <summary>
    /// Suffixes for large point values, one per step of 10^4 starting at 10^8; the trailing spaces
    /// in some entries are part of the displayed text, so trimming them changes how formatted
    /// numbers line up.
    /// </summary>
    private static readonly string[] JapaneseLargeUnits = new string[]
        {
            "B",    // 10^8
            "T",    // 10^12
            "Q",    // 10^16
            "q",    // 10^20
            "S ",    // 10^24
            "s",    // 10^28
            "O",    // 10^32
            "N",    // 10^36
            "d",    // 10^40
            "U",    // 10^44
            "D",    // 10^48
            "Td ",  // 10^52
            "Qd ",  // 10^56
            "Qn ",  // 10^60
            "Sd  ",  // 10^64
            "Ocg "   // 10^68
        };
}
