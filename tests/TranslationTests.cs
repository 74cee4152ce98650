/*
 * Scans the plugin's source files for L.T calls whose first argument is a string literal, and
 * fails with every such key missing from the English translation JSON embedded in the plugin
 * assembly.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ChefsKiss.Tests
{
    // Every key a call in src passes to L.T as a literal has its English text in the embedded file.
    public class TranslationTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so root is the folder
        /// two levels above it.
        /// </summary>
        private static string ThisFile([CallerFilePath] string path = "") => path;

        [Fact]
        public void EveryLiteralKeyHasAnEnglishText()
        {
            string root = Path.GetDirectoryName(Path.GetDirectoryName(ThisFile()));
            using var stream = typeof(CookingQTE.Plugin).Assembly.GetManifestResourceStream(
                typeof(CookingQTE.Plugin).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("Translations.English.json")));
            var english = JsonDocument.Parse(stream).RootElement.EnumerateObject().Select(p => p.Name).ToHashSet();
            // Only .cs files directly in src are read, and only literal keys without quote
            // characters match. Keys built at run time go unchecked.
            var missing = Directory.GetFiles(Path.Combine(root, "src"), "*.cs")
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bL\.T\(""([^""]+)""").Select(m => m.Groups[1].Value))
                .Where(k => !english.Contains(k)).Distinct().ToList();
            Assert.Empty(missing);
        }
    }
}
