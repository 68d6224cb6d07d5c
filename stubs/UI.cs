// Stand-in for the Unity engine: UnityEvent and the UI components (Graphic, Image, Text, Selectable, Button, Slider, ScrollRect).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>
    /// Imitates UnityEvent and the uGUI components with plain properties, listener lists and 0..1
    /// clamping.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// Listeners added by code; a copy made by Instantiate starts with none.
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        private float fill = 1f;

        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get { return fill; }
            set { fill = Mathf.Clamp01(value); }
        }

        public float alphaHitTestMinimumThreshold { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";

        public bool supportRichText { get; set; } = true;
    }

    public struct Navigation
    {
        /// <summary>
        /// Unity's Navigation.Mode also has Horizontal, Vertical and Explicit, but this stub has
        /// only None and Automatic.
        /// </summary>
        public enum Mode
        {
            None = 0,
            Automatic = 3
        }

        public Mode mode { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1
        }

        public bool interactable { get; set; } = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>
        /// Unity's Button raises onClick itself on a pointer click or submit, and only when it is
        /// active and interactable. This stub implements no handlers and checks nothing, so whoever
        /// calls Invoke decides.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// Value in 0..1; setting it fires onValueChanged when it changes.
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float current;

        public float value
        {
            get { return current; }
            set { Set(value, true); }
        }

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            input = Mathf.Clamp01(input);

            if (input == current)
            {
                return;
            }

            current = input;

            if (notify)
            {
                onValueChanged.Invoke(current);
            }
        }
    }

    /// Plain rule: a drag moves content.anchoredPosition by (0, delta.y); a scroll moves it by
    /// (0, -scrollDelta.y * 20). No bounds, inertia or elasticity.
    public class ScrollRect : Behaviour,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler,
        IScrollHandler
    {
        /// <summary>
        /// This step is fixed, whereas Unity's ScrollRect scales the wheel delta by its
        /// scrollSensitivity, which is 1 by default.
        /// </summary>
        private const float ScrollStep = 20f;

        public RectTransform content;

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData) => Move(eventData.delta.y);

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        public void OnScroll(PointerEventData eventData) => Move(-eventData.scrollDelta.y * ScrollStep);

        private void Move(float dy)
        {
            if (content != null)
            {
                Vector2 position = content.anchoredPosition;
                content.anchoredPosition = new Vector2(position.x, position.y + dy);
            }
        }
    }
}
