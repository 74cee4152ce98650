using System;
using System.IO;

namespace ExampleHost
{
    /// Starts the game stand-in and the plugin, then plays the commands of a script file
    /// (or of standard input) and prints what the player would see.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = Path.Combine(Path.GetTempPath(), "chefskiss-host-config");
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else script = args[i];
            }
            var host = new Host(System.Console.Out);
            host.Start(config);
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!host.Run(line)) break;
            }
            host.Quit();
            return 0;
        }
    }
}
