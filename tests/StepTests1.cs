using System;
using HarmonyLib;
using UnityEngine;
using Xunit;
using CookingQTE;

namespace ChefsKiss.Tests
{
    // J6: each step made by CauldronUIController.CreateStep, played to Points / MaxPoints from mouse input.
    // A player reads the step's own state each frame and sets the mouse as a player would.
    public class StepTests1 : HostTest
    {
        private const float Dt = ExampleHost.Host.Frame;
        private Traverse _s;
        private bool _was;

        private static CauldronUIController Ui => UnityEngine.Object.FindAnyObjectByType<CauldronUIController>();
        private IMinigameStep Step => (IMinigameStep)Traverse.Create(Ui).Field("_activeStep").GetValue();
        private float F(string field) => Convert.ToSingle(_s.Field(field).GetValue() ?? _s.Property(field).GetValue());

        // A dish with the given ingredients' minigames forced (RecipeMechanics), opened with key+Use and started.
        private void Open(string station, string recipe, string label, string forced, params string[] settings)
        {
            Start();
            UnityEngine.Random.InitState(7);
            Run("set RecipeMechanics true", $"set Recipe1_0_RecipeID {recipe}");
            var lines = forced.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
                Run($"set Recipe1_{i + 1}_Ingredient {lines[i].Split(':')[0]}", $"set Recipe1_{i + 1}_Minigame {lines[i].Split(':')[1]}");
            Run(settings);
            Run($"use {station} key", "frames 3", $"click {label}", station == "piece_preptable" ? "click Prepare" : "click Cook", "frames 3");
        }

        // Waits (through earlier steps left alone) for the step of that type at "When ready" with
        // the tutorial hand's hint on screen, then starts it with a click.
        private void Reach(string type, string hint)
        {
            for (int i = 0; i < 6000 && Step?.GetType().Name != type; i++) Host.Frames(1);
            Host.Frames(10);
            Assert.Equal(type, Step.GetType().Name);
            string screen = Run("screen");
            Assert.Contains("When ready", screen);
            Assert.Contains(hint, screen);
            _s = Traverse.Create(Step);
            Run("click 960 540");
        }

        // Runs frames until the step ends; before each frame, press gives the left button's state.
        private float Play(Func<bool> press, int frames = 7200)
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

        private bool Tap(bool now) => now && !_was;

        [Theory]
        [InlineData("Screen", "MeatChopStep", 1f)]
        [InlineData("Off", "ChopStep", 1f)]
        public void ChopCutsOnTheMarks(string studio, string type, float kiss)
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
            Assert.Equal(kiss, score);
        }
    }
}
