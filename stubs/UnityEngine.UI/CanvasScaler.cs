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

        public float matchWidthOrHeight { get; set; }

        // Scale with screen size: the width and height ratios blended in log space by matchWidthOrHeight.
        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
            float logWidth = System.MathF.Log2(Screen.width / referenceResolution.x);
            float logHeight = System.MathF.Log2(Screen.height / referenceResolution.y);
            return System.MathF.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
        }
    }
}
