/*
 * Tracks per-biome cooking mastery for the local player. OnCooked raises a biome's counter on each
 * perfect cook in a tracked biome. Need turns a tier into a required count from the built-in table
 * or the MasteryNeed config, and Unlocked compares the two. Each biome's Tree lists tiers of perk
 * options: Choose stores one pick per tier, Chosen checks it against the tree, and Has combines
 * unlock and choice so effect hooks need a single call. Counters and choices are strings in the
 * player's m_customData, reached through reflection, with an in-memory dictionary when that fails.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CookingQTE
{
    // Ustalık sistemi. Her biyomun "imza" yemeği: kusursuz (perfect) pişirme o biyomun
    // sayacını artırır. Eşiklerde tier seçeneklerinden biri seçilir.
    // Sayaçlar ve seçimler oyuncu karakter verisinde tutulur.
    internal static class Mastery
    {
        // --- Ustalık ağacı ---
        public static string Reward1Name { get { return L.T("mastery.hearth_sage"); } }
        public static string Reward2Name { get { return L.T("mastery.thrifty"); } }

        /// <summary>
        /// Maps a biome to its tier list, where the outer index is the tier minus one and each
        /// inner array holds that tier's options. Any biome outside the six named cases, including
        /// Kul and DerinKuzey, gets BasicTree. Unlocked rejects those untracked biomes anyway.
        /// </summary>
        public static Perk[][] Tree(Biome b)
        {
            switch (b)
            {
                case Biome.Cayir: return CayirTree;
                case Biome.KaraOrman: return KaraOrmanTree;
                case Biome.Bataklik: return BataklikTree;
                case Biome.Dag: return DagTree;
                case Biome.Ova: return OvaTree;
                case Biome.Sisli: return SisliTree;
                default: return BasicTree;
            }
        }
        /// <summary>
        /// Tiers are 1-based, so valid tiers run from 1 to this length: three for five of the
        /// tracked biomes, two for Sisli, and one for BasicTree.
        /// </summary>
        public static int TierCount(Biome b) { return Tree(b).Length; }
        public static Perk[] Options(Biome b, int tier)
        {
            Perk[][] t = Tree(b);
            // Out-of-range tiers, including 0, yield null rather than throwing, so callers must
            // check the result before indexing it.
            return (tier >= 1 && tier <= t.Length) ? t[tier - 1] : null;
        }
        public static int TierOf(Biome b, Perk p)
        {
            Perk[][] t = Tree(b);
            // Returns the 1-based tier of the first row that contains p, or 0 when p is not in
            // this biome's tree. FireKeeper and Thrifty sit in row one of every tree, so they
            // always map to tier 1.
            for (int i = 0; i < t.Length; i++) if (Array.IndexOf(t[i], p) >= 0) return i + 1;
            return 0;
        }
        // Tier için gereken pişirme sayısı; config biyom başına "10/20/30/40/50" satırlarıyla
        // (boşluk, ';' ya da ',' ile ayrılmış) override edilebilir.
        public const string DefaultNeedText = "10/20/30/40/50 12/22/32/42/52 14/24/34/44/54 16/26/36/46/56 18/28/38/48/58 20/30/40/50/60";

        public static int Need(Biome b, int level)
        {
            // The biome's position in Tracked picks both the DefaultNeed row and the config row,
            // so reordering Tracked shifts every threshold. Untracked biomes and levels below 1
            // get the large sentinel 9999.
            int idx = Array.IndexOf(Tracked, b);
            if (idx < 0 || level < 1) return 9999;
            int defLen = DefaultNeed.GetLength(1);
            // Levels inside the five-column table read it directly. Beyond that, the last value
            // grows by 10 per level. For example, Bataklik (row 2) at level 7 gives 54 + 2·10 =
            // 74.
            int v = level <= defLen
                ? DefaultNeed[idx, level - 1]
                : DefaultNeed[idx, defLen - 1] + (level - defLen) * 10;
            string cfg = Plugin.MasteryNeed != null ? Plugin.MasteryNeed.Value : null;
            if (!string.IsNullOrEmpty(cfg))
            {
                // Rows are separated by spaces, semicolons or commas, and each row splits on '/'
                // into per-level counts. For example, with "5/10 8/16", KaraOrman (row 1) at level
                // 2 becomes 16.
                string[] rows = cfg.Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (idx < rows.Length)
                {
                    string[] cols = rows[idx].Split('/');
                    int c;
                    // Only the cell for this level is overridden, and only when it parses to a
                    // positive integer. A short row or a blank or non-numeric cell keeps the
                    // default, so partial configs work.
                    if (cols.Length > level - 1 && int.TryParse(cols[level - 1].Trim(), out c) && c > 0) v = c;
                }
            }
            return v;
        }

        /// <summary>
        /// A missing config entry counts as enabled. Turning mastery off makes IsTracked false,
        /// which stops counting in OnCooked and fails every Unlocked check.
        /// </summary>
        public static bool Enabled { get { return Plugin.MasteryOn == null || Plugin.MasteryOn.Value; } }

        public static bool IsTracked(Biome b) { return Enabled && Array.IndexOf(Tracked, b) >= 0; }

        // Biyomun imza malzemesi (takip edilmeyen biyomlarda yok)
        public static string SignatureItem(Biome b)
        {
            switch (b)
            {
                case Biome.Cayir: return "RawMeat";
                case Biome.KaraOrman: return "Carrot";
                case Biome.Bataklik: return "Bloodbag";
                case Biome.Dag: return "WolfMeat";
                case Biome.Ova: return "Barley";
                case Biome.Sisli: return "MushroomMagecap";
                default: return null;
            }
        }

        // Ustalık takibi olan biyomlar
        public static readonly Biome[] Tracked = new[]
        { Biome.Cayir, Biome.KaraOrman, Biome.Bataklik, Biome.Dag, Biome.Ova, Biome.Sisli };

        #region Ağaçlar
        /// <summary>
        /// Every tree's first row offers FireKeeper or Thrifty; the later rows hold biome-specific
        /// options.
        /// </summary>
        private static readonly Perk[][] CayirTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },         // Ödül 1/2
            new[] { Perk.Chop,  Perk.Pickaxe },               // Ödül 3/4
            new[] { Perk.RunStamina, Perk.JumpStamina },      // Ödül 5/6
        };
        private static readonly Perk[][] KaraOrmanTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },
            new[] { Perk.HealthRegen, Perk.BlockStamina },
            new[] { Perk.PoisonResist, Perk.WetHalf },
        };
        private static readonly Perk[][] BataklikTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },
            new[] { Perk.CarryWeight, Perk.JumpStamina },
            new[] { Perk.FrostResist },
        };
        private static readonly Perk[][] DagTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },
            new[] { Perk.Farming, Perk.Fishing },
            new[] { Perk.StaminaRegen, Perk.MoveSpeed },
        };
        private static readonly Perk[][] OvaTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },
            new[] { Perk.Taming, Perk.BuildStamina },
            new[] { Perk.EitrFlow, Perk.MistStep },
        };
        private static readonly Perk[][] SisliTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },
            new[] { Perk.SkillGain },
        };
        // İmza yemeği olmayan biyomlar
        private static readonly Perk[][] BasicTree = new[]
        {
            new[] { Perk.FireKeeper, Perk.Thrifty },
        };
        #endregion

        // Biyom×Tier'a gereken pişirme sayısı.
        private static readonly int[,] DefaultNeed = new[,]
        {
            { 10, 20, 30, 40, 50 },
            { 12, 22, 32, 42, 52 },
            { 14, 24, 34, 44, 54 },
            { 16, 26, 36, 46, 56 },
            { 18, 28, 38, 48, 58 },
            { 20, 30, 40, 50, 60 },
        };

        // Perk simgesi önbelleği
        private static readonly Dictionary<Perk, Sprite> _perkSprites = new Dictionary<Perk, Sprite>();

        public static bool Revealed(Biome b)
        {
            // Each biome other than Cayir is revealed by the boss key listed for it. Biomes not
            // named in the switch stay hidden unless TestOpen is on.
            if (TestOpen || b == Biome.Cayir) return true; // debug bayrağı / Çayır her zaman
            switch (b)
            {
                case Biome.KaraOrman: return BossKey("defeated_eikthyr");
                case Biome.Bataklik: return BossKey("defeated_gdking");
                case Biome.Dag: return BossKey("defeated_bonemass");
                case Biome.Ova: return BossKey("defeated_dragon");
                case Biome.Sisli: return BossKey("defeated_goblinking");
                case Biome.Kul: return BossKey("defeated_queen");
                case Biome.DerinKuzey: return BossKey("defeated_fader");
                default: return false;
            }
        }
        // Boss anahtarı ya global anahtardır ya da karaktere yerel benzersiz anahtardır;
        // ikisi birlikte okunur.
        private static bool BossKey(string key)
        {
            // A global world key is checked first; otherwise the player's own key is checked
            // through a reflected HaveUniqueKey(string) method.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            try
            {
                // The method lookup runs at most once per process. _haveUniqueTried is set before
                // GetMethod, so if the method is not found, _haveUnique stays null and later calls
                // return false without searching again.
                if (!_haveUniqueTried)
                {
                    _haveUniqueTried = true;
                    _haveUnique = typeof(Player).GetMethod("HaveUniqueKey", new Type[] { typeof(string) });
                }
                // Any exception from the reflection or from the invoked method is caught and read
                // as the key being absent.
                return _haveUnique != null && (bool)_haveUnique.Invoke(p, new object[] { key });
            }
            catch { return false; }
        }
        /// <summary>
        /// Cached result of the one-time reflection lookup; it stays null when the method was not
        /// found.
        /// </summary>
        private static System.Reflection.MethodInfo _haveUnique;
        private static bool _haveUniqueTried;
        // Debug: tüm kilitleri açar
        public static bool TestOpen { get { return Plugin.MasteryTestOpen != null && Plugin.MasteryTestOpen.Value; } }

        // Bu biyomda sayılan pişirme sayısı
        public static int Count(Biome b)
        {
            Dictionary<string, string> data = Data();
            string v;
            int n;
            // Counters are stored under KeyPrefix plus the biome's enum name. Missing data, a
            // missing entry or an unparsable value all read as 0.
            if (data == null || !data.TryGetValue(KeyPrefix + b, out v) || !int.TryParse(v, out n)) return 0;
            return n;
        }

        public static bool NoBurn(Biome b) { return Has(b, Perk.FireKeeper); }   // haricen çağıranlar için

        // Thrifty (Ödül 2): bu biyomda imza yemeği "Chef's Kiss" yapanlar için yarı malzeme
        public static bool HalfBack(Biome b) { return Has(b, Perk.Thrifty); }

        public static bool Unlocked(Biome b, int tier)
        {
            // Untracked biomes (or mastery switched off) and tiers outside 1..TierCount never
            // unlock. TestOpen only skips the count comparison below.
            if (!IsTracked(b) || tier < 1 || tier > TierCount(b)) return false;
            if (TestOpen) return true;
            // With default thresholds, Cayir tier 2 unlocks once Count reaches 20.
            return Count(b) >= Need(b, tier);
        }

        public static Perk Chosen(Biome b, int tier)
        {
            Dictionary<string, string> data = Data();
            string v;
            int n;
            // A choice is stored as the perk's integer value under ChoicePrefix + biome name + "_"
            // + tier.
            if (data != null && data.TryGetValue(ChoicePrefix + b + "_" + tier, out v) && int.TryParse(v, out n))
            {
                // A stored number that is not a Perk value, or a perk that is not an option for
                // this biome's tier, reads as None. Stale or hand-edited entries therefore never
                // activate a perk.
                if (!Enum.IsDefined(typeof(Perk), n)) return Perk.None;
                Perk p = (Perk)n;
                Perk[] opts = Options(b, tier);
                if (opts != null && Array.IndexOf(opts, p) >= 0) return p;
            }
            return Perk.None;
        }

        // Etki kancaları bunu okur: tier açık ve seçim kayıtlıysa perk aktiftir.
        public static bool Has(Biome b, Perk p)
        {
            int tier = TierOf(b, p);
            // A perk is active only when it is in this biome's tree, its tier is unlocked, and the
            // stored choice for that tier is this perk. Turning mastery off makes this false
            // through Unlocked.
            return tier > 0 && Unlocked(b, tier) && Chosen(b, tier) == p;
        }

        public static void Choose(Biome b, int tier, Perk perk)
        {
            Dictionary<string, string> data = Data();
            // Choices cannot be stored for a locked tier or without player data. The perk is not
            // matched against Options here, but Chosen ignores any perk that does not belong to
            // the tier.
            if (data == null || !Unlocked(b, tier)) return;
            if (perk == Perk.None) data.Remove(ChoicePrefix + b + "_" + tier); // değiştir/unut
            else data[ChoicePrefix + b + "_" + tier] = ((int)perk).ToString();
            // Effects are refreshed after every change so that active bonuses follow the new
            // choice.
            MasteryEffects.Refresh();
        }
        // Debug/destek: tüm Ustalık seçimlerini sıfırlar (sayaçlar KALIR).
        public static void ResetAll()
        {
            Dictionary<string, string> d = Data();
            if (d == null) return;
            List<string> rm = new List<string>();
            // Keys are collected first and removed in a second loop, because removing from a
            // Dictionary while enumerating its Keys throws. Counter keys do not start with
            // ChoicePrefix, so they survive.
            foreach (string k in d.Keys) if (k.StartsWith(ChoicePrefix)) rm.Add(k);
            foreach (string k in rm) d.Remove(k);
            MasteryEffects.Refresh();
        }

        #region Pişirme kancası (yalnız oyuncu pişirme akışı)
        // Yalnız kusursuz (perfect=true) pişirme sayılır.
        public static void OnCooked(Biome b, Sprite dishIcon = null, bool perfect = true)
        {
            // Imperfect cooks, untracked biomes and mastery switched off all leave the counter
            // unchanged.
            if (!IsTracked(b) || !perfect) return;
            Dictionary<string, string> data = Data();
            if (data == null) return;
            // The counter is rewritten as a string into the same dictionary that Count reads, so
            // the next Count call sees the new value.
            int count = Count(b) + 1;
            data[KeyPrefix + b] = count.ToString();
            Log.Info("[ChefsKiss] Ustalık: " + Biomes.Name(b) + " yemeği " + count);

            // TierCount bounds both loops, so Need values for levels beyond the tree's tiers are
            // never announced.
            int tiers = TierCount(b);
            // Eşiğe ulaşıldıysa yeni seçim duyurusu, değilse çeyrek ilerleme duyurusu
            for (int t = 1; t <= tiers; t++)
            {
                // Hitting a tier's threshold exactly announces that tier's options and skips the
                // progress check. Because the test is equality, each threshold is announced once,
                // when the counter reaches it.
                if (count == Need(b, t))
                {
                    Perk[] opts = Options(b, t);
                    // Only the first option's icon is shown. The second name is appended only when
                    // the tier has two options; Bataklik tier 3 and Sisli tier 2 have one.
                    ResultShowcase.ShowLater(AnnounceDelay, PerkSprite(opts[0]),
                        L.T("mastery.mastery_choose_new_skill", Biomes.Name(b), PerkName(opts[0]) + (opts.Length > 1 ? " / " + PerkName(opts[1]) : "")), ShowcaseTier.Mastery);
                    return;
                }
            }
            for (int t = 1; t <= tiers; t++)
            {
                int need = Need(b, t);
                // Every tier not yet reached is checked for the quarter marks ceil(need·k/4) with
                // k = 1..3, and the first match announces progress toward that tier. For example,
                // need 14 gives marks 4, 7 and 11. Cayir at count 15 skips tier 1 (need 10) and
                // matches 15 of 20 for tier 2.
                if (count >= need) continue;
                for (int k = 1; k <= 3; k++)
                    if (count == Mathf.CeilToInt(need * k / 4f))
                    {
                        ResultShowcase.ShowLater(AnnounceDelay, PerkSprite(Options(b, t)[0]),
                            L.T("mastery.skill", Biomes.Name(b), t, count, need), ShowcaseTier.Progress);
                        return;
                    }
            }
        }

        public static string PerkName(Perk p)
        {
            // Perks without a case, including None, get an empty name.
            switch (p)
            {
                case Perk.FireKeeper: return Reward1Name;
                case Perk.Thrifty: return Reward2Name;
                case Perk.Chop: return L.T("mastery.woodcutter");
                case Perk.Pickaxe: return L.T("mastery.miner");
                case Perk.RunStamina: return L.T("mastery.long_winded");
                case Perk.JumpStamina: return L.T("mastery.leap");
                case Perk.HealthRegen: return L.T("mastery.healing_sash");
                case Perk.BlockStamina: return L.T("mastery.shield_wall");
                case Perk.PoisonResist: return L.T("mastery.antidote");
                case Perk.WetHalf: return L.T("mastery.stay_dry");
                case Perk.CarryWeight: return L.T("mastery.packhorse");
                case Perk.FrostResist: return L.T("mastery.frost_hide");
                case Perk.CarryBig: return L.T("mastery.mountain_carrier");
                // Dağ
                case Perk.StaminaRegen: return L.T("mastery.deep_breath");
                case Perk.MoveSpeed: return L.T("mastery.light_step");
                case Perk.SwimStamina: return L.T("mastery.swimmer");
                // Ova
                case Perk.Taming: return L.T("mastery.animal_whisperer");
                case Perk.BuildStamina: return L.T("mastery.master_builder");
                case Perk.SkillGain: return L.T("mastery.quick_learner");
                case Perk.Farming: return L.T("mastery.farmer");
                case Perk.EitrFlow: return L.T("mastery.eitr_flow");
                case Perk.MistStep: return L.T("mastery.mist_step");
                case Perk.Fishing: return L.T("mastery.master_angler");
                default: return "";
            }
        }

        // Kazanım açıklaması: etki miktarıyla birlikte
        public static string PerkDesc(Perk p, Biome b)
        {
            string bio = Biomes.Name(b);
            // FireKeeper and Thrifty have standalone texts. Every other perk's text is followed by
            // the shared tail, with its amount taken from MasteryEffects.Pct or Num.
            if (p == Perk.FireKeeper) return L.T("mastery.dishes_don_t_burn", bio);
            if (p == Perk.Thrifty) return L.T("mastery.when_make_half_ingredients", bio, "Chef's Kiss");
            string tail = L.T("mastery.active_while_least_foods", bio);
            switch (p)
            {
                case Perk.Chop: return L.T("mastery.woodcutting_power", MasteryEffects.Pct(p)) + tail;
                case Perk.Pickaxe: return L.T("mastery.mining_power", MasteryEffects.Pct(p)) + tail;
                case Perk.RunStamina: return L.T("mastery.running_stamina_cost", MasteryEffects.Pct(p)) + tail;
                case Perk.JumpStamina: return L.T("mastery.jump_stamina_cost", MasteryEffects.Pct(p)) + tail;
                case Perk.HealthRegen: return L.T("mastery.health_regeneration", MasteryEffects.Pct(p)) + tail;
                case Perk.BlockStamina: return L.T("mastery.block_stamina_cost", MasteryEffects.Pct(p)) + tail;
                case Perk.PoisonResist: return L.T("mastery.resistant_poison_damage_like") + tail;
                case Perk.WetHalf: return L.T("mastery.wet_regeneration_penalty_halved") + tail;
                case Perk.CarryWeight: return L.T("mastery.carry_weight", MasteryEffects.Num(p)) + tail;
                case Perk.CarryBig: return L.T("mastery.carry_weight", MasteryEffects.Num(p)) + tail;
                case Perk.Taming: return L.T("mastery.animals_tame_faster_including") + tail;
                case Perk.BuildStamina: return L.T("mastery.building_stamina_cost_hammer", MasteryEffects.Pct(p)) + tail;
                case Perk.SkillGain: return L.T("mastery.skills_level_up_faster", MasteryEffects.Pct(p)) + tail;
                case Perk.Farming: return L.T("mastery.farming_skill", MasteryEffects.Num(p)) + tail;
                case Perk.Fishing: return L.T("mastery.fishing_skill", MasteryEffects.Num(p)) + tail;
                case Perk.StaminaRegen: return L.T("mastery.stamina_regeneration", MasteryEffects.Pct(p)) + tail;
                case Perk.MoveSpeed: return L.T("mastery.movement_speed", MasteryEffects.Pct(p)) + tail;
                case Perk.EitrFlow: return L.T("mastery.eitr_regeneration", MasteryEffects.Pct(p)) + tail;
                case Perk.MistStep: return L.T("mastery.jump_height", MasteryEffects.Pct(p)) + tail;
                case Perk.SwimStamina: return L.T("mastery.swimming_stamina_cost", MasteryEffects.Pct(p)) + tail;
                case Perk.FrostResist: return L.T("mastery.frost_resistant_immune_freezing") + tail;
            }
            // Perks without a case get an empty description.
            return "";
        }

        public static Sprite PerkSprite(Perk p)
        {
            // Found sprites are cached in _perkSprites, and entries are only written when
            // non-null. A lookup that fails early, such as before ObjectDB exists, is therefore
            // retried on later calls.
            if (p == Perk.FireKeeper || p == Perk.Thrifty)
            {
                Sprite cached;
                if (_perkSprites.TryGetValue(p, out cached) && cached != null) return cached;
                if (p == Perk.Thrifty)
                {
                    // Önce özel sandık parçasının simgesi
                    GameObject cp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_private") : null;
                    Piece cpc = cp != null ? cp.GetComponent<Piece>() : null;
                    if (cpc != null && cpc.m_icon != null) { _perkSprites[p] = cpc.m_icon; return cpc.m_icon; }
                }
                // Oyun eşyası simgeleri: FireKeeper için Coal/Torch, Thrifty için Coins/Amber
                string[] iconItems = p == Perk.FireKeeper
                    ? new[] { "Coal", "Torch" }
                    : new[] { "Coins", "Amber" };
                // The first listed item that yields an icon wins and is cached.
                foreach (string iname in iconItems)
                {
                    GameObject ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(iname) : null;
                    ItemDrop id = ip != null ? ip.GetComponent<ItemDrop>() : null;
                    if (id == null) continue;
                    Sprite s = UIFactory.GetItemIcon(id);
                    if (s != null) { _perkSprites[p] = s; return s; }
                }
                // Oyun setinden simge olmadı: kodla çizilmiş yedek
                if (p != Perk.FireKeeper) return PixelArt.SkillThrifty;
                // The drawn fallbacks are returned without caching, so the game icons are tried
                // again on the next call.
                return PixelArt.SkillFireKeeper;
            }
            // Taming: birleşik trofe simgesi
            if (p == Perk.Taming)
            {
                Sprite cached;
                if (_perkSprites.TryGetValue(p, out cached) && cached != null) return cached;
                // TamingIcon may return null. Null is not cached, so building the icon is retried
                // later.
                cached = TamingIcon();
                if (cached != null) _perkSprites[p] = cached;
                return cached;
            }
            Sprite sprite;
            if (_perkSprites.TryGetValue(p, out sprite) && sprite != null) return sprite;
            // GameIcons.ForPerk is tried first for every other perk, and a non-null result is
            // cached.
            sprite = GameIcons.ForPerk(p);
            if (sprite != null) { _perkSprites[p] = sprite; return sprite; }
            // Kodla çizilmiş yedek simgeler
            if (p == Perk.WetHalf) return PixelArt.SkillDrop;
            if (p == Perk.MoveSpeed) return PixelArt.SkillWind;
            if (p == Perk.SkillGain) return PixelArt.SkillBook;
            if (_perkSprites.TryGetValue(p, out sprite) && sprite != null) return sprite;
            string[] candidates;
            switch (p)
            {
                case Perk.Chop: candidates = new[] { "AxeBronze", "AxeStone", "AxeFlint" }; break;
                case Perk.Pickaxe: candidates = new[] { "PickaxeBronze", "PickaxeAntler", "PickaxeStone" }; break;
                case Perk.RunStamina: candidates = new[] { "MeadStaminaMinor", "MeadStaminaMedium" }; break;
                case Perk.JumpStamina: candidates = new[] { "CapeFeather", "CapeDeerHide" }; break;
                case Perk.HealthRegen: candidates = new[] { "MeadHealthMinor", "MeadHealthMedium" }; break;
                case Perk.BlockStamina: candidates = new[] { "ShieldWoodTower", "ShieldIronTower", "ShieldBanded" }; break;
                case Perk.PoisonResist: candidates = new[] { "MeadPoisonResist" }; break;
                case Perk.WetHalf: candidates = new[] { "CapeTrollHide", "CapeDeerHide", "Torch" }; break;
                case Perk.CarryWeight: candidates = new[] { "BeltStrength", "Backpack", "TrollHide" }; break;
                case Perk.BuildStamina: candidates = new[] { "Hammer", "Cultivator" }; break;
                case Perk.SkillGain: candidates = new[] { "MeadStaminaMedium", "Wishbone", "Bread" }; break;
                case Perk.Farming: candidates = new[] { "CarrotSeeds", "Carrot", "Turnip" }; break;
                case Perk.Fishing: candidates = new[] { "FishingRod", "Fish1", "FishRaw" }; break;
                case Perk.CarryBig: candidates = new[] { "BeltStrength", "Backpack", "TrollHide" }; break;
                case Perk.StaminaRegen: candidates = new[] { "MeadStaminaMedium", "MeadStaminaMinor" }; break;
                case Perk.MoveSpeed: candidates = new[] { "CapeLinen", "CapeDeerHide" }; break;
                case Perk.SwimStamina: candidates = new[] { "Fish1", "FishRaw" }; break;
                case Perk.FrostResist: candidates = new[] { "CapeWolf", "ArmorWolfChest", "MeadFrostResist" }; break;
                case Perk.EitrFlow: candidates = new[] { "MeadEitrMinor", "Sap", "MushroomMagecap" }; break;
                case Perk.MistStep: candidates = new[] { "TrophyHare", "CapeFeather" }; break;
                default: candidates = new string[0]; break;
            }
            // Candidates are tried in order and the first item with an icon is kept. Without
            // ObjectDB, or when no candidate yields an icon, the result is null and nothing is
            // cached, so callers can receive a null sprite.
            sprite = null;
            if (ObjectDB.instance != null)
                foreach (string name in candidates)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (item == null) continue;
                    sprite = UIFactory.GetItemIcon(item);
                    if (sprite != null) break;
                }
            if (sprite != null) _perkSprites[p] = sprite;
            return sprite;
        }

        // Taming simgesi: üç trofe simgesi tek simgede birleştirilir; olmazsa tek trofe
        private static Sprite TamingIcon()
        {
            Sprite Icon(string n)
            {
                GameObject ip = ObjectDB.instance.GetItemPrefab(n);
                ItemDrop id = ip != null ? ip.GetComponent<ItemDrop>() : null;
                return id != null ? UIFactory.GetItemIcon(id) : null;
            }
            // The local Icon helper dereferences ObjectDB.instance, so it is only called after
            // this check.
            if (ObjectDB.instance == null) return null;
            Sprite lox = Icon("TrophyLox");
            Sprite wolf = Icon("TrophyWolf");
            Sprite boar = Icon("TrophyBoar");
            // The three trophy icons go to PixelArt.Combine with fixed layout arrays and size 64.
            // If that returns null, a single trophy is used in the order boar, wolf, lox, and
            // finally the KnifeButcher icon.
            Sprite pack = PixelArt.Combine(new[] { lox, wolf, boar },
                new[] { 0, 30, 15 }, new[] { 26, 26, 0 }, new[] { 38, 34, 38 }, 64);
            if (pack != null) return pack;
            return boar != null ? boar : (wolf != null ? wolf : (lox != null ? lox : Icon("KnifeButcher")));
        }

        // FireKeeper yanmayı önlediğinde oyuncuya bildirim
        public static void TellSaved(Biome b)
        {
            Player p = Player.m_localPlayer;
            // The notice is skipped when there is no local player.
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, L.T("mastery.dish_didn_t_burn", Reward1Name, Biomes.Name(b)));
        }

        // Thrifty: harcanan malzemelerin yarısı (yukarı yuvarlanarak) rastgele iade edilir
        public static void GiveHalfBack(Player player, Biome b, IList<KeyValuePair<ItemDrop, int>> used)
        {
            // Nothing is refunded without a player or an ingredient list, or when Easy.NoCost is
            // set.
            if (player == null || used == null || Easy.NoCost) return;
            List<string> eligible = new List<string>();
            foreach (KeyValuePair<ItemDrop, int> k in used)
                if (k.Key != null && k.Value > 0)
                    for (int i = 0; i < k.Value; i++) eligible.Add(k.Key.gameObject.name);
            // Each used unit became one entry holding its prefab name, so the refund is drawn per
            // unit. Null items and non-positive counts were skipped, and an empty list refunds
            // nothing.
            if (eligible.Count == 0) return;
            // Half rounds up: 5 units give (5 + 1) / 2 = 3, and 1 unit gives 1.
            int half = (eligible.Count + 1) / 2;
            // Karıştırılmış listenin ilk `half` kadarı iade edilir, eşya başına toplanır
            for (int i = eligible.Count - 1; i > 0; i--)
            {
                // This is a Fisher–Yates shuffle. Random.Range with int arguments excludes the
                // upper bound, so j falls in 0..i.
                int j = UnityEngine.Random.Range(0, i + 1);
                string tmp = eligible[i]; eligible[i] = eligible[j]; eligible[j] = tmp;
            }
            // The first `half` shuffled entries are counted per prefab name, so Give runs once per
            // item type. For example, 2 Carrot and 3 RawMeat might come back as 1 Carrot and 2
            // RawMeat.
            Dictionary<string, int> agg = new Dictionary<string, int>();
            for (int i = 0; i < half; i++)
            {
                int cur;
                agg.TryGetValue(eligible[i], out cur);
                agg[eligible[i]] = cur + 1;
            }
            foreach (KeyValuePair<string, int> kv in agg) Give(player, kv.Key, kv.Value);
            // The message reports the total number of refunded units, not the number of item
            // types.
            player.Message(MessageHud.MessageType.TopLeft, L.T("mastery.mastery_ingredients_refunded", Biomes.Name(b), half));
            Sfx.Play(SfxKind.Ding, 0.7f, 0.08f);
        }

        public static void GiveHalfBack(Player player, Biome b, ItemDrop single)
        {
            // A single item is wrapped as one unit, so half becomes (1 + 1) / 2 = 1 and that item
            // is always returned.
            GiveHalfBack(player, b, new List<KeyValuePair<ItemDrop, int>> { new KeyValuePair<ItemDrop, int>(single, 1) });
        }

        // Envantere eklenemezse eşya oyuncunun yanına düşürülür
        internal static void Give(Player player, string prefabName, int amount)
        {
            // A non-null result from AddItem means the stack went into the inventory. Otherwise
            // the prefab is looked up and dropped in the world.
            if (player.GetInventory().AddItem(prefabName, amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true) != null) return;
            GameObject pfGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (pfGo == null) return;
            for (int i = 0; i < amount; i++)
            {
                // Each unit is spawned separately, one unit above the player with a small random
                // offset. If the prefab cannot be found, nothing is given.
                GameObject g = UnityEngine.Object.Instantiate(pfGo, player.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                ItemDrop.OnCreateNew(g.GetComponent<ItemDrop>(), false);
            }
        }
        #endregion

        #region Veri (karakter başına, m_customData)
        /// <summary>
        /// Counter key prefix; the biome's enum name is appended to it.
        /// </summary>
        private const string KeyPrefix = "CookingQTE_Usta_";
        private const bool BossGating = true;
        /// <summary>
        /// Holds counters and choices when m_customData cannot be read. It lives only in memory for
        /// the current process.
        /// </summary>
        private static readonly Dictionary<string, string> _fallback = new Dictionary<string, string>();
        /// <summary>
        /// Ensures the fallback warning is logged only once.
        /// </summary>
        private static bool _warned;

        private const string ChoicePrefix = "CookingQTE_UstaSec_"; // <biyom>_<tier> → seçilen perk

        // Oyuncunun karakter verisi; okunamazsa yalnız bu oturumluk yedek sözlük
        private static Dictionary<string, string> Data()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            try
            {
                // Harmony's Traverse reads the Player field m_customData by name through
                // reflection. A missing field, a null value or an exception all fall through to
                // the fallback dictionary.
                Traverse field = Traverse.Create(p).Field("m_customData");
                if (field.FieldExists())
                {
                    Dictionary<string, string> d = field.GetValue<Dictionary<string, string>>();
                    if (d != null) return d;
                }
            }
            catch { }
            // The warning is logged on the first failure only, while the fallback dictionary is
            // returned on every failure.
            if (!_warned)
            {
                _warned = true;
                Jotunn.Logger.LogWarning("[ChefsKiss] Ustalık: karakter verisi okunamadı, sayaçlar sadece bu oturumda tutulacak");
            }
            return _fallback;
        }
        #endregion
        private const float AnnounceDelay = 2.1f; // ResultShowcase.ShowLater: ödül panosu pişirme ekranlarına karşı geciktirilir

    }

}
