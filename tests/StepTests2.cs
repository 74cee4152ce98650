/*
 * Drives a range of cooking steps end to end. Each test opens a station with a recipe, forced step
 * kinds and setup commands, reaches the named step, then plays it one left-button state per frame
 * and asserts the final score. Most players are iterators that read the step's private fields
 * through Traverse on every frame, so they follow the live phase, marker, timer and item state
 * rather than fixed timings. They splice in Glide and Key as sub-sequences with foreach. Points in
 * the step's local space, world space or root RectTransform are converted before the mouse moves.
 * A last theory checks that seven steps left alone score under half.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using CookingQTE;

namespace ChefsKiss.Tests
{
    // FishClean, Pie, FeastArrange, FeastSprinkle, FeastPour, Peel, MushroomClean,
    // EggCrack, Grind, Stuff and Reheat, each made by CauldronUIController.CreateStep and played from
    // the mouse and keys. A player is a sequence of left-button states, one a frame.
    public class StepTests2 : StepTest
    {
        /// <summary>
        /// Adapts an iterator player to Play's per-frame callback, which advances the enumerator
        /// once per frame. Once the sequence ends, MoveNext is false and the &amp;&amp;
        /// short-circuits, so every remaining frame reads as released.
        /// </summary>
        private float PlayAll(IEnumerable<bool> player)
        {
            var e = player.GetEnumerator();
            return Play(() => e.MoveNext() && e.Current);
        }

        /// <summary>
        /// Calls the step's own private UI conversion on a local point.
        /// </summary>
        private Vector2 UI(Vector3 local) => _s.Method("UI", local).GetValue<Vector2>();
        /// <summary>
        /// Goes through the step's private _studio, so it only works for steps that have one.
        /// </summary>
        private Vector2 World(Vector3 world) => ((Studio)_s.Field("_studio").GetValue()).WorldToUI(world);
        private T Get<T>(object o, string field) => Traverse.Create(o).Field(field).GetValue<T>();
        /// <summary>
        /// Reads a static property of the step's runtime type. Convert.ToSingle accepts whatever
        /// numeric type the property has.
        /// </summary>
        private float Static(string property) => Convert.ToSingle(Traverse.Create(Step.GetType()).Property(property).GetValue());

        // Moves the mouse in a straight line to a point of the step's root over n frames, the button held or not.
        private IEnumerable<bool> Glide(Vector2 local, int n, bool held)
        {
            // The target goes through the root RectTransform's TransformPoint, while the start is
            // the current mouse position.
            var rt = (RectTransform)((GameObject)_s.Field("_root").GetValue()).transform;
            // The start is read once, so each frame covers an equal share of the path. With n =
            // 10, frame 1 is 10% of the way and frame 10 lands exactly on the target.
            Vector3 from = Input.mousePosition, to = rt.TransformPoint(local);
            for (int k = 1; k <= n; k++)
            {
                SetPos(Vector3.Lerp(from, to, k / (float)n));
                yield return held;
            }
        }

        /// <summary>
        /// A press and a release each take a frame of their own, with the button up.
        /// </summary>
        private IEnumerable<bool> Key(KeyCode key, bool down)
        {
            SetKey(key, down);
            yield return false;
        }

        private void Feast(string recipe, string label, params string[] lines)
        {
            // These three commands come before the caller's lines. The cauldron is opened with no
            // forced steps.
            var all = new List<string> { "set ZiyafetBastanAcik true", "give Feaster 1", "give Seasoning 1" };
            all.AddRange(lines);
            Open("piece_cauldron", recipe, label, "", all.ToArray());
        }

        // The knife is drawn slowly along the guide, then each bone is pulled out along its own axis;
        // without the studio the step falls back to the bar, which scores nothing left alone.
        [Theory]
        [InlineData("Screen", "FishCleanStep")]
        [InlineData("Off", "BarStep")]
        public void FishCleanCutsAlongTheGuideAndPullsEveryBone(string studio, string type)
        {
            Open("piece_preptable", "FishAndBreadUncooked", "Uncooked fish 'n' bread", "BreadDough:Bar", $"set StudioMode {studio}",
                "set StartMode Countdown", "give FishAnglerRaw 1", "give BreadDough 2");
            // The studio setting decides which step type is reached, and the two types carry
            // different labels.
            Reach(type, type == "BarStep" ? "Keep" : "Cut and debone");
            if (type == "BarStep") Assert.Equal(0f, Play(() => false));
            else Assert.Equal(1f, PlayAll(Fish()));
        }

        private IEnumerable<bool> Fish()
        {
            while (_s.Field("_phase").GetValue().ToString() == "Cut" && !_s.Field("_running").GetValue<bool>()) yield return false;
            // Moves to the guide's start without pressing.
            foreach (var b in Glide(_s.Field("_uiA").GetValue<Vector2>(), 30, false)) yield return b;
            // A single pressed frame at the start point begins the cut.
            yield return true;
            Vector2 a = _s.Field("_uiA").GetValue<Vector2>(), z = _s.Field("_uiB").GetValue<Vector2>();
            // Aims 2% of the A→B vector past B, so the slow 300-frame drag ends beyond the guide's
            // end.
            foreach (var b in Glide(z + (z - a) * 0.02f, 300, true)) yield return b;
            while (_s.Field("_phase").GetValue().ToString() != "Bones") yield return false;
            // Waits 90 idle frames after the Bones phase begins before touching a bone.
            for (int k = 0; k < 90; k++) yield return false;
            foreach (var bone in (IEnumerable)_s.Field("_bones").GetValue())
            {
                Vector3 tip = Get<Vector3>(bone, "Tip"), dir = Get<Vector3>(bone, "Dir");
                foreach (var b in Glide(World(tip), 20, false)) yield return b;
                yield return true;
                // Pulls to 1.1 times the bone's length along Dir from its tip, then releases for a
                // frame.
                foreach (var b in Glide(World(tip + dir * Get<float>(bone, "Length") * 1.1f), 70, true)) yield return b;
                yield return false;
            }
        }

        // Each asked slice dragged from its pile into the lit wedge, then the lattice strips laid on
        // their slots, lifting the crossing strips for the weave.
        [Fact]
        public void PiePlacesTheAskedSlicesAndWeavesTheLattice()
        {
            Open("piece_preptable", "LoxPieUncooked", "Unbaked lox pie", "Cloudberry:Bar LoxMeat:Bar BarleyFlour:Bar",
                "give LoxMeat 2", "give Cloudberry 2");
            Reach("PieStep", "Place each slice");
            Assert.Equal(1f, PlayAll(Pie()));
        }

        private IEnumerable<bool> Pie()
        {
            while (_s.Field("_phase").GetValue().ToString() == "Place")
            {
                // Idles until a slice is asked for.
                if (!_s.Field("_markerOn").GetValue<bool>()) { yield return false; continue; }
                // PileP takes the marker's berry flag, so the drag starts from the pile of the
                // asked kind.
                Vector2 pile = _s.Method("PileP", _s.Field("_markerBerry").GetValue<bool>()).GetValue<Vector2>();
                Vector2 wedge = _s.Method("WedgeCenter", _s.Field("_activeWedge").GetValue<int>()).GetValue<Vector2>();
                // Pile and wedge points are 2D (x, z) pairs. Piles sit at height 0 and wedges at
                // _hBase.
                foreach (var b in Glide(UI(new Vector3(pile.x, 0f, pile.y)), 10, false)) yield return b;
                yield return true;
                foreach (var b in Glide(UI(new Vector3(wedge.x, F("_hBase"), wedge.y)), 20, true)) yield return b;
                yield return false;
            }
            float y = F("_stripY");
            // The lattice phase ends when the step's Current strip becomes null.
            for (object strip; (strip = _s.Property("Current").GetValue()) != null; )
            {
                bool across = Get<bool>(strip, "Horizontal");
                float slot = Get<float>(strip, "Slot");
                // Before a vertical strip is laid, every placed horizontal strip whose Lifted flag
                // differs from ShouldUnder gets one click. Each click is one pressed frame then
                // one released frame.
                if (!across)
                    foreach (var h in (IEnumerable)_s.Field("_strips").GetValue())
                    {
                        if (!Get<bool>(h, "Horizontal") || !Get<bool>(h, "Placed")
                            || _s.Method("ShouldUnder", strip, h).GetValue<bool>() == Get<bool>(h, "Lifted")) continue;
                        float off = Get<float>(h, "Slot") + Get<float>(h, "Off");
                        // The click lands at x = −0.6 × Chord(offset), on the strip's left part at
                        // its own slot plus offset.
                        foreach (var b in Glide(UI(new Vector3(-_s.Method("Chord", off).GetValue<float>() * 0.6f, y, off)), 8, false)) yield return b;
                        yield return true;
                        yield return false;
                    }
                // Grabs the next strip from a point at 1.28 × _R along x.
                foreach (var b in Glide(UI(new Vector3(F("_R") * 1.28f, 0f, 0f)), 10, false)) yield return b;
                yield return true;
                // Horizontal strips are dropped at z = slot, vertical ones at x = slot.
                foreach (var b in Glide(UI(across ? new Vector3(0f, y, slot) : new Vector3(slot, y, 0f)), 20, true)) yield return b;
                yield return false;
                yield return false;
            }
        }

        // Press as the ring meets the mushroom, hold, let go as it grows back to it.
        [Fact]
        public void StuffPressesAndReleasesOnTheRing()
        {
            Open("piece_preptable", "MagicallyStuffedShroomUncooked", "Uncooked stuffed mushroom", "MushroomMagecap:Bar Turnip:Bar BloodClot:Bar",
                "set StartMode Instant", "give MushroomMagecap 3", "give BloodClot 1", "give Turnip 1");
            Reach("StuffStep", null);
            // held carries over between frames. It changes only on the conditions below.
            bool held = false;
            float score = Play(() =>
            {
                string phase = _s.Field("_phase").GetValue().ToString();
                // Uses the step's own timer advanced by one frame, so the decision is made for the
                // scale the ring will have on the coming frame.
                float t = F("_t") + Dt;
                // The shrink runs from 2.6 to 0.35. Pressing starts once the predicted scale is at
                // most 1.02: at t/ShrinkTime = 0.70 it is 1.025 (not yet), at 0.71 it is about
                // 1.0025 (press).
                if (phase == "Shrink" && !held) held = Mathf.Lerp(2.6f, 0.35f, t / Static("ShrinkTime")) <= 1.02f;
                else if (phase == "Expand" && held) held = Mathf.Lerp(0.35f, 2.6f, t / Static("ExpandTime")) < 0.98f;
                else if (phase == "Gap") held = false;
                // During Expand the button is let go once the predicted scale reaches 0.98, at
                // t/ExpandTime = 0.28. Gap always releases.
                return held;
            });
            Assert.Equal(1f, score);
        }

        // Each strip grabbed at its front and drawn straight down at an even speed.
        [Fact]
        public void PeelDrawsEveryStripDownAtAnEvenPace()
        {
            Open("piece_preptable", "HoneyGlazedChickenUncooked", "Uncooked honey glazed chicken", "Honey:Bar Turnip:Bar", "give Turnip 2", "give ChickenMeat 1", "give Honey 3");
            Reach("PeelStep", "Peel");
            Assert.Equal(1f, PlayAll(Peel()));
        }

        private IEnumerable<bool> Peel()
        {
            foreach (var strip in (IEnumerable)_s.Field("_strips").GetValue())
            {
                foreach (var b in Glide(World(_s.Method("FrontWorld", strip).GetValue<Vector3>()), 10, false)) yield return b;
                yield return true;
                // The drag is measured from where the press happened.
                Vector3 at = Input.mousePosition;
                // Stops drawing as soon as the strip leaves Idle, or after 599 frames.
                for (int k = 1; Get<object>(strip, "State").ToString() == "Idle" && k < 600; k++)
                {
                    // Moves down 160/60 ≈ 2.67 pixels per frame, at an even rate.
                    SetPos(at - new Vector3(0f, k * 160f / 60f, 0f));
                    yield return true;
                }
                yield return false;
            }
        }

        // The asked key (W A S D) late in its window, then each dirt spot rubbed in small circles.
        [Fact]
        public void MushroomCleanPullsOnTheKeysAndRubsTheSpots()
        {
            Open("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:MushroomClean Carrot:Bar");
            Reach("MushroomCleanStep", "Clean");
            Assert.Equal(1f, PlayAll(Mushroom()));
        }

        private IEnumerable<bool> Mushroom()
        {
            // _curKey indexes this array, so 0 to 3 stand for W, A, S and D.
            var keys = new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };
            for (int k = 0; ; k++)
            {
                string phase = _s.Field("_phase").GetValue().ToString();
                // Answers only once _keyT is at most a fifth of KeyTime.
                if (phase == "Key" && F("_keyT") / Static("KeyTime") <= 0.2f)
                {
                    // Presses the asked key, then releases it, over two frames.
                    KeyCode key = keys[_s.Field("_curKey").GetValue<int>()];
                    foreach (var b in Key(key, true)) yield return b;
                    foreach (var b in Key(key, false)) yield return b;
                }
                else if (phase == "Wipe" && _s.Field("_spotIndex").GetValue<int>() < ((IList)_s.Field("_spots").GetValue()).Count)
                {
                    object spot = ((IList)_s.Field("_spots").GetValue())[_s.Field("_spotIndex").GetValue<int>()];
                    // Holds no button. The mouse is set straight to 20 pixels around the current
                    // spot, and the angle advances 1.3 rad per loop pass, about 4.8 passes a
                    // circle.
                    Mouse(UI(_s.Method("SpotWorld", spot).GetValue<Vector3>()) + 20f * new Vector2(Mathf.Cos(k * 1.3f), Mathf.Sin(k * 1.3f)));
                    yield return false;
                }
                else yield return false;
            }
        }

        // The tap lands in the gold of the swing; Q and E are held and pressed late in their windows.
        [Theory]
        [InlineData("piece_preptable", "VikingCupcakeUncooked", "Unbaked cupcake", "Barley:Bar Honey:Bar", "true", false)]
        [InlineData("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:EggCrack Carrot:Bar", "true", true)]
        [InlineData("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:EggCrack Carrot:Bar", "false", false)]
        public void EggCrackTapsInTheGoldAndOpensOnTheKeys(string station, string recipe, string label, string forced, string world, bool inWorld)
        {
            Open(station, recipe, label, forced, $"set DunyadaYumurta {world}", "give ChickenEgg 1");
            Reach("EggCrackStep", "Crack");
            // Only the cauldron row with the flag set to true puts the egg in the world.
            Assert.Equal(inWorld, _s.Field("_world").GetValue<bool>());
            Assert.Equal(1f, PlayAll(Egg()));
            // The cut halves sit on their holders' axes: against the hidden egg they turn only about the view's z.
            Transform pivot = ((GameObject)_s.Field("_eggPivot").GetValue()).transform;
            // The egg's rotation is undone and the pivot's applied, so each piece's forward can be
            // compared in the pivot's frame.
            Transform egg = ((StudioProp)_s.Field("_eggProp").GetValue()).Root.GetComponentInChildren<MeshRenderer>(true).transform;
            foreach (string half in new[] { "_halfL", "_halfR" })
                foreach (Transform piece in ((GameObject)_s.Field(half).GetValue()).transform)
                    Assert.True(Vector3.Dot(Vector3.forward, piece.localRotation * Quaternion.Inverse(egg.rotation) * pivot.rotation * Vector3.forward) > 0.999f);
        }

        private IEnumerable<bool> Egg()
        {
            var keys = new[] { KeyCode.Q, KeyCode.E };
            while (true)
            {
                string phase = _s.Field("_phase").GetValue().ToString();
                // Taps only while no strike has been made, shown by a negative _strikeT.
                if (phase == "Tap" && F("_strikeT") < 0f)
                {
                    // step is how far the swing moves in one frame.
                    float step = Dt / Static("FillTime");
                    // Presses on the frame whose next swing value falls within 0.6 step of 0.54,
                    // on the first upward pass only. With step = 0.02 the window is 0.528 to
                    // 0.552; it is 0.024 wide, more than one step, so a frame always lands in it.
                    yield return Math.Abs(Mathf.PingPong(F("_swing") + step, 1f) - 0.54f) <= step * 0.6f && F("_swing") + step < 1f;
                }
                else if (phase == "Open" && F("_qeT") / Static("QeTime") <= 0.2f)
                {
                    int first = _s.Field("_qeFirst").GetValue<int>();
                    // In stage 0 the first key is pressed and kept held.
                    if (_s.Field("_qeStage").GetValue<int>() == 0) foreach (var b in Key(keys[first], true)) yield return b;
                    else
                    {
                        // In the next stage the other key is pressed, then both are released,
                        // other key first.
                        foreach (var b in Key(keys[1 - first], true)) yield return b;
                        foreach (var b in Key(keys[1 - first], false)) yield return b;
                        foreach (var b in Key(keys[first], false)) yield return b;
                    }
                }
                else yield return false;
            }
        }

        // Three turns a second around the mortar, always the way the arrows point.
        [Fact]
        public void GrindTurnsFastTheWayTheArrowsPoint()
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Grind", "set StartMode Countdown");
            Reach("GrindStep", "Spin fast");
            // Checks that the chop step's UI built its mortar scene.
            Assert.NotNull(Traverse.Create(Ui).Field("_mortarScene").GetValue());
            float a = 0f;
            float score = Play(() =>
            {
                // Each frame turns 0.1π (18°) in the direction _dir asks, so 20 frames make one
                // turn, with the button held throughout.
                a += _s.Field("_dir").GetValue<int>() * Mathf.PI * 0.1f;
                // The circle has a radius of 60 around _ringCenter.
                Mouse(_s.Field("_ringCenter").GetValue<Vector2>() + 60f * new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
                return true;
            });
            Assert.Equal(1f, score);
        }

        // Each asked item dragged from its pile onto the ring and let go once the ring is gold,
        // on the feast table and on a Mistlands plate.
        [Theory]
        [InlineData("feast")]
        [InlineData("plate")]
        public void FeastArrangePlacesEachItemInTheGoldRing(string kind)
        {
            if (kind == "feast") Feast("FeastMeadows", "Whole roasted meadow boar", "give CookedDeerMeat 5", "give NeckTailGrilled 5", "give Dandelion 5");
            else Open("piece_preptable", "HoneyGlazedChickenUncooked", "Uncooked honey glazed chicken", "ChickenMeat:Bar Honey:Bar Turnip:Bar", "give Turnip 2", "give ChickenMeat 1", "give Honey 3");
            Reach("FeastArrangeStep", "Plate it");
            Assert.Equal(1f, PlayAll(Arrange()));
        }

        private IEnumerable<bool> Arrange()
        {
            while (true)
            {
                // Idles while no item is asked for.
                if (!_s.Field("_markerOn").GetValue<bool>()) { yield return false; continue; }
                // A new entry in _res is how the loop knows the drop was taken.
                int done = ((IList)_s.Field("_res").GetValue()).Count;
                // _want indexes the pile positions, choosing the asked item's pile.
                var pile = (Vector3)((IList)_s.Field("_pilePos").GetValue())[_s.Field("_want").GetValue<int>()];
                foreach (var b in Glide(UI(pile), 8, false)) yield return b;
                yield return true;
                foreach (var b in Glide(UI(_s.Field("_markerP").GetValue<Vector3>()), 15, true)) yield return b;
                while (((IList)_s.Field("_res").GetValue()).Count == done && F("_markerT") / Static("MarkerTime") < 0.82f) yield return true;
                yield return false;
            }
        }

        // The whole Black Forest feast: reheat the stew in the pan, the thistle off the belt, the
        // jam poured over the tray, and the seasoning shaken over each mark just enough.
        [Fact]
        public void BlackForestFeastReheatsPoursAndSprinkles()
        {
            Feast("FeastBlackforest", "Black forest buffet platter", "give DeerStew 5", "give Thistle 5", "give QueensJam 3");
            Reach("ReheatPanStep", "Keep");
            Assert.Equal(1f, PlayAll(Reheat()));
            Reach("ConveyorStep", "");
            // The distance a belt item covers in one frame.
            float speed = Static("Speed") * Dt;
            Mouse(new Vector2(0f, 150f));
            Assert.Equal(1f, Play(() =>
            {
                // Taps a target item still in state 0 whose X is between −1.5 and −0.5 frames'
                // travel. This is the one frame where X + speed is within half a frame of 0.
                foreach (var it in (IEnumerable)_s.Field("_items").GetValue())
                    if (Get<bool>(it, "IsTarget") && Get<int>(it, "State") == 0 && Math.Abs(Get<float>(it, "X") + speed) <= speed / 2f) return Tap(true);
                return false;
            }));
            Reach("TankardHoneyStep", "Cover");
            // This step must be in route mode for the pour below.
            Assert.True(_s.Field("_routeMode").GetValue<bool>());
            int f = 0;
            // Sweeps the route parameter from 0 to 1 and back, 150 frames each way, with the
            // button held.
            Assert.Equal(1f, Play(() => { Mouse(_s.Method("RoutePoint", Mathf.PingPong(f++ / 150f, 1f)).GetValue<Vector2>()); return true; }));
            Reach("FeastSprinkleStep", "Sprinkle");
            Assert.Equal(1f, PlayAll(Sprinkle()));
        }

        private IEnumerable<bool> Sprinkle()
        {
            while (true)
            {
                object spot = null;
                // Works on the first spot that is not Done, in list order.
                foreach (var s in (IEnumerable)_s.Field("_spots").GetValue()) if (!Get<bool>(s, "Done")) { spot = s; break; }
                if (spot == null) { yield return false; continue; }
                Mouse(UI(Get<Vector3>(spot, "W")));
                // Pours only while the grains already counted plus those in flight stay below
                // Need. With Need 5, Got 2 and 2 grains falling, 4 < 5 and it pours; with 3
                // falling it stops.
                bool pour = Get<int>(spot, "Got") + ((IList)_s.Field("_grains").GetValue()).Count < Get<int>(spot, "Need");
                yield return pour;
                // After stopping, it waits for the spot to turn Done before moving to the next
                // one.
                if (!pour) while (!Get<bool>(spot, "Done")) yield return false;
            }
        }

        // Reheating: tap the fire to hold the needle in the band, or (hold mode) hold and let go as
        // soon as it steams; in the studio's pan or, without the studio, on the 2D gauge.
        [Theory]
        [InlineData("Screen", "false", "ReheatPanStep")]
        [InlineData("Screen", "true", "ReheatPanStep")]
        [InlineData("Off", "false", "ReheatStep")]
        [InlineData("Off", "true", "ReheatStep")]
        public void ReheatKeepsTheBandOrLetsGoOnTheSteam(string studio, string hold, string type)
        {
            Feast("FeastBlackforest", "Black forest buffet platter", "give DeerStew 5", "give Thistle 5", "give QueensJam 3",
                $"set StudioMode {studio}", $"set IsitmaEskiMekanik {hold}");
            Reach(type, "Keep");
            Assert.Equal(1f, PlayAll(Reheat()));
        }

        private IEnumerable<bool> Reheat()
        {
            // The pan step keeps its reading in a _gauge object; the 2D step holds the same fields
            // itself.
            var g = Step is ReheatPanStep ? Traverse.Create(_s.Field("_gauge").GetValue()) : _s;
            // The mode is read once; the loop below never ends on its own.
            bool hold = g.Field("_hold").GetValue<bool>();
            while (true) yield return hold ? g.Field("_steamT").GetValue<float>() < 0f : !_was && g.Field("_fire").GetValue<float>() < 1.1f;
        }

        // Left alone, each step ends low once its clock runs out.
        [Theory]
        [InlineData("piece_preptable", "FishAndBreadUncooked", "Uncooked fish 'n' bread", "BreadDough:Bar", "FishCleanStep")]
        [InlineData("piece_preptable", "LoxPieUncooked", "Unbaked lox pie", "Cloudberry:Bar LoxMeat:Bar BarleyFlour:Bar", "PieStep")]
        [InlineData("piece_preptable", "MagicallyStuffedShroomUncooked", "Uncooked stuffed mushroom", "MushroomMagecap:Bar Turnip:Bar BloodClot:Bar", "StuffStep")]
        [InlineData("piece_preptable", "HoneyGlazedChickenUncooked", "Uncooked honey glazed chicken", "Honey:Bar Turnip:Bar", "PeelStep")]
        [InlineData("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:MushroomClean Carrot:Bar", "MushroomCleanStep")]
        [InlineData("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:EggCrack Carrot:Bar", "EggCrackStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Grind", "GrindStep")]
        public void LeftAloneEachStepScoresLow(string station, string recipe, string label, string forced, string type)
        {
            // One list gives the ingredients of every row's recipe, so the same commands serve all
            // seven cases.
            Open(station, recipe, label, forced, "set StartMode Instant", "give FishAnglerRaw 1", "give BreadDough 2",
                "give LoxMeat 2", "give Cloudberry 2", "give MushroomMagecap 3", "give BloodClot 1", "give Turnip 2", "give ChickenEgg 1", "give ChickenMeat 1", "give Honey 3");
            Reach(type, null);
            Assert.True(Play(() => false) < 0.5f);
        }
    }
}
