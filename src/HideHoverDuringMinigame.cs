/*
 * Harmony postfix after the HUD crosshair update that blanks the hover name label while any of the
 * six minigame windows is open.
 */
using HarmonyLib;
using UnityEngine;
namespace CookingQTE
{
    // Hud.UpdateCrosshair SONUNDA çalışır → herhangi bir mini oyun açıkken hover metnini siler.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    public static class HideHoverDuringMinigame
    {
        // Herhangi bir mini oyun açık mı
        internal static bool AnyOpen => CauldronUIController.IsOpen || OvenUIController.IsOpen
            || CookingUIController.IsOpen || BlowFireController.IsOpen || FireSpitController.IsOpen || GambleUI.IsOpen;
        private static void Postfix(Hud __instance)
        {
            try
            {
                if (!AnyOpen || __instance == null) { return; }
                // The label is reached by reflection: the private field through Traverse, then its
                // text property is set to empty; any exception is swallowed by the catch below.
                object hoverLabel = Traverse.Create(__instance).Field("m_hoverName").GetValue();
                if (hoverLabel == null) { return; }
                var prop = hoverLabel.GetType().GetProperty("text");
                if (prop != null) { prop.SetValue(hoverLabel, "", null); }
            }
            catch { }
        }
    }
}
