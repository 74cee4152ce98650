/*
 * Applies cooking-mastery perks to the local player through Harmony postfixes on SEMan, Skills and
 * Player methods, which adjust stamina costs, regen multipliers, damage, carry limit, skill
 * levels, speed, jump, resistances and the TamingBoost attribute. A perk counts as active only
 * when Mastery reports it for a tracked biome and at least two currently eaten foods come from
 * that biome. Each food's biome is resolved from its drop prefab name and cached, and the
 * per-biome tally is recounted at most once per second. A Player.Update postfix rebuilds the
 * active set, syncs icons, announces changes and softens the Wet penalty every half second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CookingQTE
{
    // Ustalık etkilerini oyundaki hesaplamalara Harmony postfix yamalarıyla bağlar.
    // Bir biyomun etkisi, o biyomdan yeterince yemek yenmişse çalışır; yemeğin
    // biyomu önce prefab adından (Feast_*), olmazsa eşyanın biyomundan bulunur.
    internal static class MasteryEffects
    {
        // Bir biyomda ustalık etkisi için gereken yemek sayısı.
        private const int MinYemek = 2;
        /// <summary>
        /// Minimum seconds between food recounts in Say; the postfixes call FoodCount many times
        /// per frame and reuse the last tally inside this window.
        /// </summary>
        private const float YenileSure = 1f;
        /// <summary>
        /// Seconds between passes of the Wet-effect adjustment run from the Player.Update postfix.
        /// </summary>
        private const float YasSure = 0.5f;

        /// <summary>
        /// Cache from drop prefab name to resolved biome; Bilinmiyor results are stored too, so
        /// each prefab is resolved once unless an exception interrupts the lookup.
        /// </summary>
        private static readonly Dictionary<string, Biome> _yemekBiyom = new Dictionary<string, Biome>();
        /// <summary>
        /// Number of currently eaten foods per biome, rebuilt by Say; foods with no resolvable
        /// biome are counted under Biome.Bilinmiyor.
        /// </summary>
        private static readonly Dictionary<Biome, int> _sayac = new Dictionary<Biome, int>();
        /// <summary>
        /// Set after the first failed food read so that warning is logged only once.
        /// </summary>
        private static bool _uyarildiYemek;
        /// <summary>
        /// Time of the last recount; -999 lies far enough in the past that the next Say always
        /// recounts, which is how Refresh forces it.
        /// </summary>
        private static float _sayacZaman = -999f;
        /// <summary>
        /// Comma-terminated list of active perk numbers from the previous player update, compared
        /// against the new list to detect perks turning on or off.
        /// </summary>
        private static string _sonAktif = "";

        // Ustalık etkilerinin taban değerleri; ayardaki çarpanla çarpılır.
        private static float Taban(Perk p)
        {
            // Perks not listed, such as Taming, WetHalf or the resistances, return 0 and work only
            // as on/off switches through Active.
            switch (p)
            {
                case Perk.Chop:         return 0.20f; // +%20 odun kesme hasarı
                case Perk.Pickaxe:      return 0.20f; // +%20 maden hasarı
                case Perk.RunStamina:   return 0.20f; // koşu Dayanıklılık tüketimi %20 az
                case Perk.JumpStamina:  return 0.20f; // zıplama Dayanıklılık tüketimi %20 az
                case Perk.HealthRegen:  return 0.10f; // can yenilenmesi %10 artık
                case Perk.BlockStamina: return 0.33f; // engelleme Dayanıklılık tüketimi %33 az
                case Perk.CarryWeight:  return 50f;   // taşıma limiti +50
                case Perk.CarryBig:     return 100f;  // taşıma limiti +100
                case Perk.Farming:      return 15f;   // Tarım becerisi +15
                case Perk.BuildStamina: return 0.25f; // inşa Dayanıklılık tüketimi %25 az
                case Perk.SkillGain:    return 0.10f; // yetenek tecrübesi %10 artık
                case Perk.Fishing:      return 15f;   // Balıkçılık becerisi +15
                case Perk.StaminaRegen: return 0.10f; // Dayanıklılık toparlanma %10 hızlı
                case Perk.MoveSpeed:    return 0.05f; // hareket hızı %5 artık
                case Perk.SwimStamina:  return 0.20f; // yüzme Dayanıklılık tüketimi %20 az
                case Perk.EitrFlow:     return 0.15f; // Eitir toparlanma %15 hızlı
                case Perk.MistStep:     return 0.10f; // zıplama gücü artık
                default:                return 0f;    // diğerlerinin sayısal değeri yok
            }
        }

        public static float Mult
        {
            // A missing setting yields 1 and a negative setting is clamped to 0, which zeroes
            // every numeric bonus without affecting on/off perks.
            get { return (Plugin.EffectMult == null) ? 1f : Mathf.Max(0f, Plugin.EffectMult.Value); }
        }

        public static float Value(Perk p)
        {
            // Example: with the multiplier at 1.5, Chop gives 0.20 * 1.5 = 0.30.
            return Taban(p)*Mult;
        }

        public static int Pct(Perk p)
        {
            // Percentage form: Chop at multiplier 1 gives round(0.20 * 100) = 20, BlockStamina
            // gives 33.
            return Mathf.RoundToInt(Value(p)*100f);
        }

        public static int Num(Perk p)
        {
            // Whole-number form for flat bonuses: CarryWeight at multiplier 1.5 gives round(75) =
            // 75.
            return Mathf.RoundToInt(Value(p));
        }

        // Bir sonraki kontrolde sayacı yeniden hesaplat.
        public static void Refresh()
        {
            // Resetting the timestamp makes the next FoodCount call rebuild the tally even inside
            // the one-second window.
            _sayacZaman = -999f;
        }

        // --- YEMEĞİN BİYOMU ----------------------------------------------
        // Önce Feast_* prefab adına bakılır, olmazsa eşyanın biyomu alınır;
        // sonuç prefab adına göre önbelleklenir.
        private static Biome YemekBiyomu(object food)
        {
            try
            {
                // The food entry's item is read reflectively through its m_item field; a null item
                // or missing drop prefab gives Bilinmiyor without caching.
                ItemDrop.ItemData eq = Traverse.Create(food).Field("m_item").GetValue<ItemDrop.ItemData>();
                GameObject dp = (eq != null) ? eq.m_dropPrefab : null;
                if (dp == null) return Biome.Bilinmiyor;
                Biome biyom;
                // A cache hit by prefab name returns at once, so the name check and item lookup
                // run once per prefab.
                if (_yemekBiyom.TryGetValue(dp.name, out biyom)) return biyom;

                biyom = KalibreYemekBiyomu(dp.name);

                // Fallback when the name carries no biome token: Biomes.OfItem is given the
                // prefab's ItemDrop component.
                if (biyom == Biome.Bilinmiyor)
                    biyom = Biomes.OfItem(dp.GetComponent<ItemDrop>());

                // Stored even when the result is Bilinmiyor, so unresolvable foods are not
                // retried.
                _yemekBiyom[dp.name] = biyom;
                return biyom;
            }
            catch { return Biome.Bilinmiyor; }
        }

        // Feast_* prefab adındaki biyom belirtecinden biyomu bulur.
        private static Biome KalibreYemekBiyomu(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return Biome.Bilinmiyor;
            // Lower-casing makes the token checks case-insensitive, e.g. "Feast_Meadows" becomes
            // "feast_meadows" and matches "meadow".
            string ad = prefabName.ToLowerInvariant();
            // Names starting with "feaster" are rejected even though they also start with "feast".
            if (!ad.StartsWith("feast") || ad.StartsWith("feaster")) return Biome.Bilinmiyor;
            // Checks run in this order and the first matching token wins.
            if (ad.Contains("meadow")) return Biome.Cayir;
            if (ad.Contains("blackforest")) return Biome.KaraOrman;
            if (ad.Contains("swamp")) return Biome.Bataklik;
            if (ad.Contains("mountain")) return Biome.Dag;
            if (ad.Contains("plain")) return Biome.Ova;
            if (ad.Contains("mistland")) return Biome.Sisli;
            return Biome.Bilinmiyor;
        }

        // --- OYUNUN YENDİĞİ YEMEKLER -------------------------------------
        // Yenen yemekler biyomlarına göre en fazla saniyede bir yeniden sayılır.
        private static void Say()
        {
            // Calls at 10.0 s and 10.4 s share one count, while a call at 11.0 s recounts.
            if (Time.time - _sayacZaman < YenileSure) return;
            _sayacZaman = Time.time;
            // Cleared before the player check, so with no local player every biome reads as 0.
            _sayac.Clear();
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            try
            {
                foreach (Player.Food f in pl.GetFoods())
                {
                    // Each eaten food adds one to its biome, so two foods from the same biome give
                    // 2 and meet MinYemek.
                    Biome b = YemekBiyomu(f);
                    int k; _sayac.TryGetValue(b, out k);
                    _sayac[b] = k + 1;
                }
            }
            catch (Exception ex)
            {
                // On failure the tally keeps whatever was counted before the exception, and only
                // the first failure is logged.
                if (!_uyarildiYemek)
                {
                    _uyarildiYemek = true;
                    Jotunn.Logger.LogWarning("[ChefsKiss] Yenen yemekler okunamadı, biyom etkileri çalışmaz: " + ex.Message);
                }
            }
        }

        public static int FoodCount(Biome b)
        {
            // Triggers a recount when the throttle window has passed, and returns 0 for biomes
            // with no eaten food.
            Say(); int k; return _sayac.TryGetValue(b, out k) ? k : 0;
        }

        // Ustalığı seçilmiş bir biyomdan yeterince yemek yenmişse etki çalışır.
        public static bool Active(Perk p)
        {
            // No local player or mastery switched off means no perk is active, which turns every
            // postfix into a no-op.
            if (Player.m_localPlayer == null) return false;
            if (!Mastery.Enabled) return false;
            // Returns true at the first tracked biome where the perk has a tier above zero,
            // Mastery.Has confirms it and at least MinYemek foods from that biome are eaten; one
            // qualifying biome is enough.
            foreach (Biome b in Mastery.Tracked)
            {
                int s = Mastery.TierOf(b, p);
                if (s > 0 && Mastery.Has(b, p) && FoodCount(b) >= MinYemek)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Makes DumpBossPowers run once; it is set before the try, so a failed pass is not
        /// repeated.
        /// </summary>
        private static bool _dokuldu;

        // GP_ ile başlayan boss güçlerinin alanlarını bir kez günlüğe yazar.
        public static void DumpBossPowers()
        {
            // Until ObjectDB exists the flag stays unset, so a later call can still dump.
            if (_dokuldu || ObjectDB.instance == null) return;
            _dokuldu = true;
            try
            {
                foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                {
                    if (se == null || se.name == null || !se.name.StartsWith("GP_")) continue;
                    StringBuilder sb = new StringBuilder();
                    // Walks from the concrete type up to, but not including, ScriptableObject;
                    // DeclaredOnly keeps inherited fields from being listed again at each level.
                    for (Type t = se.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            // Fields whose read throws are skipped.
                            object v; try { v = f.GetValue(se); } catch { continue; }
                            if (v == null) continue;
                            if (f.FieldType == typeof(float))
                            {
                                float x = (float)v;
                                // Floats equal to 0 or 1 are left out, so only other values appear
                                // in the log line.
                                if (!Mathf.Approximately(x, 0f) && !Mathf.Approximately(x, 1f))
                                    sb.Append(f.Name).Append('=').Append(x.ToString("0.###")).Append("  ");
                                // Continuing here means a float field never reaches the branches
                                // below.
                                continue;
                            }
                            // Only m_name and m_tooltip strings are logged; other fields appear
                            // only as non-zero enums or ints, or as non-empty lists shown as
                            // name[count].
                            if (f.FieldType == typeof(string) && (f.Name == "m_name" || f.Name == "m_tooltip"))
                                sb.Append(f.Name).Append('=').Append((string)v).Append("  ");
                            else if (f.FieldType.IsEnum && Convert.ToInt32(v) != 0)
                                sb.Append(f.Name).Append('=').Append(v).Append("  ");
                            else if (f.FieldType == typeof(int) && (int)v != 0)
                                sb.Append(f.Name).Append('=').Append((int)v).Append("  ");
                            else if (typeof(IList).IsAssignableFrom(f.FieldType))
                            {
                                IList li = v as IList;
                                if (li != null && li.Count > 0)
                                    sb.Append(f.Name).Append("[").Append(li.Count).Append("]  ");
                            }
                        }
                    }
                    // One log line per GP_ effect, even when nothing was appended.
                    Log.Info("[ChefsKiss] Boss gücü " + se.name + ": " + sb);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole dump with a single warning.
                Jotunn.Logger.LogWarning("[ChefsKiss] Boss güçleri okunamadı: " + ex.Message);
            }
        }

        // --- YAMALAR -----------------------------------------------------
        // Yalnız postfix yamaları; bulunamayan metotlar uyarıyla atlanır.
        public static void Patch(Harmony h)
        {
            // Each target is patched independently, so a missing game method only loses its own
            // effect.
            Dene(h, typeof(SEMan), "ModifyAttack", "AttackSonra");
            Dene(h, typeof(SEMan), "ModifyRunStaminaDrain", "KosuSonra");
            Dene(h, typeof(SEMan), "ModifyJumpStaminaUsage", "ZiplamaSonra");
            Dene(h, typeof(SEMan), "ModifyHealthRegen", "CanSonra");
            Dene(h, typeof(SEMan), "ModifyBlockStaminaUsage", "SavunmaSonra");
            Dene(h, typeof(SEMan), "ModifyMaxCarryWeight", "TasimaSonra");
            Dene(h, typeof(SEMan), "ModifyStaminaRegen", "DayayniklilikYenilenmeSonra");
            Dene(h, typeof(SEMan), "ModifyHomeItemStaminaUsage", "YapimSonra");
            Dene(h, typeof(SEMan), "ModifyRaiseSkill", "YetenekKazanmaSonra");
            // HaveStatusAttribute carries the Taming perk, and Skills.GetSkillLevel carries the
            // Farming and Fishing bonuses.
            Dene(h, typeof(SEMan), "HaveStatusAttribute", "OzellikSonra");
            Dene(h, typeof(Skills), "GetSkillLevel", "BeceriSonra");
            Dene(h, typeof(SEMan), "ApplyStatusEffectSpeedMods", "HizSonra");
            Dene(h, typeof(SEMan), "ModifySwimStaminaUsage", "YuzmeSonra");
            Dene(h, typeof(SEMan), "ApplyDamageMods", "HasarKipiriSonra");
            Dene(h, typeof(SEMan), "ModifyEitrRegen", "EitirKipiriSonra");
            Dene(h, typeof(SEMan), "ApplyStatusEffectJumpMods", "ZiplamaKipiriSonra");
            // The Player.Update postfix drives perk announcements, icons and the Wet adjustment.
            Dene(h, typeof(Player), "Update", "OyuncuGuncellemesiSonra");
        }

        private static void Dene(Harmony h, Type t, string metot, string sonEk)
        {
            try
            {
                // Looked up by name only, with no parameter types given.
                MethodInfo m = AccessTools.Method(t, metot);
                if (m == null)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] " + t.Name + "." + metot + " bulunamadı: bu biyom etkisi çalışmayacak");
                    return;
                }
                // The postfix is resolved by name among MasteryEffects' methods, so the string
                // passed in must match a method declared in this class.
                h.Patch(m, postfix: new HarmonyMethod(typeof(MasteryEffects), sonEk));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] " + t.Name + "." + metot + " yaması kurulamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// FieldInfo for SEMan.m_character, looked up on first use.
        /// </summary>
        private static FieldInfo _seManKarakter;
        /// <summary>
        /// FieldInfo for Skills.m_player, looked up on first use.
        /// </summary>
        private static FieldInfo _skillsOyuncu;

        // Yama yalnız yerel oyuncu için çalışır; SEMan'ın karakterine
        // (m_character) bakılır, alan bilgisi önbelleklenir.
        private static bool BuOyuncu(SEMan man)
        {
            Player me = Player.m_localPlayer;
            if (man == null || me == null) return false;
            try
            {
                // If the lookup returns null, it is retried on every call and the check fails each
                // time.
                if (_seManKarakter == null)
                {
                    _seManKarakter = AccessTools.Field(typeof(SEMan), "m_character");
                }
                // The field value is compared as object, a reference comparison, so SEMan
                // instances of other characters give false.
                return _seManKarakter != null && _seManKarakter.GetValue(man) == me;
            }
            catch
            {
                return false;
            }
        }

        private static void AttackSonra(SEMan __instance, ref HitData hitData)
        {
            // Only the existing chop and pickaxe parts are scaled, so zero stays zero; chop 30
            // becomes 30 + 30 * 0.20 = 36.
            if (hitData == null || !BuOyuncu(__instance)) return;
            if (Active(Perk.Chop))    hitData.m_damage.m_chop    += hitData.m_damage.m_chop    * Value(Perk.Chop);
            if (Active(Perk.Pickaxe)) hitData.m_damage.m_pickaxe += hitData.m_damage.m_pickaxe * Value(Perk.Pickaxe);
        }
        private static void KosuSonra(SEMan __instance, ref float drain)
        {
            if (BuOyuncu(__instance) && Active(Perk.RunStamina))
                drain *= Mathf.Clamp01(1f - Value(Perk.RunStamina));
        }
        private static void ZiplamaSonra(SEMan __instance, ref float staminaUse)
        {
            if (BuOyuncu(__instance) && Active(Perk.JumpStamina))
                staminaUse *= Mathf.Clamp01(1f - Value(Perk.JumpStamina));
        }
        private static void CanSonra(SEMan __instance, ref float regenMultiplier)
        {
            if (BuOyuncu(__instance) && Active(Perk.HealthRegen))
                regenMultiplier += Value(Perk.HealthRegen);
        }
        private static void SavunmaSonra(SEMan __instance, ref float staminaUse)
        {
            if (BuOyuncu(__instance) && Active(Perk.BlockStamina))
                staminaUse *= Mathf.Clamp01(1f - Value(Perk.BlockStamina));
        }
        private static void TasimaSonra(SEMan __instance, ref float limit)
        {
            if (!BuOyuncu(__instance)) return;
            // The two carry perks stack when both are active: 50 + 100 = 150 at multiplier 1.
            if (Active(Perk.CarryWeight))
                limit += Value(Perk.CarryWeight);
            if (Active(Perk.CarryBig))
                limit += Value(Perk.CarryBig);
        }
        // Tarım/Balıkçılık beceri seviyesine ustalık değeri eklenir
        // (yalnız yerel oyuncunun becerileri için).
        private static void BeceriSonra(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // Other skills return immediately, before any reflection.
            if (skillType != Skills.SkillType.Farming && skillType != Skills.SkillType.Fishing) return;
            Player me = Player.m_localPlayer;
            if (me == null || __instance == null) return;
            try
            {
                if (_skillsOyuncu == null)
                {
                    _skillsOyuncu = AccessTools.Field(typeof(Skills), "m_player");
                }
                // A failed field lookup or a Skills instance owned by another player leaves the
                // level unchanged.
                if (_skillsOyuncu == null || _skillsOyuncu.GetValue(__instance) != me) return;
            }
            catch { return; }
            if (skillType == Skills.SkillType.Farming && Active(Perk.Farming))
                __result += Value(Perk.Farming) + 0.01f;
            if (skillType == Skills.SkillType.Fishing && Active(Perk.Fishing))
                __result += Value(Perk.Fishing) + 0.01f;
        }
        private static void YapimSonra(SEMan __instance, ref float staminaUse)
        {
            if (BuOyuncu(__instance) && Active(Perk.BuildStamina))
                staminaUse *= Mathf.Clamp01(1f - Value(Perk.BuildStamina));
        }
        private static void YetenekKazanmaSonra(SEMan __instance, ref float multiplier)
        {
            if (BuOyuncu(__instance) && Active(Perk.SkillGain))
                multiplier += Value(Perk.SkillGain);
        }

        private static void OzellikSonra(SEMan __instance, StatusEffect.StatusAttribute value,
                                         ref bool __result)
        {
            // A true result is left alone; the perk can only add TamingBoost, never remove it.
            if (__result || !BuOyuncu(__instance)) return;
            if (value == StatusEffect.StatusAttribute.TamingBoost && Active(Perk.Taming))
                __result = true;
        }
        private static void DayayniklilikYenilenmeSonra(SEMan __instance, ref float staminaMultiplier)
        {
            if (BuOyuncu(__instance) && Active(Perk.StaminaRegen))
                staminaMultiplier += Value(Perk.StaminaRegen);
        }

        private static void HizSonra(SEMan __instance, ref float speed)
        {
            if (BuOyuncu(__instance))
                if (Active(Perk.MoveSpeed)) speed *= 1f + Value(Perk.MoveSpeed);
        }
        private static void EitirKipiriSonra(SEMan __instance, ref float eitrMultiplier)
        {
            if (BuOyuncu(__instance) && Active(Perk.EitrFlow))
                eitrMultiplier += Value(Perk.EitrFlow);
        }
        // Yalnız yukarı doğru zıplama bileşeni güçlendirilir.
        private static void ZiplamaKipiriSonra(SEMan __instance, ref Vector3 jump)
        {
            if (BuOyuncu(__instance) && Active(Perk.MistStep) && jump.y > 0f)
                jump.y *= Mathf.Sqrt(1f + Value(Perk.MistStep));
        }
        private static void YuzmeSonra(SEMan __instance, ref float staminaUse)
        {
            if (BuOyuncu(__instance) && Active(Perk.SwimStamina))
                staminaUse *= Mathf.Clamp01(1f - Value(Perk.SwimStamina));
        }

        private static void HasarKipiriSonra(SEMan __instance, ref HitData.DamageModifiers mods)
        {
            if (!BuOyuncu(__instance)) return;
            // Yalnız normal olan direnç dirençliye çevrilir, başka değerler korunur.
            if (Active(Perk.PoisonResist) && mods.m_poison == HitData.DamageModifier.Normal)
                mods.m_poison = HitData.DamageModifier.Resistant;
            // Frost follows the same rule as poison.
            if (Active(Perk.FrostResist) && mods.m_frost == HitData.DamageModifier.Normal)
                mods.m_frost = HitData.DamageModifier.Resistant;
        }

        // --- ETKİ SİMGELERİ (OYUNUN DURUM BÖLMESİ) ----------------------
        // Aktif ustalıklar oyunun durum bölmesinde simge olarak gösterilir.

        private static readonly Dictionary<int, Biome> _aktifBiyom = new Dictionary<int, Biome>();
        /// <summary>
        /// PerkEffect per perk number, built on first display and reused whenever the icon is
        /// re-added; its description is fixed from the biome seen at that moment.
        /// </summary>
        private static readonly Dictionary<int, PerkEffect> _proto = new Dictionary<int, PerkEffect>();
        /// <summary>
        /// Perk numbers whose icon has been added to the local player's SEMan, used to decide what
        /// to remove.
        /// </summary>
        private static readonly HashSet<int> _gosterilen = new HashSet<int>();
        /// <summary>
        /// Set after the first icon failure so only one warning is logged.
        /// </summary>
        private static bool _ikonUyari;

        // Durum bölmesinde gösterilen ustalık simgesi; ipucu olarak açıklamasını verir.
        public class PerkEffect : StatusEffect
        {
            /// <summary>
            /// Tooltip text, filled from Mastery.PerkDesc when the prototype is built.
            /// </summary>
            public string Desc = "";
            public override string GetTooltipString() { return Desc; }
            public override string GetIconText() { return ""; }
        }

        // Simge durum etkisinin kimliği.
        private static int IkonHash(int perk)
        {
            // The same "CookingQTE_Perk_" + perk string becomes the prototype's name, so this hash
            // is used to check for and remove the added effect.
            return StringExtensionMethods.GetStableHashCode("CookingQTE_Perk_" + perk);
        }

        // Aktif ustalık etkileri yerel oyuncunun durum penceresine girer, etkisi düşenler çıkarılır
        private static void IkonlariGuncelle(Player pl)
        {
            try
            {
                SEMan man = pl.GetSEMan();
                if (man == null) return;
                // Icons are on when the setting is missing or true; when off, the add loop stops
                // at once and every shown icon is removed below.
                bool acik = (Plugin.ShowPerkIcons == null || Plugin.ShowPerkIcons.Value);

                foreach (KeyValuePair<int, Biome> kv in _aktifBiyom)
                {
                    int perk = kv.Key;
                    if (!acik) break;
                    // A perk is added when it was never recorded or its effect is no longer on the
                    // SEMan; icons already present are skipped.
                    if (!_gosterilen.Contains(perk) || !man.HaveStatusEffect(IkonHash(perk)))
                    {
                        PerkEffect pe;
                        if (!_proto.TryGetValue(perk, out pe) || pe == null)
                        {
                            pe = ScriptableObject.CreateInstance<PerkEffect>();
                            pe.name = "CookingQTE_Perk_" + perk;
                            pe.m_name = Mastery.PerkName((Perk)perk);
                            pe.m_icon = Mastery.PerkSprite((Perk)perk);
                            pe.Desc = Mastery.PerkDesc((Perk)perk, kv.Value);
                            pe.m_tooltip = pe.Desc;
                            pe.m_ttl = 0f;
                            _proto[perk] = pe;
                        }
                        man.AddStatusEffect(pe, false, 0);
                        // Once recorded, later passes only re-add the perk if the SEMan no longer
                        // has its hash.
                        _gosterilen.Add(perk);
                    }
                }
                // Removals are collected first because _gosterilen cannot change while it is being
                // enumerated.
                List<int> dur = null;
                foreach (int perk in _gosterilen)
                    if (!acik || !_aktifBiyom.ContainsKey(perk))
                        (dur ?? (dur = new List<int>())).Add(perk);
                if (dur != null)
                    foreach (int perk in dur)
                    {
                        man.RemoveStatusEffect(IkonHash(perk), true);
                        _gosterilen.Remove(perk);
                    }
            }
            catch (Exception ex)
            {
                // Any exception aborts the pass, and only the first is logged.
                if (!_ikonUyari)
                {
                    _ikonUyari = true;
                    Jotunn.Logger.LogWarning("[ChefsKiss] Etki simgesi eklenemedi: " + ex.Message);
                }
            }
        }

        // Aktif ustalıkları her güncellemede toplar; simgeleri ve duyuruları
        // yeniler, ıslaklık etkisini belli aralıklarla düzenler.
        private static void OyuncuGuncellemesiSonra(Player __instance)
        {
            // Other Player instances return immediately.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                // Built as comma-terminated perk numbers, e.g. "3,7,", in the order biomes and
                // tiers are visited.
                string aktif = "";
                _aktifBiyom.Clear();
                foreach (Biome b in Mastery.Tracked)
                {
                    int s = Mastery.TierCount(b);
                    // Tiers from 2 up to the biome's TierCount are checked; each needs a chosen
                    // perk, an unlocked tier and at least MinYemek foods from that biome.
                    for (int t = 2; t <= s; t++)
                    {
                        Perk p = Mastery.Chosen(b, t);
                        if (p == Perk.None || !Mastery.Unlocked(b, t)) continue;
                        if (FoodCount(b) >= MinYemek)
                        {
                            aktif += ((int)p) + ",";
                            // If one perk is active from two biomes, the later biome overwrites
                            // the entry and the number is appended twice.
                            _aktifBiyom[(int)p] = b;
                        }
                    }
                }
                IkonlariGuncelle(__instance);
                // Messages go out only when the list changes: previous "3," and current "3,7,"
                // give one activation message for 7 and none for 3.
                if (aktif != _sonAktif)
                {
                    string eski = _sonAktif;
                    _sonAktif = aktif;
                    // The trailing empty piece from Split is skipped by the Length check.
                    foreach (string e in aktif.Split(','))
                    {
                        int pn;
                        if (e.Length > 0 && eski.Contains(e + ",") == false && int.TryParse(e, out pn))
                            __instance.Message(MessageHud.MessageType.TopLeft,
                                L.T("masteryeffects.mastery_active", Mastery.PerkName((Perk)pn)));
                    }
                    // Numbers present before but missing now get a deactivation message.
                    foreach (string e in eski.Split(','))
                    {
                        int pn;
                        if (e.Length > 0 && aktif.Contains(e + ",") == false && int.TryParse(e, out pn))
                            __instance.Message(MessageHud.MessageType.TopLeft,
                                L.T("masteryeffects.mastery_inactive", Mastery.PerkName((Perk)pn)));
                    }
                }
                // _yasSonraki starts at 0, so the first update runs YasAdim, then at most once per
                // YasSure.
                if (Time.time >= _yasSonraki)
                {
                    _yasSonraki = Time.time + YasSure;
                    YasAdim(__instance);
                }
            }
            catch (Exception ex)
            {
                if (!_yasUyari)
                {
                    _yasUyari = true;
                    Jotunn.Logger.LogWarning("[ChefsKiss] Ustalık güncellemesi: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Time at which YasAdim next runs.
        /// </summary>
        private static float _yasSonraki;
        /// <summary>
        /// Once-only warning flag shared by update failures.
        /// </summary>
        private static bool _yasUyari;
        /// <summary>
        /// GetStatusEffect overload found on first use, taking either an int or a string.
        /// </summary>
        private static MethodInfo _seBul;

        /// <summary>
        /// Per status-effect instance, original values of the adjusted fields, captured the first
        /// time the instance is seen and used as the base for every later write.
        /// </summary>
        private static readonly Dictionary<StatusEffect, Dictionary<string, float>> _yasEtki
            = new Dictionary<StatusEffect, Dictionary<string, float>>();

        // Durum etkisini oyun sürümüne göre kimlik ya da adla bulur.
        private static StatusEffect SeBul(SEMan man, string ad)
        {
            if (_seBul == null)
            {
                // The int overload is tried first; if neither exists, null is returned and the
                // search repeats on the next call.
                _seBul = AccessTools.Method(typeof(SEMan), "GetStatusEffect", new[] { typeof(int) });
                if (_seBul == null)
                    _seBul = AccessTools.Method(typeof(SEMan), "GetStatusEffect", new[] { typeof(string) });
                if (_seBul == null) return null;
            }
            // The argument fits the overload found: the name's stable hash for int, the name
            // itself for string.
            object arac = _seBul.GetParameters()[0].ParameterType == typeof(int)
                ? (object)StringExtensionMethods.GetStableHashCode(ad)
                : ad;
            return _seBul.Invoke(man, new[] { arac }) as StatusEffect;
        }

        private static void YasAdim(Player p)
        {
            SEMan man = p.GetSEMan();
            if (man == null) return;
            // Only the Wet effect is handled, with the WetHalf perk and fields whose names contain
            // "RegenMultiplier".
            YasQuart(man, "Wet", Perk.WetHalf, new[] { "RegenMultiplier" }, Mastery.PerkName(Perk.WetHalf));
        }

        // Etkinin ceza alanlarını özgün değerleriyle saklar; ustalık aktifken
        // cezayı yarıya indirir, değilken özgün değeri geri yazar.
        private static void YasQuart(SEMan man, string seAdi, Perk perk, string[] kaliplar,
                                     string yetenekAdi)
        {
            // The effect is looked up on each pass; if the player doesn't have it, nothing is read
            // or written.
            StatusEffect se = SeBul(man, seAdi);
            if (se == null) return;
            bool ac = Active(perk);
            Dictionary<string, float> ad;
            // On first sight of this instance, every float field whose name contains any pattern,
            // ignoring case, is recorded with its current value.
            if (!_yasEtki.TryGetValue(se, out ad))
            {
                ad = new Dictionary<string, float>();
                foreach (FieldInfo f in se.GetType()
                    .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType != typeof(float)) continue;
                    foreach (string k in kaliplar)
                        if (f.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ad[f.Name] = (float)f.GetValue(se);
                            break;
                        }
                }
                // Cleared once it holds more than eight instances, so it never exceeds nine;
                // cleared instances are read again on their next pass.
                if (_yasEtki.Count > 8) _yasEtki.Clear();
                _yasEtki[se] = ad;
                // HashSet.Add returns false for names already recorded, so each effect name warns
                // once.
                if (ad.Count == 0 && _yasUyari2.Add(seAdi))
                    Jotunn.Logger.LogWarning("[ChefsKiss] " + seAdi + " etkisinde ceza alanı bulunamadı: '"
                                             + yetenekAdi + "' çalışmayacak");
            }
            foreach (KeyValuePair<string, float> x in ad)
            {
                // Looked up by name on the instance's runtime type on every pass.
                FieldInfo alan = se.GetType().GetField(x.Key,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (alan == null) continue;
                float deger = x.Value;
                // Only values below 1 are changed, always from the stored original, so passes
                // don't compound: 0.6 becomes 1 - 0.4 * 0.5 = 0.8, and 0.6 is written back once
                // the perk turns off.
                if (ac && x.Value < 1f)
                    deger = 1f - (1f - x.Value) * 0.5f;
                // Written only when the current value differs.
                if (!Mathf.Approximately((float)alan.GetValue(se), deger))
                    alan.SetValue(se, deger);
            }
        }

        /// <summary>
        /// Effect names already warned about for having no matching fields.
        /// </summary>
        private static readonly HashSet<string> _yasUyari2 = new HashSet<string>();
    }
}
