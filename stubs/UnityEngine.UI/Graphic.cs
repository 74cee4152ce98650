// Stand-in for UnityEngine.UI (engine UI): Graphic and the drawn elements Image, RawImage and Text (drawing is a no-op).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest enabled canvas above the graphic, the one that draws and raycasts it.
        internal Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>())
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        // Masks and canvas groups on the graphic or above it may refuse the point.
        internal bool PassesRaycastFilters(Vector2 screenPoint)
        {
            // Every filter up to the root is asked, while the engine's Graphic.Raycast stops
            // climbing at a canvas that overrides sorting.
            for (var t = transform; t != null; t = t._parent)
                foreach (var c in t.gameObject._components)
                    if (c is ICanvasRaycastFilter filter && !c._destroyed && !filter.IsRaycastLocationValid(screenPoint)) return false;
            return true;
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public enum Origin360 { Bottom, Right, Top, Left }

        float _fillAmount = 1f;
        float _pixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }

        public float pixelsPerUnitMultiplier { get => _pixelsPerUnitMultiplier; set => _pixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public bool fillClockwise { get; set; } = true;

        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool supportRichText { get; set; } = true;

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }
    }
}
