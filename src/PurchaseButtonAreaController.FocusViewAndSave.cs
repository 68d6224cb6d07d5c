/*
 * Runs the focus view of a single unit and the game's save system. CreateFocusedActionButton
 * builds each action button under focusedUnitButtonLayer, records its Animator and default
 * controller in maps keyed by the button's data, and wires pointer events to hover and click
 * handlers; HideFocusView clears those maps and destroys the buttons. Clicks award points and
 * fever gauge. The focused unit's Animator moves through reaction, fever-finish and
 * fever-end-return triggers, and ProcessFeverFinishSequenceCoroutine raises the unit's level after
 * an optional wait. Save code turns unit state into JSON in PlayerPrefs, restores it by matching
 * names, re-derives purchase-order counters, and runs a timed autosave with a fading message.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.Networking;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// Returns a new list, which is empty when unitData is null. Otherwise each top-level entry of
    /// focusActionButtons is passed, together with that same list, to
    /// CollectVisibleFeverFinishBonusButtonsRecursive, so every call adds to one shared result.
    /// </summary>
    private List<FocusActionButtonData> CollectVisibleFeverFinishBonusButtons(PurchaseButtonData unitData)
    {
        List<FocusActionButtonData> visibleButtons = new List<FocusActionButtonData>();

        if (unitData == null)
        {
            return visibleButtons;
        }

        for (int i = 0; i < unitData.focusActionButtons.Count; i++)
        {
            CollectVisibleFeverFinishBonusButtonsRecursive(unitData, unitData.focusActionButtons[i], visibleButtons);
        }

        return visibleButtons;
    }
    /// <summary>
    /// Does nothing when focusedUnitButtonLayer is null, and logs a warning and stops when the
    /// prefab is missing. Later steps still run when the Animator, Image or Button is missing; only
    /// the Button setup at the end is skipped. The three pointer listeners capture unitData,
    /// actionData and buttonAnimator from this call, so each instantiated button reports its own
    /// data.
    /// </summary>
    private void CreateFocusedActionButton(
        PurchaseButtonData unitData,
        FocusActionButtonData actionData,
        List<FocusOverlayEntry> overlayEntries)
    {
        if (focusedUnitButtonLayer == null)
        {
            return;
        }

        if (actionData.buttonPrefab == null)
        {
            Debug.LogWarning(
                unitData.buttonName
                + " > "
                + actionData.actionButtonName
                + " buttonPrefab not set. "
            );
            return;
        }

        GameObject buttonObject = Instantiate(
            actionData.buttonPrefab,
            focusedUnitButtonLayer
        );

        RectTransform rectTransform = buttonObject.GetComponent<RectTransform>();

        if (rectTransform != null)
        {
            // Centered anchors and pivot make anchoredPosition an offset from the layer's center.
            // For example, (100, -50) places the button's center 100 units right of and 50 units
            // below the center of the layer.
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = actionData.anchoredPosition;
            rectTransform.sizeDelta = actionData.sizeDelta;
            rectTransform.localScale = Vector3.one;
        }

        // RegisterFocusOverlayEntry skips a prefab that has no RectTransform.
        RegisterFocusOverlayEntry(overlayEntries, rectTransform, actionData.drawOrder);

        Animator buttonAnimator = buttonObject.GetComponent<Animator>();

        // Both maps are keyed by actionData, so creating a second button for the same data
        // overwrites the first entry. A missing Animator is still stored as null, with a null
        // default controller.
        focusActionButtonAnimatorMap[actionData] = buttonAnimator;
        focusActionButtonDefaultAnimatorControllerMap[actionData] = buttonAnimator != null
            ? buttonAnimator.runtimeAnimatorController
            : null;

        // Called only after both map entries for actionData have been written.
        RefreshFocusActionButtonAnimatorState(actionData);

        Image buttonImage = buttonObject.GetComponent<Image>();

        if (buttonImage != null)
        {
            buttonImage.raycastTarget = true;
            // Pixels with alpha below this threshold ignore clicks, so transparent parts of the
            // sprite let input pass through. Unity requires the sprite's texture to be readable
            // when the threshold is above zero.
            buttonImage.alphaHitTestMinimumThreshold = focusedActionButtonAlphaHitThreshold;
        }
        else
        {
            Debug.LogWarning(
                unitData.buttonName
                + " > "
                + actionData.actionButtonName
                + " lacks Image component."
            );
        }

        // When buttonImage is null, no graphic matches it, so every graphic in the prefab stops
        // being a raycast target.
        SetupFocusedActionButtonRaycastTargets(buttonObject, buttonImage);

        CanvasGroup canvasGroup = buttonObject.GetComponent<CanvasGroup>();

        if (canvasGroup == null)
        {
            // A CanvasGroup is added when missing so that every focused button has one to register
            // and to control input blocking with.
            canvasGroup = buttonObject.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = 1f;
        canvasGroup.interactable = true;
        // Takes the input-lock state at creation time, so a button created while the overlay is
        // locked starts with raycasts blocked off.
        canvasGroup.blocksRaycasts = !IsFocusedOverlayInputLocked();

        RegisterFocusedActionButtonCanvasGroup(canvasGroup);

        AddEventTriggerListener(
            buttonObject,
            EventTriggerType.PointerEnter,
            delegate (BaseEventData eventData)
            {
                OnPointerEnterFocusActionButton(actionData);
            }
        );

        AddEventTriggerListener(
            buttonObject,
            EventTriggerType.PointerExit,
            delegate (BaseEventData eventData)
            {
                OnPointerExitFocusActionButton(actionData);
            }
        );

        AddEventTriggerListener(
            buttonObject,
            EventTriggerType.PointerClick,
            delegate (BaseEventData eventData)
            {
                // OnClickFocusedActionButton needs a PointerEventData, so any other event type is
                // ignored.
                PointerEventData pointerEventData = eventData as PointerEventData;

                if (pointerEventData == null)
                {
                    return;
                }

                OnClickFocusedActionButton(unitData, actionData, buttonAnimator, pointerEventData);
            }
        );

        // Returning here skips only the Button setup. The event listeners above are already
        // registered.
        Button button = buttonObject.GetComponent<Button>();

        if (button == null)
        {
            Debug.LogWarning(
                unitData.buttonName
                + " > "
                + actionData.actionButtonName
                + " lacks Button component."
            );

            return;
        }

        if (buttonImage != null)
        {
            button.targetGraphic = buttonImage;
        }

        button.interactable = true;

        DisableButtonDarkening(button);
    }
    /// <summary>
    /// Checks run in this order: the input lock, then auto-click mode, where a click only switches
    /// the mode off, then the level requirement, which shows feedback instead of a reward. Sound
    /// and both animations play even when the reward turns out to be zero.
    /// </summary>
    private void OnClickFocusedActionButton(
        PurchaseButtonData unitData,
        FocusActionButtonData actionData,
        Animator buttonAnimator,
        PointerEventData pointerEventData)
    {
        if (IsFocusedOverlayInputLocked())
        {
            return;
        }

        if (actionData.isAutoClickModeEnabled)
        {
            SetFocusActionAutoClickMode(unitData, actionData, false);
            return;
        }

        if (!CanPressFocusActionButton(unitData, actionData))
        {
            ShowFocusActionInsufficientLevelFeedback(pointerEventData);
            return;
        }

        PlayFocusedActionButtonClickSe(actionData);
        PlayFocusedActionButtonReactionAnimation(buttonAnimator);
        PlayFocusedUnitReactionAnimation();

        double rewardPoints = GetFocusedActionButtonRewardPoints(unitData, actionData);

        // A reward of zero or less adds nothing. For a reward of 25, currentPoints grows by 25 and
        // the same 25 is passed to AddFeverGaugeToUnit before the purchase buttons' states are
        // refreshed.
        if (rewardPoints > 0d)
        {
            currentPoints += rewardPoints;
            AddFeverGaugeToUnit(unitData, rewardPoints);

            ShowFocusActionRewardPopup(rewardPoints, pointerEventData);
            UpdatePurchaseButtonInteractabilityStates();
        }

        // The tooltip is shown again while the pointer stays over this button, so its text follows
        // the state changed by the click.
        if (hoveredFocusActionButtonData == actionData)
        {
            ShowFocusActionTooltip(actionData);
        }

        Debug.Log(
            "Focus btn: Unit= "
            + unitData.buttonName
            + " / Button="
            + actionData.actionButtonName
            + " / Reward="
            + rewardPoints
        );
    }
    /// <summary>
    /// With the controller removed and the Animator disabled, PlayFocusedUnitReactionAnimation and
    /// PlayFocusedUnitFeverEndReturnAnimation return early. This lasts until
    /// PlayFocusedUnitFeverFinishAnimation enables the Animator and assigns a controller again.
    /// </summary>
    private void StopFocusedUnitAnimation()
    {
        if (focusedUnitAnimator == null)
        {
            return;
        }

        // Must run while the controller is still assigned, because HasTriggerParameter reads the
        // parameters from it; once the controller is null, every reset would be skipped.
        ResetFocusedUnitAnimatorTriggers();
        focusedUnitAnimator.runtimeAnimatorController = null;
        focusedUnitAnimator.enabled = false;
    }
    /// <summary>
    /// Tears the view down. Animation, smoke and sound stop first, and currentFocusedUnitData is
    /// cleared before the refresh and hide calls that follow. The hover fields and the per-button
    /// maps and lists are emptied so that none of them points at buttons destroyed below. Finally
    /// the layer is deactivated.
    /// </summary>
    private void HideFocusView()
    {
        StopFocusedUnitAnimation();
        StopFocusedUnitFeverSmoke();
        StopFocusedActionSe();

        currentFocusedUnitData = null;

        if (focusedUnitFeverGaugeFillImage != null)
        {
            focusedUnitFeverGaugeFillImage.fillAmount = 0f;
        }

        RefreshFocusedUnitLevelText();
        HideFocusedUnitFeverButtons();
        HideFocusedUnitPermanentContractButton();

        if (focusedUnitImage != null)
        {
            focusedUnitImage.sprite = null;
            focusedUnitImage.enabled = false;
        }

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

        if (focusActionSwapAnimationLayer != null)
        {
            ClearChildren(focusActionSwapAnimationLayer);
        }

        if (focusedUnitButtonLayer != null)
        {
            ClearChildren(focusedUnitButtonLayer);
            focusedUnitButtonLayer.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Destroy takes effect at the end of the frame, so the children still exist, and are still
    /// counted, for the rest of the current frame.
    /// </summary>
    private void ClearChildren(Transform parent)
    {
        if (parent == null)
        {
            return;
        }

        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Destroy(parent.GetChild(i).gameObject);
        }
    }
    /// <summary>
    /// Plays only when the Animator exists, is enabled, has a controller and defines the trigger as
    /// a Trigger parameter. Calling Reset before Set clears a trigger still pending from an earlier
    /// click; either way the trigger ends up set once.
    /// </summary>
    private void PlayFocusedUnitReactionAnimation()
    {
        if (focusedUnitAnimator == null)
        {
            return;
        }

        if (!focusedUnitAnimator.enabled)
        {
            return;
        }

        if (focusedUnitAnimator.runtimeAnimatorController == null)
        {
            return;
        }

        if (!HasTriggerParameter(focusedUnitAnimator, focusedReactionTriggerName))
        {
            Debug.LogWarning("Focus Animator: no Trigger '" + focusedReactionTriggerName + "' absent.");
            return;
        }

        focusedUnitAnimator.ResetTrigger(focusedReactionTriggerName);
        focusedUnitAnimator.SetTrigger(focusedReactionTriggerName);
    }
    /// <summary>
    /// An empty trigger name skips this quietly. All three triggers are reset first, so a reaction
    /// or finish trigger still pending from the wait cannot fire together with the return trigger.
    /// </summary>
    private void PlayFocusedUnitFeverEndReturnAnimation()
    {
        if (focusedUnitAnimator == null)
        {
            return;
        }

        if (!focusedUnitAnimator.enabled)
        {
            return;
        }

        if (focusedUnitAnimator.runtimeAnimatorController == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(focusedFeverEndReturnTriggerName))
        {
            return;
        }

        if (!HasTriggerParameter(focusedUnitAnimator, focusedFeverEndReturnTriggerName))
        {
            Debug.LogWarning("Focus Anim:no fever-end Trigger '" + focusedFeverEndReturnTriggerName + "' absent.");
            return;
        }

        ResetFocusedUnitAnimatorTriggerIfExists(focusedReactionTriggerName);
        ResetFocusedUnitAnimatorTriggerIfExists(focusedFeverFinishTriggerName);
        ResetFocusedUnitAnimatorTriggerIfExists(focusedFeverEndReturnTriggerName);

        focusedUnitAnimator.SetTrigger(focusedFeverEndReturnTriggerName);
    }
    /// <summary>
    /// Returns true only when the finish trigger was set; the coroutine waits only in that case.
    /// The first reset acts on the old controller and the second on the newly assigned one.
    /// Enabling the Animator undoes StopFocusedUnitAnimation.
    /// </summary>
    private bool PlayFocusedUnitFeverFinishAnimation(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return false;
        }

        if (!HasReachedRequiredUnitLevel(unitData, unitData.feverFinishAnimationRequiredUnitLevel))
        {
            return false;
        }

        if (focusedUnitAnimator == null)
        {
            return false;
        }

        if (unitData.focusedUnitAnimatorController == null)
        {
            return false;
        }

        ResetFocusedUnitAnimatorTriggers();
        focusedUnitAnimator.enabled = true;
        focusedUnitAnimator.runtimeAnimatorController = unitData.focusedUnitAnimatorController;

        ResetFocusedUnitAnimatorTriggers();
        // Play with hash 0 restarts layer 0's current state from time 0, and Update(0) applies that
        // pose in the same frame. The parameter list is then filled for the check below.
        focusedUnitAnimator.Play(0, 0, 0f);
        focusedUnitAnimator.Update(0f);

        if (!HasTriggerParameter(focusedUnitAnimator, focusedFeverFinishTriggerName))
        {
            Debug.LogWarning("Focus Anim:no finish Trigger '" + focusedFeverFinishTriggerName + "' absent.");
            return false;
        }

        focusedUnitAnimator.ResetTrigger(focusedFeverFinishTriggerName);
        focusedUnitAnimator.SetTrigger(focusedFeverFinishTriggerName);
        return true;
    }
    /// <summary>
    /// Disables the finish button, then waits only if the finish animation started. The unit is
    /// checked after the wait because its contract may expire, or its purchase may end, in the
    /// meantime; in that case the level is not raised. isFeverFinishSequenceRunning is cleared on
    /// both paths.
    /// </summary>
    private IEnumerator ProcessFeverFinishSequenceCoroutine(
        PurchaseButtonData unitData,
        Vector2 levelUpPopupScreenPosition)
    {
        if (focusedUnitFeverFinishButton != null)
        {
            focusedUnitFeverFinishButton.interactable = false;
        }

        StopFocusedUnitFeverSmoke();

        if (PlayFocusedUnitFeverFinishAnimation(unitData))
        {
            // A wait of zero or less does not yield, so the sequence carries on in the same frame.
            float waitSeconds = GetFeverFinishWaitSeconds(unitData);

            if (waitSeconds > 0f)
            {
                yield return new WaitForSeconds(waitSeconds);
            }
        }

        if (
            unitData == null
            || unitData.isContractExpired
            || unitData.isContractEndSequenceRunning
            || !unitData.isPurchased
        )
        {
            isFeverFinishSequenceRunning = false;
            RefreshFocusedOverlayButtonInteractableStates();
            yield break;
        }

        ResetFocusedUnitAnimatorTriggers();

        // A level of 5 becomes 6. A stored level of -3 becomes -2 and is then clamped to 1.
        unitData.level++;
        unitData.level = Mathf.Max(1, unitData.level);

        int newLevel = unitData.level;

        ShowLevelUpPopupAtScreenPosition(levelUpPopupScreenPosition);
        TryShowUnitLevelReachedMessage(unitData, newLevel);
        RefreshUnitLevelText(unitData);
        RefreshPurchaseButtons();

        // Clears the fever-finish waiting and pressed flags before ActivateFeverFinishBonusButtons
        // runs for this unit.
        unitData.isWaitingForFeverFinishButton = false;
        unitData.isFeverFinishButtonPressed = false;

        ActivateFeverFinishBonusButtons(unitData);

        isFeverFinishSequenceRunning = false;

        // Focus may have moved to another unit during the wait. In that case only RefreshAllUI
        // runs, and the return animation plays only for the unit still in focus.
        if (currentFocusedUnitData == unitData)
        {
            RefreshFocusedUnitFeverButtons();
            RefreshFocusedUnitFeverGauge();
            RefreshFocusedUnitLevelText();
            RefreshFocusedActionButtons(unitData);
            RefreshFocusedOverlayButtonInteractableStates();
            RefreshFocusedUnitAutoClickLoopState();
            RefreshFocusedActionAutoClickLoopSeState();
            RefreshFacilityLevelDisplay();

            PlayFocusedUnitFeverEndReturnAnimation();
        }
        else
        {
            RefreshAllUI();
        }
    }
    /// <summary>
    /// A parameter counts only when both its name and its type match, so a Bool or Float with the
    /// same name returns false. An Animator without a controller has no parameters, so the result
    /// is false.
    /// </summary>
    private bool HasTriggerParameter(Animator animator, string parameterName)
    {
        AnimatorControllerParameter[] parameters = animator.parameters;

        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].name != parameterName)
            {
                continue;
            }

            if (parameters[i].type != AnimatorControllerParameterType.Trigger)
            {
                continue;
            }

            return true;
        }

        return false;
    }
    /// <summary>
    /// Each reset is skipped unless the trigger exists, so a controller without that parameter, or
    /// an empty name, never reaches ResetTrigger.
    /// </summary>
    private void ResetFocusedUnitAnimatorTriggerIfExists(string triggerName)
    {
        if (focusedUnitAnimator == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(triggerName))
        {
            return;
        }

        if (!HasTriggerParameter(focusedUnitAnimator, triggerName))
        {
            return;
        }

        focusedUnitAnimator.ResetTrigger(triggerName);
    }
    private void ResetFocusedUnitAnimatorTriggers()
    {
        ResetFocusedUnitAnimatorTriggerIfExists(focusedReactionTriggerName);
        ResetFocusedUnitAnimatorTriggerIfExists(focusedFeverFinishTriggerName);
        ResetFocusedUnitAnimatorTriggerIfExists(focusedFeverEndReturnTriggerName);
    }
    /// <summary>
    /// Unlike the focused unit's reaction, a disabled button Animator is enabled here instead of
    /// skipped. The loop repeats the check in HasTriggerParameter.
    /// </summary>
    private void PlayFocusedActionButtonReactionAnimation(Animator buttonAnimator)
    {
        if (buttonAnimator == null)
        {
            return;
        }

        if (!buttonAnimator.enabled)
        {
            buttonAnimator.enabled = true;
        }

        if (buttonAnimator.runtimeAnimatorController == null)
        {
            return;
        }

        bool hasTrigger = false;

        foreach (AnimatorControllerParameter parameter in buttonAnimator.parameters)
        {
            if (
                parameter.name == focusedActionButtonReactionTriggerName
                && parameter.type == AnimatorControllerParameterType.Trigger
            )
            {
                hasTrigger = true;
                break;
            }
        }

        if (!hasTrigger)
        {
            Debug.LogWarning("FocusBtn Anim: no Trigger '    " + focusedActionButtonReactionTriggerName + "' absent.");
            return;
        }

        buttonAnimator.ResetTrigger(focusedActionButtonReactionTriggerName);
        buttonAnimator.SetTrigger(focusedActionButtonReactionTriggerName);
    }
    private void SetupFocusedActionButtonRaycastTargets(GameObject buttonObject, Image mainImage)
    {
        // The true argument includes inactive children, so graphics activated later also stay
        // non-targets.
        Graphic[] graphics = buttonObject.GetComponentsInChildren<Graphic>(true);

        for (int i = 0; i < graphics.Length; i++)
        {
            if (graphics[i] == mainImage)
            {
                graphics[i].raycastTarget = true;
            }
            else
            {
                graphics[i].raycastTarget = false;
            }
        }
    }
    /// <summary>
    /// Builds the snapshot, serializes it with JsonUtility, and stores it under GameSaveDataKey;
    /// PlayerPrefs.Save writes the pending preferences to storage straight away. The whole JSON
    /// string is logged.
    /// </summary>
    public void SaveGame()
    {
        GameSaveData saveData = CreateGameSaveData();
        string json = JsonUtility.ToJson(saveData);

        PlayerPrefs.SetString(GameSaveDataKey, json);
        PlayerPrefs.Save();

        Debug.Log("Saved:         " + json);
    }
    /// <summary>
    /// The ContextMenu attribute adds this to the component's Inspector menu. Only the game data
    /// key is deleted; the autosave setting stays.
    /// </summary>
    [ContextMenu("Delete Game Save Data")]
    public void DeleteGameSaveData()
    {
        PlayerPrefs.DeleteKey(GameSaveDataKey);
        PlayerPrefs.Save();

        Debug.Log("Save deleted. Next start is fresh. ");
    }
    public bool IsAutoSaveEnabled()
    {
        return isAutoSaveEnabled;
    }
    public void ToggleAutoSaveEnabled()
    {
        SetAutoSaveEnabled(!isAutoSaveEnabled);
    }
    /// <summary>
    /// Turning autosave off resets the timer, so turning it back on waits a full interval. The
    /// setting is written to PlayerPrefs and the status text refreshed on every call, even when the
    /// value does not change.
    /// </summary>
    public void SetAutoSaveEnabled(bool enabled)
    {
        isAutoSaveEnabled = enabled;

        if (!isAutoSaveEnabled)
        {
            autoSaveTimer = 0f;
        }

        SaveAutoSaveSetting();
        RefreshAutoSaveStatusText();
    }
    /// <summary>
    /// Each call adds Time.deltaTime and saves at most once. Subtracting the interval keeps the
    /// overshoot: with an interval of 30, a timer of 30.4 leaves 0.4, and after a 70-second frame
    /// the timer drops to 40 and saves again on the next call.
    /// </summary>
    private void ProcessAutoSave()
    {
        if (!isAutoSaveEnabled)
        {
            return;
        }

        if (autoSaveIntervalSeconds <= 0f)
        {
            return;
        }

        autoSaveTimer += Time.deltaTime;

        if (autoSaveTimer < autoSaveIntervalSeconds)
        {
            return;
        }

        autoSaveTimer -= autoSaveIntervalSeconds;

        SaveGame();
        ShowAutoSaveCompleteMessage();
    }
    private void LoadAutoSaveSetting()
    {
        // The setting is stored as 1 or 0, and any other stored value reads as disabled. A missing
        // key uses autoSaveDefaultEnabled.
        int defaultValue = autoSaveDefaultEnabled ? 1 : 0;
        int savedValue = PlayerPrefs.GetInt(AutoSaveEnabledSaveKey, defaultValue);

        isAutoSaveEnabled = savedValue == 1;
        autoSaveTimer = 0f;
    }
    private void SaveAutoSaveSetting()
    {
        PlayerPrefs.SetInt(AutoSaveEnabledSaveKey, isAutoSaveEnabled ? 1 : 0);
        PlayerPrefs.Save();
    }
    private void RefreshAutoSaveStatusText()
    {
        if (autoSaveStatusText == null)
        {
            return;
        }

        // The status text is shown only while autosave is on; turning it off deactivates the text
        // object.
        if (isAutoSaveEnabled)
        {
            autoSaveStatusText.gameObject.SetActive(true);
            autoSaveStatusText.text = autoSaveStatusOnText;
            autoSaveStatusText.alpha = 1f;
        }
        else
        {
            autoSaveStatusText.gameObject.SetActive(false);
        }
    }
    private void HideAutoSaveMessageText()
    {
        if (autoSaveMessageText == null)
        {
            return;
        }

        autoSaveMessageText.text = "";
        autoSaveMessageText.alpha = 0f;
        autoSaveMessageText.gameObject.SetActive(false);
    }
    /// <summary>
    /// Any running fade is stopped first, so a quick second autosave restarts the visible period
    /// instead of two coroutines changing the same alpha.
    /// </summary>
    private void ShowAutoSaveCompleteMessage()
    {
        if (autoSaveMessageText == null)
        {
            return;
        }

        if (autoSaveMessageCoroutine != null)
        {
            StopCoroutine(autoSaveMessageCoroutine);
            autoSaveMessageCoroutine = null;
        }

        autoSaveMessageCoroutine = StartCoroutine(AutoSaveMessageFadeCoroutine());
    }
    /// <summary>
    /// With 2 visible seconds and a 1-second fade, the text stays fully opaque for about 2 seconds
    /// and then fades linearly to 0. On the last frame the rate can go over 1, and Mathf.Lerp
    /// clamps it to 1.
    /// </summary>
    private IEnumerator AutoSaveMessageFadeCoroutine()
    {
        autoSaveMessageText.gameObject.SetActive(true);
        autoSaveMessageText.text = autoSaveCompleteMessageText;
        autoSaveMessageText.alpha = 1f;

        float visibleTimer = 0f;

        while (visibleTimer < autoSaveMessageVisibleSeconds)
        {
            visibleTimer += Time.deltaTime;
            yield return null;
        }

        float fadeTimer = 0f;

        while (fadeTimer < autoSaveMessageFadeSeconds)
        {
            fadeTimer += Time.deltaTime;

            float rate = 1f;

            if (autoSaveMessageFadeSeconds > 0f)
            {
                rate = fadeTimer / autoSaveMessageFadeSeconds;
            }

            autoSaveMessageText.alpha = Mathf.Lerp(1f, 0f, rate);
            yield return null;
        }

        // Set explicitly because the fade loop does not run when the fade time is zero or less.
        autoSaveMessageText.alpha = 0f;
        autoSaveMessageText.gameObject.SetActive(false);
        autoSaveMessageCoroutine = null;
    }
    /// <summary>
    /// A missing key, an empty string or a null parse result each leave the in-memory state as it
    /// was and only log a message.
    /// </summary>
    private void LoadGameIfExists()
    {
        if (!PlayerPrefs.HasKey(GameSaveDataKey))
        {
            Debug.Log("No save. Start fresh.  ");
            return;
        }

        string json = PlayerPrefs.GetString(GameSaveDataKey, "");

        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("Empty save; start new.");
            return;
        }

        GameSaveData saveData = JsonUtility.FromJson<GameSaveData>(json);

        if (saveData == null)
        {
            Debug.LogWarning("Load failed. Starting fresh.  ");
            return;
        }

        ApplyGameSaveData(saveData);

        Debug.Log("Loaded:        " + json);
    }
    /// <summary>
    /// Clamps each value before writing it, and skips null units. The fever gauge is limited to the
    /// unit's maximum, which is itself at least 0. For example, a maximum of 100 and a current
    /// value of 130 save 100, and a negative maximum saves 0.
    /// </summary>
    private GameSaveData CreateGameSaveData()
    {
        GameSaveData saveData = new GameSaveData();

        saveData.currentPoints = System.Math.Max(0d, currentPoints);
        saveData.nextPurchaseOrder = Mathf.Max(0, nextPurchaseOrder);
        saveData.nextMiniUnitPurchaseOrder = Mathf.Max(0, nextMiniUnitPurchaseOrder);

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData unitData = purchaseButtonList[i];

            if (unitData == null)
            {
                continue;
            }

            MainUnitSaveData mainUnitSaveData = new MainUnitSaveData();

            mainUnitSaveData.buttonName = unitData.buttonName;

            // A unit whose contract has expired or is ending is saved as not purchased, with order
            // -1 and its time, permanent flag and gauge zeroed.
            bool isActivePurchased =
                unitData.isPurchased
                && !unitData.isContractExpired
                && !unitData.isContractEndSequenceRunning;

            mainUnitSaveData.isPurchased = isActivePurchased;
            mainUnitSaveData.purchaseOrder = isActivePurchased ? unitData.purchaseOrder : -1;

            mainUnitSaveData.level = Mathf.Max(1, unitData.level);

            mainUnitSaveData.currentContractRemainingSeconds =
                isActivePurchased
                    ? Mathf.Max(0f, unitData.currentContractRemainingSeconds)
                    : 0f;

            mainUnitSaveData.isPermanentContractActive =
                isActivePurchased && unitData.isPermanentContractActive;

            double maxFeverGaugeValue = System.Math.Max(0d, unitData.feverGaugeMaxValue);

            mainUnitSaveData.currentFeverGaugeValue =
                isActivePurchased
                    ? System.Math.Max(0d, System.Math.Min(unitData.currentFeverGaugeValue, maxFeverGaugeValue))
                    : 0d;

            saveData.mainUnits.Add(mainUnitSaveData);
        }

        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData miniUnitData = miniUnitList[i];

            if (miniUnitData == null)
            {
                continue;
            }

            MiniUnitSaveData miniUnitSaveData = new MiniUnitSaveData();

            miniUnitSaveData.miniUnitName = miniUnitData.miniUnitName;
            // Mini units carry no contract state, so their purchased flag is saved as it is. Their
            // order is -1 when they are not purchased.
            miniUnitSaveData.isPurchased = miniUnitData.isPurchased;
            miniUnitSaveData.purchaseOrder =
                miniUnitData.isPurchased ? miniUnitData.purchaseOrder : -1;

            miniUnitSaveData.level = Mathf.Max(1, miniUnitData.level);
            miniUnitSaveData.currentUpgradeCount = Mathf.Max(0, miniUnitData.currentUpgradeCount);

            saveData.miniUnits.Add(miniUnitSaveData);
        }

        return saveData;
    }
    /// <summary>
    /// Units are matched by name. A saved entry with no matching unit is logged and skipped, and a
    /// unit with no saved entry keeps its in-memory values. The order counters and the production
    /// rate are recalculated after all units are applied.
    /// </summary>
    private void ApplyGameSaveData(GameSaveData saveData)
    {
        if (saveData == null)
        {
            return;
        }

        currentPoints = System.Math.Max(0d, saveData.currentPoints);

        // The point display starts at the loaded total. For example, 1234.7 points give a whole
        // display value of 1234.
        displayedPointsValue = currentPoints;
        displayedPointsWhole = System.Math.Floor(currentPoints);
        pointTimer = 0f;
        currentTotalPointProductionPerSecond = 0d;

        nextPurchaseOrder = Mathf.Max(0, saveData.nextPurchaseOrder);
        nextMiniUnitPurchaseOrder = Mathf.Max(0, saveData.nextMiniUnitPurchaseOrder);

        for (int i = 0; i < saveData.mainUnits.Count; i++)
        {
            MainUnitSaveData mainUnitSaveData = saveData.mainUnits[i];

            if (mainUnitSaveData == null)
            {
                continue;
            }

            PurchaseButtonData unitData = FindPurchaseButtonDataByButtonName(mainUnitSaveData.buttonName);

            if (unitData == null)
            {
                Debug.LogWarning("Main unit not found:   " + mainUnitSaveData.buttonName);
                continue;
            }

            unitData.level = Mathf.Max(1, mainUnitSaveData.level);

            unitData.isPurchased = mainUnitSaveData.isPurchased;
            unitData.purchaseOrder =
                mainUnitSaveData.isPurchased
                    ? Mathf.Max(0, mainUnitSaveData.purchaseOrder)
                    : -1;

            unitData.currentContractRemainingSeconds =
                mainUnitSaveData.isPurchased
                    ? Mathf.Max(0f, mainUnitSaveData.currentContractRemainingSeconds)
                    : 0f;

            unitData.isPermanentContractActive =
                mainUnitSaveData.isPurchased && mainUnitSaveData.isPermanentContractActive;

            double maxFeverGaugeValue = System.Math.Max(0d, unitData.feverGaugeMaxValue);

            unitData.currentFeverGaugeValue =
                mainUnitSaveData.isPurchased
                    ? System.Math.Max(0d, System.Math.Min(mainUnitSaveData.currentFeverGaugeValue, maxFeverGaugeValue))
                    : 0d;

            // Fever, contract-end and auto-click states are never saved, so every loaded unit
            // starts outside them.
            unitData.isContractExpired = false;
            unitData.isContractEndSequenceRunning = false;
            unitData.isFeverModeActive = false;
            unitData.isWaitingForFeverFinishButton = false;
            unitData.isFeverFinishButtonPressed = false;

            ResetUnitAutoClickModes(unitData);

            // A unit that is loaded as purchased, has no permanent contract and has no time left
            // is turned back into an unpurchased one. For example, isPurchased true with 0 seconds
            // remaining and no permanent contract becomes unpurchased with order -1 and an empty
            // gauge.
            if (
                unitData.isPurchased
                && !unitData.isPermanentContractActive
                && unitData.currentContractRemainingSeconds <= 0f
            )
            {
                unitData.isPurchased = false;
                unitData.purchaseOrder = -1;
                unitData.currentContractRemainingSeconds = 0f;
                unitData.currentFeverGaugeValue = 0d;
                ResetUnitAutoClickModes(unitData);
            }
        }

        for (int i = 0; i < saveData.miniUnits.Count; i++)
        {
            MiniUnitSaveData miniUnitSaveData = saveData.miniUnits[i];

            if (miniUnitSaveData == null)
            {
                continue;
            }

            MiniUnitData miniUnitData = FindMiniUnitDataByMiniUnitName(miniUnitSaveData.miniUnitName);

            if (miniUnitData == null)
            {
                Debug.LogWarning("Mini unit not found:  " + miniUnitSaveData.miniUnitName);
                continue;
            }

            miniUnitData.isPurchased = miniUnitSaveData.isPurchased;
            miniUnitData.purchaseOrder =
                miniUnitSaveData.isPurchased
                    ? Mathf.Max(0, miniUnitSaveData.purchaseOrder)
                    : -1;

            miniUnitData.level = Mathf.Max(1, miniUnitSaveData.level);
            miniUnitData.currentUpgradeCount = Mathf.Max(0, miniUnitSaveData.currentUpgradeCount);
        }

        RecalculatePurchaseOrderCountersAfterLoad();

        currentTotalPointProductionPerSecond = GetCurrentTotalPointProductionPerSecond();
    }
    /// <summary>
    /// Returns the first unit whose name matches, so a duplicate name always resolves to the
    /// earlier entry. A null or empty name returns null.
    /// </summary>
    private MiniUnitData FindMiniUnitDataByMiniUnitName(string miniUnitName)
    {
        if (string.IsNullOrEmpty(miniUnitName))
        {
            return null;
        }

        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData miniUnitData = miniUnitList[i];

            if (miniUnitData == null)
            {
                continue;
            }

            if (miniUnitData.miniUnitName == miniUnitName)
            {
                return miniUnitData;
            }
        }

        return null;
    }
    /// <summary>
    /// Makes each next-order counter larger than every loaded purchase order. For example, a saved
    /// nextPurchaseOrder of 3 with purchased orders 0 and 5 becomes max(3, 6) = 6. With nothing
    /// purchased the maximum stays -1, so the counter keeps its value.
    /// </summary>
    private void RecalculatePurchaseOrderCountersAfterLoad()
    {
        int maxMainPurchaseOrder = -1;

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData unitData = purchaseButtonList[i];

            if (unitData == null)
            {
                continue;
            }

            if (!unitData.isPurchased)
            {
                continue;
            }

            maxMainPurchaseOrder = Mathf.Max(maxMainPurchaseOrder, unitData.purchaseOrder);
        }

        nextPurchaseOrder = Mathf.Max(nextPurchaseOrder, maxMainPurchaseOrder + 1);

        int maxMiniPurchaseOrder = -1;

        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData miniUnitData = miniUnitList[i];

            if (miniUnitData == null)
            {
                continue;
            }

            if (!miniUnitData.isPurchased)
            {
                continue;
            }

            maxMiniPurchaseOrder = Mathf.Max(maxMiniPurchaseOrder, miniUnitData.purchaseOrder);
        }

        nextMiniUnitPurchaseOrder = Mathf.Max(nextMiniUnitPurchaseOrder, maxMiniPurchaseOrder + 1);
    }
    /// <summary>
    /// Unity calls this on quit. In the editor the game is saved only when
    /// saveOnApplicationQuitInEditor is set.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (!Application.isEditor || saveOnApplicationQuitInEditor)
        {
            SaveGame();
        }
    }
    /// <summary>
    /// Resets the press count and the unlock flag, then hides the button. The listener is removed
    /// before it is added, so calling this again never registers the click handler twice.
    /// </summary>
    private void InitializeDeveloperDoublePointButton()
    {
        developerDoublePointButtonCurrentWPressCount = 0;
        isDeveloperDoublePointButtonUnlocked = false;

        if (developerDoublePointButton == null)
        {
            return;
        }

        developerDoublePointButton.onClick.RemoveListener(OnClickDeveloperDoublePointButton);
        developerDoublePointButton.onClick.AddListener(OnClickDeveloperDoublePointButton);

        developerDoublePointButton.gameObject.SetActive(false);
    }
}
