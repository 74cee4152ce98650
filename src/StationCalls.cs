using System;
using System.Reflection;
using HarmonyLib;

namespace CookingQTE
{
    /// <summary>
    /// CookingStation's slot, fire and item helpers are private; these reach
    /// them by reflection.
    ///
    /// Resolved once, looked up by name. Missing methods and failed calls are
    /// logged once; SpawnItem passes its failure on to the caller.
    /// </summary>
    internal static class StationCalls
    {
        private static MethodInfo? _isFireLit;
        private static MethodInfo? _setSlotVisual;
        private static MethodInfo? _spawnItem;
        private static MethodInfo? _getFreeSlot;
        private static bool _tried;
        private static bool _warned;

        private static void Find()
        {
            // Lookups run only once, even when they failed, so a missing method is not searched
            // again on each call.
            if (_tried) return;
            _tried = true;
            var t = typeof(CookingStation);
            _isFireLit = AccessTools.Method(t, "IsFireLit");
            _setSlotVisual = AccessTools.Method(t, "SetSlotVisual", new[]
            {
                typeof(int), typeof(string), typeof(bool), typeof(CookingStation.Status)
            });
            _spawnItem = AccessTools.Method(t, "SpawnItem", new[]
            {
                typeof(string), typeof(int), typeof(UnityEngine.Vector3), typeof(bool)
            });
            _getFreeSlot = AccessTools.Method(t, "GetFreeSlot");

            // Each helper checks its own method, so one missing method does not turn off the
            // others.
            if (_isFireLit == null || _setSlotVisual == null || _spawnItem == null || _getFreeSlot == null)
                Jotunn.Logger.LogWarning("[ChefsKiss] Pişirme istasyonu yöntemleri eksik: " +
                    $"IsFireLit={_isFireLit != null} SetSlotVisual={_setSlotVisual != null} " +
                    $"SpawnItem={_spawnItem != null} GetFreeSlot={_getFreeSlot != null}");
        }

        private static void Warn(string what, Exception e)
        {
            // Only the first failure of any call is logged; later failures pass silently.
            if (_warned) return;
            _warned = true;
            Jotunn.Logger.LogWarning("[ChefsKiss] Pişirme istasyonu çağrısı başarısız (" + what + "): " +
                (e.InnerException ?? e).Message);
        }

        /// True if the station has its fire. Anything that stops this one from
        /// working is let through as "lit", so a reflection miss can never keep
        /// the food from a player who has a fire to cook it on.
        public static bool IsFireLit(CookingStation station)
        {
            Find();
            // A null station also counts as lit.
            if (_isFireLit == null || station == null) return true;
            try { return (bool)_isFireLit.Invoke(station, null); }
            catch (Exception e) { Warn("IsFireLit", e); return true; }
        }

        public static void SetSlotVisual(CookingStation station, int slot, string item, bool cooking,
            CookingStation.Status status)
        {
            Find();
            if (_setSlotVisual == null || station == null) return;
            try { _setSlotVisual.Invoke(station, new object[] { slot, item, cooking, status }); }
            catch (Exception e) { Warn("SetSlotVisual", e); }
        }

        public static void SpawnItem(CookingStation station, string item, int slot,
            UnityEngine.Vector3 userPoint, bool fromCooking)
        {
            Find();
            // Unlike the other helpers this throws, so the caller can tell that no item came out.
            if (_spawnItem == null || station == null) throw new MissingMethodException("CookingStation.SpawnItem");
            try { _spawnItem.Invoke(station, new object[] { item, slot, userPoint, fromCooking }); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        public static int GetFreeSlot(CookingStation station)
        {
            Find();
            // -1 stands for no free slot, both when none is free and when the call cannot be made.
            if (_getFreeSlot == null || station == null) return -1;
            try { return (int)_getFreeSlot.Invoke(station, null); }
            catch (Exception e) { Warn("GetFreeSlot", e); return -1; }
        }
    }
}
