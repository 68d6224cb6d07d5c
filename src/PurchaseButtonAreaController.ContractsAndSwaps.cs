/*
 * Runs the contract lifecycle of purchased units and the swap and bonus state of their focus
 * action buttons. Each frame, ProcessUnitContractStates counts down timed contracts, and at zero
 * StartUnitContractEndSequence clears the unit's fever and auto-click state, disables its button,
 * fires an end animation and hands off to a coroutine that waits, credits any reward, cleans up
 * and refreshes the UI. The focus view's permanent contract button either buys a permanent
 * contract by deducting its cost, or cancels one by running the same end sequence with half the
 * cost as a reward. Focus action buttons form trees through their swapTargets, and recursive
 * helpers reset these trees, open post-fever bonus windows and time them out. A per-action swap
 * index picks which data is displayed, and swap buttons are built with hover tooltips and click
 * handlers that toggle that index and play a short effect. The code shares currentPoints,
 * currentFocusedUnitData and the hovered* fields with the rest of the class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Audio;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// Fires the contract-end trigger on the animator registered for this unit, and returns true
    /// only when the trigger was set. The caller uses the result to decide whether to wait before
    /// cleanup. A disabled animator is enabled before the controller check, so an animator without
    /// a controller is left enabled but still returns false.
    /// </summary>
    private bool PlayUnitContractEndAnimation(PurchaseButtonData unitData)
    {
        if (!unitButtonAnimatorMap.TryGetValue(unitData, out Animator targetAnimator))
        {
            return false;
        }

        if (targetAnimator == null)
        {
            return false;
        }

        if (!targetAnimator.enabled)
        {
            targetAnimator.enabled = true;
        }

        if (targetAnimator.runtimeAnimatorController == null)
        {
            return false;
        }

        // A missing trigger parameter is logged and treated as no animation, so the end sequence
        // goes on without a wait.
        if (!HasTriggerParameter(targetAnimator, unitContractEndTriggerName))
        {
            Debug.LogWarning("Unit Animator: no end Trigger ' " + unitContractEndTriggerName + "' absent.");
            return false;
        }

        // Resetting first clears any trigger still pending from an earlier call, so exactly one
        // fresh trigger is queued.
        targetAnimator.ResetTrigger(unitContractEndTriggerName);
        targetAnimator.SetTrigger(unitContractEndTriggerName);

        return true;
    }

    /// <summary>
    /// A positive per-unit wait takes priority. Otherwise the shared default is used, clamped to
    /// non-negative: a unit value of 0 with a default of -1 gives 0, which means no wait.
    /// </summary>
    private float GetUnitContractEndAnimationWaitSeconds(PurchaseButtonData unitData)
    {
        if (unitData != null && unitData.contractEndAnimationWaitSeconds > 0f)
        {
            return unitData.contractEndAnimationWaitSeconds;
        }

        return Mathf.Max(0f, defaultUnitContractEndAnimationWaitSeconds);
    }

    /// <summary>
    /// Single entry point for ending a contract. A timeout calls it with reward 0, and a
    /// permanent-contract cancel calls it with the refund. The isContractEndSequenceRunning guard
    /// means a repeat call during a running sequence does nothing, so the reward is credited only
    /// once per sequence.
    /// </summary>
    private void StartUnitContractEndSequence(PurchaseButtonData unitData, double rewardPointsOnEnd)
    {
        if (unitData == null)
        {
            return;
        }

        if (unitData.isPurchased == false)
        {
            return;
        }

        if (unitData.isContractEndSequenceRunning)
        {
            return;
        }

        // Setting expired and running before the coroutine starts keeps ProcessUnitContractStates
        // from counting this unit down or triggering it again on later frames.
        unitData.currentContractRemainingSeconds = 0f;
        unitData.isContractExpired = true;
        unitData.isContractEndSequenceRunning = true;
        unitData.isPermanentContractActive = false;

        // Clearing the fever state here means ending mid-fever leaves no pending fever finish
        // button behind.
        unitData.currentFeverGaugeValue = 0;
        unitData.isFeverModeActive = false;
        unitData.isWaitingForFeverFinishButton = false;
        unitData.isFeverFinishButtonPressed = false;

        ResetUnitAutoClickModes(unitData);

        // If the ending unit is the one shown in the focus view, the view is closed so the player
        // cannot act on it during the end animation.
        if (currentFocusedUnitData == unitData)
        {
            HideFocusView();
        }

        if (unitButtonInstanceMap.TryGetValue(unitData, out Button unitButton))
        {
            if (unitButton != null)
            {
                // The button is disabled at once. Any later re-enabling is left to the cleanup and
                // refresh steps that run after the wait.
                unitButton.interactable = false;
            }
        }

        RefreshUnitContractTimeText(unitData);

        // When no animation was played, the coroutine skips the wait entirely.
        bool playedAnimation = PlayUnitContractEndAnimation(unitData);

        UpdatePointText();

        StartCoroutine(ProcessUnitContractEndSequenceCoroutine(unitData, playedAnimation, rewardPointsOnEnd));
    }
    /// <summary>
    /// Unity runs a started coroutine synchronously up to its first yield. So when no animation was
    /// played, or the wait is zero, reward, cleanup and refresh all finish inside the
    /// StartUnitContractEndSequence call.
    /// </summary>
    private IEnumerator ProcessUnitContractEndSequenceCoroutine(PurchaseButtonData unitData, bool playedAnimation, double rewardPointsOnEnd)
    {
        if (unitData == null)
        {
            yield break;
        }

        if (playedAnimation)
        {
            float waitSeconds = GetUnitContractEndAnimationWaitSeconds(unitData);
            if (waitSeconds > 0f)
            {
                yield return new WaitForSeconds(waitSeconds);
            }
        }

        // Only positive rewards are credited, and the clamp keeps the total at zero or above.
        // Example: cancelling a contract that cost 1000 credits 500 here, after the animation
        // wait.
        if (rewardPointsOnEnd > 0f)
        {
            currentPoints += rewardPointsOnEnd;
            currentPoints = Math.Max(0, currentPoints);
        }

        // The reward is credited before cleanup and the UI refresh, so the point text and button
        // interactability already reflect it.
        CleanupUnitAfterContractEnd(unitData);

        RefreshAllUI();
        UpdatePurchaseButtonInteractabilityStates();
        UpdatePointText();

        Debug.Log("Ended:Unit=" + unitData.buttonName + " / Reward=" + rewardPointsOnEnd);
    }
    /// <summary>
    /// Called every frame, since it subtracts Time.deltaTime. Only purchased contracts that are
    /// timed and not yet ending count down; permanent, ending or expired ones only refresh their
    /// time text. Example: 0.5 s remaining with a 0.6 s frame drops to -0.1, which starts the end
    /// sequence with no reward, and that sequence then sets the remaining time to 0.
    /// </summary>
    private void ProcessUnitContractStates()
    {
        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData unitData = purchaseButtonList[i];

            if (unitData.isPurchased == false)
            {
                continue;
            }

            if (unitData.isPermanentContractActive)
            {
                RefreshUnitContractTimeText(unitData);
                continue;
            }

            if (unitData.isContractEndSequenceRunning)
            {
                RefreshUnitContractTimeText(unitData);
                continue;
            }

            if (unitData.isContractExpired)
            {
                RefreshUnitContractTimeText(unitData);
                continue;
            }

            unitData.currentContractRemainingSeconds -= Time.deltaTime;

            if (unitData.currentContractRemainingSeconds <= 0f)
            {
                StartUnitContractEndSequence(unitData, 0);
            }
            else
            {
                RefreshUnitContractTimeText(unitData);
            }
        }
    }

    /// <summary>
    /// The focus view opens only when CanOpenFocusedUnit allows it for this unit.
    /// </summary>
    private void OnClickUnitButton(PurchaseButtonData buttonData)
    {
        if (CanOpenFocusedUnit(buttonData) == false)
        {
            return;
        }

        ShowFocusedUnit(buttonData);
    }

    /// <summary>
    /// Null data gives 0, and a negative configured cost is clamped to 0, so buying can never add
    /// points.
    /// </summary>
    private double GetPermanentContractCost(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return 0;
        }

        return Math.Max(0, unitData.permanentContractCost);
    }
    /// <summary>
    /// The refund is half the cost, rounded down: a cost of 999 gives 499.5, which floors to 499.
    /// </summary>
    private double GetPermanentContractCancelRewardPoints(PurchaseButtonData unitData)
    {
        return Math.Floor(GetPermanentContractCost(unitData) * 0.5);
    }
    /// <summary>
    /// The comparison is greater-or-equal, so holding exactly the cost is enough and leaves 0
    /// points after buying.
    /// </summary>
    private bool CanAffordPermanentContract(PurchaseButtonData unitData)
    {
        return currentPoints >= GetPermanentContractCost(unitData);
    }
    private void HideFocusedUnitPermanentContractButton()
    {
        if (focusedUnitPermanentContractButtonRoot == null)
        {
            return;
        }

        focusedUnitPermanentContractButtonRoot.SetActive(false);
    }
    /// <summary>
    /// Builds a two-line label: the action text, then a signed amount. An active contract shows the
    /// cancel text with +refund; otherwise it shows the buy text with -cost.
    /// </summary>
    private string GetFocusedUnitPermanentContractButtonLabel(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return "";
        }

        if (unitData.isPermanentContractActive)
        {
            return focusedUnitPermanentContractCancelText + "\n+" + FormatJapanesePointValue(GetPermanentContractCancelRewardPoints(unitData));
        }

        return focusedUnitPermanentContractBuyText + "\n-" + FormatJapanesePointValue(GetPermanentContractCost(unitData));
    }

    /// <summary>
    /// Shows, labels, colors and enables the permanent contract button for the focused unit. It is
    /// hidden when there is no focused unit or the unit can no longer be opened, and also when the
    /// Button reference is missing. Cancel is always clickable while a contract is active. Buying
    /// is clickable only when affordable, and the text color follows the same three cases.
    /// </summary>
    private void RefreshFocusedUnitPermanentContractButton()
    {
        if (focusedUnitPermanentContractButtonRoot == null)
        {
            return;
        }

        if (focusedUnitPermanentContractButton == null)
        {
            focusedUnitPermanentContractButtonRoot.SetActive(false);
            return;
        }

        if (currentFocusedUnitData == null)
        {
            HideFocusedUnitPermanentContractButton();
            return;
        }

        if (CanOpenFocusedUnit(currentFocusedUnitData) == false)
        {
            HideFocusedUnitPermanentContractButton();
            return;
        }

        focusedUnitPermanentContractButtonRoot.SetActive(true);

        if (focusedUnitPermanentContractButtonText != null)
        {
            focusedUnitPermanentContractButtonText.text = GetFocusedUnitPermanentContractButtonLabel(currentFocusedUnitData);

            if (currentFocusedUnitData.isPermanentContractActive)
            {
                focusedUnitPermanentContractButtonText.color = focusedUnitPermanentContractCancelTextColor;
            }
            else
            {
                if (CanAffordPermanentContract(currentFocusedUnitData))
                {
                    focusedUnitPermanentContractButtonText.color = focusedUnitPermanentContractAffordableTextColor;
                }
                else
                {
                    focusedUnitPermanentContractButtonText.color = focusedUnitPermanentContractUnaffordableTextColor;
                }
            }
        }

        focusedUnitPermanentContractButton.interactable = currentFocusedUnitData.isPermanentContractActive || CanAffordPermanentContract(currentFocusedUnitData);
    }
    /// <summary>
    /// Toggles the focused unit's permanent contract. Cancelling does not pay the refund here: it
    /// hands the refund to the end sequence, which credits it after the animation wait and also
    /// ends the contract.
    /// </summary>
    private void OnClickFocusedUnitPermanentContractButton()
    {
        if (currentFocusedUnitData == null)
        {
            return;
        }

        PurchaseButtonData unitData = currentFocusedUnitData;
        if (CanOpenFocusedUnit(unitData) == false)
        {
            return;
        }

        if (unitData.isPermanentContractActive)
        {
            double cancelRewardPoints = GetPermanentContractCancelRewardPoints(unitData);

            unitData.isPermanentContractActive = false;

            StartUnitContractEndSequence(unitData, cancelRewardPoints);
            return;
        }

        // Affordability is checked again at click time, because points may have changed since the
        // button was last refreshed.
        if (CanAffordPermanentContract(unitData) == false)
        {
            return;
        }

        double permanentContractCost = GetPermanentContractCost(unitData);

        // The cost is deducted and the total clamped at zero. With cost 300 and 300 points, the
        // result is 0.
        currentPoints -= permanentContractCost;
        currentPoints = Math.Max(0, currentPoints);

        // From here on, ProcessUnitContractStates stops counting down this unit, and its remaining
        // seconds keep whatever value they had.
        unitData.isPermanentContractActive = true;

        RefreshUnitContractTimeText(unitData);
        RefreshFocusedUnitPermanentContractButton();
        UpdatePurchaseButtonInteractabilityStates();
        UpdatePointText();

        Debug.Log("Keep ON:Unit=" + unitData.buttonName + " / Cost=" + permanentContractCost);
    }
    /// <summary>
    /// Turns off auto-click on one action and zeroes its timer and activation order, so a later
    /// re-enable starts from a clean state.
    /// </summary>
    private void ResetSingleFocusActionAutoClickMode(FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return;
        }

        actionData.isAutoClickModeEnabled = false;
        actionData.autoClickTimer = 0f;
        actionData.autoClickActivationOrder = 0;
    }
    /// <summary>
    /// Restores an action tree to its default runtime state: the base data is displayed (index -1),
    /// auto-click is off and the bonus is hidden. The same is applied to every action reachable
    /// through its swap targets. Null swap entries are skipped.
    /// </summary>
    private void ResetFocusActionButtonRuntimeStateRecursive(FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return;
        }

        actionData.currentSwapTargetIndex = -1;

        ResetSingleFocusActionAutoClickMode(actionData);

        actionData.isBonusVisibleAfterFeverFinish = false;
        actionData.bonusVisibleRemainingSeconds = 0f;

        for (int i = 0; i < actionData.swapTargets.Count; i++)
        {
            FocusActionButtonSwapTargetData swapTargetData = actionData.swapTargets[i];
            if (swapTargetData == null)
            {
                continue;
            }

            ResetFocusActionButtonRuntimeStateRecursive(swapTargetData.swappedActionButtonData);
        }
    }
    /// <summary>
    /// For bonus-only actions whose level requirement the unit meets, opens the post-fever bonus
    /// window; bonus-only actions that do not meet it are forced hidden. Example: a configured 5 s
    /// gives 5 s of visibility, while 0 or a negative value clamps to 0 and is hidden at once.
    /// Actions without showOnlyAfterFeverFinish are left unchanged, but their swap subtrees are
    /// still visited.
    /// </summary>
    private void ActivateFeverFinishBonusButtonsRecursive(PurchaseButtonData unitData, FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return;
        }

        if (actionData.showOnlyAfterFeverFinish)
        {
            if (unitData != null && HasReachedRequiredUnitLevel(unitData, actionData.showOnlyAfterFeverFinishRequiredUnitLevel))
            {
                actionData.isBonusVisibleAfterFeverFinish = true;
                actionData.bonusVisibleRemainingSeconds = Mathf.Max(0f, actionData.bonusVisibleSecondsAfterFeverFinish);

                if (actionData.bonusVisibleRemainingSeconds <= 0f)
                {
                    actionData.isBonusVisibleAfterFeverFinish = false;
                }
            }
            else
            {
                actionData.isBonusVisibleAfterFeverFinish = false;
                actionData.bonusVisibleRemainingSeconds = 0f;
            }
        }

        for (int i = 0; i < actionData.swapTargets.Count; i++)
        {
            FocusActionButtonSwapTargetData swapTargetData = actionData.swapTargets[i];
            if (swapTargetData == null)
            {
                continue;
            }

            ActivateFeverFinishBonusButtonsRecursive(unitData, swapTargetData.swappedActionButtonData);
        }
    }
    /// <summary>
    /// Applied to every top-level focus action of the unit, including their swap subtrees.
    /// </summary>
    private void ActivateFeverFinishBonusButtons(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return;
        }

        for (int i = 0; i < unitData.focusActionButtons.Count; i++)
        {
            ActivateFeverFinishBonusButtonsRecursive(unitData, unitData.focusActionButtons[i]);
        }
    }
    /// <summary>
    /// Closes every bonus-only action in the tree at once and stops its auto-click, whatever time
    /// was left in its window.
    /// </summary>
    private void DeactivateFeverFinishBonusButtonsRecursive(FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return;
        }

        if (actionData.showOnlyAfterFeverFinish)
        {
            actionData.isBonusVisibleAfterFeverFinish = false;
            actionData.bonusVisibleRemainingSeconds = 0f;
            ResetSingleFocusActionAutoClickMode(actionData);
        }

        for (int i = 0; i < actionData.swapTargets.Count; i++)
        {
            FocusActionButtonSwapTargetData swapTargetData = actionData.swapTargets[i];
            if (swapTargetData == null)
            {
                continue;
            }

            DeactivateFeverFinishBonusButtonsRecursive(swapTargetData.swappedActionButtonData);
        }
    }
    private void DeactivateFeverFinishBonusButtons(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return;
        }

        for (int i = 0; i < unitData.focusActionButtons.Count; i++)
        {
            DeactivateFeverFinishBonusButtonsRecursive(unitData.focusActionButtons[i]);
        }
    }
    /// <summary>
    /// Counts down open bonus windows by deltaTime. Returns true if this action or any descendant
    /// expired during this call, so the caller knows a refresh is needed. The child loop does not
    /// stop at the first change, so every timer in the tree advances. Example: 0.3 s left with a
    /// 0.5 s frame clamps to 0, hides the bonus, resets auto-click and returns true.
    /// </summary>
    private bool ProcessFeverFinishBonusButtonsRecursive(FocusActionButtonData actionData, float deltaTime)
    {
        if (actionData == null)
        {
            return false;
        }

        bool changed = false;

        if (actionData.showOnlyAfterFeverFinish && actionData.isBonusVisibleAfterFeverFinish)
        {
            actionData.bonusVisibleRemainingSeconds -= deltaTime;

            if (actionData.bonusVisibleRemainingSeconds <= 0f)
            {
                actionData.bonusVisibleRemainingSeconds = 0f;
                actionData.isBonusVisibleAfterFeverFinish = false;
                ResetSingleFocusActionAutoClickMode(actionData);
                changed = true;
            }
        }

        for (int i = 0; i < actionData.swapTargets.Count; i++)
        {
            FocusActionButtonSwapTargetData swapTargetData = actionData.swapTargets[i];
            if (swapTargetData == null)
            {
                continue;
            }

            if (ProcessFeverFinishBonusButtonsRecursive(swapTargetData.swappedActionButtonData, deltaTime))
            {
                changed = true;
            }
        }

        return changed;
    }
    /// <summary>
    /// Per-frame driver. Bonus timers tick for every purchased unit, but the focus view is rebuilt
    /// only when the focused unit's bonuses changed, and at most once per frame.
    /// </summary>
    private void ProcessFeverFinishBonusButtons()
    {
        bool needRefresh = false;

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData unitData = purchaseButtonList[i];
            if (unitData == null || unitData.isPurchased == false)
            {
                continue;
            }

            bool unitChanged = false;

            for (int j = 0; j < unitData.focusActionButtons.Count; j++)
            {
                if (ProcessFeverFinishBonusButtonsRecursive(unitData.focusActionButtons[j], Time.deltaTime))
                {
                    unitChanged = true;
                }
            }

            if (unitChanged && currentFocusedUnitData == unitData)
            {
                needRefresh = true;
            }
        }

        if (needRefresh && currentFocusedUnitData != null)
        {
            RefreshFocusedActionButtons(currentFocusedUnitData);
            RefreshFocusedUnitAutoClickLoopState();
            RefreshFocusedActionAutoClickLoopSeState();
        }
    }
    /// <summary>
    /// Resolves what is shown in place of the base action. A valid index pointing to non-null
    /// swapped data returns that data. Any other index, including -1, or a null entry returns the
    /// base itself.
    /// </summary>
    private FocusActionButtonData GetDisplayedFocusActionButtonData(FocusActionButtonData baseActionData)
    {
        if (baseActionData == null)
        {
            return null;
        }

        int swapIndex = baseActionData.currentSwapTargetIndex;

        if (swapIndex < 0 || swapIndex >= baseActionData.swapTargets.Count)
        {
            return baseActionData;
        }

        FocusActionButtonSwapTargetData swapTargetData = baseActionData.swapTargets[swapIndex];
        if (swapTargetData == null || swapTargetData.swappedActionButtonData == null)
        {
            return baseActionData;
        }

        return swapTargetData.swappedActionButtonData;
    }
    /// <summary>
    /// Null unit or target data counts as locked.
    /// </summary>
    private bool IsSwapTargetUnlocked(PurchaseButtonData unitData, FocusActionButtonSwapTargetData swapTargetData)
    {
        if (unitData == null || swapTargetData == null)
        {
            return false;
        }

        // A configured unlock level below 1 is treated as 1, so it has no effect once the unit is
        // at level 1 or above.
        int requiredLevel = Mathf.Max(1, swapTargetData.unlockUnitLevel);

        return unitData.level >= requiredLevel;
    }
    /// <summary>
    /// Clicking the button of the target that is already active restores the base (index -1), and
    /// clicking any other target selects it. The swap effect plays in both cases.
    /// </summary>
    private void OnClickFocusActionSwapButton(PurchaseButtonData unitData, FocusActionButtonData baseActionData, FocusActionButtonSwapTargetData swapTargetData, int swapTargetIndex)
    {
        if (IsFocusedOverlayInputLocked())
        {
            return;
        }

        if (unitData == null || baseActionData == null)
        {
            return;
        }

        if (baseActionData.currentSwapTargetIndex == swapTargetIndex)
        {
            SetFocusActionSwapTargetIndex(unitData, baseActionData, -1);
        }
        else
        {
            SetFocusActionSwapTargetIndex(unitData, baseActionData, swapTargetIndex);
        }

        PlayFocusActionSwapEffect(swapTargetData);
    }
    /// <summary>
    /// Auto-click is reset on both the previously and the newly displayed data, so neither keeps
    /// auto-clicking across a swap. An out-of-range index or an empty target falls back to -1.
    /// Hover state is cleared and the tooltip hidden because the hovered references may no longer
    /// match what is displayed.
    /// </summary>
    private void SetFocusActionSwapTargetIndex(PurchaseButtonData unitData, FocusActionButtonData baseActionData, int nextIndex)
    {
        if (unitData == null || baseActionData == null)
        {
            return;
        }

        FocusActionButtonData beforeDisplayedActionData = GetDisplayedFocusActionButtonData(baseActionData);
        ResetSingleFocusActionAutoClickMode(beforeDisplayedActionData);

        if (nextIndex < 0 || nextIndex >= baseActionData.swapTargets.Count)
        {
            baseActionData.currentSwapTargetIndex = -1;
        }
        else
        {
            FocusActionButtonSwapTargetData swapTargetData = baseActionData.swapTargets[nextIndex];
            if (swapTargetData == null || swapTargetData.swappedActionButtonData == null)
            {
                baseActionData.currentSwapTargetIndex = -1;
            }
            else
            {
                baseActionData.currentSwapTargetIndex = nextIndex;
            }
        }

        FocusActionButtonData afterDisplayedActionData = GetDisplayedFocusActionButtonData(baseActionData);
        ResetSingleFocusActionAutoClickMode(afterDisplayedActionData);

        hoveredFocusActionButtonData = null;
        hoveredAutoClickModeButtonData = null;
        hoveredSwapBaseActionData = null;
        hoveredSwapTargetData = null;
        hoveredSwapButtonWillRestoreOriginal = false;
        HideFocusActionTooltip();

        if (currentFocusedUnitData == unitData)
        {
            RefreshFocusedActionButtons(unitData);
            RefreshFocusedUnitAutoClickLoopState();
        }

        UpdatePointText();
    }
    /// <summary>
    /// When a swap is active, only the active target's button is created, and it acts as the
    /// restore button; unlock level is not checked on that path. Otherwise one button is created
    /// for each non-null, unlocked target, in list order.
    /// </summary>
    private void CreateFocusActionSwapButtons(PurchaseButtonData unitData, FocusActionButtonData baseActionData, FocusActionButtonData displayedActionData, List<FocusOverlayEntry> overlayEntries)
    {
        if (focusedUnitButtonLayer == null)
        {
            return;
        }

        if (baseActionData == null || displayedActionData == null)
        {
            return;
        }

        if (CanShowFocusActionSwapButtons(unitData, displayedActionData) == false)
        {
            return;
        }

        int currentIndex = baseActionData.currentSwapTargetIndex;

        if (currentIndex >= 0 && currentIndex < baseActionData.swapTargets.Count)
        {
            FocusActionButtonSwapTargetData currentSwapTargetData = baseActionData.swapTargets[currentIndex];
            CreateSingleFocusActionSwapButton(unitData, baseActionData, displayedActionData, currentSwapTargetData, currentIndex, overlayEntries);
            return;
        }

        for (int i = 0; i < baseActionData.swapTargets.Count; i++)
        {
            FocusActionButtonSwapTargetData swapTargetData = baseActionData.swapTargets[i];
            if (swapTargetData == null)
            {
                continue;
            }

            if (IsSwapTargetUnlocked(unitData, swapTargetData) == false)
            {
                continue;
            }

            CreateSingleFocusActionSwapButton(unitData, baseActionData, displayedActionData, swapTargetData, i, overlayEntries);
        }
    }
    /// <summary>
    /// Builds one swap button centered in the focus layer, placed at the displayed action's
    /// position plus the target's offset. Its draw order is the action's draw order plus the
    /// target's offset: 10 plus 1 gives 11.
    /// </summary>
    private void CreateSingleFocusActionSwapButton(PurchaseButtonData unitData, FocusActionButtonData baseActionData, FocusActionButtonData displayedActionData, FocusActionButtonSwapTargetData swapTargetData, int swapTargetIndex, List<FocusOverlayEntry> overlayEntries)
    {
        if (focusedUnitButtonLayer == null)
        {
            return;
        }

        if (swapTargetData == null || swapTargetData.swapButtonPrefab == null)
        {
            return;
        }

        GameObject swapButtonObject = Instantiate(swapTargetData.swapButtonPrefab, focusedUnitButtonLayer);

        RectTransform swapButtonRect = swapButtonObject.GetComponent<RectTransform>();
        if (swapButtonRect != null)
        {
            swapButtonRect.anchorMin = new Vector2(0.5f, 0.5f);
            swapButtonRect.anchorMax = new Vector2(0.5f, 0.5f);
            swapButtonRect.pivot = new Vector2(0.5f, 0.5f);

            swapButtonRect.anchoredPosition = displayedActionData.anchoredPosition + swapTargetData.swapButtonOffset;
            swapButtonRect.sizeDelta = swapTargetData.swapButtonSizeDelta;
            swapButtonRect.localScale = Vector3.one;
        }

        int swapButtonDrawOrder = displayedActionData.drawOrder + swapTargetData.swapButtonDrawOrderOffset;
        // The overlay entry is registered before the Button check, so a prefab without a Button
        // still takes part in draw ordering.
        RegisterFocusOverlayEntry(overlayEntries, swapButtonRect, swapButtonDrawOrder);

        Button swapButton = swapButtonObject.GetComponent<Button>();
        if (swapButton == null)
        {
            Debug.LogWarning(unitData.buttonName + " > " + baseActionData.actionButtonName + " swap btn '" + swapTargetData.swapTargetName + "' lacks Button component.");
            return;
        }

        RegisterFocusedOverlayButton(swapButton);

        // Interactability is set from the input lock as it stands when the button is built.
        swapButton.interactable = !IsFocusedOverlayInputLocked();

        Image swapButtonImage = swapButtonObject.GetComponent<Image>();
        if (swapButtonImage != null)
        {
            swapButtonImage.raycastTarget = true;
            // With this threshold, pixels whose alpha is below it do not receive clicks, so
            // transparent parts of the button's image let clicks fall through to what is behind.
            swapButtonImage.alphaHitTestMinimumThreshold = focusedActionButtonAlphaHitThreshold;
            swapButton.targetGraphic = swapButtonImage;
            SetupFocusedActionButtonRaycastTargets(swapButtonObject, swapButtonImage);
        }

        RegisterFocusActionSwapButtonVisual(swapButton, baseActionData, swapTargetIndex);

        // Computed once when the button is built, and captured in the closures below, so the hover
        // tooltip uses the swap state from that moment.
        bool isRestoreButton = baseActionData.currentSwapTargetIndex == swapTargetIndex;

        // Each closure captures this button's own target and index, so handlers of sibling buttons
        // never mix.
        AddEventTriggerListener(swapButtonObject, EventTriggerType.PointerEnter, delegate (BaseEventData eventData)
        {
            OnPointerEnterFocusActionSwapButton(baseActionData, swapTargetData, isRestoreButton);
        });

        AddEventTriggerListener(swapButtonObject, EventTriggerType.PointerExit, delegate (BaseEventData eventData)
        {
            OnPointerExitFocusActionSwapButton(swapTargetData);
        });

        swapButton.onClick.AddListener(delegate ()
        {
            OnClickFocusActionSwapButton(unitData, baseActionData, swapTargetData, swapTargetIndex);
        });

        DisableButtonDarkening(swapButton);
    }
    /// <summary>
    /// The swap button takes over the shared hover state: clearing the action and auto-click hovers
    /// leaves this swap button as the only hovered target.
    /// </summary>
    private void OnPointerEnterFocusActionSwapButton(FocusActionButtonData baseActionData, FocusActionButtonSwapTargetData swapTargetData, bool willRestoreOriginal)
    {
        if (IsFocusedOverlayInputLocked())
        {
            return;
        }

        hoveredFocusActionButtonData = null;
        hoveredAutoClickModeButtonData = null;

        hoveredSwapBaseActionData = baseActionData;
        hoveredSwapTargetData = swapTargetData;
        hoveredSwapButtonWillRestoreOriginal = willRestoreOriginal;

        ShowFocusActionSwapTooltip(baseActionData, swapTargetData, willRestoreOriginal);
    }

    /// <summary>
    /// An exit is ignored unless it belongs to the target currently hovered, so a late exit from
    /// the previous button does not hide the tooltip of the new one.
    /// </summary>
    private void OnPointerExitFocusActionSwapButton(FocusActionButtonSwapTargetData swapTargetData)
    {
        if (hoveredSwapTargetData != swapTargetData)
        {
            return;
        }

        hoveredSwapBaseActionData = null;
        hoveredSwapTargetData = null;
        hoveredSwapButtonWillRestoreOriginal = false;

        HideFocusActionTooltip();
    }
    /// <summary>
    /// Chooses the tooltip text in order. When restoring, it uses the restore description if set,
    /// else a fixed fallback. Otherwise it uses the swap description if set, else a text built from
    /// the target name, or from a generic word when the name is empty.
    /// </summary>
    private string GetFocusActionSwapTooltipMessage(FocusActionButtonData baseActionData, FocusActionButtonSwapTargetData swapTargetData, bool willRestoreOriginal)
    {
        if (swapTargetData == null)
        {
            return "";
        }

        if (willRestoreOriginal)
        {
            if (string.IsNullOrEmpty(swapTargetData.restoreTooltipDescription) == false)
            {
                return swapTargetData.restoreTooltipDescription;
            }

            return "Restore btn";
        }

        if (string.IsNullOrEmpty(swapTargetData.swapTooltipDescription) == false)
        {
            return swapTargetData.swapTooltipDescription;
        }

        string targetName = string.IsNullOrEmpty(swapTargetData.swapTargetName) ? "Swap " : swapTargetData.swapTargetName;
        return  "「" + targetName + "': swap. ";
    }
    /// <summary>
    /// The root is shown even when the text component is missing, in which case it keeps its
    /// previous text.
    /// </summary>
    private void ShowFocusActionSwapTooltip(FocusActionButtonData baseActionData, FocusActionButtonSwapTargetData swapTargetData, bool willRestoreOriginal)
    {
        if (focusActionTooltipRoot == null)
        {
            return;
        }

        focusActionTooltipRoot.SetActive(true);

        if (focusActionTooltipText != null)
        {
            focusActionTooltipText.text = GetFocusActionSwapTooltipMessage(baseActionData, swapTargetData, willRestoreOriginal);
        }
    }
    /// <summary>
    /// StartCoroutine needs an active GameObject, so no effect is played while this object is
    /// inactive in the hierarchy.
    /// </summary>
    private void PlayFocusActionSwapEffect(FocusActionButtonSwapTargetData swapTargetData)
    {
        if (swapTargetData == null)
        {
            return;
        }

        if (gameObject.activeInHierarchy == false)
        {
            return;
        }

        StartCoroutine(PlayFocusActionSwapEffectCoroutine(swapTargetData));
    }
    /// <summary>
    /// Clears the layer before spawning, so only one swap effect is shown at a time. Disabling
    /// raycasts keeps the effect from blocking clicks. The effect is destroyed after the wait, or
    /// in the same frame when the wait is zero. The null check covers the case where a later swap's
    /// ClearChildren already destroyed it.
    /// </summary>
    private IEnumerator PlayFocusActionSwapEffectCoroutine(FocusActionButtonSwapTargetData swapTargetData)
    {
        if (swapTargetData == null)
        {
            yield break;
        }

        if (focusActionSwapAnimationLayer == null)
        {
            yield break;
        }

        if (swapTargetData.swapAnimationPrefab == null)
        {
            yield break;
        }

        ClearChildren(focusActionSwapAnimationLayer);

        GameObject effectObject = Instantiate(swapTargetData.swapAnimationPrefab, focusActionSwapAnimationLayer);

        RectTransform effectRect = effectObject.GetComponent<RectTransform>();
        if (effectRect != null)
        {
            effectRect.anchorMin = new Vector2(0.5f, 0.5f);
            effectRect.anchorMax = new Vector2(0.5f, 0.5f);
            effectRect.pivot = new Vector2(0.5f, 0.5f);
            effectRect.anchoredPosition = swapTargetData.swapAnimationAnchoredPosition;
            effectRect.sizeDelta = swapTargetData.swapAnimationSizeDelta;
            effectRect.localScale = Vector3.one;
        }

        DisableAllGraphicRaycasts(effectObject);

        // The animator is enabled and restarted from the beginning, so the effect plays in full
        // even if the prefab's animator started disabled.
        Animator effectAnimator = effectObject.GetComponent<Animator>();
        if (effectAnimator != null)
        {
            effectAnimator.enabled = true;
            effectAnimator.Update(0f);
            effectAnimator.Play(0, 0, 0f);
        }

        float waitSeconds = Mathf.Max(0f, swapTargetData.swapAnimationWaitSeconds);
        if (waitSeconds > 0f)
        {
            yield return new WaitForSeconds(waitSeconds);
        }

        if (effectObject != null)
        {
            Destroy(effectObject);
        }
    }
    /// <summary>
    /// Passing true includes inactive children, so graphics that are activated later also never
    /// take raycasts.
    /// </summary>
    private void DisableAllGraphicRaycasts(GameObject targetObject)
    {
        if (targetObject == null)
        {
            return;
        }

        Graphic[] graphicArray = targetObject.GetComponentsInChildren<Graphic>(true);

        for (int i = 0; i < graphicArray.Length; i++)
        {
            if (graphicArray[i] != null)
            {
                graphicArray[i].raycastTarget = false;
            }
        }
    }
    /// <summary>
    /// Reuses a child named UnitLevelText when it has a TextMeshProUGUI component, and otherwise
    /// creates one. If a child of that name exists without the component, a second child with the
    /// same name is added. Layout and style are applied again on every call, so current settings
    /// always win. The font is changed only when an asset is assigned.
    /// </summary>
    private TextMeshProUGUI GetOrCreateUnitLevelText(GameObject buttonObject)
    {
        if (buttonObject == null)
        {
            return null;
        }

        Transform existingTransform = buttonObject.transform.Find("UnitLevelText");
        TextMeshProUGUI levelText = null;

        if (existingTransform != null)
        {
            levelText = existingTransform.GetComponent<TextMeshProUGUI>();
        }

        if (levelText == null)
        {
            GameObject levelTextObject = new GameObject("UnitLevelText", typeof(RectTransform), typeof(TextMeshProUGUI));
            levelTextObject.transform.SetParent(buttonObject.transform, false);
            levelText = levelTextObject.GetComponent<TextMeshProUGUI>();
        }

        RectTransform rectTransform = levelText.rectTransform;
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = unitLevelTextAnchoredPosition;
        rectTransform.sizeDelta = unitLevelTextSizeDelta;
        rectTransform.localScale = Vector3.one;

        levelText.fontSize = unitLevelTextFontSize;
        levelText.alignment = TextAlignmentOptions.Center;
        levelText.raycastTarget = false;
        levelText.enableWordWrapping = false;
        levelText.overflowMode = TextOverflowModes.Overflow;
        levelText.color = unitLevelTextColor;

        if (unitLevelTextFontAsset != null)
        {
            levelText.font = unitLevelTextFontAsset;
        }

        return levelText;
    }
    /// <summary>
    /// Updates the level label registered for the unit, and does nothing for an unregistered unit.
    /// The shown level is at least 1: a level of 0 displays as Lv.1.
    /// </summary>
    private void RefreshUnitLevelText(PurchaseButtonData unitData)
    {
        if (unitLevelTextMap.TryGetValue(unitData, out TextMeshProUGUI levelText) == false)
        {
            return;
        }
        if (levelText == null)
        {
            return;
        }

        if (unitData == null)
        {
            levelText.gameObject.SetActive(false);
            return;
        }

        levelText.gameObject.SetActive(true);
        levelText.color = unitLevelTextColor;

        levelText.text = "Lv." + Mathf.Max(1, unitData.level).ToString();
    }
}
