using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Difficulty tier (Kolay/Orta/Zor) of what is being cooked, taken from the ingredients'
    /// biomes, and the tuning scaled by it. The dish's tier decides the Chef's Kiss score; each
    /// step plays at its own ingredient's tier.
    /// </summary>
    internal static class Tier
    {
        private static ChefTier _dish = ChefTier.Kolay;
        private static ChefTier _step = ChefTier.Kolay;

        /// <summary>Tier of the dish being cooked (ZorlukDenemesi wins when it names a tier).</summary>
        internal static ChefTier Dish => Forced ?? _dish;

        private static ChefTier Current => Forced ?? _step;

        /// <summary>ZorlukDenemesi: "Otomatik" (or anything that is not a tier name) means the biome decides.</summary>
        private static ChefTier? Forced
        {
            get
            {
                string v = Plugin.TierTest != null ? Plugin.TierTest.Value : null;
                if (string.IsNullOrEmpty(v) || !Enum.IsDefined(typeof(ChefTier), v.Trim())) return null;
                return (ChefTier)Enum.Parse(typeof(ChefTier), v.Trim());
            }
        }

        public static void BeginRecipe(Recipe r, Piece.Requirement only = null)
        {
            _dish = _step = Of(Biomes.OfRecipe(r, only));
        }

        public static void BeginItem(ItemDrop item)
        {
            _dish = _step = Of(Biomes.OfItem(item));
        }

        /// <summary>
        /// A step with a known ingredient plays at that ingredient's tier; the finishing stir and
        /// dish-level steps (no ingredient) keep the dish's tier. first is false while unplayed steps
        /// are only being estimated.
        /// </summary>
        public static void BeginStep(ItemDrop ingredient, bool first)
        {
            Biome b = ingredient != null ? Biomes.OfItem(ingredient) : Biome.Bilinmiyor;
            _step = b != Biome.Bilinmiyor ? Biomes.Tier(b) : _dish;
            if (first && ingredient != null) Log.Info("[ChefsKiss] Zorluk: " + ingredient.gameObject.name + " → " + Current);
        }

        public static ChefTier ForItemOrDefault(ItemDrop item) => Forced ?? Of(Biomes.OfItem(item));

        public static string ColoredLabel(ChefTier t)
        {
            string color, key;
            switch (t)
            {
                case ChefTier.Zor: color = "#E0584A"; key = "tier.hard"; break;
                case ChefTier.Orta: color = "#E8B04A"; key = "tier.medium"; break;
                default: color = "#7CC46A"; key = "tier.easy"; break;
            }
            return "<color=" + color + ">" + L.T(key) + "</color>";
        }

        /// <summary>Green windows and tolerances: wider is easier.</summary>
        public static float Tol(float baseTolerance) => baseTolerance * Pick(Plugin.EasyPrecision, Plugin.MidPrecision, Plugin.HardPrecision, 1.15f, 0.85f, 0.62f) * SkillBonus;

        /// <summary>Reaction times and time limits: longer is easier.</summary>
        public static float Time(float baseSeconds) => baseSeconds * Pick(Plugin.EasyTime, Plugin.MidTime, Plugin.HardTime, 1.10f, 0.90f, 0.72f) * SkillBonus;

        /// <summary>Speed of moving things: slower is easier.</summary>
        public static float Speed(float baseSpeed) => baseSpeed * Pick(Plugin.EasySpeed, Plugin.MidSpeed, Plugin.HardSpeed, 0.95f, 1.15f, 1.40f) / SkillBonus;

        /// <summary>Duration of a moving thing, the inverse of its speed.</summary>
        public static float Pace(float baseDuration) => baseDuration / Speed(1f);

        public static int Count(int easy, int medium, int hard)
        {
            switch (Current)
            {
                case ChefTier.Zor: return hard;
                case ChefTier.Orta: return medium;
                default: return easy;
            }
        }

        /// <summary>Seconds allowed for one stir lap.</summary>
        public static float StirLapTime => Time(6f);

        private static ChefTier Of(Biome b) => b == Biome.Bilinmiyor ? ChefTier.Kolay : Biomes.Tier(b);

        private static float Pick(ConfigEntry<float> easy, ConfigEntry<float> mid, ConfigEntry<float> hard,
            float easyDefault, float midDefault, float hardDefault)
        {
            switch (Current)
            {
                case ChefTier.Zor: return hard != null ? hard.Value : hardDefault;
                case ChefTier.Orta: return mid != null ? mid.Value : midDefault;
                default: return easy != null ? easy.Value : easyDefault;
            }
        }

        /// <summary>
        /// CookingSkillEase: 1 at cooking skill 0, 1 + the setting at skill 100 (0.5 = 50% wider
        /// windows, longer times and slower movers).
        /// </summary>
        private static float SkillBonus
        {
            get
            {
                float ease = Plugin.SkillEase != null ? Mathf.Max(0f, Plugin.SkillEase.Value) : 0.5f;
                Player p = Player.m_localPlayer;
                if (ease <= 0f || p == null) return 1f;
                return 1f + ease * Mathf.Clamp01(p.GetSkillFactor(Skills.SkillType.Cooking));
            }
        }
    }
}
