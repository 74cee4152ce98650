using System;
using System.IO;
using ExampleHost;

namespace ChefsKiss.Tests
{
    /// Each test starts the host as the README does (game stand-in, plugin loaded as BepInEx loads it)
    /// in a config folder of its own, types commands and reads what the player saw.
    public abstract class HostTest : IDisposable
    {
        protected readonly StringWriter Out = new StringWriter();
        protected readonly Host Host;
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "chefskiss-test-" + Guid.NewGuid().ToString("N"));
        protected string CfgFile => Path.Combine(ConfigDir, "Garravia.ChefsKiss.cfg");

        protected HostTest() { Host = new Host(Out); Directory.CreateDirectory(ConfigDir); }

        protected void Start() => Host.Start(ConfigDir);

        /// Runs the command lines and returns what the host printed for them.
        protected string Run(params string[] lines)
        {
            Out.GetStringBuilder().Clear();
            foreach (var l in lines) Host.Run(l);
            return Out.ToString();
        }

        public void Dispose()
        {
            Host.Quit();
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
