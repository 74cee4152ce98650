/*
 * Finds which region an item comes from by its prefab name in a fixed table, and for items missing
 * from the table searches the recipes in ObjectDB that produce the item and combines the regions
 * of their ingredients, going at most three levels deep. Later merges two results by ignoring
 * Bilinmiyor and otherwise keeping the greater enum value. OfRecipe folds ingredient regions the
 * same way. Tier and BeyondPlains sort a region into groups by comparing it with KaraOrman and
 * Ova.
 */
using System.Collections.Generic;

namespace CookingQTE
{
    // Malzemelerin geldiği bölgeyi prefab adından bulur; tabloda olmayan eşyalar için
    // onu üreten tariflerin malzemelerine bakılır.
    internal static class Biomes
    {
        public static string Name(Biome b) => L.BiomeName(b);

        /// <summary>
        /// Enum order decides the group: every value up to and including KaraOrman gives Kolay,
        /// later values up to Ova give Orta, and all others give Zor.
        /// </summary>
        public static ChefTier Tier(Biome b)
        {
            if (b <= Biome.KaraOrman) return ChefTier.Kolay;
            if (b <= Biome.Ova) return ChefTier.Orta;
            return ChefTier.Zor;
        }

        // only verilmezse tarifin bütün malzemelerine bakılır; verilirse yalnız o satıra.
        // Birden fazla bölge çıkarsa en ileri olanı döner.
        public static Biome OfRecipe(Recipe recipe, Piece.Requirement only = null)
        {
            Biome found = Biome.Bilinmiyor;
            // A null recipe or a recipe with no resource list yields Bilinmiyor, which Later
            // treats as "no information" when this feeds other lookups.
            if (recipe == null || recipe.m_resources == null) return found;
            foreach (var r in recipe.m_resources)
            {
                if (r == null || r.m_resItem == null) continue;
                // This compares references, so only restricts the result when it is the very
                // Requirement object held in this recipe's list; an equal copy from elsewhere
                // matches nothing and the result is Bilinmiyor.
                if (only != null && r != only) continue;
                found = Later(found, OfItem(r.m_resItem));
            }
            return found;
        }

        /// <summary>
        /// Public lookups start at depth 0, so the recipe search below can add at most three
        /// levels.
        /// </summary>
        public static Biome OfItem(ItemDrop item) => OfItem(item, 0);

        /// <summary>
        /// Bilinmiyor is excluded explicitly, so an unresolved item never counts as beyond Ova,
        /// whatever its enum value is.
        /// </summary>
        public static bool BeyondPlains(Biome b) => b != Biome.Bilinmiyor && b > Biome.Ova;
        public static bool BeyondPlains(ItemDrop item) => BeyondPlains(OfItem(item));
        public static bool BeyondPlains(Recipe recipe) => BeyondPlains(OfRecipe(recipe));

        /// <summary>
        /// Checks only the direct table and never the recipe fallback, so an item resolved through
        /// recipes still returns false.
        /// </summary>
        public static bool InTable(ItemDrop item)
            => item != null && Table.ContainsKey(item.gameObject.name);

