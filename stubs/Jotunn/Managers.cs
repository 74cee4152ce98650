// Stand-in for Jotunn.Managers (modding library): the GUI manager's input lock and the game's bold font.
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        private static Harmony _harmony;
        private Font _averiaSerifBold;

        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        /// True while a mod holds the player's input for its own window (set by BlockInput).
        public static bool InputBlocked { get; private set; }

        /// While blocked, the player's controller takes no input (the library patches PlayerController.TakeInput).
        public static void BlockInput(bool state)
        {
            Init();
            InputBlocked = state;
        }

        internal static void Init()
        {
            if (_harmony != null) return;
            _harmony = new Harmony(Main.ModGuid);
            foreach (var m in typeof(PlayerController).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (m.Name == "TakeInput" && m.ReturnType == typeof(bool))
                    _harmony.Patch(m, postfix: new HarmonyMethod(typeof(GUIManager), nameof(TakeInputPostfix)));
        }

        private static void TakeInputPostfix(ref bool __result)
        {
            if (InputBlocked) __result = false;
        }

        public Font AveriaSerifBold => _averiaSerifBold != null ? _averiaSerifBold : (_averiaSerifBold = new Font { name = "AveriaSerifLibre-Bold" });
    }
}
