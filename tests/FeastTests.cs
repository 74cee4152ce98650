using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ExampleHost;

namespace ChefsKiss.Tests
{
    // A feast recipe at the cauldron (Feast Table unlocked) deals its games (to the players in the lobby), four shared
    // mistakes fail it, otherwise a Feast is placed with portions by the wins; a kissed feast gives
    // its timed bonus, is built with one portion more and keeps both when carried.
    public class FeastTests : HostTest
    {
        private static readonly string[] Ingredients = { "give Feaster 1", "give CookedDeerMeat 5", "give NeckTailGrilled 5", "give Dandelion 5", "give Seasoning 1" };

        private static Player Other(string name) => Player.GetAllPlayers().First(p => p.GetPlayerName() == name);
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private static int Count(string inv, string prefab) =>
            inv.Split('\n').Where(l => l.StartsWith("inv: " + prefab + " x")).Sum(l => int.Parse(l.Split(' ')[2].Substring(1)));

        private void OpenFeast(params string[] settings)
        {
            Start();
            Run("set GeneralMasteryRequirements \"10 50 0 100 150 180\"", "set StartMode Instant", "set KolayMod true");
            Run(settings);
            Run(Ingredients);
            Run("use piece_cauldron key", "frames 3");
            for (int i = 0; i < 14; i++) Run("press DownArrow");
            Run("click Whole roasted meadow boar", "click Cook", "frames 3");
        }

        // Runs the feast for up to that many seconds (while its screen is open) with no input but
        // the final sprinkle, played as a player does: the shaker held over the first open mark
        // until the grains on it and in the air make what it asks for. Returns what was on screen.
        private string Play(float seconds)
        {
            string seen = "";
            for (int f = 0; f < seconds * 60; f++)
            {
                var ui = Object.FindObjectsByType<CookingQTE.CauldronUIController>(FindObjectsSortMode.None).FirstOrDefault();
                if (ui == null) break;
                var step = Traverse.Create(ui).Field("_activeStep");
                bool down = false;
                if (step.GetValue() is CookingQTE.FeastSprinkleStep)
                {
                    var spot = step.Field("_spots").GetValue<System.Collections.IList>().Cast<object>().Select(Traverse.Create)
                        .FirstOrDefault(t => !t.Field("Done").GetValue<bool>());
                    if (spot != null)
                    {
                        var root = (RectTransform)step.Field("_root").GetValue<GameObject>().transform;
                        Input.HostSetMousePosition(root.TransformPoint(step.Method("UI", spot.Field("W").GetValue<Vector3>()).GetValue<Vector2>()));
                        down = spot.Field("Got").GetValue<int>() + step.Field("_grains").GetValue<System.Collections.IList>().Count < spot.Field("Need").GetValue<int>();
                    }
                }
                Input.HostSetMouseButton(0, down);
                Host.Frames(1);
                if (f % 60 == 0) seen += Run("screen");
            }
            Input.HostSetMouseButton(0, false);
            return seen;
        }

        private static GameObject Placed() => Host.Find("FeastMeadows_Material");

        // Alone: every game is this player's; the neck tail forced to the plain bar (full in KolayMod)
        // and the sprinkle are won, the other two missed (3 mistakes): 2 wins of 4 games, 5 portions.
        [Fact]
        public void SoloPlaysEveryGameAndPlacesTheFeastWithPortionsByTheWins()
        {
            OpenFeast("set RecipeMechanics true", "set Recipe1_0_RecipeID FeastMeadows", "set Recipe1_1_Ingredient NeckTailGrilled", "set Recipe1_1_Minigame Bar");
            string end = Play(150) + Run("inv");
            Assert.Contains("Game 3/4   Portions 1/4", end);
            Assert.Contains("Points 2/4", end);
            Assert.Contains("Whole roasted meadow boar x5", end);
            Assert.Equal(5, Zdo(Placed()).GetInt(ZDOVars.s_value));
            Assert.Equal(0, Count(end, "Dandelion"));
        }

