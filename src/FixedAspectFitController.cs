/*
 * Scales a fixed-size content root uniformly so a layout authored at the reference resolution fits
 * inside a parent rect without distortion. ApplyFit re-runs on Awake, Start, every LateUpdate and
 * on rect size changes, so the fit follows any resize. Each run also resets the content's anchors,
 * pivot, position and size, which overrides edits made to them elsewhere.
 */
using UnityEngine;

/// <summary>
/// 画面サイズに合わせて比率固定で縮小/拡大すれどデザインが変わらず、
/// 表示は画面サイズに合わせて子キャンバスが縮小され、
/// ヒット座標等の論理サイズが変わらないサイズ調整
/// </summary>

public class FixedAspectFitController : MonoBehaviour
{
    [Header("収める親エリア")]
    [SerializeField] private RectTransform fitParentRect;

    [Header("固定比率で表示したいゲーム画面Root")]
    [SerializeField] private RectTransform gameContentRoot;

    [Header("基準解像度")]
    [SerializeField] private Vector2 referenceResolution = new Vector2(1280f, 720f);

    [SerializeField] private float minimumScale = 0.01f;

    private void Awake()
    {
        ApplyFit();
    }

    private void Start()
    {
        ApplyFit();
    }

    private void LateUpdate()
    {
        ApplyFit();
    }

    private void OnRectTransformDimensionsChange()
    {
        ApplyFit();
    }

    private void ApplyFit()
    {
        if (gameContentRoot == null)
        {
            return;
        }

        // When no parent area is assigned, this object's own RectTransform is measured instead.
        // The method stops without changes if neither exists or the measured rect has no area, as
        // before layout has run.
        RectTransform targetRect = fitParentRect;

        if (targetRect == null)
        {
            targetRect = GetComponent<RectTransform>();
        }

        if (targetRect == null)
        {
            return;
        }

        float parentWidth = targetRect.rect.width;
        float parentHeight = targetRect.rect.height;

        if (parentWidth <= 0f || parentHeight <= 0f)
        {
            return;
        }

        float baseWidth = Mathf.Max(1f, referenceResolution.x);
        float baseHeight = Mathf.Max(1f, referenceResolution.y);

        float scaleByWidth = parentWidth / baseWidth;
        float scaleByHeight = parentHeight / baseHeight;

        // The smaller ratio keeps the whole reference area visible. A 1920x1080 parent with
        // 1280x720 gives 1.5 on both axes. A 1000x1000 parent gives 0.78125 by width and about
        // 1.39 by height, so 0.78125 is used and space is left above and below.
        float fittedScale = Mathf.Min(scaleByWidth, scaleByHeight);
        fittedScale = Mathf.Max(minimumScale, fittedScale);

        gameContentRoot.anchorMin = new Vector2(0.5f, 0.5f);
        gameContentRoot.anchorMax = new Vector2(0.5f, 0.5f);
        gameContentRoot.pivot = new Vector2(0.5f, 0.5f);
        gameContentRoot.anchoredPosition = Vector2.zero;
        // The content keeps the reference size in local units, so child layout and hit coordinates
        // stay in those units while only localScale changes its on-screen size.
        gameContentRoot.sizeDelta = referenceResolution;
        gameContentRoot.localScale = new Vector3(fittedScale, fittedScale, 1f);
    }
}
