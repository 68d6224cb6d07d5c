/*
 * Shows a how-to overlay as a sequence of sprite pages. The open button starts at the first page,
 * each tap on the page button advances one page, and a tap on the last page closes the overlay.
 * Awake registers both listeners and then closes the overlay so it starts hidden. Visibility is
 * switched through both the root GameObject and the CanvasGroup, and isHowToOpen gates page taps
 * so clicks while closed do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 遊び方画面の表示/タップめくりを制御。
/// Projectのsprite配列順に表示可能、
/// 最終ページでさらにタップ → 遊び方画面を閉じる
/// </summary>
public class HowToScreenController : MonoBehaviour
{
    [Header("遊び方を開くボタン")]
    [SerializeField] private Button howToOpenButton;

    [Header("遊び方画面全体")]
    [SerializeField] private GameObject howToRoot;
    [SerializeField] private CanvasGroup howToCanvasGroup;

    [Header("遊び方ページ")]
    [SerializeField] private Button howToPageButton;
    [SerializeField] private Image howToPageImage;

    /// <summary>
    /// Pages are shown in this list's order. A null or empty list makes OpenHowTo log a warning and
    /// stay closed.
    /// </summary>
    [SerializeField] private List<Sprite> howToPageSprites = new List<Sprite>();

    private int currentPageIndex;
    private bool isHowToOpen;

    /// <summary>
    /// ボタンのListener登録
    /// </summary>
    private void Awake()
    {
        if (howToOpenButton != null)
        {
            howToOpenButton.onClick.AddListener(OpenHowTo);
        }

        if (howToPageButton != null)
        {
            howToPageButton.onClick.AddListener(OnClickHowToPage);
        }

        CloseHowTo();
    }

    /// <summary>
    /// 遊び方画面を開始
    /// </summary>
    public void OpenHowTo()
    {
        if (howToPageSprites == null || howToPageSprites.Count <= 0)
        {
            Debug.LogWarning("How-to missing. ");
            return;
        }

        isHowToOpen = true;
        currentPageIndex = 0;

        if (howToRoot != null)
        {
            howToRoot.SetActive(true);
        }

        if (howToCanvasGroup != null)
        {
            howToCanvasGroup.alpha = 1f;
            howToCanvasGroup.interactable = true;
            howToCanvasGroup.blocksRaycasts = true;
        }

        RefreshHowToPageImage();
    }

    /// <summary>
    /// 遊び方画面の画像をタップしたとき次のページへ、最後のときは閉じる
    /// </summary>
    private void OnClickHowToPage()
    {
        if (!isHowToOpen)
        {
            return;
        }

        if (howToPageSprites == null || howToPageSprites.Count <= 0)
        {
            CloseHowTo();
            return;
        }

        // With three sprites, taps move the index from 0 to 1 to 2, and the tap made at index 2
        // closes the overlay instead of advancing.
        if (currentPageIndex < howToPageSprites.Count - 1)
        {
            currentPageIndex++;
            RefreshHowToPageImage();
        }
        else
        {
            CloseHowTo();
        }
    }
    private void RefreshHowToPageImage()
    {
        if (howToPageImage == null)
        {
            return;
        }

        if (howToPageSprites == null || howToPageSprites.Count <= 0)
        {
            howToPageImage.sprite = null;
            howToPageImage.enabled = false;
            return;
        }

        // Clamping keeps the index inside the current list bounds before it is used to pick the
        // sprite.
        currentPageIndex = Mathf.Clamp(currentPageIndex, 0, howToPageSprites.Count - 1);
        howToPageImage.sprite = howToPageSprites[currentPageIndex];
        howToPageImage.enabled = true; 
        howToPageImage.preserveAspect = true;
    }

    /// <summary>
    /// 遊び方画面を閉じる
    /// </summary>
    public void CloseHowTo()
    {
        isHowToOpen = false;
        currentPageIndex = 0;

        // The CanvasGroup is made transparent, non-interactive and non-blocking as well as
        // deactivated, so the overlay stops catching clicks even if the root reference is
        // unassigned.
        if (howToCanvasGroup != null)
        {
            howToCanvasGroup.alpha = 0f;
            howToCanvasGroup.interactable = false;
            howToCanvasGroup.blocksRaycasts = false;
        }

        if (howToRoot != null)
        {
            howToRoot.SetActive(false);
        }
    }

    /// <summary>
    /// 遊び方を開いているか
    /// </summary>
    /// <returns>遊び方 = true / それ以外 false</returns>
    public bool IsHowToOpen()
    {
        return isHowToOpen;
    }
}
