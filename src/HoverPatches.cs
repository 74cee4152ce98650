/*
 * Three Harmony postfixes append Plugin's hover hint to the hover text of cooking stations, of the
 * switches under them, and of cauldron crafting stations, each only when that station hosts a
 * minigame; the switch patch reuses the station check.
 */
using HarmonyLib;
using UnityEngine;
namespace CookingQTE
{
    // Mini oyunlu tarifi olan pişirme istasyonunun hover metnine ipucu eklenir.
    [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
    public static class CookingStationHoverPatch
    {
        private static void Postfix(CookingStation __instance, ref string __result)
        {
            // An empty result is left untouched so the hint never appears on its own.
            if (string.IsNullOrEmpty(__result)) { return; }
            if (!HasMinigameRecipe(__instance)) { return; }
            __result = __result + Plugin.GetHoverHint();
        }

        // Fırın ya da hedef çıktılardan birini üreten istasyon
        internal static bool HasMinigameRecipe(CookingStation station)
        {
            // Any oven with at least one conversion qualifies; other stations qualify when some
            // conversion's output prefab name is in CookingRecipes.TargetOutputs.
            if (OvenRecipes.IsOven(station) && station.m_conversion.Count > 0) { return true; }
            foreach (var conversion in station.m_conversion)
            {
                if (conversion.m_to != null && CookingRecipes.TargetOutputs.Contains(conversion.m_to.gameObject.name)) { return true; }
            }
            return false;
        }
    }

    // İstasyonun anahtarı (Switch) için de aynı ipucu; zaten ekliyse tekrar eklenmez.
    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    public static class CookingSwitchHoverPatch
    {
        private static void Postfix(Switch __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) { return; }
            // The station is found by searching upward from the switch's object.
            var station = __instance.GetComponentInParent<CookingStation>();
            if (station == null || !CookingStationHoverPatch.HasMinigameRecipe(station)) { return; }
            if (__result.Contains("Chef's Kiss")) { return; }
            __result = __result + Plugin.GetHoverHint();
        }
    }

    // Kazan: oyuncu kullanım mesafesindeyse ipucu eklenir.
    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    public static class CauldronHoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            // This patch has no empty-result check; the hint depends on the minigame check and on
            // the local player being within use distance.
            if (!CauldronRecipes.IsMinigameStation(__instance)) { return; }
            Player player = Player.m_localPlayer;
            if (player == null || !__instance.InUseDistance(player)) { return; }
            __result = __result + Plugin.GetHoverHint();
        }
    }
}