        // Ragna joins the lobby as her client does; the host starts with a left click and deals her
        // every game but the first; she reports her games, the host plays its own and the sprinkle.
        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void LobbyDealsTheGuestHerGamesAndFourSharedMistakesFailAndRefund(int guestMisses)
        {
            OpenFeast("zdo Ragna CookingQTE_fRole 2", "zdo Ragna CookingQTE_fHost me");
            Assert.Contains("Setting up the feast", Run("frames 2", "screen"));
            string started = Run("wait 1", "click 960 540", "frames 2");
            Assert.Contains("> Joined the feast: Ragna", started);
            ZDO host = Zdo(Player.m_localPlayer.gameObject);
            Assert.Equal(Player.m_localPlayer.GetPlayerID() + ":CookedDeerMeat;" + Other("Ragna").GetPlayerID() + ":NeckTailGrilled,Dandelion",
                host.GetString("CookingQTE_fPlan"));
            Assert.Equal(2, host.GetInt("CookingQTE_fState"));
            Run("zdo Ragna CookingQTE_fDone 2", "zdo Ragna CookingQTE_fWins 2", "zdo Ragna CookingQTE_fScore 2.0", $"zdo Ragna CookingQTE_fMiss {guestMisses}");
            string end = Play(120) + Run("inv");
            if (guestMisses == 0)
            {
                Assert.Equal(0, Count(end, "CookedDeerMeat"));
                // Her two wins and the sprinkle's of four games: 10 portions x 3/4, rounded.
                Assert.Equal(8, Zdo(Placed()).GetInt(ZDOVars.s_value));
            }
            else
            {
                Assert.Contains("Feast failed: ingredients refunded", end);
                Assert.Equal(5, Count(end, "CookedDeerMeat"));
                Assert.Null(Placed());
            }
        }

        // Ragna's lobby at the cauldron, as her client writes it: key+Use joins it, her plan deals
        // this player the dandelion game, its result goes back to her and her "done" ends it.
        [Fact]
        public void KeyUseJoinsAnotherPlayersLobbyAndPlaysTheGameHerPlanDeals()
        {
            Start();
            Run("set StartMode Instant", "set KolayMod true", "other Ragna piece_cauldron",
                "zdo Ragna CookingQTE_fRole 1", "zdo Ragna CookingQTE_fState 1", "zdo Ragna CookingQTE_fItem FeastMeadows");
            Player ragna = Other("Ragna");
            ZDO me = Zdo(Player.m_localPlayer.gameObject);
            Assert.Contains("You joined Ragna's feast. Waiting for the host to start", Run("use piece_cauldron key", "frames 3", "screen"));
            Assert.Equal(2, me.GetInt("CookingQTE_fRole"));
            Assert.Equal(ragna.GetPlayerID(), me.GetLong("CookingQTE_fHost"));

            Assert.Contains("Game 1/1", Run("zdo Ragna CookingQTE_fPlan {Ragna}:CookedDeerMeat;{me}:Dandelion", "zdo Ragna CookingQTE_fState 2", "frames 3", "screen"));
            Assert.Contains("Ragna is finishing the feast...", Play(40));
            Assert.Equal(1, me.GetInt("CookingQTE_fDone"));
            Assert.Contains("The feast is ready!", Run("zdo Ragna CookingQTE_fState 4", "frames 3", "screen"));
            Assert.DoesNotContain("] ", Run("wait 3", "screen"));
        }

        // A Chef's Kiss feast the table could not take leaves its kiss pending: built, it gets one
        // portion more and the kiss; eaten, the bonus; picked up and built again it keeps what is
        // left and the kiss.
        [Fact]
        public void KissedFeastIsBuiltWithAPortionMoreKeepsItWhenCarriedAndGivesTheTimedBonus()
        {
            Start();
            Run("give FeastMeadows 1", "set BonusDuration 120");
            Traverse.Create(Player.m_localPlayer).Field("m_customData").GetValue<Dictionary<string, string>>()["CookingQTE_feastkiss_FeastMeadows"] = "1";
            Assert.Contains("( 11/11 )", Run("build FeastMeadows_Material", "frames 1", "hover FeastMeadows_Material"));

            Assert.Contains("> Chef's Kiss feast: Running and jumping stamina cost -20% (2 min)", Run("use FeastMeadows_Material"));
            var bonus = Player.m_localPlayer.GetSEMan().GetStatusEffects().Single(e => e.name == "CookingQTE_FeastBonus");
            Assert.Equal(120f, bonus.m_ttl);

            Assert.Contains("inv: FeastMeadows x1", Run("remove FeastMeadows_Material", "frames 1", "inv"));
            Assert.Contains("( 10/10 )", Run("build FeastMeadows_Material", "frames 1", "hover FeastMeadows_Material"));
            Assert.Equal(1, Zdo(Placed()).GetInt("CookingQTE_kiss"));
        }
    }
}
