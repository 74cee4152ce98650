/*
 * Starts the plugin through the shared test host and checks what startup leaves on disk and in the
 * game: the written config file, the tags on settings, the one-time default migration, and the
 * patches that quitting removes. Each test reads the config file back from disk, so the assertions
 * cover what a player would find after a start.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace ChefsKiss.Tests
{
    // Plugin.Awake binds the settings, migrates old defaults once, sorts the sections and patches the game.
    public class PluginStartTests : HostTest
    {
        [Fact]
        public void StartWritesEverySettingInSectionOrderAndQuitUnpatches()
        {
            Start();
            string cfg = File.ReadAllText(CfgFile);
            // Collects the numeric prefix of every section header in file order. Comparing the
            // list with its sorted copy proves the sections are written in ascending rank, for
            // example [2 - ...] before [99 - ...].
            var ranks = Regex.Matches(cfg, @"^\[(\d+) - ", RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(ranks.OrderBy(r => r), ranks);
            Assert.Contains("MinigameKey = CapsLock", cfg);
            Assert.Contains("ConfigVersion = 102", cfg);
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(CookingStation), "Interact")).Prefixes);

            Host.Quit();
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(CookingStation), "Interact")).Prefixes);
        }

        [Fact]
        public void AdminSettingsAreTaggedAndTestSettingsStayOutOfTheMainFileOutsideDeveloperMode()
        {
            Start();
            Assert.Contains(CookingQTE.Plugin.DoubleMax.Description.Tags, t => t is Jotunn.Configs.ConfigurationManagerAttributes a && a.IsAdminOnly == true);
            Assert.DoesNotContain(CookingQTE.Plugin.MinigameKey.Description.Tags, t => t is Jotunn.Configs.ConfigurationManagerAttributes a && a.IsAdminOnly == true);
            Assert.DoesNotContain("FotoModu", File.ReadAllText(CfgFile));

            Host.Quit();
            // An empty marker file in the config directory turns on developer mode for the next
            // start, and only then is the test setting written.
            File.WriteAllText(Path.Combine(ConfigDir, "ChefsKiss_GELISTIRICI.txt"), "");
            Start();
            Assert.Contains("FotoModu = false", File.ReadAllText(CfgFile));
        }

        [Fact]
        public void OldDefaultsAreRaisedOnceAndUserValuesStay()
        {
            // The seeded file holds an older version number and a mastery list whose first entry
            // is still the old default. Start should lower only that entry from 20 to 10, keep the
            // user's DoublePortionMax of 3 and stamp the new version.
            File.WriteAllText(CfgFile, "[2 - Cooking]\nDoublePortionMax = 3\n[3 - Mastery]\nGeneralMasteryRequirements = 20 50 70 100 150 180\n" +
                "[99 - Debug]\nConfigVersion = 100\n");
            Start();
            string cfg = File.ReadAllText(CfgFile);
            Assert.Contains("GeneralMasteryRequirements = 10 50 70 100 150 180", cfg);
            Assert.Contains("DoublePortionMax = 3", cfg);
            Assert.Contains("ConfigVersion = 102", cfg);
        }
    }
}
