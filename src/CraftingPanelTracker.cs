using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Where the game's crafting panel sits on screen, as a 0..1 rect (origin bottom left). It is
    /// measured when the inventory opens and kept in the CraftingPanelRect setting; emptying the
    /// setting measures it again.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    public static class CraftingPanelTracker
    {
        /// <summary>Used until the panel has been measured: the left side, a little above the middle.</summary>
        private static readonly Rect Default = new Rect(0.06f, 0.3f, 0.27f, 0.5f);

        private static string _parsedText;
        private static Rect _parsed;

        public static Rect GetNormalizedOrDefault()
        {
            string text = Plugin.CraftingPanelRect != null ? Plugin.CraftingPanelRect.Value : null;
            if (string.IsNullOrWhiteSpace(text)) return Default;
            if (text != _parsedText)
            {
                _parsedText = text;
                _parsed = Parse(text, out Rect r) ? r : Default;
            }
            return _parsed;
        }

        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                if (Plugin.CraftingPanelRect == null || !string.IsNullOrWhiteSpace(Plugin.CraftingPanelRect.Value)) return;
                RectTransform panel = __instance != null ? __instance.m_crafting : null;
                if (panel == null || !panel.gameObject.activeInHierarchy || Screen.width <= 0 || Screen.height <= 0) return;
                // The game's GUI is a screen-space overlay, so the world corners are screen pixels.
                var corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                float x = corners[0].x / Screen.width, y = corners[0].y / Screen.height;
                float w = (corners[2].x - corners[0].x) / Screen.width, h = (corners[2].y - corners[0].y) / Screen.height;
                if (w <= 0.01f || h <= 0.01f) return;
                var r = new Rect(Mathf.Clamp01(x), Mathf.Clamp01(y), Mathf.Min(w, 1f), Mathf.Min(h, 1f));
                Plugin.CraftingPanelRect.Value = Format(r);
                Log.Info("[ChefsKiss] Üretim paneli ölçüldü: " + Plugin.CraftingPanelRect.Value);
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Üretim paneli ölçülemedi: " + e.Message); }
        }

        /// <summary>"x y width height", invariant culture.</summary>
        private static string Format(Rect r)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return r.x.ToString("0.####", c) + " " + r.y.ToString("0.####", c) + " "
                + r.width.ToString("0.####", c) + " " + r.height.ToString("0.####", c);
        }

        private static bool Parse(string text, out Rect r)
        {
            r = Default;
            string[] p = text.Split(new[] { ' ', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 4) return false;
            var v = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            if (v[2] <= 0f || v[3] <= 0f) return false;
            r = new Rect(v[0], v[1], v[2], v[3]);
            return true;
        }
    }
}
