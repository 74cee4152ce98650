// Stand-in for UnityEngine.EventSystems (engine UI): EventSystem with the mouse input module's work (raycast, enter/exit, click, drag, scroll).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        const float DragThreshold = 10f;
        static readonly List<EventSystem> _systems = new List<EventSystem>();
        readonly List<GraphicRaycaster.Hit> _hits = new List<GraphicRaycaster.Hit>();
        [System.NonSerialized]
        PointerEventData _pointer;

        public static EventSystem current => _systems.Count > 0 ? _systems[0] : null;

        void OnEnable() => _systems.Add(this);

        void OnDisable() => _systems.Remove(this);

        void Update()
        {
            if (current != this) return;
            var p = _pointer ??= new PointerEventData();
            Vector2 position = Input.mousePosition;
            p.delta = position - p.position;
            p.position = position;
            p.scrollDelta = Input.mouseScrollDelta;
            GameObject over = RaycastTop(position);
            // Only the left button is read here; the engine's StandaloneInputModule also sends
            // events for the right and middle buttons.
            if (Input.GetMouseButtonDown(0)) Press(p, over);
            if (Input.GetMouseButtonUp(0)) Release(p, over);
            EnterAndExit(p, over);
            Drag(p);
            if (p.scrollDelta.sqrMagnitude > 0f)
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(over, h => h.OnScroll(p));
        }

        // The top-most raycast target: highest canvas sortingOrder, then the later canvas, then the later drawn graphic.
        GameObject RaycastTop(Vector2 position)
        {
            _hits.Clear();
            foreach (var raycaster in GraphicRaycaster.Active.ToArray())
                if (raycaster != null && raycaster.isActiveAndEnabled) raycaster.Raycast(position, _hits);
            if (_hits.Count == 0) return null;
            // Sorting layers are not compared here, unlike the engine's raycast order, which ranks
            // them ahead of sortingOrder.
            _hits.Sort((a, b) =>
            {
                if (a.Canvas != b.Canvas)
                {
                    int c = b.Canvas.sortingOrder.CompareTo(a.Canvas.sortingOrder);
                    return c != 0 ? c : b.Canvas.renderOrder.CompareTo(a.Canvas.renderOrder);
                }
                return b.Depth.CompareTo(a.Depth);
            });
            return _hits[0].Graphic.gameObject;
        }

        /// <summary>
        /// No pointer-down event is sent on press, unlike the engine's input module, which calls
        /// IPointerDownHandler when the button goes down.
        /// </summary>
        static void Press(PointerEventData p, GameObject over)
        {
            p.eligibleForClick = true;
            p.delta = Vector2.zero;
            p.dragging = false;
            p.pressPosition = p.position;
            p.pointerPress = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            p.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
        }

        /// <summary>
        /// No pointer-up or drop event is sent on release, unlike the engine, which calls
        /// IPointerUpHandler and IDropHandler.
        /// </summary>
        static void Release(PointerEventData p, GameObject over)
        {
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (p.pointerPress != null && p.pointerPress == clickHandler && p.eligibleForClick)
                ExecuteEvents.Execute<IPointerClickHandler>(p.pointerPress, h => h.OnPointerClick(p));
            if (p.pointerDrag != null && p.dragging)
                ExecuteEvents.Execute<IEndDragHandler>(p.pointerDrag, h => h.OnEndDrag(p));
            p.eligibleForClick = false;
            p.pointerPress = null;
            p.pointerDrag = null;
            p.dragging = false;
        }

        // Exit goes to the objects left behind up to the common parent, enter to the new ones below it.
        static void EnterAndExit(PointerEventData p, GameObject target)
        {
            if (target == null || p.pointerEnter == null)
            {
                foreach (var h in p.hovered.ToArray()) ExecuteEvents.Execute<IPointerExitHandler>(h, x => x.OnPointerExit(p));
                p.hovered.Clear();
                if (target == null)
                {
                    p.pointerEnter = null;
                    return;
                }
            }
            if (p.pointerEnter == target) return;
            Transform common = null;
            if (p.pointerEnter != null)
                for (var t = target.transform; t != null && common == null; t = t.parent)
                    if (p.pointerEnter.transform.IsChildOf(t)) common = t;
            if (p.pointerEnter != null)
                for (var t = p.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute<IPointerExitHandler>(t.gameObject, x => x.OnPointerExit(p));
                    p.hovered.Remove(t.gameObject);
                }
            p.pointerEnter = target;
            for (var t = target.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerEnterHandler>(t.gameObject, x => x.OnPointerEnter(p));
                p.hovered.Add(t.gameObject);
            }
        }

        // Past the threshold the drag begins and the pressed object gets no click.
        static void Drag(PointerEventData p)
        {
            if (p.pointerDrag == null || p.delta.sqrMagnitude <= 0f) return;
            if (!p.dragging && (p.position - p.pressPosition).sqrMagnitude >= DragThreshold * DragThreshold)
            {
                ExecuteEvents.Execute<IBeginDragHandler>(p.pointerDrag, h => h.OnBeginDrag(p));
                p.dragging = true;
            }
            if (!p.dragging) return;
            if (p.pointerPress != p.pointerDrag)
            {
                p.eligibleForClick = false;
                p.pointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(p.pointerDrag, h => h.OnDrag(p));
        }
    }

    // The engine's mouse/keyboard input module; in this stand-in the EventSystem itself reads the mouse.
    public class StandaloneInputModule : UIBehaviour
    {
    }
}
