/*
 * Plays cauldron and prep-table dishes by typing host commands, then checks the printed screen and
 * the "inv" dump. Bars writes the recipe settings that put each listed ingredient on the Bar
 * minigame, and Count reads one stack size back from the dump. Each test calls Start, then Bars,
 * then its run settings, and only then opens the station with "use ... key" and waits a few frames
 * before reading the menu.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ChefsKiss.Tests
{
    // A cauldron or prep-table dish from key+Use through the menu and its steps to the payout.
    // Menu prep, several dishes in one session. The steps are set to the plain bar
    // (RecipeMechanics): in KolayMod it scores full with no input, without it nothing.
    public class CauldronTests : HostTest
    {
        /// <summary>
        /// Slot 1 turns RecipeMechanics on, while any other slot sets AddAnotherRecipe. Index 0 of
        /// a slot names the recipe and indices from 1 hold the ingredients in order. For example,
        /// Bars(2, "QueensJam", "Raspberry", "Blueberries") writes Recipe2_0_RecipeID, then
        /// Recipe2_1_* for Raspberry and Recipe2_2_* for Blueberries.
        /// </summary>
        private void Bars(int slot, string recipe, params string[] items)
        {
            if (slot == 1) Run("set RecipeMechanics true");
            else Run("set AddAnotherRecipe true");
            Run($"set Recipe{slot}_0_RecipeID {recipe}");
            for (int i = 0; i < items.Length; i++)
                Run($"set Recipe{slot}_{i + 1}_Ingredient {items[i]}", $"set Recipe{slot}_{i + 1}_Minigame Bar");
        }

        /// <summary>
        /// Takes the first line starting with "inv: &lt;prefab&gt; x" and parses the number up to
        /// the next space, so "inv: Barley x7" gives 7. The " x" after the name keeps Barley from
        /// matching BarleyFlour lines, and a missing line counts as 0.
        /// </summary>
        private static int Count(string inv, string prefab)
        {
            var line = inv.Split('\n').FirstOrDefault(l => l.StartsWith("inv: " + prefab + " x"));
            return line == null ? 0 : int.Parse(line.Substring(("inv: " + prefab + " x").Length).Split(' ')[0]);
        }

        [Fact]
        public void PrepTableDishPlayedToKissGivesTwoAndTakesIngredients()
        {
            Start();
            Bars(1, "BarleyFlour", "Barley");
            Run("set KolayMod true", "set StartMode Instant", "use piece_preptable key", "frames 3");
            Run("click Barley flour", "click Prepare", "wait 2.5");
            string card = Run("screen");
            // A full Bar step shows Points 1/1. The stock then reads 7 Barley and 22 BarleyFlour,
            // three Barley fewer and two flour more than the 10 and 20 that the zero-refund case
            // below ends with.
            Assert.Contains("Points 1/1", card);
            Assert.Contains("40x40] 1/1", card);
            string inv = Run("wait 4", "inv");
            Assert.Equal(7, Count(inv, "Barley"));
            Assert.Equal(22, Count(inv, "BarleyFlour"));
        }

        [Theory]
        [InlineData("0.3", 7)]
        [InlineData("0", 10)]
        public void NoInputBurnsTheIngredientsOrWithRefundScoreZeroRefundsThem(string refundScore, int barleyLeft)
        {
            Start();
            Bars(1, "BarleyFlour", "Barley");
            // With no input, RefundScore 0.3 loses the three Barley (10 to 7), while 0 leaves all
            // 10. Neither case makes any flour.
            Run($"set RefundScore {refundScore}", "set StartMode Instant", "use piece_preptable key", "frames 3");
            string inv = Run("click Prepare", "wait 10", "inv");
            Assert.Equal(barleyLeft, Count(inv, "Barley"));
            Assert.Equal(20, Count(inv, "BarleyFlour"));
        }

        [Theory]
        [InlineData("0.5", 25)]
        [InlineData("1", 26)]
        [InlineData("0", 24)]
        public void DoublePortionOnlyAfterUnlockAndKissBonusPerBatch(string batchKiss, int flour)
        {
            Start();
            Bars(1, "BarleyFlour", "Barley");
            Run("set KolayMod true", "set StartMode Instant", $"set BatchKissBonus {batchKiss}", "use piece_preptable key", "frames 3");
            // Before the unlock, RightArrow offers no x2. After it, two presses reach x3, and
            // three batches take 9 Barley (10 to 1). Each 0.5 of BatchKissBonus adds one flour: 0
            // gives 24, 0.5 gives 25 and 1 gives 26.
            Assert.DoesNotContain("] x2", Run("press RightArrow", "screen"));
            Assert.Contains("] 10/3", Run("press Tab", "set UnlockGeneralMastery true", "use piece_preptable key", "frames 3", "screen"));
            Assert.Contains("] x3", Run("press RightArrow", "press RightArrow", "screen"));
            string inv = Run("click Prepare", "wait 7", "inv");
            Assert.Equal(1, Count(inv, "Barley"));
            Assert.Equal(flour, Count(inv, "BarleyFlour"));
        }

        [Fact]
        public void TooLowCauldronLevelIsNotedAndRefused()
        {
            Start();
            // With these three extension objects off, the cauldron reads Level 1, so Return on
            // Onion soup only prints Missing requirements and never reaches When ready.
            foreach (var ext in new[] { "cauldron_ext1_spice", "cauldron_ext3_butchertable", "cauldron_ext4_pots" })
                ExampleHost.Host.Find(ext).SetActive(false);
            string menu = Run("give Onion 3", "use piece_cauldron key", "frames 3", "screen");
            Assert.Contains("Level 1", menu);
            Assert.Contains(menu.Split('\n'), l => l.EndsWith("Requires station level 2 (now 1)"));
            string refused = Run("click Onion soup", "press Return", "wait 2", "screen");
            Assert.Contains("> Missing requirements", refused);
            Assert.Contains("Onion soup", refused);
            Assert.DoesNotContain("When ready", refused);
        }

        [Fact]
        public void CancelBeforeStartTakesNothingAfterStartFinishesWithTheScoreSoFar()
        {
            Start();
            Bars(1, "CarrotSoup", "Mushroom", "Carrot");
            // StartMode is not Instant here, so the dish waits at When ready, and Tab there closes
            // it with all 10 Carrot still held.
            Run("set KolayMod true", "use piece_cauldron key", "frames 3", "click Carrot soup", "click Cook", "frames 5");
            Assert.Contains("When ready", Run("screen"));
            Assert.Empty(Run("press Tab", "frames 5", "screen"));
            Assert.Equal(10, Count(Run("inv"), "Carrot"));

            // Step 1 scored 1/1, step 2 cut short at 0/1, the stir unplayed counts 0/0.5: 40 %.
            Run("set StartMode Instant", "use piece_cauldron key", "frames 3", "click Carrot soup", "click Cook", "wait 3", "press Tab", "frames 5");
            Assert.Contains("%40   Ingredients refunded", Run("screen"));
            string inv = Run("wait 5", "inv");
            Assert.Equal(10, Count(inv, "Carrot"));
            Assert.Equal(0, Count(inv, "CarrotSoup"));
        }

        // Without stirring, a finished cauldron dish has 2 of 2.5 points: Good, the plain amount.
        [Fact]
        public void MenuPrepPaysEachStartedDishByItsOwnShare()
        {
            Start();
            Bars(1, "CarrotSoup", "Mushroom", "Carrot");
            Bars(2, "QueensJam", "Raspberry", "Blueberries");
            Bars(3, "BreadDough", "BarleyFlour");
            Run("set UnlockGeneralMastery true", "set KolayMod true", "set StartMode Instant", "use piece_cauldron key", "frames 3");
            Run("click Carrot soup", "click Add to menu", "click Queens jam", "click Add to menu");
            // The presses move the cursor down to Bread dough, which Add to menu puts in slot 3.
            for (int i = 0; i < 11; i++) Run("press DownArrow");
            string slots = Run("click Add to menu", "click Menu", "screen");
            Assert.Contains("3. Bread dough", slots);
            // Left in the second dish's first step: dish 1 has 2/2.5 (Good), dish 2 0/2.5 (burnt),
            // dish 3 never started.
            string inv = Run("click Cook the menu", "wait 5.3", "press Tab", "wait 8", "inv");
            // Dish 1 pays one CarrotSoup, leaving Mushroom at 9. The burnt dish 2 pays no
            // QueensJam, and BarleyFlour at 20 shows the unstarted dough took nothing.
            Assert.Equal(1, Count(inv, "CarrotSoup"));
            Assert.Equal(9, Count(inv, "Mushroom"));
            Assert.Equal(0, Count(inv, "QueensJam"));
            Assert.Equal(12, Count(inv, "Raspberry"));
            Assert.Equal(20, Count(inv, "BarleyFlour"));
        }

        // BuildSteps through the controller: a step per ingredient with its minigame, the dish-level
        // step where the dish needs one, and the finishing stir only for cauldron dishes.
        [Theory]
        [InlineData("piece_cauldron", "Carrot soup", "Cook", "MushroomClean Conveyor Stir")]
        [InlineData("piece_preptable", "Unbaked lox pie", "Prepare", "Squeeze Chop Knead Pie")]
        public void ADishIsPlayedAsOneStepAnIngredientThenItsDishStep(string station, string dish, string start, string mechanics)
        {
            Start();
            Run("give Cloudberry 2", "give LoxMeat 2", $"use {station} key", "frames 3", $"click {dish}", $"click {start}", "frames 3");
            // Reads the controller's _steps list by reflection and maps each step through the
            // static CauldronRecipes.GetMechanic. Carrot soup gives three steps ending in Stir,
            // and the lox pie gives four ending in Pie.
            var ui = UnityEngine.Object.FindObjectsByType<CookingQTE.CauldronUIController>(UnityEngine.FindObjectsSortMode.None)[0];
            var steps = HarmonyLib.Traverse.Create(ui).Field("_steps").GetValue<List<CookingQTE.CauldronStepDef>>();
            var getMechanic = typeof(CookingQTE.Plugin).Assembly.GetType("CookingQTE.CauldronRecipes").GetMethod("GetMechanic");
            Assert.Equal(mechanics, string.Join(" ", steps.Select(d => getMechanic.Invoke(null, new object[] { d }))));
        }
    }
}
