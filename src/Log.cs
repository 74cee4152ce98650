using BepInEx;
using Jotunn;

namespace CookingQTE
{
    internal static class Log
    {
        // Geliştirme modunda her zaman açık; normalde ayara bağlı.
        public static bool Verbose => Plugin.DevMode || (Plugin.VerboseLog != null && Plugin.VerboseLog.Value);

        public static void Info(object msg) { if (Verbose) Jotunn.Logger.LogInfo(msg); }
    }
}
