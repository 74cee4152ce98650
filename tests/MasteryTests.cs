/*
 * Counts Chef's Kisses per biome in the player's custom data and checks tier announcements, perk
 * effects and the Mastery switch. CookMeat is one fixed script: it cooks at the iron station,
 * prints the screen each second for twelve seconds, closes with Tab and dumps the inventory.
 * Choose picks a perk in the prep table's Mastery tab. Each test sets its requirement strings
 * before the first cook.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ChefsKiss.Tests
{
    // Each Chef's Kiss counts for its biome; tiers are announced; a chosen perk acts on the
    // player once two foods of its biome are eaten; FireKeeper and Thrifty; Mastery off; general unlocks.
    public class MasteryTests : HostTest
    {
        // Boar meat on the iron station's plain bar: in KolayMod a kiss with no input (Meadows).
        private static readonly string[] CookMeat = new[] { "use piece_cookingstation_iron key", "frames 3", "click Cook", "wait 1", "click 960 300" }
            .Concat(Enumerable.Repeat(new[] { "wait 1", "screen" }, 12).SelectMany(l => l)).Concat(new[] { "press Tab", "inv" }).ToArray();

        /// <summary>
        /// Read through Traverse; the Meadows kiss count sits under CookingQTE_Usta_Cayir as a
        /// number string.
        /// </summary>
        private static Dictionary<string, string> Data => Traverse.Create(Player.m_localPlayer).Field("m_customData").GetValue<Dictionary<string, string>>();

        /// <summary>
        /// Sums every matching stack line, taking the third space-separated field without its x, so
        /// "inv: RawMeat x6" gives 6.
        /// </summary>
        private static int Count(string inv, string prefab) =>
            inv.Split('\n').Where(l => l.StartsWith("inv: " + prefab + " x")).Sum(l => int.Parse(l.Split(' ')[2].Substring(1)));

        private string Choose(string biome, string perk) =>
            Run("use piece_preptable key", "frames 3", "click Mastery", "click " + biome, "click " + perk, "screen", "press Tab");

        [Fact]
        public void KissesCountForTheirBiomeAnnounceTiersAndTheChosenPerkActsScaledWithItsIcon()
        {
            Start();
            Run("set OcaktaUfleme false", "set KolayMod true",
                "set MasteryRequirements \"1/2/3/40/50 12/22/32/42/52 14/24/34/44/54 16/26/36/46/56 18/28/38/48/58 20/30/40/50/60\"");
            // The first MasteryRequirements group starts 1/2, so the first kiss opens the first
            // choice and the second kiss the next, which leaves the stored count at 2.
            Assert.Contains("Meadows mastery: choose a new skill! (Hearth Sage / Thrifty)", Run(CookMeat));
            Assert.Contains("Meadows mastery: choose a new skill! (Woodcutter / Miner)", Run(CookMeat));
            Assert.Equal("2", Data["CookingQTE_Usta_Cayir"]);

            Assert.Contains("Woodcutter (chosen)", Choose("Meadows", "Woodcutter"));
            Assert.Contains("chop=10 ", Run("stats"));
            string active = Run("eat CookedMeat", "eat Raspberry", "wait 1.2", "stats");
            // After two Meadows foods, Woodcutter adds 2 chop per unit of MasteryEffectMultiplier:
            // 10 base, 12 at 1 and 14 at 2.
            Assert.Contains("chop=12 ", active);
            Assert.Contains("effect: CookingQTE_Perk_3 (Woodcutter)", active);
            Assert.Contains("> Mastery active: Woodcutter", active);
            Assert.Contains("chop=14 ", Run("set MasteryEffectMultiplier 2", "wait 1.2", "stats"));
            Assert.DoesNotContain("effect: CookingQTE_Perk_", Run("set MasteryStatusIcons false", "wait 1.2", "stats"));
        }

        [Fact]
        public void ThriftyGivesHalfTheIngredientsBackAndFireKeeperTurnsABurnIntoARefund()
        {
            Start();
            Run("set OcaktaUfleme false", "set KolayMod true",
                "set MasteryRequirements \"1/20/30/40/50 12/22/32/42/52 14/24/34/44/54 16/26/36/46/56 18/28/38/48/58 20/30/40/50/60\"");
            // After a plain cook RawMeat is 6. Under Thrifty it falls to 4 with 2 refunded. Hearth
            // Sage then runs with KolayMod off, where no input would burn the dish, and RawMeat
            // stays at 4.
            Assert.Equal(6, Count(Run(CookMeat), "RawMeat"));
            Choose("Meadows", "Thrifty");
            string half = Run(CookMeat);
            Assert.Contains("> Meadows mastery: 2 ingredients refunded", half);
            Assert.Equal(4, Count(half, "RawMeat"));

            Choose("Meadows", "Hearth Sage");
            string saved = Run(new[] { "set KolayMod false" }.Concat(CookMeat).ToArray());
            Assert.Contains("your Meadows dish didn't burn!", saved);
            Assert.Equal(4, Count(saved, "RawMeat"));
        }

        [Fact]
        public void MasteryOffCountsNothingAndHidesTheTabAndGeneralUnlocksFollowTheirRequirements()
        {
            Start();
            Run("set OcaktaUfleme false", "set KolayMod true", "set GeneralMasteryRequirements \"10 1 70 100 150 180\"", "set Mastery false");
            // With Mastery off, no count key is written and neither tab shows. With it back on,
            // one kiss stores "1" and the cauldron lists both tabs.
            string off = Run(CookMeat.Concat(new[] { "use piece_preptable key", "frames 3", "screen", "press Tab" }).ToArray());
            Assert.False(Data.ContainsKey("CookingQTE_Usta_Cayir"));
            Assert.DoesNotContain("] Mastery", off);
            Assert.DoesNotContain("] Menu", off);

            string on = Run(new[] { "set Mastery true" }.Concat(CookMeat).Concat(new[] { "use piece_cauldron key", "frames 3", "screen" }).ToArray());
            Assert.Equal("1", Data["CookingQTE_Usta_Cayir"]);
            Assert.Contains("] Mastery", on);
            Assert.Contains("] Menu", on);
        }
    }
}
