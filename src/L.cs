/*
 * Resolves the plugin's translated text from one key-to-string map for the game's selected
 * language. The map is built on the first lookup and rebuilt whenever the selected language
 * changes. Sources are merged in order, and each later source overwrites earlier keys: embedded
 * English, the embedded selected language, then English and language JSON files from a
 * Translations folder beside the assembly and from the config Translations folder. A small
 * hand-written parser reads these flat JSON objects. Game tokens such as biome names go through
 * the game's own localization instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn;
using Jotunn.Configs;

namespace CookingQTE
{
    internal static class L
    {
        /// <summary>
        /// This language is always merged first, so a key missing from the selected language still
        /// resolves to its English text.
        /// </summary>
        private const string Fallback = "English";

        /// <summary>
        /// The language the current _map was built for. Ensure compares it with the selected
        /// language on every lookup.
        /// </summary>
        private static string _lang;
        private static Dictionary<string, string> _map;

        public static string Language
        {
            get
            {
                // When there is no localization instance or it throws, English is used. The map is
                // rebuilt later once a different language is reported.
                try { if (Localization.instance != null) return Localization.instance.GetSelectedLanguage(); }
                catch { }
                return Fallback;
            }
        }

        private static CultureInfo _tr;
        /// <summary>
        /// Turkish gets a tr-TR culture that is created once and cached in _tr. Every other
        /// language uses the invariant culture.
        /// </summary>
        public static CultureInfo Culture => Language == "Turkish" ? (_tr ?? (_tr = new CultureInfo("tr-TR"))) : CultureInfo.InvariantCulture;

        public static string T(string key)
        {
            Ensure();
            // Found values are passed through Pad.Relabel before being returned.
            if (key != null && _map.TryGetValue(key, out var v)) return Pad.Relabel(v);
            // HashSet.Add returns false for a key already recorded, so each missing key is warned
            // about once. The key itself becomes the visible text, and a null key becomes an empty
            // string.
            if (key != null && _missing.Add(key)) Logger.LogWarning("[ChefsKiss] Çeviri anahtarı yok: " + key);
            return key ?? "";
        }

        public static string T(string key, params object[] args)
        {
            string f = T(key);
            if (args == null || args.Length == 0) return f;
            // A bad format falls back to the unformatted text, so T("x", 5) with "{1}" stored
            // returns "{1}". The "fmt:" prefix keeps this warning separate from the missing-key
            // entries in the same set.
            try { return string.Format(f, args); }
            catch (FormatException) { if (_missing.Add("fmt:" + key)) Logger.LogWarning("[ChefsKiss] Çeviri biçimi bozuk ({0} {1} yer tutucuları?): " + key); return f; }
        }

        /// <summary>Oyunun kendi sözlüğünden sor. ASLA İngilizce gömeme.</summary>
        public static string Game(string token)
        {
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        // Biyom adı — oyunun kendi token'ı, dil hangisi olursa olsun doğru gösterilir.
        public static string BiomeName(Biome b)
        {
            // Biome values with no case here produce "?".
            switch (b)
            {
                case Biome.Cayir: return Game("$biome_meadows");
                case Biome.KaraOrman: return Game("$biome_blackforest");
                case Biome.Bataklik: return Game("$biome_swamp");
                case Biome.Okyanus: return Game("$biome_ocean");
                case Biome.Dag: return Game("$biome_mountain");
                case Biome.Ova: return Game("$biome_plains");
                case Biome.Sisli: return Game("$biome_mistlands");
                case Biome.Kul: return Game("$biome_ashlands");
                case Biome.DerinKuzey: return Game("$biome_deepnorth");
            }
            return "?";
        }

        // ==== montaj ====

        private static void Ensure()
        {
            string lang = Language;
            // For example, if the map was built for English and the player switches to Turkish,
            // the next lookup sees a different language and rebuilds everything.
            if (_map != null && lang == _lang) return;
            _lang = lang;

            var map = new Dictionary<string, string>();
            Merge(map, ReadEmbedded(Fallback), "gömülü English");
            // This merge comes after English, so the selected language's entries replace English
            // ones key by key.
            if (lang != Fallback) Merge(map, ReadEmbedded(lang), "gömülü " + lang);

            // The assembly folder comes before the config folder, so files in the config folder
            // win on duplicate keys.
            foreach (var dir in ExternalDirs())
            {
                Merge(map, ReadFile(Path.Combine(dir, "English.json")), dir);
                if (lang != Fallback) Merge(map, ReadFile(Path.Combine(dir, lang + ".json")), dir);
            }

            // The field is assigned only after the whole build, so _map is never seen half-filled.
            _map = map;
            // WriteTemplate guards itself with _templateDone and does its work only on the first
            // build.
            WriteTemplate();
        }

        private static void Merge(Dictionary<string, string> into, Dictionary<string, string> from, string where)
        {
            if (from == null) return;
            foreach (var kv in from)
            {
                // Keys starting with an underscore are treated as file metadata and never reach
                // the map.
                if (kv.Key.StartsWith("_")) continue; // _aciklama, _hazirlayan, _not
                into[kv.Key] = kv.Value;
            }
            // The logged count includes the skipped underscore keys.
            Log.Info("[ChefsKiss] Çeviri yüklendi: " + where + " (" + from.Count + ")");
        }

        private static IEnumerable<string> ExternalDirs()
        {
            string plugins = null;
            // If the assembly location cannot be resolved, only the config folder is searched.
            try { plugins = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Translations"); }
            catch { }
            if (plugins != null) yield return plugins;
            yield return ConfigDir;
        }

        private static string ConfigDir => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ChefsKiss"), "Translations");

        private static bool _templateDone;
        /// <summary>English.template.json, gömülü İngilizce'den farklıysa yenilenir; gerçek çeviri dosyalarına
        /// dokunulmaz. Eksik anahtar avına yardım.</summary>
        private static void WriteTemplate()
        {
            if (_templateDone) return;
            _templateDone = true;
            try
            {
                Directory.CreateDirectory(ConfigDir);
                var path = Path.Combine(ConfigDir, "English.template.json");
                var src = ReadEmbeddedText(Fallback);
                if (src == null) return;
                // The existing file is compared in full, and it is rewritten only when its text
                // differs from the embedded English.
                if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == src) return; // diske dokunma
                File.WriteAllText(path, src, Encoding.UTF8);
            }
            catch (Exception e) { Log.Info("[ChefsKiss] Çeviri şablonu yazılamadı: " + e.Message); }
        }

        private static string ReadEmbeddedText(string lang)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                string res = null;
                foreach (var n in asm.GetManifestResourceNames())
                    if (n.EndsWith("Translations." + lang + ".json", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
                if (res == null) return null;
                using (var s = asm.GetManifestResourceStream(res))
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
            catch { return null; }
        }

        private static Dictionary<string, string> ReadEmbedded(string lang)
        {
            var s = ReadEmbeddedText(lang);
            return s == null ? null : Parse(s, "gömülü " + lang);
        }

        private static Dictionary<string, string> ReadFile(string path)
        {
            try
            {
                // A missing file yields null, and Merge ignores null.
                return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8), path) : null;
            }
            catch (Exception e)
            {
                Logger.LogWarning("[ChefsKiss] Çeviri dosyası okunamadı: " + path + " (" + e.Message + ")");
                return null;
            }
        }

        // Kapsam bir çeviri dosyası: {"anahtar":"değer"} ve kaçışlar.
        private static Dictionary<string, string> Parse(string s, string where)
        {
            var d = new Dictionary<string, string>();
            int i = 0;
            try
            {
                Skip(s, ref i);
                // A BOM is accepted even after leading whitespace. Skip also steps over BOMs
                // elsewhere.
                if (i < s.Length && s[i] == '\uFEFF') i++; // BOM
                Skip(s, ref i);
                Expect(s, ref i, '{');
                for (;;)
                {
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == '}') break;
                    var k = Str(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    Skip(s, ref i);
                    var v = Str(s, ref i);
                    // With a duplicate key, the later value wins.
                    d[k] = v;
                    Skip(s, ref i);
                    // After a comma, the loop's Skip and '}' check let a trailing comma pass.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                Skip(s, ref i);
                Expect(s, ref i, '}');
            }
            catch (Exception e)
            {
                // Entries parsed before the error are kept and returned, so a file broken midway
                // still contributes its earlier lines.
                Logger.LogWarning("[ChefsKiss] Çeviri dosyası bozuk: " + where + " (konum " + i + ": " + e.Message + "); okunan " + d.Count + " satır kullanılacak");
            }
            return d;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            // The FormatException thrown here is caught in Parse, which logs the position reached.
            if (i >= s.Length || s[i] != c) throw new FormatException("'" + c + "' bekleniyordu");
            i++;
        }

        private static string Str(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop and ends in the unterminated-string
                // exception.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) break;
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default:
                        // Escapes such as \", \\ and \/ append the escaped character itself.
                        sb.Append(e);
                        break;
                }
            }
            throw new FormatException("bitmemiş metin");
        }

        /// <summary>
        /// Shared by both T overloads so that each warning is logged once.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>();
    }
}
