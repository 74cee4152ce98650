/*
 * Reflection finds each public static GetButton, GetButtonDown or GetButtonUp overload on ZInput
 * that returns bool and takes a string first, and hooks them all with one shared prefix. That
 * prefix returns false and skips the original only for JoyDPad or JoyHotbar names, in pad mode,
 * outside Pad.Reading, with the window open.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE;

/// <summary>ZInput.GetButton* — D-pad and hotbar pad buttons read as released while the window is open in pad mode.</summary>
internal static class PadGuard
{
    public static void Patch(Harmony harmony)
    {
        var patched = 0;
        var prefix = new HarmonyMethod(typeof(PadGuard), nameof(Prefix));
        foreach (var mi in typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (mi.Name != "GetButton" && mi.Name != "GetButtonDown" && mi.Name != "GetButtonUp") continue;
            if (mi.ReturnType != typeof(bool)) continue;
            var ps = mi.GetParameters();
            if (ps.Length < 1 || ps[0].ParameterType != typeof(string)) continue;
            // A failing overload is logged and skipped, so the others still get patched and the
            // count covers successes only.
            try { harmony.Patch(mi, prefix: prefix); patched++; }
            catch (Exception e) { Jotunn.Logger.LogWarning($"[ChefsKiss] Gamepad koruması kurulamadı ({mi.Name}): {e.Message}"); }
        }
        Jotunn.Logger.LogInfo($"[ChefsKiss] Gamepad koruması: {patched} yama");
    }

    /// <summary>
    /// __0 binds the first argument by position, so one prefix fits every overload whatever its
    /// parameter name.
    /// </summary>
    private static bool Prefix(string __0, ref bool __result)
    {
        if (!Pad.Mode || Pad.Reading || __0 == null) return true;
        if (!__0.StartsWith("JoyDPad", StringComparison.Ordinal) &&
            !__0.StartsWith("JoyHotbar", StringComparison.Ordinal)) return true;
        if (!PadBridge.WindowOpen) return true;   // in-world: originals in charge
        __result = false;
        return false;
    }
}
