/*
 * Holds shared helpers for the cooking mini-games. Roadmap turns a RoadmapStatus into display
 * text, a hex colour, an emoji, and a bold coloured rich-text label. Safety decides when a game
 * must end: the cancel key, the player walking away, or the station being destroyed. It also wraps
 * coroutines so an exception ends them through a callback, and it blocks and releases game input.
 * When the cancel key is still held at release, InputReleaser finishes the unlock later. While
 * Safety.Locked is set, InputLockKeeper keeps the block and a free cursor in place every frame.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CookingQTE
{
    internal static class Roadmap
    {
        public static string Text(RoadmapStatus s)
        {
            switch (s)
            {
                case RoadmapStatus.Served: return "SERVED!";
                case RoadmapStatus.ReadyForPlating: return "READY FOR PLATING";
                case RoadmapStatus.NeedsSeasoning: return "Just Needs Some Seasoning";
                case RoadmapStatus.Cooking: return "COOKING...";
                case RoadmapStatus.GatheringIngredients: return "GATHERING INGREDIENTS";
                default: return "RECIPE FOR ANOTHER DAY";
            }
        }

        public static string Color(RoadmapStatus s)
        {
            switch (s)
            {
                case RoadmapStatus.Served: return "#8CF07A";
                case RoadmapStatus.ReadyForPlating: return "#FFD24A";
                case RoadmapStatus.NeedsSeasoning: return "#FFA64A";
                case RoadmapStatus.Cooking: return "#FF6A5A";
                case RoadmapStatus.GatheringIngredients: return "#C08CFF";
                default: return "#D8D8D8";
            }
        }

        public static string Emoji(RoadmapStatus s)
        {
            switch (s)
            {
                case RoadmapStatus.Served: return "🟢";
                case RoadmapStatus.ReadyForPlating: return "🟡";
                case RoadmapStatus.NeedsSeasoning: return "🟠";
                case RoadmapStatus.Cooking: return "🔴";
                case RoadmapStatus.GatheringIngredients: return "🟣";
                default: return "⚪";
            }
        }

        /// <summary>
        /// Builds the Unity rich-text form, e.g. Served gives the colour tag for "#8CF07A" around a
        /// bold "SERVED!".
        /// </summary>
        public static string Label(RoadmapStatus s)
        {
            return "<color=" + Color(s) + "><b>" + Text(s) + "</b></color>";
        }
    }

    internal static class Safety
    {
        /// <summary>
        /// Set by Block; cleared by ReleaseInput, InputReleaser, or InputLockKeeper when the player
        /// is gone or dead, or no window is open.
        /// </summary>
        public static bool Locked;

        public static KeyCode CancelKey
        {
            // Falls back to Tab when the config entry is missing.
            get { return Plugin.CancelKey == null ? KeyCode.Tab : Plugin.CancelKey.Value; }
        }

        public static bool CancelPressed { get { return Pad.KeyDown(CancelKey); } }

        /// <summary>
        /// Returns true when the station is destroyed (showing a centre message) or the player is
        /// farther away than the limit, measured on the ground plane only. With the default limit
        /// of 4, an offset of (3, 10, 3) gives 9 + 9 = 18 &gt; 16, so it counts as too far whatever
        /// the height. A limit of 0 or less turns the distance check off.
        /// </summary>
        public static bool TooFar(Player p, Component station)
        {
            // The cast to object tests for a real null reference, so a destroyed Unity station
            // still reaches StationGone instead of being ignored.
            if (p == null || (object)station == null) return false;
            if (StationGone(station))
            {
                p.Message(MessageHud.MessageType.Center, L.T("common.station_was_destroyed"));
                return true;
            }
            float max = Plugin.AwayDistance == null ? 4f : Plugin.AwayDistance.Value;
            if (max <= 0f) return false;
            Vector3 d = p.transform.position - station.transform.position;
            d.y = 0f;
            return d.sqrMagnitude > max * max;
        }

        public static bool StationGone(Component station)
        {
            if ((object)station == null) return false;
            // Unity's overloaded == makes a destroyed component compare equal to null here.
            if (station == null) return true;
            var nv = station.GetComponent<ZNetView>() ?? station.GetComponentInParent<ZNetView>();
            // A station with no ZNetView on itself or a parent never counts as gone by this check.
            return nv != null && !nv.IsValid();
        }

        public static string CancelLabel
        {
            get
            {
                // Gamepad mode always shows the B button, whatever key is configured.
                if (Pad.Mode) return "[B]";
                return "[" + KeyName(CancelKey) + "]";
            }
        }

        private static string KeyName(KeyCode k)
        {
            if (k == KeyCode.Escape) return "Esc";
            if (k == KeyCode.Backspace) return L.T("key.backspace");
            if (k == KeyCode.Space) return L.T("common.space");
            return k.ToString();
        }

        public static void LogError(string where, Exception e)
        {
            Jotunn.Logger.LogError("[ChefsKiss] " + where + " mini-oyununda hata, güvenli kapatıldı (malzeme harcanmadı): " + e);
        }

        /// <summary>
        /// A yield return cannot sit inside a try block that has a catch, so only MoveNext runs
        /// under the try and the yield happens outside it. An exception thrown by the inner routine
        /// goes to onError and stops the wrapper; a normal finish just ends it.
        /// </summary>
        public static System.Collections.IEnumerator Guard(System.Collections.IEnumerator inner, Action<Exception> onError)
        {
            while (true)
            {
                bool next;
                try { next = inner.MoveNext(); }
                catch (Exception e) { if (onError != null) onError(e); yield break; }
                if (!next) yield break;
                yield return inner.Current;
            }
        }

        /// <summary>
        /// Sets the lock before blocking and makes sure the keeper exists to keep the block in
        /// place.
        /// </summary>
        public static void Block()
        {
            Locked = true;
            Jotunn.Managers.GUIManager.BlockInput(true);
            InputLockKeeper.Ensure();
        }

        /// <summary>
        /// If the cancel key is still down, Locked stays set and input stays blocked, and
        /// InputReleaser does the unlock once the key is up.
        /// </summary>
        public static void ReleaseInput()
        {
            if (!Pad.Key(CancelKey)) Locked = false;
            MusicDuck.End();
            ResultSkip.GuardHeldClick();
            if (Pad.Key(CancelKey))
            {
                InputReleaser.Begin(CancelKey);
                return;
            }
            Jotunn.Managers.GUIManager.BlockInput(false);
        }
    }

    internal class InputReleaser : MonoBehaviour
    {
        private KeyCode _key;
        private int _frames;
        private float _t;

        /// <summary>
        /// The object survives scene loads and removes itself in Update once the unlock is done.
        /// </summary>
        public static void Begin(KeyCode key)
        {
            var go = new GameObject("CookingQTE_InputRelease");
            DontDestroyOnLoad(go);
            go.AddComponent<InputReleaser>()._key = key;
        }

        private void Update()
        {
            _t += Time.unscaledDeltaTime;
            // Waits while the key is held, for at most 3 s of unscaled time.
            if (Pad.Key(_key) && _t < 3f) return;
            // The counter only rises on frames after the key is released, so the unlock lands on
            // the second such frame, or right away once 3 s have passed.
            if (++_frames < 2 && _t < 3f) return;
            Safety.Locked = false;
            Jotunn.Managers.GUIManager.BlockInput(false);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// The high execution order makes its LateUpdate run after scripts with a lower order, so it
    /// has the last word on the block and the cursor.
    /// </summary>
    [DefaultExecutionOrder(10001)]
    internal class InputLockKeeper : MonoBehaviour
    {
        private const float WindowCheckEvery = 0.5f;

        private static InputLockKeeper _inst;
        private static Func<bool> _jotunnBlocked;
        private static bool _probed;
        private static bool _logged;
        private float _nextCheck;

        public static void Ensure()
        {
            if (_inst != null) return;
            var go = new GameObject("CookingQTE_InputLockKeeper");
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<InputLockKeeper>();
        }

        /// <summary>
        /// Probes GUIManager once, by reflection, for a static bool property or field under any of
        /// the listed names, and caches a reader for it. Returns null when none matches or the read
        /// throws, and callers treat null as unknown.
        /// </summary>
        private static bool? JotunnBlocked()
        {
            if (!_probed)
            {
                _probed = true;
                try
                {
                    var t = typeof(Jotunn.Managers.GUIManager);
                    var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                    foreach (var name in new[] { "InputBlocked", "IsInputBlocked", "_inputBlocked", "inputBlocked", "BlockedInput" })
                    {
                        var pr = t.GetProperty(name, flags);
                        if (pr != null && pr.PropertyType == typeof(bool))
                        { _jotunnBlocked = () => (bool)pr.GetValue(null, null); break; }
                        var fi = t.GetField(name, flags);
                        if (fi != null && fi.FieldType == typeof(bool))
                        { _jotunnBlocked = () => (bool)fi.GetValue(null); break; }
                    }
                    if (_jotunnBlocked == null) Log.Info("[ChefsKiss] Jötunn giriş kilidi durumu okunamadı (kilit koruması sadece imleç için)");
                }
                catch { _jotunnBlocked = null; }
            }
            if (_jotunnBlocked == null) return null;
            try { return _jotunnBlocked(); } catch { return null; }
        }

        private void LateUpdate()
        {
            // Does nothing unless a mini-game holds the lock.
            if (!Safety.Locked) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { Safety.Locked = false; return; }
            // Twice a second (unscaled) it checks for open windows, and drops the lock if none is
            // open.
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + WindowCheckEvery;
                if (!MenuReturn.AnyWindowOpen())
                {
                    Safety.Locked = false;
                    return;
                }
            }
            // Only a definite false re-blocks input; an unknown state leaves just the cursor
            // handling below. The log is written once per session.
            if (JotunnBlocked() == false)
            {
                Jotunn.Managers.GUIManager.BlockInput(true);
                if (!_logged) { _logged = true; Log.Info("[ChefsKiss] Mini-oyun sürerken giriş kilidi başka bir mod tarafından açıldı; yeniden kapatıldı"); }
            }
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        }
    }
}