        private static Biome OfItem(ItemDrop item, int depth)
        {
            if (item == null) return Biome.Bilinmiyor;
            string name = item.gameObject.name;
            // A table hit returns before ObjectDB is touched, so listed items resolve even while
            // ObjectDB.instance is null.
            if (Table.TryGetValue(name, out var biome)) return biome;
            // The depth cap also ends cycles that the self-name check below misses, such as A made
            // from B and B made from A.
            if (depth >= 3 || ObjectDB.instance == null) return Biome.Bilinmiyor;
            // Tabloda yoksa: bu eşyayı üreten tariflerin malzemelerine bak (en fazla 3 kat).
            var found = Biome.Bilinmiyor;
            // Every recipe whose output has this prefab name is scanned, so an item with several
            // recipes takes the greatest region across all of them.
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.gameObject.name != name
                    || r.m_resources == null) continue;
                foreach (var q in r.m_resources)
                {
                    // Skips an ingredient with the same name as the output, so a recipe that
                    // consumes its own product does not recurse into itself.
                    if (q == null || q.m_resItem == null
                        || q.m_resItem.gameObject.name == name) continue;
                    found = Later(found, OfItem(q.m_resItem, depth + 1));
                }
            }
            return found;
        }

        /// <summary>
        /// Later(Bilinmiyor, x) gives x and Later(x, Bilinmiyor) gives x. For two known regions the
        /// greater enum value wins, so the result does not depend on the order in which ingredients
        /// are visited.
        /// </summary>
        private static Biome Later(Biome a, Biome b)
        {
            if (a == Biome.Bilinmiyor) return b;
            if (b == Biome.Bilinmiyor) return a;
            return b > a ? b : a;
        }

        // Prefab adına göre bölge tablosu.
        private static readonly Dictionary<string, Biome> Table = new Dictionary<string, Biome>
        {
            // Çayır
            {"RawMeat", Biome.Cayir}, {"CookedMeat", Biome.Cayir},
            {"DeerMeat", Biome.Cayir}, {"CookedDeerMeat", Biome.Cayir},
            {"NeckTail", Biome.Cayir}, {"NeckTailGrilled", Biome.Cayir},
            {"Raspberry", Biome.Cayir}, {"Honey", Biome.Cayir}, {"Dandelion", Biome.Cayir},
            {"Mushroom", Biome.Cayir}, {"FishRaw", Biome.Cayir}, {"FishCooked", Biome.Cayir},
            {"Fish1", Biome.Cayir},
            // Kara Orman
            {"Blueberries", Biome.KaraOrman},
            {"MushroomYellow", Biome.KaraOrman},
            {"Carrot", Biome.KaraOrman}, {"Thistle", Biome.KaraOrman},
            {"GreydwarfEye", Biome.KaraOrman},
            {"BjornMeat", Biome.KaraOrman}, {"CookedBjornMeat", Biome.KaraOrman},
            {"Fish2", Biome.KaraOrman}, {"Fish5", Biome.KaraOrman},
            // Bataklık
            {"Bloodbag", Biome.Bataklik}, {"Entrails", Biome.Bataklik},
            {"Turnip", Biome.Bataklik}, {"Ooze", Biome.Bataklik},
            // Okyanus
            {"SerpentMeat", Biome.Okyanus}, {"SerpentMeatCooked", Biome.Okyanus},
            {"Fish3", Biome.Okyanus}, {"Fish6", Biome.Okyanus}, {"Fish7", Biome.Okyanus},
            {"Fish8", Biome.Okyanus}, {"Fish12", Biome.Okyanus},
            // Dağlar
            {"WolfMeat", Biome.Dag}, {"CookedWolfMeat", Biome.Dag},
            {"Onion", Biome.Dag}, {"FreezeGland", Biome.Dag},
            {"Fish4_cave", Biome.Dag},
            // Ova
            {"Barley", Biome.Ova}, {"BarleyFlour", Biome.Ova},
            {"Cloudberry", Biome.Ova}, {"LoxMeat", Biome.Ova},
            {"CookedLoxMeat", Biome.Ova}, {"ChickenMeat", Biome.Ova},
            {"CookedChickenMeat", Biome.Ova}, {"ChickenEgg", Biome.Ova},
            {"BreadDough", Biome.Ova}, {"LoxPieUncooked", Biome.Ova},
            {"VikingCupcakeUncooked", Biome.Ova}, {"VikingCupcake", Biome.Ova},
            // Sisli Topraklar
            {"HareMeat", Biome.Sisli}, {"CookedHareMeat", Biome.Sisli},
            {"BugMeat", Biome.Sisli}, {"CookedBugMeat", Biome.Sisli},
            {"Sap", Biome.Sisli}, {"RoyalJelly", Biome.Sisli},
            {"GiantBloodSack", Biome.Sisli},
            {"MushroomJotunPuffs", Biome.Sisli}, {"MushroomMagecap", Biome.Sisli},
            {"Fish9", Biome.Sisli}, {"FishAnglerRaw", Biome.Sisli},
            {"FishAndBreadUncooked", Biome.Sisli},
            {"BloodClot", Biome.Sisli}, {"YggdrasilPorridge", Biome.Sisli},
            {"MisthareSupremeUncooked", Biome.Sisli},
            {"MeatPlatterUncooked", Biome.Sisli}, {"HoneyGlazedChickenUncooked", Biome.Sisli},
            {"MagicallyStuffedShroomUncooked", Biome.Sisli},
            // Kül Toprakları
            {"AsksvinMeat", Biome.Kul}, {"CookedAsksvinMeat", Biome.Kul},
            {"VoltureMeat", Biome.Kul}, {"CookedVoltureMeat", Biome.Kul},
            {"VoltureEgg", Biome.Kul},
            {"Fiddleheadfern", Biome.Kul}, {"Vineberry", Biome.Kul},
            {"MushroomSmokePuff", Biome.Kul},
            {"Fish11", Biome.Kul},
            {"PiquantPieUncooked", Biome.Kul}, {"RoastedCrustPieUncooked", Biome.Kul},
            // Derin Kuzey
            {"Fish10", Biome.DerinKuzey}, {"Kale", Biome.DerinKuzey},
            {"MooseMeat", Biome.DerinKuzey}, {"Poteitr", Biome.DerinKuzey},
            {"SealBlubber", Biome.DerinKuzey}, {"Lingonberry", Biome.DerinKuzey},
            {"Oat", Biome.DerinKuzey}, {"Ice", Biome.DerinKuzey},
            {"OatFlour", Biome.DerinKuzey}, {"OatMilk", Biome.DerinKuzey},
        };
    }
}
