/*
 * Each frame, estimates world brightness from the ambient gray and any enabled sun, and shows the
 * particle renderer only when that estimate is dark.
 */
using UnityEngine;

namespace CookingQTE;

    /// <summary>Shows the particle renderer only while the world light is dark.</summary>
    internal class GlowNightOnly : MonoBehaviour
    {
        public ParticleSystemRenderer Renderer;

        private void LateUpdate()
        {
            if (Renderer == null)
            {
                return;
            }
            float worldGray = RenderSettings.ambientLight.grayscale;
            Light sun = RenderSettings.sun;
            if (sun != null && sun.enabled)
            {
                worldGray = Mathf.Max(worldGray, sun.intensity * 0.35f);
            }
            // With ambient gray 0.2 and sun intensity 0.5, the max is 0.2, so day is 0.44, below
            // 0.6, and the renderer shows.
            float day = Mathf.Clamp01(worldGray * 2.2f);
            bool on = day < 0.6f;
            // The renderer is written only when its state changes.
            if (Renderer.enabled != on)
            {
                Renderer.enabled = on;
            }
        }
    }
