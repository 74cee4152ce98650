/*
 * Groups the game's reward feedback into single calls. Golden plays the large icon burst when an
 * icon is given, the PerfectFlash effect and the configured gold sound. Good plays a smaller,
 * slower burst and an optional sound. PerfectBand derives the perfect-hit window from the
 * tolerance returned by Tier.Tol, clamped between 0.15 and 0.6.
 */
using UnityEngine;

namespace CookingQTE
{
    internal static class Juice
    {
        /// <summary>
        /// Golden throws 14 icons at 1.2 power. Good throws 5 at 0.7, which is slower than
        /// IconBurst's base speed range.
        /// </summary>
        private const int   GoldIcons = 14;
        private const float GoldPower = 1.2f;
        private const float GoldDing  = 0.45f;

        private const float FinishDing = 0.7f;
        private const int   GoodIcons  = 5;
        private const float GoodPower  = 0.7f;

        /// <summary>
        /// Same RGB as PerfectFlash's gold, but slightly transparent.
        /// </summary>
        public static readonly Color GoldBar = new Color(1.00f, 0.84f, 0.30f, 0.95f);

        public static void Golden(Transform parent, Vector2 at, Sprite icon = null)
        {
            if (icon != null) IconBurst.Spawn(parent, at, icon, GoldIcons, GoldPower);
            PerfectFlash.Spawn(parent, at);
            PlayGoldSound();
        }

        // GoldSound: DishDone / Ding / Tink / None
        //
        // Tink: piş bitince iyi-adım sesi (puan sesiyle aynı).
        private static void PlayGoldSound()
        {
            // With no config entry, DishDone is used. Any value other than the three named cases
            // also falls to the default branch, which plays Ding with 0.7 instead of 0.45.
            switch (Plugin.GoldSound?.Value ?? "DishDone")
            {
                case "Ding": Sfx.Play(SfxKind.Ding, GoldDing, .08f); break;
                case "Tink": Sfx.Play(SfxKind.Good, 1.0f, .08f); break;
                case "None":
                    break;
                default:
                    Sfx.Play(SfxKind.Ding, FinishDing, .08f);
                    break;
            }
        }

        /// <summary>
        /// Passing sound false lets a caller show the burst without the sound.
        /// </summary>
        public static void Good(Transform parent, Vector2 at, Sprite icon, bool sound = true)
        {
            if (icon != null) IconBurst.Spawn(parent, at, icon, GoodIcons, GoodPower);
            if (sound) Sfx.Play(SfxKind.Good, 1.0f, .08f);
        }

        // Perfect'in dar halde bile anlaşılabilir olması için alt sınır 0.15.
        public static float PerfectBand => Mathf.Clamp(Tier.Tol(0.32f), 0.15f, 0.6f);
    }
}
