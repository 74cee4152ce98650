/*
 * Lets a user assign, per ingredient of chosen recipes, which minigame prepares it, through
 * BepInEx config entries grouped in numbered recipe slots. Bind must run first: it decides the
 * slot count from the saved count and any filled slots still in the file, binds each slot, and
 * wires the add, delete and master toggles. Adding and deleting go through self-unticking bool
 * entries, and _busy stops the untick from re-entering the handler. Visibility in the
 * configuration manager follows the master toggle through the tags kept per slot. At runtime
 * Defines and TryGet read the slot values to pick an ingredient's mechanic.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    internal static class RecipeManager
    {
        private const int ChoiceColumns = 4;
        /// <summary>
        /// Holds the one minigame entry whose choice grid is expanded, so opening one closes any
        /// other.
        /// </summary>
        private static ConfigEntryBase _openChoice;          // hangi minigame çekmecesi açık

        private const string Section = "9 - Experimental";
        private const int PerRecipe = 5; // satır/tarif

        private static ConfigFile _cfg;
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<int> _count;
        private static ConfigEntry<bool> _add;
        /// <summary>
        /// Kept so UpdateVisibility can update the add entry's tag together with the slot tags.
        /// </summary>
        private static object _addTag;
        /// <summary>
        /// Setting an entry's Value inside its own SettingChanged handler fires the handler again;
        /// this flag makes the nested call return at once.
        /// </summary>
        private static bool _busy;

        /// <summary>
        /// Slot s gets order 800 - 10·s for its recipe entry and one less for its lines and delete
        /// box, keeping each block below the one before it.
        /// </summary>
        private const int SlotOrderTop = 800;
        private const int SlotOrderStep = 10;
        /// <summary>
        /// Far below every slot's order value, which keeps the add entry after all recipe blocks.
        /// </summary>
        private const int AddOrder = -2147483647;

        private class Slot               // bir tarif bloğu: tarif adı + 5 (malzeme→minigame) çifti + sil
        {
            public ConfigEntry<string> Recipe;
            public readonly ConfigEntry<string>[] Item = new ConfigEntry<string>[PerRecipe];
            public readonly ConfigEntry<string>[] Mech = new ConfigEntry<string>[PerRecipe];
            public ConfigEntry<bool> Delete;
            public readonly System.Collections.Generic.List<object> Tags = new System.Collections.Generic.List<object>();
        }
        private static readonly List<Slot> _slots = new List<Slot>();
        private static readonly string[] F1Guids = { "_shudnal.ConfigurationManager", "com.bepis.bepinex.configurationmanager" };

        public static void Bind(ConfigFile cfg)
        {
            _cfg = cfg;
            _slots.Clear();
            _on = cfg.Bind(Section, "RecipeMechanics", false, new ConfigDescription(
                "EXPERIMENTAL. Turn on to show the recipe slots: choose which minigame each " +
                "ingredient of a (modded) recipe uses. Off: the slots are hidden and change nothing.", null, Plugin.CmTag(false, null, 1000)));

            _count = cfg.Bind(Section, "RecipeCount", 1, new ConfigDescription(
                "Internal: how many recipe slots exist. Use AddAnotherRecipe and each recipe's Delete instead.", null,
                Plugin.CmTag(false, false, null)));

            // Slot entries not yet bound sit among the file's orphaned entries, so a filled
            // Recipe3_ block with RecipeCount at 1 still yields n = 3 and keeps its values.
            int n = Math.Max(1, Math.Max(_count.Value, SavedSlotsInFile(cfg)));
            for (int i = 0; i < n; i++) _slots.Add(BindSlot(i));

            if (_count.Value != n) _count.Value = n;
            // Runs after the n slots are bound, so only higher-numbered and therefore empty
            // leftovers are still orphaned.
            DropOldEmptySlots(cfg, n);

            _addTag = Plugin.CmTag(false, false, AddOrder);
            _add = cfg.Bind(Section, "AddAnotherRecipe", false, new ConfigDescription(
                "Tick to add one more recipe. It unticks itself.", null, _addTag));
            _add.SettingChanged += (o, e) => AddAnother();

            _on.SettingChanged += (o, e) => UpdateVisibility();
            // No refresh here, since the configuration manager's list is presumably built later;
            // later toggles do refresh it.
            UpdateVisibility(false);
        }

        private static Slot BindSlot(int s)
        {
            var slot = new Slot();

            int top = SlotOrderTop - s * SlotOrderStep; // tarif bloğu her zaman bir önceki tarif bloğunun hemen altında
            string p = "Recipe" + (s + 1) + "_";

            slot.Recipe = _cfg.Bind(Section, p + "0_RecipeID", "", new ConfigDescription(
                "Recipe " + (s + 1) + ": the dish's prefab name (e.g. FishWraps) or the recipe name (e.g. Recipe_FishWraps). Empty = slot off.", null, Tag(slot, top)));

            for (int i = 0; i < PerRecipe; i++)
            {
                string q = p + (i + 1) + "_";
                slot.Item[i] = _cfg.Bind(Section, q + "Ingredient", "", new ConfigDescription(
                    "Recipe " + (s + 1) + ", line " + (i + 1) + ": the ingredient's prefab name (e.g. Carrot). Empty = line off.", null, Tag(slot, top - 1)));
                slot.Mech[i] = _cfg.Bind(Section, q + "Minigame", "None", new ConfigDescription(
                    "Recipe " + (s + 1) + ", line " + (i + 1) + ": which minigame prepares this ingredient. None = don't change. " +
                    "Chop, Smash, Pour (like honey), Conveyor, Knead, Flour, FishClean, Peel (skin/shell), MushroomClean, EggCrack, Grind (grain), Bar (simple bar). If the model doesn't fit (e.g. fish cleaning on a non-fish), that step falls back to the bar.", new AcceptableValueList<string>(ChoiceList), ChoiceTag(slot, top - 1)));
            }

            slot.Delete = _cfg.Bind(Section, p + "9_Delete", false, new ConfigDescription(
                "Tick to delete recipe " + (s + 1) + ". The recipes below it move up. It unticks itself.", null, Tag(slot, top - 1)));
            // The lambda captures the Slot object rather than its index, so DeleteSlot looks up
            // the current position after earlier deletions.
            slot.Delete.SettingChanged += (o, e) => DeleteSlot(slot);

            return slot;
        }

        private static object Tag(Slot slot, int order)
        {
            // New entries take the master toggle's current value, so a slot added while it is on
            // starts out shown.
            object tag = Plugin.CmTag(false, _on != null && _on.Value, order);
            if (tag != null) slot.Tags.Add(tag);
            return tag;
        }

        private static object ChoiceTag(Slot slot, int order)
        {
            object tag = Tag(slot, order);
            Plugin.SetTag(tag, "CustomDrawer", (System.Action<ConfigEntryBase>)DrawChoice);
            return tag;
        }

        private static void DrawChoice(ConfigEntryBase entry)
        {
            // Any other entry type is left undrawn.
            if (!(entry is ConfigEntry<string> setting)) return;
            GUILayout.BeginVertical();

            // Read before the button, so a click that opens the grid shows it from the next frame
            // on.
            bool open = ReferenceEquals(_openChoice, entry);
            if (GUILayout.Button(setting.Value, GUILayout.ExpandWidth(true)))
                _openChoice = open ? null : entry;

            if (open)
            {
                // A value missing from ChoiceList gives -1, leaving no cell selected until the
                // user picks one.
                int cur = Array.IndexOf(ChoiceList, setting.Value);
                int nv = GUILayout.SelectionGrid(cur, ChoiceList, ChoiceColumns, GUILayout.ExpandWidth(true));
                if (nv != cur && nv >= 0 && nv < ChoiceList.Length)
                {
                    setting.Value = ChoiceList[nv];
                    _openChoice = null;
                }
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Returns the highest slot number among orphaned section keys that hold a real value, or 0
        /// when there are none or the reflection fails.
        /// </summary>
        private static int SavedSlotsInFile(ConfigFile cfg)
        {
            int count = 0;
            try
            {
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var orphans = prop != null ? prop.GetValue(cfg, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string> : null;
                if (orphans == null) return 0;
                foreach (var kvp in orphans)
                {
                    // Empty, "None" and "false" are the defaults of slot entries, so a slot
                    // holding only defaults does not raise the count.
                    if (kvp.Key.Section != Section || !kvp.Key.Key.StartsWith("Recipe") || string.IsNullOrEmpty(kvp.Value)
                        || kvp.Value == "None" || kvp.Value == "false") continue;
                    // Strips "Recipe", so "Recipe12_3_Minigame" gives "12" before the first
                    // underscore; "RecipeCount" and "RecipeMechanics" have no underscore and are
                    // skipped.
                    string rest = kvp.Key.Key.Substring(6);
                    int us = rest.IndexOf('_');
                    if (us <= 0 || !int.TryParse(rest.Substring(0, us), out int n)) continue;
                    if (n > count) count = n;
                }
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Deletes orphaned slot keys numbered above n, plus the RecipeSlotsShown key, saving only
        /// when something was removed.
        /// </summary>
        private static void DropOldEmptySlots(ConfigFile cfg, int n)
        {
            try
            {
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var orphans = prop != null ? prop.GetValue(cfg, null) as Dictionary<ConfigDefinition, string> : null;
                if (orphans == null) return;

                var dele = new List<ConfigDefinition>();
                foreach (var kvp in orphans)
                {
                    if (kvp.Key.Section != Section) continue;
                    if (kvp.Key.Key == "RecipeSlotsShown") { dele.Add(kvp.Key); continue; }
                    if (!kvp.Key.Key.StartsWith("Recipe")) continue;

                    string rest = kvp.Key.Key.Substring(6); // "#_RecipeID" veya "#_#_..."
                    int un = rest.IndexOf('_');
                    if (un <= 0 || !int.TryParse(rest.Substring(0, un), out int order)) continue;
                    if (order > n) dele.Add(kvp.Key);
                }
                foreach (var k in dele) orphans.Remove(k);

                if (dele.Count > 0) cfg.Save();
            }
            catch { }
        }

        private static void UpdateVisibility() => UpdateVisibility(true);

        private static void UpdateVisibility(bool refresh)
        {
            bool on = _on != null && _on.Value;

            foreach (var b in _slots)
                foreach (object t in b.Tags) Plugin.SetTag(t, "Browsable", on);
            Plugin.SetTag(_addTag, "Browsable", on);

            if (refresh) RefreshF1();
        }

        /// <summary>
        /// Looks up each listed configuration manager by GUID and calls its BuildSettingList so
        /// changed Browsable flags show at once; a missing plugin is skipped and any failure is
        /// logged per GUID.
        /// </summary>
        private static void RefreshF1()
        {
            foreach (string g in F1Guids)
            {
                try
                {
                    if (!Chainloader.PluginInfos.TryGetValue(g, out var info) || info == null || info.Instance == null) continue;
                    var m = info.Instance.GetType().GetMethod("BuildSettingList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    m?.Invoke(info.Instance, null);
                }
                catch (Exception e) { Log.Info("[ChefsKiss] F1 listesi yenilenemedi (" + g + "): " + e.Message); }
            }
        }

        private static void AddAnother()
        {
            // Returns both while busy and on the unticking change, which fires SettingChanged with
            // Value false.
            if (_busy || _add == null || !_add.Value) return;
            _busy = true;
            try
            {
                _add.Value = false;
                // The new index equals the current count, so with three slots this binds the
                // Recipe4_ keys.
                _slots.Add(BindSlot(_slots.Count));
                _count.Value = _slots.Count;
                Jotunn.Logger.LogInfo("[ChefsKiss] Tarif yöneticisi: tarif eklendi (toplam " + _slots.Count + ")");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Tarif eklenemedi: " + e.Message); }
            finally { _busy = false; }
            UpdateVisibility();
        }

        private static void DeleteSlot(Slot slot)
        {
            // A ticked Delete box is unticked below, which re-fires this handler; the Value check
            // ends that nested call.
            if (_busy || slot == null || slot.Delete == null || !slot.Delete.Value) return;
            _busy = true;
            try
            {
                slot.Delete.Value = false;

                int idx = _slots.IndexOf(slot);
                if (idx < 0) return;

                // Gerisindekiler bir blok yukarı kaymış gibi görünsün: değerleri bir önceki bloğa kopyala.
                for (int i = idx; i < _slots.Count - 1; i++) CopySlot(_slots[i + 1], _slots[i]);
                Slot last = _slots[_slots.Count - 1];

                // A lone slot is cleared instead of removed, so at least one block always stays.
                if (_slots.Count == 1)
                {
                    ClearSlot(last); // en az bir tarif kalır
                }
                else if (RemoveSlot(last))
                {
                    _slots.RemoveAt(_slots.Count - 1);
                }
                else
                {
                    // When the entries cannot be removed the last block keeps its keys but is
                    // reset to defaults.
                    ClearSlot(last);
                }

                _count.Value = _slots.Count;
                // Saves so the removed keys leave the file and the shifted values and count are
                // written.
                _cfg.Save();
                Jotunn.Logger.LogInfo("[ChefsKiss] Tarif yöneticisi: tarif " + (idx + 1) + " silindi (toplam " + _slots.Count + ")");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Tarif silinemedi: " + e.Message); }
            finally { _busy = false; }
            UpdateVisibility();
        }

        /// <summary>
        /// The Delete flag is not copied; it is being unticked during any deletion anyway.
        /// </summary>
        private static void CopySlot(Slot from, Slot to)
        {
            to.Recipe.Value = from.Recipe.Value;
            for (int i = 0; i < PerRecipe; i++)
            {
                to.Item[i].Value = from.Item[i].Value;
                to.Mech[i].Value = from.Mech[i].Value;
            }
        }

        private static void ClearSlot(Slot slot)
        {
            slot.Recipe.Value = "";
            for (int i = 0; i < PerRecipe; i++)
            {
                slot.Item[i].Value = "";
                slot.Mech[i].Value = "None";
            }
        }

        // Satırı dosyada gerçekten yok et
        private static bool RemoveSlot(Slot slot)
        {
            // Removes the slot's definitions from the file's internal entry table, read by
            // reflection, so the next save leaves them out; returns false only when that table
            // cannot be read.
            var prop = typeof(ConfigFile).GetProperty("Entries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var dict = prop != null ? prop.GetValue(_cfg, null) as System.Collections.IDictionary : null;
            if (dict == null) return false;

            var defs = new List<ConfigDefinition>
            {
                slot.Recipe.Definition, slot.Delete.Definition
            };
            for (int i = 0; i < PerRecipe; i++) { defs.Add(slot.Item[i].Definition); defs.Add(slot.Mech[i].Definition); }
            foreach (var d in defs) if (dict.Contains(d)) dict.Remove(d);
            return true;
        }

        public static bool Enabled => _on != null && _on.Value;

        /// <summary>
        /// Trims only the configured side and ignores case, so " carrot " matches "Carrot"; an
        /// empty or null setting never matches.
        /// </summary>
        private static bool Same(string a, string b) =>
            !string.IsNullOrEmpty(a) && a.Trim().Equals(b, StringComparison.OrdinalIgnoreCase);

        private static bool RecipeMatches(string id, Recipe recipe)
        {
            if (recipe == null) return false;
            // Either the recipe's own name or its result item's GameObject name is accepted.
            return Same(id, recipe.name) ||
                   (recipe.m_item != null && Same(id, recipe.m_item.gameObject.name));
        }

        public static bool Defines(Recipe recipe)
        {
            if (!Enabled || recipe == null) return false;
            foreach (var s in _slots)
                if (RecipeMatches(s.Recipe.Value, recipe)) return true;
            return false;
        }

        /// <summary>
        /// Scans slots in order and returns the first line in a matching slot whose ingredient
        /// matches and whose minigame maps to a mechanic; "None" has no mapping, so such a line is
        /// skipped and the search goes on. The out value only counts when the result is true.
        /// </summary>
        public static bool TryGet(Recipe recipe, string ingredient, out MechanicType mechanic)
        {
            mechanic = MechanicType.Bar;
            if (!Enabled || recipe == null || string.IsNullOrEmpty(ingredient)) return false;
            foreach (var slot in _slots)
            {
                if (!RecipeMatches(slot.Recipe.Value, recipe)) continue;
                for (int i = 0; i < PerRecipe; i++)
                {
                    if (Same(slot.Item[i].Value, ingredient) && Choices.TryGetValue(slot.Mech[i].Value, out mechanic))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Labels differ from mechanic names in places: Smash maps to Squeeze, Pour to Honey and
        /// Flour to Dust.
        /// </summary>
        private static readonly Dictionary<string, MechanicType> Choices = new Dictionary<string, MechanicType>
        {
            { "Chop", MechanicType.Chop },
            { "Smash", MechanicType.Squeeze },
            { "Pour", MechanicType.Honey },
            { "Conveyor", MechanicType.Conveyor },
            { "Knead", MechanicType.Knead },
            { "Flour", MechanicType.Dust },
            { "Bar", MechanicType.Bar },
            { "FishClean", MechanicType.FishClean },
            { "Peel", MechanicType.Peel },
            { "MushroomClean", MechanicType.MushroomClean },
            { "EggCrack", MechanicType.EggCrack },
            { "Grind", MechanicType.Grind }
        };

        /// <summary>
        /// Supplies the allowed values and the grid cells in this order; "None" comes first and is
        /// the only one not in Choices.
        /// </summary>
        private static readonly string[] ChoiceList = { "None", "Chop", "Smash", "Pour", "Conveyor", "Knead", "Flour", "FishClean", "Peel", "MushroomClean", "EggCrack", "Grind", "Bar" };
    }
}
