/*
 * Tracks each unit's fever gauge, passive production, the fever smoke effect in the focused-unit
 * view, and the reset of a unit's contract state. ProcessPassiveUnitProduction multiplies each
 * active unit's level-scaled per-second output by a count and returns the sum. It also passes each
 * main unit's share to AddFeverGaugeToUnit, which divides the level scaling back out and clamps to
 * a level-scaled maximum. A full gauge shows the start button; starting sets isFeverModeActive,
 * ProcessFeverModeStates drains the gauge each frame, and the finish button then waits to launch a
 * coroutine. All UI refreshes go through the shared currentFocusedUnitData, so only the focused
 * unit's widgets update.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// Runs StopFocusedActionSe whenever the component is disabled, so that cleanup follows the
    /// object's enable lifecycle.
    /// </summary>
    private void OnDisable()
    {
        StopFocusedActionSe();
    }

    /// <summary>
    /// The hover is ignored while the focused overlay's input is locked. Otherwise every other
    /// hover record is cleared before this button is recorded, so exactly one hover source owns the
    /// shared focus-action tooltip at a time.
    /// </summary>
    private void OnPointerEnterAutoClickModeButton(FocusActionButtonData actionData)
    {
        if (IsFocusedOverlayInputLocked())
        {
            return;
        }

        hoveredFocusActionButtonData = null;
        hoveredSwapBaseActionData = null;
        hoveredSwapTargetData = null;
        hoveredSwapButtonWillRestoreOriginal = false;

        hoveredAutoClickModeButtonData = actionData;
        ShowAutoClickModeTooltip(actionData);
    }

    /// <summary>
    /// Only the button currently recorded as hovered may hide the tooltip. A late exit event from a
    /// previously hovered button therefore cannot close a tooltip that a newer hover opened.
    /// </summary>
    private void OnPointerExitAutoClickModeButton(FocusActionButtonData actionData)
    {
        if (hoveredAutoClickModeButtonData != actionData)
        {
            return;
        }

        hoveredAutoClickModeButtonData = null;
        HideFocusActionTooltip();
    }

    /// <summary>
    /// A null or empty description falls back to a fixed generic text, so the tooltip never shows
    /// blank.
    /// </summary>
    private string GetAutoClickModeTooltipMessage(FocusActionButtonData actionData)
    {
        if (string.IsNullOrEmpty(actionData.autoClickModeDescription))
        {
            return "Toggle auto. ";
        }

        return actionData.autoClickModeDescription;
    }

    /// <summary>
    /// The tooltip root is required, but the text component is optional: the root is still
    /// activated when no text component is assigned.
    /// </summary>
    private void ShowAutoClickModeTooltip(FocusActionButtonData actionData)
    {
        if (focusActionTooltipRoot == null)
        {
            return;
        }

        focusActionTooltipRoot.SetActive(true);

        if (focusActionTooltipText != null)
        {
            focusActionTooltipText.text = GetAutoClickModeTooltipMessage(actionData);
        }
    }

    /// <summary>
    /// Returns levelMultiplierX raised to (level - 1), with X floored at 1 and level floored at 1.
    /// Example: X 1.5 at level 3 gives 1.5^2 = 2.25; level 0 or 1 gives 1; an X below 1 is treated
    /// as 1, so the result is never below 1. A null unit gives 1.
    /// </summary>
    private double GetUnitLevelMultiplier(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return 1.0d;
        }

        int safeLevel = Mathf.Max(1, unitData.level);
        return Math.Pow(Math.Max(1.0d, unitData.levelMultiplierX), Math.Max(0, safeLevel - 1));
    }

    /// <summary>
    /// Undoes the level scaling so the gauge fills at base-rate speed whatever the unit's level.
    /// Example: X 1.5 at level 3 (multiplier 2.25) earning 450 points adds 200 gauge. A null unit
    /// or a non-positive amount yields 0.
    /// </summary>
    private double ConvertEarnedPointsToFeverGaugeValue(PurchaseButtonData unitData, double earnedPoints)
    {
        if (unitData == null)
        {
            return 0.0d;
        }

        if (earnedPoints <= 0.0d)
        {
            return 0.0d;
        }

        double levelMultiplier = GetUnitLevelMultiplier(unitData);

        if (levelMultiplier <= 0.0d)
        {
            return 0.0d;
        }

        return earnedPoints / levelMultiplier;
    }

    /// <summary>
    /// The base maximum is floored at 0 and scaled by its own per-level factor, which is separate
    /// from the production factor. Example: base 100, factor 1.2, level 3 gives 100 × 1.44 = 144. A
    /// null unit gives 0, which callers treat as a unit with no usable gauge.
    /// </summary>
    private double GetEffectiveFeverGaugeMaxValue(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return 0.0d;
        }

        double baseMaxValue = Math.Max(0.0d, unitData.feverGaugeMaxValue);
        int safeLevel = Mathf.Max(1, unitData.level);
        double levelMultiplier = Math.Pow(Math.Max(1.0d, unitData.feverGaugeMaxLevelMultiplierX), Math.Max(0, safeLevel - 1));

        return baseMaxValue * levelMultiplier;
    }

    /// <summary>
    /// Base output is floored at 0 and scaled by the level multiplier. Example: 10 per second with
    /// X 1.5 at level 3 gives 22.5 per second.
    /// </summary>
    private double GetUnitPointProductionPerSecond(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return 0.0d;
        }

        double basePointProductionPerSecond = Math.Max(0.0d, unitData.pointProductionPerSecond);
        return basePointProductionPerSecond * GetUnitLevelMultiplier(unitData);
    }

    /// <summary>
    /// Adds gauge only to an active unit that is not in fever, not waiting for the finish button
    /// and not already full. Points added during a fever cycle are therefore lost to the gauge, not
    /// banked.
    /// </summary>
    private void AddFeverGaugeToUnit(PurchaseButtonData unitData, double addValue)
    {
        if (unitData == null)
        {
            return;
        }

        if (addValue <= 0.0d)
        {
            return;
        }

        if (!IsUnitActiveForGameplay(unitData))
        {
            return;
        }

        if (!CanReceiveFeverGauge(unitData))
        {
            return;
        }

        // Because production is multiplied by the level factor and this conversion divides it out,
        // passive gauge gain equals base output. Example: 22.5 points per second at multiplier
        // 2.25 adds 10 gauge per second.
        double convertedGaugeValue = ConvertEarnedPointsToFeverGaugeValue(unitData, addValue);

        if (convertedGaugeValue <= 0.0d)
        {
            return;
        }

        double effectiveMaxValue = GetEffectiveFeverGaugeMaxValue(unitData);

        // A unit whose effective maximum is zero has its gauge forced to zero, so it can never be
        // maxed or start fever.
        if (effectiveMaxValue <= 0.0d)
        {
            unitData.currentFeverGaugeValue = 0.0d;
            return;
        }

        // The result is clamped to the maximum. Example: maximum 144, current 140, adding 10
        // stores 144, not 150.
        double nextValue = unitData.currentFeverGaugeValue + convertedGaugeValue;
        unitData.currentFeverGaugeValue = Math.Min(effectiveMaxValue, nextValue);

        // Only the focused unit has on-screen gauge and buttons, so other units change data
        // silently.
        if (currentFocusedUnitData == unitData)
        {
            RefreshFocusedUnitFeverGauge();
            RefreshFocusedUnitFeverButtons();
        }
    }

    /// <summary>
    /// Sets the fill to current / maximum, clamped to 0..1. Example: 72 of 144 gives 0.5. With no
    /// focused unit or a zero maximum, the bar is shown empty. Without an image assigned, nothing
    /// happens.
    /// </summary>
    private void RefreshFocusedUnitFeverGauge()
    {
        if (focusedUnitFeverGaugeFillImage == null)
        {
            return;
        }

        if (currentFocusedUnitData == null)
        {
            focusedUnitFeverGaugeFillImage.fillAmount = 0.0f;
            return;
        }

        double effectiveMaxValue = GetEffectiveFeverGaugeMaxValue(currentFocusedUnitData);

        if (effectiveMaxValue <= 0.0d)
        {
            focusedUnitFeverGaugeFillImage.fillAmount = 0.0f;
            return;
        }

        double valueRatio = currentFocusedUnitData.currentFeverGaugeValue / effectiveMaxValue;
        focusedUnitFeverGaugeFillImage.fillAmount = Mathf.Clamp01((float)valueRatio);
    }

    /// <summary>
    /// Shows "Lv." followed by the level floored at 1, so a level of 0 reads "Lv.1". With no
    /// focused unit the text is cleared.
    /// </summary>
    private void RefreshFocusedUnitLevelText()
    {
        if (focusedUnitLevelText == null)
        {
            return;
        }

        if (currentFocusedUnitData == null)
        {
            focusedUnitLevelText.text = "";
            return;
        }

        int safeLevel = Mathf.Max(1, currentFocusedUnitData.level);
        focusedUnitLevelText.text = "Lv." + safeLevel.ToString();
    }

    /// <summary>
    /// Treats addCount as a number of seconds' worth of output. The summed points are only
    /// returned, so the caller must apply them to the score. Zero or a negative count returns 0
    /// without touching any gauge.
    /// </summary>
    private double ProcessPassiveUnitProduction(int addCount)
    {
        if (addCount <= 0)
        {
            return 0.0d;
        }

        double totalAddedPoints = 0.0d;

        // Main units must pass IsUnitActiveForGameplay, so expired units and units in their
        // contract-end sequence produce nothing. Each one's share also feeds its own fever gauge.
        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData unitData = purchaseButtonList[i];

            if (!IsUnitActiveForGameplay(unitData))
            {
                continue;
            }

            double pointProductionPerSecond = GetUnitPointProductionPerSecond(unitData);

            if (pointProductionPerSecond <= 0.0d)
            {
                continue;
            }

            double addedValue = pointProductionPerSecond * addCount;
            totalAddedPoints += addedValue;
            AddFeverGaugeToUnit(unitData, addedValue);
        }

        // Mini units only need isPurchased. They add to the returned total but have no fever
        // gauge.
        for (int i = 0; i < miniUnitList.Count; i++)
        {
            MiniUnitData miniUnitData = miniUnitList[i];

            if (!miniUnitData.isPurchased)
            {
                continue;
            }

            double miniPointProductionPerSecond = GetMiniUnitPointProductionPerSecond(miniUnitData);

            if (miniPointProductionPerSecond <= 0.0d)
            {
                continue;
            }

            double addedMiniPointValue = miniPointProductionPerSecond * addCount;
            totalAddedPoints += addedMiniPointValue;
        }

        return totalAddedPoints;
    }

    /// <summary>
    /// Uses a tolerance of 1e-7, so a value a rounding step below the maximum still counts as full.
    /// A zero maximum never counts as full, so such a unit never offers fever start.
    /// </summary>
    private bool IsUnitFeverGaugeMaxed(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return false;
        }

        double effectiveMaxValue = GetEffectiveFeverGaugeMaxValue(unitData);

        if (effectiveMaxValue <= 0.0d)
        {
            return false;
        }

        return unitData.currentFeverGaugeValue >= effectiveMaxValue - 0.0000001d;
    }

    /// <summary>
    /// The gauge may fill only between cycles: never during fever, never while the finish button is
    /// pending, and never once full.
    /// </summary>
    private bool CanReceiveFeverGauge(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return false;
        }

        if (!IsUnitActiveForGameplay(unitData))
        {
            return false;
        }

        if (unitData.isFeverModeActive)
        {
            return false;
        }

        if (unitData.isWaitingForFeverFinishButton)
        {
            return false;
        }

        if (IsUnitFeverGaugeMaxed(unitData))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Both roots are checked separately, so either may be left unassigned.
    /// </summary>
    private void HideFocusedUnitFeverButtons()
    {
        if (focusedUnitFeverStartButtonRoot != null)
        {
            focusedUnitFeverStartButtonRoot.SetActive(false);
        }

        if (focusedUnitFeverFinishButtonRoot != null)
        {
            focusedUnitFeverFinishButtonRoot.SetActive(false);
        }
    }

    /// <summary>
    /// Button states: in fever, the finish button is shown but disabled; while waiting, the finish
    /// button is shown and enabled; when idle and full, only the start button shows; otherwise both
    /// are hidden.
    /// </summary>
    private void RefreshFocusedUnitFeverButtons()
    {
        if (currentFocusedUnitData == null)
        {
            HideFocusedUnitFeverButtons();
            return;
        }

        PurchaseButtonData focusedUnitData = currentFocusedUnitData;

        // The fever check must come before the full-gauge check, because the gauge is still full
        // at the moment fever starts and would otherwise show the start button again.
        if (focusedUnitData.isFeverModeActive)
        {
            if (focusedUnitFeverStartButtonRoot != null)
            {
                focusedUnitFeverStartButtonRoot.SetActive(false);
            }

            if (focusedUnitFeverFinishButtonRoot != null)
            {
                focusedUnitFeverFinishButtonRoot.SetActive(true);
            }

            if (focusedUnitFeverFinishButton != null)
            {
                focusedUnitFeverFinishButton.interactable = false;
            }

            return;
        }

        if (focusedUnitData.isWaitingForFeverFinishButton)
        {
            if (focusedUnitFeverStartButtonRoot != null)
            {
                focusedUnitFeverStartButtonRoot.SetActive(false);
            }

            if (focusedUnitFeverFinishButtonRoot != null)
            {
                focusedUnitFeverFinishButtonRoot.SetActive(true);
            }

            if (focusedUnitFeverFinishButton != null)
            {
                focusedUnitFeverFinishButton.interactable = true;
            }

            return;
        }

        if (IsUnitFeverGaugeMaxed(focusedUnitData))
        {
            if (focusedUnitFeverStartButtonRoot != null)
            {
                focusedUnitFeverStartButtonRoot.SetActive(true);
            }

            if (focusedUnitFeverFinishButtonRoot != null)
            {
                focusedUnitFeverFinishButtonRoot.SetActive(false);
            }

            return;
        }

        HideFocusedUnitFeverButtons();
    }

    /// <summary>
    /// Starts fever for the focused unit only when its gauge is full and no cycle is under way, so
    /// double clicks are ignored. The gauge is not reset here: ProcessFeverModeStates drains it
    /// from full.
    /// </summary>
    private void OnClickFocusedUnitFeverStartButton()
    {
        if (currentFocusedUnitData == null)
        {
            return;
        }

        PurchaseButtonData focusedUnitData = currentFocusedUnitData;

        if (!IsUnitFeverGaugeMaxed(focusedUnitData))
        {
            return;
        }

        if (focusedUnitData.isFeverModeActive || focusedUnitData.isWaitingForFeverFinishButton)
        {
            return;
        }

        // The flag is set before StartFocusedUnitFeverSmoke because CanPlayFocusedUnitFeverSmoke
        // requires isFeverModeActive; in the other order the smoke timer would never be primed.
        // The pressed flag is cleared so in-fever action buttons show again for this cycle.
        focusedUnitData.isFeverModeActive = true;
        focusedUnitData.isFeverFinishButtonPressed = false;
        DeactivateFeverFinishBonusButtons(focusedUnitData);
        StartFocusedUnitFeverSmoke();
        RefreshFocusedUnitFeverButtons();
        RefreshFocusedActionButtons(focusedUnitData);
        RefreshFocusedUnitAutoClickLoopState();
    }

    /// <summary>
    /// Needs the unit to be waiting and no finish sequence running. isFeverFinishSequenceRunning is
    /// a single controller-wide flag, so only one finish sequence runs at a time across all units.
    /// This method leaves isWaitingForFeverFinishButton set.
    /// </summary>
    private void OnClickFocusedUnitFeverFinishButton()
    {
        if (currentFocusedUnitData == null)
        {
            return;
        }

        PurchaseButtonData focusedUnitData = currentFocusedUnitData;

        if (!focusedUnitData.isWaitingForFeverFinishButton)
        {
            return;
        }

        if (isFeverFinishSequenceRunning)
        {
            return;
        }

        focusedUnitData.isFeverFinishButtonPressed = true;
        isFeverFinishSequenceRunning = true;
        PlayFocusedUnitFeverFinishSe(focusedUnitData);
        // The pointer position is captured at click time and handed to the coroutine, so later
        // pointer movement does not change it.
        Vector2 pointerPosition = GetCurrentPointerScreenPosition();
        RefreshFocusedActionButtons(focusedUnitData);
        RefreshFocusedOverlayButtonInteractableStates();
        StartCoroutine(ProcessFeverFinishSequenceCoroutine(focusedUnitData, pointerPosition));
    }

    /// <summary>
    /// Reads Time.deltaTime, so it expects exactly one call per frame. The drain rate empties the
    /// whole maximum in feverGaugeDrainDuration seconds, with the duration floored at 0.01.
    /// Example: maximum 144 over 8 seconds drains 18 per second, about 0.3 per frame at 60 frames
    /// per second.
    /// </summary>
    private void ProcessFeverModeStates()
    {
        float drainDuration = Mathf.Max(0.01f, feverGaugeDrainDuration);

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData unitData = purchaseButtonList[i];

            if (!IsUnitActiveForGameplay(unitData))
            {
                continue;
            }

            if (!unitData.isFeverModeActive)
            {
                continue;
            }

            double effectiveMaxValue = GetEffectiveFeverGaugeMaxValue(unitData);

            // With no usable maximum, fever ends at once and the unit goes straight to waiting for
            // the finish button, so the cycle cannot stall.
            if (effectiveMaxValue <= 0.0d)
            {
                unitData.currentFeverGaugeValue = 0.0d;
                unitData.isFeverModeActive = false;
                unitData.isWaitingForFeverFinishButton = true;

                if (currentFocusedUnitData == unitData)
                {
                    StopFocusedUnitFeverSmoke();
                    RefreshFocusedUnitFeverGauge();
                    RefreshFocusedUnitFeverButtons();
                }

                continue;
            }

            double drainSpeedPerSecond = effectiveMaxValue / drainDuration;
            double nextValue = unitData.currentFeverGaugeValue - (drainSpeedPerSecond * Time.deltaTime);

            // Reaching zero ends fever and arms the finish button. The gauge stays at 0, and
            // CanReceiveFeverGauge blocks refilling until the waiting flag is cleared.
            if (nextValue <= 0.0d)
            {
                unitData.currentFeverGaugeValue = 0.0d;
                unitData.isFeverModeActive = false;
                unitData.isWaitingForFeverFinishButton = true;

                if (currentFocusedUnitData == unitData)
                {
                    StopFocusedUnitFeverSmoke();
                }
            }
            else
            {
                unitData.currentFeverGaugeValue = nextValue;
            }

            // This refresh covers both the draining branch and the just-ended branch, keeping the
            // bar and buttons in step with the data.
            if (currentFocusedUnitData == unitData)
            {
                RefreshFocusedUnitFeverGauge();
                RefreshFocusedUnitFeverButtons();
            }
        }
    }

    /// <summary>
    /// A cycle spans both the active fever and the wait for the finish button. A null unit is never
    /// in a cycle.
    /// </summary>
    private bool IsFeverCycleOngoing(PurchaseButtonData unitData)
    {
        return unitData != null && (unitData.isFeverModeActive || unitData.isWaitingForFeverFinishButton);
    }

    /// <summary>
    /// Decides an action button's visibility from its mutually exclusive fever rules. Invalid
    /// combinations log a warning and hide the button. A null unit is never in a cycle, so
    /// fever-only buttons stay hidden for it.
    /// </summary>
    private bool CanShowFocusActionButton(PurchaseButtonData unitData, FocusActionButtonData actionData)
    {
        if (actionData == null)
        {
            return false;
        }

        bool isFeverCycleOngoing = IsFeverCycleOngoing(unitData);

        if (actionData.showOnlyAfterFeverFinish)
        {
            if (actionData.showOnlyInFeverMode || actionData.hideDuringFeverMode)
            {
                Debug.LogWarning("FocusActionButtonData '" + actionData.actionButtonName + "' cannot mix showOnlyAfterFeverFinish + fever. ");
                return false;
            }
        }

        // After-finish buttons need the required level and then follow
        // isBonusVisibleAfterFeverFinish.
        if (actionData.showOnlyAfterFeverFinish)
        {
            if (!HasReachedRequiredUnitLevel(unitData, actionData.showOnlyAfterFeverFinishRequiredUnitLevel))
            {
                return false;
            }

            return actionData.isBonusVisibleAfterFeverFinish;
        }

        if (actionData.showOnlyInFeverMode && actionData.hideDuringFeverMode)
        {
            Debug.LogWarning("FocusActionButtonData '" + actionData.actionButtonName + "' has both fever show/hide enabled; use only one. ");
            return false;
        }

        // Fever-only buttons show throughout the cycle until the finish button is pressed. They
        // therefore disappear as soon as the finish sequence begins, not when it ends.
        if (actionData.showOnlyInFeverMode)
        {
            if (!HasReachedRequiredUnitLevel(unitData, actionData.showOnlyInFeverModeRequiredUnitLevel))
            {
                return false;
            }

            bool isFeverFinishPressed = unitData != null && unitData.isFeverFinishButtonPressed;
            return isFeverCycleOngoing && !isFeverFinishPressed;
        }

        // Below the required level this rule does not apply and the button stays visible. Example:
        // a required level of 5 on a level 3 unit keeps the button shown even during fever.
        if (actionData.hideDuringFeverMode)
        {
            if (!HasReachedRequiredUnitLevel(unitData, actionData.hideDuringFeverModeRequiredUnitLevel))
            {
                return true;
            }

            return !isFeverCycleOngoing;
        }

        return true;
    }

    /// <summary>
    /// Smoke needs a focused unit in active fever plus the layer, spawn area and sprite all
    /// assigned. It stops once fever moves to waiting for the finish button.
    /// </summary>
    private bool CanPlayFocusedUnitFeverSmoke()
    {
        if (currentFocusedUnitData == null)
        {
            return false;
        }

        if (!currentFocusedUnitData.isFeverModeActive)
        {
            return false;
        }

        if (focusedUnitFeverSmokeLayer == null)
        {
            return false;
        }

        if (focusedUnitFeverSmokeSpawnArea == null)
        {
            return false;
        }

        if (focusedUnitFeverSmokeSprite == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears any leftovers first, then primes the timer with one full interval, so the next
    /// ProcessFocusedUnitFeverSmoke call spawns a puff at once rather than after a delay.
    /// </summary>
    private void StartFocusedUnitFeverSmoke()
    {
        StopFocusedUnitFeverSmoke();

        if (!CanPlayFocusedUnitFeverSmoke())
        {
            return;
        }

        focusedUnitFeverSmokeSpawnTimer = GetFocusedUnitFeverSmokeSpawnInterval(currentFocusedUnitData);
    }

    /// <summary>
    /// Zeroes the timer and calls ClearChildren on the smoke layer, so restarting or ending fever
    /// does not carry over old puffs.
    /// </summary>
    private void StopFocusedUnitFeverSmoke()
    {
        focusedUnitFeverSmokeSpawnTimer = 0.0f;

        if (focusedUnitFeverSmokeLayer != null)
        {
            ClearChildren(focusedUnitFeverSmokeLayer);
        }
    }

    /// <summary>
    /// Accumulates frame time and spawns as many puffs as are owed, carrying the remainder over.
    /// Example: interval 0.1 and a 0.25 second frame spawn two puffs and keep 0.05. When smoke
    /// cannot play, the timer is reset so no backlog builds up.
    /// </summary>
    private void ProcessFocusedUnitFeverSmoke()
    {
        if (!CanPlayFocusedUnitFeverSmoke())
        {
            focusedUnitFeverSmokeSpawnTimer = 0.0f;
            return;
        }

        float currentSpawnInterval = GetFocusedUnitFeverSmokeSpawnInterval(currentFocusedUnitData);
        focusedUnitFeverSmokeSpawnTimer += Time.deltaTime;

        while (focusedUnitFeverSmokeSpawnTimer >= currentSpawnInterval)
        {
            focusedUnitFeverSmokeSpawnTimer -= currentSpawnInterval;
            SpawnFocusedUnitFeverSmoke();
            currentSpawnInterval = GetFocusedUnitFeverSmokeSpawnInterval(currentFocusedUnitData);
        }
    }

    /// <summary>
    /// A null unit uses the full-gauge interval and a zero maximum uses the low-gauge interval.
    /// Since the gauge drains during fever, the spacing moves from the full-gauge value toward the
    /// low-gauge value as the fever runs out.
    /// </summary>
    private float GetFocusedUnitFeverSmokeSpawnInterval(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return Mathf.Max(0.01f, focusedUnitFeverSmokeSpawnIntervalAtFullGauge);
        }

        double effectiveMaxValue = GetEffectiveFeverGaugeMaxValue(unitData);

        if (effectiveMaxValue <= 0.0d)
        {
            return Mathf.Max(0.01f, focusedUnitFeverSmokeSpawnIntervalAtLowGauge);
        }

        // Full gauge uses the full-gauge interval and an empty gauge the low-gauge one, linearly
        // between. Example: full 0.45, low 0.08, half gauge gives 0.265. Both ends are floored at
        // 0.01 so the spawn loop always ends.
        float gaugeRatio = Mathf.Clamp01((float)(unitData.currentFeverGaugeValue / effectiveMaxValue));
        float decreaseRatio = 1.0f - gaugeRatio;
        float fullGaugeInterval = Mathf.Max(0.01f, focusedUnitFeverSmokeSpawnIntervalAtFullGauge);
        float lowGaugeInterval = Mathf.Max(0.01f, focusedUnitFeverSmokeSpawnIntervalAtLowGauge);

        return Mathf.Lerp(fullGaugeInterval, lowGaugeInterval, decreaseRatio);
    }

    /// <summary>
    /// Builds a UI image under the smoke layer with centered anchors and pivot, so the anchored
    /// position is an offset from the layer's center. Each axis of the size is drawn independently,
    /// and swapped min and max values still work. The coroutine then animates the image and
    /// destroys it.
    /// </summary>
    private void SpawnFocusedUnitFeverSmoke()
    {
        if (!CanPlayFocusedUnitFeverSmoke())
        {
            return;
        }

        Vector2 spawnPosition = GetRandomFocusedUnitFeverSmokeLocalPosition();

        GameObject smokeObject = new GameObject("FocusedUnitFeverSmoke", typeof(RectTransform), typeof(Image));
        smokeObject.transform.SetParent(focusedUnitFeverSmokeLayer, false);

        RectTransform smokeRect = smokeObject.GetComponent<RectTransform>();
        smokeRect.anchorMin = new Vector2(0.5f, 0.5f);
        smokeRect.anchorMax = new Vector2(0.5f, 0.5f);
        smokeRect.pivot = new Vector2(0.5f, 0.5f);
        smokeRect.anchoredPosition = spawnPosition;

        float smokeWidth = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeSizeMin.x, focusedUnitFeverSmokeSizeMax.x), Mathf.Max(focusedUnitFeverSmokeSizeMin.x, focusedUnitFeverSmokeSizeMax.x));
        float smokeHeight = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeSizeMin.y, focusedUnitFeverSmokeSizeMax.y), Mathf.Max(focusedUnitFeverSmokeSizeMin.y, focusedUnitFeverSmokeSizeMax.y));
        smokeRect.sizeDelta = new Vector2(smokeWidth, smokeHeight);

        Image smokeImage = smokeObject.GetComponent<Image>();
        smokeImage.sprite = focusedUnitFeverSmokeSprite;
        smokeImage.preserveAspect = true;
        // Turning off raycast targeting keeps puffs from blocking clicks on buttons beneath them.
        smokeImage.raycastTarget = false;

        Color smokeColor = Color.white;
        smokeColor.a = focusedUnitFeverSmokeStartAlpha;
        smokeImage.color = smokeColor;

        StartCoroutine(PlayFocusedUnitFeverSmokeCoroutine(smokeImage, spawnPosition));
    }

    /// <summary>
    /// Picks a random point inside the spawn area's own rect. It then converts the point through
    /// world space into the smoke layer's local space, so the two transforms may differ in parent,
    /// position or scale. A missing reference yields the origin.
    /// </summary>
    private Vector2 GetRandomFocusedUnitFeverSmokeLocalPosition()
    {
        if (focusedUnitFeverSmokeLayer == null || focusedUnitFeverSmokeSpawnArea == null)
        {
            return Vector2.zero;
        }

        Rect localRect = focusedUnitFeverSmokeSpawnArea.rect;
        float randomLocalX = UnityEngine.Random.Range(localRect.xMin, localRect.xMax);
        float randomLocalY = UnityEngine.Random.Range(localRect.yMin, localRect.yMax);

        Vector3 worldPosition = focusedUnitFeverSmokeSpawnArea.TransformPoint(new Vector3(randomLocalX, randomLocalY, 0.0f));
        Vector3 overlayLocalPosition = focusedUnitFeverSmokeLayer.InverseTransformPoint(worldPosition);

        return new Vector2(overlayLocalPosition.x, overlayLocalPosition.y);
    }

    /// <summary>
    /// Draws each puff's lifetime, rise, sway, scale and phase once. Then, every frame, it maps
    /// elapsed time to t in 0..1 and applies sway, eased rise, scale and fade from t. Example: a
    /// sway frequency of 2 gives two full side-to-side swings over the lifetime; the random phase
    /// keeps puffs out of step.
    /// </summary>
    private IEnumerator PlayFocusedUnitFeverSmokeCoroutine(Image smokeImage, Vector2 startPos)
    {
        if (smokeImage == null)
        {
            yield break;
        }

        RectTransform smokeRect = smokeImage.rectTransform;
        float lifetime = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeLifetimeMin, focusedUnitFeverSmokeLifetimeMax), Mathf.Max(focusedUnitFeverSmokeLifetimeMin, focusedUnitFeverSmokeLifetimeMax));
        float riseDistance = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeRiseDistanceMin, focusedUnitFeverSmokeRiseDistanceMax), Mathf.Max(focusedUnitFeverSmokeRiseDistanceMin, focusedUnitFeverSmokeRiseDistanceMax));
        float swayAmplitude = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeSwayAmplitudeMin, focusedUnitFeverSmokeSwayAmplitudeMax), Mathf.Max(focusedUnitFeverSmokeSwayAmplitudeMin, focusedUnitFeverSmokeSwayAmplitudeMax));
        float swayFrequency = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeSwayFrequencyMin, focusedUnitFeverSmokeSwayFrequencyMax), Mathf.Max(focusedUnitFeverSmokeSwayFrequencyMin, focusedUnitFeverSmokeSwayFrequencyMax));
        float startScale = UnityEngine.Random.Range(Mathf.Min(focusedUnitFeverSmokeStartScaleMin, focusedUnitFeverSmokeStartScaleMax), Mathf.Max(focusedUnitFeverSmokeStartScaleMin, focusedUnitFeverSmokeStartScaleMax));
        // The end scale is a multiple of the start scale, floored at 0.01 so a puff never shrinks
        // to zero or flips.
        float endScale = startScale * Mathf.Max(0.01f, focusedUnitFeverSmokeEndScaleMultiplier);
        float phase = UnityEngine.Random.Range(0.0f, Mathf.PI * 2.0f);
        Color startColor = smokeImage.color;
        float elapsed = 0.0f;

        while (elapsed < lifetime)
        {
            // Checked every frame because the image can be destroyed by other code while this
            // coroutine runs; a destroyed Unity object compares equal to null.
            if (smokeImage == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, lifetime));

            float sway = Mathf.Sin((t * Mathf.PI * 2.0f * swayFrequency) + phase) * swayAmplitude;
            float rise = Mathf.Lerp(0.0f, riseDistance, Mathf.SmoothStep(0.0f, 1.0f, t));

            smokeRect.anchoredPosition = startPos + new Vector2(sway, rise);

            float currentScale = Mathf.Lerp(startScale, endScale, t);
            smokeRect.localScale = new Vector3(currentScale, currentScale, 1.0f);

            Color smokeColor = startColor;
            // Alpha fades from the spawn alpha set by SpawnFocusedUnitFeverSmoke to zero, reaching
            // zero at the end of the lifetime.
            smokeColor.a = Mathf.Lerp(startColor.a, 0.0f, t);
            smokeImage.color = smokeColor;

            yield return null;
        }

        if (smokeImage != null)
        {
            Destroy(smokeImage.gameObject);
        }
    }

    /// <summary>
    /// Removes the button's visual transition and its keyboard or gamepad navigation. Navigation is
    /// a struct, so it must be copied, changed and assigned back for the change to take effect.
    /// </summary>
    private void DisableButtonDarkening(Button button)
    {
        if (button == null)
        {
            return;
        }

        button.transition = Selectable.Transition.None;
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
    }

    /// <summary>
    /// A positive per-unit wait overrides the controller default, and the default is floored at 0.
    /// Example: a unit value of 0 with a default of 1.5 gives 1.5.
    /// </summary>
    private float GetFeverFinishWaitSeconds(PurchaseButtonData unitData)
    {
        if (unitData != null && unitData.feverFinishAnimationWaitSeconds > 0.0f)
        {
            return unitData.feverFinishAnimationWaitSeconds;
        }

        return Mathf.Max(0.0f, focusedFeverFinishAnimationWaitSeconds);
    }

    /// <summary>
    /// The single gate for production, gauge gain, fever drain and opening the focus view: the unit
    /// must be purchased, not expired and not in its contract-end sequence.
    /// </summary>
    private bool IsUnitActiveForGameplay(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return false;
        }

        if (!unitData.isPurchased)
        {
            return false;
        }

        if (unitData.isContractExpired)
        {
            return false;
        }

        if (unitData.isContractEndSequenceRunning)
        {
            return false;
        }

        return true;
    }

    private bool CanOpenFocusedUnit(PurchaseButtonData unitData)
    {
        return IsUnitActiveForGameplay(unitData);
    }

    /// <summary>
    /// Resets the runtime state of every focus action button through the recursive helper.
    /// focusActionButtons must not be null for a non-null unit.
    /// </summary>
    private void ResetUnitAutoClickModes(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return;
        }

        for (int i = 0; i < unitData.focusActionButtons.Count; i++)
        {
            ResetFocusActionButtonRuntimeStateRecursive(unitData.focusActionButtons[i]);
        }
    }

    /// <summary>
    /// Starts a fresh contract: remaining time is the duration floored at 0, and every contract and
    /// fever flag and the gauge are cleared. isPurchased and purchaseOrder are left for the caller
    /// to set.
    /// </summary>
    private void PrepareUnitForPurchase(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return;
        }

        unitData.currentContractRemainingSeconds = Mathf.Max(0.0f, unitData.contractDurationSeconds);
        unitData.isContractExpired = false;
        unitData.isContractEndSequenceRunning = false;
        unitData.isPermanentContractActive = false;
        unitData.currentFeverGaugeValue = 0.0d;
        unitData.isFeverModeActive = false;
        unitData.isWaitingForFeverFinishButton = false;
        unitData.isFeverFinishButtonPressed = false;

        ResetUnitAutoClickModes(unitData);
    }

    /// <summary>
    /// Returns the unit to the unpurchased state, with purchase order -1. Unlike
    /// PrepareUnitForPurchase, it also deactivates any post-fever bonus buttons.
    /// </summary>
    private void CleanupUnitAfterContractEnd(PurchaseButtonData unitData)
    {
        if (unitData == null)
        {
            return;
        }

        unitData.isPurchased = false;
        unitData.purchaseOrder = -1;
        unitData.currentContractRemainingSeconds = 0.0f;
        unitData.isContractExpired = false;
        unitData.isContractEndSequenceRunning = false;
        unitData.isPermanentContractActive = false;
        unitData.currentFeverGaugeValue = 0.0d;
        unitData.isFeverModeActive = false;
        unitData.isWaitingForFeverFinishButton = false;
        unitData.isFeverFinishButtonPressed = false;

        ResetUnitAutoClickModes(unitData);
        DeactivateFeverFinishBonusButtons(unitData);
    }

    /// <summary>
    /// Rounds up, so 0.2 seconds shows 00:01 and 00:00 appears only at zero or below. Example:
    /// 125.3 seconds becomes 126 and shows 02:06. Minutes are not capped, so 3700 seconds shows
    /// 61:40.
    /// </summary>
    private string FormatContractRemainingTime(float remainingSeconds)
    {
        int safeRemainingSeconds = Mathf.Max(0, Mathf.CeilToInt(remainingSeconds));
        int minutes = safeRemainingSeconds / 60;
        int seconds = safeRemainingSeconds % 60;

        return minutes.ToString("00") + ":" + seconds.ToString("00");
    }

    /// <summary>
    /// Reuses a child named ContractTimeText if it has a TextMeshPro component. Otherwise it
    /// creates one; a same-named child without that component gets a second object beside it.
    /// Layout and style are reapplied on every call, so inspector values take effect without
    /// duplicating the text.
    /// </summary>
    private TextMeshProUGUI GetOrCreateUnitContractTimeText(GameObject buttonObject)
    {
        if (buttonObject == null)
        {
            return null;
        }

        Transform existingTransform = buttonObject.transform.Find("ContractTimeText");
        TextMeshProUGUI timeText = null;

        if (existingTransform != null)
        {
            timeText = existingTransform.GetComponent<TextMeshProUGUI>();
        }

        if (timeText == null)
        {
            GameObject textObject = new GameObject("ContractTimeText", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(buttonObject.transform, false);
            timeText = textObject.GetComponent<TextMeshProUGUI>();
        }

        RectTransform rect = timeText.rectTransform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = unitContractTimeTextAnchoredPosition;
        rect.sizeDelta = unitContractTimeTextSizeDelta;
        rect.localScale = Vector3.one;
        timeText.fontSize = unitContractTimeTextFontSize;
        timeText.alignment = TextAlignmentOptions.Center;
        timeText.raycastTarget = false;
        timeText.enableWordWrapping = false;
        timeText.overflowMode = TextOverflowModes.Overflow;

        if (unitContractTimeFontAsset != null)
        {
            timeText.font = unitContractTimeFontAsset;
        }

        return timeText;
    }

    /// <summary>
    /// Only units registered in unitContractTimeTextMap are shown. A permanent contract hides the
    /// timer, an expired or ending contract shows the ended text and color, and otherwise the
    /// remaining time is shown as minutes and seconds.
    /// </summary>
    private void RefreshUnitContractTimeText(PurchaseButtonData unitData)
    {
        TextMeshProUGUI timeText;

        if (!unitContractTimeTextMap.TryGetValue(unitData, out timeText))
        {
            return;
        }

        if (timeText == null)
        {
            return;
        }

        if (unitData == null)
        {
            timeText.gameObject.SetActive(false);
            return;
        }

        if (unitData.isPermanentContractActive)
        {
            timeText.gameObject.SetActive(false);
            return;
        }

        timeText.gameObject.SetActive(true);

        if (unitData.isContractExpired || unitData.isContractEndSequenceRunning)
        {
            timeText.text = unitContractEndedText;
            timeText.color = unitContractEndedTextColor;
            return;
        }

        timeText.text = FormatContractRemainingTime(unitData.currentContractRemainingSeconds);
        timeText.color = unitContractTimeTextColor;
    }
}
