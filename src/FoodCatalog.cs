using System.Collections.Generic;
using System.Text;

namespace CookingQTE
{
    /// <summary>Biyom başına işlenmiş yemek havuzu; ilk kullanımda kurulur ve günlüğe yazılır.</summary>
    internal static class FoodCatalog
    {
        /// <summary>
        /// Stays null until Build succeeds, and Reset nulls it again, so the next Of call rebuilds
        /// it. Reset never clears _cooked, so the cooked-dish map survives a rebuild.
        /// </summary>
        private static Dictionary<Biome, List<ItemDrop>> _byBiome;
        private static Dictionary<string, ItemDrop> _cooked;

        /// <summary>
        /// Builds lazily on first use. If Build could not run, an empty list comes back and the
        /// next call tries again. Otherwise the cached list itself is returned, so anything the
        /// caller does to it changes the catalog.
        /// </summary>
        public static List<ItemDrop> Of(Biome b)
        {
            if (_byBiome == null) Build();
            return _byBiome != null && _byBiome.TryGetValue(b, out var l)
                ? l
                : new List<ItemDrop>();
        }

        public static void Reset() => _byBiome = null;

        /// <summary>Bir gıdanın ocakta dönüştüğü yemek — tüm ocak dönüşümlerinden kurulan, önbelleğe alınmış eşleme.</summary>
        public static ItemDrop CookedOf(ItemDrop d)
        {
            if (d == null) return null;
            try
            {
                if (_cooked == null)
                {
                    _cooked = new Dictionary<string, ItemDrop>();
                    // Without a scene the cache is set back to null, so a later call retries
                    // instead of keeping an empty map.
                    if (ZNetScene.instance == null) { _cooked = null; return null; }
                    foreach (var p in ZNetScene.instance.m_prefabs)
                    {
                        var cs = p != null ? p.GetComponent<CookingStation>() : null;
                        if (cs == null || cs.m_conversion == null) continue;
                        // Keys are raw prefab names. When several stations convert the same item,
                        // the first conversion seen wins.
                        foreach (var cv in cs.m_conversion)
                            if (cv != null && cv.m_from != null && cv.m_to != null && !_cooked.ContainsKey(cv.m_from.gameObject.name))
                                _cooked[cv.m_from.gameObject.name] = cv.m_to;
                    }
                }
                // A mapped result that is not food per IsFood gives null. Any exception also
                // yields null.
                return _cooked.TryGetValue(d.gameObject.name, out var c) && IsFood(c) ? c : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// An item counts as food if it is a Consumable with a positive value in at least one of
        /// food, stamina or eitr. Names beginning with "Feast" are excluded.
        /// </summary>
        private static bool IsFood(ItemDrop d) =>
            d != null && d.m_itemData != null && d.m_itemData.m_shared != null
            && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (d.m_itemData.m_shared.m_food > 0f || d.m_itemData.m_shared.m_foodStamina > 0f || d.m_itemData.m_shared.m_foodEitr > 0f)
            && !d.gameObject.name.StartsWith("Feast")
            && !d.gameObject.name.StartsWith("Feaster");

        private static void Add(Biome b, ItemDrop d, HashSet<string> seen)
        {
            // seen deduplicates by prefab name across all biomes, so the first Add wins. A dish
            // found through a station conversion keeps that biome even if a recipe also makes it.
            // Items of unknown biome are dropped.
            if (b == Biome.Bilinmiyor || d == null || !seen.Add(d.gameObject.name)) return;
            if (!_byBiome.TryGetValue(b, out var list)) _byBiome[b] = list = new List<ItemDrop>();
            list.Add(d);
        }

        // Ocak dönüşümlerinin çıktıları ve etkin tariflerle üretilen yemekler toplanır.
        private static void Build()
        {
            // Returning here leaves _byBiome null, so Of falls back to an empty list and retries
            // later.
            if (ObjectDB.instance == null) return;
            _byBiome = new Dictionary<Biome, List<ItemDrop>>();
            var seen = new HashSet<string>();

            if (ZNetScene.instance != null)
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    var cs = p != null ? p.GetComponent<CookingStation>() : null;
                    if (cs == null || cs.m_conversion == null) continue;
                    foreach (var cv in cs.m_conversion)
                        if (cv != null && IsFood(cv.m_to))
                        {
                            Biome b = Biomes.OfItem(cv.m_to);
                            if (b == Biome.Bilinmiyor) b = Biomes.OfItem(cv.m_from);   // ürünün biyomu yoksa çiğ malzemeninki
                            Add(b, cv.m_to, seen);
                        }
                }

            // Recipes run after station outputs, so dishes already added from a conversion are
            // skipped here.
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r != null && r.m_enabled && r.m_item != null && IsFood(r.m_item))
                    Add(Biomes.OfItem(r.m_item), r.m_item, seen);

            // Logs one line per biome listing its dish prefab names.
            var sb = new StringBuilder("[ChefsKiss] Yemek kataloğu (işlenmiş yemekler): ");
            foreach (var kv in _byBiome)
            {
                sb.Append("\n  ").Append(Biomes.Name(kv.Key)).Append(": ");
                foreach (var d in kv.Value) sb.Append(d.gameObject.name).Append(' ');
            }
            Log.Info(sb.ToString());
        }
    }
}
