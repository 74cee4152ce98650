// Stand-in for UnityEngine.EventSystems (engine UI): the pointer event data and the handler interfaces the event system calls.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    // The state of the left mouse button pointer, as the handlers receive it.
    public class PointerEventData
    {
        /// <summary>
        /// Unity's PointerEventData derives from BaseEventData, takes an EventSystem in its
        /// constructor and exposes public properties; this stub has neither base nor constructor,
        /// only internal fields.
        /// </summary>
        internal readonly List<GameObject> hovered = new List<GameObject>();
        internal Vector2 position;
        internal Vector2 delta;
        internal Vector2 pressPosition;
        internal Vector2 scrollDelta;
        internal GameObject pointerEnter;
        internal GameObject pointerPress;
        internal GameObject pointerDrag;
        internal bool dragging;
        internal bool eligibleForClick;
    }

    // Sends an event to the enabled handlers on an object, or to the first object up the parents that handles it.
    internal static class ExecuteEvents
    {
        /// <summary>
        /// Unity's Execute also passes the event data to the functor; this stub's functor gets only
        /// the handler.
        /// </summary>
        internal static bool Execute<T>(GameObject target, System.Action<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool handled = false;
            foreach (var handler in target.GetComponents<T>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                handled = true;
                try { functor(handler); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            return handled;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, System.Action<T> functor) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, functor)) return t.gameObject;
            return null;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (var handler in t.gameObject.GetComponents<T>())
                    if (!(handler is Behaviour b) || b.isActiveAndEnabled) return t.gameObject;
            return null;
        }
    }
}
