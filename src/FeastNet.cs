/*
 * Keeps a small cooking-feast session in sync between players by having each player write their
 * own role, state and progress into their own networked object, and by having others read those
 * values by player id. A host calls HostBegin, then HostState and HostPlan, to move through lobby
 * and play. Guests call GuestJoin with the host's id and report progress through WriteMine.
 * Everyone reads peers through Read, HostStateOf and Joiners. TickBadges runs each frame to float
 * the feast item's icon over every host still in lobby. Clear resets the local values when a feast
 * ends.
 */
using System.Text;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Ziyafetin ev sahibi ve katılanları ayrı oyuncular; canlı durum ZDO'da taşınır.
    /// Eşleme Player.GetPlayerID; ZDO oyuncunun kendisinin, yalnız onun ilgilenir.
    /// </summary>
    public static class FeastNet
    {
        public const int MaxPlayers = 3;
        public const float LobbyTime = 20f;
        public const float JoinRange = 12f;
        /// <summary>
        /// Minimum seconds between unforced progress writes in WriteMine.
        /// </summary>
        private const float WriteEvery = 0.2f;

        public const int StateNone = 0, StateLobby = 1, StatePlaying = 2, StateDone = 4, StateFailed = 5;
        public const int RoleNone = 0, RoleHost = 1, RoleGuest = 2;

        private const string KeyRole = "CookingQTE_fRole";
        private const string KeyState = "CookingQTE_fState";
        private const string KeyItem = "CookingQTE_fItem";
        private const string KeyPlan = "CookingQTE_fPlan";
        private const string KeyHost = "CookingQTE_fHost";
        private const string KeyDone = "CookingQTE_fDone";
        private const string KeyScore = "CookingQTE_fScore";
        private const string KeyWins = "CookingQTE_fWins";
        private const string KeyMiss = "CookingQTE_fMiss";
        private const string KeyLive = "CookingQTE_fLive";

        /// <summary>
        /// Starts far in the past so the first WriteMine call is never throttled.
        /// </summary>
        private static float _writtenAt = -99f;

        /// <summary>Yerel oyuncunun kendi ZDO'su; yalnızca sahibiyken.</summary>
        private static ZDO LocalZdo()
        {
            var p = Player.m_localPlayer;
            if (p == null) return null;
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return null;
            return nv.GetZDO();
        }

        /// <summary>
        /// Read-only counterpart of LocalZdo: no ownership check, so it works for remote players.
        /// </summary>
        private static ZDO ZdoOf(Player p)
        {
            if (p == null) return null;
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            return nv.GetZDO();
        }

        /// <summary>Yerel oyuncunun kimliği; oyuncu yoksa 0.</summary>
        public static long MyId => Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();

        /// <summary>GetPlayerID üzerinden oyuncu arar.</summary>
        public static Player Find(long id)
        {
            if (id == 0L) return null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        /// <summary>Ziyafet başarılı ya da başarısız biterken temizler.</summary>
        public static void Clear()
        {
            try
            {
                var z = LocalZdo();
                if (z == null) return;
                // Returns early when already cleared, so the remaining keys are only rewritten
                // when a role is set.
                if (z.GetInt(KeyRole, RoleNone) == RoleNone) return;
                z.Set(KeyRole, RoleNone);
                z.Set(KeyState, StateNone);
                z.Set(KeyItem, "");
                z.Set(KeyPlan, "");
                z.Set(KeyHost, 0L);
                z.Set(KeyDone, 0);
                z.Set(KeyScore, 0f);
                z.Set(KeyWins, 0);
                z.Set(KeyMiss, 0);
                z.Set(KeyLive, 0);
            }
            catch { }
        }

        /// <summary>Ev sahibi ziyafeti açar.</summary>
        public static void HostBegin(string feastItem)
        {
            try
            {
                var z = LocalZdo(); if (z == null) return;
                // Clear runs first so leftover guest or progress values from an earlier feast do
                // not leak into the new lobby.
                Clear();
                z.Set(KeyRole, RoleHost);
                z.Set(KeyItem, feastItem ?? "");
                z.Set(KeyState, StateLobby);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet ağ (kurucu): " + e.Message);
            }
        }

        public static void HostState(int state)
        {
            try { var z = LocalZdo(); if (z != null) z.Set(KeyState, state); }
            catch { }
        }

        public static void HostPlan(string plan)
        {
            try { var z = LocalZdo(); if (z != null) z.Set(KeyPlan, plan ?? ""); }
            catch { }
        }

        public static void GuestJoin(long hostId)
        {
            try
            {
                var z = LocalZdo(); if (z == null) return;
                Clear();
                z.Set(KeyRole, RoleGuest);
                z.Set(KeyHost, hostId);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet ağ (katılan): " + e.Message);
            }
        }

        /// <summary>
        /// Throttled to one write per WriteEvery unless force is set; for example, after a write at
        /// t=10.0 a call at t=10.15 is skipped and one at t=10.25 goes through.
        /// </summary>
        public static void WriteMine(int done, float score, int wins, int miss, int live, bool force)
        {
            if (!force && (Time.time - _writtenAt) < WriteEvery) return;
            // The timestamp moves even if the write below fails or there is no local object, so
            // the next attempt still waits.
            _writtenAt = Time.time;
            try
            {
                var z = LocalZdo(); if (z == null) return;
                z.Set(KeyDone, done);
                z.Set(KeyScore, score);
                z.Set(KeyWins, wins);
                z.Set(KeyMiss, miss);
                z.Set(KeyLive, live);
            }
            catch { }
        }

        /// <summary>Bir oyuncunun ziyafetteki durumu; onun ZDO'sundan okunur.</summary>
        public static Peer Read(long id)
        {
            var p = new Peer { Id = id };
            var z = ZdoOf(Find(id));
            if (z == null || z.GetInt(KeyRole, RoleNone) == RoleNone) return p;
            p.Present = true;
            p.Done = z.GetInt(KeyDone, 0);
            p.Score = z.GetFloat(KeyScore, 0f);
            p.Wins = z.GetInt(KeyWins, 0);
            p.Miss = z.GetInt(KeyMiss, 0);
            p.Live = z.GetInt(KeyLive, 0);
            return p;
        }

        public static int HostStateOf(long hostId)
        {
            var z = ZdoOf(Find(hostId));
            // Reports StateNone unless the player is currently a host, so a host who has cleared
            // or become a guest reads as no feast.
            if (z == null || z.GetInt(KeyRole, RoleNone) != RoleHost) return StateNone;
            return z.GetInt(KeyState, StateNone);
        }

        public static string HostItemOf(long hostId)
        {
            var z = ZdoOf(Find(hostId));
            return z == null ? "" : z.GetString(KeyItem, "");
        }

        public static string HostPlanOf(long hostId)
        {
            var z = ZdoOf(Find(hostId));
            return z == null ? "" : z.GetString(KeyPlan, "");
        }

        /// <summary>İstasyonu kullanan oyuncu lobideki ev sahibiyse onu döndürür.</summary>
        public static Player LobbyHostAt(Component station)
        {
            try
            {
                var h = NetSync.BusyBy(station);
                var z = ZdoOf(h);
                if (z == null) return null;
                // Only a host still in lobby counts; once the state moves past StateLobby, nobody
                // can find them here.
                if (z.GetInt(KeyRole) != RoleHost || z.GetInt(KeyState) != StateLobby) return null;
                return h;
            }
            catch { return null; }
        }

        /// <summary>Bu ev sahibine katılan, sahne yakınındaki oyuncuların kimlikleri.</summary>
        public static List<long> Joiners(long hostId, Vector3 at)
        {
            var ids = new List<long>();
            foreach (var p in Player.GetAllPlayers())
            {
                // The local player is skipped, so a host never lists itself as a joiner.
                if (p == null || p == Player.m_localPlayer) continue;
                // Players farther than JoinRange (12 units) from the given point are ignored even
                // if they joined; exactly 12 still counts. The list is not capped at MaxPlayers
                // here.
                if (Vector3.Distance(p.transform.position, at) > JoinRange) continue;
                var z = ZdoOf(p);
                if (z != null && z.GetInt(KeyRole) == RoleGuest && z.GetLong(KeyHost) == hostId)
                    ids.Add(p.GetPlayerID());
            }
            return ids;
        }

        // Ev sahibinin başındaki yiyecek işareti yalnızca yerel temsilde durur.

        private static readonly Dictionary<Player, GameObject> _badges = new Dictionary<Player, GameObject>();
        private static readonly List<Player> _drop = new List<Player>();
        private const float BadgeSize = 0.55f;
        private const float BadgeAbove = 1.05f;

        /// <summary>
        /// First pass removes badges whose host left, was destroyed or left lobby. Second pass
        /// creates missing badges and positions all of them.
        /// </summary>
        public static void TickBadges()
        {
            try
            {
                // Stale keys are collected first because the dictionary cannot be changed while it
                // is being enumerated.
                _drop.Clear();
                foreach (var kv in _badges)
                {
                    var h = kv.Key;
                    var z = ZdoOf(h);
                    if (h == null || z == null || z.GetInt(KeyRole) != RoleHost || z.GetInt(KeyState) != StateLobby)
                        _drop.Add(h);
                }
                foreach (var h in _drop)
                {
                    if (_badges[h] != null) Object.Destroy(_badges[h]);
                    _badges.Remove(h);
                }
                var cam = Camera.main;
                foreach (var h in Player.GetAllPlayers())
                {
                    if (h == null) continue;
                    var z = ZdoOf(h);
                    if (z == null || z.GetInt(KeyRole) != RoleHost || z.GetInt(KeyState) != StateLobby) continue;
                    GameObject badge;
                    // A badge destroyed outside this class compares equal to null and is rebuilt
                    // here.
                    if (!_badges.TryGetValue(h, out badge) || badge == null)
                    {
                        badge = MakeBadge(z.GetString(KeyItem, ""));
                        // Without an icon the host simply gets no badge; creation is retried on
                        // the next tick.
                        if (badge == null) continue;
                        _badges[h] = badge;
                    }
                    // Bobs between 1.0 and 1.1 units above the head point, at a sine rate of 3
                    // radians per second.
                    var at = h.GetHeadPoint() + Vector3.up * (BadgeAbove + 0.05f * Mathf.Sin(Time.time * 3f));
                    badge.transform.position = at;
                    // Keeps the flat sprite aligned with the camera's line of sight so it reads as
                    // a billboard.
                    if (cam != null) badge.transform.rotation = Quaternion.LookRotation(at - cam.transform.position);
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet işareti: " + e.Message);
                // After any error every badge is destroyed; the next tick rebuilds the ones that
                // are still valid.
                ClearBadges();
            }
        }

        private static GameObject MakeBadge(string item)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(item)) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite icon = drop != null ? UIFactory.GetItemIcon(drop) : null;
            if (icon == null) return null;
            var go = new GameObject("CookingQTE_FeastBadge");
            go.AddComponent<SpriteRenderer>().sprite = icon;
            // Scales by icon width so every badge ends up BadgeSize wide; a 2-unit-wide icon gets
            // scale 0.275. Zero width falls back to 1 to avoid dividing by zero.
            float w = icon.bounds.size.x > 0f ? icon.bounds.size.x : 1f;
            go.transform.localScale = Vector3.one * (BadgeSize / w);
            return go;
        }

        public static void ClearBadges()
        {
            foreach (var kv in _badges)
                if (kv.Value != null) Object.Destroy(kv.Value);
            _badges.Clear();
        }

        // Plan biçimi: ID:oyun,oyun;ID:oyun,... düz, boşluksuz dize.
        public static string MakePlan(List<long> ids, List<List<string>> games)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(ids[i]).Append(':').Append(string.Join(",", games[i].ToArray()));
            }
            return sb.ToString();
        }

        public static Dictionary<long, List<string>> ParsePlan(string plan)
        {
            var map = new Dictionary<long, List<string>>();
            if (string.IsNullOrEmpty(plan)) return map;
            // Parts with no colon, a colon at the start or a non-numeric id are skipped; empty
            // game names are dropped, so "22:" maps to an empty list. A repeated id keeps its last
            // part.
            foreach (var part in plan.Split(';'))
            {
                int c = part.IndexOf(':');
                long id;
                if (c <= 0 || !long.TryParse(part.Substring(0, c), out id)) continue;
                var gs = new List<string>();
                foreach (var g in part.Substring(c + 1).Split(','))
                    if (g.Length > 0) gs.Add(g);
                map[id] = gs;
            }
            return map;
        }

        /// <summary>
        /// Snapshot of one player's feast progress as read by Read; all counts stay zero when
        /// Present is false.
        /// </summary>
        public class Peer
        {
            public long Id;
            public bool Present;
            public int Done, Wins, Miss, Live;
            public float Score;
        }
    }
}
