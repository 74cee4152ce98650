// Stand-in for UnityEngine.UI (engine UI): CanvasScaler, the scale factor of a screen-space canvas.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        // Scale with screen size, matching the width (the engine's default match): screen width / reference width.
        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f) return 1f;
            return Screen.width / referenceResolution.x;
        }
    }
}
