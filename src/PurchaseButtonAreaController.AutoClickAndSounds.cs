/*
 * Drives the focus-view feedback: fading popups for reward and insufficient-level messages, the
 * per-action auto-click toggle button, and the timing and sound that follow from auto-click state.
 * When auto-click is turned on or off, SetFocusActionAutoClickMode updates the action's timer and
 * activation order. It then refreshes the button animator, the toggle color, the focused unit's
 * background loop, the loop sound, the point text and any open tooltips.
 * ProcessFocusActionAutoClickModes turns elapsed frame time into whole auto-clicks and returns the
 * points earned. One shared AudioSource carries three kinds of focus sound: the finish sound, the
 * manual click sound and the auto-click loop. Boolean flags decide which of them may take the
 * source, and a request version counter lets wait coroutines detect that a newer request has
 * replaced them.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// 購入ボタン情報管理クラス
/// </summary>
public partial class PurchaseButtonAreaController : MonoBehaviour
{
    #region コルーチン

    /// <summary>
    /// フォーカスアクションレベル不足表示の色変化＋消滅処理
    /// </summary>
    private IEnumerator PlayFocusActionInsufficientLevelMarkCoroutine(Image markImage)
    {
        // The image may already be gone when the coroutine starts; Unity's overloaded null check
        // treats a destroyed object as null, so nothing is animated or destroyed.
        if (markImage == null)
        {
            yield break;
        }

        // The color is captured once, so RGB stays fixed and only alpha is faded from its starting
        // value.
        Color startColor = markImage.color;

        float elapsed = 0f;
        // The lower bound keeps the division below from dividing by zero; a configured duration of
        // 0 becomes 0.01 seconds, so the mark fades out within about one frame.
        float duration = Mathf.Max(0.01f, focusActionInsufficientLevelMarkDuration);

        while (elapsed < duration)
        {
            // The check is repeated every frame because the image can be destroyed by other code
            // between yields.
            if (markImage == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;

            // Example: with a duration of 0.5 s and 0.25 s elapsed, the rate is 0.5 and a starting
            // alpha of 1 becomes 0.5. The clamp caps the rate at 1 when the last frame overshoots.
            float rate = Mathf.Clamp01(elapsed / duration);

            Color color = startColor;
            color.a = Mathf.Lerp(startColor.a, 0f, rate);

            markImage.color = color;

            yield return null;
        }

        // The loop only exits once the rate has reached 1, so the image is fully transparent when
        // its object is destroyed.
        if (markImage != null)
        {
            Destroy(markImage.gameObject);
        }
    }

    /// <summary>
    /// フォーカスアクションレベル不足表示を、文字色変更＋上昇＋消滅で出す
    /// </summary>
    private void ShowFocusActionInsufficientLevelTextPopup(PointerEventData pointerEventData)
    {
        // Without a popup layer or prefab, nothing is spawned and the click gives no visual
        // feedback.
        if (focusActionRewardPopupLayer == null)
        {
            return;
        }

        if (focusActionRewardPopupPrefab == null)
        {
            return;
        }

        Vector2 localPoint;
        // If the pointer position can't be converted to a point in the popup layer, no popup is
        // created.
        if (!TryGetFocusActionPopupLocalPoint(pointerEventData, out localPoint))
        {
            return;
        }

        // The prefab is parented to the popup layer, so the anchored position set below is
        // measured inside that layer.
        TextMeshProUGUI popupText = Instantiate(
            focusActionRewardPopupPrefab,
            focusActionRewardPopupLayer
        );

        // Text and color replace the prefab's own values; the fade coroutine also starts from this
        // configured color, not from the prefab's color.
        popupText.text = focusActionInsufficientLevelText;
        popupText.color = focusActionInsufficientLevelTextColor;

        RectTransform popupRect = popupText.rectTransform;

        // Centered anchors and pivot make anchoredPosition an offset from the center of the parent
        // layer, with the text centered on that point.
        popupRect.anchorMin = new Vector2(0.5f, 0.5f);
        popupRect.anchorMax = new Vector2(0.5f, 0.5f);
        popupRect.pivot = new Vector2(0.5f, 0.5f);

        // The spawn offset is added to the pointer point. For example, a point of (120, -40) with
        // an offset of (0, 30) places the text at (120, -10).
        popupRect.anchoredPosition =
            localPoint + focusActionInsufficientLevelTextSpawnOffset;

        // The scale is reset so that the parent layer's scale alone decides the popup's size.
        popupRect.localScale = Vector3.one;

        // The coroutine runs on this component, so disabling or destroying it stops the animation.
        StartCoroutine(PlayFocusActionInsufficientLevelTextPopupCoroutine(popupText));
    }

    /// <summary>
    /// フォーカスアクションレベル不足テキスト演出
    /// </summary>
    private IEnumerator PlayFocusActionInsufficientLevelTextPopupCoroutine(
        TextMeshProUGUI popupText
    )
    {
        // A null text means there is nothing to move or fade, so the coroutine ends at once.
        if (popupText == null)
        {
            yield break;
        }

        RectTransform popupRect = popupText.rectTransform;

        // The start position is read after ShowFocusActionInsufficientLevelTextPopup has placed
        // the popup, so the rise begins at the spawn point plus its offset.
        Vector2 startPos = popupRect.anchoredPosition;
        // Example: with a rise distance of 40 and a start of (100, 0), the end is (100, 40), and
        // at rate 0.5 the text sits at (100, 20).
        Vector2 endPos = startPos + new Vector2(
            0f,
            focusActionInsufficientLevelTextRiseDistance
        );

        // The fade starts from the configured color, so the alpha is taken from the settings and
        // not from the text's current color.
        Color startColor = focusActionInsufficientLevelTextColor;

        float elapsed = 0f;
        // The duration is clamped for the same reason as in the mark fade: a zero setting must not
        // cause a division by zero.
        float duration = Mathf.Max(0.01f, focusActionInsufficientLevelTextDuration);

        while (elapsed < duration)
        {
            // The text can be destroyed between frames, and touching its RectTransform afterwards
            // would throw.
            if (popupText == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;

            float rate = Mathf.Clamp01(elapsed / duration);

            // 上へ上昇
            popupRect.anchoredPosition = Vector2.Lerp(startPos, endPos, rate);

            // 透明度だけ変更（Alphaだけ指定）
            Color color = startColor;
            color.a = Mathf.Lerp(startColor.a, 0f, rate);

            popupText.color = color;

            yield return null;
        }

        // After the loop the text is fully transparent, so removing it causes no visible pop.
        if (popupText != null)
        {
            Destroy(popupText.gameObject);
        }
    }

    /// <summary>
    /// フォーカスアクション報酬演出コルーチン
    /// </summary>
    private IEnumerator PlayFocusActionRewardPopupCoroutine(TextMeshProUGUI popupText)
    {
        // A null argument ends the coroutine before any RectTransform access.
        if (popupText == null)
        {
            yield break;
        }

        RectTransform popupRect = popupText.rectTransform;

        Vector2 startPos = popupRect.anchoredPosition;
        // The popup rises straight up by focusActionRewardPopupRiseDistance over the whole
        // duration.
        Vector2 endPos = startPos + new Vector2(0f, focusActionRewardPopupRiseDistance);

        // Like the other popups, this one fades from the configured reward color and not from the
        // prefab's color.
        Color startColor = focusActionRewardPopupColor;
        Color color = startColor;

        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, focusActionRewardPopupDuration);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // At rate 1 the popup has reached the end position and alpha 0 on the same frame, and
            // the loop then exits.
            float rate = Mathf.Clamp01(elapsed / duration);

            popupRect.anchoredPosition = Vector2.Lerp(startPos, endPos, rate);

            color = startColor;
            color.a = Mathf.Lerp(startColor.a, 0f, rate);

            popupText.color = color;

            yield return null;
        }

        // The popup object is removed once the animation completes.
        Destroy(popupText.gameObject);
    }

    #endregion

    #region 内部処理

    /// <summary>
    /// 自動クリックモード制御ボタン生成
    /// フォーカスボタンの上に、独立したフォーカスアクションボタンを生成
    /// </summary>
    private void CreateFocusActionAutoClickModeButton(
        PurchaseButtonData unitData,
        FocusActionButtonData actionData,
        List<FocusOverlayEntry> overlayEntries
    )
    {
        // Without the focused-unit layer there is nowhere to place the button, so it is not
        // created.
        if (focusedUnitButtonLayer == null)
        {
            return;
        }

        // The click handler checks this same condition again, so a button that becomes invalid
        // later still ignores clicks.
        if (!CanShowFocusActionAutoClickModeButton(unitData, actionData))
        {
            return;
        }

        // Each call creates a new instance from the prefab configured on the action data.
        GameObject buttonObject = Instantiate(
            actionData.autoClickModeButtonPrefab,
            focusedUnitButtonLayer
        );

        // A prefab without a RectTransform skips positioning, but the RectTransform, null or not,
        // is still passed to RegisterFocusOverlayEntry below.
        RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();

        if (buttonRect != null)
        {
            // Center anchors and pivot make the position relative to the layer center, the same
            // frame used for the parent action button's anchoredPosition.
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);

            // row同士の相対座標 + 自動クリックボタンのオフセット
            buttonRect.anchoredPosition =
                actionData.anchoredPosition + actionData.autoClickModeButtonOffset;

            // The scale is reset so that the button's size comes from the layer alone.
            buttonRect.localScale = Vector3.one;
        }

        // 親アクションボタンより手前に表示
        int overlayDrawOrder =
            actionData.drawOrder + actionData.autoClickDrawOrderOffset;

        // Example: an action drawOrder of 5 with an auto-click offset of 1 gives an overlay order
        // of 6, so the toggle sorts after its parent button.
        RegisterFocusOverlayEntry(overlayEntries, buttonRect, overlayDrawOrder);

        // Without a Button the warning is logged and setup stops, but the created object stays in
        // the layer and in the overlay entry list, with no listeners.
        Button button = buttonObject.GetComponent<Button>();

        if (button == null)
        {
            Debug.LogWarning(
                unitData.buttonName +
                " > " +
                actionData.actionButtonName +
                " autoClickModeButtonPrefab has no Button.           "
            );
            return;
        }

        // The map is keyed by action data and holds one button per action; creating another button
        // for the same action replaces the earlier entry.
        // RefreshFocusActionAutoClickModeButtonVisual finds the button through this map.
        focusActionAutoClickModeButtonMap[actionData] = button;

        // The button is registered with the other focused overlay buttons.
        RegisterFocusedOverlayButton(button);

        // 真っ暗緊急表示中は、フォーカス系ボタンを押せない
        button.interactable = !IsFocusedOverlayInputLocked();

        // The enter and exit listeners drive the auto-click tooltip hover state that
        // SetFocusActionAutoClickMode checks before refreshing the tooltip.
        AddEventTriggerListener(
            buttonObject,
            EventTriggerType.PointerEnter,
            eventData => OnPointerEnterAutoClickModeButton(actionData)
        );

        AddEventTriggerListener(
            buttonObject,
            EventTriggerType.PointerExit,
            eventData => OnPointerExitAutoClickModeButton(actionData)
        );

        // The click goes through an EventTrigger instead of Button.onClick because the pointer
        // position is needed for the insufficient-level feedback.
        AddEventTriggerListener(
            buttonObject,
            EventTriggerType.PointerClick,
            eventData =>
            {
                // The EventTrigger passes BaseEventData; anything that is not pointer data carries
                // no position and is ignored.
                PointerEventData pointerEventData = eventData as PointerEventData;

                if (pointerEventData == null)
                {
                    return;
                }

                OnClickAutoClickModeButton(unitData, actionData, pointerEventData);
            }
        );

        // The toggle's first color is set from the action's current auto-click state, so a button
        // recreated while auto-click is on shows as on.
        RefreshFocusActionAutoClickModeButtonVisual(actionData);

        // 自動クリックボタンも暗くしない
        DisableButtonDarkening(button);
    }

    /// <summary>
    /// 自動クリックモード制御ボタンクリック時
    /// フォーカスアクションと全く同じ条件でだけ計算できる
    /// </summary>
    private void OnClickAutoClickModeButton(
        PurchaseButtonData unitData,
        FocusActionButtonData actionData,
        PointerEventData pointerEventData
    )
    {
        // 真っ暗緊急表示中はフォーカス系ボタン操作不可
        if (IsFocusedOverlayInputLocked())
        {
            // While overlay input is locked the click does nothing, even if the button's
            // interactable flag is out of date.
            return;
        }

        // The condition may have changed since the button was created, so it is checked again on
        // each click.
        if (!CanShowFocusActionAutoClickModeButton(unitData, actionData))
        {
            return;
        }

        // Each click flips the current state: off goes to on, on goes to off.
        bool isNextEnabled = !actionData.isAutoClickModeEnabled;

        // ON操作の場合、必要レベルに達していなければ計算開始させない
        if (isNextEnabled && !CanPressFocusActionButton(unitData, actionData))
        {
            // Only turning auto-click on requires the action to be pressable. Turning it off is
            // always allowed, so a player can stop auto-click after the action becomes
            // unavailable.
            ShowFocusActionInsufficientLevelFeedback(pointerEventData);
            return;
        }

        // SetFocusActionAutoClickMode applies the new state and all of its visual and sound
        // updates.
        SetFocusActionAutoClickMode(unitData, actionData, isNextEnabled);
    }

    /// <summary>
    /// フォーカスアクション切り替えボタンの見た目管理登録
    /// </summary>
    private void RegisterFocusActionSwapButtonVisual(
        Button button,
        FocusActionButtonData baseActionData,
        int swapTargetIndex
    )
    {
        if (button == null)
        {
            return;
        }

        if (baseActionData == null)
        {
            return;
        }

        // Each registration adds a new entry and nothing removes duplicates, so calling this twice
        // for the same button adds it twice.
        FocusActionSwapButtonVisualEntry entry = new FocusActionSwapButtonVisualEntry();

        entry.button = button;
        entry.baseActionData = baseActionData;
        entry.swapTargetIndex = swapTargetIndex;

        focusActionSwapButtonVisualEntryList.Add(entry);
    }

    /// <summary>
    /// フォーカスアクション切り替えボタンが現在選択中か判定
    /// </summary>
    private bool IsFocusActionSwapButtonActive(
        FocusActionButtonData baseActionData,
        int swapTargetIndex
    )
    {
        // A swap button with no base action is never shown as selected.
        if (baseActionData == null)
        {
            return false;
        }

        // A swap button counts as selected when its index equals the index currently stored on the
        // base action.
        return baseActionData.currentSwapTargetIndex == swapTargetIndex;
    }

    /// <summary>
    /// フォーカスアクション切り替えボタン色更新
    /// </summary>
    private void RefreshFocusActionSwapButtonVisuals()
    {
        // Entries whose button has been destroyed stay in the list and are skipped here through
        // Unity's null check.
        for (int i = 0; i < focusActionSwapButtonVisualEntryList.Count; i++)
        {
            FocusActionSwapButtonVisualEntry entry =
                focusActionSwapButtonVisualEntryList[i];

            if (entry == null)
            {
                continue;
            }

            if (entry.button == null)
            {
                continue;
            }

            // The button's target graphic is used first; if none is assigned, a Graphic on the
            // button's own object is used instead.
            Graphic targetGraphic = entry.button.targetGraphic;

            if (targetGraphic == null)
            {
                targetGraphic = entry.button.GetComponent<Graphic>();
            }

            if (targetGraphic == null)
            {
                continue;
            }

            bool isActive = IsFocusActionSwapButtonActive(
                entry.baseActionData,
                entry.swapTargetIndex
            );

            // Swap buttons reuse the auto-click on/off colors to show selected and unselected
            // states.
            targetGraphic.color = isActive
                ? focusActionAutoClickModeOnColor
                : focusActionAutoClickModeOffColor;
        }
    }

    /// <summary>
    /// フォーカスアクション自動クリックモード制御ボタンの色更新
    /// </summary>
    private void RefreshFocusActionAutoClickModeButtonVisual(
        FocusActionButtonData actionData
    )
    {
        Button button;

        // Actions whose toggle was never created, or whose prefab lacked a Button, have no map
        // entry and are skipped.
        if (!focusActionAutoClickModeButtonMap.TryGetValue(actionData, out button))
        {
            return;
        }

        if (button == null)
        {
            return;
        }

        Graphic targetGraphic = button.targetGraphic;

        // The fallback to the Graphic component matches the lookup used for the swap buttons
        // above.
        if (targetGraphic == null)
        {
            targetGraphic = button.GetComponent<Graphic>();
        }

        if (targetGraphic == null)
        {
            return;
        }

        targetGraphic.color = actionData.isAutoClickModeEnabled
            ? focusActionAutoClickModeOnColor
            : focusActionAutoClickModeOffColor;
    }

    /// <summary>
    /// 自動クリックモード中のフォーカスアクション報酬計算
    /// </summary>
    private double ProcessFocusActionAutoClickModes()
    {
        // Returns the points earned by auto-click during this frame; this method does not add them
        // to the total itself. Each action's timer builds up across frames.
        double gainedPoint = 0d;
        // The interval is clamped so that it cannot be zero in the division and subtraction below.
        float interval = Mathf.Max(0.01f, focusActionAutoClickInterval);

        for (int unitIndex = 0; unitIndex < purchaseButtonList.Count; unitIndex++)
        {
            PurchaseButtonData unitData = purchaseButtonList[unitIndex];

            // Units that are not active for gameplay do not advance their timers at all.
            if (!IsUnitActiveForGameplay(unitData))
            {
                continue;
            }

            for (int actionIndex = 0; actionIndex < unitData.focusActionButtons.Count; actionIndex++)
            {
                FocusActionButtonData baseActionData =
                    unitData.focusActionButtons[actionIndex];

                // The variant currently shown after swapping is used, so timer and auto-click
                // state live on that variant and not on the base entry.
                FocusActionButtonData actionData =
                    GetDisplayedFocusActionButtonData(baseActionData);

                if (actionData == null)
                {
                    continue;
                }

                if (!actionData.isAutoClickModeEnabled)
                {
                    continue;
                }

                // An action that can't be pressed right now keeps its timer frozen; it neither
                // earns points nor builds up time.
                if (!CanPressFocusActionButton(unitData, actionData))
                {
                    continue;
                }

                actionData.autoClickTimer += Time.deltaTime;

                if (actionData.autoClickTimer < interval)
                {
                    continue;
                }

                // Example: with an interval of 0.25 and a timer of 0.6, two clicks are counted
                // this frame and 0.1 s carries over. A long frame therefore still pays every click
                // it covered.
                int actionCountThisFrame =
                    Mathf.FloorToInt(actionData.autoClickTimer / interval);

                actionData.autoClickTimer -=
                    interval * actionCountThisFrame;

                // The reward is worked out once and multiplied by the click count, so all clicks
                // in a frame use the same per-click value.
                double rewardPoint =
                    GetFocusedActionButtonRewardPoints(unitData, actionData) *
                    actionCountThisFrame;

                gainedPoint += rewardPoint;

                // The fever gauge receives the whole batch at once, just like the returned total.
                AddFeverGaugeToUnit(unitData, rewardPoint);
            }
        }

        return gainedPoint;
    }

    /// <summary>
    /// UIに表示するpoint/sec取得
    /// 通常の総生産量に、自動クリック分の秒間加算値を足した値にする
    /// </summary>
    private double GetDisplayedTotalPointPerSecond()
    {
        // Starts from the normal production rate and adds each auto-clicking action's reward per
        // click divided by the interval.
        double totalPointPerSecond = GetCurrentTotalPointProductionPerSecond();

        // The same clamp and the same filters as in ProcessFocusActionAutoClickModes keep the
        // displayed rate consistent with what is actually paid.
        float interval = Mathf.Max(0.01f, focusActionAutoClickInterval);

        for (int unitIndex = 0; unitIndex < purchaseButtonList.Count; unitIndex++)
        {
            PurchaseButtonData unitData = purchaseButtonList[unitIndex];

            if (!IsUnitActiveForGameplay(unitData))
            {
                continue;
            }

            for (int actionIndex = 0; actionIndex < unitData.focusActionButtons.Count; actionIndex++)
            {
                FocusActionButtonData baseActionData =
                    unitData.focusActionButtons[actionIndex];

                FocusActionButtonData actionData =
                    GetDisplayedFocusActionButtonData(baseActionData);

                if (actionData == null)
                {
                    continue;
                }

                if (!actionData.isAutoClickModeEnabled)
                {
                    continue;
                }

                if (!CanPressFocusActionButton(unitData, actionData))
                {
                    continue;
                }

                double rewardPoint =
                    GetFocusedActionButtonRewardPoints(unitData, actionData);

                // Example: a reward of 10 with an interval of 0.5 s adds 20 points per second to
                // the display.
                totalPointPerSecond += rewardPoint / interval;
            }
        }

        return totalPointPerSecond;
    }

    /// <summary>
    /// フォーカスアクションボタンが使用する通常Animatorを取得
    /// </summary>
    private RuntimeAnimatorController GetNormalFocusActionButtonAnimatorController(
        FocusActionButtonData actionData
    )
    {
        // Inspector上で明示指定されている場合はそれを優先
        if (actionData.buttonAnimatorController != null)
        {
            // A controller assigned on the action data is returned ahead of the cached default.
            return actionData.buttonAnimatorController;
        }

        // 未指定の場合は、キャッシュ済みのデフォルトAnimatorControllerを返す
        RuntimeAnimatorController controller;

        // If no controller is assigned, the cached default is used. If no default is cached
        // either, null is returned and callers leave the animator as it is.
        if (focusActionButtonDefaultAnimatorControllerMap.TryGetValue(
                actionData,
                out controller
            ))
        {
            return controller;
        }

        return null;
    }

    /// <summary>
    /// フォーカスアクションボタンが現在使うべきAnimatorControllerを返す
    /// 自動クリックONならループ用
    /// OFFなら通常用
    /// </summary>
    private RuntimeAnimatorController GetCurrentFocusActionButtonAnimatorController(
        FocusActionButtonData actionData
    )
    {
        // The loop controller is used only while auto-click is on and a loop controller is set;
        // otherwise the normal controller is used.
        if (actionData.isAutoClickModeEnabled)
        {
            if (actionData.autoClickLoopAnimatorController != null)
            {
                return actionData.autoClickLoopAnimatorController;
            }
        }

        return GetNormalFocusActionButtonAnimatorController(actionData);
    }

    /// <summary>
    /// フォーカスアクションAnimatorControllerを再適用して、先頭から再生
    /// 自動クリックON/OFF切替時用
    /// </summary>
    private void RefreshFocusActionButtonAnimatorState(
        FocusActionButtonData actionData
    )
    {
        Animator animator;

        // Actions whose button has no registered Animator are left untouched.
        if (!focusActionButtonAnimatorMap.TryGetValue(actionData, out animator))
        {
            return;
        }

        if (animator == null)
        {
            return;
        }

        RuntimeAnimatorController controller =
            GetCurrentFocusActionButtonAnimatorController(actionData);

        // With no controller available, the animator keeps whatever it was already running.
        if (controller == null)
        {
            return;
        }

        // Swapping the controller and calling Update(0) applies the new default state. Play with
        // state hash 0 then rewinds the current state on layer 0 to its start, so the new
        // animation begins from its first frame.
        animator.enabled = true;
        animator.runtimeAnimatorController = controller;
        animator.Update(0f);
        animator.Play(0, 0, 0f);
    }

    /// <summary>
    /// 現在ONになっている自動クリック制御ボタンのうち、
    /// 起動順が最も後のものを取得する
    /// </summary>
    private FocusActionButtonData GetLatestAutoClickActionData(
        PurchaseButtonData unitData
    )
    {
        if (unitData == null)
        {
            return null;
        }

        FocusActionButtonData latestActionData = null;
        // Starting below zero lets any enabled action win the first comparison. Actions turned on
        // through SetFocusActionAutoClickMode get orders from a counter that only increases, so a
        // larger order means a more recent activation.
        int latestActivationOrder = -1;

        for (int actionIndex = 0; actionIndex < unitData.focusActionButtons.Count; actionIndex++)
        {
            FocusActionButtonData actionData =
                GetDisplayedFocusActionButtonData(
                    unitData.focusActionButtons[actionIndex]
                );

            if (actionData == null)
            {
                continue;
            }

            if (!actionData.isAutoClickModeEnabled)
            {
                continue;
            }

            // The comparison is strict, so when two actions share an order, the one earlier in the
            // list is kept.
            if (actionData.autoClickActivationOrder > latestActivationOrder)
            {
                latestActivationOrder = actionData.autoClickActivationOrder;
                latestActionData = actionData;
            }
        }

        return latestActionData;
    }

    /// <summary>
    /// 現在フォーカス中のキャラ背景ループアニメーションを更新
    /// 複数ON時は、現在ONになっている制御ボタンのうち起動順が最新のものを優先
    /// </summary>
    private void RefreshFocusedUnitAutoClickLoopState()
    {
        // This only affects the currently focused unit; with no focused unit or image there is
        // nothing to update.
        if (currentFocusedUnitData == null)
        {
            return;
        }

        if (focusedUnitImage == null)
        {
            return;
        }

        FocusActionButtonData latestActionData =
            GetLatestAutoClickActionData(currentFocusedUnitData);

        // ON中の制御ボタンがない場合は、通常背景表示へ戻す
        if (latestActionData == null)
        {
            // With no auto-click action on, the unit's normal visual is restored.
            ShowFocusedUnitVisual(currentFocusedUnitData);
            return;
        }

        // 制御ボタンごとのキャラ背景ループAnimatorController未設定時も通常表示へ戻す
        if (latestActionData.focusedUnitAutoClickLoopAnimatorController == null)
        {
            // The newest action decides on its own: if it has no background loop controller, older
            // enabled actions are not tried and the normal visual is shown.
            ShowFocusedUnitVisual(currentFocusedUnitData);
            return;
        }

        // The image is enabled before the animator check, so it becomes visible even when no
        // animator is assigned.
        focusedUnitImage.enabled = true;

        if (focusedUnitAnimator == null)
        {
            return;
        }

        focusedUnitAnimator.enabled = true;
        focusedUnitAnimator.runtimeAnimatorController =
            latestActionData.focusedUnitAutoClickLoopAnimatorController;

        focusedUnitAnimator.Update(0f);
        // As with the action button, Update(0) applies the new controller and Play rewinds the
        // current state so the loop starts from the beginning.
        focusedUnitAnimator.Play(0, 0, 0f);
    }

    /// <summary>
    /// 全体自動クリック状態ON/OFF
    /// </summary>
    private void SetFocusActionAutoClickMode(
        PurchaseButtonData unitData,
        FocusActionButtonData actionData,
        bool isEnabled
    )
    {
        // The timer is reset on every toggle, so time built up before a change is never paid out
        // afterwards.
        actionData.isAutoClickModeEnabled = isEnabled;
        actionData.autoClickTimer = 0f;

        if (isEnabled)
        {
            // The counter is incremented after it is assigned, so each activation gets a larger
            // order than any earlier one. Turning auto-click off resets the order to 0.
            actionData.autoClickActivationOrder = nextAutoClickActivationOrder;
            nextAutoClickActivationOrder++;
        }
        else
        {
            actionData.autoClickActivationOrder = 0;
        }

        // The button animator and toggle color change on every toggle, whichever unit is focused.
        RefreshFocusActionButtonAnimatorState(actionData);
        RefreshFocusActionAutoClickModeButtonVisual(actionData);

        // 現在フォーカス中のキャラ背景ループ更新
        if (currentFocusedUnitData == unitData)
        {
            // The background loop only changes when the toggled unit is the one currently focused.
            RefreshFocusedUnitAutoClickLoopState();
        }

        // The loop sound is refreshed on every toggle; the refresh itself looks at the currently
        // focused unit and not at the unit passed in here.
        RefreshFocusedActionAutoClickLoopSeState();

        // The point text is updated right away, since the displayed rate includes auto-click.
        UpdatePointText();

        // Open tooltips are redrawn so that they show the new state without waiting for the
        // pointer to move.
        if (hoveredUnitButtonData == unitData)
        {
            ShowUnitButtonProductionTooltip(unitData);
        }

        if (hoveredFocusActionButtonData == actionData)
        {
            ShowFocusActionTooltip(actionData);
        }

        // 自動クリック制御ボタンにホバー中なら、チップも最新状態へ更新
        if (hoveredAutoClickModeButtonData == actionData)
        {
            ShowAutoClickModeTooltip(actionData);
        }

        Debug.Log(
            "AutoToggle:" +
            "Unit=" + unitData.buttonName +
            " / Button=" + actionData.actionButtonName +
            " / Enabled=" + actionData.isAutoClickModeEnabled
        );
    }

    #endregion

    #region フォーカスアクションSE用AudioSource

    /// <summary>
    /// フォーカスアクションSE用AudioSource作成，取得
    /// </summary>
    private void EnsureFocusedActionSeAudioSource()
    {
        if (focusedActionSeAudioSource == null)
        {
            // The source is created on this GameObject the first time it is needed and then
            // reused.
            focusedActionSeAudioSource = gameObject.AddComponent<AudioSource>();

            focusedActionSeAudioSource.playOnAwake = false;
            focusedActionSeAudioSource.loop = false;

            // 2D UI用SEとして鳴らす
            focusedActionSeAudioSource.spatialBlend = 0f;

            return;
        }

        // An existing source has only playOnAwake and spatialBlend reset; loop is left as it is,
        // so a running auto-click loop is not interrupted.
        focusedActionSeAudioSource.playOnAwake = false;
        focusedActionSeAudioSource.spatialBlend = 0f;
    }

    #endregion

    #region 購入SE用AudioSource

    /// <summary>
    /// 購入SE用AudioSource作成，取得
    /// </summary>
    private void EnsurePurchaseSeAudioSource()
    {
        // The purchase sound uses its own source, separate from the focus sound source, so the two
        // never stop each other.
        if (purchaseSeAudioSource != null)
        {
            purchaseSeAudioSource.playOnAwake = false;
            purchaseSeAudioSource.loop = false;
            return;
        }

        purchaseSeAudioSource = gameObject.AddComponent<AudioSource>();

        purchaseSeAudioSource.playOnAwake = false;
        purchaseSeAudioSource.loop = false;
    }

    /// <summary>
    /// 購入SE再生
    /// </summary>
    private void PlayPurchaseSe()
    {
        // With no clip set, purchases play no sound and no AudioSource is created.
        if (purchaseSeClip == null)
        {
            return;
        }

        EnsurePurchaseSeAudioSource();

        if (purchaseSeAudioSource == null)
        {
            return;
        }

        // PlayOneShot does not replace the source's clip, so quick purchases layer their sounds on
        // top of each other.
        purchaseSeAudioSource.PlayOneShot(  purchaseSeClip,  purchaseSeVolume  );
    }

    #endregion

    #region フォーカスアクションSE制御

    /// <summary>
    /// 手押しSE待機コルーチン停止
    /// </summary>
    private void StopFocusedActionManualSeCoroutine()
    {
        if (focusedActionManualSeCoroutine == null)
        {
            return;
        }

        // The field is cleared after stopping so that later calls see that no wait is pending.
        StopCoroutine(focusedActionManualSeCoroutine);
        focusedActionManualSeCoroutine = null;
    }

    /// <summary>
    /// フォーカスアクション効果音全体停止
    /// </summary>
    private void StopFocusedActionSe()
    {
        // Both wait coroutines are stopped first, so neither can clear the source or restart the
        // loop afterwards.
        StopFocusedActionManualSeCoroutine();
        StopFocusedActionFinishSeCoroutine();

        isFocusedActionManualSePlaying = false;
        isFocusedActionAutoClickLoopSePlaying = false;
        isFocusedActionFinishSePlaying = false;
        currentFocusedActionAutoClickLoopSeClip = null;

        // The version bump also makes any wait coroutine that is still running leave quietly at
        // its version check.
        focusedActionSeRequestVersion++;

        if (focusedActionSeAudioSource == null)
        {
            return;
        }

        // The source is stopped and emptied. Its loop setting is reset so that the next request
        // starts from a one-shot state.
        focusedActionSeAudioSource.Stop();
        focusedActionSeAudioSource.loop = false;
        focusedActionSeAudioSource.clip = null;
    }

    /// <summary>
    /// フィニッシュドラマウントSE待機コルーチン停止
    /// </summary>
    private void StopFocusedActionFinishSeCoroutine()
    {
        if (focusedActionFinishSeCoroutine == null)
        {
            return;
        }

        StopCoroutine(focusedActionFinishSeCoroutine);
        focusedActionFinishSeCoroutine = null;
    }

    /// <summary>
    /// フィニッシュドラマウント決定時に即時鳴らせるか判定
    /// 必要ユニットLvに達していない場合は鳴らさない
    /// </summary>
    private bool CanPlayFocusedUnitFeverFinishSe(
        PurchaseButtonData unitData
    )
    {
        if (unitData == null)
        {
            // The sound is skipped when there is no unit, no finish clip, or the unit is below the
            // required level.
            return false;
        }

        if (unitData.feverFinishSeClip == null)
        {
            return false;
        }

        return HasReachedRequiredUnitLevel(
            unitData,
            unitData.feverFinishAnimationRequiredUnitLevel
        );
    }

    /// <summary>
    /// フォーカス中ユニットのフィニッシュドラマウントSE再生
    /// 必要Lv判定はAnimatorではなくAudioSource側で行う
    /// </summary>
    private void PlayFocusedUnitFeverFinishSe(
        PurchaseButtonData unitData
    )
    {
        // When the sound can't play, the current manual or loop sound keeps going.
        if (!CanPlayFocusedUnitFeverFinishSe(unitData))
        {
            return;
        }

        EnsureFocusedActionSeAudioSource();

        if (focusedActionSeAudioSource == null)
        {
            return;
        }

        // The finish sound takes priority: pending manual and finish waits are cancelled before
        // the source is taken over.
        StopFocusedActionManualSeCoroutine();
        StopFocusedActionFinishSeCoroutine();

        // Bumping the version makes any earlier wait coroutine that is still running exit without
        // changing state.
        focusedActionSeRequestVersion++;

        // The manual and loop flags are cleared because the source is about to stop whatever it
        // was playing.
        isFocusedActionManualSePlaying = false;
        isFocusedActionAutoClickLoopSePlaying = false;
        currentFocusedActionAutoClickLoopSeClip = null;

        focusedActionSeAudioSource.Stop();
        focusedActionSeAudioSource.loop = false;
        focusedActionSeAudioSource.clip = unitData.feverFinishSeClip;
        focusedActionSeAudioSource.volume = focusedActionFeverFinishSeVolume;
        focusedActionSeAudioSource.Play();

        // While this flag is set, manual click sounds and loop refreshes leave the source alone.
        isFocusedActionFinishSePlaying = true;

        // The wait matches the clip's length, so the flag is cleared when the clip ends.
        float waitSeconds =
            Mathf.Max(0f, unitData.feverFinishSeClip.length);

        // The current version is captured so the coroutine can tell later whether it has been
        // replaced.
        int requestVersion = focusedActionSeRequestVersion;

        focusedActionFinishSeCoroutine =
            StartCoroutine(
                WaitFocusedUnitFeverFinishSeCoroutine(
                    requestVersion,
                    waitSeconds
                )
            );
    }

    /// <summary>
    /// フィニッシュドラマウントSE終了待機
    /// </summary>
    private IEnumerator WaitFocusedUnitFeverFinishSeCoroutine(
        int requestVersion,
        float waitSeconds
    )
    {
        // A clip of zero length still waits one frame before the state is cleared.
        if (waitSeconds > 0f)
        {
            yield return new WaitForSeconds(waitSeconds);
        }
        else
        {
            yield return null;
        }

        // A newer sound request changed the version during the wait, so this coroutine leaves the
        // source and flags to that request.
        if (requestVersion != focusedActionSeRequestVersion)
        {
            yield break;
        }

        // Clearing the flag lets manual sounds and the loop use the source again.
        isFocusedActionFinishSePlaying = false;
        focusedActionFinishSeCoroutine = null;

        // ワンショット中なら止める
        if (focusedActionSeAudioSource != null)
        {
            // Only a non-looping source is stopped and emptied, so a loop that is running is not
            // cut off.
            if (!focusedActionSeAudioSource.loop)
            {
                focusedActionSeAudioSource.Stop();
                focusedActionSeAudioSource.clip = null;
            }
        }

        // Once the finish sound ends, the auto-click loop is restarted if the focused unit still
        // qualifies.
        RefreshFocusedActionAutoClickLoopSeState();
    }

    /// <summary>
    /// 表示中のフィニッシュドラマウントボタンがあるか判定
    /// フィニッシュドラマウント中は自動クリックボタンが押せないため、
    /// 自動クリックループSEも停止判定に含める
    /// </summary>
    private bool HasVisibleFeverFinishBonusButtonsRecursive(
        FocusActionButtonData actionData
    )
    {
        if (actionData == null)
        {
            return false;
        }

        // An action counts when it is only shown after a fever finish and its bonus is currently
        // visible.
        if (actionData.showOnlyAfterFeverFinish &&
            actionData.isBonusVisibleAfterFeverFinish)
        {
            return true;
        }

        // Swap variants are searched as well, because a visible bonus button may be a swapped-in
        // variant and not the base action.
        for (int swapTargetIndex = 0; swapTargetIndex < actionData.swapTargets.Count; swapTargetIndex++)
        {
            FocusActionButtonSwapTargetData swapTargetData =
                actionData.swapTargets[swapTargetIndex];

            if (swapTargetData == null)
            {
                continue;
            }

            if (swapTargetData.swappedActionButtonData == null)
            {
                continue;
            }

            if (HasVisibleFeverFinishBonusButtonsRecursive(
                    swapTargetData.swappedActionButtonData))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ユニット上で、フィニッシュドラマウントボタンが表示中かを確認
    /// </summary>
    private bool HasVisibleFeverFinishBonusButtons(
        PurchaseButtonData unitData
    )
    {
        if (unitData == null)
        {
            return false;
        }

        // This starts from the base entries; the recursion above covers their swap variants.
        for (int actionIndex = 0; actionIndex < unitData.focusActionButtons.Count; actionIndex++)
        {
            FocusActionButtonData actionData =
                unitData.focusActionButtons[actionIndex];

            if (HasVisibleFeverFinishBonusButtonsRecursive(actionData))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ユニット上の自動クリック制御ボタンがONか判定
    /// </summary>
    private bool HasAnyEnabledAutoClickOnUnit(
        PurchaseButtonData unitData
    )
    {
        if (unitData == null)
        {
            return false;
        }

        for (int actionIndex = 0; actionIndex < unitData.focusActionButtons.Count; actionIndex++)
        {
            // Only the displayed variant of each action is checked, matching how auto-click is
            // processed.
            FocusActionButtonData actionData =
                GetDisplayedFocusActionButtonData(
                    unitData.focusActionButtons[actionIndex]
                );

            if (actionData == null)
            {
                continue;
            }

            if (actionData.isAutoClickModeEnabled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// フォーカス中ユニットに設定された自動クリックループSE取得
    /// </summary>
    private AudioClip GetCurrentFocusedUnitAutoClickLoopSeClip()
    {
        if (currentFocusedUnitData == null)
        {
            return null;
        }

        if (!HasAnyEnabledAutoClickOnUnit(currentFocusedUnitData))
        {
            return null;
        }

        // The loop clip belongs to the unit and not to any single action, so any enabled action
        // selects the same clip.
        return currentFocusedUnitData.autoClickLoopSeClip;
    }

    /// <summary>
    /// フォーカスアクションボタン手押しSE再生
    /// 押したアクション専用のClickSeを優先再生する。
    /// SEが鳴っている間は自動クリックキャラSEは再開しない
    /// </summary>
    private void PlayFocusedActionButtonClickSe(
        FocusActionButtonData actionData
    )
    {
        if (actionData == null)
        {
            return;
        }

        // During the finish sound, manual clicks play nothing.
        if (isFocusedActionFinishSePlaying)
        {
            // フィニッシュSE中は手押しSEを鳴らさない
            return;
        }

        // A clip is chosen before the checks below, so a random draw still happens even when the
        // click is then ignored.
        AudioClip clickSeClip =
            GetRandomFocusedActionClickSeClip(actionData);

        if (clickSeClip == null)
        {
            return;
        }

        EnsureFocusedActionSeAudioSource();

        if (focusedActionSeAudioSource == null)
        {
            return;
        }

        // While a manual sound is playing, further clicks are ignored and do not restart it, so
        // rapid clicking does not cut the sound short.
        if (isFocusedActionManualSePlaying)
        {
            return;
        }

        StopFocusedActionManualSeCoroutine();

        // The manual sound takes the source from any running auto-click loop; the loop flags are
        // cleared below so the loop can be restarted later.
        focusedActionSeAudioSource.Stop();
        focusedActionSeAudioSource.loop = false;
        focusedActionSeAudioSource.clip = clickSeClip;
        focusedActionSeAudioSource.volume = focusedActionClickSeVolume;
        focusedActionSeAudioSource.Play();

        isFocusedActionManualSePlaying = true;
        isFocusedActionAutoClickLoopSePlaying = false;
        currentFocusedActionAutoClickLoopSeClip = null;

        // Pre-incrementing gives this request a new version, so any earlier manual wait that is
        // still running exits without changing state.
        int requestVersion = ++focusedActionSeRequestVersion;
        // The wait is the clip's length; when it ends, the loop may resume.
        float waitSeconds = Mathf.Max(0f, clickSeClip.length);

        focusedActionManualSeCoroutine =
            StartCoroutine(
                WaitFocusedActionClickSeAndResumeAutoLoopCoroutine(
                    requestVersion,
                    waitSeconds
                )
            );
    }

    /// <summary>
    /// フォーカスアクション手押しSE取得
    /// 重み付きリストが有効ならランダム抽選する。
    /// 重み付きリストが無い場合は、clickSeClipを使う。
    /// </summary>
    private AudioClip GetRandomFocusedActionClickSeClip(
        FocusActionButtonData actionData
    )
    {
        if (actionData == null)
        {
            return null;
        }

        // Without a weighted list, the single default clip is used, and it may be null.
        if (actionData.weightedClickSeClips == null ||
            actionData.weightedClickSeClips.Count == 0)
        {
            return actionData.clickSeClip;
        }

        // The total skips null entries, entries with no clip and entries with a weight of zero or
        // less; the second pass skips the same ones, so both passes see the same set.
        int totalWeight = 0;

        for (int i = 0; i < actionData.weightedClickSeClips.Count; i++)
        {
            WeightedSeClipData weightedSeClip =
                actionData.weightedClickSeClips[i];

            if (weightedSeClip == null)
            {
                continue;
            }

            if (weightedSeClip.seClip == null)
            {
                continue;
            }

            if (weightedSeClip.weight <= 0)
            {
                continue;
            }

            totalWeight += weightedSeClip.weight;
        }

        // When no entry is usable, the default clip is returned.
        if (totalWeight <= 0)
        {
            return actionData.clickSeClip;
        }

        // The integer Range excludes its upper bound. Example: with weights 3 and 1 the total is
        // 4; values 0 to 2 pick the first clip and 3 picks the second, a 3:1 ratio.
        int randomValue = Random.Range(0, totalWeight);
        int currentWeight = 0;

        for (int i = 0; i < actionData.weightedClickSeClips.Count; i++)
        {
            WeightedSeClipData weightedSeClip =
                actionData.weightedClickSeClips[i];

            if (weightedSeClip == null)
            {
                continue;
            }

            if (weightedSeClip.seClip == null)
            {
                continue;
            }

            if (weightedSeClip.weight <= 0)
            {
                continue;
            }

            currentWeight += weightedSeClip.weight;

            if (randomValue < currentWeight)
            {
                return weightedSeClip.seClip;
            }
        }

        // This line is reached only if no usable entry matched the drawn value.
        return actionData.clickSeClip;
    }

    /// <summary>
    /// 手押しSE再生終了待機
    /// 終了後に自動クリックキャラSEを再開する
    /// </summary>
    private IEnumerator WaitFocusedActionClickSeAndResumeAutoLoopCoroutine(
        int requestVersion,
        float waitSeconds
    )
    {
        // A clip of zero length waits one frame instead of ending in the same frame.
        if (waitSeconds > 0f)
        {
            yield return new WaitForSeconds(waitSeconds);
        }
        else
        {
            yield return null;
        }

        // A newer request changed the version, so this coroutine must not clear the state or
        // restart the loop.
        if (requestVersion != focusedActionSeRequestVersion)
        {
            yield break;
        }

        isFocusedActionManualSePlaying = false;
        focusedActionManualSeCoroutine = null;

        // ワンショット終了後に止める
        if (focusedActionSeAudioSource != null)
        {
            // Only a non-looping source is stopped, so a loop started in the meantime keeps
            // playing.
            if (!focusedActionSeAudioSource.loop)
            {
                focusedActionSeAudioSource.Stop();
                focusedActionSeAudioSource.clip = null;
            }
        }

        // After a manual sound ends, the auto-click loop is restarted if the focused unit still
        // has auto-click on.
        RefreshFocusedActionAutoClickLoopSeState();
    }

    /// <summary>
    /// フォーカス中ユニットの自動クリック制御ボタン全OFF時は、
    /// 自動クリックキャラSEを完全に止める
    /// </summary>
    private void RefreshFocusedActionAutoClickLoopSeState()
    {
        // This can run before any focus sound has been played, so the source may need to be
        // created here.
        EnsureFocusedActionSeAudioSource();

        if (focusedActionSeAudioSource == null)
        {
            return;
        }

        // The finish sound and manual sounds have priority; their wait coroutines call back here
        // when they end.
        if (isFocusedActionFinishSePlaying)
        {
            // フィニッシュSE中は自動クリックキャラSEを上書きしない
            return;
        }

        if (isFocusedActionManualSePlaying)
        {
            // 手押しSE中は自動クリックキャラSEを上書きしない
            return;
        }

        // A visible fever-finish bonus button stops the loop. Only a source that is playing and
        // looping is stopped, but the source is emptied in either case.
        if (HasVisibleFeverFinishBonusButtons(currentFocusedUnitData))
        {
            if (focusedActionSeAudioSource.isPlaying &&
                focusedActionSeAudioSource.loop)
            {
                focusedActionSeAudioSource.Stop();
            }

            focusedActionSeAudioSource.loop = false;
            focusedActionSeAudioSource.clip = null;
            isFocusedActionAutoClickLoopSePlaying = false;
            currentFocusedActionAutoClickLoopSeClip = null;
            return;
        }

        AudioClip loopSeClip =
            GetCurrentFocusedUnitAutoClickLoopSeClip();

        if (loopSeClip == null)
        {
            // The source is stopped here because of the flag or because it is still playing, even
            // though a playing source is normally the loop at this point.
            if (focusedActionSeAudioSource.isPlaying ||
                isFocusedActionAutoClickLoopSePlaying)
            {
                focusedActionSeAudioSource.Stop();
            }

            focusedActionSeAudioSource.loop = false;
            focusedActionSeAudioSource.clip = null;

            isFocusedActionAutoClickLoopSePlaying = false;
            currentFocusedActionAutoClickLoopSeClip = null;
            return;
        }

        // When the same loop clip is already playing, the call does nothing, so repeated refreshes
        // don't restart the loop from its beginning.
        if (isFocusedActionAutoClickLoopSePlaying &&
            focusedActionSeAudioSource.isPlaying &&
            focusedActionSeAudioSource.loop &&
            currentFocusedActionAutoClickLoopSeClip == loopSeClip)
        {
            return;
        }

        // Whatever was playing is stopped before the loop clip is set and played at the loop
        // volume.
        focusedActionSeAudioSource.Stop();

        focusedActionSeAudioSource.clip = loopSeClip;
        focusedActionSeAudioSource.loop = true;
        focusedActionSeAudioSource.volume = focusedActionAutoClickLoopSeVolume;

        focusedActionSeAudioSource.Play();

        // Both fields are recorded so the next refresh can tell that this clip is already looping.
        isFocusedActionAutoClickLoopSePlaying = true;
        currentFocusedActionAutoClickLoopSeClip = loopSeClip;
    }

    #endregion
}
