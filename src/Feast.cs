/*
 * Shows a feast dish as a visual copy on a station and switches its stage child objects on and off
 * as a fill fraction rises, with a short scale pop on each increase. FeastTable.Create finds the
 * feast prefab for an item, and Build places a copy on the station's top surface and reads the
 * Feast component's stages and serving count by reflection. After that, SetFill and Tick drive the
 * copy until PlaceReal swaps in a real networked feast object or Destroy removes it. FeastLevels
 * applies the same stage mapping to a copy the caller supplies. Two Harmony patches on Fireplace
 * open a custom menu when the minigame key is held, and add a hint to the hover text of a burning
 * cook fire.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace CookingQTE
{
    /// <summary>
    /// Bir Ziyafet tabağını masanın üstünde gösteren ve masada dururken artan
    /// doluluğu canlı yansıtan canlandırma.
    /// </summary>
    public class FeastTable
    {
        /// <summary>
        /// PopTime is the length of the pop in seconds. PopScale is the peak extra scale, so at
        /// 0.06 the copy reaches 106% of its base size halfway through the pop.
        /// </summary>
        const float PopTime = 0.25f;
        const float PopScale = 0.06f;

        public string ItemName { get; private set; }
        /// <summary>
        /// Gives Vector3.zero when there is no copy, for example after Destroy.
        /// </summary>
        public Vector3 Position => _copy != null ? _copy.transform.position : Vector3.zero;
        /// <summary>
        /// Keeps 10 unless Build reads m_eatStacks from the prefab, and is never below 1 after a
        /// successful read.
        /// </summary>
        public int MaxStacks { get; private set; } = 10;

        GameObject _copy;
        Vector3 _baseScale;
        /// <summary>
        /// The four stage lists are parallel: index i of each belongs to the same feast part. Map
        /// may add null entries, which keeps the indices aligned.
        /// </summary>
        readonly List<GameObject> _above = new List<GameObject>();
        readonly List<GameObject> _below = new List<GameObject>();
        readonly List<float> _thr = new List<float>();
        readonly List<float> _thrLow = new List<float>();
        /// <summary>
        /// Starts at -1 so the first SetFill(0) differs from it by more than the tolerance and
        /// actually applies the stages.
        /// </summary>
        float _shown = -1;
        float _pop;
        GameObject _prefab;
        /// <summary>
        /// Static, so every table shares one particle system, which is created lazily on the first
        /// Sparkle.
        /// </summary>
        static ParticleSystem _sparks;

        public bool Valid => _copy != null;

        /// <summary>
        /// Returns null when no prefab is found, the station is null, the copy could not be
        /// created, or anything throws, so callers must check for null.
        /// </summary>
        public static FeastTable Create(string feastItem, Component station)
        {
            try
            {
                GameObject prefab = FindFeastPrefab(feastItem);
                if (prefab == null || station == null)
                {
                    Log.Info("[ChefsKiss] Ziyafet masası: model bulunamadı (" + feastItem + ")");
                    return null;
                }
                var t = new FeastTable { ItemName = feastItem };
                t.Build(prefab, station);
                return t.Valid ? t : null;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet masası kurulamadı: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes "_Material" from the item name and accepts a Feast prefab if its m_foodItem has
        /// exactly the item's name, or if the stripped names are equal or one starts with the
        /// other. Among matches the shortest prefab name wins. For example, key "Stew" matches both
        /// "Stew" and "StewBig", and "Stew" is kept.
        /// </summary>
        internal static GameObject FindFeastPrefab(string item)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(item)) return null;
            string key = item.Replace("_Material", "");
            GameObject best = null;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                Feast f = go.GetComponent<Feast>();
                if (f == null) continue;
                string n = go.name.Replace("_Material", "");
                bool matches = false;
                // Ziyafetin beslediği item kendi alanında (m_foodItem) — en
                // sağlam tanıma.
                try
                {
                    // A failed reflection read is ignored, so matching falls back to the name
                    // rules below.
                    var fi = Traverse.Create(f).Field("m_foodItem")
                        .GetValue<ItemDrop>();
                    matches = fi != null && fi.gameObject.name == item;
                }
                catch { }
                if (matches || n == key || n.StartsWith(key) || key.StartsWith(n))
                {
                    if (best == null || go.name.Length < best.name.Length) best = go;
                }
            }
            return best;
        }

        void Build(GameObject prefab, Component station)
        {
            _prefab = prefab;
            Vector3 pos = TableTop(station);
            // The copy starts at the table-top point with the station's rotation and is then
            // shifted by its own renderer bounds.
            _copy = Studio.CreateWorldVisual(prefab, pos, station.transform.rotation,
                                             "CookingQTE_FeastTable");
            if (_copy == null) return;
            // Gerçek tabanı bul, masa üstüne oturt.
            Bounds b = Studio.GetRendererBounds(_copy);
            // Moves the copy so the horizontal centre of its bounds sits over pos and its lowest
            // point sits 1 cm above pos.y. For example, with pos.y 1.0 and b.min.y 0.8 it rises by
            // 0.21. This is skipped when there are no renderer bounds.
            if (b.size != Vector3.zero)
                _copy.transform.position += new Vector3(
                    pos.x - b.center.x, (pos.y - b.min.y) + 0.01f, pos.z - b.center.z);
            // Taken after placement, so Tick scales relative to the prefab's own scale.
            _baseScale = _copy.transform.localScale;

            var f = prefab.GetComponent<Feast>();
            // Aşamaları ve porsiyon sayısını prefab'dan oku — hem doluluğu
            // yansıtmak hem de tam ziyafetin kaç porsiyon olacağını bilmek için.
            try
            {
                // If the read fails the default of 10 stays, and a zero or negative value becomes
                // 1.
                MaxStacks = Mathf.Max(1,
                    Traverse.Create(f).Field("m_eatStacks").GetValue<int>());
            }
            catch { }
            // This read is not guarded locally, so a failure here reaches the catch in Create.
            var parts = Traverse.Create(f).Field("m_feastParts").GetValue() as IEnumerable;
            if (parts != null)
                foreach (object fp in parts)
                {
                    var p = Traverse.Create(fp);
                    _above.Add(Map(prefab, p.Field("m_onAboveEquals").GetValue<GameObject>()));
                    _below.Add(Map(prefab, p.Field("m_onBelow").GetValue<GameObject>()));
                    _thr.Add(p.Field("m_threshold").GetValue<float>());
                    _thrLow.Add(p.Field("m_thresholdBelowMax").GetValue<float>());
                }
            // Boş tabakla başla.
            SetFill(0, pop: false);
        }

        /// <summary>
        /// Rebuilds the part's path relative to the prefab root and looks it up in the copy. For
        /// example, "Plate" under "Visual" under the root becomes "Visual/Plate". The root itself
        /// maps to the copy, and a path not found gives null.
        /// </summary>
        GameObject Map(GameObject prefab, GameObject part)
        {
            if (part == null || _copy == null) return null;
            if (part == prefab) return _copy;
            string path = part.name;
            Transform t = part.transform.parent;
            // Stops at the prefab root so the root's name is left out, because Find is relative to
            // the copy's root.
            while (t != null && t != prefab.transform) { path = t.name + "/" + path; t = t.parent; }
            Transform c = _copy.transform.Find(path);
            return c != null ? c.gameObject : null;
        }

        /// <summary>
        /// Casts down 6 m from 3 m above the station's bounds centre and returns a hit on any
        /// collider under the station, taking the first one in RaycastAll's array. Without a hit it
        /// uses the top of the bounds, or the station's position plus 0.9 m when there are no
        /// renderers.
        /// </summary>
        static Vector3 TableTop(Component station)
        {
            Bounds b = Studio.GetRendererBounds(station.gameObject);
            Vector3 c = b.size != Vector3.zero ? b.center : station.transform.position;
            foreach (RaycastHit h in Physics.RaycastAll(
                         new Vector3(c.x, c.y + 3f, c.z), Vector3.down, 6f))
                if (h.collider != null && h.collider.transform.IsChildOf(station.transform))
                    return h.point;
            return new Vector3(c.x, b.size != Vector3.zero ? b.max.y : c.y + 0.9f, c.z);
        }

        /// <summary>
        /// Clamps p to 0..1 and ignores changes under 0.0001. It starts a pop only when pop is true
        /// and the fill rises. The "above" object shows when p &gt;= threshold, and the "below"
        /// object shows when thrLow &lt;= p &lt; threshold. For example, with threshold 0.5 and
        /// thrLow 0, p=0.3 shows the below object and p=0.5 shows the above object.
        /// </summary>
        public void SetFill(float p, bool pop = true)
        {
            if (_copy == null) return;
            p = Mathf.Clamp01(p);
            if (Mathf.Abs(p - _shown) < 0.0001f) return;
            if (pop && p > _shown) _pop = PopTime;
            _shown = p;
            for (int i = 0; i < _thr.Count; i++)
            {
                if (_above[i] != null) _above[i].SetActive(p >= _thr[i]);
                if (_below[i] != null) _below[i].SetActive(p < _thr[i] && p >= _thrLow[i]);
            }
        }

        /// <summary>
        /// Call every frame. The extra scale is sin(progress·π)·PopScale, so with _pop at 0.125 it
        /// is sin(π/2)=1, giving 1.06× base. It returns to exactly the base scale when _pop reaches
        /// 0.
        /// </summary>
        public void Tick(float dt)
        {
            if (_copy == null) return;
            if (_pop > 0) _pop = Mathf.Max(0, _pop - dt);
            float k = _pop > 0 ? Mathf.Sin((1 - _pop / PopTime) * Mathf.PI) * PopScale : 0;
            _copy.transform.localScale = _baseScale * (1 + k);
        }

        /// <summary>
        /// Kopyanın yerine gerçek ziyafet nesnesini koyar; porsiyon sayısı
        /// ZDO'ya yazılır, kopya kaldırılır.
        /// </summary>
        public bool PlaceReal(Player player, int stacks, bool kiss)
        {
            // On any failure it returns false and keeps the copy. On success the copy is
            // destroyed.
            if (_copy == null || _prefab == null) return false;
            try
            {
                Vector3 pos = _copy.transform.position;
                Quaternion rot = _copy.transform.rotation;
                GameObject go = Object.Instantiate(_prefab, pos, rot);
                var nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                {
                    Object.Destroy(go);
                    return false;
                }
                ZDO zdo = nv.GetZDO();
                // The serving count goes into both the game's s_value and a separate key of its
                // own. The kiss flag is written only when it is true.
                zdo.Set(ZDOVars.s_value, stacks);
                zdo.Set("CookingQTE_feastn", stacks);
                if (kiss) zdo.Set("CookingQTE_kiss", 1);

                var piece = go.GetComponent<Piece>();
                if (piece != null)
                {
                    if (player != null)
                    {
                        // The creator is stored in the ZDO and in the piece's m_creator. A failed
                        // reflection write is ignored.
                        zdo.Set(ZDOVars.s_creator, player.GetPlayerID());
                        try
                        {
                            Traverse.Create(piece).Field("m_creator")
                                .SetValue(player.GetPlayerID());
                        }
                        catch { }
                    }
                    // Plays the piece's placement effect at the new object, parented to it.
                    piece.m_placeEffect.Create(pos, rot, go.transform, 1f, -1);
                }

                // Runs only after the ZDO writes succeed, so an exception earlier leaves the copy
                // in place.
                Destroy();
                Log.Info("[ChefsKiss] Ziyafet masaya kondu: " + _prefab.name + " ("
                         + stacks + " porsiyon" + (kiss ? ", Chef's Kiss" : "") + ")");
                return true;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet masaya konamadı, envantere: "
                                         + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Emits 60 gold particles within 0.4 m of a point 0.3 m above the copy. Adding Vector3.up
        /// to a random unit direction biases them upward, at speeds from 0.5 to 2.2. It then plays
        /// a ding sound.
        /// </summary>
        public void Sparkle()
        {
            Vector3 at = Position + Vector3.up * 0.3f;
            if (_sparks == null)
                _sparks = BlowFireController.MakeParticles("CookingQTE_FeastSparks",
                                                           BlowFireController.SoftDot());
            for (int i = 0; i < 60; i++)
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = at + Random.insideUnitSphere * 0.4f,
                    velocity = (Random.onUnitSphere + Vector3.up).normalized
                               * Random.Range(0.5f, 2.2f),
                    startSize = Random.Range(0.05f, 0.12f),
                    startLifetime = Random.Range(0.8f, 1.6f),
                    startColor = new Color(1f, 0.86f, 0.3f, 1f),
                }, 1);
            Sfx.PlayAt(SfxKind.Ding, at);
        }

        /// <summary>
        /// Can be called more than once. Afterwards Valid is false and every per-frame method
        /// returns early.
        /// </summary>
        public void Destroy()
        {
            if (_copy != null) Object.Destroy(_copy);
            _copy = null;
        }
    }

    /// <summary>
    /// Bir ziyafet prefab'ının aşamalarını kopyasına eşler ve doluluk oranına
    /// göre açıp kapatır.
    /// </summary>
    public class FeastLevels
    {
        readonly List<GameObject> _above = new List<GameObject>();
        readonly List<GameObject> _below = new List<GameObject>();
        readonly List<float> _thr = new List<float>();
        readonly List<float> _thrLow = new List<float>();

        /// <summary>
        /// Returns an empty instance, whose Set does nothing, when an input is null, the prefab has
        /// no Feast, or the parts list is missing. Read errors are logged, not thrown.
        /// </summary>
        public static FeastLevels Read(GameObject prefab, GameObject copy)
        {
            var levels = new FeastLevels();
            if (prefab == null || copy == null) return levels;
            var f = prefab.GetComponent<Feast>();
            if (f == null) return levels;
            try
            {
                var parts = Traverse.Create(f).Field("m_feastParts").GetValue() as IEnumerable;
                if (parts == null) return levels;
                foreach (object fp in parts)
                {
                    var p = Traverse.Create(fp);
                    levels._above.Add(Map(prefab, copy, p.Field("m_onAboveEquals").GetValue<GameObject>()));
                    levels._below.Add(Map(prefab, copy, p.Field("m_onBelow").GetValue<GameObject>()));
                    levels._thr.Add(p.Field("m_threshold").GetValue<float>());
                    levels._thrLow.Add(p.Field("m_thresholdBelowMax").GetValue<float>());
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet aşamaları okunamadı: " + e.Message);
            }
            return levels;
        }

        /// <summary>
        /// Same path mapping as FeastTable.Map, but with the copy passed in instead of held as a
        /// field.
        /// </summary>
        static GameObject Map(GameObject prefab, GameObject copy, GameObject part)
        {
            if (part == null) return null;
            if (part == prefab) return copy;
            string path = part.name;
            Transform t = part.transform.parent;
            while (t != null && t != prefab.transform) { path = t.name + "/" + path; t = t.parent; }
            Transform c = copy.transform.Find(path);
            return c != null ? c.gameObject : null;
        }

        /// <summary>
        /// Uses the same stage rule as SetFill, but with no change tolerance and no pop.
        /// </summary>
        public void Set(float p)
        {
            p = Mathf.Clamp01(p);
            for (int i = 0; i < _thr.Count; i++)
            {
                if (_above[i] != null) _above[i].SetActive(p >= _thr[i]);
                if (_below[i] != null) _below[i].SetActive(p < _thr[i] && p >= _thrLow[i]);
            }
        }
    }

    /// <summary>
    /// Ateşe SADECE minigame tuşuyla tıklanırsa kendi menümüzü açarız.
    /// Normal tıklama oyunun ateş menüsünü açmaya devam eder (pişirme,
    /// mantar kurutma vb.). Yanmayan bir ateşe minigame tuşuyla bakınca
    /// "ateş yanmıyor" mesajı gösterilir.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    public static class FireplaceInteractPatch
    {
        /// <summary>
        /// Returning true lets the game's Interact run, and returning false skips it and uses
        /// __result. The checks run in order: alt click, minigame key, local player, cook fire,
        /// busy, burning, recipes.
        /// </summary>
        static bool Prefix(Fireplace __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (__1) return true;                 // alt (repair) tıklaması — oyuna bırak
            if (!Plugin.IsMinigameKeyHeld()) return true;

            var player = __0 as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (!FireSpitController.IsCookFire(__instance)) return true; // yakacak odun vb.
            // When TellIfBusy returns true, the click is consumed with a false result.
            if (NetSync.TellIfBusy(__instance, player)) { __result = false; return false; }

            if (!__instance.IsBurning())
            {
                player.Message(MessageHud.MessageType.Center, L.T("station.fire_isn_t_lit"));
                __result = false;
                return false;
            }
            // Hiç ziyafet/ekmek tarifi yoksa menüyü atla.
            if (FireSpitController.GetFireRecipes().Count == 0) return true;
            FireSpitController.Show(__instance, player);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
    public static class FireplaceHoverPatch
    {
        /// <summary>
        /// Adds the hint only to non-empty hover text of a burning cook fire. The "Chef's Kiss"
        /// check keeps the hint from being added twice.
        /// </summary>
        static void Postfix(Fireplace __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            if (!FireSpitController.IsCookFire(__instance) || !__instance.IsBurning()) return;
            if (__result.Contains("Chef's Kiss")) return;
            __result = __result + Plugin.GetHoverHint();
        }
    }
}
