using System;
using HarmonyLib;
using UnityEngine;
using Xunit;
using CookingQTE;

namespace ChefsKiss.Tests
{
    // Each step made by CauldronUIController.CreateStep, played to Points / MaxPoints from mouse input.
    // A player reads the step's own state each frame and sets the mouse as a player would.
    public abstract class StepTest : HostTest
    {
        protected const float Dt = ExampleHost.Host.Frame;
        protected Traverse _s;
        protected bool _was;

        protected CauldronUIController Ui => UnityEngine.Object.FindObjectsByType<CauldronUIController>(FindObjectsSortMode.None)[0];
        protected IMinigameStep Step => (IMinigameStep)Traverse.Create(Ui).Field("_activeStep").GetValue();
        protected float F(string field) => Convert.ToSingle(_s.Field(field).GetValue() ?? _s.Property(field).GetValue());

        // A dish with the given ingredients' minigames forced (RecipeMechanics), opened with key+Use and started.
        protected void Open(string station, string recipe, string label, string forced, params string[] settings)
        {
            Start();
            Run("set RecipeMechanics true", $"set Recipe1_0_RecipeID {recipe}");
            var lines = forced.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
                Run($"set Recipe1_{i + 1}_Ingredient {lines[i].Split(':')[0]}", $"set Recipe1_{i + 1}_Minigame {lines[i].Split(':')[1]}");
            Run(settings);
            Run($"use {station} key", "frames 3");
            for (int i = 0; i < 15 && !Run("screen").Contains("] " + label + "\n"); i++) Run("press DownArrow");
            Run($"click {label}", station == "piece_preptable" ? "click Prepare" : "click Cook", "frames 3");
        }

        // Waits (through earlier steps left alone) for the step of that type; unless it started at
        // once (hint null), checks it waits at "When ready" with the tutorial hand's hint, and clicks.
        protected void Reach(string type, string hint)
        {
            for (int i = 0; i < 6000 && Step?.GetType().Name != type; i++)
            {
                Input.HostSetMouseButton(0, i % 2 == 0 && Traverse.Create(Ui).Field("_countdown").Property("Waiting").GetValue<bool>());
                Host.Frames(1);
            }
            Input.HostSetMouseButton(0, false);
            Host.Frames(10);
            Assert.Equal(type, Step.GetType().Name);
            _s = Traverse.Create(Step);
            if (hint == null) return;
            string screen = Run("screen");
            Assert.Contains("When ready", screen);
            Assert.Contains(hint, screen);
            Assert.Same(Step, Traverse.Create(Ui).Field("_ghost").Field("_demo").GetValue());
            Run("click 960 540");
        }

        // Runs frames until the step ends; before each frame, press gives the left button's state.
        protected float Play(Func<bool> press, int frames = 7200)
        {
            var step = Step;
            for (int i = 0; i < frames && !step.IsFinished; i++)
            {
                _was = press();
                Input.HostSetMouseButton(0, _was);
                Host.Frames(1);
            }
            Input.HostSetMouseButton(0, false);
            Assert.True(step.IsFinished);
            return step.Points / step.MaxPoints;
        }

        protected bool Tap(bool now) => now && !_was;
        protected static void SetPos(Vector3 p) => Input.HostSetMousePosition(p);
        protected static void SetKey(KeyCode k, bool down) => Input.HostSetKey(k, down);

        // Puts the mouse at a point given in the step's root (or another of its UI fields) coordinates.
        protected void Mouse(Vector2 local, string root = "_root")
        {
            var rt = (RectTransform)(_s.Field(root).GetValue() is GameObject go ? go.transform : (Transform)_s.Field(root).GetValue());
            Input.HostSetMousePosition(rt.TransformPoint(local));
        }

        // Drags one item after another onto the target: over it, press, across, let go (8 frames each).
        protected float Drag(Func<Vector2> item, Func<Vector2> target)
        {
            int f = 0;
            return Play(() =>
            {
                int k = f++ % 8;
                if (k == 0) Mouse(item(), "_rootRT");
                if (k == 2) Mouse(target(), "_rootRT");
                return k >= 1 && k <= 4;
            });
        }

