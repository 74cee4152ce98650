/*
 * Drives the started host with scripted command strings passed to Run and checks how individual
 * settings change play: music during a minigame, translation files, photo mode, recipe rows and
 * controller access. Settings are changed with set commands mid-session, and where rows are added
 * or deleted the config file on disk is read back.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ChefsKiss.Tests
{
    // What the settings switch on or shape.
    public class SettingsTests : HostTest
    {
        [Fact]
        public void MusicIsLoweredWhileAMinigameRunsAndComesBackAfter()
        {
            Start();
            Assert.Contains("music: 1.00", Run("music"));
            // Opens the cooking station with the key, starts cooking and clicks through the start
            // prompt, so a minigame is running when the music level is read. Pressing Tab
            // afterwards leaves it, and the level must return to 1.00.
            string during = Run("set MusicVolumeDuring 0.2", "use piece_cookingstation key", "frames 3", "click Cook", "wait 1", "click 960 300", "wait 4", "music");
            Assert.Contains("music: 0.20", during);
            Assert.Contains("music: 1.00", Run("press Tab", "wait 2", "music"));
        }

        [Fact]
        public void ATranslationFileReplacesItsKeysAndABrokenOneKeepsWhatWasRead()
        {
            string dir = Path.Combine(ConfigDir, "ChefsKiss", "Translations");
            Directory.CreateDirectory(dir);
            // The JSON is cut off after its second key, so parsing fails partway. The key read
            // before the break still replaces the English text, while the unfinished key keeps the
            // English "Recipes".
            File.WriteAllText(Path.Combine(dir, "German.json"), "{ \"blowfire.subtitle\": \"Ins Feuer blasen\", \"craftmenu.recipes\": ");
            Start();
            string menu = Run("language German", "use piece_cookingstation key", "frames 3", "screen");
            Assert.Contains("Ins Feuer blasen", menu);
            Assert.Contains("] Recipes", menu);
            Assert.Contains("Blow on the fire", Run("press Tab", "language English", "use piece_cookingstation key", "frames 3", "screen"));
        }

        [Fact]
        public void PhotoModeFreezesAndResumesAndItsTestRecipeSpendsNothing()
        {
            Start();
            string pause = Run("set FotoModu true", "press P", "frames 3");
            Assert.Contains("> Foto: donduruldu", pause);
            Assert.Equal(0f, UnityEngine.Time.timeScale);
            Assert.Contains("> Foto: devam", Run("press P"));
            Assert.Equal(1f, UnityEngine.Time.timeScale);

            string menu = Run("use piece_cauldron key", "frames 3", "screen");
            Assert.Contains("] Foto: Boar meat", menu.Split('\n').First(l => l.StartsWith("[196,")));
            // With an instant start the photo-mode test recipe runs to its end, and the inventory
            // still shows all ten raw meat, so nothing was spent.
            Assert.Contains("inv: RawMeat x10 ", Run("set StartMode Instant", "click Cook", "wait 12", "inv"));
        }

        [Fact]
        public void ARecipeFromAnotherModIsListedOnlyOnceSetUpAndRowsAreAddedAndDeleted()
        {
            Start();
            // Sixteen DownArrow presses scroll the cauldron menu before each screen check, so a
            // listing further down is on screen.
            var scroll = Enumerable.Repeat("press DownArrow", 16).ToArray();
            Run("use piece_cauldron key", "frames 3");
            Assert.DoesNotContain("Hotpot", Run(scroll.Append("screen").ToArray()));
            Run("press Tab", "set RecipeMechanics true", "set Recipe1_0_RecipeID ChefHotpot", "use piece_cauldron key", "frames 3");
            Assert.Contains("] Hotpot (from another mod)", Run(scroll.Append("screen").ToArray()));

            Run("press Tab", "set AddAnotherRecipe true", "frames 2");
            Assert.Contains("Recipe2_1_Minigame", File.ReadAllText(CfgFile));
            // Setting row 2's Delete flag removes every Recipe2_ key from the file, while row 1's
            // recipe ID stays as set.
            Run("set Recipe2_9_Delete true", "frames 2");
            Assert.DoesNotContain("Recipe2_", File.ReadAllText(CfgFile));
            Assert.Contains("Recipe1_0_RecipeID = ChefHotpot", File.ReadAllText(CfgFile));
        }

        [Fact]
        public void HoldingThePadMenuButtonAndUseOpensTheMenuOnlyWithControllerSupportOn()
        {
            Start();
            var open = new[] { "pad on", "wait 2.5", "hold JoystickButton4", "use piece_cauldron", "release JoystickButton4", "frames 3", "screen" };
            Assert.DoesNotContain("] Cauldron", Run(open));
            Assert.Contains("] Cauldron", Run(new[] { "set ControllerEnabled true" }.Concat(open).ToArray()));
            // Unplugged, the pad leaves its mode, which would otherwise keep later menus from walking.
            Run("press Tab", "pad off", "wait 2.5", "use piece_cauldron key", "frames 2", "press Tab");
            // Reads the static Mode property of the Pad type through Harmony reflection after the
            // pad is unplugged and a menu is opened and closed.
            Assert.False(HarmonyLib.Traverse.Create(typeof(CookingQTE.Plugin).Assembly.GetType("CookingQTE.Pad")).Property("Mode").GetValue<bool>());
        }
    }
}
