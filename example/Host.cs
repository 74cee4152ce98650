/*
 * Runs a scripted play session against the game: Start resets the engine, points config and save
 * folders at one directory, loads the plugin through the Chainloader and runs two frames. Each Run
 * call splits one command line into words and turns it into held keys, mouse moves, inventory or
 * ZDO changes, and whole 60 fps frames. After every command it prints what the game showed the
 * player. Players added by the "other" and "zdo" commands are kept by name in _others until the
 * next Start. Quit saves the player and destroys the plugin so its OnDestroy runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ExampleHost
{
    /// The mod loader's and the player's part: starts the game stand-in, loads the plugin as
    /// BepInEx does, and turns one command line at a time into input, frames and printed output.
    public class Host
    {
        /// <summary>
        /// Fixed step of every simulated frame; waits are rounded up to whole frames, so "wait
        /// 0.01" still runs one frame.
        /// </summary>
        public const float Frame = 1f / 60f;
        private readonly TextWriter _out;
        public CookingQTE.Plugin Plugin { get; private set; }

        public Host(TextWriter output) { _out = output; }

        public void Start(string configFolder)
        {
            // _others is cleared with the engine because its players belong to the world just
            // thrown away.
            Engine.Reset();
            _others.Clear();
            Directory.CreateDirectory(configFolder);
            // Set before LoadPlugin, so the plugin's setting files are created and read in this
            // folder.
            Paths.ConfigPath = configFolder;
            GameBoot.SaveFolder = Path.Combine(configFolder, "characters");
            GameBoot.Start();
            // Clicks on the plugin's UI need an EventSystem; one is made only when none exists
            // yet.
            if (EventSystem.current == null)
                new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            Plugin = (CookingQTE.Plugin)Chainloader.LoadPlugin(typeof(CookingQTE.Plugin));
            // Two frames let the game and the plugin run their first updates before any command is
            // read.
            Frames(2);
        }

        /// Ends the plugin as the game does when it quits: its OnDestroy unpatches.
        public void Quit()
        {
            // Calling Quit a second time does nothing, because Plugin is null after the first
            // call.
            if (Plugin == null) return;
            GameBoot.SavePlayer();
            // DestroyImmediate runs OnDestroy now; no frame follows Quit, so a deferred Destroy
            // would never run it.
            Object.DestroyImmediate(Plugin.gameObject);
            Plugin = null;
            // Prints whatever the game showed while the plugin shut down.
            Messages();
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.RunFrame(Frame);
        }

        /// Runs one command line; false on "quit".
        public bool Run(string line)
        {
            var a = Split(line);
            // Empty lines and lines whose first word starts with # are skipped and keep the script
            // going.
            if (a.Count == 0 || a[0].StartsWith("#")) return true;
            // Only the command word is lowercased; arguments keep their case, since prefab and
            // setting names are matched exactly.
            string cmd = a[0].ToLowerInvariant();
            switch (cmd)
            {
                case "quit": return false;
                case "frames": Frames(Int(a, 1, 1)); break;
                case "wait": Frames(Mathf.CeilToInt(Float(a, 1, 1f) / Frame)); break;
                // The key stays down across frames until a matching "release", so held-key checks
                // see it on every frame in between.
                case "hold": Input.HostSetKey(Key(a[1]), true); Frames(1); break;
                case "release": Input.HostSetKey(Key(a[1]), false); Frames(1); break;
                // Down on one frame and up on the next, so both the key-down and the key-up of one
                // press are seen.
                case "press": Input.HostSetKey(Key(a[1]), true); Frames(1); Input.HostSetKey(Key(a[1]), false); Frames(1); break;
                case "mouse": Input.HostSetMousePosition(new Vector3(Float(a, 1, 0f), Float(a, 2, 0f), 0f)); Frames(1); break;
                // The frame count defaults to 30 when the third argument is missing.
                case "glide": Glide(new Vector3(Float(a, 1, 0f), Float(a, 2, 0f), 0f), Int(a, 3, 30)); break;
                case "down": Input.HostSetMouseButton(Int(a, 1, 0), true); Frames(1); break;
                case "up": Input.HostSetMouseButton(Int(a, 1, 0), false); Frames(1); break;
                case "click": Click(a); break;
                // "use NAME key" also holds the minigame key; any other third word is ignored.
                case "use": Use(a[1], a.Count > 2 && a[2] == "key"); break;
                case "hover": _out.WriteLine("hover: " + GameBoot.HoverText(Find(a[1]))); break;
                case "screen": PrintScreen(); break;
                case "inv": PrintInventory(); break;
                case "give": Player.m_localPlayer.GetInventory().AddItem(a[1], Int(a, 2, 1), 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true); break;
                // Without a count, -1 tells Take to remove every item of that kind.
                case "take": Take(a[1], a.Count > 2 ? Int(a, 2, 0) : -1); break;
                case "useitem": UseItem(a[1], a[2]); break;
                case "other": Other(a[1], a[2]); break;
                case "fuel": Find(a[1]).GetComponent<ZNetView>().GetZDO().Set("fuel", Float(a, 2, 0f)); break;
                case "zdo": Zdo(a[1], a[2], a[3]); break;
                case "eat": Eat(a[1]); break;
                case "stats": Stats(); break;
                case "language": Localization.instance.SetLanguage(a[1]); Frames(1); break;
                case "music": _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "music: {0:0.00}", MusicMan.instance.GetMusicVolume())); break;
                case "build": var built = GameBoot.Place(a[1], Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 1.5f);
                    _out.WriteLine("build: " + (built != null ? built.name : "failed")); Frames(1); break;
                case "remove": GameBoot.Remove(Find(a[1])); Frames(1); break;
                // "on" reports a single joystick named "Gamepad"; any other word reports none.
                case "pad": Input.HostSetJoystickNames(a[1] == "on" ? new[] { "Gamepad" } : new string[0]); Frames(1); break;
                case "axis": Input.HostSetAxis(a[1], Float(a, 2, 0f)); Frames(1); break;
                // Every word after the key is joined with single spaces, so a value may hold
                // spaces without quotes.
                case "set": _out.WriteLine(Set(a[1], string.Join(" ", a.Skip(2)))); break;
                default: _out.WriteLine("unknown command: " + cmd); break;
            }
            // Runs after every command, unknown ones included, so messages are printed in step
            // with the command that caused them.
            Messages();
            return true;
        }

        /// <summary>
        /// Moves from the current mouse position in equal steps, one per frame; i starts at 1 so
        /// the last step lands exactly on the target. With 4 frames the mouse is at 25%, 50%, 75%
        /// and 100% of the way. A count of 0 or less moves nothing.
        /// </summary>
        private void Glide(Vector3 to, int frames)
        {
            Vector3 from = Input.mousePosition;
            for (int i = 1; i <= frames; i++)
            {
                Input.HostSetMousePosition(Vector3.Lerp(from, to, i / (float)frames));
                Frames(1);
            }
        }

        private void Click(List<string> a)
        {
            // Two numeric words after "click" are a screen point; "click 10" alone is searched for
            // as text.
            if (a.Count > 2 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                Input.HostSetMousePosition(new Vector3(Float(a, 1, 0f), Float(a, 2, 0f), 0f));
            else
            {
                var t = FindText(string.Join(" ", a.Skip(1)));
                if (t == null) { _out.WriteLine("no text on screen: " + string.Join(" ", a.Skip(1))); return; }
                Input.HostSetMousePosition(Center(t.rectTransform));
            }
            // Move, press and release each get their own frame, so the UI sees the pointer arrive
            // before the button goes down.
            Frames(1);
            Input.HostSetMouseButton(0, true);
            Frames(1);
            Input.HostSetMouseButton(0, false);
            Frames(1);
        }

        /// Use (E) on the nearest object of that prefab name, holding the minigame key when asked.
        public void Use(string name, bool withKey)
        {
            var target = Find(name);
            if (target == null) { _out.WriteLine("nothing here named " + name); return; }
            var key = CookingQTE.Plugin.MinigameKey.Value;
            // The minigame key is held for one frame before E, so it is already down when the use
            // is handled.
            if (withKey) { Input.HostSetKey(key, true); Frames(1); }
            Input.HostSetKey(KeyCode.E, true);
            GameBoot.Use(target);
            Frames(1);
            Input.HostSetKey(KeyCode.E, false);
            if (withKey) Input.HostSetKey(key, false);
            Frames(1);
        }

        /// Removes N (all when N is not given) of the item from the inventory.
        private void Take(string prefab, int n)
        {
            var inv = Player.m_localPlayer.GetInventory();
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            // The stack is found by its drop prefab but removed by its shared name, so a count of
            // -1 removes every stack with that name, not just the first.
            if (item != null) inv.RemoveItem(item.m_shared.m_name, n < 0 ? inv.CountItems(item.m_shared.m_name) : n);
        }

        /// The player uses an inventory item on the station, as the hotbar key does.
        private void UseItem(string station, string prefab)
        {
            var item = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            // The item is null when the player holds none of that prefab; UseItem's return value
            // is printed as it is.
            _out.WriteLine("useitem: " + Find(station).GetComponent<CookingStation>().UseItem(Player.m_localPlayer, item));
            Frames(1);
        }

        /// <summary>
        /// Other players by the name given in the script; reused by later "other" and "zdo"
        /// commands and cleared by Start.
        /// </summary>
        private readonly Dictionary<string, Player> _others = new Dictionary<string, Player>();

        /// Another player's client claims a station (or "none" releases it), as its own plugin writes to its ZDO.
        private void Other(string name, string station)
        {
            // "none" writes ZDOID.None into the station key; the spawn position is used only when
            // the player is first created.
            var target = station == "none" ? null : Find(station);
            if (!_others.TryGetValue(name, out var p))
                _others[name] = p = GameBoot.AddOtherPlayer(name, (target != null ? target.transform.position : Vector3.zero) + Vector3.right);
            p.GetComponent<ZNetView>().GetZDO().Set("CookingQTE_station", target != null ? target.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None);
            Frames(1);
        }

        /// Writes one key into another player's ZDO, as that player's client would: an int, a float, a long
        /// ("5L"), "me" or a player's name as that player's id, or a string in which {me} / {NAME} become ids.
        private void Zdo(string name, string key, string value)
        {
            if (!_others.ContainsKey(name)) _others[name] = GameBoot.AddOtherPlayer(name, Player.m_localPlayer.transform.position + Vector3.right);
            var zdo = _others[name].GetComponent<ZNetView>().GetZDO();
            // Ids are tried before numbers, so a value that is "me" or the name of an added player
            // is always written as a long id.
            long id = value == "me" ? Player.m_localPlayer.GetPlayerID() : _others.TryGetValue(value, out var p) ? p.GetPlayerID() : 0L;
            // Then int before long before float: "5" is an int, "5L" is a long because the suffix
            // fails int parsing, and "2.5" is a float; everything else is a string.
            if (id != 0L) zdo.Set(key, id);
            else if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) zdo.Set(key, i);
            else if (value.EndsWith("L") && long.TryParse(value.TrimEnd('L'), NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) zdo.Set(key, l);
            else if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) zdo.Set(key, f);
            else
            {
                value = value.Replace("{me}", Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture));
                foreach (var o in _others) value = value.Replace("{" + o.Key + "}", o.Value.GetPlayerID().ToString(CultureInfo.InvariantCulture));
                zdo.Set(key, value);
            }
            Frames(1);
        }

        /// The player eats one of the item, as the hotbar key does.
        private void Eat(string prefab)
        {
            var inv = Player.m_localPlayer.GetInventory();
            var it = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            bool ate = it != null && Player.m_localPlayer.EatFood(it);
            if (ate) inv.RemoveItem(it.m_shared.m_name, 1);
            _out.WriteLine("eat: " + ate);
            Frames(1);
        }

        /// The player's values as the status effects change them, and the effects shown.
        private void Stats()
        {
            _out.WriteLine("stats: " + GameBoot.Stats(Player.m_localPlayer));
            foreach (var se in Player.m_localPlayer.GetSEMan().GetStatusEffects())
                _out.WriteLine("effect: " + se.name + " (" + Localization.instance.Localize(se.m_name) + ")");
        }

        /// <summary>
        /// Placed instances win; otherwise an active root object matches by its name or by the
        /// "(Clone)" suffix Unity gives to instances. The search is unsorted, so with several
        /// matches which one is returned is not fixed.
        /// </summary>
        public static GameObject Find(string name)
        {
            var placed = GameBoot.FindInstance(name);
            if (placed != null) return placed;
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                var go = t.gameObject;
                if (go.activeInHierarchy && t.parent == null && (go.name == name || go.name == name + "(Clone)")) return go;
            }
            return null;
        }

        public static List<Text> Texts()
        {
            // Only texts that are active, non-empty and not clipped by a mask count as on screen
            // for printing and clicking.
            return Object.FindObjectsByType<Text>(FindObjectsSortMode.None)
                .Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text) && !Clipped(t)).ToList();
        }

        /// A text a scroll list's mask clips away is not seen (nor clicked).
        private static bool Clipped(Text t)
        {
            // Only the centre point is tested, so a text half hidden by a mask counts as visible
            // while its centre is inside every active mask.
            Vector2 c = Center(t.rectTransform);
            foreach (var m in t.GetComponentsInParent<RectMask2D>())
                if (m.isActiveAndEnabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)m.transform, c)) return true;
            foreach (var m in t.GetComponentsInParent<Mask>())
                if (m.isActiveAndEnabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)m.transform, c)) return true;
            return false;
        }

        public static Text FindText(string text)
        {
            var all = Texts();
            // An exact match with tags stripped and case ignored wins over a substring match, so
            // "cook" picks a label reading "Cook" before one reading "Cooking".
            return all.FirstOrDefault(t => string.Equals(Plain(t.text), text, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(t => Plain(t.text).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static Vector3 Center(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // Corners 0 and 2 are the lower left and upper right, so their midpoint is the centre;
            // Clipped and Click use it as a screen point.
            return (c[0] + c[2]) * 0.5f;
        }

        /// Every active UI text with its screen rectangle (x, y of the lower left corner, width, height).
        public void PrintScreen()
        {
            var c = new Vector3[4];
            // Sorted top to bottom, then left to right, so output reads in screen order; line
            // breaks become " | " to keep one text per output line.
            foreach (var t in Texts().OrderByDescending(t => Center(t.rectTransform).y).ThenBy(t => Center(t.rectTransform).x))
            {
                t.rectTransform.GetWorldCorners(c);
                _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0:0},{1:0} {2:0}x{3:0}] {4}",
                    c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y, Plain(t.text).Replace("\n", " | ")));
            }
        }

        public void PrintInventory()
        {
            foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems())
                _out.WriteLine("inv: " + item.m_dropPrefab.name + " x" + item.m_stack + " (" + Localization.instance.Localize(item.m_shared.m_name) + ")");
        }

        /// Prints and clears what the game showed the player since the last command.
        public void Messages()
        {
            foreach (var m in GameBoot.Messages) _out.WriteLine("> " + m);
            GameBoot.Messages.Clear();
        }

        /// Sets a setting by its key (or Section/Key), in the main file or the hidden test file.
        public string Set(string key, string value)
        {
            // The "_hidden" field is read by reflection; when it is absent only the main file is
            // searched.
            var files = new List<ConfigFile> { Plugin.Config };
            var hidden = typeof(CookingQTE.Plugin).GetField("_hidden", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(Plugin) as ConfigFile;
            if (hidden != null) files.Add(hidden);
            foreach (var f in files)
                foreach (var def in f.Keys)
                    if (def.Key == key || def.Section + "/" + def.Key == key)
                    {
                        var entry = f[def];
                        entry.SetSerializedValue(value);
                        // The value is read back after setting, so the output shows how the string
                        // was parsed for the entry's type.
                        return "set " + def.Section + "/" + def.Key + " = " + entry.GetSerializedValue();
                    }
            return "no setting " + key;
        }

        /// The text as the player reads it: rich-text tags left out.
        private static string Plain(string rich) => System.Text.RegularExpressions.Regex.Replace(rich ?? "", "<[^<>]*>", "").Trim();

        /// <summary>
        /// Case is ignored, so "leftshift" and "LeftShift" give the same key; an unknown name
        /// throws.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        /// <summary>
        /// A missing argument gives the default; invariant culture makes "0.5" parse the same
        /// whatever the machine's locale.
        /// </summary>
        private static int Int(List<string> a, int i, int d) => a.Count > i ? int.Parse(a[i], CultureInfo.InvariantCulture) : d;
        private static float Float(List<string> a, int i, float d) => a.Count > i ? float.Parse(a[i], CultureInfo.InvariantCulture) : d;

        /// <summary>
        /// Splits on spaces only; a double quote toggles quoting and is dropped, so click "Cook
        /// all" gives two words and an empty "" gives none.
        /// </summary>
        private static List<string> Split(string line)
        {
            var r = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool q = false;
            foreach (char ch in line.Trim())
            {
                if (ch == '"') { q = !q; continue; }
                if (ch == ' ' && !q) { if (sb.Length > 0) { r.Add(sb.ToString()); sb.Clear(); } continue; }
                sb.Append(ch);
            }
            if (sb.Length > 0) r.Add(sb.ToString());
            return r;
        }
    }
}
