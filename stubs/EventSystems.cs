// Stand-in for the Unity engine: pointer event data, EventTrigger, the drag/scroll handler interfaces and ExecuteEvents.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        internal BaseEventData()
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        internal PointerEventData()
        {
        }

        /// Screen position of the pointer.
        public Vector2 position { get; set; }

        /// Always null: the only canvas is a screen-space overlay.
        public Camera pressEventCamera => null;

        public Vector2 delta { get; set; }

        public Vector2 scrollDelta { get; set; }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerClick = 4
    }

    /// The driver hands it pointer events; each matching entry's callback gets the event data.
    public class EventTrigger : MonoBehaviour
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        internal bool Has(EventTriggerType type)
        {
            return triggers != null && triggers.Exists(entry => entry != null && entry.eventID == type);
        }

        internal void Fire(EventTriggerType type, BaseEventData eventData)
        {
            if (triggers == null)
            {
                return;
            }

            foreach (Entry entry in triggers.ToArray())
            {
                if (entry != null && entry.eventID == type && entry.callback != null)
                {
                    entry.callback.Invoke(eventData);
                }
            }
        }
    }

    public interface IInitializePotentialDragHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IInitializePotentialDragHandler> initializePotentialDrag =
            (handler, eventData) => handler.OnInitializePotentialDrag((PointerEventData)eventData);

        public static readonly EventFunction<IBeginDragHandler> beginDragHandler =
            (handler, eventData) => handler.OnBeginDrag((PointerEventData)eventData);

        public static readonly EventFunction<IDragHandler> dragHandler =
            (handler, eventData) => handler.OnDrag((PointerEventData)eventData);

        public static readonly EventFunction<IEndDragHandler> endDragHandler =
            (handler, eventData) => handler.OnEndDrag((PointerEventData)eventData);

        public static readonly EventFunction<IScrollHandler> scrollHandler =
            (handler, eventData) => handler.OnScroll((PointerEventData)eventData);

        /// Calls the function on each active and enabled component of the target that implements T.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
        {
            if (target == null)
            {
                return false;
            }

            bool handled = false;

            foreach (Component component in target.components.ToArray())
            {
                if (component is T handler && Receives(component))
                {
                    // An exception thrown by a handler leaves Execute at once here and skips the
                    // remaining components, whereas Unity's ExecuteEvents catches it, logs it and
                    // goes on to the next handler.
                    functor(handler, eventData);
                    handled = true;
                }
            }

            return handled;
        }

        internal static bool HasHandler<T>(GameObject target)
        {
            foreach (Component component in target.components)
            {
                if (component is T && Receives(component))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Receives(Component component)
        {
            return !component.destroyed
                && component.gameObject.activeInHierarchy
                && (!(component is Behaviour behaviour) || behaviour.enabled);
        }
    }
}
