/*
 * Relays pointer drag and scroll events from this object to a ScrollRect. Because this object
 * implements the drag and scroll handlers, it becomes the event handler itself, so without
 * relaying them the scroll view above would never receive a gesture that starts here. The target
 * comes from the inspector or SetTargetScrollRect, or is found in Awake. Each handler does nothing
 * while the target is null.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PurchaseButtonScrollDragForwarder : MonoBehaviour,
    IInitializePotentialDragHandler,
    IBeginDragHandler,
    IDragHandler,
    IEndDragHandler,
    IScrollHandler
{
    [SerializeField]
    private ScrollRect targetScrollRect;

    private void Awake()
    {
        if (targetScrollRect == null)
        {
            // GetComponentInParent also checks this object itself, and an inspector assignment
            // takes priority.
            targetScrollRect = GetComponentInParent<ScrollRect>();
        }
    }

    /// <summary>
    /// Replaces the target at any time; passing null turns forwarding off.
    /// </summary>
    public void SetTargetScrollRect(ScrollRect scrollRect)
    {
        targetScrollRect = scrollRect;
    }

    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
        if (targetScrollRect == null) return;

        // The same event data is passed on unchanged, so the ScrollRect receives the whole
        // initialize, begin, drag and end sequence.
        ExecuteEvents.Execute(
            targetScrollRect.gameObject,
            eventData,
            ExecuteEvents.initializePotentialDrag);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (targetScrollRect == null) return;

        ExecuteEvents.Execute(
            targetScrollRect.gameObject,
            eventData,
            ExecuteEvents.beginDragHandler);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (targetScrollRect == null) return;

        ExecuteEvents.Execute(
            targetScrollRect.gameObject,
            eventData,
            ExecuteEvents.dragHandler);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (targetScrollRect == null) return;

        ExecuteEvents.Execute(
            targetScrollRect.gameObject,
            eventData,
            ExecuteEvents.endDragHandler);
    }

    public void OnScroll(PointerEventData eventData)
    {
        if (targetScrollRect == null) return;

        ExecuteEvents.Execute(
            targetScrollRect.gameObject,
            eventData,
            ExecuteEvents.scrollHandler);
    }
}
