using UnityEngine;
using Xunit;
using ExampleHost;

namespace ChefsKiss.Tests
{
    // Another player's minigame, as its own client writes it to its ZDO, shown here while
    // ShowOtherPlayers is on, with its sound while OtherPlayersSound is on.
    public class MultiplayerTests : HostTest
    {
        private static bool Shown(string name) => Host.Find(name) != null;

        [Fact]
        public void OthersBlowingMeatSpitStirFeastAndResultAreShownWithSoundOnlyWhileTheSettingsAreOn()
        {
            Start();
            Run("other Ragna piece_cookingstation", "zdo Ragna CookingQTE_item RawMeat", "zdo Ragna CookingQTE_slot 1",
                "zdo Ragna CookingQTE_act 1", "zdo Ragna CookingQTE_puff 1");
            Assert.Equal("RawMeat", Host.Find("piece_cookingstation").GetComponent<CookingStation>().m_slots[1].GetChild(0).name);
            Run("zdo Ragna CookingQTE_puff 2");
            Assert.True(Shown("CookingQTE_Sfx3D"));
            Run("set OtherPlayersSound false", "wait 2.5", "zdo Ragna CookingQTE_puff 3", "zdo Ragna CookingQTE_rseq 1");
            Assert.False(Shown("CookingQTE_Sfx3D"));

            // Turning a spit at the fire: the rod with her meat; then stirring at the cauldron: a ladle.
            Run("set OtherPlayersSound true", "other Ragna fire_pit", "zdo Ragna CookingQTE_act 3", "frames 1");
            Assert.True(Shown("CookingQTE_RemoteSpit"));
            Run("zdo Ragna CookingQTE_act 0", "other Ragna piece_cauldron", "zdo Ragna CookingQTE_item CarrotSoup", "zdo Ragna CookingQTE_act 4", "frames 1");
            Assert.False(Shown("CookingQTE_RemoteSpit"));
            Assert.True(Shown("CookingQTE_RemoteStir"));
            Run("set ShowOtherPlayers false", "frames 2");
            Assert.False(Shown("CookingQTE_RemoteStir"));

            // Her feast table on the cauldron while she works at it, only while shown.
            Run("zdo Ragna CookingQTE_feast FeastMeadows", "zdo Ragna CookingQTE_act 2", "frames 1");
            Assert.False(Shown("CookingQTE_FeastTable"));
            Run("set ShowOtherPlayers true", "frames 2");
            Assert.True(Shown("CookingQTE_FeastTable"));

            // A Chef's Kiss result: sparks over her head and its sound.
            Run("wait 2.5", "zdo Ragna CookingQTE_result 0", "zdo Ragna CookingQTE_rseq 2");
            Assert.True(Shown("CookingQTE_Sfx3D"));
        }
    }
}
