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

        private void Awake()
        {
            Managers.GUIManager.Init();
        }
    }

    /// Log lines to the console, under the library's source name.
    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource(Main.ModName);

        public static void LogFatal(object data) => Source.LogFatal(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogDebug(object data) => Source.LogDebug(data);
    }
}
