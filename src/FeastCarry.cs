/*
 * Lets a built feast be taken down and rebuilt elsewhere while keeping its remaining portion count
 * and Chef's Kiss flag. When a feast placed this way is deconstructed, the vanilla drop is
 * replaced by one resource item whose custom data holds the portions and the kiss flag. Placing a
 * piece records a short-lived snapshot of carried feast items in the inventory. TryApply compares
 * that snapshot with the current inventory to find the item that was spent, then writes its
 * portions into the new piece's ZDO, which a Start prefix copies into m_eatStacks. Hover and
 * tooltip postfixes add portion and bonus lines, and the stacking patches keep carried items in
 * their own slots so their data never merges into another stack.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// İnşa edilmiş bir ziyafeti (Feast) yok etmeden sırt çantasıyla taşı, başka
    /// bir yere kur. Birkaç porsiyon yemiş ziyafetin kalan porsiyonunu da taşır.
    /// Yalnızca ziyafetlere uygulanır; "CookingQTE_feastn" anahtarı taşınarak
    /// kurulmuş ziyafetin ZDO'sunda porsiyonu tutar.
    /// </summary>
    public static class FeastCarry
    {
        /// <summary>
        /// A ZDO key that is non-zero only on feasts placed from a carried item; DropPatch treats
        /// any feast without it as vanilla.
        /// </summary>
        internal const string KeyPlaced = "CookingQTE_feastn";
        // Taşınan item'ın customData'sında porsiyon sayısını tutan anahtar.
        private const string DataStacks = "CookingQTE_feast_stacks";

        /// <summary>
        /// An item counts as carried only if its custom data has the portion key, whatever the
        /// value; a null item or null dictionary gives false.
        /// </summary>
        public static bool IsCarried(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(DataStacks);
        }
        public static int CarriedStacks(ItemDrop.ItemData item)
        {
            string s; int n;
            // Returns 0 for non-carried items and for unparsable values, so callers treat 0 or
            // less as "not a carried feast".
            if (!IsCarried(item) || !item.m_customData.TryGetValue(DataStacks, out s) || !int.TryParse(s, out n)) return 0;
            return n;
        }

        // Prefab'daki varsayılan kapasite (vanilla 10): "tam" eşiğini bilmek için.
        internal static int DefaultStacks(Feast feast)
        {
            // Reads m_eatStacks from the registered prefab rather than the instance, because
            // ApplyMax may already have overwritten the instance's field.
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Studio.PrefabName(feast.gameObject)) : null;
                var pf = prefab != null ? prefab.GetComponent<Feast>() : null;
                if (pf != null) return Traverse.Create(pf).Field("m_eatStacks").GetValue<int>();
            }
            catch { }
            // Reached when there is no scene, no prefab, no Feast component or a reflection error.
            return 10;
        }
        // Kaydedilmiş porsiyonu ziyafetin m_eatStacks alanına yaz.
        internal static void ApplyMax(Feast feast, int stacks)
        {
            // A stored value of 0, for example from GetInt's default in StartMaxPatch, leaves the
            // prefab's capacity untouched.
            if (feast == null || stacks <= 0) return;
            try { Traverse.Create(feast).Field("m_eatStacks").SetValue(stacks); } catch { }
        }

        /// <summary>
        /// Takes the first requirement that has an item; that item is what gets snapshotted on
        /// placement and dropped on deconstruction.
        /// </summary>
        private static Piece.Requirement FeastItemReq(Piece piece)
        {
            if (piece == null || piece.m_resources == null) return null;
            foreach (var r in piece.m_resources)
                if (r != null && r.m_resItem != null) return r;
            return null;
        }

        // Taşınan ziyafeti inşa edilmiş bir yere uygula.
        internal static bool TryApply(Feast feast, ZDO zdo)
        {
            // Yalnız yakın zamanda alınmış bir snapshot geçerlidir.
            if (_snap.Count == 0 || Time.time - _snapTime > SnapshotLife) return false;
            // The snapshot only covers the local player's inventory, so only the local player can
            // apply it.
            var p = Player.m_localPlayer;
            if (p == null) return false;
            var cur = p.GetInventory().GetAllItems();
            for (int i = 0; i < _snap.Count; i++)
            {
                var it = _snap[i].Key;
                // A carried item that vanished or lost stack since the snapshot is taken as the
                // one spent on this placement; for example, snapshot stack 1 and the item now
                // absent, with portions "7", gives kept 7.
                if (!cur.Contains(it) || it.m_stack < _snap[i].Value)
                {
                    int kept = CarriedStacks(it);
                    if (kept > 0)
                    {
                        bool kiss = it.m_customData.ContainsKey(DataKiss);
                        // The portion count goes into both s_value and KeyPlaced, so the piece is
                        // marked as carried and DropPatch later reads the live count.
                        zdo.Set(ZDOVars.s_value, kept, false);
                        zdo.Set(KeyPlaced, kept);
                        if (kiss) zdo.Set("CookingQTE_kiss", 1);
                        ApplyMax(feast, kept);
                        // Clearing stops the same snapshot from being applied to a second piece.
                        _snap.Clear();
                        Log.Info("[ChefsKiss] Taşınan ziyafet kondu: porsiyon " + kept + (kiss ? " (Chef's Kiss)" : ""));
                        return true;
                    }
                }
            }
            // No changed carried item means an ordinary build; the snapshot is dropped in any
            // case.
            _snap.Clear();
            return false;
        }
        /// <summary>
        /// Filled by PlacePatch and read once by TryApply; each entry pairs an inventory item with
        /// its stack count at snapshot time.
        /// </summary>
        private static readonly List<KeyValuePair<ItemDrop.ItemData, int>> _snap = new List<KeyValuePair<ItemDrop.ItemData, int>>();
        /// <summary>
        /// The initial value makes any snapshot check before the first placement fail the age test.
        /// </summary>
        private static float _snapTime = -100f;
        /// <summary>
        /// Seconds a snapshot stays valid after PlacePiece.
        /// </summary>
        private const float SnapshotLife = 3f;
        // Chef's Kiss taşınırken porsiyon state'iyle birlikte yapışır.
        private const string DataKiss = "CookingQTE_feast_kiss";

        // ---------------------------------------------------------------
        // Kaydedilmiş porsiyon Start'tan ÖNCE m_eatStacks'e verilir.
        // ---------------------------------------------------------------
        [HarmonyPatch(typeof(Feast), "Start")]
        private static class StartMaxPatch
        {
            static void Prefix(Feast __instance)
            {
                try
                {
                    var nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) return;
                    // A feast with no saved key reads 0, which ApplyMax ignores.
                    ApplyMax(__instance, nv.GetZDO().GetInt(KeyPlaced, 0));
                }
                catch { }
            }
        }

        // ---------------------------------------------------------------
        // m_foodItem yoksa hover metni boş kalır; Chef's Kiss ziyafetlerine
        // bonus satırı eklenir.
        // ---------------------------------------------------------------
        [HarmonyPatch(typeof(Feast), "GetHoverText")]
        private static class HoverPatch
        {
            /// <summary>
            /// Returning false skips the original method, so a feast without m_foodItem shows an
            /// empty text instead of running vanilla code.
            /// </summary>
            static bool Prefix(Feast __instance, ref string __result)
            {
                try
                {
                    // Any exception also falls back to vanilla.
                    if (__instance != null && __instance.m_foodItem != null) return true; // yol vanilla
                    __result = "";
                    return false;
                }
                catch { return true; }
            }
            /// <summary>
            /// Harmony runs this postfix even when the prefix skipped the original, so the bonus
            /// line can follow an empty result.
            /// </summary>
            static void Postfix(Feast __instance, ref string __result)
            {
                try
                {
                    var nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt("CookingQTE_kiss", 0) == 0) return;
                    var desc = FeastMode.BonusDesc(Studio.PrefabName(__instance.gameObject));
                    if (desc != null) __result = __result + "\n" + FeastMode.BonusLine(desc);
                }
                catch { }
            }
        }

        // ---------------------------------------------------------------
        // Porsiyon tooltip'i: taşınan ziyafetin tooltip'ine porsiyon satırı
        // ve varsa Chef's Kiss bonusu eklenir.
        // ---------------------------------------------------------------
        [HarmonyPatch]
        private static class TooltipPatch
        {
            /// <summary>
            /// Patches the first static GetTooltip declared on ItemData; null is returned if none
            /// is found.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod()
            {
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
                    if (m.Name == "GetTooltip" && m.IsStatic) return m;
                return null;
            }
            /// <summary>
            /// Harmony binds item by parameter name, so the target method must have a parameter
            /// called item.
            /// </summary>
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    int n = CarriedStacks(item);
                    if (n <= 0) return;
                    // Non-carried items and items with 0 portions return early and keep the
                    // vanilla tooltip.
                    __result = __result + L.T("feastcarry.portions", n) + "</color>";
                    if (item.m_customData.ContainsKey(DataKiss))
                    {
                        var desc = FeastMode.BonusDesc(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
                        if (desc != null) __result = __result + "\n" + FeastMode.BonusLine(desc);
                    }
                }
                catch { }
            }
        }

        // Taşınarak kurulmuş ziyafet sökülünce DropResources atlanır; yerine
        // porsiyonu (ve Chef's Kiss'i) tutan tek bir item düşer.
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static class DropPatch
        {
            static bool Prefix(Piece __instance)
            {
                try
                {
                    var feast = __instance.GetComponent<Feast>();
                    if (feast == null) return true;
                    var nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) return true;
                    var zdo = nv.GetZDO();
                    // A feast built from raw materials has no key, so its resources drop normally.
                    int kept = zdo.GetInt(KeyPlaced, 0);
                    if (kept <= 0) return true; // taşınarak kurulmamış ziyafet — vanilla
                    int stacks = zdo.GetInt(ZDOVars.s_value, -1);
                    // Portions eaten since placement are left out: the carried item holds what
                    // s_value has left; without a live count the vanilla drop is used.
                    if (stacks <= 0) return true; // robustness — vanilla
                    bool kiss = zdo.GetInt("CookingQTE_kiss", 0) != 0;
                    int def = DefaultStacks(feast);
                    // A kiss-less feast at full default capacity, for example 10 of 10, gives back
                    // its normal resources, since a carried item would add nothing.
                    if (stacks == def && !kiss) return true;
                    var req = FeastItemReq(__instance);
                    if (req == null) return true;
                    // The resource's item data is cloned and given a fresh dictionary, so the
                    // prefab's shared data is never written to.
                    var data = req.m_resItem.m_itemData.Clone();
                    data.m_stack = 1;
                    data.m_dropPrefab = req.m_resItem.gameObject;
                    data.m_customData = new Dictionary<string, string>();
                    data.m_customData[DataStacks] = stacks.ToString();
                    if (kiss) data.m_customData[DataKiss] = "1";
                    // Drops half a unit above the piece.
                    ItemDrop.DropItem(data, 1, __instance.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    Log.Info("[ChefsKiss] Ziyafet taşındı: " + req.m_resItem.name + " " + stacks + "/" + def + (kiss ? " (Chef's Kiss)" : ""));
                    return false; // vanilla düşürme atlanır; state düşen item'a taşındı
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet taşınamadı, vanilla: " + e.Message);
                    return true; // vanilla: ham geri dön
                }
            }
        }

        // Snapshot [PlacePiece prefix]: yerleştirmeden önce envanterdeki
        // taşınan ziyafet item'ları ve stack sayıları kaydedilir.
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacePatch
        {
            /// <summary>
            /// Runs before vanilla placement, so the spent item is still in the inventory when the
            /// snapshot is taken.
            /// </summary>
            static void Prefix(Player __instance, Piece piece)
            {
                try
                {
                    // Cleared first, so a non-feast placement or an early return leaves no stale
                    // snapshot for TryApply.
                    _snap.Clear();
                    if (__instance != Player.m_localPlayer || piece == null || piece.GetComponent<Feast>() == null) return;
                    var req = FeastItemReq(piece);
                    if (req == null) return;
                    var name = req.m_resItem.m_itemData.m_shared.m_name;
                    // Matches on the shared display name of the feast's first requirement and
                    // takes only carried items.
                    foreach (var it in __instance.GetInventory().GetAllItems())
                        if (it != null && it.m_shared != null && it.m_shared.m_name == name && IsCarried(it))
                            _snap.Add(new KeyValuePair<ItemDrop.ItemData, int>(it, it.m_stack));
                    // The time is set only when the feast checks pass, though the list may be
                    // empty.
                    _snapTime = Time.time;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet yerleştirme notu: " + e.Message);
                }
            }
        }

        // ---------------------------------------------------------------
        // Taşınan ziyafetin slot davranışı: taşınan item'lar başka
        // item'larla üst üste stacklenmez.
        // ---------------------------------------------------------------
        private static bool _incomingCarried;

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class AddPatch
        {
            // This flag is shared with StackPatch for one AddItem call and reset in the postfix;
            // it assumes FindFreeStackItem runs inside that call.
            static void Prefix(ItemDrop.ItemData item) { _incomingCarried = IsCarried(item); }
            static void Postfix() { _incomingCarried = false; }
        }

        [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
        private static class StackPatch
        {
            static void Postfix(Inventory __instance, ref ItemDrop.ItemData __result)
            {
                try
                {
                    if (__result == null) return;
                    // A carried item being added never joins an existing stack, so it lands in its
                    // own slot with its data intact.
                    if (_incomingCarried) { __result = null; return; } // aday kapısı kapalı: taşınan item stack için asla seçilmez
                    if (!IsCarried(__result)) return;
                    // Aday taşınan bir item ise yerine taşınmamış, aynı türden ve
                    // dolmamış bir stack aranır.
                    var merged = __result;
                    // If no other stack matches, null sends the incoming item to a new slot rather
                    // than into the carried one.
                    __result = null;
                    // A replacement must be a different, non-carried stack with the same name,
                    // quality and world level, and room below its max stack size.
                    foreach (var it in __instance.GetAllItems())
                        if (it != merged && !IsCarried(it) && it.m_shared.m_name == merged.m_shared.m_name
                            && it.m_quality == merged.m_quality && it.m_worldLevel == merged.m_worldLevel
                            && it.m_stack < it.m_shared.m_maxStackSize) { __result = it; return; }
                }
                catch { }
            }
        }
    }
}
