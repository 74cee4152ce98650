using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CookingQTE
{
    /// <summary>
    /// Mini-game sounds: short PCM clips synthesized in code and played through an AudioSource,
    /// plus helpers that spawn the game's own sound prefabs (ZSFX) where a matching one exists.
    /// </summary>
    public static class Sfx
    {
        private const int Rate = 44100;

        /// <summary>
        /// Volume of the mini-game sounds from the config (0-1). When the setting is missing, 0.35 is used.
        /// </summary>
        public static float Volume { get { return Plugin.EffectVolume != null ? Plugin.EffectVolume.Value : 0.35f; } }

        /// <summary>Master volume trim so the mini-game sounds don't drown out the game.</summary>
        private const float MasterTrim = 0.65f;

        // For the drop sound, the game's prefab (ZSFX) is copied and the volume and pitch of the COPY
        // are changed; the prefab itself stays untouched. Reverb is turned off on the copy.
        private const float DropGameVolume = 0.6f;     // the copied sound's volume multiplier
        private const float DropPitchMin = 1.1f;       // pitch range of the copied sound
        private const float DropPitchMax = 1.25f;

        /// <summary>Played flat (2D) on a shared source, with a small random pitch change. Repeats of the
        /// same kind inside its minimum gap are skipped.</summary>
        public static void Play(SfxKind kind, float volume = 1f, float pitchJitter = 0.08f)
        {
            float g;
            if (!Gain.TryGetValue(kind, out g)) g = 1f;
            // Puff ignores the shared effect volume and master trim and uses its own setting; the
            // per-kind gain multiplies after, and the result is capped at 1, so Glug at 0.35 ×
            // 0.65 × 1.6 gives about 0.36.
            float v = Mathf.Min(1f, (kind == SfxKind.Puff ? PuffVolume : Volume * MasterTrim) * volume * g);
            // The check comes after the volume is computed so that a muted call never stamps
            // LastPlay and cannot block the next audible play of that kind.
            if (_failed || v <= 0.001f || SourceType == null || ClipType == null) return;
            float gap;
            if (!MinGap.TryGetValue(kind, out gap)) gap = DefaultGap;
            float last;
            // Unscaled time keeps the gap working while the game is paused or time-scaled. A
            // skipped repeat leaves the stored time alone, so the gap counts from the last sound
            // heard.
            if (LastPlay.TryGetValue(kind, out last) && Time.unscaledTime - last < gap) return;
            LastPlay[kind] = Time.unscaledTime;
            try
            {
                var src = Source();
                var clip = Clip(kind);
                if (src == null || clip == null) return;
                // Pitch is set on the one shared source and holds until the next Play, so a
                // one-shot already sounding is not re-pitched by a later one.
                SourceType.GetProperty("pitch").SetValue(src, 1f + Random.Range(-pitchJitter, pitchJitter), null);
                // PlayOneShot lets clips overlap on the shared source; the volume goes in here,
                // not through the source's own volume.
                SourceType.GetMethod("PlayOneShot", new[] { ClipType, typeof(float) }).Invoke(src, new object[] { clip, v });
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>Played at a point in the world, with spatialization (for the thudding impacts). 3D so
        /// it doesn't sound like the 2D click sounds; quick in and out so it is neither reverb nor distant.</summary>
        public static void PlayAt(SfxKind kind, Vector3 pos, float volume = 1f)
        {
            float g;
            if (!Gain.TryGetValue(kind, out g)) g = 1f;
            // Same volume rule as Play, but there is no repeat gap here: every call plays.
            float v = Mathf.Min(1f, (kind == SfxKind.Puff ? PuffVolume : Volume * MasterTrim) * volume * g);
            if (_failed || v <= 0.001f || SourceType == null || ClipType == null) return;
            try
            {
                var clip = Clip(kind);
                if (clip == null) return;
                // Each call gets its own short-lived host so the 3D position is per sound and
                // never moves a sound that is still playing.
                var host = new GameObject("CookingQTE_Sfx3D");
                host.transform.position = pos;
                var src = host.AddComponent(SourceType);
                SourceType.GetProperty("playOnAwake").SetValue(src, false, null);
                SourceType.GetProperty("spatialBlend").SetValue(src, 1f, null);
                SourceType.GetProperty("minDistance").SetValue(src, 1.5f, null);
                SourceType.GetProperty("maxDistance").SetValue(src, 25f, null);
                NoReverb(src);
                // the sound fades close-in instead of holding then cutting off, so a mid-range sound doesn't read as "far away"
                var ro = SourceType.GetProperty("rolloffMode");
                // The enum is set by its numeric value, 1, through reflection, because AudioSource
                // is only reached as a Type.
                if (ro != null) ro.SetValue(src, Enum.ToObject(ro.PropertyType, 1), null); // Linear
                SourceType.GetProperty("pitch").SetValue(src, 1f + Random.Range(-0.12f, 0.12f), null);
                SourceType.GetMethod("PlayOneShot", new[] { ClipType, typeof(float) }).Invoke(src, new object[] { clip, v });
                // Two seconds outlasts every synthesized clip, the longest being the 0.5 s puff. A
                // clip pitched down by 12% still ends well before the host is destroyed.
                UnityEngine.Object.Destroy(host, 2f);
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>Spawns a game sound prefab at a point (the camera by default). Only prefabs without
        /// a network view are spawned; returns false otherwise.</summary>
        public static bool PlayGame(string prefab, Vector3? at = null)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return false;
            try
            {
                // The scan runs only on the first call that gets past the null checks, and only
                // once per session, even if it throws later.
                if (!_gameListLogged)
                {
                    _gameListLogged = true;
                    var found = new List<string>();
                    foreach (var o in ZNetScene.instance.m_prefabs)
                    {
                        if (o == null) continue;
                        var n = o.name.ToLowerInvariant();
                        if (!n.StartsWith("sfx_")) continue;
                        if (n.Contains("blob") || n.Contains("ooze") || n.Contains("slime") || n.Contains("squish") || n.Contains("leech") || n.Contains("gore")) found.Add(o.name);
                    }
                    // lists the game's wet sound prefabs once in the log
                    Log.Info("[ChefsKiss] Oyunun ıslak/balçık sesleri: " + string.Join(", ", found.ToArray()));
                }
                var go = ZNetScene.instance.GetPrefab(prefab);
                // Prefabs with a network view are refused, so this never creates networked
                // objects; only local sound prefabs are spawned.
                if (go == null || go.GetComponent<ZNetView>() != null) return false;
                // With no position and no camera, the sound spawns at the world origin.
                var p = at ?? (GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero);
                UnityEngine.Object.Instantiate(go, p, Quaternion.identity);
                return true;
            }
            catch { return false; }
        }

        /// <summary>The sound of an item dropping into the pot, chosen by the drop sound setting
        /// (default Auto: the fermenter's add effect). "Code" or a failed lookup plays the synthesized drip.</summary>
        public static void PlayDrop(float volume = 1f)
        {
            // This checks only the effect volume. The game-prefab path scales from it, and the
            // drip path applies its own checks again in Play.
            if (Volume <= 0.001f) return;
            var mode = Plugin.DropSound != null ? Plugin.DropSound.Value : "Auto";
            if (mode != "Code")
            {
                // The gap applies only to game sounds. In "Code" mode the drip relies on Play's
                // per-kind gap instead.
                if (Time.unscaledTime - _lastDrop < DropMinGap) return;
                if (PlayDropGame(mode, volume))
                {
                    // The time is stamped only on success. A failed game sound falls through to
                    // the drip without holding back the next drop.
                    _lastDrop = Time.unscaledTime;
                    return;
                }
            }
            Play(SfxKind.Drip, volume);
        }

        // minimum time between two game drop sounds, so drops in quick succession don't stack
        private const float DropMinGap = 0.08f;
        private static float _lastDrop = -10f;

        private static bool _gameListLogged;
        private static GameObject _dropPrefab;
        private static bool _dropResolved;

        private static bool PlayDropGame(string mode, float volume)
        {
            try
            {
                if (ZNetScene.instance == null) return false;
                // The lookup happens once per session, so a later change to the mode setting has
                // no effect until restart. A null result stays final, and every later drop uses
                // the drip.
                if (!_dropResolved)
                {
                    _dropResolved = true;
                    _dropPrefab = ResolveDropPrefab(mode);
                    Log.Info("[ChefsKiss] Kazana düşme sesi: " + (_dropPrefab != null ? _dropPrefab.name : "oyunda bulunamadı, kodla üretilen ses"));
                }
                if (_dropPrefab == null) return false;
                var p = GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
                var go = UnityEngine.Object.Instantiate(_dropPrefab, p, Quaternion.identity);
                // The effect volume is taken relative to its 0.35 default and capped at 1.5×. For
                // example, at 0.7 with volume 1: 2 × 0.6 = 1.2, clamped to 1.5 × 0.6 = 0.9.
                var mult = Mathf.Clamp(Volume / 0.35f, 0f, 1.5f) * DropGameVolume * volume;
                // One pitch is drawn per drop and applied to every ZSFX in the copy, so its layers
                // stay in tune with each other.
                var pitch = Random.Range(DropPitchMin, DropPitchMax);
                // scale volume and pitch of every ZSFX in the copy and turn off its distance reverb
                foreach (var src in go.GetComponentsInChildren<ZSFX>(true))
                {
                    var t = Traverse.Create(src);
                    // Min and max are scaled by the same factor, so the ZSFX's own random range
                    // keeps its shape.
                    Scale(t, "m_minVol", mult);
                    Scale(t, "m_maxVol", mult);
                    Scale(t, "m_minPitch", pitch);
                    Scale(t, "m_maxPitch", pitch);
                    SetBool(t, "m_distanceReverb", false);
                    SetBool(t, "m_useCustomReverbDistance", false);
                }
                if (SourceType != null)
                    foreach (var c in go.GetComponentsInChildren(SourceType, true))
                    {
                        NoReverb(c);
                        // the copy's sources are never louder than the scaled volume
                        var pr = SourceType.GetProperty("volume");
                        // The min caps the volume and never raises it; mult is clamped to 1
                        // because the source volume cannot go above 1.
                        if (pr != null) pr.SetValue(c, Mathf.Min((float)pr.GetValue(c, null), Mathf.Clamp01(mult)), null);
                    }
                UnityEngine.Object.Destroy(go, 3f);
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Düşme sesi çalınamadı, kodla üretilen ses kullanılacak: " + e.Message);
                // After any exception the prefab is dropped for good. Because _dropResolved stays
                // true, it is never looked up again and the drip is used from then on.
                _dropPrefab = null;
                return false;
            }
        }

        private static void Scale(Traverse t, string field, float k)
        {
            var f = t.Field(field);
            if (!f.FieldExists()) return;
            // A field whose value won't convert to float is left as it is instead of aborting the
            // whole drop.
            try { f.SetValue(Convert.ToSingle(f.GetValue()) * k); } catch { }
        }

        private static void SetBool(Traverse t, string field, bool v)
        {
            var f = t.Field(field);
            if (!f.FieldExists()) return;
            try { f.SetValue(v); } catch { }
        }

        private static GameObject ResolveDropPrefab(string mode)
        {
            // Any mode other than Auto or "Code" is taken as a prefab name. If that prefab is
            // missing or networked, the result is null, and there is no fallback to the fermenter
            // search.
            if (!string.IsNullOrEmpty(mode) && mode != "Auto")
            {
                var g = ZNetScene.instance.GetPrefab(mode);
                return g != null && g.GetComponent<ZNetView>() == null ? g : null;
            }
            // the fermenter's own effect lists: the first effect with a sound component is used
            var candidates = new List<GameObject>();
            foreach (var id in new[] { "fermenter", "piece_fermenter" })
            {
                var f = ZNetScene.instance.GetPrefab(id);
                if (f == null) continue;
                // The component is looked up by type name so its fields can be read by reflection
                // without referencing the type.
                var comp = f.GetComponent("Fermenter");
                if (comp == null) continue;
                var fields = new List<System.Reflection.FieldInfo>(comp.GetType().GetFields());
                // the added effects come before the other effect lists
                fields.Sort(delegate(System.Reflection.FieldInfo x, System.Reflection.FieldInfo y)
                {
                    // The sort is descending on an "is m_addedEffects" key, so m_addedEffects
                    // moves first and the other fields keep no guaranteed order.
                    return (y.Name == "m_addedEffects" ? 1 : 0).CompareTo(x.Name == "m_addedEffects" ? 1 : 0);
                });
                foreach (var field in fields)
                {
                    if (field.FieldType.Name != "EffectList") continue;
                    var list = field.GetValue(comp);
                    var arr = list != null ? list.GetType().GetField("m_effectPrefabs") : null;
                    var items = arr != null ? arr.GetValue(list) as Array : null;
                    if (items == null) continue;
                    foreach (var item in items)
                    {
                        var pf = item != null ? item.GetType().GetField("m_prefab") : null;
                        var go = pf != null ? pf.GetValue(item) as GameObject : null;
                        if (go == null || go.GetComponent<ZNetView>() != null) continue;
                        // The game's ZSFX counts as a sound, and so does a plain AudioSource;
                        // prefabs that are only visual are logged and skipped.
                        bool sound = go.GetComponentInChildren<ZSFX>(true) != null || (SourceType != null && go.GetComponentInChildren(SourceType, true) != null);
                        Log.Info("[ChefsKiss] Mayalandırıcı efekti: " + field.Name + " -> " + go.name + (sound ? " (ses)" : " (görüntü)"));
                        if (sound) candidates.Add(go);
                    }
                }
                // The first prefab id that yields a candidate wins, and the second id is not
                // searched.
                if (candidates.Count > 0) return candidates[0];
            }
            // fallback: a sound prefab found by name
            foreach (var hint in new[] { "ferment", "cauldron", "cooking" })
                foreach (var o in ZNetScene.instance.m_prefabs)
                {
                    if (o == null) continue;
                    var n = o.name.ToLowerInvariant();
                    if (!n.StartsWith("sfx_") || !n.Contains(hint) || o.GetComponent<ZNetView>() != null) continue;
                    Log.Info("[ChefsKiss] Ad taramasıyla bulunan ses: " + o.name);
                    return o;
                }
            return null;
        }

        private static float PuffVolume { get { return Plugin.BlowVolume != null ? Plugin.BlowVolume.Value : 0.98f; } }
        /// <summary>
        /// The audio types are resolved by name at load. If either is null, every synthesized sound
        /// is silently skipped.
        /// </summary>
        private static readonly Type SourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        private static readonly Type ClipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
        private static bool _failed;
        private static GameObject _host;
        private static Component _source;
        private static readonly Dictionary<SfxKind, UnityEngine.Object> Clips = new Dictionary<SfxKind, UnityEngine.Object>();
        private static readonly Dictionary<SfxKind, float> LastPlay = new Dictionary<SfxKind, float>();

        // minimum time between repeats of one kind: at fast repeats only the first is heard, the copies are left out
        private static readonly Dictionary<SfxKind, float> MinGap = new Dictionary<SfxKind, float>
        {
            { SfxKind.Swish, 0.22f }, { SfxKind.Glug, 0.2f }, { SfxKind.Sprinkle, 0.16f }, { SfxKind.Sizzle, 0.18f }, { SfxKind.Scrape, 0.15f }, { SfxKind.Creak, 0.12f },
        };
        private const float DefaultGap = 0.04f;

        // each sound's own volume difference against one another, so mixing won't stay one-sided
        private static readonly Dictionary<SfxKind, float> Gain = new Dictionary<SfxKind, float>
        {
            { SfxKind.Squish, 1.6f }, { SfxKind.Thud, 1.3f }, { SfxKind.Plop, 1.5f }, { SfxKind.Pat, 1.3f }, { SfxKind.Glug, 1.6f }, { SfxKind.Miss, 1.2f }, { SfxKind.Drip, 1.3f }, { SfxKind.Knead, 1.2f },
        };

        private static void Fail(Exception e)
        {
            // The first failure switches off all synthesized sounds for the rest of the session
            // and logs only once. Game-prefab sounds are not affected.
            if (_failed) return;
            _failed = true;
            Jotunn.Logger.LogWarning("[ChefsKiss] Mini-oyun sesleri çalınamadı (sesler kapalı): " + e.Message);
        }

        // ---------- Unity audioclip + audiosource ----------

        private static void NoReverb(Component src)
        {
            try
            {
                // Each property is set only if it exists. A failure here is swallowed so it cannot
                // trip the global Fail switch.
                var rm = SourceType.GetProperty("reverbZoneMix"); if (rm != null) rm.SetValue(src, 0f, null);
                var bp = SourceType.GetProperty("bypassReverbZones"); if (bp != null) bp.SetValue(src, true, null);
            }
            catch {}
        }

        private static Component Source()
        {
            // If the source is destroyed, Unity's null check makes this false and a new source is
            // added to the surviving host.
            if (_source != null) return _source;
            // The host survives scene loads, so the cached source stays valid across world
            // changes.
            if (_host == null) { _host = new GameObject("CookingQTE_Sfx"); UnityEngine.Object.DontDestroyOnLoad(_host); }
            _source = _host.AddComponent(SourceType);
            SourceType.GetProperty("playOnAwake").SetValue(_source, false, null);
            SourceType.GetProperty("spatialBlend").SetValue(_source, 0f, null);
            NoReverb(_source);
            return _source;
        }

        private static UnityEngine.Object Clip(SfxKind kind)
        {
            UnityEngine.Object clip;
            // Clips are built once per kind and kept for the session; the fixed seed means a
            // rebuild would be identical, so a clip the engine has since unloaded is simply built again.
            if (Clips.TryGetValue(kind, out clip) && clip != null) return clip;
            var data = Make(kind);
            // Normalizing boosted kinds to a 0.95 peak means Gain adjusts loudness relative to a
            // full-scale clip, not to the raw synthesis level.
            if (Gain.ContainsKey(kind)) Normalize(data, 0.95f); // boosted sounds are held at a similar peak level
            // This creates a mono, non-streamed clip whose sample count equals the array length,
            // at the same rate the synthesis used.
            clip = (UnityEngine.Object)ClipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) })
                .Invoke(null, new object[] { "CookingQTE_" + kind, data.Length, 1, Rate, false });
            ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { data, 0 });
            Clips[kind] = clip;
            return clip;
        }

        private static float[] Make(SfxKind kind)
        {
            // fixed seed per kind: the same clip every time it is built
            var rnd = new System.Random((int)kind * 7919 + 13);
            switch (kind)
            {
                case SfxKind.Chop:
                    // an immediate thud, saturated like a recorded hit (a tonal sound close and sharp is ear-piercing);
                    // the higher piece marks where on the item the cut fell
                    return Mix(Tone(0.05f, 1100, 620, 0.001f, 0.03f, 0.55f),
                               Tone(0.10f, 250, 175, 0.001f, 0.085f, 0.95f),
                               Noise(rnd, 0.02f, 0.45f, 0.001f, 0.015f, 0.35f));
                case SfxKind.Lose: case SfxKind.Burnt:
                case SfxKind.Miss:       return Mix(Tone(0.14f, 120, 90, 0.003f, 0.12f, 0.8f), Noise(rnd, 0.06f, 0.15f, 0.003f, 0.05f, 0.25f));
                case SfxKind.Squish:     return Wet(rnd);
                case SfxKind.Knead:      return Noise(rnd, 0.20f, 0.012f, 0.05f, 0.14f, 0.80f, 9f);
                case SfxKind.Drip:       return Mix(Tone(0.11f, 300, 720, 0.004f, 0.10f, 0.6f), Offset(Tone(0.09f, 380, 820, 0.004f, 0.08f, 0.4f), 0.07f), Noise(rnd, 0.16f, 0.18f, 0.006f, 0.14f, 0.25f)); // two rising drops and a soft splash
                case SfxKind.Good:       return Mix(Tone(0.14f, 660, 660, 0.003f, 0.12f, 0.45f), Tone(0.14f, 990, 990, 0.003f, 0.08f, 0.22f));
                case SfxKind.Hover:
                case SfxKind.Slice:      return Noise(rnd, 0.09f, 0.75f, 0.004f, 0.08f, 0.55f);
                case SfxKind.Thud:       return Mix(Tone(0.16f, 95, 60, 0.004f, 0.140f, 0.9f), Noise(rnd, 0.08f, 0.10f, 0.003f, 0.07f, 0.35f)); // low piece well rounded off: the knife on the wood is too crisp a click
                case SfxKind.Plop:       return Mix(Tone(0.14f, 620, 160, 0.002f, 0.12f, 0.7f), Noise(rnd, 0.18f, 0.25f, 0.02f, 0.15f, 0.25f));
                case SfxKind.Swish:      return Noise(rnd, 0.24f, 0.28f, 0.09f, 0.14f, 0.55f);
                case SfxKind.Sizzle:     return Crackle(rnd, 0.35f);
                case SfxKind.Glug:       return Tone(0.16f, 260, 190, 0.010f, 0.14f, 0.60f, 38f);
                case SfxKind.Stab:       return Mix(Noise(rnd, 0.07f, 0.7f, 0.001f, 0.06f, 0.7f), Tone(0.06f, 520, 300, 0.001f, 0.05f, 0.35f));
                case SfxKind.Flap:       return Noise(rnd, 0.12f, 0.2f, 0.01f, 0.1f, 0.6f);
                case SfxKind.Pat:        return Mix(Noise(rnd, 0.09f, 0.12f, 0.002f, 0.08f, 0.6f), Tone(0.08f, 150, 110, 0.002f, 0.07f, 0.45f));
                case SfxKind.Sprinkle:   return Noise(rnd, 0.20f, 0.85f, 0.03f, 0.16f, 0.30f);
                case SfxKind.Wood:       return Mix(Tone(0.22f, 210, 170, 0.001f, 0.20f, 0.6f), Tone(0.18f, 330, 290, 0.001f, 0.15f, 0.35f), Noise(rnd, 0.04f, 0.6f, 0.001f, 0.035f, 0.5f));
                case SfxKind.Scrape:     return Noise(rnd, 0.28f, 0.45f, 0.04f, 0.20f, 0.50f, 22f);
                case SfxKind.Burst:
                case SfxKind.Pop:        return Tone(0.07f, 950, 380, 0.001f, 0.06f, 0.6f);
                case SfxKind.QuickTurn: case SfxKind.PeelCrunch:
                case SfxKind.Creak:      return Tone(0.12f, 70, 62, 0.010f, 0.10f, 0.50f, 0f, true);
                case SfxKind.Win: case SfxKind.Perfect:
                case SfxKind.Ding:       return Mix(Tone(0.45f, 880, 880, 0.002f, 0.44f, 0.5f), Tone(0.45f, 1320, 1320, 0.002f, 0.30f, 0.25f));
                // Every kind not listed, Puff included, falls to the breath sound.
                default:                 return Puff(rnd); // a puff of breath
            }
        }

        // ---------- synthesis ----------

        private static float Env(float t, float attack, float decay)
        {
            // A zero attack starts at full level; after attack + decay the envelope stays at 0.
            if (t < attack) return attack > 0f ? t / attack : 1f;
            var x = (t - attack) / Mathf.Max(0.001f, decay);
            // For example, at halfway through the decay, (0.5)^1.8 ≈ 0.29.
            return x >= 1f ? 0f : Mathf.Pow(1f - x, 1.8f);
        }

        // Filtered noise (rain, fry, wood, sewing)
        private static float[] Noise(System.Random rnd, float len, float bright, float attack, float decay, float gain, float wobble = 0f)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            float lp = 0f, prev = 0f;
            // Bright 0 to 1 sets the one-pole smoothing from 0.04, dull, to 0.9, close to raw
            // noise.
            float a = Mathf.Lerp(0.04f, 0.9f, bright);
            for (int i = 0; i < n; i++)
            {
                float x = i / (float)Rate;
                float w = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp += (w - lp) * a;
                // Above 0.6 brightness, a partial difference emphasises the highs.
                float tone = bright > 0.6f ? lp - prev * 0.6f : lp; // slightly more crisp at the end
                prev = lp;
                float seethe = wobble > 0f ? 0.6f + 0.4f * Mathf.Sin(x * wobble * Mathf.PI * 2f) : 1f;
                // The 1.6 makeup gain is not clamped here; Mix clamps, but a Noise returned alone
                // can exceed 1.
                d[i] = tone * Env(x, attack, decay) * gain * seethe * 1.6f;
            }
            return d;
        }

        // Sine tone, optional slide and vibrato (pot, stove, key, bell, puff of wind)
        private static float[] Tone(float len, float f0, float f1, float attack, float decay, float gain, float vibrato = 0f, bool square = false)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float x = i / (float)Rate;
                // The slide is linear across the whole length, from f0 at the start to f1 at the
                // end, not only over the envelope.
                float f = Mathf.Lerp(f0, f1, x / len);
                // Vibrato swings the pitch by ±25% at the given rate in Hz.
                if (vibrato > 0f) f *= 1f + 0.25f * Mathf.Sin(x * vibrato * Mathf.PI * 2f);
                // Phase is accumulated rather than computed as f·t, so the slide and vibrato don't
                // cause phase jumps.
                phase += 2 * Math.PI * f / Rate;
                float s = (float)Math.Sin(phase);
                // Square mode overdrives the sine by 4 and clips it to ±0.6.
                if (square) s = Mathf.Clamp(s * 4f, -1f, 1f) * 0.6f;
                d[i] = s * Env(x, attack, decay) * gain;
            }
            return d;
        }

        // Mushy blob: sinusoidally modulated noise, falling in pitch
        private static float[] Wet(System.Random rnd)
        {
            int n = (int)(Rate * 0.11f);
            var d = new float[n];
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = i / (float)Rate;
                float w = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp += (w - lp) * 0.3f;
                lp2 += (w - lp2) * 0.05f;
                // The difference of a fast and a slow low-pass is a band-pass.
                float bp = lp - lp2;
                float e = Env(x, 0.004f, 0.09f);
                float f = Mathf.Lerp(110f, 35f, x / 0.11f);
                float pulses = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin(x * f * Mathf.PI * 2f));
                d[i] = bp * e * pulses * 2.6f;
            }
            return d;
        }

        // Fry: scratchy texture that fades out quickly
        private static float[] Crackle(System.Random rnd, float len)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            float lp = 0f, prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = i / (float)Rate;
                float w = (float)(rnd.NextDouble() * 2.0 - 1.0);
                lp += (w - lp) * 0.7f;
                float bp = (lp - prev) * 0.35f;
                prev = lp;
                float pop = rnd.NextDouble() < 0.0015 ? (float)(rnd.NextDouble() * 1.4 - 0.7) : 0f;
                // The decay is len − 0.03 so the envelope reaches 0 exactly at the end of the
                // clip.
                d[i] = (bp + pop) * Env(x, 0.03f, len - 0.03f);
            }
            // This runs sequentially, so each sample adds the already updated previous one, which
            // is a feedback low-shelf.
            for (int i = 1; i < n; i++) d[i] += d[i - 1] * 0.35f; // from the filtered edge to the high hiss
            return d;
        }

        // Blow puff: a half-second breath, band-filtered noise with a falling cutoff over a slow body,
        // a soft swell at the start and a long fade, with a slight flutter. Normalized to half scale.
        private static float[] Puff(System.Random rnd)
        {
            // 22050 samples is 0.5 s at the 44100 rate.
            int n = 22050; // 0.5 s
            var d = new float[n];
            float ha = 0f, lp1 = 0f, lp2 = 0f;
            float vphase = (float)rnd.NextDouble() * 6.28f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float w = (float)(rnd.NextDouble() * 2.0 - 1.0);
                float cutoff = Mathf.Lerp(1900f, 1150f, t);
                // This is the state-variable filter coefficient for the cutoff, which slides from
                // 1900 to 1150 Hz.
                float a = 2f * Mathf.Sin(Mathf.PI * cutoff / Rate);
                ha += a * lp1;
                float hp = w - ha - 0.85f * lp1;
                lp1 += a * hp;
                lp2 += (w - lp2) * 0.03f; // slow body
                float breath = 0.82f + 0.18f * Mathf.Sin(t * 0.5f * 2f * Mathf.PI * 13f + vphase);
                // A 22% smooth rise, then a 1.5-power fade that reaches 0 at the end.
                float env = t < 0.22f ? Mathf.SmoothStep(0f, 1f, t / 0.22f) : Mathf.Pow(1f - (t - 0.22f) / 0.78f, 1.5f);
                d[i] = (lp1 * 1.0f + lp2 * 1.3f) * env * breath;
            }
            Normalize(d, 0.5f);
            return d;
        }

        // ---------- utility ----------

        private static void Normalize(float[] d, float peak)
        {
            float m = 0f;
            for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            // Near-silent data is left unscaled to avoid a huge gain.
            if (m < 0.0001f) return;
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        private static float[] Offset(float[] d, float seconds)
        {
            int off = (int)(Rate * seconds);
            // The result is longer by the offset, so Mix extends the output to fit it.
            var o = new float[d.Length + off];
            Array.Copy(d, 0, o, off, d.Length);
            return o;
        }

        private static float[] Mix(params float[][] parts)
        {
            int n = 0;
            foreach (var p in parts) n = Mathf.Max(n, p.Length);
            var o = new float[n];
            foreach (var p in parts)
                for (int i = 0; i < p.Length; i++) o[i] += p[i];
            // The clamp after summing means loud layers clip hard instead of wrapping.
            for (int i = 0; i < n; i++) o[i] = Mathf.Clamp(o[i], -1f, 1f);
            return o;
        }
    }
}
