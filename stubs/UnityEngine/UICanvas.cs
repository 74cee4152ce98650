// Stand-in for UnityEngine (engine UI): Canvas, CanvasGroup and the text enums the UI components use.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    // Lets a component on a graphic or its parents refuse a raycast at a screen point (masks, canvas groups).
    internal interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 screenPoint);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static int _nextOrder;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        // Order in which canvases were enabled; a later one draws on top of an earlier one with the same sortingOrder.
        internal int renderOrder { get; private set; }

        internal bool isRootCanvas
        {
            get
            {
                var parent = transform._parent;
                return parent == null || parent.GetComponentInParent<Canvas>(true) == null;
            }
        }

        internal float scaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ScaleFactor() : 1f;
            }
        }

        void OnEnable() => renderOrder = ++_nextOrder;
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        bool ICanvasRaycastFilter.IsRaycastLocationValid(Vector2 screenPoint) => !isActiveAndEnabled || blocksRaycasts;

        // False when an enabled group on the object or above it turns interaction off.
        internal static bool AllowsInteraction(GameObject go)
        {
            foreach (var group in go.GetComponentsInParent<CanvasGroup>())
                if (group.enabled && !group.interactable) return false;
            return true;
        }
    }
}
