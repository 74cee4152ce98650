namespace CookingQTE
{
    /// <summary>
    /// Test switches: KolayMod makes every minigame short and simple, MalzemesizDeneme makes every
    /// recipe free. The two are independent.
    /// </summary>
    internal static class Easy
    {
        public static bool On => Plugin.EasyMode != null && Plugin.EasyMode.Value;

        public static bool NoCost => Plugin.FreeIngredients != null && Plugin.FreeIngredients.Value;

        /// <summary>The easy value while KolayMod is on, the normal one otherwise.</summary>
        public static float F(float normal, float easy) => On ? easy : normal;

        public static int I(int normal, int easy) => On ? easy : normal;
    }
}
