/*
 * Builds the game-play screen in one pass: a canvas and prefab holder from SceneKit, a node
 * carrying PurchaseButtonAreaController, then every label, area, layer, template and data list
 * that controller is handed through SceneKit.Set. The controller node must exist before any Set
 * call, and BuildMenu comes last because its MenuScreenController is given that same controller.
 * The unit, action and mini-unit builders make button templates under the prefab holder and return
 * data objects that point at them. Entries link both by object (a swap target holds another
 * action's data) and by name string (Beta names Alpha), so a rename must reach both places.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static PurchaseButtonAreaController;

/// <summary>
/// GamePlayScene as the engine would load it: the shop, owned units and mini units, the focus
/// view, the popups, the lucky button, the menu, and the plainest data that gives every job
/// something to act on. Prefab templates are kept under the inactive Prefabs holder.
/// </summary>
public static class GamePlayScene
{
    public static void Build()
    {
        Transform content = SceneKit.Screen("GameCanvas", out GameObject canvas);
        // Every template builder below receives this holder as its parent, so templates are kept
        // apart from the visible content tree.
        Transform prefabs = SceneKit.PrefabHolder();
        // One Sprite instance shared by every plain button in this scene, including those built by
        // the helpers it is passed to.
        Sprite buttonSprite = new Sprite("button");

        // This node has no offset or size because its only job is to carry the controller;
        // GetComponent works on the next line because the type was passed to Node.
        GameObject controllerNode = SceneKit.Node("GameController", content, 0f, 0f, 0f, 0f, typeof(PurchaseButtonAreaController));
        PurchaseButtonAreaController game = controllerNode.GetComponent<PurchaseButtonAreaController>();

        // Points, facility and autosave texts.
        SceneKit.Set(game, "pointTextTMP", SceneKit.Label("PointText", content, "", -440f, 300f, 400f, 100f));
        // All labels handed to the controller start with empty text; only fixed captions such as
        // Menu or x2 get their words at build time.
        SceneKit.Set(game, "facilityLevelText", SceneKit.Label("FacilityLevelText", content, "", 0f, 320f, 200f, 40f));
        SceneKit.Set(game, "facilityTitleText", SceneKit.Label("FacilityTitleText", content, "", 0f, 280f, 300f, 40f));
        SceneKit.Set(game, "autoSaveStatusText", SceneKit.Label("AutoSaveStatusText", content, "", 440f, 320f, 200f, 40f));
        SceneKit.Set(game, "autoSaveMessageText", SceneKit.Label("AutoSaveMessageText", content, "", 440f, 280f, 200f, 40f));

        // The shop list scrolls; owned units and mini units have their own areas.
        GameObject shopScroll = SceneKit.Node("ShopScroll", content, 500f, -40f, 280f, 560f, typeof(ScrollRect));
        // ShopList is made a child of ShopScroll and then set as the ScrollRect's content, so
        // scrolling moves the list; PlayerActions.Look reports that content's anchoredPosition.y
        // as scroll=.
        GameObject shopList = SceneKit.Node("ShopList", shopScroll.transform, 0f, 0f, 280f, 560f);
        shopScroll.GetComponent<ScrollRect>().content = shopList.GetComponent<RectTransform>();
        // The list's transform, not the scroll view, is the area handed over for shop buttons, so
        // anything placed there sits inside the scrolled content.
        SceneKit.Set(game, "purchaseButtonArea", shopList.transform);
        SceneKit.Set(game, "purchaseButtonScrollRect", shopScroll.GetComponent<ScrollRect>());
        SceneKit.Set(game, "unitButtonArea", SceneKit.Node("UnitArea", content, -500f, -40f, 240f, 560f).transform);
        SceneKit.Set(game, "miniUnitArea", SceneKit.Node("MiniUnitArea", content, 0f, -300f, 600f, 100f).transform);

        // The tooltip root is a picture, and its cost and description labels are its children, so
        // they move and hide with it.
        GameObject shopTooltip = SceneKit.Picture("ShopTooltip", content, new Sprite("tooltip"), 250f, 0f, 260f, 160f).gameObject;
        SceneKit.Set(game, "purchaseTooltipRoot", shopTooltip);
        SceneKit.Set(game, "purchaseTooltipCostText", SceneKit.Label("ShopTooltipCost", shopTooltip.transform, "", 0f, 40f, 240f, 40f));
        SceneKit.Set(game, "purchaseTooltipDescriptionText", SceneKit.Label("ShopTooltipText", shopTooltip.transform, "", 0f, -20f, 240f, 80f));

        // Builds the focus-view parts under content and hands them to the same controller; it
        // needs nothing built above except content and the sprite.
        BuildFocusView(game, content, buttonSprite);

        // Popups, the level-reached message, the lucky button and the developer x2 button.
        GameObject popupLayer = SceneKit.Node("PopupLayer", content, 0f, 0f, 1280f, 720f);
        SceneKit.Set(game, "focusActionRewardPopupLayer", popupLayer.GetComponent<RectTransform>());
        // The reward popup template is only a label, built under the prefab holder rather than in
        // the popup layer.
        SceneKit.Set(game, "focusActionRewardPopupPrefab", SceneKit.Label("Popup", prefabs, "", 0f, 0f, 200f, 60f));

        SceneKit.Set(game, "unitLevelReachedMessageLayer", SceneKit.Node("MessageLayer", content, 0f, 0f, 1280f, 720f).GetComponent<RectTransform>());
        // The button gets no caption of its own (null text); the MessageText child label added
        // next carries the words instead.
        Button message = SceneKit.ButtonNode("LevelMessage", prefabs, null, new Sprite("message"), 0f, 0f, 520f, 180f);
        SceneKit.Label("MessageText", message.transform, "", 0f, 0f, 500f, 160f);
        SceneKit.Set(game, "unitLevelReachedMessagePrefab", message.gameObject);

        SceneKit.Set(game, "luckyButtonSpawnArea", SceneKit.Node("LuckyArea", content, 0f, 200f, 600f, 100f).GetComponent<RectTransform>());
        SceneKit.Set(game, "luckyButtonPrefab", SceneKit.ButtonNode("LuckyButton", prefabs, null, new Sprite("lucky"), 0f, 0f, 80f, 80f).gameObject);
        SceneKit.Set(game, "luckyButtonSpawnChance", 0.5f);

        SceneKit.Set(game, "developerDoublePointButton", SceneKit.ButtonNode("DevX2Button", content, "x2", buttonSprite, -440f, 220f, 80f, 40f));

        SceneKit.Set(game, "purchaseSeClip", new AudioClip("purchase", 0.5f));
        // Start points of 10 match Alpha's purchase cost of 10 and fall short of Beta's 30; the
        // value is a double (10d), the same type as purchaseCost.
        SceneKit.Set(game, "startPoints", 10d);
        // The shop entries are Alpha then Beta; Beta's show condition refers to Alpha by its
        // buttonName string, so the two must stay in step.
        SceneKit.Set(game, "purchaseButtonList", new List<PurchaseButtonData> { Alpha(prefabs, buttonSprite), Beta(prefabs, buttonSprite) });
        SceneKit.Set(game, "miniUnitList", new List<MiniUnitData> { Helper(prefabs, buttonSprite) });
        SceneKit.Set(game, "facilityTitleList", new List<FacilityTitleData>
        {
            new FacilityTitleData { entryName = "Stall", requiredFacilityLevel = 1, titleText = "Stall" },
            new FacilityTitleData { entryName = "Shop", requiredFacilityLevel = 3, titleText = "Shop" }
        });

        // Built last, because the menu controller is handed the game controller created at the
        // top.
        BuildMenu(game, content, buttonSprite);
    }

    /// <summary>
    /// The focus view that opens when an owned unit is clicked.
    /// </summary>
    private static void BuildFocusView(PurchaseButtonAreaController game, Transform content, Sprite buttonSprite)
    {
        // Every focus-view part below is a child of this 560 by 560 view, offset 120 to the left
        // of centre.
        GameObject view = SceneKit.Node("FocusView", content, -120f, 0f, 560f, 560f);
        Transform at = view.transform;

        // The unit image starts with no sprite; of the two units, only Beta's data sets a
        // focusedUnitSprite.
        Image unitImage = SceneKit.Picture("FocusedUnit", at, null, 0f, 0f, 400f, 400f);
        SceneKit.Set(game, "focusedUnitImage", unitImage);
        // The animator is added to the image's own GameObject, so the image and the animator
        // handed over belong to one object.
        SceneKit.Set(game, "focusedUnitAnimator", unitImage.gameObject.AddComponent<Animator>());
        SceneKit.Set(game, "focusedUnitButtonLayer", SceneKit.Node("FocusButtons", at, 0f, 0f, 560f, 560f).GetComponent<RectTransform>());
        SceneKit.Set(game, "focusActionSwapAnimationLayer", SceneKit.Node("SwapEffectLayer", at, 0f, 0f, 560f, 560f).GetComponent<RectTransform>());

        GameObject tooltip = SceneKit.Picture("ActionTooltip", at, new Sprite("tooltip"), 0f, 240f, 360f, 60f).gameObject;
        SceneKit.Set(game, "focusActionTooltipRoot", tooltip);
        SceneKit.Set(game, "focusActionTooltipText", SceneKit.Label("ActionTooltipText", tooltip.transform, "", 0f, 0f, 340f, 50f));

        // The gauge is a picture; Look prints its fill only once fillAmount drops below 1.
        SceneKit.Set(game, "focusedUnitLevelText", SceneKit.Label("FocusedUnitLevel", at, "", -200f, 240f, 120f, 40f));
        SceneKit.Set(game, "focusedUnitFeverGaugeFillImage", SceneKit.Picture("FeverGauge", at, new Sprite("gauge"), 0f, -250f, 400f, 24f));

        // Start and finish roots share one position and size; each wraps its own button, and both
        // the root and the button are handed over.
        GameObject feverStart = SceneKit.Node("FeverStart", at, 200f, -200f, 140f, 60f);
        SceneKit.Set(game, "focusedUnitFeverStartButtonRoot", feverStart);
        SceneKit.Set(game, "focusedUnitFeverStartButton", SceneKit.ButtonNode("FeverStartButton", feverStart.transform, "FEVER!", buttonSprite, 0f, 0f, 140f, 60f));
        GameObject feverFinish = SceneKit.Node("FeverFinish", at, 200f, -200f, 140f, 60f);
        SceneKit.Set(game, "focusedUnitFeverFinishButtonRoot", feverFinish);
        SceneKit.Set(game, "focusedUnitFeverFinishButton", SceneKit.ButtonNode("FeverFinishButton", feverFinish.transform, "Finish!", buttonSprite, 0f, 0f, 140f, 60f));

        SceneKit.Set(game, "focusedUnitFeverSmokeLayer", SceneKit.Node("SmokeLayer", at, 0f, 0f, 560f, 560f).GetComponent<RectTransform>());
        SceneKit.Set(game, "focusedUnitFeverSmokeSpawnArea", SceneKit.Node("SmokeArea", at, 0f, -150f, 300f, 60f).GetComponent<RectTransform>());
        SceneKit.Set(game, "focusedUnitFeverSmokeSprite", new Sprite("smoke"));
        SceneKit.Set(game, "focusActionInsufficientLevelMarkSprite", new Sprite("low_level_mark"));
        SceneKit.Set(game, "feverGaugeDrainDuration", 10f);

        // The contract button mirrors the fever ones on the left side; it has no caption, and its
        // ContractLabel child is handed over separately as its text.
        GameObject contract = SceneKit.Node("ContractRoot", at, -200f, -200f, 140f, 60f);
        Button contractButton = SceneKit.ButtonNode("ContractButton", contract.transform, null, buttonSprite, 0f, 0f, 140f, 60f);
        SceneKit.Set(game, "focusedUnitPermanentContractButtonRoot", contract);
        SceneKit.Set(game, "focusedUnitPermanentContractButton", contractButton);
        SceneKit.Set(game, "focusedUnitPermanentContractButtonText", SceneKit.Label("ContractLabel", contractButton.transform, "", 0f, 0f, 140f, 60f));
    }

    /// <summary>
    /// The first unit: bought with the start points, and holding every kind of focus action.
    /// </summary>
    private static PurchaseButtonData Alpha(Transform prefabs, Sprite buttonSprite)
    {
        // One animator controller instance, shared by every action button built with it here.
        RuntimeAnimatorController actionAnimator = new RuntimeAnimatorController("ActionButton", "PressedReact");

        // Cheer is never added to alpha.focusActionButtons; it is reachable only as Pat's swap
        // target.
        FocusActionButtonData cheer = Action(prefabs, "Cheer", 0f, -120f, actionAnimator);

        FocusActionButtonData pat = Action(prefabs, "Pat", -120f, -120f, actionAnimator);
        pat.clickSeClip = new AudioClip("pat", 0.2f);
        pat.autoClickModeButtonPrefab = SceneKit.ButtonNode("PatAuto", prefabs, "Auto", new Sprite("auto"), 0f, 0f, 60f, 40f).gameObject;
        pat.autoClickModeDescription = "Pats by itself every second.";
        pat.autoClickLoopAnimatorController = new RuntimeAnimatorController("ActionButtonLoop", "PressedReact");
        pat.swapTargets.Add(new FocusActionButtonSwapTargetData
        {
            swapTargetName = "Cheer",
            swapButtonPrefab = SceneKit.ButtonNode("PatSwap", prefabs, "Swap", new Sprite("swap"), 0f, 0f, 80f, 80f).gameObject,
            swappedActionButtonData = cheer,
            swapTooltipDescription = "Swap Pat for Cheer.",
            restoreTooltipDescription = "Back to Pat.",
            swapAnimationPrefab = Effect(prefabs, "SwapEffect"),
            unlockUnitLevel = 2
        });

        FocusActionButtonData feed = Action(prefabs, "Feed", 120f, -120f, actionAnimator);
        feed.requiredUnitLevel = 3;

        FocusActionButtonData rush = Action(prefabs, "Rush", 0f, 120f, actionAnimator);
        rush.showOnlyInFeverMode = true;

        FocusActionButtonData bonus = Action(prefabs, "Bonus", 120f, 120f, actionAnimator);
        bonus.showOnlyAfterFeverFinish = true;

        PurchaseButtonData alpha = Unit(prefabs, buttonSprite, "Alpha", 10d, 1d);
        alpha.focusedUnitAnimatorController = new RuntimeAnimatorController("AlphaFocus", "React", "FeverFinish", "FeverEndReturn");
        alpha.autoClickLoopSeClip = new AudioClip("auto_loop", 1f);
        alpha.feverFinishSeClip = new AudioClip("fever_finish", 0.8f);
        alpha.feverGaugeMaxValue = 20;
        alpha.contractDurationSeconds = 180f;
        alpha.permanentContractCost = 20;
        // The order here is Pat, Feed, Rush, Bonus; Feed needs unit level 3, while Rush and Bonus
        // depend on fever state.
        alpha.focusActionButtons.AddRange(new[] { pat, feed, rush, bonus });
        alpha.levelReachedMessages.Add(new UnitLevelReachedMessageData { entryName = "Lv2", messageText = "Alpha reached Lv.2!", targetLevel = 2 });
        return alpha;
    }

    /// <summary>
    /// The second unit: its shop button shows once Alpha reaches level 2.
    /// </summary>
    private static PurchaseButtonData Beta(Transform prefabs, Sprite buttonSprite)
    {
        PurchaseButtonData beta = Unit(prefabs, buttonSprite, "Beta", 30d, 5d);
        beta.showCondition = ShowCondition.RequiredMainUnitLevel;
        // Must be spelled as Alpha's buttonName, which Unit sets from the same name argument.
        beta.requiredMainUnitButtonName = "Alpha";
        beta.requiredMainUnitLevelToShowPurchaseButton = 2;
        beta.focusedUnitSprite = new Sprite("beta_large");
        // Poke is built with a null animator, so Action adds no Animator to its button.
        beta.focusActionButtons.Add(Action(prefabs, "Poke", 0f, -120f, null));
        return beta;
    }

    /// <summary>
    /// Builds both templates for one unit from its name: with Alpha, cost 10 and 1 a second, the
    /// nodes are AlphaUnit (sprite alpha) and AlphaShop, and the description reads Alpha makes 1 a
    /// second.
    /// </summary>
    private static PurchaseButtonData Unit(Transform prefabs, Sprite buttonSprite, string name, double cost, double perSecond)
    {
        GameObject unitButton = SceneKit.ButtonNode(name + "Unit", prefabs, name, new Sprite(name.ToLowerInvariant()), 0f, 0f, 160f, 160f).gameObject;
        unitButton.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("UnitButton", "ContractEnd");

        return new PurchaseButtonData
        {
            buttonName = name,
            purchaseButtonPrefab = SceneKit.ButtonNode(name + "Shop", prefabs, name, buttonSprite, 0f, 0f, 260f, 80f).gameObject,
            unitButtonPrefab = unitButton,
            purchaseDescription = name + " makes " + perSecond + " a second.",
            purchaseCost = cost,
            pointProductionPerSecond = perSecond
        };
    }

    /// <summary>
    /// The x and y go into anchoredPosition of the returned data, not into the template, which is
    /// always built at 0,0 and 100 by 100; the sprite is the lowercased name, so Pat uses pat.
    /// </summary>
    private static FocusActionButtonData Action(Transform prefabs, string name, float x, float y, RuntimeAnimatorController animator)
    {
        GameObject button = SceneKit.ButtonNode(name, prefabs, name, new Sprite(name.ToLowerInvariant()), 0f, 0f, 100f, 100f).gameObject;

        if (animator != null)
        {
            button.AddComponent<Animator>().runtimeAnimatorController = animator;
        }

        return new FocusActionButtonData { actionButtonName = name, buttonPrefab = button, anchoredPosition = new Vector2(x, y) };
    }

    /// <summary>
    /// Every effect uses the swap_effect sprite whatever its name; only the node and its animator
    /// controller take the name.
    /// </summary>
    private static GameObject Effect(Transform prefabs, string name)
    {
        GameObject effect = SceneKit.Picture(name, prefabs, new Sprite("swap_effect"), 0f, 0f, 220f, 220f).gameObject;
        effect.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController(name);
        return effect;
    }

    /// <summary>
    /// The mini unit: clicks level it up, and its upgrade button buys the upgrade steps.
    /// </summary>
    private static MiniUnitData Helper(Transform prefabs, Sprite buttonSprite)
    {
        MiniUnitData helper = new MiniUnitData
        {
            miniUnitName = "Helper",
            purchaseButtonPrefab = SceneKit.ButtonNode("HelperShop", prefabs, "Helper", buttonSprite, 0f, 0f, 260f, 80f).gameObject,
            miniUnitButtonPrefab = SceneKit.ButtonNode("Helper", prefabs, null, new Sprite("helper"), 0f, 0f, 100f, 100f).gameObject,
            purchaseDescription = "A helper that makes 1 a second.",
            upgradeButtonPrefab = SceneKit.ButtonNode("HelperUpgrade", prefabs, "Upgrade", buttonSprite, 0f, 0f, 140f, 36f).gameObject,
            purchaseCost = 15,
            basePointProductionPerSecond = 1,
            initialLevelUpCost = 10
        };
        // Upgrade steps are added in order, Tools at 30 and then Training at 100.
        helper.upgradeSteps.Add(new MiniUnitUpgradeStepData { upgradeStepName = "Tools", upgradeDescription = "Better tools.", upgradeCost = 30 });
        helper.upgradeSteps.Add(new MiniUnitUpgradeStepData { upgradeStepName = "Training", upgradeCost = 100 });
        return helper;
    }

    /// <summary>
    /// The menu: its open button, the button list, the volume panel and the erase confirm panel.
    /// </summary>
    private static void BuildMenu(PurchaseButtonAreaController game, Transform content, Sprite buttonSprite)
    {
        GameObject menu = SceneKit.Node("Menu", content, 0f, 0f, 1280f, 720f, typeof(MenuScreenController));
        MenuScreenController controller = menu.GetComponent<MenuScreenController>();
        // This reference is the only link built here between the menu and the game controller.
        SceneKit.Set(controller, "purchaseButtonAreaController", game);
        // The open button is a child of the menu node, not of menuRoot, so it stays outside the
        // panel.
        SceneKit.Set(controller, "menuOpenButton", SceneKit.ButtonNode("MenuButton", menu.transform, "Menu", buttonSprite, 580f, 320f, 100f, 50f));

        GameObject root = SceneKit.Picture("MenuRoot", menu.transform, new Sprite("menu_panel"), 0f, 0f, 600f, 500f).gameObject;
        SceneKit.Set(controller, "menuRoot", root);
        // Look hides everything under a CanvasGroup whose alpha is 0, so this group's alpha
        // decides whether the panel shows in the text view.
        SceneKit.Set(controller, "menuCanvasGroup", root.AddComponent<CanvasGroup>());

        GameObject list = SceneKit.Node("MenuList", root.transform, 0f, 50f, 300f, 300f);
        SceneKit.Set(controller, "menuButtonListRoot", list);
        SceneKit.Set(controller, "volumeButton", SceneKit.ButtonNode("VolumeButton", list.transform, "Volume", buttonSprite, 0f, 120f, 260f, 50f));
        Button autoSave = SceneKit.ButtonNode("AutoSaveButton", list.transform, null, buttonSprite, 0f, 60f, 260f, 50f);
        SceneKit.Set(controller, "autoSaveToggleButton", autoSave);
        SceneKit.Set(controller, "autoSaveToggleButtonText", SceneKit.Label("AutoSaveLabel", autoSave.transform, "", 0f, 0f, 260f, 50f));
        SceneKit.Set(controller, "gameExitButton", SceneKit.ButtonNode("ExitButton", list.transform, "Exit", buttonSprite, 0f, 0f, 260f, 50f));
        SceneKit.Set(controller, "closeButton", SceneKit.ButtonNode("CloseButton", list.transform, "Close", buttonSprite, 0f, -60f, 260f, 50f));
        SceneKit.Set(controller, "dataDeleteButton", SceneKit.ButtonNode("EraseButton", root.transform, "Erase data", buttonSprite, 0f, -180f, 260f, 50f));

        // The volume and erase panels both sit at the panel centre, over the same area as the
        // button list.
        GameObject volume = SceneKit.Node("VolumePanel", root.transform, 0f, 0f, 400f, 200f);
        SceneKit.Set(controller, "volumeSettingPanelRoot", volume);
        SceneKit.Set(controller, "volumeSlider", SceneKit.Node("VolumeSlider", volume.transform, 0f, 40f, 300f, 30f, typeof(Slider)).GetComponent<Slider>());
        SceneKit.Set(controller, "volumeBackButton", SceneKit.ButtonNode("VolumeBack", volume.transform, "Back", buttonSprite, 0f, -40f, 160f, 50f));

        GameObject erase = SceneKit.Node("ErasePanel", root.transform, 0f, 0f, 400f, 200f);
        SceneKit.Set(controller, "dataDeleteConfirmPanelRoot", erase);
        SceneKit.Set(controller, "dataDeleteConfirmMessageText", SceneKit.Label("EraseMessage", erase.transform, "", 0f, 60f, 380f, 50f));
        // Like the contract button, OK has no caption and a separate child label handed over as
        // its text.
        Button eraseYes = SceneKit.ButtonNode("EraseOK", erase.transform, null, buttonSprite, -90f, -40f, 160f, 50f);
        SceneKit.Set(controller, "dataDeleteYesButton", eraseYes);
        SceneKit.Set(controller, "dataDeleteYesButtonText", SceneKit.Label("EraseOKLabel", eraseYes.transform, "", 0f, 0f, 160f, 50f));
        SceneKit.Set(controller, "dataDeleteNoButton", SceneKit.ButtonNode("EraseCancel", erase.transform, "Cancel", buttonSprite, 90f, -40f, 160f, 50f));
    }
}
