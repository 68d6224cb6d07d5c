/*
 * Shows a dismissible level-reached message, displays a facility level and title derived from what
 * has been purchased, and runs the lucky button feature. The facility level is a sum over
 * purchased buttons and mini units. The title is the row with the highest threshold the level has
 * reached. ProcessLuckyButtonSpawn accumulates Time.deltaTime, so it expects one call per frame. A
 * spawned button is watched by a lifetime coroutine; clicking it multiplies the points, shows a
 * rising popup and starts a disappear coroutine, and both coroutines stop once either one has
 * destroyed the object.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    /// <summary>
    /// レベルアップ到達メッセージを表示します。
    /// </summary>
    private void ShowUnitLevelReachedMessage(string message)
    {
        if (unitLevelReachedMessageLayer == null)
        {
            Debug.LogWarning("unitLevelReachedMessageLayer unset  ");
            return;
        }

        if (unitLevelReachedMessagePrefab == null)
        {
            Debug.LogWarning("unitLevelReachedMessagePrefab unset  ");
            return;
        }

        // Only the newest message is held in currentUnitLevelReachedMessageObject, so the previous
        // one is destroyed first; otherwise an older instance would stay on screen with no
        // reference left to remove it.
        HideUnitLevelReachedMessage();

        currentUnitLevelReachedMessageObject = Instantiate(
            unitLevelReachedMessagePrefab,
            unitLevelReachedMessageLayer
        );

        RectTransform messageRect =
            currentUnitLevelReachedMessageObject.GetComponent<RectTransform>();

        if (messageRect != null)
        {
            // Centre anchors and pivot make the configured anchored position an offset from the
            // layer's centre, whatever anchors the prefab itself uses.
            messageRect.anchorMin = new Vector2(0.5f, 0.5f);
            messageRect.anchorMax = new Vector2(0.5f, 0.5f);
            messageRect.pivot = new Vector2(0.5f, 0.5f);
            messageRect.anchoredPosition = unitLevelReachedMessageAnchoredPosition;
            messageRect.sizeDelta = unitLevelReachedMessageSizeDelta;
            messageRect.localScale = Vector3.one;
        }

        TextMeshProUGUI messageText =
            currentUnitLevelReachedMessageObject.GetComponentInChildren<TextMeshProUGUI>(true);

        if (messageText != null)
        {
            messageText.text = message;
        }
        else
        {
            Debug.LogWarning("No TextMeshProUGUI in unitLevelReachedMessagePrefab.      ");
        }

        Button messageButton =
            currentUnitLevelReachedMessageObject.GetComponent<Button>();

        // Falls back to a Button anywhere under the message, including inactive children, when the
        // root has none.
        if (messageButton == null)
        {
            messageButton =
                currentUnitLevelReachedMessageObject.GetComponentInChildren<Button>(true);
        }

        if (messageButton != null)
        {
            messageButton.onClick.RemoveAllListeners();
            // Clicking the message destroys it through HideUnitLevelReachedMessage.
            messageButton.onClick.AddListener(HideUnitLevelReachedMessage);
            DisableButtonDarkening(messageButton);
        }
        else
        {
            Debug.LogWarning("No Button in unitLevelReachedMessagePrefab.      ");
        }
    }

    /// <summary>
    /// レベルアップ到達メッセージを非表示にします。
    /// </summary>
    private void HideUnitLevelReachedMessage()
    {
        if (currentUnitLevelReachedMessageObject != null)
        {
            Destroy(currentUnitLevelReachedMessageObject);
            // Clearing the field keeps later calls from reusing the reference once the object has
            // been destroyed.
            currentUnitLevelReachedMessageObject = null;
        }
    }

    /// <summary>
    /// 現在の施設レベルを取得します。
    /// 
    /// 計算方法:
    /// ・すでに購入済みの購入ボタンの PurchaseButtonData.level を加算する
    /// ・すでに購入済みのミニユニットの MiniUnitData.level を加算する
    /// </summary>
    private int GetCurrentFacilityLevel()
    {
        int currentFacilityLevel = 0;

        for (int i = 0; i < purchaseButtonList.Count; i++)
        {
            PurchaseButtonData purchaseButtonData = purchaseButtonList[i];

            if (purchaseButtonData == null)
            {
                continue;
            }

            if (!purchaseButtonData.isPurchased)
            {
                continue;
            }

            // A purchased entry counts for at least 1 even at level 0 or below. For example,
            // purchased buttons at levels 3 and 0 plus a mini unit at level 2 give 3 + 1 + 2 = 6.
            currentFacilityLevel += Mathf.Max(1, purchaseButtonData.level);
        }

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

            currentFacilityLevel += Mathf.Max(1, miniUnitData.level);
        }

        // Empty lists, or lists with nothing purchased, give 0.
        return Mathf.Max(0, currentFacilityLevel);
    }

    /// <summary>
    /// 現在の施設レベルに応じた施設名を取得します。
    /// 
    /// 判定ルール:
    /// ・FacilityTitleData.requiredFacilityLevel 以下の最大値の行を採用する
    /// ・一致する行がない場合は defaultFacilityTitleText を返す
    /// </summary>
    private string GetCurrentFacilityTitleText()
    {
        int currentFacilityLevel = GetCurrentFacilityLevel();
        string currentTitleText = defaultFacilityTitleText;
        // Starting at int.MinValue lets the first qualifying row always win.
        int bestRequiredFacilityLevel = int.MinValue;

        for (int i = 0; i < facilityTitleList.Count; i++)
        {
            FacilityTitleData facilityTitleData = facilityTitleList[i];

            if (facilityTitleData == null)
            {
                continue;
            }

            // Negative thresholds are treated as 0, so such rows apply from level 0.
            int requiredFacilityLevel = Mathf.Max(0, facilityTitleData.requiredFacilityLevel);

            if (currentFacilityLevel < requiredFacilityLevel)
            {
                continue;
            }

            // Because the test is strict, a later row with an equal threshold replaces an earlier
            // one. At level 6 with rows 0 "A", 5 "B", 10 "C" and 5 "D", C is skipped, B is taken,
            // and then D replaces B.
            if (requiredFacilityLevel < bestRequiredFacilityLevel)
            {
                continue;
            }

            bestRequiredFacilityLevel = requiredFacilityLevel;

            // An empty title still raises bestRequiredFacilityLevel, so the default text is shown
            // rather than a lower row's title.
            if (string.IsNullOrEmpty(facilityTitleData.titleText))
            {
                currentTitleText = defaultFacilityTitleText;
            }
            else
            {
                currentTitleText = facilityTitleData.titleText;
            }
        }

        return currentTitleText;
    }

    /// <summary>
    /// 現在の施設レベルと施設名を画面表示へ反映します。
    /// 
    /// 表示例:
    /// facilityLevelText:
    /// 施設レベル：10
    /// 
    /// facilityTitleText:
    /// コンビニ
    /// </summary>
    private void RefreshFacilityLevelDisplay()
    {
        int currentFacilityLevel = GetCurrentFacilityLevel();
        // This call computes the facility level again internally, so both lists are walked twice
        // per refresh.
        string currentFacilityTitleText = GetCurrentFacilityTitleText();

        if (facilityLevelText != null)
        {
            // The text is the prefix followed by the integer, for example the prefix plus "10".
            facilityLevelText.text = facilityLevelTextPrefix + currentFacilityLevel.ToString();
        }

        if (facilityTitleText != null)
        {
            facilityTitleText.text = currentFacilityTitleText;
        }
    }

    /// <summary>
    /// ラッキーボタンの出現抽選を処理します。
    /// 
    /// 挙動:
    /// ・luckyButtonSpawnCheckIntervalSeconds ごとに抽選する
    /// ・luckyButtonSpawnChance の確率でラッキーボタンを出現させる
    /// </summary>
    private void ProcessLuckyButtonSpawn()
    {
        if (luckyButtonSpawnArea == null)
        {
            return;
        }

        if (luckyButtonPrefab == null)
        {
            return;
        }

        // An interval of zero or less turns spawning off entirely.
        if (luckyButtonSpawnCheckIntervalSeconds <= 0f)
        {
            return;
        }

        luckyButtonSpawnCheckTimer += Time.deltaTime;

        if (luckyButtonSpawnCheckTimer < luckyButtonSpawnCheckIntervalSeconds)
        {
            return;
        }

        // Subtracting keeps the overshoot. With an interval of 2 and the timer at 2.03, 0.03
        // carries over, so checks average one per interval. At most one check runs per frame.
        luckyButtonSpawnCheckTimer -= luckyButtonSpawnCheckIntervalSeconds;

        // Random.value lies in [0, 1], so a chance of 0.25 spawns on about a quarter of checks,
        // and a value of 1 or more spawns every time.
        if (Random.value > luckyButtonSpawnChance)
        {
            return;
        }

        CreateLuckyButton();
    }

    /// <summary>
    /// ラッキーボタンを生成します。
    /// </summary>
    private void CreateLuckyButton()
    {
        // The guards are repeated so this method can be called without going through the spawn
        // check.
        if (luckyButtonSpawnArea == null)
        {
            return;
        }

        if (luckyButtonPrefab == null)
        {
            return;
        }

        GameObject luckyButtonObject = Instantiate(luckyButtonPrefab, luckyButtonSpawnArea);
        RectTransform luckyButtonRect = luckyButtonObject.GetComponent<RectTransform>();

        if (luckyButtonRect == null)
        {
            luckyButtonRect = luckyButtonObject.AddComponent<RectTransform>();
        }

        Vector2 randomAnchoredPosition = GetRandomAnchoredPositionInLuckyButtonSpawnArea();
        luckyButtonRect.anchoredPosition = randomAnchoredPosition;
        luckyButtonRect.localScale = Vector3.one;

        Button luckyButton = luckyButtonObject.GetComponent<Button>();

        if (luckyButton == null)
        {
            // A Button is guaranteed so that OnClickLuckyButton can switch it off after a click.
            luckyButton = luckyButtonObject.AddComponent<Button>();
        }

        CanvasGroup canvasGroup = luckyButtonObject.GetComponent<CanvasGroup>();

        if (canvasGroup == null)
        {
            canvasGroup = luckyButtonObject.AddComponent<CanvasGroup>();
        }

        // The CanvasGroup is reset to fully visible and clickable regardless of the prefab's
        // stored values, because the disappear animation fades it later.
        canvasGroup.alpha = 1f;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;

        // The click is handled through a PointerClick event trigger rather than onClick, so the
        // handler receives PointerEventData and can place the popup at the click point.
        AddEventTriggerListener(luckyButtonObject, EventTriggerType.PointerClick, (eventData) =>
        {
            OnClickLuckyButton(luckyButtonObject, eventData as PointerEventData);
        });

        // The coroutine runs on this controller, and it ends by itself if the button is destroyed
        // first.
        StartCoroutine(LuckyButtonLifetimeCoroutine(luckyButtonObject));

        Debug.Log("Lucky btn shown");
    }
    /// <summary>
    /// ラッキーボタンの出現座標をランダムに取得します。
    /// </summary>
    private Vector2 GetRandomAnchoredPositionInLuckyButtonSpawnArea()
    {
        if (luckyButtonSpawnArea == null)
        {
            return Vector2.zero;
        }

        Rect rect = luckyButtonSpawnArea.rect;
        // The rect is in the area's local space with its origin at the pivot. A 400x200 area with
        // a centred pivot gives x in [-200, 200] and y in [-100, 100].
        float randomX = Random.Range(rect.xMin, rect.xMax);
        float randomY = Random.Range(rect.yMin, rect.yMax);

        return new Vector2(randomX, randomY);
    }

    /// <summary>
    /// ラッキーボタンの表示継続処理です。
    /// </summary>
    private IEnumerator LuckyButtonLifetimeCoroutine(GameObject luckyButtonObject)
    {
        float timer = 0f;

        // A lifetime of zero or less skips the loop, and the button is destroyed in the same frame
        // it spawns.
        while (timer < luckyButtonLifetimeSeconds)
        {
            if (luckyButtonObject == null)
            {
                yield break;
            }

            timer += Time.deltaTime;

            yield return null;
        }

        if (luckyButtonObject != null)
        {
            // If the lifetime ends during the disappear animation, this destroys the button, and
            // the animation coroutine stops at its own null check.
            Destroy(luckyButtonObject);
        }
    }

    /// <summary>
    /// ラッキーボタン押下時の処理です。
    /// </summary>
    private void OnClickLuckyButton(GameObject luckyButtonObject, PointerEventData pointerEventData)
    {
        if (luckyButtonObject == null)
        {
            return;
        }

        // Both the Button and the CanvasGroup are switched off, and raycasts are blocked, so
        // clicks during the fade cannot apply the multiplier again.
        Button luckyButton = luckyButtonObject.GetComponent<Button>();

        if (luckyButton != null)
        {
            luckyButton.interactable = false;
        }

        CanvasGroup canvasGroup = luckyButtonObject.GetComponent<CanvasGroup>();

        if (canvasGroup != null)
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        // The result is never negative. With 1200 points and a multiplier of 2, the total becomes
        // 2400.
        currentPoints = System.Math.Max(0d, currentPoints * luckyButtonPointMultiplier);
        // Both displayed values are set straight to the new total, with the whole part floored,
        // for example 2400.7 becomes 2400.
        displayedPointsValue = currentPoints;
        displayedPointsWhole = System.Math.Floor(currentPoints);

        UpdatePointText();
        // A larger or smaller total can change which purchase buttons are affordable.
        UpdatePurchaseButtonInteractabilityStates();
        ShowLuckyButtonBonusPopup(pointerEventData);

        StartCoroutine(PlayLuckyButtonDisappearCoroutine(luckyButtonObject));
    }

    /// <summary>
    /// ラッキーボタン消失演出を再生します。
    /// </summary>
    private IEnumerator PlayLuckyButtonDisappearCoroutine(GameObject luckyButtonObject)
    {
        if (luckyButtonObject == null)
        {
            yield break;
        }

        RectTransform luckyButtonRect = luckyButtonObject.GetComponent<RectTransform>();
        CanvasGroup canvasGroup = luckyButtonObject.GetComponent<CanvasGroup>();

        if (canvasGroup == null)
        {
            // A CanvasGroup is required because the fade is driven through its alpha.
            canvasGroup = luckyButtonObject.AddComponent<CanvasGroup>();
        }

        Vector3 startScale = Vector3.one;

        if (luckyButtonRect != null)
        {
            startScale = luckyButtonRect.localScale;
        }

        // For example, a multiplier of 1.5 grows the button from scale 1 to 1.5 while its alpha
        // falls from 1 to 0.
        Vector3 endScale = startScale * luckyButtonDisappearScaleMultiplier;

        float elapsed = 0f;
        // The 0.01 floor prevents division by zero, so a zero or negative duration completes
        // within about one frame.
        float duration = Mathf.Max(0.01f, luckyButtonDisappearDuration);

        while (elapsed < duration)
        {
            if (luckyButtonObject == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;

            // Clamping makes the final frame land exactly on the end scale and on alpha 0.
            float progress = Mathf.Clamp01(elapsed / duration);

            if (luckyButtonRect != null)
            {
                luckyButtonRect.localScale = Vector3.Lerp(startScale, endScale, progress);
            }

            canvasGroup.alpha = Mathf.Lerp(1f, 0f, progress);

            yield return null;
        }

        if (luckyButtonObject != null)
        {
            Destroy(luckyButtonObject);
        }
    }

    /// <summary>
    /// ラッキーボタン押下時の吹き出しを表示します。
    /// </summary>
    private void ShowLuckyButtonBonusPopup(PointerEventData pointerEventData)
    {
        if (focusActionRewardPopupLayer == null)
        {
            return;
        }

        if (focusActionRewardPopupPrefab == null)
        {
            return;
        }

        // The popup is positioned at the click point, so without pointer data no popup is shown.
        if (pointerEventData == null)
        {
            return;
        }

        Vector2 localPoint;
        bool convertSucceeded = RectTransformUtility.ScreenPointToLocalPointInRectangle(
            focusActionRewardPopupLayer,
            pointerEventData.position,
            pointerEventData.pressEventCamera,
            out localPoint
        );

        if (!convertSucceeded)
        {
            return;
        }

        // The prefab is a TextMeshProUGUI component. Instantiate clones its whole GameObject under
        // the layer and returns the copy's component.
        TextMeshProUGUI popupText = Instantiate(
            focusActionRewardPopupPrefab,
            focusActionRewardPopupLayer
        );

        popupText.text = luckyButtonBonusText;
        popupText.color = luckyButtonBonusTextColor;
        popupText.fontSize = luckyButtonBonusTextFontSize;
        // With autosizing off, the configured font size is kept. Disabling raycastTarget keeps the
        // popup from intercepting clicks beneath it.
        popupText.enableAutoSizing = false;
        popupText.raycastTarget = false;
        popupText.overflowMode = TextOverflowModes.Overflow;

        RectTransform popupRect = popupText.rectTransform;

        popupRect.anchorMin = new Vector2(0.5f, 0.5f);
        popupRect.anchorMax = new Vector2(0.5f, 0.5f);
        popupRect.pivot = new Vector2(0.5f, 0.5f);
        // The popup starts at the click point converted into the layer's local space, shifted by
        // the configured offset.
        popupRect.anchoredPosition = localPoint + luckyButtonBonusPopupOffset;
        popupRect.localScale = Vector3.one;

        StartCoroutine(PlayLuckyButtonBonusPopupCoroutine(popupText));
    }

    /// <summary>
    /// ラッキーボタン押下時の吹き出し演出を再生します。
    /// </summary>
    private IEnumerator PlayLuckyButtonBonusPopupCoroutine(TextMeshProUGUI popupText)
    {
        if (popupText == null)
        {
            yield break;
        }

        RectTransform popupRect = popupText.rectTransform;

        Vector2 startPosition = popupRect.anchoredPosition;
        // The popup rises straight up by luckyButtonBonusPopupRiseDistance over the duration.
        Vector2 endPosition = startPosition + new Vector2(0f, luckyButtonBonusPopupRiseDistance);

        Color startColor = luckyButtonBonusTextColor;

        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, luckyButtonBonusPopupDuration);

        while (elapsed < duration)
        {
            // This ends the coroutine if the popup has been destroyed elsewhere, before popupRect
            // is touched again.
            if (popupText == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;

            float progress = Mathf.Clamp01(elapsed / duration);

            popupRect.anchoredPosition = Vector2.Lerp(startPosition, endPosition, progress);

            Color nextColor = startColor;
            // Only alpha changes. With a start alpha of 1 and progress 0.5, the text is at alpha
            // 0.5.
            nextColor.a = Mathf.Lerp(startColor.a, 0f, progress);
            popupText.color = nextColor;

            yield return null;
        }

        if (popupText != null)
        {
            // Destroying the GameObject removes the whole popup, not just its text component.
            Destroy(popupText.gameObject);
        }
    }
}
