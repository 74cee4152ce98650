/*
 * Feast recipes are built on top of the cooking minigame here, and the code also grants rewards
 * for feasts made with a Chef's Kiss. Step helpers decide which recipes count as feasts and which
 * minigame each ingredient step uses, and they refund half the ingredients when a feast fails. A
 * Chef's Kiss feast adds a pending counter to the local player's custom data. The Feast.Start
 * patch spends that counter when the player places a matching feast, adding one portion and
 * marking its ZDO. Eating from a marked feast calls ApplyBonus, which adds a timed SE_Stats
 * effect. For the swamp and mistland feasts, ApplyBonus also sets _bonusKind and _bonusUntil,
 * which TickDemister reads on repeated calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Feast (ziyafet) modu — ziyafet tariflerinin malzeme adımları, yanlış ziyafette yarım iade,
    /// Chef's Kiss ile kurulan ziyafete +1 porsiyon ve yenildiğinde süreli bonus.
    /// </summary>
    public static class FeastMode
    {
        public const int GoodCapMistakes = 3;
        public const int FailMistakes = 4;

        public const float MistakeBelow = 0.5f;

        /// <summary>Chef's Kiss ile üretilip henüz kurulmamış ziyafet sayaçlarının anahtar öneki.</summary>
        private const string KeyPending = "CookingQTE_feastkiss_";

        /// <summary>Bu feast, QTE ziyafetiyle açıldıysa bonus verilir (1).</summary>
        internal const string KeyKiss = "CookingQTE_kiss";

        /// <summary>Mistlands bonusunda Demister alanının çarpanı.</summary>
        public const float DemisterBoost = 1.5f;

        // Ziyafet bonusları — sadece bu feast açıldığında verilir (Chef's Kiss'e özel).
        private static float _bonusUntil;
        /// <summary>
        /// Throttle time for TickDemister, so its work runs at most once every 0.5 seconds however
        /// often it is called.
        /// </summary>
        private static float _nextDemist;
        /// <summary>
        /// The Demister force field that is currently enlarged, with its endRange value from before
        /// the boost, so RestoreField can write that value back.
        /// </summary>
        private static Component _boostedField;
        private static float _boostedOrig;
        /// <summary>
        /// PropertyInfo cached from the type of the first force field found, so the property is
        /// looked up only once.
        /// </summary>
        private static PropertyInfo _endRange;

        private const string AntiStingItem = "MeadBugRepellent";
        private const string FireResistItem = "BarleyWine";

        /// <summary>
        /// Rows match by substring on lowercased prefab names, and the first matching row wins, so
        /// their order matters; "thistle" appears under two feasts and takes the mechanic of
        /// whichever feast name matches.
        /// </summary>
        private class Override { public string Feast; public string Ingredient; public MechanicType Mechanic; }
        private static readonly Override[] Overrides = new[]
        {
            new Override { Feast = "meadow",     Ingredient = "deer",       Mechanic = MechanicType.FeastArrange },
            new Override { Feast = "meadow",     Ingredient = "dandelion",  Mechanic = MechanicType.Conveyor },
            new Override { Feast = "blackforest", Ingredient = "deerstew",  Mechanic = MechanicType.Reheat },
            new Override { Feast = "blackforest", Ingredient = "thistle",   Mechanic = MechanicType.Conveyor },
            new Override { Feast = "blackforest", Ingredient = "jam",       Mechanic = MechanicType.FeastPour },
            new Override { Feast = "swamp",      Ingredient = "sausage",    Mechanic = MechanicType.FeastArrange },
            new Override { Feast = "swamp",      Ingredient = "bloodbag",   Mechanic = MechanicType.Squeeze },
            new Override { Feast = "swamp",      Ingredient = "turnipstew", Mechanic = MechanicType.FeastPour },
            new Override { Feast = "ocean",      Ingredient = "fish",       Mechanic = MechanicType.FeastArrange },
            new Override { Feast = "ocean",      Ingredient = "thistle",    Mechanic = MechanicType.Conveyor },
            new Override { Feast = "ocean",      Ingredient = "serpent",    Mechanic = MechanicType.Chop },
            new Override { Feast = "mountain",   Ingredient = "skewer",     Mechanic = MechanicType.FeastArrange },
            new Override { Feast = "mountain",   Ingredient = "onionsoup",  Mechanic = MechanicType.FeastPour },
            new Override { Feast = "mountain",   Ingredient = "carrot",     Mechanic = MechanicType.Chop },
            new Override { Feast = "plain",      Ingredient = "bread",      Mechanic = MechanicType.FeastArrange },
            new Override { Feast = "plain",      Ingredient = "loxpie",     Mechanic = MechanicType.Reheat },
            new Override { Feast = "plain",      Ingredient = "cloudberr",  Mechanic = MechanicType.Squeeze },
            new Override { Feast = "mistland",     Ingredient = "misthare",       Mechanic = MechanicType.Reheat },
            new Override { Feast = "mistland",     Ingredient = "cookedbugmeat",  Mechanic = MechanicType.Chop },
            new Override { Feast = "mistland",     Ingredient = "porridge",       Mechanic = MechanicType.FeastPour },
        };

        /// <summary>
        /// The mode is on if the config entry is true or the Feast perk is unlocked, so a missing
        /// config entry still lets the perk enable it.
        /// </summary>
        public static bool Enabled => (Plugin.FeastEnabled != null && Plugin.FeastEnabled.Value)
            || GeneralMastery.Unlocked(GeneralPerk.Feast);
        /// <summary>
        /// When the config entries are not bound, the defaults are 4 rounds and a 300-second bonus.
        /// </summary>
        public static int Rounds => Plugin.FeastRounds != null ? Plugin.FeastRounds.Value : 4;
        public static float BonusTime => Plugin.FeastBonusTime != null ? Plugin.FeastBonusTime.Value : 300f;

        /// <summary>Ashlands & DeepNorth ziyafetleri kapsam dışıdır.</summary>
        public static bool InScope(Recipe r)
        {
            // A null recipe or item counts as out of scope. The check is a substring test on the
            // lowercased prefab name.
            if (r == null || r.m_item == null) return false;
            string p = r.m_item.gameObject.name.ToLowerInvariant();
            return !p.Contains("ashland") && !p.Contains("deepnorth");
        }

        public static bool IsFeastRecipe(Recipe r)
        {
            // The prefix test is case-sensitive. Names starting with "Feaster" are excluded
            // because IsTray treats them as trays, not feasts.
            if (r == null || r.m_item == null) return false;
            string n = r.m_item.gameObject.name;
            return n.StartsWith("Feast") && !n.StartsWith("Feaster");
        }

        /// <summary>
        /// Kazan adımı olan yiyecek malzemesi ısıtma (Reheat) adımına çevrilir;
        /// yiyecek olmayan kazan malzemesi için false.
        /// </summary>
        public static bool Prepare(CauldronStepDef def)
        {
            // Prepare may change def.Mechanic. A true result means the step can be used in feast
            // mode.
            if (def == null || def.Ingredient == null) return false;
            // A step whose mechanic is not Cauldron is kept as it is and accepted.
            if (CauldronRecipes.GetMechanic(def) != MechanicType.Cauldron) return true;
            var shared = def.Ingredient.m_itemData.m_shared;
            // An item with no food and no stamina value can't be reheated, so the step is
            // rejected.
            if (shared.m_food <= 0f && shared.m_foodStamina <= 0f) return false;
            def.Mechanic = MechanicType.Reheat;
            return true;
        }

        /// <summary>
        /// Feast × malzeme çakışmasına göre oyunu geçersiz kılar (Plain + LoxPie = ısıtma).
        /// </summary>
        public static void ApplyOverride(Recipe recipe, CauldronStepDef def)
        {
            // Any null input leaves def unchanged.
            if (recipe == null || recipe.m_item == null || def == null || def.Ingredient == null) return;
            string feast = recipe.m_item.gameObject.name.ToLowerInvariant();
            string ing = def.Ingredient.gameObject.name.ToLowerInvariant();
            // Only the first matching row is applied. For example, a feast whose name contains
            // "plain" and an ingredient containing "loxpie" set the mechanic to Reheat. With no
            // match, the mechanic is left as it was.
            foreach (Override o in Overrides)
                if (feast.Contains(o.Feast) && ing.Contains(o.Ingredient)) { def.Mechanic = o.Mechanic; return; }
        }

        public static bool IsTray(ItemDrop item)
            => item != null && item.gameObject.name.StartsWith("Feaster");

        /// <summary>
        /// Baharat/çeşni/ot (spice/seasoning/herb) malzemesiyse true. Tepsi asla sayılmaz.
        /// </summary>
        public static bool IsHerbBlend(ItemDrop item)
        {
            // A tray is never counted as a herb blend, even if its name contains one of the
            // keywords.
            if (item == null || IsTray(item)) return false;
            string n = item.gameObject.name.ToLowerInvariant();
            return n.Contains("spice") || n.Contains("seasoning") || n.Contains("herb");
        }

        /// <summary>Yanlış feast: harcanan ham malzemelerin yarısını (yukarı yuvarlanmış) iade eder.</summary>
        public static void GiveHalfBack(Player player, Recipe recipe)
        {
            // Nothing is refunded when Easy.NoCost is set, because in that mode the ingredients
            // were never spent.
            if (player == null || recipe == null || Easy.NoCost) return;
            int given = 0;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                // Half of the quality-1 amount, rounded up: 5 gives 3, 1 gives 1, and 0 gives 0,
                // which the next line skips.
                int half = (req.GetAmount(1) + 1) / 2;
                if (half <= 0) continue;
                given += half;
                // If AddItem returns null, the items did not fit. They are then spawned one by one
                // just above the player, with a random offset of up to 0.3 so they don't stack at
                // one point.
                if (player.GetInventory().AddItem(req.m_resItem.gameObject.name, half, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true) == null)
                    for (int i = 0; i < half; i++)
                        ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(req.m_resItem.gameObject,
                            player.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity)
                            .GetComponent<ItemDrop>());
            }
            // The message reports the total number of items returned across all requirements,
            // counting both items placed in the inventory and items dropped on the ground.
            if (given > 0)
                player.Message(MessageHud.MessageType.TopLeft, L.T("feastmode.feast_failed_ingredients_refunded", given));
        }

        // --- Ziyafet bonusları (Chef's Kiss'e özel) ---

        /// <summary>Chef's Kiss ile üretilen ziyafet için bekleyen sayacı artırır.</summary>
        public static void AddPendingKiss(string feastItem)
        {
            // The counter is stored as a string in the player's custom data under KeyPending plus
            // the item name. With no local player, nothing is recorded.
            var data = Data();
            if (data == null) return;
            string key = KeyPending + feastItem;
            data.TryGetValue(key, out string v);
            // A missing or unparsable value counts as 0, so the first kiss stores "1" and a stored
            // "3" becomes "4".
            int.TryParse(v, out int c);
            data[key] = (c + 1).ToString();
        }

        private static bool TakePendingKiss(string pieceName)
        {
            var data = Data();
            if (data == null) return false;
            // The "_Material" suffix is removed from the placed piece's name, so it can be
            // compared with the item name used in AddPendingKiss.
            string kind = pieceName.Replace("_Material", "");
            // The loop runs over a copy, because the dictionary may be changed inside it.
            foreach (var kv in new List<KeyValuePair<string, string>>(data))
            {
                if (!kv.Key.StartsWith(KeyPending)) continue;
                string feast = kv.Key.Substring(KeyPending.Length);
                // A match is accepted in either direction, whichever name is a prefix of the
                // other.
                if (!kind.StartsWith(feast) && !feast.StartsWith(kind)) continue;
                int.TryParse(kv.Value, out int c);
                if (c <= 0) continue;
                // Only one pending kiss is spent for each call. A counter that reaches zero is
                // removed instead of being stored as "0".
                if (c == 1) data.Remove(kv.Key); else data[kv.Key] = (c - 1).ToString();
                return true;
            }
            return false;
        }

        private static Dictionary<string, string> Data()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            // m_customData is read by reflection. Any failure returns null, and callers then skip
            // their work.
            try { return Traverse.Create(p).Field("m_customData").GetValue<Dictionary<string, string>>(); } catch { return null; }
        }

        /// <summary>
        /// Builds a new effect on every call. A feast name that matches none of the biome branches
        /// returns before anything is added to the player.
        /// </summary>
        private static void ApplyBonus(Player p, string feast)
        {
            if (p == null) return;
            string f = feast.ToLowerInvariant();

            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "CookingQTE_FeastBonus";
            se.m_ttl = BonusTime;
            // The item icon replaces this default icon only when a prefab with the suffix-free
            // feast name exists and has an ItemDrop.
            se.m_icon = PixelArt.SkillWind; // varsayılan ikon
            // varsa ziyafetin kendi ikonu
            GameObject it = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(feast.Replace("_Material", "")) : null;
            if (it != null && it.GetComponent<ItemDrop>() != null)
                se.m_icon = UIFactory.GetItemIcon(it.GetComponent<ItemDrop>());

            string desc;
            // The branches run in the same order as in DescOf, so the tooltip matches the effect
            // that was set up.
            if (f.Contains("ocean"))
            {
                // SetField parses "SailingPower" into whatever enum type the m_attributes field
                // has. Nothing is set if that field is missing.
                SetField(se, "m_attributes", "SailingPower");
                desc = L.T("feastmode.tailwind");
            }
            else if (f.Contains("meadow"))
            {
                // These values are added as modifiers to the stamina used for running and jumping.
                se.m_runStaminaDrainModifier = -0.2f;
                se.m_jumpStaminaUseModifier = -0.2f;
                desc = DescOf(f);
            }
            else if (f.Contains("blackforest"))
            {
                // The damage bonus of 0.3 applies only to the chop and pickaxe damage types.
                SetPercentDamage(se, 0.3f, "m_chop", "m_pickaxe");
                desc = DescOf(f);
            }
            else if (f.Contains("swamp"))
            {
                // Wet etkisi bonus süresince TickDemister'da kaldırılır
                desc = DescOf(f);
            }
            else if (f.Contains("mountain"))
            {
                // hız + stamina yenilenmesi
                se.m_speedModifier = 0.05f;
                // A multiplier of 1.10 on stamina regeneration.
                se.m_staminaRegenMultiplier = 1.10f;
                desc = DescOf(f);
            }
            else if (f.Contains("plain"))
            {
                // ateş direnci + saldırgan böceklerden koruma — ikisi de oyunun kendi etkilerinden kopyalanır
                CopyFireResist(se);
                // Both copies write into the same effect. The fire copy replaces m_mods, and the
                // anti-sting copy sets only fields that start with m_pheromone, so neither
                // overwrites the other.
                CopyAntiSting(se);
                desc = DescOf(f);
            }
            else if (f.Contains("mistland"))
            {
                // Demister alanı bonus süresince TickDemister'da büyütülür
                desc = DescOf(f);
            }
            else return;

            // Only the swamp and mistland bonuses need work after the effect is added, done in
            // TickDemister. The other bonuses rely entirely on the status effect, so _bonusUntil
            // is set to 0 for them.
            _bonusKind = f.Contains("mistland") ? "mistland" : (f.Contains("swamp") ? "swamp" : "");
            _bonusUntil = _bonusKind.Length > 0 ? Time.time + BonusTime : 0f;
            se.m_name = L.T("feastmode.feast_name", "Chef's Kiss");
            se.m_tooltip = desc;
            // An existing bonus is removed before the new one is added, so eating again restarts
            // the timer and switches the bonus kind instead of stacking.
            int code = "CookingQTE_FeastBonus".GetStableHashCode();
            if (p.GetSEMan().HaveStatusEffect(code)) p.GetSEMan().RemoveStatusEffect(code, true);
            p.GetSEMan().AddStatusEffect(se, true);
            // The duration is shown in rounded minutes; 300 seconds shows as 5.
            p.Message(MessageHud.MessageType.TopLeft, L.T("feastmode.feast_min", "Chef's Kiss", desc, Mathf.RoundToInt(BonusTime / 60f)));
        }

        /// <summary>Veri adından yerelleştirilmiş bonus açıklaması.</summary>
        internal static string BonusDesc(string feast)
        {
            // Returns null for an empty name, and also, through DescOf, for a name that matches no
            // biome.
            return string.IsNullOrEmpty(feast) ? null : DescOf(feast.ToLowerInvariant());
        }

        /// <summary>
        /// Expects a lowercased name. The first matching keyword decides the result.
        /// </summary>
        private static string DescOf(string n)
        {
            if (n.Contains("ocean")) return L.T("feastmode.tailwind");
            if (n.Contains("meadow")) return L.T("feastmode.running_jumping_stamina_cost");
            if (n.Contains("blackforest")) return L.T("feastmode.woodcutting_mining");
            if (n.Contains("swamp")) return L.T("feastmode.don_t_get_wet");
            if (n.Contains("mountain")) return L.T("feastmode.movement_speed_stamina_regeneration");
            if (n.Contains("plain")) return L.T("feastmode.fire_resistant_deathsquitos_won");
            if (n.Contains("mistland")) return L.T("feastmode.wisp_light_radius");
            return null;
        }

        /// <summary>HUD özet satırı: Chef's Kiss etkili olduğu süre boyunca.</summary>
        internal static string BonusLine(string desc)
            => "<color=#FFD24A>Chef's Kiss</color>: " + desc + " " + L.T("feastmode.min", Mathf.RoundToInt(BonusTime / 60f));

        /// <summary>
        /// Etkin bonus türü ("mistland", "swamp" veya boş). Mistlands bonusunda Demister balonunun
        /// kuvvet alanı bir kez büyütülür; balon değişince ya da bonus bitince eski değer geri yazılır.
        /// </summary>
        private static string _bonusKind = "";

        /// <summary>
        /// Other code must call this repeatedly. It keeps the swamp and mistland bonuses working
        /// for as long as both the timer and the status effect last.
        /// </summary>
        internal static void TickDemister()
        {
            if (Time.time < _nextDemist) return;
            // The next run is scheduled before any work starts, so a run that throws still waits
            // 0.5 seconds before trying again.
            _nextDemist = Time.time + 0.5f;
            try
            {
                Player p = Player.m_localPlayer;
                // The bonus counts as active only while _bonusUntil is in the future and the
                // status effect is still present. If the effect is removed early, the follow-up
                // work stops.
                bool active = p != null && _bonusUntil > Time.time && p.GetSEMan().HaveStatusEffect("CookingQTE_FeastBonus".GetStableHashCode());
                // Bataklık (swamp) ziyafetinde Wet etkisi her 0.5 sn'lik kontrolde varsa kaldırılır
                if (active && _bonusKind == "swamp")
                {
                    int wetCode = "Wet".GetStableHashCode();
                    // Wet is removed at each check, so it can come back for at most about half a
                    // second.
                    if (p.GetSEMan().HaveStatusEffect(wetCode)) p.GetSEMan().RemoveStatusEffect(wetCode, true);
                }
                Component f = active && _bonusKind == "mistland" ? LocalForceField(p) : null;
                // If the bonus ends or the player gets a different balloon, the old field gets its
                // original range back before anything else happens.
                if (_boostedField != null && _boostedField != f) RestoreField(); // balon değişti/söndü — aynı balonda tekrar büyütme
                // Returning here when the field is already boosted keeps the range from growing
                // again on every check, for example 10 to 15 to 22.5.
                if (f == null || f == _boostedField) return;
                if (_endRange == null) _endRange = f.GetType().GetProperty("endRange");
                if (_endRange == null) return;
                _boostedOrig = (float)_endRange.GetValue(f, null);
                // The range is multiplied by DemisterBoost; for example, an endRange of 10 becomes
                // 15.
                _endRange.SetValue(f, _boostedOrig * DemisterBoost, null);
                _boostedField = f;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu (sürekli): " + ex.Message);
                // Any error ends the follow-up work by clearing the timer.
                _bonusUntil = 0f;
            }
        }

        private static void RestoreField()
        {
            // Errors are swallowed because the boosted field may already have been destroyed. The
            // reference is cleared in either case, so the next check starts fresh.
            try { if (_boostedField != null && _endRange != null) _endRange.SetValue(_boostedField, _boostedOrig, null); }
            catch { }
            _boostedField = null;
        }

        /// <summary>Oyuncunun Demister balonundaki kuvvet alanı (ParticleSystemForceField).</summary>
        private static Component LocalForceField(Player p)
        {
            // Only the first SE_Demister found is examined. If it has no balloon yet, the result
            // is null, and TickDemister tries again on its next check.
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                if (!(se is SE_Demister)) continue;
                GameObject ball = Traverse.Create(se).Field("m_ballInstance").GetValue<GameObject>();
                if (ball == null) return null;
                var demister = ball.GetComponentInChildren<Demister>();
                // The field stored on the Demister component is used first. If it is missing, the
                // code searches the balloon's children for Unity's ParticleSystemForceField by
                // type name.
                Component ff = demister != null ? Traverse.Create(demister).Field("m_forceField").GetValue<Component>() : null;
                if (ff != null) return ff;
                foreach (Component c in ball.GetComponentsInChildren<Component>())
                    if (c != null && c.GetType().Name == "ParticleSystemForceField") return c;
                return null;
            }
            return null;
        }

        private static void SetPercentDamage(SE_Stats se, float pct, params string[] types)
        {
            try
            {
                // The field name is looked up exactly as the game spells it.
                FieldInfo fi = AccessTools.Field(typeof(SE_Stats), "m_percentigeDamageModifiers");
                if (fi == null) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu: yüzde hasar alanı yok"); return; }
                // If the field holds null, a new default instance of its type is created before
                // the damage values are set.
                object obj = fi.GetValue(se) ?? Activator.CreateInstance(fi.FieldType);
                foreach (string ft in types)
                {
                    FieldInfo x = AccessTools.Field(obj.GetType(), ft);
                    if (x != null) x.SetValue(obj, pct);
                }
                // The object is written back because, if the field's type is a value type,
                // GetValue returned a boxed copy, and only that copy was changed.
                fi.SetValue(se, obj);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu (yüzde hasar): " + ex.Message); }
        }

        /// <summary>Oyundaki bir item'ın tüketim efekti (SE_Stats) — kaynak kopyalama için.</summary>
        private static SE_Stats ConsumeEffectOf(string itemName)
        {
            // Returns null unless the item exists and its consume effect is an SE_Stats.
            if (ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(itemName);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect as SE_Stats : null;
        }

        /// <summary>Ateş direnci — BarleyWine tüketim etkisinden kopyalanır; yoksa Fire için Resistant.</summary>
        private static void CopyFireResist(SE_Stats se)
        {
            SE_Stats ss = ConsumeEffectOf(FireResistItem);
            if (ss != null && ss.m_mods != null && ss.m_mods.Count > 0)
            {
                // The mods go into a new list, so the feast effect does not share its list object
                // with the item's own effect.
                se.m_mods = new List<HitData.DamageModPair>(ss.m_mods);
                Log.Info("[ChefsKiss] Ziyafet bonusu: ateş direnci " + FireResistItem + " etkisinden kopyalandı");
                return;
            }
            Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu: " + FireResistItem + " etkisi bulunamadı, ateşe dayanıklı (yedek)");
            // Fallback used when the item's effect is missing or has no mods: a single Fire entry
            // set to Resistant.
            AddMod(se, "Fire");
        }

        /// <summary>Saldırgan böceklere karşı pheromon alanları — MeadBugRepellent tüketim etkisinden,
        /// bulunamazsa adında "sting" geçen ilk SE_Stats'tan kopyalanır.</summary>
        private static void CopyAntiSting(SE_Stats se)
        {
            try
            {
                if (ObjectDB.instance == null) return;
                SE_Stats ss = ConsumeEffectOf(AntiStingItem);
                // The fallback takes the first SE_Stats in ObjectDB whose lowercased name contains
                // "sting".
                if (ss == null) // adı değiştiyse "sting" geçen ilk SE_Stats
                {
                    foreach (StatusEffect s in ObjectDB.instance.m_StatusEffects)
                        if (s is SE_Stats x && (s.name ?? "").ToLowerInvariant().Contains("sting")) { ss = x; break; }
                }
                if (ss == null) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu: Anti-Sting etkisi oyunda bulunamadı"); return; }
                // m_pheromone ile başlayan tüm alanlar
                foreach (FieldInfo f in AccessTools.GetDeclaredFields(typeof(SE_Stats)))
                    if (f.Name.StartsWith("m_pheromone")) f.SetValue(se, f.GetValue(ss));
                Log.Info("[ChefsKiss] Ziyafet bonusu: Anti-Sting etkisi kopyalandı (" + ss.name + ")");
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu (Anti-Sting): " + ex.Message); }
        }

        /// <summary>
        /// Replaces the whole m_mods list. Enum.Parse throws on an unknown name, and that error is
        /// logged without changing anything.
        /// </summary>
        private static void AddMod(SE_Stats se, string type)
        {
            try
            {
                var dt = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), type);
                se.m_mods = new List<HitData.DamageModPair>
                    { new HitData.DamageModPair { m_type = dt, m_modifier = HitData.DamageModifier.Resistant } };
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu (" + type + "): " + ex.Message); }
        }

        /// <summary>
        /// A missing field is skipped without notice. A bad enum name is logged.
        /// </summary>
        private static void SetField(object o, string field, string enumName)
        {
            try
            {
                FieldInfo fi = AccessTools.Field(o.GetType(), field);
                if (fi == null) return;
                fi.SetValue(o, Enum.Parse(fi.FieldType, enumName));
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] " + field + " yazılamadı: " + ex.Message); }
        }

        // Oyuncunun kurduğu yeni ziyafet: önce FeastCarry, yoksa bekleyen Chef's Kiss ile +1 porsiyon ve işaret.
        [HarmonyPatch(typeof(Feast), "Start")]
        private static class FeastStartPatch
        {
            /// <summary>
            /// Only the owner of the ZDO acts, so one client writes the portion count and the mark.
            /// </summary>
            private static void Postfix(Feast __instance)
            {
                try
                {
                    ZNetView nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    ZDO zdo = nview.GetZDO();
                    // Both checks stop a feast that already has a stored portion value or a Chef's
                    // Kiss mark from being processed again when Start runs a second time, for
                    // example after a reload.
                    if (zdo.GetInt(ZDOVars.s_value, -1) != -1) return;
                    if (zdo.GetInt(KeyKiss, 0) != 0) return;
                    // sadece oyuncunun kendi kurduğu ziyafet (Creator)
                    var piece = __instance.GetComponent<Piece>();
                    // Only a feast placed by the local player can spend that player's pending
                    // kisses.
                    if (piece == null || !piece.IsCreator()) return;
                    // If FeastCarry handles the feast, only the visual is refreshed, and no
                    // pending kiss is spent.
                    if (FeastCarry.TryApply(__instance, zdo))
                    {
                        Traverse.Create(__instance).Method("UpdateVisual").GetValue();
                        return;
                    }
                    if (!TakePendingKiss(Studio.PrefabName(__instance.gameObject))) return;
                    int ea = Traverse.Create(__instance).Field("m_eatStacks").GetValue<int>();
                    // One portion is added on top of the prefab's m_eatStacks; for example, 10
                    // becomes 11. The same value is also stored under CookingQTE_feastn and passed
                    // to FeastCarry.ApplyMax.
                    zdo.Set(ZDOVars.s_value, ea + 1, false);
                    zdo.Set("CookingQTE_feastn", ea + 1);
                    zdo.Set(KeyKiss, 1);                        // sadece Chef's Kiss bonusu
                    FeastCarry.ApplyMax(__instance, ea + 1);
                    Traverse.Create(__instance).Method("UpdateVisual").GetValue();
                    Log.Info("[ChefsKiss] Chef's Kiss ziyafeti kondu: porsiyon " + (ea + 1));
                }
                catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet porsiyonu eklenemedi: " + ex.Message); }
            }
        }

        // Chef's Kiss ziyafetinden yenildiğinde bonus verilir.
        [HarmonyPatch(typeof(Feast), "RPC_EatConfirmation")]
        private static class FeastEatPatch
        {
            /// <summary>
            /// Runs before the game handles the eat confirmation. It applies the bonus to the local
            /// player only when the feast's ZDO carries the KeyKiss mark.
            /// </summary>
            private static void Prefix(Feast __instance)
            {
                try
                {
                    ZNetView nview = Traverse.Create(__instance).Field("m_nview").GetValue<ZNetView>();
                    if (nview == null || !nview.IsValid() || nview.GetZDO().GetInt(KeyKiss, 0) == 0) return;
                    ApplyBonus(Player.m_localPlayer, Studio.PrefabName(__instance.gameObject));
                }
                catch (Exception ex) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet bonusu verilemedi: " + ex.Message); }
            }
        }
    }
}