        protected Vector2 Ui3D(object prop) => ((Studio)_s.Field("_studio").GetValue()).WorldToUI(((StudioProp)prop).GetBounds().center);

        // Rows across a square of that half size, top to bottom, each row in the given frames.
        protected static Vector2 Rows(int frame, float half, int rows, int perRow)
        {
            int row = Math.Min(rows - 1, frame / perRow);
            float p = Mathf.PingPong(frame / (float)perRow, 1f);
            return new Vector2(-half + 2f * half * p, half - row * 2f * half / (rows - 1));
        }
    }

    public class StepTests1 : StepTest
    {
        // Chop: a click as the knife (3D) or blade (2D) crosses each cut mark.
        [Theory]
        [InlineData("Screen", "MeatChopStep")]
        [InlineData("Off", "ChopStep")]
        public void ChopCutsOnTheMarks(string studio, string type)
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Chop", $"set StudioMode {studio}");
            Reach(type, "Cut");
            float pass = Convert.ToSingle(Traverse.Create(Step.GetType()).Property("PassDuration").GetValue());
            Func<object, float> at = type == "ChopStep"
                ? c => Mathf.InverseLerp(-320f, 320f, Traverse.Create(c).Field("X").GetValue<float>()) * pass
                : c => Traverse.Create(c).Field("U").GetValue<float>() * pass;
            float score = Play(() =>
            {
                float next = F("_time") + Dt;
                foreach (var c in (System.Collections.IEnumerable)_s.Field("_cuts").GetValue())
                    if (Math.Abs(at(c) - next) <= Dt / 2f) return Tap(true);
                return false;
            });
            Assert.Equal(1f, score);
        }

