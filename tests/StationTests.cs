/*
 * Plays each cooking station's minigame end to end through scripted host input and checks the
 * inventory it leaves: raw items taken and cooked, burnt or refunded items returned. BlowFire and
 * Crank build reusable command sequences, and Count parses the host's inventory dump so assertions
 * compare item totals. Refusals, quitting mid-run and hover hints are checked through the screen
 * and message output in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChefsKiss.Tests
{
    // The stations' minigames from key+Use to the items they give.
    public class StationTests : HostTest
    {
        /// <summary>
        /// Opens the cooking station with the key, starts cooking, waits, and clicks through the
        /// start prompt. Callers append the puffs or waits they need.
        /// </summary>
        private static readonly string[] BlowFire = { "use piece_cookingstation key", "frames 3", "click Cook", "wait 1", "click 960 300", "wait 3" };

        private static int Count(string inv, string item)
        {
            // Sums the count on every inventory line for the item. For example, "inv: RawMeat x8
            // ..." splits to "x8" at index 2 and gives 8, and an item with no line counts as 0.
            return inv.Split('\n').Where(l => l.StartsWith("inv: " + item + " x")).Sum(l => int.Parse(l.Split(' ')[2].Substring(1)));
        }

        // Mouse strokes around the crank: eight glides a turn, `frames` frames each.
        private static IEnumerable<string> Crank(int turns, int frames)
        {
            yield return "mouse 1098 439";
            yield return "down";
            for (int k = 1; k <= turns * 8; k++)
                yield return FormattableString.Invariant($"glide {1008 + 90 * Math.Cos(k * Math.PI / 4):0} {439 + 90 * Math.Sin(k * Math.PI / 4):0} {frames}");
            yield return "up";
        }

        [Fact]
        public void BlowingInTheBandGivesTwoCookedAPanAndNoBlowingBurns()
        {
            Start();
            var puffs = Enumerable.Range(0, 30).SelectMany(_ => new[] { "click 960 300", "wait 0.45" });
            string kiss = Run(BlowFire.Concat(puffs).Concat(new[] { "wait 6", "inv" }).ToArray());
            // From the starting ten raw meat, the kiss takes two and gives back four cooked.
            Assert.Equal(8, Count(kiss, "RawMeat"));
            Assert.Equal(4, Count(kiss, "CookedMeat"));

            // Without puffs the meat burns: two more raw meat are taken and two coal come back.
            string burnt = Run(BlowFire.Concat(new[] { "wait 45", "wait 6", "inv" }).ToArray());
            Assert.Equal(6, Count(burnt, "RawMeat"));
            Assert.Equal(2, Count(burnt, "Coal"));
        }

        [Fact]
        public void BarPathPaysTheKissAndBatchIsCappedByStationBatch()
        {
            Start();
            string outp = Run("set OcaktaUfleme false", "set KolayMod true", "set CookingStationBatch 3", "use piece_cookingstation_iron key", "frames 3",
                "click +", "click +", "click +", "screen", "click Cook", "wait 1", "click 960 300", "wait 8", "inv");
            // Three + clicks under a batch cap of 3 show x3, and the cook takes three raw meat (10
            // to 7) and gives five cooked.
            Assert.Contains("] x3", outp);
            Assert.Equal(7, Count(outp, "RawMeat"));
            Assert.Equal(5, Count(outp, "CookedMeat"));
        }

        [Fact]
        public void NothingToCookAndABusyStationAreRefused()
        {
            Start();
            Assert.Contains("> You have nothing to cook", Run("take RawMeat", "take DeerMeat", "take NeckTail", "take FishRaw", "use piece_cookingstation key"));

            // With another player on the station, both key+Use and a plain item use are refused.
            // Clearing that player lets the item use through.
            string busy = Run("give RawMeat 2", "other Ragna piece_cookingstation", "use piece_cookingstation key", "useitem piece_cookingstation RawMeat");
            Assert.Contains("> Ragna is using this.", busy);
            Assert.Contains("useitem: False", busy);
            Assert.Contains("useitem: True", Run("other Ragna none", "useitem piece_cookingstation RawMeat"));

            // The oven's food switch goes through the same check.
            Run("other Ragna piece_oven", "hold CapsLock");
            Assert.False(GameBoot.Use(ExampleHost.Host.Find("piece_oven").GetComponent<CookingStation>().m_addFoodSwitch.gameObject));
            Assert.Contains("> Ragna is using this.", Run("release CapsLock"));
        }

        [Fact]
        public void OvenRefusesUnlitThenBakesKissGoodLateAndCancelTakesNothing()
        {
            Start();
            Assert.Contains("> Needs fire", Run("give BreadDough 3", "use piece_oven key"));
            Run("use piece_oven");
            // Logs every ~4 s keep the heat in the band; strokes on the bread turn it and take it out.
            string Bake(int strokes, int cycles, string fire, string pie, int y) =>
                Run(new[] { "use piece_oven key", "frames 3", "click Cook", "wait 1", "click 960 300", "wait 3" }
                    .Concat(Enumerable.Range(0, cycles).SelectMany(i => (i % 4 == 0 ? new[] { "click " + fire } : new string[0])
                        .Concat(i < strokes ? new[] { $"mouse 870 {y}", "down", $"glide 1070 {y} 30", $"glide 870 {y} 30", "up" } : new[] { "wait 1.05" })))
                    .Concat(pie != null ? new[] { "wait 0.3", "click " + pie } : new string[0]).Concat(new[] { "wait 5", "inv" }).ToArray());
            // The counts are running totals across the bakes: 5 bread after the first, 8 after the
            // second, and 12 after the studio-off bake. The late bake adds coal instead of bread.
            Assert.Equal(5, Count(Bake(23, 23, "920 405", null, 605), "Bread"));

            Run("give BreadDough 3");
            Assert.Equal(8, Count(Bake(17, 21, "920 405", "920 605", 605), "Bread"));

            Run("give BreadDough 3");
            // Fourteen idle cycles after the 17 strokes overcook the batch: all the dough is used
            // and three coal come out.
            string late = Bake(17, 31, "920 405", null, 605);
            Assert.Equal(3, Count(late, "Coal"));
            Assert.Equal(0, Count(late, "BreadDough"));

            Run("give BreadDough 2", "set StudioMode Off");
            Assert.Equal(12, Count(Bake(23, 23, "920 428", null, 580), "Bread"));

            Run("give BreadDough 2");
            string cancel = Run("use piece_oven key", "frames 3", "click Cook", "wait 1", "click 960 300", "wait 3", "click 920 428", "wait 5", "press Tab", "screen", "wait 5", "inv");
            Assert.Contains("Undercooked: ingredients refunded", cancel);
            Assert.Equal(2, Count(cancel, "BreadDough"));
        }

        [Fact]
        public void SpitRefusesUnlitFireCooksAtTheRightSpeedSlipsTooFastAndCancelGivesBack()
        {
            Start();
            Assert.Contains("> The fire isn't lit", Run("fuel hearth 0", "use hearth key"));

            string[] open = { "use fire_pit key", "frames 3", "click Cook", "wait 1", "click 960 300" };
            // Nine turns at fifteen frames per glide cook the meat: one raw is taken and two
            // cooked come back.
            string kiss = Run(open.Concat(Crank(9, 15)).Concat(new[] { "wait 4", "inv" }).ToArray());
            Assert.Equal(9, Count(kiss, "RawMeat"));
            Assert.Equal(2, Count(kiss, "CookedMeat"));

            // Forty turns at two frames per glide spin too fast, and the meat slips: one more raw
            // is gone and one coal is left.
            string slip = Run(open.Concat(Crank(40, 2)).Concat(new[] { "wait 64", "inv" }).ToArray());
            Assert.Equal(8, Count(slip, "RawMeat"));
            Assert.Equal(1, Count(slip, "Coal"));

            // Pressing Tab right after starting cancels, and the raw count stays at 8, so the
            // piece taken for the run came back.
            Assert.Equal(8, Count(Run("use fire_pit key", "frames 3", "click Cook", "wait 1", "press Tab", "wait 1", "inv"), "RawMeat"));
        }

        [Fact]
        public void RawItemsTakenBeforeQuittingComeBackOnTheNextStart()
        {
            Start();
            Assert.Equal(8, Count(Run("use piece_cookingstation key", "frames 3", "click Cook", "wait 1", "inv"), "RawMeat"));
            Host.Quit();
            Start();
            string back = Run("frames 2", "inv");
            Assert.Contains("> Ingredients refunded", back);
            Assert.Equal(10, Count(back, "RawMeat"));
            // A second run of frames shows no refund message, so the refund is given once per
            // start.
            Assert.DoesNotContain("> Ingredients refunded", Run("frames 2"));
        }

        [Fact]
        public void HoverHintsOnEveryStationAndNoHoverNameWhileAMinigameRuns()
        {
            Start();
            foreach (var s in new[] { "piece_cookingstation", "piece_oven", "fire_pit", "hearth", "piece_cauldron", "piece_preptable" })
                Assert.Contains("Caps Lock + E</b></color>] Chef's Kiss", Run("hover " + s));
            Assert.Contains("Caps Lock + E</b></color>] Food Wheel", Run("hover Haldor"));
            // While a minigame is open, the hover text for another station is empty.
            Assert.Equal("hover: " + Environment.NewLine, Run("use piece_cookingstation key", "frames 3", "hover piece_oven"));
            Assert.Contains("Stone oven", Run("press Tab", "wait 1", "hover piece_oven"));
        }
    }
}
