// Stand-in for BepInEx.Logging (mod loader): a named log source writing to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data)
        {
            lock (System.Console.Out) System.Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName.PadLeft(10) + "] " + data);
        }
    }
}
