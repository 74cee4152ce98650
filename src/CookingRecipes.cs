/*
 * Limits a station's conversions to a fixed set of cooked-meat outputs. Harmony prefixes on the
 * station's Interact and UseItem and on Switch.Interact stop the original method and set __result
 * whenever NetSync reports the station busy. When the minigame key is held and the user is a
 * Player, the prefixes open the cooking UI instead. CookingEntry.Open does the shared work. For
 * ovens it checks fuel or fire and shows the oven UI. For other stations it checks any required
 * fire, gathers recipes, and then shows either the blow-fire controller or the recipe select,
 * depending on the StationBlow setting.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE;

public static class CookingRecipes
{
    public static readonly HashSet<string> TargetOutputs = new()
    {
        "CookedMeat", "CookedDeerMeat", "NeckTailGrilled", "CookedBjornMeat", "CookedWolfMeat",
        "SerpentMeatCooked", "CookedLoxMeat", "CookedChickenMeat", "CookedHareMeat", "CookedBugMeat", "FishCooked"
    };

    public static List<CookingStation.ItemConversion> GetAvailableRecipes(CookingStation station, Humanoid user)
    {
        var result = new List<CookingStation.ItemConversion>();
        foreach (var conv in station.m_conversion)
        {
            if (!TargetOutputs.Contains(conv.m_to.name))
                continue;
            // Easy.NoCost skips the ingredient check. Otherwise the user must have at least one of
            // the input item.
            if (!(Easy.NoCost || IngredientSource.Has(user, conv.m_from, 1))) continue;
            result.Add(conv);
        }
        return result;
    }
}

[HarmonyPatch(typeof(CookingStation), "Interact")]
public static class CookingStationInteractPatch
{
    static bool Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // Hold interactions always run the original method.
        if (hold) return true;
        // The busy check comes before the key check, so a busy station blocks normal use as well.
        if (NetSync.TellIfBusy(__instance, user)) { __result = false; return false; }
        // No key: defer to vanilla handling.
        if (!Plugin.IsMinigameKeyHeld()) return true;

        // Users that are not players fall back to the original behaviour.
        if (user is not Player player)
            return true;

        __result = CookingEntry.Open(__instance, player);
        return false;
    }
}

[HarmonyPatch(typeof(CookingStation), "UseItem")]
public static class CookingStationUseItemPatch
{
    static bool Prefix(CookingStation __instance, Humanoid __0, ref bool __result)
    {
        if (!NetSync.TellIfBusy(__instance, __0)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Switch), "Interact")]
public static class CookingSwitchInteractPatch
{
    static bool Prefix(Switch __instance, Humanoid __0, bool __1, ref bool __result)
    {
        // When the second argument is true, the original method runs untouched.
        if (__1) return true;

        // The station is looked up in the switch's parents. Without one, only the key-less and
        // non-player paths can still run the original, and the final check below does the same.
        var station = __instance.GetComponentInParent<CookingStation>();
        if (station != null && NetSync.TellIfBusy(station, __0)) { __result = false; return false; }

        // No key: defer to vanilla handling.
        if (!Plugin.IsMinigameKeyHeld()) return true;

        if (__0 is not Player player)
            return true;

        if (station == null)
            return true;

        __result = CookingEntry.Open(station, player);
        return false;
    }
}

public static class CookingEntry
{
    public static bool FireBurning(Component station)
    {
        var fire = CauldronScene.FindNearbyFire(station);
        // When no fire is found nearby, the fire counts as burning.
        return fire == null || fire.IsBurning();
    }

    private static bool OvenLit(CookingStation station)
    {
        try
        {
            if (station.m_useFuel)
                return Traverse.Create(station).Method("GetFuel").GetValue<float>() > 0f;
            return FireLit(station);
        }
        catch
        {
            // Any exception during the check, including a failed reflective call, counts as lit.
            return true;
        }
    }

    public static bool FireLit(CookingStation station)
    {
        return StationCalls.IsFireLit(station);
    }

    // Both interact patches share this. Returns true when a UI was opened.
    public static bool Open(CookingStation station, Player player)
    {
        if (OvenRecipes.IsOven(station))
        {
            if (!OvenLit(station))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
                return false;
            }
            var ovenRecipes = OvenRecipes.GetRecipes(station, player);
            if (ovenRecipes.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
                return false;
            }
            OvenUIController.Show(station, player, ovenRecipes);
            return true;
        }

        if (station.m_requireFire)
        {
            // Stations that need fire must pass both the lit check and the nearby-fire check.
            if (!FireLit(station) || !FireBurning(station))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
                return false;
            }
        }

        var recipes = CookingRecipes.GetAvailableRecipes(station, player);
        if (recipes.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }

        // A missing config entry falls back to the blow-fire path.
        if (Plugin.StationBlow == null || Plugin.StationBlow.Value)
        {
            BlowFireController.Show(station, player, recipes);
        }
        else
        {
            CookingMinigameManager.Instance.OpenRecipeSelect(station, player, recipes);
        }
        return true;
    }
}
