/*
 * Checks how difficulty settings reach a chop step and the station menu. The forced tier and easy
 * mode set its MaxPoints, the tier tuning settings scale its static timing properties, and the
 * menu shows the forced tier name.
 */
using HarmonyLib;
using Xunit;

namespace ChefsKiss.Tests
{
    // Tier and Easy through a step: the forced test tier picks the chop count, easy mode overrides it.
    public class TierTests : StepTest
    {
        [Theory]
        [InlineData("Kolay", "false", 3)]
        [InlineData("Zor", "false", 5)]
        [InlineData("Zor", "true", 1)]
        public void ForcedTierPicksTheCutCountAndEasyModeOverridesIt(string tier, string easy, int cuts)
        {
            Open("piece_cauldron", "MinceMeatSauce", "Minced meat sauce", "RawMeat:Chop", $"set ZorlukDenemesi {tier}", $"set KolayMod {easy}", "set StartMode Instant");
            Reach("MeatChopStep", null);
            // Kolay gives 3 chops and Zor 5. With KolayMod true, Zor drops to 1.
            Assert.Equal(cuts, Step.MaxPoints);
        }

        [Fact]
        public void TheTiersSpeedAndPrecisionSettingsScaleTheStep()
        {
            Open("piece_cauldron", "MinceMeatSauce", "Minced meat sauce", "RawMeat:Chop", "set ZorlukDenemesi Kolay", "set CookingSkillEase 0",
                "set EasySpeed 0.5", "set EasyPrecision 2", "set StartMode Instant");
            Reach("MeatChopStep", null);
            var chop = Traverse.Create(typeof(CookingQTE.MeatChopStep));
            // With EasySpeed 0.5, EasyPrecision 2 and CookingSkillEase 0, these static values must
            // be 7 and 0.07, each to three decimals.
            Assert.Equal(7f, chop.Property("PassDuration").GetValue<float>(), 3);
            Assert.Equal(0.07f, chop.Property("HitTolerance").GetValue<float>(), 3);
        }

        [Fact]
        public void TheMenuShowsTheForcedTier()
        {
            Start();
            Assert.Contains("] Easy", Run("use piece_cookingstation key", "frames 3", "screen"));
            // Tab closes the open menu before the tier is changed and the station is used again.
            Assert.Contains("] Hard", Run("press Tab", "set ZorlukDenemesi Zor", "use piece_cookingstation key", "frames 3", "screen"));
        }
    }
}
