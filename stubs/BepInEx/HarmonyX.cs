// Stand-in for the HarmonyX extension the BepInEx mod loader ships with its Harmony:
// UnpatchSelf removes every patch this Harmony instance made (the real Lib.Harmony calls it UnpatchAll(id)).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
