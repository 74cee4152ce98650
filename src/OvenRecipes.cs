using System.Collections.Generic;

namespace CookingQTE
{
    /// <summary>
    /// The stone oven's recipe source: its conversions, listed for the oven window.
    /// </summary>
    internal static class OvenRecipes
    {
        private const string OvenPrefab = "piece_oven";
        private const string OvenToken = "$piece_oven";

        /// <summary>Only the stone oven; spits, cooking stations and the hearth are not ovens.</summary>
        public static bool IsOven(CookingStation station)
        {
            if (station == null) return false;
            return station.m_name == OvenToken || Studio.PrefabName(station.gameObject) == OvenPrefab;
        }

        /// <summary>
        /// The oven's conversions the player has in stock or knows the raw item of; unaffordable
        /// ones stay in the list, the menu shows them disabled.
        /// </summary>
        public static List<CookingStation.ItemConversion> GetRecipes(CookingStation station, Player player)
        {
            var list = new List<CookingStation.ItemConversion>();
            if (station == null || station.m_conversion == null) return list;
            var seen = new HashSet<string>();
            foreach (CookingStation.ItemConversion c in station.m_conversion)
            {
                if (c == null || c.m_from == null || c.m_to == null) continue;
                if (!seen.Add(c.m_from.gameObject.name + ">" + c.m_to.gameObject.name)) continue;
                if (!Easy.NoCost && player != null && !IngredientSource.Has(player, c.m_from, 1)
                    && !FireSpitController.KnowsItem(player, c.m_from)) continue;
                list.Add(c);
            }
            return list;
        }
    }
}
