// Stand-in for UnityEngine (engine UI): RectTransform layout (anchors, pivot, sizeDelta, rect) and RectTransformUtility.
namespace UnityEngine
{
    // The anchored position is kept in the base transform's local x/y; localPosition adds the anchor reference point
    // taken from the parent's rect, so a parent resize or anchor change moves the element as in the engine.
    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => DrivenByCanvas ? Vector2.zero : _anchorMin; set => _anchorMin = value; }

        public Vector2 anchorMax { get => DrivenByCanvas ? Vector2.zero : _anchorMax; set => _anchorMax = value; }

        public Vector2 pivot { get => DrivenByCanvas ? new Vector2(0.5f, 0.5f) : _pivot; set => _pivot = value; }

        public Vector2 sizeDelta { get => DrivenByCanvas ? CanvasSize : _sizeDelta; set => _sizeDelta = value; }

        public Vector2 anchoredPosition
        {
            get { var p = base.localPosition; return new Vector2(p.x, p.y); }
            set => base.localPosition = new Vector3(value.x, value.y, base.localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // The rectangle in local space, measured from the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (!DrivenByCanvas) size += Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin);
                Vector2 p = pivot;
                return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (DrivenByCanvas)
                {
                    var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                    return _parent == null ? centre : _parent.InverseTransformPoint(centre);
                }
                Vector2 r = AnchorReference;
                Vector3 p = base.localPosition;
                return new Vector3(p.x + r.x, p.y + r.y, p.z);
            }
            set
            {
                Vector2 r = DrivenByCanvas ? Vector2.zero : AnchorReference;
                base.localPosition = new Vector3(value.x - r.x, value.y - r.y, value.z);
            }
        }

        public override Quaternion localRotation
        {
            get => DrivenByCanvas ? (_parent == null ? Quaternion.identity : Quaternion.Inverse(_parent.rotation)) : base.localRotation;
            set => base.localRotation = value;
        }

        public override Vector3 localScale
        {
            get
            {
                if (!DrivenByCanvas) return base.localScale;
                float s = gameObject.GetComponent<Canvas>().scaleFactor;
                Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
                return new Vector3(Divide(s, ps.x), Divide(s, ps.y), Divide(s, ps.z));
            }
            set => base.localScale = value;
        }

        /// <summary>
        /// A null array or one shorter than four throws here; Unity logs an error and returns
        /// without writing.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        // A screen-space overlay root canvas covers the screen: its size, position and scale follow Screen and the scaler.
        bool DrivenByCanvas
        {
            get
            {
                var go = gameObject;
                if (go == null) return false;
                var canvas = go.GetComponent<Canvas>();
                return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.isRootCanvas;
            }
        }

        Vector2 CanvasSize
        {
            get
            {
                float s = gameObject.GetComponent<Canvas>().scaleFactor;
                return s <= 0f ? Vector2.zero : new Vector2(Screen.width / s, Screen.height / s);
            }
        }

        Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // Where anchoredPosition is measured from, in the parent's local space.
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = new Vector2(Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
                return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        // True whenever the screen ray meets the rectangle's plane, also outside the rectangle.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 world)
        {
            world = Vector3.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            // A negative t, with the plane behind the ray origin, still gives true here; Unity
            // reports no hit in that case.
            float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            world = ray.origin + ray.direction * t;
            return true;
        }
    }
}
