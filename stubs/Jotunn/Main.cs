// Stand-in for Jotunn (modding library): its plugin (the dependency the plugin declares) and its logger.
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        /// The library starts with the player's input free (a new game session after a reset too).
        private void Awake()
        {
            Managers.GUIManager.BlockInput(false);
        }
    }

    /// Log lines to the console, under the library's source name.
    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource(Main.ModName);

        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
    }
}