        // Squeeze: press on each berry, let go when the gauge is in the gold part of its window.
        [Theory]
        [InlineData("Screen", "HammerSmashStep")]
        [InlineData("Off", "SqueezeStep")]
        public void SqueezeReleasesInTheGoldBand(string studio, string type)
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Smash", $"set StudioMode {studio}", "set StartMode Countdown");
            Reach(type, "Smash");
            float step = Dt / Convert.ToSingle(Traverse.Create(Step.GetType()).Property("FillTime").GetValue());
            float score = Play(() => _s.Field("_state").GetValue().ToString() switch
            {
                "Waiting" => Tap(true),
                "Holding" => F("_p") + 1.5f * step < (F("_goldLo") + F("_goldHi")) / 2f,
                _ => false,
            });
            Assert.Equal(1f, score);
        }

        // Honey: hold the button and sweep the target row by row until it is covered.
        [Theory]
        [InlineData("Screen", "TankardHoneyStep")]
        [InlineData("Off", "HoneyStep")]
        public void HoneyCoversTheTarget(string studio, string type)
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Pour", $"set StudioMode {studio}");
            Reach(type, "Cover");
            int f = 0;
            float score = Play(() => { Mouse(Rows(f++, 100f, 11, 27)); return true; });
            Assert.Equal(1f, score);
        }

        // The carrot rides the belt: at the cauldron in the world, in the studio, or in 2D.
        [Theory]
        [InlineData("Screen", "true", "_worldMouth")]
        [InlineData("Screen", "false", "_studio")]
        [InlineData("Off", "false", null)]
        public void ConveyorDropsTheTargetsInTheGap(string studio, string worldBelt, string view)
        {
            Open("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:Bar Carrot:Conveyor", $"set StudioMode {studio}",
                $"set DunyadaBant {worldBelt}", "set StartMode Instant");
            Reach("ConveyorStep", null);
            Assert.Equal(view != null, view != null && _s.Field(view).GetValue() != null);
            float speed = Convert.ToSingle(Traverse.Create(Step.GetType()).Property("Speed").GetValue()) * Dt;
            Mouse(new Vector2(0f, 150f));
            float score = Play(() =>
            {
                foreach (var it in (System.Collections.IEnumerable)_s.Field("_items").GetValue())
                {
                    var i = Traverse.Create(it);
                    if (i.Field("IsTarget").GetValue<bool>() && i.Field("State").GetValue<int>() == 0
                        && Math.Abs(i.Field("X").GetValue<float>() + speed) <= speed / 2f) return Tap(true);
                }
                return false;
            });
            Assert.Equal(1f, score);
        }

        // The finishing stir: two laps clockwise around the pot's mouth (an ellipse on screen).
        [Theory]
        [InlineData("Screen", "true", "WorldStirStep")]
        [InlineData("Screen", "false", "CauldronStirStep")]
        [InlineData("Off", "false", "StirStep")]
        public void StirTwoLapsClockwise(string studio, string worldStir, string type)
        {
            Open("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:Bar Carrot:Bar", $"set StudioMode {studio}",
                $"set DunyadaKaristirma {worldStir}");
            Reach(type, "Stir");
            Vector2 c = type == "StirStep" ? Vector2.zero : _s.Field("_center").GetValue<Vector2>();
            Vector2 r = type == "StirStep" ? new Vector2(130f, 130f) : new Vector2(F("_ax"), F("_by"));
            int f = 0;
            float score = Play(() =>
            {
                float a = -2f * Mathf.PI * f++ / 120f;
                Mouse(c + new Vector2(Mathf.Cos(a) * r.x, Mathf.Sin(a) * r.y), "_rootRT");
                return false;
            });
            Assert.Equal(1f, score);
            // The ladle is put away; the cauldron is still claimed, so others see the work act again.
            Run("wait 1");
            Assert.Equal(NetSync.ActWork, Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().GetInt("CookingQTE_act"));
        }

        // Sausages: the earlier steps' items thrown into the pot in their order (3D tray or 2D icons);
        // a meat skewer: the pieces slid onto the stick in order.
        [Theory]
        [InlineData("Screen", "piece_cauldron", "Sausages", "Sausages", "Entrails:Bar RawMeat:Bar Thistle:Bar", "CauldronAssembleStep")]
        [InlineData("Off", "piece_cauldron", "Sausages", "Sausages", "Entrails:Bar RawMeat:Bar Thistle:Bar", "CauldronAssembleStep")]
        [InlineData("Screen", "piece_preptable", "MeatSkewer", "Meat skewer", "RawMeat:Bar Onion:Bar Carrot:Bar", "SkewerStep")]
        public void AssembleInTheRecipeOrder(string studio, string station, string recipe, string label, string forced, string type)
        {
            Open(station, recipe, label, forced, $"set StudioMode {studio}", "give Entrails 4", "give Thistle 4", "give Onion 1");
            Reach(type, type == "SkewerStep" ? "Skewer" : "right order");
            if (type == "SkewerStep")
                Assert.Equal(Vector3.Distance(_s.Field("_stickA").GetValue<Vector3>(), _s.Field("_stickB").GetValue<Vector3>()),
                    _s.Field("_stick").GetValue<StudioProp>().GetBounds().size.x, 3);
            Assert.Equal(studio != "Off", type == "SkewerStep" || _s.Field("_tray3D").GetValue<bool>());
            Func<Traverse, Vector2> at = t => t.Field("Prop").GetValue() is StudioProp p && p.Root != null ? Ui3D(p) : t.Field("Rect").GetValue<RectTransform>().anchoredPosition;
            Func<object> next = () => { var o = (System.Collections.IList)_s.Field("_order").GetValue(); int n = _s.Field("_next").GetValue<int>(); return n < o.Count ? o[n] : null; };
            float score = type == "SkewerStep"
                ? Drag(() =>
                {
                    foreach (var p in (System.Collections.IEnumerable)_s.Field("_pieces").GetValue())
                        if (!Traverse.Create(p).Field("OnStick").GetValue<bool>() && ((CauldronStepDef)Traverse.Create(p).Field("Def").GetValue()).Ingredient == ((CauldronStepDef)next())?.Ingredient)
                            return at(Traverse.Create(p));
                    return Vector2.zero;
                }, () => (((Studio)_s.Field("_studio").GetValue()).WorldToUI(_s.Field("_stickA").GetValue<Vector3>())
                    + ((Studio)_s.Field("_studio").GetValue()).WorldToUI(_s.Field("_stickB").GetValue<Vector3>())) / 2f)
                : Drag(() =>
                {
                    foreach (var it in (System.Collections.IEnumerable)_s.Field("_tray").GetValue())
                        if (!Traverse.Create(it).Field("InPot").GetValue<bool>() && Traverse.Create(it).Field("Def").GetValue() == next())
                            return at(Traverse.Create(it));
                    return Vector2.zero;
                }, () => _s.Field("_center").GetValue<Vector2>());
            Assert.Equal(1f, score);
        }

        // A cupcake: each earlier item poured as a layer, the button let go when the fill is between the marks.
        [Fact]
        public void LayerPourStopsEachLayerInTheBand()
        {
            Open("piece_preptable", "VikingCupcakeUncooked", "Unbaked cupcake", "ChickenEgg:Bar Barley:Bar Honey:Bar", "give ChickenEgg 1");
            Reach("LayerPourStep", "When ready");
            float rate = Convert.ToSingle(Traverse.Create(Step.GetType()).Property("PourRate").GetValue());
            float score = Play(() => _s.Field("_armed").GetValue<bool>()
                && F("_fill") + rate * (0.6f + F("_holdT") + Dt) * Dt * 1.5f < (F("_bandLo") + F("_bandHi")) / 2f);
            Assert.Equal(1f, score);
        }

        // Knead: grab the dough, stroke up and down along the swaying lane, answer each arrow with its key.
        [Fact]
        public void KneadStrokesAlongTheLaneAndTurnsOnTheArrows()
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Knead", "set StartMode Countdown");
            Reach("KneadStep", "Knead");
            int f = 0;
            KeyCode held = KeyCode.None;
            float score = Play(() =>
            {
                if (held != KeyCode.None) { Input.HostSetKey(held, false); held = KeyCode.None; }
                else if (_s.Field("_arrowOn").GetValue<bool>())
                {
                    Vector2 d = _s.Field("_arrowDir").GetValue<Vector2>();
                    held = d.x < 0f ? KeyCode.A : d.x > 0f ? KeyCode.D : d.y > 0f ? KeyCode.W : KeyCode.S;
                    Input.HostSetKey(held, true);
                }
                Vector2 c = (_s.Field("_topUI").GetValue<Vector2>() + _s.Field("_bottomUI").GetValue<Vector2>()) / 2f;
                Mouse(new Vector2(F("_anchor"), c.y + 45f * Mathf.Sin(f++ * Mathf.PI / 15f)));
                return _s.Field("_running").GetValue<bool>();
            });
            Assert.Equal(1f, score);
        }

        // Dust: hold the button over each patch until its ring is full, then let go.
        [Fact]
        public void DustCoatsEveryPatchOnce()
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Flour");
            Reach("DustStep", "flour");
            float score = Play(() =>
            {
                foreach (var p in (System.Collections.IEnumerable)_s.Field("_patches").GetValue())
                    if (Traverse.Create(p).Field("Level").GetValue<float>() < 1.02f)
                    {
                        Mouse(Traverse.Create(p).Field("UI").GetValue<Vector2>());
                        return true;
                    }
                return false;
            });
            Assert.Equal(1f, score);
        }

        // Fish wraps: each flap dragged over to its fold line, then the sheet rolled up slowly enough to keep the fish.
        [Fact]
        public void WrapFoldsBothFlapsAndRollsSlowly()
        {
            Open("piece_cauldron", "FishWraps", "Fish wraps", "FishCooked:Bar BarleyFlour:Bar", "give FishCooked 2");
            Reach("WrapStep", "Fold the wrap");
            var studio = (Studio)_s.Field("_studio").GetValue();
            float wc = F("_wc"), wf = F("_wf"), len = F("_L");
            Func<float, Vector2> sheet = u => studio.WorldToUI(_s.Method("LocalToWorld", u, 0f, len * 0.5f).GetValue<Vector3>());
            float speed = Convert.ToSingle(Traverse.Create(typeof(WrapStep)).Property("LooseSpeed").GetValue()) * 0.6f * 520f * Dt;
            int f = 0;
            float y = -250f;
            float score = Play(() =>
            {
                int k = f++;
                if (k < 40)
                {
                    float sign = k < 20 ? -1f : 1f;
                    int i = k % 20;
                    Mouse(i == 0 ? sheet(sign * (wc * 0.5f + wf * 0.5f)) : sheet(sign * Mathf.Lerp(wc * 0.5f + wf * 0.5f, wc * 0.5f - wf, Mathf.Min(1f, i / 10f))));
                    return i >= 1 && i <= 12;
                }
                if (y > 250f) { y = -250f; Mouse(new Vector2(0f, y)); return false; }
                Mouse(new Vector2(0f, y += speed));
                return true;
            });
            Assert.Equal(1f, score);
        }

        // The plain bar: hold the right button to keep the marker on the moving target until the bar fills.
        [Fact]
        public void BarKeptOnTheTargetFills()
        {
            Open("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Bar");
            Reach("BarStep", "When ready");
            float score = Play(() =>
            {
                var st = Traverse.Create(_s.Field("_state").GetValue());
                Input.HostSetMouseButton(1, st.Field("MeatPosition").GetValue<float>() + st.Field("MeatVelocity").GetValue<float>() * 0.3f
                    < st.Field("TargetCenter").GetValue<float>());
                return false;
            });
            Input.HostSetMouseButton(1, false);
            Assert.Equal(1f, score);
            Assert.Contains("Points 1/1", Run("wait 1.5", "screen"));
        }

        // Left alone, each step scores nothing; without the studio the 3D-only steps fall back as CreateStep says.
        // (The squeeze waits for the first press: left alone it only ends by cancelling.)
        [Theory]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Bar", "Screen", "BarStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Chop", "Screen", "MeatChopStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Pour", "Screen", "TankardHoneyStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Conveyor", "Screen", "ConveyorStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Knead", "Screen", "KneadStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Flour", "Screen", "DustStep")]
        [InlineData("piece_preptable", "VikingCupcakeUncooked", "Unbaked cupcake", "ChickenEgg:Bar Barley:Bar Honey:Bar", "Screen", "LayerPourStep")]
        [InlineData("piece_cauldron", "FishWraps", "Fish wraps", "FishCooked:Bar BarleyFlour:Bar", "Screen", "WrapStep")]
        [InlineData("piece_cauldron", "CarrotSoup", "Carrot soup", "Mushroom:Bar Carrot:Bar", "Screen", "WorldStirStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Knead", "Off", "BarStep")]
        [InlineData("piece_preptable", "BarleyFlour", "Barley flour", "Barley:Flour", "Off", "BarStep")]
        [InlineData("piece_preptable", "VikingCupcakeUncooked", "Unbaked cupcake", "ChickenEgg:Bar Barley:Bar Honey:Bar", "Off", "CauldronAssembleStep")]
        [InlineData("piece_cauldron", "FishWraps", "Fish wraps", "FishCooked:Bar BarleyFlour:Bar", "Off", "CauldronAssembleStep")]
        [InlineData("piece_preptable", "MeatSkewer", "Meat skewer", "RawMeat:Bar Onion:Bar Carrot:Bar", "Off", "CauldronAssembleStep")]
        public void LeftAloneScoresNothing(string station, string recipe, string label, string forced, string studio, string type)
        {
            Open(station, recipe, label, forced, $"set StudioMode {studio}", "set StartMode Instant", "give ChickenEgg 1", "give FishCooked 2", "give Onion 1");
            Reach(type, null);
            Assert.Equal(0f, Play(() => false));
        }
    }
}
