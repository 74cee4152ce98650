/*
 * Replaces the crafting station's normal interaction with a cooking minigame when a key is held,
 * and counts and removes ingredients across the player's inventory and whatever else the game's
 * requirement checks reach. The Harmony prefix leaves the original Interact alone unless the
 * station is a minigame station, the key is held and the user is the local player. It then either
 * opens the guest view for an existing lobby, or checks busy state, distance, usability, fire and
 * known recipes before opening the host UI. IngredientSource always tries the plain inventory
 * first and only then asks Player.HaveRequirements or ConsumeResources through cached probe
 * recipes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    public static class CauldronInteractPatch
    {
        /// <summary>
        /// Returning true runs the original Interact; returning false skips it, with __result set
        /// to false.
        /// </summary>
        private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat,
            bool alt, ref bool __result)
        {
            // Repeat interactions always fall through to the original method.
            if (repeat) return true;
            if (!CauldronRecipes.IsMinigameStation(__instance)) return true;
            if (!Plugin.IsMinigameKeyHeld()) return true;
            if (!(user is Player player) || player != Player.m_localPlayer) return true;

            __result = false;
            // A lobby host at this station makes the player a guest, so the busy, usability, fire
            // and recipe checks below are skipped on that path.
            var host = FeastNet.LobbyHostAt(__instance);
            if (host != null)
            {
                if (!__instance.InUseDistance(player)) return false;
                CauldronUIController.ShowGuest(__instance, player, host);
                return false;
            }

            if (NetSync.TellIfBusy(__instance, player)) return false;

            if (!__instance.InUseDistance(player)) return false;
            if (!__instance.CheckUsable(player, true)) return false;

            // Prep tables need no fire; every other station needs FireBurning to be true.
            if (!CauldronRecipes.IsPrepTable(__instance) && !CookingEntry.FireBurning(__instance))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
                return false;
            }

            var known = CauldronRecipes.GetKnownRecipes(__instance, player);
            if (known.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, CauldronRecipes.IsPrepTable(__instance) ? L.T("station.don_t_know_any") : L.T("station.don_t_know_any_2"));
                return false;
            }

            CauldronUIController.Show(__instance, player, known);
            return false;
        }
    }

    public class CauldronStepDef
    {
        public string Label;
        public Sprite Icon;
        public bool IsFinishing;
        public ItemDrop Filling;
        public ItemDrop Result;
        public bool IsPie, IsPlate, IsLayer, IsStuff, IsAssemble, IsSkewer, IsWrap;
        public List<ItemDrop> Fillings;
        public ItemDrop Ingredient;
        public MechanicType? Mechanic;
    }

    public class CauldronRecipeEntry
    {
        public Recipe Recipe;
        public int RequiredLevel;
        public bool LevelOk;
        public bool HasIngredients;
        /// <summary>
        /// Both the level check and the ingredient check must pass.
        /// </summary>
        public bool CanCraft => LevelOk && HasIngredients;
    }

    /// <summary>
    /// Counts cooking ingredients in total: the player's inventory AND any
    /// mod-provided storage. Has() is checked against an inert probe recipe
    /// through Player.HaveRequirements, which goes through every installed
    /// inventory provider.
    /// </summary>
    public static class IngredientSource
    {
        /// <summary>
        /// Static, so Warn logs at most once for the life of the process, whichever caller fails
        /// first.
        /// </summary>
        private static bool _warned;

        public static int Count(Player player, string itemName)
        {
            // Counts the inventory only, unlike Has and Total.
            return player.GetInventory().CountItems(itemName, -1, true);
        }

        /// <summary>
        /// Ceiling for the doubling search in Total.
        /// </summary>
        private const int TotalSearchMax = 9999;

        // Requirement probes, made once per (prefab, amount).
        private static readonly Dictionary<string, Recipe> _probes = new Dictionary<string, Recipe>();

        /// <summary>
        /// The key joins the prefab name and the amount, so item "X" with amount 3 uses "X#3". A
        /// cached Recipe that Unity has destroyed compares equal to null and is rebuilt. m_amount
        /// is the output count; the probed quantity sits in the single requirement.
        /// </summary>
        private static Recipe Probe(ItemDrop item, int amount)
        {
            var key = item.gameObject.name + "#" + amount;
            if (_probes.TryGetValue(key, out var r) && r != null) return r;
            r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "CookingQTE_Probe_" + key;
            r.m_item = item;
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = amount } };
            _probes[key] = r;
            return r;
        }

        public static bool Has(Humanoid user, ItemDrop item, int amount)
        {
            if (user == null || item == null) return false;
            // Zero or negative amounts count as always available.
            if (amount <= 0) return true;
            if (user.GetInventory().CountItems(item.m_itemData.m_shared.m_name, -1, true) >= amount)
                return true;
            // A Humanoid that is not a Player is judged by inventory alone.
            if (!(user is Player player)) return false;
            try
            {
                return player.HaveRequirements(Probe(item, amount), false, 1, 1);
            }
            catch (System.Exception ex)
            {
                Warn("sayım", ex);
                return false;
            }
        }

        /// <summary>
        /// Scans down from cap, so with cap 5 and 3 available it tries 5, 4, then 3 and returns 3;
        /// each miss can call HaveRequirements.
        /// </summary>
        public static int MaxBatch(Player player, ItemDrop item, int cap)
        {
            if (player == null || item == null || cap <= 0) return 0;
            for (int s = cap; s >= 1; s--)
                if (Has(player, item, s)) return s;
            return 0;
        }

        public static int Available(Player player, ItemDrop item, int need)
        {
            if (player == null || item == null) return 0;
            int own = player.GetInventory()
                .CountItems(item.m_itemData.m_shared.m_name, -1, true);
            // Returns need, not the true total, when outside storage makes up the shortfall: own
            // 2, need 5 and Has true gives 5.
            if (own >= need) return own;
            if (!Has(player, item, need)) return own;
            return need;
        }

        public static int Total(Player player, ItemDrop item)
        {
            if (player == null || item == null) return 0;
            int own = player.GetInventory()
                .CountItems(item.m_itemData.m_shared.m_name, -1, true);
            try
            {
                // Doubles until a check fails, then bisects. With own 3 it checks 4, sets lo 4 and
                // hi 8, and if 8 passes but 16 fails it bisects between 8 and 16 to return the
                // largest amount that passes.
                if (!Has(player, item, own + 1)) return own;
                int lo = own + 1;
                int hi = lo * 2;
                while (hi < TotalSearchMax && Has(player, item, hi)) { lo = hi; hi *= 2; }
                // Doubling can overshoot the ceiling, so hi is clamped to 9999, which is then the
                // most Total can return.
                if (hi > TotalSearchMax) hi = TotalSearchMax;
                if (Has(player, item, hi)) return hi;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (Has(player, item, mid)) lo = mid; else hi = mid;
                }
                return lo;
            }
            catch { return own; }
        }

        // Removal: first directly from inventory, the rest through the game's
        // resource consumption, which also reaches storage providers.
        public static bool Take(Player player, ItemDrop item, int amount)
        {
            if (player == null || item == null) return false;
            var inv = player.GetInventory();
            string name = item.m_itemData.m_shared.m_name;
            // With enough in the inventory the whole amount is removed there; otherwise the whole
            // amount, not only the shortfall, goes to ConsumeResources.
            if (inv.CountItems(name, -1, true) >= amount)
            {
                inv.RemoveItem(name, amount, -1, true);
                return true;
            }
            try
            {
                player.ConsumeResources(Probe(item, amount).m_resources, qualityLevel: 1);
                // Reports success whenever ConsumeResources does not throw.
                return true;
            }
            catch (System.Exception ex)
            {
                Warn("düşme", ex);
                return false;
            }
        }

        private static void Warn(string what, System.Exception e)
        {
            if (_warned) return;
            _warned = true;
            Jotunn.Logger.LogWarning($"[ChefsKiss] Sandık uyumu ({what}) çalışmadı, sadece envanter kullanılacak: {e.Message}");
        }
    }
}
