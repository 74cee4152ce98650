// Stand-in for UnityEngine.UI (engine UI): Mask and RectMask2D; clipping only draws, but they stop raycasts outside their rect.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        public bool showMaskGraphic { get; set; } = true;

        bool ICanvasRaycastFilter.IsRaycastLocationValid(Vector2 screenPoint) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, screenPoint);
    }

    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        bool ICanvasRaycastFilter.IsRaycastLocationValid(Vector2 screenPoint) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, screenPoint);
    }
}
