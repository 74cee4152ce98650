/*
 * Runs console scripts on a hosted game to test the trader's food wheel: the locked message, a
 * forced triple, a double or a loss, and the messages for no dishes, no boss or the wheel turned
 * off. The inventory after a spin is parsed from lines beginning "inv: ".
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ChefsKiss.Tests
{
    // Key+Use on the trader opens Haldor's food wheel once the general mastery unlocks it:
    // Cost dishes of a reached biome go on the tray, the hammer spins, the next biome's food is won.
    public class WheelTests : HostTest
    {
        // Each start makes new prefabs; the plugin's food catalogue (built once a game) would still
        // hold the previous start's, destroyed ones.
        public WheelTests() => AccessTools.Method(typeof(CookingQTE.Plugin).Assembly.GetType("CookingQTE.FoodCatalog"), "Reset").Invoke(null, null);

        /// <summary>
        /// Opens the wheel, picks Random, hits, waits, then prints the screen and the inventory.
        /// </summary>
        private static readonly string[] Spin = { "use Haldor key", "frames 3", "click Random", "click Hit", "wait 4", "screen", "inv" };

        /// <summary>
        /// Takes the second space-separated token as the item name and the third, minus its first
        /// character, as the count. A repeated name would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, int> Items(string output) => output.Split('\n').Where(l => l.StartsWith("inv: "))
            .ToDictionary(l => l.Split(' ')[1], l => int.Parse(l.Split(' ')[2].Substring(1)));

        private void Unlocked(string triple, string dbl)
        {
            Start();
            Run("set GeneralMasteryRequirements \"10 50 70 0 150 180\"", $"set TripleChance {triple}", $"set DoubleChance {dbl}",
                "give QueensJam 5", "give CarrotSoup 5");
        }

        [Fact]
        public void LockedSaysTheKissesNeededThenNineBlackForestDishesWinThreeSwampDishes()
        {
            Start();
            // The lock message comes before the mastery requirements are lowered.
            Assert.Contains("Cook 100 Chef's Kiss dishes first (0/100)", Run("give QueensJam 5", "give CarrotSoup 5", "use Haldor key"));
            Run("set GeneralMasteryRequirements \"10 50 70 0 150 180\"", "set TripleChance 1");
            string spun = Run(Spin);
            Assert.Contains("Black Forest  →  Swamp", spun);
            var inv = Items(spun);
            // All five jams and four of the five soups are staked: the nine dishes.
            Assert.False(inv.ContainsKey("QueensJam"));
            Assert.Equal(1, inv["CarrotSoup"]);
            // A triple gives three of a single Swamp dish.
            Assert.Contains(inv, kv => kv.Value == 3 && new[] { "TurnipStew", "Sausages", "BloodPudding" }.Contains(kv.Key));
            Assert.Contains("3 × ", spun);
        }

        [Theory]
        [InlineData("0", "1", "2 × ")]
        [InlineData("0", "0", "Lost! Haldor keeps the food.")]
        public void TwoOfAKindWinsTwoOtherwiseTheTraderKeepsTheDishes(string triple, string dbl, string result)
        {
            Unlocked(triple, dbl);
            string spun = Run(Spin);
            Assert.Contains(result, spun);
            var inv = Items(spun);
            // Whatever the outcome, one of the ten dishes stays in the inventory.
            Assert.Equal(1, inv.GetValueOrDefault("QueensJam") + inv.GetValueOrDefault("CarrotSoup"));
            // A double gives two Swamp dishes in total; a loss gives none.
            Assert.Equal(dbl == "1" ? 2 : 0, inv.Where(kv => new[] { "TurnipStew", "Sausages", "BloodPudding" }.Contains(kv.Key)).Sum(kv => kv.Value));
        }

        [Fact]
        public void NoDishesNoBossOrWheelOffAreSaidOrLeftToTheTrader()
        {
            Start();
            Run("set GeneralMasteryRequirements \"10 50 70 0 150 180\"");
            Assert.Contains("No cooked dishes from the open biomes.", Run("use Haldor key", "frames 3", "screen"));
            Run("press Tab");
            // Clearing the zone system's global keys brings up the boss message.
            Traverse.Create(ZoneSystem.instance).Field("m_globalKeys").GetValue<HashSet<string>>().Clear();
            Assert.Contains("Defeat a boss first", Run("use Haldor key"));
            // With FoodWheel off, the trader gives his plain greeting.
            Assert.Contains("> Haldor: Welcome, friend.", Run("set FoodWheel false", "use Haldor key"));
        }
    }
}
