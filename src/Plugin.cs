/*
 * Acts as the mod's BepInEx entry point, loaded only alongside Jotunn. Awake binds the settings
 * into public static ConfigEntry fields that other classes read, then raises stale defaults,
 * reorders the config file's sections, and installs network sync, the gamepad bridge, Harmony
 * patches and photo mode, in that order. Server-controlled settings go through AdminBind, which
 * tags them admin-only with a ConfigurationManagerAttributes object found by reflection. Test
 * settings go through DevCfg, which writes into the real config only when a developer marker file
 * exists. The static helpers at the end report whether the menu key is held and build the hover
 * hint's key label.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Jotunn's NotEnforced / None compatibility lets clients and servers connect whether or not
    /// the other side has the mod, and with any version of it.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so OnDestroy's UnpatchSelf removes only
        /// the patches made under this id.
        /// </summary>
        public const string PluginGUID = "Garravia.ChefsKiss";
        public const string PluginName = "Chef's Kiss";
        public const string PluginVersion = "1.0.8";

        /// <summary>
        /// Both label constants hold the same text; Kiss is the one GetHoverHint puts after the key
        /// label.
        /// </summary>
        public const string MinigameLabel = "Chef's Kiss";
        public const string Kiss = "Chef's Kiss";

        /// <summary>
        /// The settings are static so other classes read them as Plugin.X. Each stays null until
        /// Awake binds it, which is why PortionMax, MigrateDefaults and the key helpers check for
        /// null before reading .Value.
        /// </summary>
        public static ConfigEntry<KeyCode> MinigameKey;
        public static ConfigEntry<KeyCode> CancelKey;
        public static ConfigEntry<float> AwayDistance;
        public static ConfigEntry<bool> WalkInMenu;
        public static ConfigEntry<bool> PadEnabled;
        public static ConfigEntry<bool> PadCursorInvertY;
        public static ConfigEntry<float> PadCursorSpeed;
        public static ConfigEntry<float> PadDeadzone;
        public static ConfigEntry<float> PadStickPush;
        public static ConfigEntry<float> PadTriggerPress;
        public static ConfigEntry<PadButton> PadMenuButton;
        public static ConfigEntry<string> StartMode;
        public static ConfigEntry<bool> FeastEnabled;
        public static ConfigEntry<bool> ReheatHold;
        public static ConfigEntry<float> FeastBonusTime;
        public static ConfigEntry<int> FeastRounds;
        public static ConfigEntry<int> OvenBatch;
        public static ConfigEntry<int> StationBatch;
        /// Upper limit of the "Double Portion" perk: 2..5 (5 while the setting is not bound yet).
        public static int PortionMax => DoubleMax == null ? 5 : Mathf.Clamp(DoubleMax.Value, 2, 5);
        /// <summary>
        /// Read through PortionMax so a value edited outside 2..5 still lands in range, e.g. 7
        /// gives 5 and 1 gives 2. MigrateDefaults raises an untouched old default of 2 to 5.
        /// </summary>
        public static ConfigEntry<int> DoubleMax;
        public static ConfigEntry<Studio3DMode> StudioMode;
        public static ConfigEntry<string> CraftingPanelRect;
        public static ConfigEntry<bool> GameColors;
        public static ConfigEntry<bool> DetailedDisplay;
        public static ConfigEntry<bool> StudioFrame;
        public static ConfigEntry<FireGlowMode> FireGlow;
        public static ConfigEntry<bool> WorldStir;
        public static ConfigEntry<string> StirCamera;
        public static ConfigEntry<bool> StirScorch;
        public static ConfigEntry<string> StirScorchTune;
        public static ConfigEntry<bool> EasyMode;
        public static ConfigEntry<bool> FreeIngredients;
        public static ConfigEntry<float> WrapLooseSpeed;
        public static ConfigEntry<float> EasyPrecision;
        public static ConfigEntry<float> EasySpeed;
        public static ConfigEntry<float> EasyTime;
        public static ConfigEntry<float> HardPrecision;
        public static ConfigEntry<float> HardSpeed;
        public static ConfigEntry<float> HardTime;
        public static ConfigEntry<bool> KitchenGrows;
        public static ConfigEntry<string> ForcedKnife;
        public static ConfigEntry<bool> MasteryOn;
        public static ConfigEntry<bool> MasteryShowAll;
        public static ConfigEntry<bool> MasteryTestOpen;
        public static ConfigEntry<float> EffectMult;
        public static ConfigEntry<bool> ShowPerkIcons;
        public static ConfigEntry<string> MasteryNeed;
        public static ConfigEntry<string> GeneralNeed;
        public static ConfigEntry<bool> GeneralAllOpen;
        public static ConfigEntry<bool> GambleOn;
        public static ConfigEntry<bool> GambleAllTiers;
        public static ConfigEntry<float> Gamble3;
        public static ConfigEntry<float> Gamble2;
        public static ConfigEntry<int> GambleCost;
        public static ConfigEntry<bool> StationBlow;
        public static ConfigEntry<bool> GhostHandOn;
        public static ConfigEntry<string> TierTest;
        public static ConfigEntry<bool> WorldConveyor;
        public static ConfigEntry<bool> WorldEgg;
        public static ConfigEntry<string> EggPanPart;
        public static ConfigEntry<string> PlatePart;
        public static ConfigEntry<bool> PlateFlip;
        public static ConfigEntry<bool> StuffFlip;
        public static ConfigEntry<bool> BiomeArtOn;
        public static ConfigEntry<bool> BiomeArtPixel;
        public static ConfigEntry<string> BiomeArtFrames;
        public static ConfigEntry<bool> VerboseLog;
        public static ConfigEntry<bool> PhotoOn;
        public static ConfigEntry<KeyCode> PhotoPauseKey;
        public static ConfigEntry<string> PhotoIngredient;
        public static ConfigEntry<string> BlowPose;
        public static ConfigEntry<float> BlowLean;
        public static ConfigEntry<string> CapePhysics;
        public static ConfigEntry<float> MidPrecision;
        public static ConfigEntry<float> MidSpeed;
        public static ConfigEntry<float> MidTime;
        public static ConfigEntry<float> PerfectEasy;
        public static ConfigEntry<float> PerfectMid;
        public static ConfigEntry<float> PerfectHard;
        public static ConfigEntry<float> GoodAt;
        public static ConfigEntry<float> RefundAt;
        public static ConfigEntry<float> BatchKiss;
        public static ConfigEntry<float> SkillEase;
        public static ConfigEntry<float> BlowVolume;
        public static ConfigEntry<float> EffectVolume;
        public static ConfigEntry<string> DropSound;
        public static ConfigEntry<string> GoldEffect;
        public static ConfigEntry<string> GoldSound;
        public static ConfigEntry<float> MusicDuckLevel;
        public static ConfigEntry<string> StationCamera;
        public static ConfigEntry<bool> ShowOthers;
        public static ConfigEntry<string> SmashGameSound;
        public static ConfigEntry<string> CounterStyle;
        public static ConfigEntry<bool> OthersSound;

        /// <summary>
        /// Created near the end of Awake and kept only so OnDestroy can undo the patches it
        /// applied.
        /// </summary>
        private Harmony _harmony;

        /// --- Config manager tags (ConfigurationManagerAttributes, looked up by name in Jotunn's assembly) ---
        private const string SyncedNote = " [Synced from the server when the server has the mod; only admins can change it there.]";
        /// <summary>
        /// Cached result of the one-time type lookup in CmTag. _cmTried makes a failed lookup
        /// happen only once rather than on every bind.
        /// </summary>
        private static Type _cmType;
        private static bool _cmTried;

        /// Binds an admin-only setting: the description gets the synced note and the IsAdminOnly tag.
        private ConfigEntry<T> AdminBind<T>(string section, string key, T def, string desc)
        {
            // The string overload only wraps the text in a ConfigDescription, so both overloads
            // end in the same Config.Bind call.
            return AdminBind(section, key, def, new ConfigDescription(desc));
        }
        private ConfigEntry<T> AdminBind<T>(string section, string key, T def, ConfigDescription d)
        {
            // The bound description keeps the caller's acceptable-value range and any tags it had.
            // The synced note is appended to the text, and an IsAdminOnly tag is added when the
            // attributes type was found; without it the setting is still bound, just untagged.
            return Config.Bind(section, key, def, new ConfigDescription(
                d.Description + SyncedNote, d.AcceptableValues, Tags(d, CmTag(admin: true))));
        }
        // Raised by one with each default value change that MigrateDefaults should apply once.
        private const int CurrentConfigVersion = 102;

        /// At start, once: settings still holding an old default value are raised to the current default
        /// (values the user changed stay). A changed default doesn't reach an already existing .cfg,
        /// so CurrentConfigVersion is raised by one with each such change.
        private void MigrateDefaults()
        {
            // Any exception here is only logged as a warning: the settings keep the values loaded
            // from the file, and Awake goes on to sort, sync and patch.
            try
            {
                // The version marker lives in the real config under the debug section, hidden from
                // the manager. A new file or one written before this mechanism reads 0 here, so it
                // goes through every step below.
                var ver = Config.Bind("99 - Debug", "ConfigVersion", 0,
                    new ConfigDescription(
                        "Internal: settings version (used to update old default values once). Do not change.",
                        null, CmTag(browsable: false)));
                // Example: a file already stamped 102 returns at once, so a value the user later
                // sets back to an old default is never touched again. A file at 0 or 101
                // continues.
                if (ver.Value >= CurrentConfigVersion) return;
                var changed = new List<string>();
                // 100 -> 101: an untouched old default is raised to the current one; custom values stay.
                if (ver.Value < 101)
                {
                    // Trim makes surrounding spaces still count as the old default; any other
                    // edit, such as a changed number, leaves the user's value alone.
                    if (GeneralNeed != null && GeneralNeed.Value.Trim() == "20 50 70 100 150 180")
                    { GeneralNeed.Value = "10 50 70 100 150 180"; changed.Add("GeneralMasteryRequirements"); }
                    if (DoubleMax != null && DoubleMax.Value == 2)
                    { DoubleMax.Value = 5; changed.Add("DoublePortionMax"); }
                }
                // Every file that got past the early return is below the current version, so this
                // step applies to it as well. The float is compared with a small tolerance rather
                // than ==, so the parsed 0.25 still matches.
                if (ver.Value < CurrentConfigVersion && BatchKiss != null
                    && Mathf.Abs(BatchKiss.Value - 0.25f) < 0.001f)
                {
                    BatchKiss.Value = 0.5f;
                    changed.Add("BatchKissBonus");
                }
                // Stamping and saving ensures the next start returns at the version check. On a
                // fresh file every default already equals its new value, so this stamp is the only
                // change written.
                ver.Value = CurrentConfigVersion;
                Config.Save();
                // The log line names only the settings whose values were actually replaced; a run
                // that changed nothing logs nothing.
                if (changed.Count > 0)
                    Jotunn.Logger.LogInfo("[ChefsKiss] Eski varsayılan ayarlar güncellendi: " + string.Join(", ", changed.ToArray()));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ayar güncellemesi yapılamadı: " + e.Message); }
        }

        /// Sorts the sections in the config file numerically ("1 - General"...). BepInEx writes them in first-bind order;
        /// the entry list is reordered and the file saved.
        private void SortSections()
        {
            try
            {
                // ConfigFile's entry dictionary is read through reflection, looked up on public
                // and non-public instance members. If the property or the dictionary is absent,
                // the method returns without reordering.
                var prop = typeof(ConfigFile).GetProperty("Entries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var dict = (prop != null ? prop.GetValue(Config, null) : null) as System.Collections.IDictionary;
                if (dict == null) return;
                // The entries are copied out first because the dictionary is cleared and refilled
                // below, and it cannot be sorted in place.
                var items = new List<DictionaryEntry>();
                foreach (DictionaryEntry e in dict) items.Add(e);
                var index = new Dictionary<object, int>();
                for (int i = 0; i < items.Count; i++) index[items[i].Key] = i; // in-section order stays the same (stable sort)
                // Sections are ordered by their leading number, then by ordinal name, then by the
                // order they were bound. Example: "9 - Experimental" (9) comes before "10 -
                // Gamepad" (10), although an ordinal string compare would put "10" first.
                items.Sort((a, b) =>
                {
                    int ra = SectionRank(((ConfigDefinition)a.Key).Section);
                    int rb = SectionRank(((ConfigDefinition)b.Key).Section);
                    if (ra != rb) return ra.CompareTo(rb);
                    int c = string.CompareOrdinal(((ConfigDefinition)a.Key).Section, ((ConfigDefinition)b.Key).Section);
                    // List.Sort is not stable, so the original index is the final tie-break that
                    // keeps each section's keys in bind order.
                    return c != 0 ? c : index[a.Key].CompareTo(index[b.Key]);
                });
                // The sorted pairs are re-added into the same dictionary object, keeping the same
                // keys and entry objects, so only their order changes before the save rewrites the
                // file.
                dict.Clear();
                foreach (var e in items) dict.Add(e.Key, e.Value);
                Config.Save();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ayar bölümleri sıralanamadı: " + e.Message); }
        }
        /// <summary>
        /// Reads the section name's leading digits as a number. Example: "10 - Gamepad" gives 10
        /// and "99 - Debug" gives 99, while a name with no leading digit, such as the test section
        /// or an empty string, gives 1000 and sorts after all numbered sections.
        /// </summary>
        private static int SectionRank(string section)
        {
            int n = 0, i = 0;
            while (i < section.Length && char.IsDigit(section[i])) { n = n * 10 + (section[i] - '0'); i++; }
            return i > 0 ? n : 1000;
        }
        /// The ConfigurationManagerAttributes object, or null if the type is not found.
        internal static object CmTag(bool admin = false, bool? browsable = null, int? order = null)
        {
            try
            {
                // The type scan runs on the first call only; later calls reuse _cmType, even when
                // it is null.
                if (!_cmTried)
                {
                    _cmTried = true;
                    Type[] ts;
                    // If some types in Jotunn's assembly fail to load, the types that did load are
                    // still searched. The array can then contain null slots, which the loop skips.
                    try { ts = typeof(Jotunn.Main).Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { ts = e.Types; }
                    foreach (var t in ts)
                        if (t != null && t.Name == "ConfigurationManagerAttributes") { _cmType = t; break; }
                    // Without the type, every later call returns null and the settings are bound
                    // with no manager tags, so the admin-only and hidden flags are not applied.
                    if (_cmType == null)
                        Jotunn.Logger.LogWarning("[ChefsKiss] ConfigurationManagerAttributes bulunamadı: sunucu eşitlemesi ve ayar gizleme çalışmaz.");
                }
                if (_cmType == null) return null;
                // A fresh instance is created per call, so each setting carries its own attributes
                // object and setting Order on one does not affect another.
                object tag = Activator.CreateInstance(_cmType);
                if (admin) SetTag(tag, "IsAdminOnly", true);
                if (browsable != null) SetTag(tag, "Browsable", browsable.Value);
                // Only the flags the caller passed are set; others keep the attributes type's
                // defaults, e.g. Browsable is left alone unless browsable has a value.
                if (order != null) SetTag(tag, "Order", order.Value);
                return tag;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ayar etiketi kurulamadı: " + e.Message); return null; }
        }
        /// <summary>
        /// Writes a field of that name if one exists, otherwise a property. A null tag or a missing
        /// member is ignored, so a differently shaped attributes type simply loses that flag.
        /// </summary>
        internal static void SetTag(object tag, string name, object value)
        {
            if (tag == null) return;
            var f = tag.GetType().GetField(name); if (f != null) { f.SetValue(tag, value); return; }
            var p = tag.GetType().GetProperty(name); if (p != null) p.SetValue(tag, value, null);
        }
        /// <summary>
        /// Returns the description's existing tags followed by the extra tag; a null extra is left
        /// out, so a missing attributes type adds nothing rather than a null entry.
        /// </summary>
        private static object[] Tags(ConfigDescription d, object extra)
        {
            var l = new List<object>();
            if (d != null && d.Tags != null) l.AddRange((object[])d.Tags);
            if (extra != null) l.Add(extra);
            return l.ToArray();
        }

        /// --- Developer mode: bound to BepInEx/config/ChefsKiss_GELISTIRICI.txt (only the developer creates this file) ---
        public static bool DevMode { get; private set; }
        /// In developer mode: the real config. In normal mode: a second, hidden config file —
        /// bindings still work (defaults apply), but the ConfigurationManager doesn't show them and nothing is saved on change.
        private ConfigFile _hidden;
        /// <summary>
        /// In normal mode the hidden file is created on first use and never saved on a change, so a
        /// test setting reads that file's value if present and otherwise its default. In developer
        /// mode these settings go into the main config and are sorted like the rest.
        /// </summary>
        private ConfigFile DevCfg { get { return DevMode ? Config : (_hidden ?? (_hidden = new ConfigFile(
            Path.Combine(Paths.ConfigPath, "Garravia.ChefsKiss.gizli.cfg"), false) { SaveOnConfigSet = false })); } }

        /// <summary>
        /// The order matters: DevMode is set before DevCfg is first used, every setting is bound
        /// before MigrateDefaults reads three of them, and the sections are sorted after the
        /// version marker is bound.
        /// </summary>
        private void Awake()
        {
            // The mode depends only on whether the marker file exists in the BepInEx config
            // folder; its contents are never read.
            DevMode = File.Exists(Path.Combine(Paths.ConfigPath, "ChefsKiss_GELISTIRICI.txt"));
            if (DevMode) Jotunn.Logger.LogInfo("[ChefsKiss] Geliştirici modu: Deneme ayarları açık");
            ModFoods.Enable();
            // Personal input and display settings go through plain Config.Bind with no synced note
            // or admin tag, so each player keeps their own value.
            MinigameKey = Config.Bind("1 - General", "MinigameKey", KeyCode.CapsLock,
                "Hold this key together with E (use) to open the Chef's Kiss menu and start the cooking minigames. Change it if it clashes with another mod (e.g. LeftAlt, V, Mouse3).");
            // Admin-bound with a 1..8 range; the acceptable-value range is passed through
            // AdminBind into the final description.
            OvenBatch = AdminBind("2 - Cooking", "OvenBatch", 4,
                new ConfigDescription("How many of the same dish the stone oven cooks at once (one minigame, the result applies to all). 1 = one at a time.",
                    new AcceptableValueRange<int>(1, 8)));
            DoubleMax = AdminBind("2 - Cooking", "DoublePortionMax", 5,
                new ConfigDescription("Double Portion (general mastery): the most portions you can cook at once in the cauldron and on the food preparation table (ingredients and food multiply by the same amount). 2 = double, up to 5 like vanilla's x5 crafting (default 5).",
                    new AcceptableValueRange<int>(2, 5)));
            // Other classes bind their own settings into this same ConfigFile here, so
            // SortSections later reorders their entries together with these.
            ModFoods.Bind(Config);
            MenuReturn.Bind(Config);
            StationBatch = AdminBind("2 - Cooking", "CookingStationBatch", 5,
                new ConfigDescription("How many of the same meat the cooking station cooks at once. Also limited by the station's slots (normal 2, iron 5). 1 = one at a time.",
                    new AcceptableValueRange<int>(1, 8)));
            // A test switch read through DevCfg, so outside developer mode it stays at false
            // unless the hidden file holds another value.
            FeastEnabled = DevCfg.Bind("Deneme", "ZiyafetBastanAcik", false, "4 Ekim: ziyafet yayında; Genel ustalıktaki 'Ziyafet Sofrası' basamağıyla açılır. Bu ayar AÇIKSA basamak aranmadan baştan açık (deneme).");
            FeastRounds = AdminBind("7 - Feast", "Rounds", 4,
                new ConfigDescription("Number of feast rounds (each round every player plays one minigame).",
                    new AcceptableValueRange<int>(1, 8)));
            FeastBonusTime = AdminBind("7 - Feast", "BonusDuration", 300f,
                new ConfigDescription("How long (seconds) the bonus lasts for whoever eats a Chef's Kiss feast.",
                    new AcceptableValueRange<float>(30f, 1800f)));
            ReheatHold = DevCfg.Bind("Deneme", "IsitmaEskiMekanik", false,
                "Yemek ısıtma mekaniği. Kapalı (varsayılan): fırın gibi, [Sol Tık] ile körükle, ısıyı yeşilde tut. Açık: ilk mekanik, [Sol Tık] basılı tut, buhar çıkınca bırak. Yeni başlayan ısıtmada geçerli.");
            // At 0 the distance check is turned off, as its description says; the range allows up
            // to 30 metres.
            AwayDistance = Config.Bind("1 - General", "LeaveDistance", 4f,
                new ConfigDescription("If you end up this many meters away from the station during a minigame (pushed, knocked back), the minigame is cancelled, like the vanilla crafting menu closing. 0 = off.",
                    new AcceptableValueRange<float>(0f, 30f)));
            WalkInMenu = Config.Bind("1 - General", "WalkInMenu", true,
                "While a Chef's Kiss recipe menu is open you can walk around, like with the game's own crafting menu; walking away from the station (LeaveDistance) closes it. Off = you stand still until you pick a recipe or press the cancel key.");
            // Off by default; its description states that the gamepad code does not run at all
            // while it is off.
            PadEnabled = Config.Bind("10 - Gamepad", "ControllerEnabled", false,
                "Controller support (beta). Turn on to play Chef's Kiss with a gamepad: hold LB + Use (X / Square) at a station, the recipe menu works like the game's crafting menu, in mini-games the sticks move the cursor, A / RT = left click, X / LT = right click, B = cancel, LB/RB = Q,K / E,L, Y = N,F, D-pad = WASD. Off = keyboard and mouse only (the gamepad code does not run at all).");
            PadMenuButton = Config.Bind("10 - Gamepad", "PadMenuButton", PadButton.LB,
                "Hold this gamepad button and press Use (Xbox: X, PlayStation: Square) at a station to open the Chef's Kiss menu (like Caps Lock + E on the keyboard).");
            // The three gamepad thresholds are fractions of full stick or trigger travel, each
            // bounded by its own range.
            PadDeadzone = Config.Bind("10 - Gamepad", "PadDeadzone", 0.25f,
                new ConfigDescription("Stick dead zone: how far a stick must move before it counts (cursor and menu). Lower = more sensitive. Personal setting.",
                    new AcceptableValueRange<float>(0.05f, 0.6f)));
            PadStickPush = Config.Bind("10 - Gamepad", "PadStickPush", 0.6f,
                new ConfigDescription("How far the left stick must be pushed to count as an up/down/left/right press (menu and mini-games). Lower = more sensitive. Personal setting.",
                    new AcceptableValueRange<float>(0.3f, 0.95f)));
            PadTriggerPress = Config.Bind("10 - Gamepad", "PadTriggerPress", 0.5f,
                new ConfigDescription("How far LT / RT must be pressed to count. Lower = more sensitive. Personal setting.",
                    new AcceptableValueRange<float>(0.1f, 0.9f)));
            PadCursorSpeed = Config.Bind("10 - Gamepad", "PadCursorSpeed", 1f,
                new ConfigDescription("Cursor speed with the gamepad sticks. 1 = default.",
                    new AcceptableValueRange<float>(0.3f, 3f)));
            PadCursorInvertY = Config.Bind("10 - Gamepad", "PadCursorInvertY", false,
                "Turn on if the cursor moves down when you push the stick up.");
            // The default "Click" sits in the middle of the accepted list, so the default does not
            // depend on the list order.
            StartMode = Config.Bind("1 - General", "StartMode", "Click",
                new ConfigDescription("How a minigame starts. Click = \"When ready [Left Click]\", then it starts right away (default). Countdown = \"When ready [Left Click]\", then 3-2-1. Instant = starts right away, no waiting and no countdown (the tutorial ghost hand is only shown while waiting, so it is skipped).",
                    new AcceptableValueList<string>("Countdown", "Click", "Instant")));
            CancelKey = Config.Bind("1 - General", "CancelKey", KeyCode.Tab,
                "Key to leave a minigame or the recipe menu (default Tab, like the game's menus). Leaving after a minigame has started finishes it with the score so far.");
            // The studio drawing mode is a test setting: outside developer mode players get Screen
            // unless the hidden file says otherwise.
            StudioMode = DevCfg.Bind("Deneme", "StudioMode", Studio3DMode.Screen,
                "How the minigames' 3D scene is drawn. Screen: transparent background, the game world shows through (recommended). Texture: inside a dark, opaque window (try this if the scene doesn't show up). Off: no 3D, simple 2D view.");
            GameColors = Config.Bind("5 - Visuals", "GameColorGrading", true,
                "Draw the 3D scenes with the game's color grading (post-processing: color correction, bloom). If the scene looks broken (black box, wrong position), turn this off.");
            DetailedDisplay = Config.Bind("5 - Visuals", "DetailedDisplay", false,
                "Show score readouts and written feedback during minigames (\"Turned\", \"The firebox is full\", time in the green band...). Off: feedback comes from the scene itself and the numbers appear on the result screen (the oven's turn counter is always shown). Stone oven only for now.");
            // Bound in the main config rather than through DevCfg even though its section is the
            // test section, so it is saved for every player. That section has no leading number
            // and sorts to the end of the file.
            WorldStir = Config.Bind("Deneme", "DunyadaKaristirma", true,
                "Kazanda karıştırma gerçek dünyada oynansın: karakter kazanın başında karıştırır, kamera omzunun arkasından bakar. Kapalı ya da kazanın etrafında kameraya yer yoksa: stüdyoda karıştırma.");
            StirCamera = Config.Bind("Deneme", "KazanKamerasi", "0.25 0.85 2.5",
                "Dünyada karıştırmada kameranın yeri (ayaktaki karakter için), metre: ARKA YAN YÜKSEKLİK. Arka = oyuncunun ne kadar gerisinde, Yan = omuzdan ne kadar yana, Yükseklik = ayak hizasından. Yüksek = kazanın içine daha tepeden bakar. Her karıştırmanın başında okunur (oyun içi ayar menüsüyle anında denenebilir).");
            StirScorch = Config.Bind("Deneme", "DibiTutmasin", false,
                "ALTERNATİF karıştırma (30 Eylül'den beri varsayılan kapalı): kazanın dibi 10 bölge, karıştırılmayan bölge kızarır ve yanar, süre bitince yanmayan her bölge 1 puan. Kapalı (varsayılan): saat yönünde 2 tur karıştır, tur başı 0.5 puan.");
            StirScorchTune = Config.Bind("Deneme", "DibiTutmaAyar", "0.12 2.4 1.6 4",
                "Dibi tutmasın sayıları: TUTMA SICAK SIYIRMA SÜRE. Tutma = bir bölge saniyede ne kadar dibe tutar (1 = yandı; zorluk grubuna göre çarpılır), Sıcak = ateşin sıcak noktasının üstünde kaç kat hızlı, Sıyırma = kaşığın saniyede ne kadar temizlediği, Süre = saniye. Her karıştırmanın başında okunur.");
            // The two test shortcuts for easy minigames and free ingredients are independent
            // booleans and can both be on.
            EasyMode = Config.Bind("Deneme", "KolayMod", false,
                "Deneme için: bütün mini-oyunlar aşırı basit ve kısa (tek kesim, tek meyve, tek tur, bütün bar hedef, kısa fırın, az kaplama...). Akışı hızlıca denemek içindir; açıkken sonuçlar gerçek oyunu yansıtmaz. Varsayılan kapalı.");
            FreeIngredients = Config.Bind("Deneme", "MalzemesizDeneme", false,
                "Deneme için: zorluk aynı kalır ama hiçbir tarif malzeme istemez, malzeme harcanmaz (ocak, kazan, masa, fırın, ateş). Yemek yine verilir. Kazan seviyesi şartı devam eder. KolayMod'dan bağımsız; ikisi birlikte de açılabilir. Varsayılan kapalı.");
            WrapLooseSpeed = Config.Bind("Deneme", "DurumGevsekHiz", 0.35f,
                "Dürüm sarmada rulonun en yüksek güvenli hızı (saniyede tam sarmanın kaçı). Bundan hızlı sararken rulo bir balık parçasının üstünden geçerse parça dışarı fırlar. Küçük = daha yavaş sarmak gerekir (zor). Oyun içi ayar menüsünden anında denenebilir.");
            // The nine tier multipliers have no range; for precision and time, higher means
            // easier, and for speed, lower means easier. The Easy defaults lean easier (1.15 /
            // 0.95 / 1.10) and the Hard ones clearly harder (0.62 / 1.40 / 0.72).
            EasyPrecision = AdminBind("4 - Difficulty", "EasyPrecision", 1.15f,
                "Easy tier (Meadows, Black Forest, Swamp): green windows and tolerances are this many times wider (higher = easier).");
            EasySpeed = AdminBind("4 - Difficulty", "EasySpeed", 0.95f,
                "Easy tier: speed of moving things (knife, conveyor, gauges) is multiplied by this (lower = easier).");
            EasyTime = AdminBind("4 - Difficulty", "EasyTime", 1.10f,
                "Easy tier: reaction times and time limits are multiplied by this (higher = easier).");
            MidPrecision = AdminBind("4 - Difficulty", "MediumPrecision", 0.85f,
                "Medium tier (Mountain, Plains): green windows and tolerances are multiplied by this (lower = harder).");
            MidSpeed = AdminBind("4 - Difficulty", "MediumSpeed", 1.15f,
                "Medium tier: speed of moving things is multiplied by this (higher = harder).");
            MidTime = AdminBind("4 - Difficulty", "MediumTime", 0.90f,
                "Medium tier: reaction times and time limits are multiplied by this (lower = harder).");
            HardPrecision = AdminBind("4 - Difficulty", "HardPrecision", 0.62f,
                "Hard tier (Mistlands, Ashlands, Deep North): green windows and tolerances are multiplied by this (lower = harder).");
            HardSpeed = AdminBind("4 - Difficulty", "HardSpeed", 1.40f,
                "Hard tier: speed of moving things is multiplied by this (higher = harder).");
            HardTime = AdminBind("4 - Difficulty", "HardTime", 0.72f,
                "Hard tier: reaction times and time limits are multiplied by this (lower = harder).");
            // The Chef's Kiss thresholds rise by tier: 0.86, 0.88, 0.90 by default, on a 0..1
            // score scale.
            PerfectEasy = AdminBind("4 - Difficulty", "ChefsKissEasy", 0.86f,
                "Score needed for a Chef's Kiss on the Easy tier (0-1).");
            PerfectMid = AdminBind("4 - Difficulty", "ChefsKissMedium", 0.88f,
                "Score needed for a Chef's Kiss on the Medium tier (0-1).");
            PerfectHard = AdminBind("4 - Difficulty", "ChefsKissHard", 0.90f,
                "Score needed for a Chef's Kiss on the Hard tier (0-1).");
            // The good and refund scores are each bounded to 0..1, and their defaults are ordered
            // 0.30 < 0.50 < 0.86.
            GoodAt = AdminBind("4 - Difficulty", "GoodScore", 0.50f,
                new ConfigDescription("Score needed for a normal (good) result: you get the dish. Below this your ingredients come back, or burn if the score is also below RefundScore. Always kept below the Chef's Kiss score.",
                    new AcceptableValueRange<float>(0f, 1f)));
            RefundAt = AdminBind("4 - Difficulty", "RefundScore", 0.30f,
                new ConfigDescription("Score needed to get your ingredients back when the dish fails. Below this the dish burns and the ingredients are lost. Always kept below GoodScore. Applies to the cauldron, prep table, oven and feasts.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SkillEase = AdminBind("4 - Difficulty", "CookingSkillEase", 0.5f,
                "As your Cooking skill rises, green windows get wider, time limits longer and moving things slower. This is the bonus at skill 100 (0.5 = 50%; 0 = off). The biome tier stays the same.");
            // The default 0.5 is the same value MigrateDefaults writes over an untouched old 0.25.
            BatchKiss = AdminBind("4 - Difficulty", "BatchKissBonus", 0.5f,
                new ConfigDescription("Chef's Kiss bonus when cooking several at once (cauldron x2, several in the oven or on the station): the first portion gets the full bonus (one extra portion), each further portion gets this share of it (0.5 = half). Example for a recipe that gives 1: x1 2, x2 3-4, x3 5. 1 = always double, 0 = extra portions get no bonus.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The three test settings that follow are bound with DevCfg and keep their ranges and
            // lists, which still limit their values.
            BlowPose = DevCfg.Bind("Deneme", "UflemePozu", "DizCokEgil",
                new ConfigDescription(
                    "Ocakta üflerken duruş: Oturma = eski hâl; OturupEgil = oturur, iskelet ateşe eğilir, her üflemede kafa öne hamle yapar; DizCokEgil = diz çöker (oyunda yoksa oturur) + eğilir. Bir sonraki üflemede geçerli.",
                    new AcceptableValueList<string>("Oturma", "OturupEgil", "DizCokEgil")));
            BlowLean = DevCfg.Bind("Deneme", "UflemeEgilme", 1f,
                new ConfigDescription("Üflemede eğilmenin miktarı (1 = varsayılan, 0 = eğilmez, 2 = iki kat).",
                    new AcceptableValueRange<float>(0f, 2.5f)));
            // Not admin-bound, so there is no synced note; the Order tag of 900 is passed through
            // CmTag for the manager's ordering.
            CapePhysics = Config.Bind("9 - Experimental", "CapePhysics", "None", new ConfigDescription(
                "While you lean over the fire to blow on it, capes can jitter. Freeze = the cape's physics pause and it stays still (it may look a little stiff). Hide = your own cape is hidden while blowing (other players still see it, frozen). None = the cape moves normally (default). Back to normal when you stand up.",
                new AcceptableValueList<string>("None", "Freeze", "Hide"), CmTag(admin: false, order: 900)));
            WorldConveyor = DevCfg.Bind("Deneme", "DunyadaBant", true,
                "Kayan bant gerçek dünyada: karıştırmadaki kamerayla gerçek kazanın üstünde, eşya kazanın ağzına düşer. Kapalı: eski stüdyo penceresi (beğenilmezse geri dönüş).");
            WorldEgg = DevCfg.Bind("Deneme", "DunyadaYumurta", true,
                "Yumurta kırma gerçek dünyada: kazanın ağzına tava konur, karıştırmadaki kamerayla oynanır. Kapalı: eski stüdyo penceresi (kasap masasında tava). Oyun açıkken değiştirilebilir (sonraki yumurtada).");
            // An empty string here means the default pan part named in the description is used.
            EggPanPart = DevCfg.Bind("Deneme", "YumurtaTavasi", "",
                "Yumurta kırmadaki tava: kap kacak parçasının adı (log'daki 'Yumurta tavası #i: AD ...' satırından). Boş = varsayılan (PotsNPanDestruction.010_Cube.013, kullanıcının seçtiği bakır tava).");
            PlatePart = DevCfg.Bind("Deneme", "TabakParcasi", "",
                "Tabağa diz (Sisli fırın yemekleri) tabağı: kap kacak parçasının adı (log'daki 'Tabak parçası #i: AD ...' satırından). Boş = varsayılan (PotsNPanDestruction.014_Cube.017, yassı tabak). Denemede [N] sıradaki adaya geçer (henüz bir şey dizilmemişken).");
            PlateFlip = DevCfg.Bind("Deneme", "TabakTers", true,
                "Tabağa diz: tabak ters görünüyorsa değiştir (açık = 180° çevrilir). Sonraki tabakta geçerli.");
            StuffFlip = DevCfg.Bind("Deneme", "MantarTers", false,
                "Mantarı doldur: dik duran mantar baş aşağıysa aç (180° çevrilir). Sonraki adımda geçerli.");
            BiomeArtOn = Config.Bind("3 - Mastery", "BiomeArt", true,
                "In the Mastery tab, show a frame from the biome's cutscene instead of the biome name (taken from the game's own video). Off = name text.");
            BiomeArtPixel = DevCfg.Bind("Deneme", "BiomeArtPixelated", false,
                "Pixelate the biome art. Off (default) = normal, detailed.");
            // A single string of Biome=video:second pairs separated by semicolons; its description
            // says it is reloaded as soon as it changes.
            BiomeArtFrames = DevCfg.Bind("Deneme", "BiomeArtFrames", "Cayir=blackforest:41; KaraOrman=blackforest:50.5; Bataklik=swamp:40; Dag=mountains:40; Ova=mistlands:41.5; Sisli=mistlands:88.5; Kul=ashlands:25; DerinKuzey=deepnorth:30",
                "Which cutscene frame each biome uses: Biome=video:second. Biomes: Cayir (Meadows), KaraOrman (Black Forest), Bataklik (Swamp), Dag (Mountain), Ova (Plains), Sisli (Mistlands), Kul (Ashlands), DerinKuzey (Deep North). Reloaded as soon as it changes.");
            // The debug section's leading 99 places it after all other numbered sections when
            // SortSections runs.
            VerboseLog = Config.Bind("99 - Debug", "VerboseLog", false,
                "Turn on when reporting a bug: the mod also writes detailed info lines to the log (model names, scene setup...). Off: only warnings and errors.");
            PhotoOn = DevCfg.Bind("Deneme", "FotoModu", false,
                "Fotoğraf modu (kapak görselleri için): [FotoDurdurTusu] her şeyi dondurur/sürdürür, fırında odunlar yanmaz, kazanın listesinin başında 'Foto: <malzeme>' deneme tarifi (malzeme harcanmaz). Bitince kapat.");
            PhotoPauseKey = DevCfg.Bind("Deneme", "FotoDurdurTusu", KeyCode.P,
                "Fotoğraf modunda dondur / devam tuşu.");
            PhotoIngredient = DevCfg.Bind("Deneme", "FotoMalzeme", "RawMeat",
                "Fotoğraf modundaki 'Foto' tarifinin malzemesi (eşyanın prefab adı). RawMeat = çiğ domuz eti (doğrama); ör. FishRaw (balık temizleme), Barley (havanda ezme), Blueberries (ezme).");
            TierTest = DevCfg.Bind("Deneme", "ZorlukDenemesi", "Otomatik",
                new ConfigDescription("Denge denemesi: Otomatik = malzemenin biyomu. Kolay/Orta/Zor = bütün adımlar o grupta (ör. Zor'u Sisli Topraklar malzemesi olmadan denemek için). Yayından önce kaldırılacak.",
                    new AcceptableValueList<string>("Otomatik", "Kolay", "Orta", "Zor")));
            GhostHandOn = Config.Bind("1 - General", "Tutorial", true,
                "Tutorial: while \"When ready [Left Click]\" is waiting, a ghost hand and a mouse drawing show how the minigame is played. Turn off (false) if you already know the mechanics: no tutorial in any minigame.");
            MusicDuckLevel = Config.Bind("6 - Sound", "MusicVolumeDuring", 0.35f,
                new ConfigDescription("The game's music is lowered to this level while a minigame runs (0 = silent, 1 = unchanged). It returns to normal afterwards.",
                    new AcceptableValueRange<float>(0f, 1f)));
            EffectVolume = Config.Bind("6 - Sound", "EffectVolume", 0.35f,
                new ConfigDescription("Volume of the minigame sounds (chopping, smashing, splashes, stirring...; 0 = off).",
                    new AcceptableValueRange<float>(0f, 1f)));
            BlowVolume = Config.Bind("6 - Sound", "BlowVolume", 0.30f,
                new ConfigDescription("Volume of the blowing sound at the cooking station (0 = off).",
                    new AcceptableValueRange<float>(0f, 1f)));
            DropSound = DevCfg.Bind("Deneme", "DropSound", "Auto",
                "Sound when an item drops into the cauldron (conveyor and \"throw in\" steps). Auto = a slightly varied version of the game's fermenter sound; Code = a simple generated \"plop\"; or the name of one of the game's sound objects (sfx_...).");
            GoldEffect = DevCfg.Bind("Deneme", "PerfectHitEffect", "ForgeHit",
                new ConfigDescription("Effect on a perfect (gold) hit. ForgeHit = bright yellow-white sparks like hitting the forge (default); Ring = gold ring + sparks; Sparks = fire sparks; Parry = perfect-block style white-blue burst.",
                    new AcceptableValueList<string>("Ring", "Sparks", "ForgeHit", "Parry")));
            GoldSound = Config.Bind("6 - Sound", "PerfectHitSound", "DishDone",
                new ConfigDescription("Sound on a perfect (gold) hit. DishDone = the \"ding\" when food is finished (default); Ding = a lighter ding; Tink = a short \"tink\"; None = silent.",
                    new AcceptableValueList<string>("Ding", "DishDone", "Tink", "None")));
            // Admin-only; its description says the counters are kept while it is off.
            MasteryOn = AdminBind("3 - Mastery", "Mastery", true,
                "Biome mastery: making a biome's dishes with a Chef's Kiss unlocks skills for that biome (only Chef's Kiss dishes count). Off: nothing is counted, no rewards, and the Mastery tab is hidden (counters are kept and continue when turned back on).");
            // Recipe settings are bound into the main config between the mastery entries, and
            // SortSections groups them by their own section names.
            RecipeManager.Bind(Config);
            // The default holds six space-separated groups, one per biome, each with five
            // slash-separated counts for tiers 1 to 5.
            MasteryNeed = AdminBind("3 - Mastery", "MasteryRequirements", "10/20/30/40/50 12/22/32/42/52 14/24/34/44/54 16/26/36/46/56 18/28/38/48/58 20/30/40/50/60",
                "Chef's Kiss dishes needed per biome (each Chef's Kiss counts 1) for skill tiers 1-5, in order: Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands. Missing values are ignored.");
            // The default "10 50 70 100 150 180" equals the value MigrateDefaults writes over the
            // old "20 ..." default, so fresh and upgraded files end up alike.
            GeneralNeed = AdminBind("3 - Mastery", "GeneralMasteryRequirements", "10 50 70 100 150 180",
                "TOTAL Chef's Kiss dishes (all biomes) needed for the general mastery tiers, in order: Double Portion, Menu Prep, Feast Table, Haldor's Wheel, On the Road, Orders. 0 = unlocked from the start.");
            GeneralAllOpen = AdminBind("3 - Mastery", "UnlockGeneralMastery", false,
                "Unlock all general mastery perks right away (Double Portion, Menu Prep, Feasts, Haldor's Food Wheel) without collecting Chef's Kisses. Biome mastery is not affected. To keep the progression but make it faster, lower GeneralMasteryRequirements instead.");
            GambleOn = AdminBind("8 - Wheel", "FoodWheel", true,
                "[Caps Lock + E] next to Haldor: the food wheel. Trade in cooked dishes from a biome (based on bosses defeated) and win food from the next biome.");
            // Both wheel chances are fractions bounded to 0..1, e.g. 0.025 is 2.5% and 0.20 is
            // 20%.
            Gamble3 = AdminBind("8 - Wheel", "TripleChance", 0.025f,
                new ConfigDescription("Chance that all 3 results are the same reward (you win 3). 0.025 = 2.5%",
                    new AcceptableValueRange<float>(0f, 1f)));
            Gamble2 = AdminBind("8 - Wheel", "DoubleChance", 0.20f,
                new ConfigDescription("Chance that 2 results are the same reward (you win 2). 0.20 = 20%",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The cost per spin is a count of dishes bounded to 1..30.
            GambleCost = AdminBind("8 - Wheel", "Cost", 9,
                new ConfigDescription("Number of dishes given for one spin.",
                    new AcceptableValueRange<int>(1, 30)));
            GambleAllTiers = DevCfg.Bind("Deneme", "CarkTumKademeler", false,
                "Deneme için: yemek çarkında boss kesilmemiş olsa da bütün kademeler (Eikthyr ... Yagluth) açık.");
            // Scales mastery effects; 0..3, where 1 leaves them unchanged and 0 cancels them.
            EffectMult = AdminBind("3 - Mastery", "MasteryEffectMultiplier", 1.0f,
                new ConfigDescription("Numeric effects of mastery skills (woodcutting +20%, stamina -20%, health regen +10%, block -33%...) are multiplied by this. 1 = default, 0.5 = half, 0 = no effect.",
                    new AcceptableValueRange<float>(0f, 3f)));
            ShowPerkIcons = Config.Bind("3 - Mastery", "MasteryStatusIcons", true,
                "Show active mastery skills among the status effect icons (top right). Off: the skills still work, only the icon is hidden.");
            MasteryTestOpen = DevCfg.Bind("Deneme", "UstalikTumAcik", false,
                "Deneme için: Ustalık sekmesinde bütün yetenek basamakları sayaç aranmadan açık, hepsini seçip deneyebilirsin. Yayında kapatılacak (false).");
            StationBlow = DevCfg.Bind("Deneme", "OcaktaUfleme", true,
                "Pişirme istasyonunda 'Ateşi üfle': oyuncu oturur, kamera sabit, [Sol Tık] ile ateşe üflenir (ısıyı yeşil bantta tut). Kapalı: eski bar mini-oyunu.");
            StationCamera = DevCfg.Bind("Deneme", "OcakKamerasi", "1.1 0.9 1.3 1.65",
                "Ocakta üflemede oyuncunun yeri ve kamera, metre: OTURMA_UZAKLIĞI ARKA YAN YÜKSEKLİK. Oturma uzaklığı = istasyonun ortasından; Arka = oyuncunun ne kadar gerisinde; Yan = sağ omuzdan ne kadar dışarıda (büyük = ateş ve et daha yandan görünür); Yükseklik = ayak hizasından. Her üflemenin başında okunur.");
            MasteryShowAll = DevCfg.Bind("Deneme", "UstalikHepsiAcik", false,
                "Deneme için: Ustalık sekmesinde bütün biyomlar boss'ları kesilmiş gibi açık görünsün.");
            KitchenGrows = DevCfg.Bind("Deneme", "MutfakBuyur", true,
                "Mutfak ve aletler oyuncuyla büyür: kasap masası kazana bağlı değilse masa işleri bir kütüğün üstünde, baharat rafı sadece bağlıysa görünür; doğrama bıçağı oyuncunun yapabildiği en iyi mutfak bıçağı. Kapalı: eski hâl (hep kasap masası, kasap bıçağı, baharat rafı). Bir sonraki mini-oyunda geçerli.");
            ForcedKnife = DevCfg.Bind("Deneme", "Bicak", "",
                "Deneme için: doğramada/balıkta hep bu bıçak (eşyanın adı: KnifeFlint, KnifeCopper, KnifeButcher, KnifeSilver, KnifeBlackMetal). Boş: oyuncunun bildiği en iyi bıçak. Bir sonraki mini-oyunda geçerli.");
            StudioFrame = Config.Bind("5 - Visuals", "StudioFrame", true,
                "Show the 3D area as a framed window with a darkened background (the game world behind doesn't distract). Off: a soft fading backdrop.");
            FireGlow = Config.Bind("5 - Visuals", "FireGlow", FireGlowMode.Soft,
                "The orange glow around fire in 3D scenes. Off: none. Soft: small and faint, only at night/dusk (recommended). Full: like in the game (can look like rings on a dark background). Applies from the next minigame.");
            // Hidden from the manager through browsable: false, yet still saved in the main file,
            // so a measured rect survives restarts until it is deleted.
            CraftingPanelRect = Config.Bind("5 - Visuals", "CraftingPanelRect", "",
                new ConfigDescription("Screen position of the game's crafting panel (saved automatically). The Chef's Kiss menu opens here. Delete it to measure it again.",
                    null, CmTag(admin: false, browsable: false)));
            ShowOthers = Config.Bind("1 - General", "ShowOtherPlayers", true,
                "Multiplayer: see other players' minigames if they have the mod (e.g. leaning over the fire and blowing). Off: only the game's own sit/kneel animation is shown.");
            OthersSound = Config.Bind("6 - Sound", "OtherPlayersSound", true,
                "Multiplayer: hear other players' blowing sound from where they are, quieter with distance. Off: silent.");
            SmashGameSound = DevCfg.Bind("Deneme", "EzmeOyunSesi", "",
                "Başarılı ezmede oyunun kendi bir sesi çalınsın (ör. balçık düşmanının sesi): ses nesnesinin adı. Boş = modun kendi \"vıcık\" sesi. Uygun adlar ilk ezmede log'a yazılır (\"Oyunun ıslak/balçık sesleri\").");
            CounterStyle = DevCfg.Bind("Deneme", "CounterStyle", "Marks",
                new ConfigDescription("Minigame counters: Marks = a mark per question (green success, gold perfect hit, red cross on failure) and mistake crosses; Text = written counter (\"Cuts 3/4  Mistakes 1/2\").",
                    new AcceptableValueList<string>("Marks", "Text")));
            // Has to follow the binds above, because it reads GeneralNeed, DoubleMax and
            // BatchKiss, which are still null before this point.
            MigrateDefaults(); // old default values, once
            // Runs after MigrateDefaults so the version entry bound there is included in the sort
            // and both saves leave the same order.
            SortSections(); // sections in number order ("1 - General"... "9 - Experimental", the rest last)
            NetSync.Install(gameObject); // ConfigurationManager sync (if the server has the mod, it sends its values)
            // Gamepad setup is wrapped on its own so a failure there is only logged and the
            // Harmony patches below are still applied.
            try { PadBridge.Install(gameObject); } catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Gamepad köprüsü kurulamadı: " + e.Message); }
            _harmony = new Harmony(PluginGUID);
            // PatchAll applies the attribute-marked patch classes in this assembly. The three
            // explicit Patch calls that follow reuse the same Harmony instance, so UnpatchSelf
            // removes their patches too.
            _harmony.PatchAll();
            MasteryEffects.Patch(_harmony);
            MenuWalk.Patch(_harmony);
            MusicDuck.Patch(_harmony);
            // Photo mode is installed last and wrapped like the gamepad bridge, so its failure
            // cannot undo anything done above.
            try { PhotoMode.Install(gameObject); } catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Foto modu kurulamadı: " + e.Message); }
        }

        // ---- Minigame key and hover hint ------------------
        public static bool IsMinigameKeyHeld() {
            if (MenuReturn.ForcingKey) return true; // the station button presses a fake key for one frame
            if (Pad.MenuButtonHeld()) return true; // gamepad alternative
            // A null check is needed because this can be called before Awake has bound the key;
            // only the configured keyboard or mouse key is checked here.
            return MinigameKey != null && Input.GetKey(MinigameKey.Value);
        }

        /// The "[key + Use] Chef's Kiss" hint appended to the station hover ("key.key_use").
        public static string GetHoverHint()
        {
            // The "key.key_use" text is filled with the current key label and the Kiss label, then
            // passed through the game's localizer.
            return Localization.instance.Localize(L.T("key.key_use", GetKeyLabel(), Kiss));
        }
        public static string GetKeyLabel()
        {
            if (Pad.Mode && PadEnabled != null && PadEnabled.Value) return Pad.MenuButtonLabel; // the button the player is using
            // Without a bound key the hint shows "?" rather than throwing.
            if (MinigameKey == null) return "?";
            // Modifier and extra mouse keys get localized names; Caps Lock is returned as a fixed
            // string without a lookup.
            switch (MinigameKey.Value) {
                case KeyCode.CapsLock: return "Caps Lock";
                case KeyCode.LeftAlt: return L.T("key.left_alt");
                case KeyCode.RightAlt: return L.T("key.right_alt");
                case KeyCode.LeftControl: return L.T("key.left_ctrl");
                case KeyCode.RightControl: return L.T("key.right_ctrl");
                case KeyCode.LeftShift: return L.T("key.left_shift");
                case KeyCode.RightShift: return L.T("key.right_shift");
                case KeyCode.Mouse2: return L.T("key.middle_click");
                case KeyCode.Mouse3: return L.T("key.mouse");
                case KeyCode.Mouse4: return L.T("key.mouse_2");
                // Any other key uses the KeyCode enum name as written, e.g. KeyCode.V gives "V".
                default: return MinigameKey.Value.ToString();
            }
        }

        private void OnDestroy()
        {
            // Null-conditional, because Awake may have stopped before the Harmony instance was
            // created; UnpatchSelf removes only patches made under this plugin's id.
            _harmony?.UnpatchSelf();
        }
    }
}
