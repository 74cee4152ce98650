// Stand-in for UnityEngine.UI (engine UI): ScrollRect moving its content by wheel and drag, kept inside the viewport.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        Vector2 _pointerStart;
        Vector2 _contentStart;
        bool _dragging;

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        /// <summary>
        /// Stored only: no velocity is kept, so the content stops as soon as the drag ends, unlike
        /// the engine's ScrollRect, which keeps it moving with inertia.
        /// </summary>
        public bool inertia { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        public void OnScroll(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || content == null) return;
            Vector2 delta = eventData.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Move(content.anchoredPosition + delta * scrollSensitivity);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!isActiveAndEnabled || content == null) return;
            _dragging = RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out _pointerStart);
            _contentStart = content.anchoredPosition;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || !isActiveAndEnabled || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out Vector2 local)) return;
            Vector2 position = _contentStart + (local - _pointerStart);
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            Move(position);
        }

        public void OnEndDrag(PointerEventData eventData) => _dragging = false;

        // Elastic settles at once (no spring animation); Clamped and Elastic keep the content covering the viewport.
        void Move(Vector2 position)
        {
            if (movementType != MovementType.Unrestricted) position += ClampOffset(position - content.anchoredPosition);
            content.anchoredPosition = position;
        }

        Vector2 ClampOffset(Vector2 delta)
        {
            var view = View;
            Rect viewRect = view.rect;
            Rect r = content.rect;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in new[] { new Vector3(r.xMin, r.yMin), new Vector3(r.xMax, r.yMax), new Vector3(r.xMin, r.yMax), new Vector3(r.xMax, r.yMin) })
            {
                Vector3 p = view.InverseTransformPoint(content.TransformPoint(corner));
                min = Vector2.Min(min, new Vector2(p.x, p.y));
                max = Vector2.Max(max, new Vector2(p.x, p.y));
            }
            min += delta;
            max += delta;
            // Content smaller than the view is treated as view-sized around its pivot.
            Vector2 excess = viewRect.size - (max - min);
            Vector2 pivot = content.pivot;
            if (excess.x > 0f) { min.x -= excess.x * pivot.x; max.x += excess.x * (1f - pivot.x); }
            if (excess.y > 0f) { min.y -= excess.y * pivot.y; max.y += excess.y * (1f - pivot.y); }
            Vector2 offset = Vector2.zero;
            if (horizontal)
            {
                if (min.x > viewRect.xMin) offset.x = viewRect.xMin - min.x;
                else if (max.x < viewRect.xMax) offset.x = viewRect.xMax - max.x;
            }
            if (vertical)
            {
                if (max.y < viewRect.yMax) offset.y = viewRect.yMax - max.y;
                else if (min.y > viewRect.yMin) offset.y = viewRect.yMin - min.y;
            }
            return offset;
        }
    }
}
