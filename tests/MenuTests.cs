/*
 * Opens the station recipe menu through host commands and checks where it is drawn and how keys,
 * walking and a skipped result act on it. The last test checks that a perk picked in its Mastery
 * tab takes effect. Bars configures slot 1 only, with every ingredient on the Bar minigame.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ChefsKiss.Tests
{
    // The recipe menu every station opens (CraftingMenu), and its Mastery tab (the mastery perk choice).
    public class MenuTests : HostTest
    {
        private void Bars(string recipe, params string[] items)
        {
            Run("set RecipeMechanics true", $"set Recipe1_0_RecipeID {recipe}");
            for (int i = 0; i < items.Length; i++)
                Run($"set Recipe1_{i + 1}_Ingredient {items[i]}", $"set Recipe1_{i + 1}_Minigame Bar");
        }

        [Fact]
        public void MenuMovesToTheCraftingPanelOnceTheInventoryMeasuredIt()
        {
            Start();
            // The first key menu is drawn at a different spot than after a plain Use has opened
            // and closed the inventory once.
            Assert.Contains("[193,763 400x34] Cauldron", Run("use piece_cauldron key", "frames 3", "screen"));
            Run("press Tab", "use piece_cauldron", "press Tab");
            Assert.Contains("[158,839 400x34] Cauldron", Run("use piece_cauldron key", "frames 3", "screen"));
        }

        // Keys pick the second row and cook it; Space on the result skips it, and the menu
        // opens again on the same row.
        [Fact]
        public void KeysCookTheRowAndTheMenuReopensOnItAfterASkippedResult()
        {
            Start();
            Bars("CarrotSoup", "Mushroom", "Carrot");
            Run("set KolayMod true", "set StartMode Instant", "use piece_cauldron key", "frames 3", "press DownArrow", "press Return");
            string result = "";
            // Polls once a second, up to 50 times, until the result card's Total line is printed.
            for (int i = 0; i < 50 && !result.Contains("] Total"); i++) result = Run("wait 1", "screen");
            // Mushroom and carrot 1/1 each, the stir left alone 0/0.5: the cauldron dish's three steps.
            Assert.Contains("Points 2/2.5", result);
            // After Space skips the card, the menu is back on Carrot soup in its 292x30 row, and
            // the soup is already in the inventory.
            string reopened = Run("press Space", "frames 5", "screen");
            Assert.Matches(new Regex(@"292x30\] Carrot soup"), reopened);
            Assert.DoesNotContain("] Total", reopened);
            Assert.Contains("inv: CarrotSoup x1", Run("inv"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WalkingAwayClosesTheMenuOnlyWhenWalkingInMenusIsOn(bool walk)
        {
            Start();
            Run($"set WalkInMenu {walk}", "use piece_cauldron key", "frames 3");
            var start = Player.m_localPlayer.transform.position;
            Assert.Contains("] Cauldron", Run("hold W", "wait 0.5", "screen"));
            // Holding W moves the player more than 0.5 units only when WalkInMenu is on. Three
            // seconds later the menu is gone in that case and still open otherwise, and Tab closes
            // it either way.
            Assert.Equal(walk, Vector3.Distance(start, Player.m_localPlayer.transform.position) > 0.5f);
            Assert.Equal(!walk, Run("wait 3", "release W", "screen").Contains("] Cauldron"));
            Assert.DoesNotContain("] Cauldron", Run("press Tab", "screen"));
        }

        [Fact]
        public void PerkChosenInTheMasteryTabIsActive()
        {
            Start();
            Bars("BarleyFlour", "Barley");
            Run("set KolayMod true", "set StartMode Instant", "set UstalikHepsiAcik true",
                "set MasteryRequirements \"10/20/30/40/50 12/22/32/42/52 14/24/34/44/54 16/26/36/46/56 1/28/38/48/58 20/30/40/50/60\"");
            // Only the fifth MasteryRequirements group starts at 1, and the single Barley flour
            // kiss announces Plains, which Mastery.Has is queried with as the Biome value Ova.
            Assert.Contains("Plains mastery: choose a new skill!", Run("use piece_preptable key", "frames 3", "click Prepare", "wait 7", "screen"));
            Assert.Contains("Plains  1 Chef's Kiss", Run("click Mastery", "click Plains", "screen"));
            var mastery = typeof(CookingQTE.Plugin).Assembly.GetType("CookingQTE.Mastery");
            object plains = Enum.Parse(typeof(CookingQTE.Plugin).Assembly.GetType("CookingQTE.Biome"), "Ova");
            object thrifty = Enum.Parse(typeof(CookingQTE.Plugin).Assembly.GetType("CookingQTE.Perk"), "Thrifty");
            // Calls the static Has by reflection: false before Thrifty is clicked, true after.
            Func<bool> has = () => (bool)mastery.GetMethod("Has").Invoke(null, new[] { plains, thrifty });
            Assert.False(has());
            Assert.Contains("Thrifty (chosen)", Run("click Thrifty", "screen"));
            Assert.True(has());
        }
    }
}
