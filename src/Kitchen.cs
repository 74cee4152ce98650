/*
 * Chooses which cooking features and which knife to use from what is around the station and what
 * the player knows. Extensions collects the prefab names of the station's extensions, and Has
 * matches keywords against them. UseButcherTable and ShowSpiceRack turn those names into feature
 * flags, and both are forced true when the master switch is off. Knife picks a forced knife from
 * config, otherwise the best knife the player knows, and logs a choice only when it changes.
 * GetKnifePose and SetKnifePose give the knife rotation, with per-session overrides taking
 * priority over built-in defaults.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    // Kazanın içindeki eklentiyi prefab adından tanıyoruz.
    internal static class Kitchen
    {
        // İpucunun hangi bıçağı gösterdiğini bir kez anlat, sonra sus.
        private static string _lastKnifeLog;

        private const int  DefaultKnifeTurn = 0;
        private const bool DefaultKnifeEdgeFlip = true;

        // Ana şalter.
        public static bool On => Plugin.KitchenGrows == null || Plugin.KitchenGrows.Value;

        // m_attachedExtensions her zaman dolmuyor.
        // O zaman üstte fiziksel olarak duran eklentileri tarıyoruz.
        public static HashSet<string> Extensions(CraftingStation station)
        {
            var set = new HashSet<string>();
            if (station == null) return set;

            try
            {
                // The private field is read through Harmony's Traverse. Any exception is
                // swallowed, so a failure simply leaves the set empty and triggers the scene scan
                // below.
                var field = Traverse.Create(station).Field("m_attachedExtensions");
                if (field.FieldExists())
                {
                    var list = field.GetValue<List<StationExtension>>();
                    if (list != null)
                        foreach (var e in list)
                            if (e != null) set.Add(Studio.PrefabName(e.gameObject));
                }
            }
            catch { }

            // The scene scan runs only when the first pass found nothing. It matches on station
            // name, not instance, so any extension in range that belongs to a station with the
            // same m_name counts.
            if (set.Count == 0)
            {
                foreach (var e in Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
                {
                    if (e == null || e.m_craftingStation == null) continue;
                    if (e.m_craftingStation.m_name != station.m_name) continue;
                    // The distance limit is each extension's own m_maxStationDistance.
                    if (Vector3.Distance(e.transform.position, station.transform.position) > e.m_maxStationDistance) continue;
                    set.Add(Studio.PrefabName(e.gameObject));
                }
            }

            Log.Info("[ChefsKiss] Mutfak: kazana bağlı eklentiler: " +
                     (set.Count == 0 ? "(yok)" : string.Join(", ", set)));
            return set;
        }

        /// <summary>
        /// Only the extension names are lowercased, so callers must pass the keyword in lowercase.
        /// The match is by substring, so "butcher" matches any name that contains it.
        /// </summary>
        public static bool Has(HashSet<string> exts, string keyword)
        {
            if (exts == null) return false;
            foreach (var e in exts)
                if (e.ToLowerInvariant().Contains(keyword)) return true;
            return false;
        }

        /// <summary>
        /// When the master switch is off this returns true whatever extensions are present, which
        /// enables the feature everywhere.
        /// </summary>
        public static bool UseButcherTable(HashSet<string> exts)
            => !On || Has(exts, "butcher");

        public static bool ShowSpiceRack(HashSet<string> exts)
            => !On || Has(exts, "spice");

        // ----- Bıçak ipucu ----------------------------------------------

        private static readonly string[] Knives =
            { "KnifeFlint", "KnifeCopper", "KnifeButcher", "KnifeSilver", "KnifeBlackMetal" };

        public static GameObject Knife()
        {
            // A non-empty forced knife wins over all other logic. If it cannot be found, a warning
            // is logged and the normal choice follows.
            var forced = Plugin.ForcedKnife?.Value ?? "";
            if (!string.IsNullOrEmpty(forced))
            {
                var f = Studio.FindItemPrefab(forced.Trim(), null);
                if (f != null) return LogKnife(f, "Deneme/Bicak");
                Jotunn.Logger.LogWarning("[ChefsKiss] Deneme/Bicak: '" + forced + "' bulunamadı, otomatik seçiliyor");
            }

            // With the master switch off, the game's default knife is used and the player's
            // knowledge is not checked.
            if (!On) return MeatChopStep.FindDefaultKnife();

            var player = Player.m_localPlayer;
            var best = (GameObject)null;
            foreach (var n in Knives)
            {
                var p = Studio.FindItemPrefab(n, null);
                if (p == null) continue;
                // The first knife found is kept as a fallback even if unknown. Every later known
                // knife replaces it, so the last known one in list order wins; knowing Flint and
                // Silver picks KnifeSilver, and knowing none picks the first prefab that exists.
                if (best == null) best = p;
                if (Knows(player, p)) best = p;       // listede ileri gittikçe iyileşiyor
            }

            if (best != null) return LogKnife(best, "bilinen tariflere göre");
            return MeatChopStep.FindDefaultKnife();
        }

        private static GameObject LogKnife(GameObject knife, string why)
        {
            // Repeated calls that return the same knife name log nothing.
            if (_lastKnifeLog != knife.name)
            {
                _lastKnifeLog = knife.name;
                Log.Info("[ChefsKiss] Mutfak: bıçak " + knife.name + " (" + why + ")");
            }
            return knife;
        }

        private static bool Knows(Player player, GameObject prefab)
        {
            if (player == null || prefab == null) return false;
            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return false;

            string name = itemDrop.m_itemData.m_shared.m_name;
            // A knife counts as known if its recipe is known or one is already in the inventory.
            return player.IsRecipeKnown(name) || player.GetInventory().HaveItem(name, true);
        }

        private static readonly HashSet<string> ReversedKnives = new HashSet<string>
        {
            "KnifeButcher",
        };

        // ----- Bu seansta ölçülen poz (opsiyonel, kalıcı değil) ----------
        private static readonly Dictionary<string, KeyValuePair<int, bool>> SessionPoses
            = new Dictionary<string, KeyValuePair<int, bool>>();

        /// <summary>
        /// Defaults are turn 0 with edge flip on. A session pose always overrides them. Otherwise a
        /// reversed knife gets its turn shifted by 180 and its flip inverted, so KnifeButcher
        /// yields (180, false).
        /// </summary>
        public static void GetKnifePose(string knife, out int turn, out bool edgeFlip)
        {
            turn     = DefaultKnifeTurn;
            edgeFlip = DefaultKnifeEdgeFlip;

            if (string.IsNullOrEmpty(knife)) return;

            if (SessionPoses.TryGetValue(knife, out var test))
            {
                turn     = test.Key;
                edgeFlip = test.Value;
                return;
            }

            if (ReversedKnives.Contains(knife))
            {
                turn     = (turn + 180) % 360;
                edgeFlip = !edgeFlip;
            }
        }

        // Geçerli yalnızca bu seans.
        public static void SetKnifePose(string knife, int turn, bool edgeFlip)
        {
            if (string.IsNullOrEmpty(knife)) return;
            // Existing entries are overwritten. The dictionary is static and never saved, so poses
            // last only while the process runs.
            SessionPoses[knife] = new KeyValuePair<int, bool>(turn, edgeFlip);
        }
    }
}
