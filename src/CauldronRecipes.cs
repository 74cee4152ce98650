using System.Collections.Generic;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// The cauldron and food-preparation-table recipe model: which stations play minigames, the
    /// recipes a player may cook there, the step list of a dish, the score bands and the payout.
    /// </summary>
    internal static class CauldronRecipes
    {
        private const string CauldronToken = "$piece_cauldron";
        private const string PrepTableToken = "$piece_preptable";
        private const string TestName = "CookingQTE_Foto";
        /// <summary>Keeps each lower band at least this far under the one above it.</summary>
        private const float BandGap = 0.01f;
        private const int MaxDecoys = 6;

        private static Recipe _test;

        private static readonly Color Gold = new Color(1f, 0.82f, 0.29f, 1f);
        private static readonly Color Green = new Color(0.49f, 0.91f, 0.49f, 1f);
        private static readonly Color Amber = new Color(0.90f, 0.66f, 0.23f, 1f);
        private static readonly Color Red = new Color(1f, 0.47f, 0.40f, 1f);

        // İSTASYON VE TARİF LİSTESİ

        public static bool IsMinigameStation(CraftingStation station)
            => station != null && (station.m_name == CauldronToken || station.m_name == PrepTableToken);

        public static bool IsPrepTable(CraftingStation station)
            => station != null && station.m_name == PrepTableToken;

        /// <summary>
        /// The enabled recipes of this station the player knows (or all of them with the no-cost
        /// cheat) that ModdedRecipes lets through; the level rule still holds without costs. In photo
        /// mode the "Foto" test recipe comes first.
        /// </summary>
        public static List<CauldronRecipeEntry> GetKnownRecipes(CraftingStation station, Player player)
        {
            var list = new List<CauldronRecipeEntry>();
            if (station == null || player == null) return list;
            if (PhotoMode.On)
            {
                Recipe test = TestRecipe(station);
                if (test != null) list.Add(new CauldronRecipeEntry { Recipe = test, RequiredLevel = 1, LevelOk = true, HasIngredients = true });
            }
            if (ObjectDB.instance == null) return list;
            int level = station.GetLevel(true);
            bool cheat = player.NoCostCheat();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null || r.m_craftingStation == null) continue;
                if (r.m_craftingStation.m_name != station.m_name) continue;
                if (!cheat && !player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)) continue;
                if (!ModFoods.Allowed(r)) continue;
                int need = Mathf.Max(1, r.m_minStationLevel);
                list.Add(new CauldronRecipeEntry
                {
                    Recipe = r,
                    RequiredLevel = need,
                    LevelOk = level >= need,
                    HasIngredients = HasIngredients(player, r, 1),
                });
            }
            return list;
        }

        /// <summary>Photo mode's one-ingredient recipe (FotoMalzeme); nothing is spent or given.</summary>
        private static Recipe TestRecipe(CraftingStation station)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PhotoMode.IngredientName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null) return null;
            if (_test == null)
            {
                _test = ScriptableObject.CreateInstance<Recipe>();
                _test.name = TestName;
            }
            _test.m_item = item;
            _test.m_amount = 1;
            _test.m_enabled = true;
            _test.m_craftingStation = station;
            _test.m_minStationLevel = 1;
            _test.m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = 1 } };
            return _test;
        }

        public static bool IsTestRecipe(Recipe recipe) => recipe != null && recipe.name == TestName;

        public static string DisplayName(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null) return "";
            string name = L.Game(recipe.m_item.m_itemData.m_shared.m_name);
            return IsTestRecipe(recipe) ? "Foto: " + name : name;
        }

        // MALZEME VE ÖDEME

        /// <summary>
        /// Every requirement line times mult is at hand (inventory or storage); for a
        /// choose-one-ingredient recipe one line is enough. Always true without costs.
        /// </summary>
        public static bool HasIngredients(Player player, Recipe recipe, int mult)
        {
            if (player == null || recipe == null) return false;
            if (Easy.NoCost || player.NoCostCheat() || IsTestRecipe(recipe) || recipe.m_resources == null) return true;
            mult = Mathf.Max(1, mult);
            if (recipe.m_requireOnlyOneIngredient)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req != null && req.m_resItem != null && req.GetAmount(1) > 0
                        && IngredientSource.Has(player, req.m_resItem, req.GetAmount(1) * mult)) return true;
                return false;
            }
            // Lines naming the same item are added up before the check.
            var need = new Dictionary<ItemDrop, int>();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null || req.GetAmount(1) <= 0) continue;
                need.TryGetValue(req.m_resItem, out int have);
                need[req.m_resItem] = have + req.GetAmount(1) * mult;
            }
            foreach (KeyValuePair<ItemDrop, int> kv in need)
                if (!IngredientSource.Has(player, kv.Key, kv.Value)) return false;
            return true;
        }

        /// <summary>
        /// For a choose-one-ingredient recipe, the first line the player can pay, as the game
        /// picks it; null for other recipes. firstIfNone gives the first line when none is payable.
        /// </summary>
        public static Piece.Requirement ChooseOnlyOne(Recipe recipe, Player player, bool firstIfNone)
        {
            if (recipe == null || !recipe.m_requireOnlyOneIngredient || recipe.m_resources == null) return null;
            bool free = Easy.NoCost || (player != null && player.NoCostCheat());
            Piece.Requirement first = null;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null || req.GetAmount(1) <= 0) continue;
                if (first == null) first = req;
                if (free || (player != null && IngredientSource.Has(player, req.m_resItem, req.GetAmount(1)))) return req;
            }
            return firstIfNone ? first : null;
        }

        /// <summary>
        /// Commits a finished dish: ingredients are spent unless refunded or free (only the chosen
        /// line when only is given), a Chef's Kiss gives KissAmount and a good result the plain
        /// amount, with the station's effect and the crafts stat. Returns false when nothing was
        /// applied (test recipe, or the ingredients could not be taken).
        /// </summary>
        public static bool ApplyOutcome(CraftingStation station, Player player, Recipe recipe, CauldronOutcome outcome,
            Piece.Requirement only, int mult)
        {
            if (player == null || recipe == null || recipe.m_item == null || IsTestRecipe(recipe)) return false;
            mult = Mathf.Max(1, mult);
            if (outcome != CauldronOutcome.Refund && !Easy.NoCost && !player.NoCostCheat())
            {
                if (only == null && recipe.m_requireOnlyOneIngredient) only = ChooseOnlyOne(recipe, player, false);
                if (only != null)
                {
                    if (!IngredientSource.Take(player, only.m_resItem, Mathf.Max(1, only.GetAmount(1)) * mult)) return false;
                }
                else player.ConsumeResources(recipe.m_resources, 1, -1, mult);
            }
            int amount = outcome == CauldronOutcome.Perfect ? KissAmount(recipe.m_amount * mult, mult)
                : outcome == CauldronOutcome.Good ? recipe.m_amount * mult : 0;
            if (amount <= 0) return true;
            GiveItems(player, recipe.m_item.gameObject.name, amount);
            if (station != null && station.m_craftItemDoneEffects != null)
                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Crafts);
            return true;
        }

        /// <summary>
        /// Adds the items, or drops them at the player when they don't fit (Mastery.Give). raiseSkill
        /// also raises Cooking; the spit raises it itself and passes false.
        /// </summary>
        public static void GiveItems(Player player, string prefabName, int amount, bool raiseSkill = true)
        {
            if (player == null || string.IsNullOrEmpty(prefabName) || amount <= 0) return;
            Mastery.Give(player, prefabName, amount);
            if (raiseSkill) player.RaiseSkill(Skills.SkillType.Cooking, 1f);
        }

        /// <summary>
        /// Total yield of a Chef's Kiss: the first portion gets one full extra, each further portion
        /// BatchKissBonus of one. The fraction is rounded half up, so the same input always gives
        /// the same number (the showcase and the payout each ask): x1 2, x2 3.5 → 4, x3 5.
        /// </summary>
        public static int KissAmount(int amount, int mult)
        {
            if (amount <= 0) return 0;
            mult = Mathf.Max(1, mult);
            float share = Plugin.BatchKiss != null ? Mathf.Clamp01(Plugin.BatchKiss.Value) : 0.5f;
            float bonus = amount / (float)mult * (1f + (mult - 1) * share);
            return amount + Mathf.FloorToInt(bonus + 0.5f);
        }

        // PUANLAR

        /// <summary>The Chef's Kiss score of the dish's tier.</summary>
        public static float PerfectThreshold
        {
            get
            {
                switch (Tier.Dish)
                {
                    case ChefTier.Zor: return Setting(Plugin.PerfectHard, 0.90f);
                    case ChefTier.Orta: return Setting(Plugin.PerfectMid, 0.88f);
                    default: return Setting(Plugin.PerfectEasy, 0.86f);
                }
            }
        }

        /// <summary>GoodScore, always kept below the Chef's Kiss score.</summary>
        public static float GoodThreshold => Mathf.Max(0f, Mathf.Min(Setting(Plugin.GoodAt, 0.5f), PerfectThreshold - BandGap));

        /// <summary>RefundScore, always kept below GoodScore.</summary>
        public static float RefundThreshold => Mathf.Max(0f, Mathf.Min(Setting(Plugin.RefundAt, 0.3f), GoodThreshold - BandGap));

        private static float Setting(BepInEx.Configuration.ConfigEntry<float> entry, float fallback)
            => Mathf.Clamp01(entry != null ? entry.Value : fallback);

        /// <summary>The enum order matters to callers: Perfect &lt; Good &lt; Refund &lt; Lost.</summary>
        public static CauldronOutcome EvaluateOutcome(float pct01)
        {
            // A hair of slack so a ratio such as 43/50 is not lost to float rounding at 0.86.
            float p = pct01 + 0.0001f;
            if (p >= PerfectThreshold) return CauldronOutcome.Perfect;
            if (p >= GoodThreshold) return CauldronOutcome.Good;
            if (p >= RefundThreshold) return CauldronOutcome.Refund;
            return CauldronOutcome.Lost;
        }

        public static Color ScoreColor(float pct01)
        {
            switch (EvaluateOutcome(pct01))
            {
                case CauldronOutcome.Perfect: return Gold;
                case CauldronOutcome.Good: return Green;
                case CauldronOutcome.Refund: return Amber;
                default: return Red;
            }
        }

        // ADIMLAR

        /// <summary>
        /// One step per requirement (only that line when only is given; a RecipeMechanics choice
        /// becomes the step's mechanic), then the dish's own step where it has one, then for
        /// cauldron dishes the finishing stir. The photo test recipe has its ingredient step only.
        /// </summary>
        public static List<CauldronStepDef> BuildSteps(Recipe recipe, CraftingStation station, Piece.Requirement only)
        {
            var steps = new List<CauldronStepDef>();
            if (recipe == null) return steps;
            var items = new List<ItemDrop>();
            if (recipe.m_resources != null)
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.GetAmount(1) <= 0) continue;
                    if (only != null && req != only) continue;
                    ItemDrop item = req.m_resItem;
                    var def = new CauldronStepDef
                    {
                        Label = L.Game(item.m_itemData.m_shared.m_name),
                        Icon = UIFactory.GetItemIcon(item),
                        Ingredient = item,
                    };
                    if (RecipeManager.TryGet(recipe, item.gameObject.name, out MechanicType chosen)) def.Mechanic = chosen;
                    steps.Add(def);
                    items.Add(item);
                }
            if (IsTestRecipe(recipe) || recipe.m_item == null) return steps;
            CauldronStepDef dish = DishStep(recipe, station, items);
            if (dish != null) steps.Add(dish);
            if (!IsPrepTable(station))
                steps.Add(new CauldronStepDef { Label = L.T("step.stir"), Icon = UIFactory.GetItemIcon(recipe.m_item), IsFinishing = true });
            return steps;
        }

        /// <summary>The dish-level step, chosen by the result's prefab name; null when the dish has none.</summary>
        private static CauldronStepDef DishStep(Recipe recipe, CraftingStation station, List<ItemDrop> items)
        {
            if (items.Count == 0) return null;
            ItemDrop result = recipe.m_item;
            string n = result.gameObject.name;
            var def = new CauldronStepDef { Label = DisplayName(recipe), Icon = UIFactory.GetItemIcon(result), Result = result };
            if (n.Contains("Pie"))
            {
                // The pie base is the dough or flour; the rest go on top.
                def.IsPie = true;
                def.Fillings = items.FindAll(i => !IsDough(i));
                if (def.Fillings.Count == 0) def.Fillings = new List<ItemDrop>(items);
            }
            else if (n.Contains("Stuffed"))
            {
                def.IsStuff = true;
                def.Filling = items.Find(i => !Lower(i).Contains("mushroom")) ?? items[0];
            }
            else if (n.Contains("Wrap"))
            {
                def.IsWrap = true;
                def.Filling = items.Find(i => Lower(i).Contains("fish")) ?? items.Find(i => !IsDough(i)) ?? items[0];
            }
            else if (n.Contains("Skewer")) { def.IsSkewer = true; def.IsAssemble = true; }
            else if (n.Contains("Cupcake") || n.Contains("Layer")) def.IsLayer = true;
            else if (n.Contains("Sausage")) def.IsAssemble = true;
            else if (n.EndsWith("Uncooked") && Biomes.OfItem(result) == Biome.Sisli)
            {
                // Mistlands oven dishes are laid out on a plate, three items at most.
                def.IsPlate = true;
                def.Fillings = new List<ItemDrop>();
                foreach (ItemDrop i in items) if (!def.Fillings.Contains(i) && def.Fillings.Count < 3) def.Fillings.Add(i);
            }
            else return null;
            return def;
        }

        /// <summary>
        /// The step's own mechanic (RecipeMechanics, feast overrides), else the dish flags, else a
        /// default by the ingredient's prefab name; Cauldron is the plain into-the-pot default.
        /// </summary>
        public static MechanicType GetMechanic(CauldronStepDef def)
        {
            if (def == null) return MechanicType.Bar;
            if (def.Mechanic.HasValue) return def.Mechanic.Value;
            if (def.IsPie) return MechanicType.Pie;
            if (def.IsPlate) return MechanicType.FeastArrange;
            if (def.IsLayer) return MechanicType.LayerPour;
            if (def.IsStuff) return MechanicType.Stuff;
            if (def.IsWrap) return MechanicType.Wrap;
            if (def.IsSkewer || def.IsAssemble) return MechanicType.Assemble;
            if (def.IsFinishing) return MechanicType.Stir;
            if (def.Ingredient == null) return MechanicType.Bar;
            string n = Lower(def.Ingredient);
            if (n.StartsWith("honey") || n == "sap" || n == "ooze") return MechanicType.Honey;
            if (n.Contains("egg")) return MechanicType.EggCrack;
            if (n.Contains("flour")) return MechanicType.Knead;
            if (n.Contains("dough")) return MechanicType.Dust;
            if (n.Contains("mushroom")) return MechanicType.MushroomClean;
            if (n.Contains("carapace") || n == "haremeat" || n == "chickenmeat") return MechanicType.Peel;
            if (n.StartsWith("fish") && !n.Contains("cooked")) return MechanicType.FishClean;
            if (n.Contains("berr") || n.Contains("bloodbag") || n.Contains("bloodsack")) return MechanicType.Squeeze;
            if (n == "barley" || n == "oat" || n.Contains("grain")) return MechanicType.Grind;
            if (!n.Contains("cooked") && (n.Contains("meat") || n == "necktail" || n == "entrails" || n.Contains("blubber")))
                return MechanicType.Chop;
            foreach (string green in Greens) if (n.Contains(green)) return MechanicType.Conveyor;
            return MechanicType.Cauldron;
        }

        /// <summary>Greens and vegetables that drop into the pot off the belt.</summary>
        private static readonly string[] Greens = { "dandelion", "thistle", "fern", "kale", "carrot", "turnip", "onion", "poteitr" };

        /// <summary>The earlier steps that carry an item, in order: what is thrown in, skewered or layered.</summary>
        public static List<CauldronStepDef> GetAssembleItems(List<CauldronStepDef> steps, int index)
        {
            var list = new List<CauldronStepDef>();
            if (steps == null) return list;
            int end = Mathf.Min(index, steps.Count);
            for (int i = 0; i < end; i++)
                if (steps[i] != null && steps[i].Ingredient != null) list.Add(steps[i]);
            return list;
        }

        /// <summary>
        /// MaxPoints step i would have, from the steps' public counts; the caller sets the step's
        /// tier first.
        /// </summary>
        public static float EstimateMaxPoints(List<CauldronStepDef> steps, int index)
        {
            if (steps == null || index < 0 || index >= steps.Count) return 0f;
            CauldronStepDef def = steps[index];
            switch (GetMechanic(def))
            {
                case MechanicType.Chop: return MeatChopStep.CutCount;
                case MechanicType.Squeeze: return HammerSmashStep.BerryCount;
                case MechanicType.Conveyor: return ConveyorStep.Need;
                case MechanicType.Honey:
                case MechanicType.FeastPour: return 4f;
                case MechanicType.Stir: return WorldStirStep.EstimatedPoints;
                case MechanicType.Assemble:
                    return GetAssembleItems(steps, index).Count * (def.IsSkewer ? SkewerStep.Repeat : 1);
                case MechanicType.LayerPour: return Mathf.Max(1, GetAssembleItems(steps, index).Count);
                case MechanicType.Knead: return KneadStep.StableQuestions + KneadStep.FlickCount;
                case MechanicType.Dust: return DustStep.PatchCount;
                case MechanicType.FishClean: return FishCleanStep.MaxQuestions;
                case MechanicType.Pie: return PieStep.MaxQuestions;
                case MechanicType.Wrap: return WrapStep.MaxQuestions;
                case MechanicType.Stuff: return StuffStep.Questions;
                case MechanicType.FeastArrange: return FeastArrangeStep.PlaceCount;
                case MechanicType.FeastSprinkle: return FeastSprinkleStep.SpotCount;
                case MechanicType.Peel: return PeelStep.StripCount;
                case MechanicType.MushroomClean: return MushroomCleanStep.MaxQuestions;
                case MechanicType.EggCrack: return EggCrackStep.Questions;
                case MechanicType.Grind: return GrindStep.StageCount;
                default: return 1f;
            }
        }

        /// <summary>The 3-D model of a step's item (the dish for a dish-level step).</summary>
        public static GameObject GetModelPrefab(CauldronStepDef def)
        {
            if (def == null) return null;
            if (def.Ingredient != null) return def.Ingredient.gameObject;
            return def.Result != null ? def.Result.gameObject : null;
        }

        /// <summary>Juice colour of a smashed berry or bloodbag.</summary>
        public static Color GetJuiceColor(CauldronStepDef def)
        {
            string n = def != null && def.Ingredient != null ? Lower(def.Ingredient) : "";
            if (n.Contains("blueberr")) return new Color(0.25f, 0.28f, 0.72f, 1f);
            if (n.Contains("cloudberr")) return new Color(1f, 0.62f, 0.2f, 1f);
            if (n.Contains("vineberr")) return new Color(0.45f, 0.12f, 0.45f, 1f);
            if (n.Contains("blood")) return new Color(0.42f, 0.03f, 0.05f, 1f);
            if (n.Contains("lingonberr")) return new Color(0.8f, 0.08f, 0.14f, 1f);
            return new Color(0.86f, 0.16f, 0.26f, 1f);
        }

        public static PourStyle GetPourStyle(CauldronStepDef def)
        {
            string n = def != null && def.Ingredient != null ? Lower(def.Ingredient) : "";
            if (n.Contains("sap")) return PourStyle.Sap;
            if (n.Contains("ooze")) return PourStyle.Ooze;
            if (n.Contains("honey") || def == null || def.Ingredient == null) return PourStyle.Honey;
            return TankardHoneyStep.StyleFor(def.Ingredient);
        }

        /// <summary>
        /// Icons of wrong items for the belt: ingredients of other cauldron and prep-table recipes
        /// that this recipe does not use, those of the target's biome first.
        /// </summary>
        public static List<Sprite> GetDecoyIcons(Recipe recipe, ItemDrop target)
        {
            var icons = new List<Sprite>();
            if (ObjectDB.instance == null) return icons;
            var own = new HashSet<string>();
            if (target != null) own.Add(target.gameObject.name);
            if (recipe != null && recipe.m_resources != null)
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req != null && req.m_resItem != null) own.Add(req.m_resItem.gameObject.name);
            Biome biome = Biomes.OfItem(target);
            var near = new List<ItemDrop>();
            var far = new List<ItemDrop>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_resources == null || !IsMinigameStation(r.m_craftingStation)) continue;
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null || !own.Add(req.m_resItem.gameObject.name)) continue;
                    (biome != Biome.Bilinmiyor && Biomes.OfItem(req.m_resItem) == biome ? near : far).Add(req.m_resItem);
                }
            }
            near.AddRange(far);
            foreach (ItemDrop item in near)
            {
                if (icons.Count >= MaxDecoys) break;
                Sprite s = UIFactory.GetItemIcon(item);
                if (s != null) icons.Add(s);
            }
            return icons;
        }

        private static string Lower(ItemDrop item) => item.gameObject.name.ToLowerInvariant();

        private static bool IsDough(ItemDrop item)
        {
            string n = Lower(item);
            return n.Contains("flour") || n.Contains("dough");
        }
    }
}
