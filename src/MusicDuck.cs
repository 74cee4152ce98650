/*
 * Dims the game's background music while a mini-game runs and fades it back afterwards, using a
 * postfix on MusicMan.Update. Begin and End only flip a flag. Each Update, the postfix steps a
 * shared factor toward the target and rescales the music source's volume, remembering what it
 * wrote so it can tell its own writes from the game's.
 */
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Mini-oyun sürerken arka plan müziğini kısar (Plugin.MusicDuckLevel), bitince geri açar.
    /// </summary>
    public static class MusicDuck
    {
        /// <summary>
        /// Factor change per real second, so dimming from 1 to 0.35 takes 0.65 / 2.5 = 0.26 s.
        /// </summary>
        const float FadeSpeed = 2.5f;
        static bool _active;
        static bool _failed;
        static float _k = 1f;
        /// <summary>
        /// The volume last written while dimmed, or -1 when none of our writes is in effect.
        /// </summary>
        static float _lastSet = -1f;
        static float _lastBase = 1f;

        static float Target
        {
            get
            {
                if (!_active) return 1f;
                return Mathf.Clamp01(Plugin.MusicDuckLevel != null ? Plugin.MusicDuckLevel.Value : 0.35f);
            }
        }

        public static void Begin()
        {
            _active = true;
        }

        public static void End()
        {
            _active = false;
        }

        public static void Patch(Harmony harmony)
        {
            // A new load starts at full volume, not where the last session's fade stopped.
            _active = false; _k = 1f; _lastSet = -1f;
            try
            {
                var mUpdate = AccessTools.Method(typeof(MusicMan), "Update");
                if (mUpdate == null)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] MusicMan.Update bulunamadı: mini-oyunda müzik kısılmayacak");
                    return;
                }
                harmony.Patch(mUpdate, postfix: new HarmonyMethod(typeof(MusicDuck), nameof(Postfix)));
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Müzik kısma kurulamadı: " + ex.Message);
            }
        }

        static void Postfix(MusicMan __instance)
        {
            if (_failed || __instance == null) return;

            _k = Mathf.MoveTowards(_k, Target, Time.unscaledDeltaTime * FadeSpeed);
            // Fully faded back with no dimmed value outstanding, so the game's volume is left
            // alone.
            if (_k >= 0.999f && _lastSet < 0f) return;

            try
            {
                object source = Traverse.Create(__instance).Field("m_musicSource").GetValue();
                if (source == null) return;

                var volumeProp = source.GetType().GetProperty("volume");
                float current = (float)volumeProp.GetValue(source, null);
                // Kendi yazdığımız değer hâlâ duruyorsa asıl (kısılmamış) ses seviyesini koru
                float baseVolume = (_lastSet >= 0f && Mathf.Abs(current - _lastSet) < 0.0005f) ? _lastBase : current;
                float ducked = baseVolume * _k;
                volumeProp.SetValue(source, ducked, null);

                _lastBase = baseVolume;
                // Once the factor is back near 1, the exact base is written instead of base times
                // a factor just under 1, and tracking stops.
                _lastSet = _k >= 0.999f ? -1f : ducked;
                if (_lastSet < 0f)
                    volumeProp.SetValue(source, baseVolume, null);
            }
            catch (System.Exception ex)
            {
                // Any reflection failure turns dimming off for the rest of the session.
                _failed = true;
                Jotunn.Logger.LogWarning("[ChefsKiss] Müzik kısılamadı (kısma kapalı): " + ex.Message);
            }
        }
    }
}
