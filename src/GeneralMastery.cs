using System;

namespace CookingQTE
{
    /// <summary>
    /// Account-wide perks unlocked by the total number of Chef's Kiss dishes over every biome.
    /// </summary>
    internal static class GeneralMastery
    {
        private const string DefaultNeedText = "10 50 70 100 150 180";

        /// <summary>
        /// GeneralMasteryRequirements lists the tiers in this order, which is not the enum's
        /// numbering (Gamble is the fourth value in the setting but the sixth enum member).
        /// </summary>
        private static readonly GeneralPerk[] Order =
        { GeneralPerk.Double, GeneralPerk.Menu, GeneralPerk.Feast, GeneralPerk.Gamble, GeneralPerk.Nomad, GeneralPerk.Orders };

        public static int TotalKiss
        {
            get
            {
                int total = 0;
                foreach (Biome b in Enum.GetValues(typeof(Biome))) total += Mastery.Count(b);
                return total;
            }
        }

        public static int Need(GeneralPerk p)
        {
            int idx = Array.IndexOf(Order, p);
            if (idx < 0) return int.MaxValue;
            string cfg = Plugin.GeneralNeed != null && !string.IsNullOrWhiteSpace(Plugin.GeneralNeed.Value)
                ? Plugin.GeneralNeed.Value : DefaultNeedText;
            string[] parts = cfg.Split(new[] { ' ', ';', ',', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] defaults = DefaultNeedText.Split(' ');
            int n;
            // A missing or unparsable value keeps that tier's default; 0 means open from the start.
            if (idx < parts.Length && int.TryParse(parts[idx].Trim(), out n) && n >= 0) return n;
            return idx < defaults.Length ? int.Parse(defaults[idx]) : int.MaxValue;
        }

        public static bool Unlocked(GeneralPerk p)
        {
            if (Plugin.GeneralAllOpen != null && Plugin.GeneralAllOpen.Value) return true;
            int need = Need(p);
            return need <= 0 || TotalKiss >= need;
        }
    }
}
