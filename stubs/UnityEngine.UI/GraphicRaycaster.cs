// Stand-in for UnityEngine.UI (engine UI): GraphicRaycaster, the hit test of a screen-space overlay canvas.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
        internal struct Hit
        {
            internal Graphic Graphic;
            internal Canvas Canvas;
            internal int Depth;
        }

        internal static readonly List<GraphicRaycaster> Active = new List<GraphicRaycaster>();

        void OnEnable() => Active.Add(this);

        void OnDisable() => Active.Remove(this);

        // Every raycast target of this canvas under the point; depth is the drawing order (later is on top).
        internal void Raycast(Vector2 screenPoint, List<Hit> results)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return;
            int depth = 0;
            foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
            {
                depth++;
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget || graphic.canvas != canvas) continue;
                // A graphic turned away from the viewer is skipped, as with the raycaster's ignoreReversedGraphics.
                if (Vector3.Dot(Vector3.forward, graphic.transform.rotation * Vector3.forward) <= 0f) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, screenPoint)) continue;
                if (!graphic.PassesRaycastFilters(screenPoint)) continue;
                results.Add(new Hit { Graphic = graphic, Canvas = canvas, Depth = depth });
            }
        }
    }
}
