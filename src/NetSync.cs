/*
 * Publishes the local player's cooking activity as keys on that player's own ZDO, and on every
 * other client reads those keys from other players' ZDOs to show the same activity. Static writers
 * start activities: Begin, BeginSpit, BeginStir and Claim. Other writers fill in details, among
 * them SetMeat, SetFeast and Announce, while SpitState, StirState and SetCook stream rate-limited
 * values. End, EndProp and Release clear the keys again. A single component added by Install runs
 * Tick each frame, which tidies the local keys and then keeps one Remote record per other player.
 * That record drives a spine and head lean, a spit or ladle prop, meat on a station, a feast table
 * and result sparks. The static flags _localActive and _claimActive link the writers to Tick's
 * cleanup of keys that no longer apply.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Cooking seen by others - the local player's work at the fire is written into
    /// the player's ZDO, and everyone close sees it: the lean, the spit, the ladle,
    /// the food on the station, the feast and the result.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class NetSync : MonoBehaviour
    {
        /// <summary>
        /// Activity codes stored under KeyAct. Mini treats Blow, Spit and Stir as mini-game acts,
        /// while Work marks a claimed station with no mini-game running.
        /// </summary>
        public const int ActNone = 0;
        public const int ActBlow = 1;
        public const int ActWork = 2;
        public const int ActSpit = 3;
        public const int ActStir = 4;

        /// <summary>
        /// Every key carries the same prefix so it does not clash with other values on the player
        /// ZDO. Only the owning client writes these keys; all other clients only read them.
        /// </summary>
        private const string KeyAct = "CookingQTE_act";
        private const string KeyFire = "CookingQTE_fire";
        private const string KeyLean = "CookingQTE_lean";
        private const string KeyPuff = "CookingQTE_puff";
        private const string KeyItem = "CookingQTE_item";
        private const string KeySlot = "CookingQTE_slot";
        private const string KeyMask = "CookingQTE_mask";
        private const string KeyCook = "CookingQTE_cook";
        private const string KeyBurn = "CookingQTE_burn";
        private const string KeyAxis = "CookingQTE_axis";
        private const string KeyLen = "CookingQTE_len";
        private const string KeyAngM = "CookingQTE_angm";
        private const string KeyAngC = "CookingQTE_angc";
        private const string KeyTint = "CookingQTE_tint";
        private const string KeyStirA = "CookingQTE_stira";
        private const string KeyStirR = "CookingQTE_stirr";
        /// <summary>
        /// Minimum seconds between prop sends. SpitState and StirState share _propSentAt, so a call
        /// to either within 0.1 s of the other is dropped.
        /// </summary>
        private const float PropSendEvery = 0.1f;
        private const string KeyFeast = "CookingQTE_feast";
        private const string KeyFeastFill = "CookingQTE_feastp";
        private const string KeyResult = "CookingQTE_result";
        private const string KeyResultSeq = "CookingQTE_rseq";
        /// <summary>
        /// Lean strength written for spit, stir and claimed work, on the same scale as the lean
        /// argument of Begin.
        /// </summary>
        private const float WorkLean = 0.55f;
        /// <summary>
        /// Cook and burn values are sent at most four times a second.
        /// </summary>
        private const float CookSendEvery = 0.25f;
        /// <summary>
        /// Distance in metres from the local player: a result farther away shows no effect at all,
        /// and a puff farther away plays no sound.
        /// </summary>
        private const float SoundRange = 25f;
        private const float RemoteVolume = 0.8f;

        /// <summary>
        /// Prop sizes in metres. SpitHeight lifts the rod above the fire point, and MeatLength is
        /// the length the longest side of the meat is scaled to.
        /// </summary>
        private const float SpitHeight = 0.62f;
        private const float RodThickness = 0.035f;
        private const float CrankLength = 0.17f;
        private const float MeatLength = 0.42f;
        /// <summary>
        /// Rate for frame-rate independent smoothing of remote prop values, used as k = 1 -
        /// e^(-14·dt).
        /// </summary>
        private const float PropSmooth = 14f;
        private const float LadleLength = 0.9f;
        private const float LadleLean = 0.35f;
        private const float LadleThickness = 0.03f;
        private const float LadleSink = 0.08f;
        /// <summary>
        /// Fill level handed to WorldStirStep.FitDish for the dish shown in another player's pot.
        /// </summary>
        private const float DishFillRemote = 0.7f;
        /// <summary>
        /// Seconds for the lean weight to move by a full 1.
        /// </summary>
        private const float LeanFadeIn = 0.8f;
        /// <summary>
        /// Seconds for a puff kick to decay from 1 to 0.
        /// </summary>
        private const float KickTime = 0.28f;
        /// <summary>
        /// Largest yaw toward the fire, in degrees, before scaling; neck and head each take half of
        /// it.
        /// </summary>
        private const float HeadYawMax = 40f;

        /// <summary>
        /// The static fields after this one describe the local player. _localActive is true from a
        /// Begin call until End or EndProp, and it gates the streaming setters and Tick's reset of
        /// mini acts.
        /// </summary>
        private static NetSync _instance;
        private static bool _localActive;
        private static int _localPuffs;
        /// <summary>
        /// Counts successful claims. Release acts only on the latest token, so a release from an
        /// earlier claim cannot clear a newer one.
        /// </summary>
        private static int _claimToken;
        private static bool _claimActive;
        /// <summary>
        /// Rises with each Announce, so remote clients notice a repeated result even when the tier
        /// is the same.
        /// </summary>
        private static int _resultSeq;
        /// <summary>
        /// Starting at -99 means the first send is never throttled.
        /// </summary>
        private static float _cookSentAt = -99f;
        private static float _propSentAt = -99f;
        /// <summary>
        /// One property block shared by every tint write in this class.
        /// </summary>
        private static MaterialPropertyBlock _mpb;

        private static readonly Color GoldA = new Color(1f, 0.86f, 0.3f, 1f);
        /// <summary>
        /// Forward pitch in degrees for spine, chest, neck and head, in that order, scaled by lean
        /// strength. KickAngles adds extra pitch during a puff kick.
        /// </summary>
        private static readonly float[] LeanAngles = new float[] { 8f, 10f, 10f, 14f };
        private static readonly float[] KickAngles = new float[] { 0f, 3f, 8f, 10f };

        private ParticleSystem _breath;
        private ParticleSystem _sparks;
        /// <summary>
        /// One record per other player. It is created when that player first shows an act and
        /// removed once their lean weight has faded to zero.
        /// </summary>
        private readonly Dictionary<Player, Remote> _remotes = new Dictionary<Player, Remote>();
        /// <summary>
        /// Scratch list reused to collect destroyed players, so _remotes is not changed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Player> _gone = new List<Player>();
        /// <summary>
        /// -1 until the local animator has been checked; then 1 means the remote pass runs in
        /// Update and 0 means it runs in LateUpdate.
        /// </summary>
        private int _poseMode = -1;
        /// <summary>
        /// Last result sequence seen per player. The first reading only stores the value, so a
        /// result from before the player was seen is not replayed.
        /// </summary>
        private readonly Dictionary<Player, int> _seenResult = new Dictionary<Player, int>();

        /// <summary>
        /// Everything needed to show one remote player: bones and their saved rotations, lean
        /// weight and kick, the prop objects and their smoothed values, and the cached station and
        /// feast table.
        /// </summary>
        private class Remote
        {
            public Transform[] Bones;
            public float Weight;
            public float Kick;
            public GameObject Prop;
            public Transform Spin;
            public Transform Crank;
            public Transform Dish;
            public Transform Ladle;
            public float AngM;
            public float AngC;
            public float StirA;
            public Vector3 Mouth;
            public float PotRadius;
            public float DishBaseY;
            public Vector3 DishOffsetXZ;
            public FeastTable Feast;
            public CookingStation Station;
            public CapeGuard Cloth;
            /// <summary>
            /// Base is a bone's rotation before this class changed it, Written is the rotation it
            /// wrote, and Has marks a write not yet checked. The index order matches FindBones.
            /// </summary>
            public Quaternion[] Base = new Quaternion[4];
            public Quaternion[] Written = new Quaternion[4];
            public bool[] Has = new bool[4];
            /// <summary>
            /// -1 means no puff baseline yet; TickBlow takes the next value it reads as the
            /// baseline instead of treating it as a puff.
            /// </summary>
            public int LastPuff = -1;
            public int LastResult = -1;
            public List<Renderer> MeatRenderers = new List<Renderer>();
            /// <summary>
            /// Same default reach that BeginStir writes.
            /// </summary>
            public float StirR = 0.6f;
            public Color Tint = Color.white;
            public ZDOID StationId = ZDOID.None;
        }

        private static bool Mini(int act)
        {
            return act == ActBlow || act == ActSpit || act == ActStir;
        }

        /// <summary>
        /// Counts as on when the config entry is not bound.
        /// </summary>
        private static bool ShowOthers
        {
            get { return Plugin.ShowOthers == null || Plugin.ShowOthers.Value; }
        }

        private static bool OthersSound
        {
            get { return Plugin.OthersSound == null || Plugin.OthersSound.Value; }
        }

        /// <summary>
        /// Only the first call adds the component; later calls are ignored whatever host they pass.
        /// </summary>
        public static void Install(GameObject host)
        {
            if (_instance == null) _instance = host.AddComponent<NetSync>();
        }

        /// <summary>
        /// Returns the ZDO only while this client owns the local player's network view. Every
        /// writer returns without writing when this is null.
        /// </summary>
        private static ZDO LocalZdo()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return null;
            return view.GetZDO();
        }

        /// <summary>
        /// Starts a mini act such as Begin(ActBlow, firePos, 1f), where fire is the point the
        /// remote body leans and turns toward. Exceptions are logged and swallowed, so cooking goes
        /// on without sync.
        /// </summary>
        public static void Begin(int act, Vector3 fire, float lean)
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                _localActive = true;
                zdo.Set(KeyAct, act);
                zdo.Set(KeyFire, fire);
                zdo.Set(KeyLean, lean);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ağ eşitleme başlamadı: " + e.Message);
            }
        }

        /// <summary>
        /// halfLen is half the rod length, and the remote posts stand at ±0.9·halfLen. A null meat
        /// name is stored as an empty string, which remotes read as no meat.
        /// </summary>
        public static void BeginSpit(Vector3 fire, Vector3 axis, float halfLen, string meatPrefab)
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                _localActive = true;
                zdo.Set(KeyAct, ActSpit);
                zdo.Set(KeyFire, fire);
                zdo.Set(KeyAxis, axis);
                zdo.Set(KeyLen, halfLen);
                zdo.Set(KeyItem, meatPrefab ?? "");
                zdo.Set(KeyLean, WorkLean);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ağ eşitleme (şiş) başlamadı: " + e.Message);
            }
        }

        /// <summary>
        /// Throttled: a call within PropSendEvery of the last one returns at once. The timestamp is
        /// set before the ZDO check, so a skipped write still uses up the slot. Tint travels as a
        /// Vector3 without alpha, and the remote rebuilds it with alpha 1.
        /// </summary>
        public static void SpitState(float meatAngle, float crankAngle, Color tint)
        {
            if (Time.time - _propSentAt < PropSendEvery) return;
            _propSentAt = Time.time;
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null || !_localActive) return;
                zdo.Set(KeyAngM, meatAngle);
                zdo.Set(KeyAngC, crankAngle);
                zdo.Set(KeyTint, new Vector3(tint.r, tint.g, tint.b));
            }
            catch { }
        }

        /// <summary>
        /// Angle and reach are reset here, so a remote that sees the new stir starts from the
        /// defaults rather than the last session's values.
        /// </summary>
        public static void BeginStir(string dishPrefab)
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                _localActive = true;
                zdo.Set(KeyAct, ActStir);
                zdo.Set(KeyItem, dishPrefab ?? "");
                zdo.Set(KeyLean, WorkLean);
                zdo.Set(KeyStirA, 0f);
                zdo.Set(KeyStirR, 0.6f);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ağ eşitleme (karıştırma) başlamadı: " + e.Message);
            }
        }

        /// <summary>
        /// The angle is sent in degrees; TickStir smooths it with LerpAngle and turns it back into
        /// radians.
        /// </summary>
        public static void StirState(float angleRad, float reach)
        {
            if (Time.time - _propSentAt < PropSendEvery) return;
            _propSentAt = Time.time;
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null || !_localActive) return;
                zdo.Set(KeyStirA, angleRad * Mathf.Rad2Deg);
                zdo.Set(KeyStirR, reach);
            }
            catch { }
        }

        /// <summary>
        /// Ends a prop mini-game. A mini act still set falls back to Work while a station claim is
        /// held, and to None otherwise. The item is cleared, but unlike End the slot is kept.
        /// </summary>
        public static void EndProp()
        {
            _localActive = false;
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo != null && Mini(zdo.GetInt(KeyAct, ActNone))) zdo.Set(KeyAct, _claimActive ? ActWork : ActNone);
                if (zdo != null && zdo.GetString(KeyItem, "") != "") zdo.Set(KeyItem, "");
            }
            catch { }
        }

        /// <summary>
        /// Each call raises a counter. Remotes compare it with the last value they saw, so only the
        /// change matters, not the count itself.
        /// </summary>
        public static void Pulse()
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null || !_localActive) return;
                zdo.Set(KeyPuff, ++_localPuffs);
            }
            catch { }
        }

        /// <summary>
        /// Same act fallback as EndProp, but it clears the slot instead of the item, which makes
        /// ShowMeat on remotes stop.
        /// </summary>
        public static void End()
        {
            _localActive = false;
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo != null && Mini(zdo.GetInt(KeyAct, ActNone))) zdo.Set(KeyAct, _claimActive ? ActWork : ActNone);
                if (zdo != null && zdo.GetInt(KeySlot, -1) != -1) zdo.Set(KeySlot, -1);
            }
            catch { }
        }

        /// <summary>
        /// A mask of 0 means the given slot alone, because ShowMeat turns it into 1 &lt;&lt; slot.
        /// Cook and burn are reset so remotes show the new item raw.
        /// </summary>
        public static void SetMeat(string itemPrefab, int slot, int mask = 0)
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                zdo.Set(KeyItem, itemPrefab ?? "");
                zdo.Set(KeySlot, slot);
                zdo.Set(KeyMask, mask);
                zdo.Set(KeyCook, 0f);
                zdo.Set(KeyBurn, 0f);
            }
            catch { }
        }

        /// <summary>
        /// Throttled to CookSendEvery and written only while _localActive, so a last value sent
        /// within 0.25 s of the previous one is dropped.
        /// </summary>
        public static void SetCook(float cook, float burn)
        {
            if (Time.time - _cookSentAt < CookSendEvery) return;
            _cookSentAt = Time.time;
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null || !_localActive) return;
                zdo.Set(KeyCook, cook);
                zdo.Set(KeyBurn, burn);
            }
            catch { }
        }

        /// <summary>
        /// An empty item makes remotes destroy their feast table; fill sets how full the remote
        /// table looks.
        /// </summary>
        public static void SetFeast(string item, float fill)
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                zdo.Set(KeyFeast, item ?? "");
                zdo.Set(KeyFeastFill, fill);
            }
            catch { }
        }

        /// <summary>
        /// Writes the tier and a fresh sequence number. Remotes react to the sequence changing, so
        /// announcing the same tier twice still shows twice.
        /// </summary>
        public static void Announce(ShowcaseTier tier)
        {
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                zdo.Set(KeyResult, (int)tier);
                zdo.Set(KeyResultSeq, ++_resultSeq);
            }
            catch { }
        }

        // ---- cooking, seen by the circle ------------------------------------

        private const string KeyStation = "CookingQTE_station";

        /// <summary>
        /// Looks for the network view on the component first and then on its parents. It returns
        /// None when there is no valid view.
        /// </summary>
        private static ZDOID StationId(Component station)
        {
            if (station == null) return ZDOID.None;
            ZNetView view = station.GetComponent<ZNetView>() ?? station.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return ZDOID.None;
            return zdo.m_uid;
        }

        /// <summary>
        /// Records which station the local player uses, so BusyBy on other clients can find it. If
        /// no act is running, this sets Work with the station position as the lean target; a
        /// running mini act is left as it is. Returns a nonzero token for Release, or 0 on failure.
        /// </summary>
        public static int Claim(Component station)
        {
            try
            {
                ZDOID uid = StationId(station);
                ZDO zdo = LocalZdo();
                if (zdo == null || uid == ZDOID.None) return 0;
                zdo.Set(KeyStation, uid);
                if (zdo.GetInt(KeyAct, ActNone) == ActNone)
                {
                    zdo.Set(KeyAct, ActWork);
                    zdo.Set(KeyFire, station.transform.position);
                    zdo.Set(KeyLean, WorkLean);
                }
                _claimActive = true;
                return ++_claimToken;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Token 0 from a failed claim, or any older token, does nothing. Otherwise the station
        /// key, the Work act, the slot and the feast are cleared, but a mini act that is still set
        /// keeps its act.
        /// </summary>
        public static void Release(int token)
        {
            if (token == 0 || token != _claimToken) return;
            _claimActive = false;
            try
            {
                ZDO zdo = LocalZdo();
                if (zdo == null) return;
                zdo.Set(KeyStation, ZDOID.None);
                if (zdo.GetInt(KeyAct, ActNone) == ActWork) zdo.Set(KeyAct, ActNone);
                if (zdo.GetInt(KeySlot, -1) != -1) zdo.Set(KeySlot, -1);
                if (zdo.GetString(KeyFeast, "") != "") zdo.Set(KeyFeast, "");
            }
            catch { }
        }

        /// <summary>
        /// Scans other players' ZDOs for a station key equal to this station's id, and the first
        /// match is returned. The local player is skipped, so the player's own claim never blocks
        /// them.
        /// </summary>
        public static Player BusyBy(Component station)
        {
            try
            {
                ZDOID uid = StationId(station);
                if (uid == ZDOID.None) return null;
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null || other == Player.m_localPlayer) continue;
                    ZNetView view = other.GetComponent<ZNetView>();
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    if (zdo != null && zdo.GetZDOID(KeyStation) == uid) return other;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns true and shows a centre message naming the other user when the local player
        /// tries a station someone else has claimed. A user who is not the local Player always gets
        /// false.
        /// </summary>
        public static bool TellIfBusy(Component station, Humanoid user)
        {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            Player other = BusyBy(station);
            if (other == null) return false;
            player.Message(MessageHud.MessageType.Center, L.T("common.using_this", other.GetPlayerName()), 0, null, false);
            return true;
        }

        /// <summary>
        /// For each bone written last time, a rotation that still equals the written one means
        /// nothing overwrote it since, so the pre-lean rotation is restored. Without this the lean
        /// would pile up frame after frame.
        /// </summary>
        private void Update()
        {
            foreach (KeyValuePair<Player, Remote> pair in _remotes)
            {
                Remote r = pair.Value;
                if (r == null || r.Bones == null) continue;
                for (int i = 0; i < 4; i++)
                {
                    Transform bone = r.Bones[i];
                    if (bone == null || !r.Has[i]) continue;
                    // Comparing |dot| with 0.999999 treats q and -q as the same rotation and
                    // tolerates float noise.
                    if (Mathf.Abs(Quaternion.Dot(bone.localRotation, r.Written[i])) > 0.999999f) bone.localRotation = r.Base[i];
                    r.Has[i] = false;
                }
            }
            // PoseInUpdate picks either Update or LateUpdate, and only that one runs the remote
            // pass each frame.
            if (PoseInUpdate) TickSafe();
        }

        /// <summary>
        /// These helpers tick every frame whether or not other players are shown.
        /// </summary>
        private void LateUpdate()
        {
            FeastNet.TickBadges();
            Pending.Tick();
            FeastMode.TickDemister();
            if (!PoseInUpdate) TickSafe();
        }

        /// <summary>
        /// Any exception in Tick is logged and all remote visuals are torn down; later frames
        /// rebuild them from the ZDOs.
        /// </summary>
        private void TickSafe()
        {
            try
            {
                Tick(Time.deltaTime);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Diğer oyuncuların görüntüsü durdu: " + e.Message);
                ClearRemotes();
            }
        }

        /// <summary>
        /// Decided once, on the first access that has a local player. Before that it returns false,
        /// so LateUpdate runs the pass.
        /// </summary>
        private bool PoseInUpdate
        {
            get
            {
                if (_poseMode < 0 && Player.m_localPlayer != null)
                {
                    Animator animator = Player.m_localPlayer.GetComponentInChildren<Animator>();
                    _poseMode = PlayerAnim.UpdatesInPhysics(animator) ? 1 : 0;
                    Log.Info("[ChefsKiss] Diğer oyuncuların eğilmesi: " + (_poseMode == 1 ? "Update" : "LateUpdate"));
                }
                return _poseMode == 1;
            }
        }

        /// <summary>
        /// First repairs local keys that no longer match the flags, then mirrors every other
        /// player's ZDO onto their model.
        /// </summary>
        private void Tick(float dt)
        {
            // A mini act whose writer is no longer active is reset to None, so others do not keep
            // seeing a finished mini-game.
            if (!_localActive)
            {
                ZDO local = LocalZdo();
                if (local != null && Mini(local.GetInt(KeyAct, ActNone))) local.Set(KeyAct, ActNone);
            }
            // Without a claim, the station key and the Work act are cleared, so other clients stop
            // treating this player as busy.
            if (!_claimActive)
            {
                ZDO local = LocalZdo();
                if (local != null && local.GetZDOID(KeyStation) != ZDOID.None) local.Set(KeyStation, ZDOID.None);
                if (local != null && local.GetInt(KeyAct, ActNone) == ActWork) local.Set(KeyAct, ActNone);
            }
            // Turning the option off drops all remote visuals, but the local key cleanup above
            // still runs.
            if (!ShowOthers)
            {
                ClearRemotes();
                return;
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer) continue;
                ZNetView view = p.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null) continue;
                // Results are watched before the act check, so a result announced after the act
                // ended is still noticed.
                WatchResult(p, zdo);
                int act = zdo.GetInt(KeyAct, ActNone);
                Remote r;
                _remotes.TryGetValue(p, out r);
                // A player with no act and no record costs nothing more.
                if (act == ActNone && r == null) continue;
                if (r == null)
                {
                    r = new Remote();
                    _remotes[p] = r;
                }
                // Only spit and stir keep a prop; any other act destroys it.
                if (act != ActSpit && act != ActStir) KillProp(r);
                if (act == ActBlow) TickBlow(p, zdo, r, dt);
                else if (act == ActSpit) TickSpit(p, zdo, r, dt);
                else if (act == ActStir) TickStir(p, zdo, r, dt);
                else if (act == ActWork) TickWork(p, zdo, r, dt);
                else if (r.Weight <= 0f)
                {
                    KillProp(r);
                    KillFeast(r);
                    if (r.Cloth != null) r.Cloth.Undo();
                    _remotes.Remove(p);
                }
                else
                {
                    r.Weight = Mathf.MoveTowards(r.Weight, 0f, dt / LeanFadeIn);
                    r.LastPuff = -1;
                }
            }
            // Unity's overloaded == makes a destroyed Player compare equal to null, so records of
            // players who have gone are removed here.
            _gone.Clear();
            foreach (KeyValuePair<Player, Remote> pair in _remotes)
            {
                if (pair.Key == null) _gone.Add(pair.Key);
            }
            foreach (Player p in _gone)
            {
                KillProp(_remotes[p]);
                KillFeast(_remotes[p]);
                _remotes.Remove(p);
            }
        }

        /// <summary>
        /// Destroys every prop and feast table and undoes each cape override before emptying the
        /// dictionary.
        /// </summary>
        private void ClearRemotes()
        {
            foreach (KeyValuePair<Player, Remote> pair in _remotes)
            {
                KillProp(pair.Value);
                KillFeast(pair.Value);
                if (pair.Value.Cloth != null) pair.Value.Cloth.Undo();
            }
            _remotes.Clear();
        }

        private static void KillFeast(Remote r)
        {
            if (r != null && r.Feast != null) r.Feast.Destroy();
            if (r != null) r.Feast = null;
        }

        /// <summary>
        /// Also clears the references, so the Tick methods see null and build again on the next
        /// act.
        /// </summary>
        private static void KillProp(Remote r)
        {
            if (r == null) return;
            if (r.Prop != null) Destroy(r.Prop);
            r.Prop = null;
            r.Ladle = null;
            r.Spin = r.Crank = r.Dish = null;
            r.MeatRenderers.Clear();
        }

        /// <summary>
        /// Builds the spit once, then smooths the meat and crank angles toward the streamed values.
        /// When keys are missing, the fire is one metre ahead, the rod runs along forward and the
        /// half-length is 0.8.
        /// </summary>
        private void TickSpit(Player p, ZDO zdo, Remote r, float dt)
        {
            Vector3 fire = zdo.GetVec3(KeyFire, p.transform.position + p.transform.forward);
            if (r.Prop == null)
                BuildSpitProp(r, fire, zdo.GetVec3(KeyAxis, p.transform.forward), zdo.GetFloat(KeyLen, 0.8f), zdo.GetString(KeyItem, ""));
            if (r.Prop != null)
            {
                // At dt = 1/60 this gives k ≈ 0.21, and at dt = 1/30 it gives k ≈ 0.37, so the
                // same time span converges by the same amount at any frame rate.
                float k = 1f - Mathf.Exp(-PropSmooth * dt);
                // LerpAngle takes the shorter way round 360 degrees.
                r.AngM = Mathf.LerpAngle(r.AngM, zdo.GetFloat(KeyAngM, 0f), k);
                r.AngC = Mathf.LerpAngle(r.AngC, zdo.GetFloat(KeyAngC, 0f), k);
                if (r.Spin != null) r.Spin.localRotation = Quaternion.Euler(0f, 0f, r.AngM);
                if (r.Crank != null) r.Crank.localRotation = Quaternion.Euler(0f, 0f, r.AngC);
                Vector3 t = zdo.GetVec3(KeyTint, Vector3.one);
                Color tint = new Color(t.x, t.y, t.z, 1f);
                // Property blocks are rewritten only when the tint changes.
                if (tint != r.Tint)
                {
                    r.Tint = tint;
                    TintRenderers(r.MeatRenderers, tint);
                }
            }
            // Resets the puff baseline, so a later blow act does not fire a puff for counts that
            // changed meanwhile.
            r.LastPuff = -1;
            r.Weight = Mathf.MoveTowards(r.Weight, 1f, dt / LeanFadeIn);
            ApplyLean(p, r, fire, r.Weight * zdo.GetFloat(KeyLean, WorkLean));
        }

        /// <summary>
        /// Sets _Color through the shared property block, keeping the block's other values and
        /// leaving the shared materials as they are.
        /// </summary>
        private static void TintRenderers(System.Collections.Generic.List<Renderer> list, Color c)
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            foreach (Renderer renderer in list)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(_mpb);
                _mpb.SetColor("_Color", c);
                renderer.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Lays the rod along local Z through the root, puts the crank just past the +Z end and two
        /// posts below. The meat is oriented, scaled, centred on the root and hung under the
        /// spinning node. On error r.Prop stays null, so TickSpit tries again next frame.
        /// </summary>
        private static void BuildSpitProp(Remote r, Vector3 fire, Vector3 axis, float halfLen, string meat)
        {
            try
            {
                GameObject root = new GameObject("CookingQTE_RemoteSpit");
                root.transform.position = fire + Vector3.up * SpitHeight;
                Material wood = SkewerStep.FindWoodMaterial();

                Transform spin = new GameObject("MeatSpin").transform;
                spin.SetParent(root.transform, false);
                // The rotation turns the cylinder's Y axis onto local Z, the spit axis.
                FireSpitController.AddCylinder(spin, Vector3.zero, Quaternion.Euler(90f, 0f, 0f), new Vector3(RodThickness, halfLen, RodThickness), wood);

                Transform crank = new GameObject("Crank").transform;
                crank.SetParent(root.transform, false);
                crank.localPosition = new Vector3(0f, 0f, halfLen + 0.04f);
                FireSpitController.AddCylinder(crank, new Vector3(0f, 0.085f, 0f), Quaternion.identity, new Vector3(0.028f, 0.085f, 0.028f), wood);
                FireSpitController.AddCylinder(crank, new Vector3(0f, CrankLength, 0.06f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.0315f, 0.07f, 0.0315f), wood);

                float postHeight = 0.34f;
                // Posts stand at 90% of the half-length; for example halfLen 0.8 puts them at z =
                // ±0.72.
                foreach (float z in new float[] { -halfLen * 0.9f, halfLen * 0.9f })
                {
                    FireSpitController.AddCylinder(root.transform, new Vector3(0f, -0.28f, z), Quaternion.identity, new Vector3(0.0455f, postHeight, 0.0455f), wood);
                }

                GameObject prefab = !string.IsNullOrEmpty(meat) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(meat) : null;
                if (prefab != null)
                {
                    GameObject visual = Studio.CreateWorldVisual(prefab, root.transform.position, Quaternion.identity, "RemoteSpitMeat");
                    if (visual != null)
                    {
                        Transform vt = visual.transform;
                        Bounds bounds = Studio.GetRendererBounds(visual);
                        if (bounds.size != Vector3.zero)
                        {
                            // Turns the longest side onto Z. A 90° yaw maps X to Z, a 90° pitch
                            // maps Y to Z, and a Z-longest item is left as it is.
                            if (bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z)
                                vt.rotation = Quaternion.Euler(0f, 90f, 0f) * vt.rotation;
                            else if (bounds.size.y >= bounds.size.x && bounds.size.y >= bounds.size.z)
                                vt.rotation = Quaternion.Euler(90f, 0f, 0f) * vt.rotation;
                            bounds = Studio.GetRendererBounds(visual);
                            // Scales the longest side to MeatLength: a 0.21 m side gives a scale
                            // of 2. The 0.01 floor prevents a divide by zero, and the clamp keeps
                            // the scale between 0.05 and 20.
                            float scale = MeatLength / Mathf.Max(0.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
                            vt.localScale = vt.localScale * Mathf.Clamp(scale, 0.05f, 20f);
                            bounds = Studio.GetRendererBounds(visual);
                            // Bounds are measured again after scaling, so this shift puts the
                            // meat's visual centre on the rod.
                            vt.position += root.transform.position - bounds.center;
                        }
                        // Parented with its world pose kept, so it turns with the spin node and,
                        // once the root is rotated below, with the root.
                        vt.SetParent(spin, true);
                        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>())
                        {
                            if (renderer != null && !(renderer is ParticleSystemRenderer)) r.MeatRenderers.Add(renderer);
                        }
                    }
                }

                // The axis is flattened; a near-vertical or zero axis falls back to world forward.
                axis.y = 0f;
                root.transform.rotation = Quaternion.LookRotation(axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.forward, Vector3.up);
                r.Prop = root;
                r.Spin = spin;
                r.Crank = crank;
                r.Tint = Color.white;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Diğer oyuncunun şişi kurulamadı: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the ladle once, then places it each frame from the smoothed angle and reach. The
        /// tip sits in the pot and the grip leans toward the player, raised so the shaft keeps
        /// LadleLength.
        /// </summary>
        private void TickStir(Player p, ZDO zdo, Remote r, float dt)
        {
            if (r.Prop == null) BuildStirProp(p, zdo, r);
            if (r.Prop != null && r.Ladle != null)
            {
                float k = 1f - Mathf.Exp(-PropSmooth * dt);
                r.StirA = Mathf.LerpAngle(r.StirA, zdo.GetFloat(KeyStirA, 0f), k);
                r.StirR = Mathf.Lerp(r.StirR, zdo.GetFloat(KeyStirR, 0.6f), k);

                // Frame built around the player: side is the horizontal perpendicular and away
                // points from the player into the pot. Angle 0 points sideways and 90 degrees
                // points away from the player.
                Vector3 toPlayer = p.transform.position - r.Mouth;
                toPlayer.y = 0f;
                toPlayer = toPlayer.sqrMagnitude > 0.001f ? toPlayer.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, toPlayer).normalized;
                Vector3 away = -toPlayer;
                float ang = r.StirA * Mathf.Deg2Rad;
                Vector3 dir = side * Mathf.Cos(ang) + away * Mathf.Sin(ang);

                // The tip sits reach × radius out from the mouth centre and LadleSink below it;
                // for example radius 0.5 and reach 0.6 put it 0.3 m out.
                Vector3 tip = r.Mouth + dir * (r.PotRadius * r.StirR) - Vector3.up * LadleSink;
                Vector3 grip = r.Mouth + toPlayer * (r.PotRadius * LadleLean) + dir * (r.PotRadius * 0.2f);
                Vector3 flat = grip - tip;
                flat.y = 0f;
                // Pythagoras fixes the grip height: a horizontal span of 0.4 gives rise =
                // sqrt(0.81 - 0.16) ≈ 0.81. Spans of about 0.9 or more hit the floor of sqrt(0.01)
                // = 0.1.
                float rise = Mathf.Sqrt(Mathf.Max(0.01f, LadleLength * LadleLength - flat.sqrMagnitude));
                grip = new Vector3(grip.x, tip.y + rise, grip.z);
                Vector3 shaft = grip - tip;

                // Unity's cylinder primitive is 2 units tall with a diameter of 1, so a Y scale of
                // half the shaft length spans the whole shaft.
                r.Ladle.position = (tip + grip) * 0.5f;
                r.Ladle.rotation = Quaternion.FromToRotation(Vector3.up, shaft.normalized);
                r.Ladle.localScale = new Vector3(LadleThickness, shaft.magnitude * 0.5f, LadleThickness);

                if (r.Dish != null)
                {
                    // The dish bobs ±0.012 m at 4 rad/s around its fitted height and keeps its XZ
                    // offset from the mouth.
                    r.Dish.position = new Vector3(r.Mouth.x + r.DishOffsetXZ.x,
                        r.DishBaseY + Mathf.Sin(Time.time * 4f) * 0.012f,
                        r.Mouth.z + r.DishOffsetXZ.z);
                }
            }
            r.LastPuff = -1;
            r.Weight = Mathf.MoveTowards(r.Weight, 1f, dt / LeanFadeIn);
            // Until the prop exists, which needs the pot to be loaded, the lean aims one metre
            // ahead of the player.
            Vector3 look = r.Prop != null ? r.Mouth : p.transform.position + p.transform.forward;
            ApplyLean(p, r, look, r.Weight * zdo.GetFloat(KeyLean, WorkLean));
        }

        /// <summary>
        /// Needs the claimed station's pot instance in the scene. If it is not loaded or has no
        /// renderers, this returns without a prop and TickStir tries again each frame. The radius
        /// is floored at 0.1.
        /// </summary>
        private static void BuildStirProp(Player p, ZDO zdo, Remote r)
        {
            try
            {
                ZDOID uid = zdo.GetZDOID(KeyStation);
                GameObject pot = ZNetScene.instance != null && uid != ZDOID.None ? ZNetScene.instance.FindInstance(uid) : null;
                if (pot == null) return;
                Bounds bounds = Studio.GetRendererBounds(pot);
                if (bounds.size == Vector3.zero) return;

                Vector3 mouth;
                float radius;
                CauldronScene.FindMouthIn(pot, bounds, out mouth, out radius);
                radius = Mathf.Max(0.1f, radius);
                r.Mouth = mouth;
                r.PotRadius = radius;

                GameObject root = new GameObject("CookingQTE_RemoteStir");
                Material wood = SkewerStep.FindWoodMaterial();
                // The collider is removed so the remote ladle takes no part in physics.
                GameObject ladle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Collider col = ladle.GetComponent<Collider>();
                if (col != null) Destroy(col);
                if (wood != null) ladle.GetComponent<MeshRenderer>().sharedMaterial = wood;
                ladle.transform.SetParent(root.transform, true);
                r.Ladle = ladle.transform;

                string dish = zdo.GetString(KeyItem, "");
                GameObject prefab = !string.IsNullOrEmpty(dish) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(dish) : null;
                if (prefab != null)
                {
                    // Spawned 2 m above the mouth and passed to FitDish. Its resulting height and
                    // XZ offset are stored as the base for the bob in TickStir.
                    GameObject visual = Studio.CreateWorldVisual(prefab, mouth + Vector3.up * 2f, Quaternion.identity, "RemoteStirDish");
                    if (visual != null)
                    {
                        WorldStirStep.FitDish(visual, mouth, radius, DishFillRemote);
                        visual.transform.SetParent(root.transform, true);
                        r.Dish = visual.transform;
                        r.DishBaseY = visual.transform.position.y;
                        r.DishOffsetXZ = new Vector3(visual.transform.position.x - mouth.x, 0f, visual.transform.position.z - mouth.z);
                    }
                }
                r.Prop = root;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Diğer oyuncunun kaşığı kurulamadı: " + e.Message);
            }
        }

        /// <summary>
        /// Shows a claimed station with no mini-game: leans toward the station position only when
        /// the lean is above zero, and mirrors the feast table and meat.
        /// </summary>
        private void TickWork(Player p, ZDO zdo, Remote r, float dt)
        {
            Vector3 fire = zdo.GetVec3(KeyFire, p.transform.position + p.transform.forward);
            float lean = zdo.GetFloat(KeyLean, WorkLean);
            r.LastPuff = -1;
            r.Weight = Mathf.MoveTowards(r.Weight, 1f, dt / LeanFadeIn);
            if (lean > 0f) ApplyLean(p, r, fire, r.Weight * lean);
            TickFeast(zdo, r, dt);
            ShowMeat(zdo, r);
        }

        /// <summary>
        /// Rebuilds the table when the item name changes. If the station instance is not loaded, it
        /// returns with no feast and tries again next frame.
        /// </summary>
        private static void TickFeast(ZDO zdo, Remote r, float dt)
        {
            string item = zdo.GetString(KeyFeast, "");
            if (string.IsNullOrEmpty(item))
            {
                if (r.Feast != null)
                {
                    r.Feast.Destroy();
                    r.Feast = null;
                }
                return;
            }
            if (r.Feast == null || r.Feast.ItemName != item)
            {
                if (r.Feast != null) r.Feast.Destroy();
                ZDOID uid = zdo.GetZDOID(KeyStation);
                GameObject table = ZNetScene.instance != null && uid != ZDOID.None ? ZNetScene.instance.FindInstance(uid) : null;
                r.Feast = table != null ? FeastTable.Create(item, table.transform) : null;
                if (r.Feast == null) return;
            }
            r.Feast.SetFill(zdo.GetFloat(KeyFeastFill, 0f), true);
            r.Feast.Tick(dt);
        }

        private void WatchResult(Player p, ZDO zdo)
        {
            int seq = zdo.GetInt(KeyResultSeq, 0);
            int seen;
            if (!_seenResult.TryGetValue(p, out seen))
            {
                _seenResult[p] = seq;
                return;
            }
            // Effects play only when the sequence has changed since the last reading.
            if (seq == seen) return;
            _seenResult[p] = seq;
            Player local = Player.m_localPlayer;
            if (local != null && Vector3.Distance(local.transform.position, p.transform.position) > SoundRange) return;
            RemoteResult(p, (ShowcaseTier)zdo.GetInt(KeyResult, 1));
        }

        /// <summary>
        /// Only Perfect, Good and Burnt produce effects; other tiers are ignored. The spark system
        /// is created on first use and shared by all remote players.
        /// </summary>
        private void RemoteResult(Player p, ShowcaseTier tier)
        {
            if (tier != ShowcaseTier.Perfect && tier != ShowcaseTier.Good && tier != ShowcaseTier.Burnt) return;
            if (_sparks == null) _sparks = BlowFireController.MakeParticles("CookingQTE_RemoteSparks", BlowFireController.SoftDot());

            Vector3 head = p.transform.position + Vector3.up * 1.8f;
            try
            {
                head = p.GetHeadPoint() + Vector3.up * 0.35f;
            }
            catch { }

            // Perfect emits 40 fast gold particles, Good 12 pale ones, and Burnt 10 larger grey
            // ones that rise straight up.
            int count = tier == ShowcaseTier.Good ? 12 : tier == ShowcaseTier.Perfect ? 40 : 10;
            Color color = tier == ShowcaseTier.Good ? new Color(1f, 1f, 0.9f, 0.9f)
                : tier == ShowcaseTier.Perfect ? GoldA
                : new Color(0.3f, 0.3f, 0.3f, 0.8f);

            for (int i = 0; i < count; i++)
            {
                // Adding 0.8·up before normalising tilts the random directions toward the sky.
                Vector3 dir = tier != ShowcaseTier.Burnt ? (Random.onUnitSphere + Vector3.up * 0.8f).normalized : Vector3.up;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = head + Random.insideUnitSphere * 0.1f,
                    velocity = dir * Random.Range(0.6f, tier == ShowcaseTier.Perfect ? 2.2f : 1f),
                    startSize = Random.Range(0.06f, tier == ShowcaseTier.Burnt ? 0.2f : 0.12f),
                    startLifetime = Random.Range(0.7f, 1.4f),
                    startColor = color
                }, 1);
            }

            if (OthersSound)
            {
                SfxKind kind = tier == ShowcaseTier.Good ? SfxKind.Good : tier == ShowcaseTier.Perfect ? SfxKind.Perfect : SfxKind.Burnt;
                Sfx.PlayAt(kind, head, RemoteVolume);
            }
        }

        /// <summary>
        /// A change in the puff counter starts a kick and a breath effect; the first value only
        /// sets the baseline.
        /// </summary>
        private void TickBlow(Player p, ZDO zdo, Remote r, float dt)
        {
            Vector3 fire = zdo.GetVec3(KeyFire, p.transform.position + p.transform.forward);
            float lean = zdo.GetFloat(KeyLean, 1f);
            int puff = zdo.GetInt(KeyPuff, 0);
            if (r.LastPuff < 0)
            {
                r.LastPuff = puff;
            }
            else if (puff != r.LastPuff)
            {
                r.LastPuff = puff;
                r.Kick = 1f;
                RemotePuff(p, fire);
            }
            r.Weight = Mathf.MoveTowards(r.Weight, 1f, dt / LeanFadeIn);
            // Kick falls from 1 to 0 over 0.28 s, and ApplyLean uses sin(kick·π), so the extra
            // bend rises and falls with no jump at either end.
            r.Kick = Mathf.Max(0f, r.Kick - dt / KickTime);
            if (lean > 0f) ApplyLean(p, r, fire, r.Weight * lean);
            ShowMeat(zdo, r);
        }

        /// <summary>
        /// Looks up the station by id and caches it until the id changes. Each mask bit selects a
        /// slot: mask 0 with slot 2 becomes 4, which is slot 2 only. The tint browns by up to 75%
        /// with cook and then chars by up to 85% with burn.
        /// </summary>
        private static void ShowMeat(ZDO zdo, Remote r)
        {
            int slot = zdo.GetInt(KeySlot, -1);
            string item = zdo.GetString(KeyItem, "");
            if (slot < 0 || string.IsNullOrEmpty(item)) return;

            ZDOID uid = zdo.GetZDOID(KeyStation);
            if (uid != r.StationId || r.Station == null)
            {
                r.StationId = uid;
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
                r.Station = go != null ? go.GetComponent<CookingStation>() : null;
            }
            CookingStation station = r.Station;
            // A slot past the station's slot count shows nothing.
            if (station == null || station.m_slots == null || slot >= station.m_slots.Length) return;

            int mask = zdo.GetInt(KeyMask, 0);
            if (mask == 0) mask = 1 << slot;
            float cook = zdo.GetFloat(KeyCook, 0f);
            float burn = zdo.GetFloat(KeyBurn, 0f);
            Color tint = Color.Lerp(Color.white, BlowFireController.BrownColor, Mathf.Clamp01(cook) * 0.75f);
            tint = Color.Lerp(tint, BlowFireController.CharColor, Mathf.Clamp01(burn) * 0.85f);

            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                StationCalls.SetSlotVisual(station, i, item, true, CookingStation.Status.NotDone);
                foreach (Renderer renderer in station.m_slots[i].GetComponentsInChildren<Renderer>())
                {
                    if (renderer == null || renderer is ParticleSystemRenderer) continue;
                    renderer.GetPropertyBlock(_mpb);
                    _mpb.SetColor("_Color", tint);
                    renderer.SetPropertyBlock(_mpb);
                }
            }
        }

        /// <summary>
        /// s scales the whole pose. The method restores bones left unchanged since the last write,
        /// saves their base, applies pitch and yaw, then records what it wrote.
        /// </summary>
        private static void ApplyLean(Player p, Remote r, Vector3 fire, float s)
        {
            if (r.Bones == null) r.Bones = FindBones(p);
            if (r.Cloth == null) r.Cloth = new CapeGuard(p, true);
            r.Cloth.Tick();

            // sin(kick·π) peaks at 1 when kick is 0.5 and is 0 at both 0 and 1.
            float kick = Mathf.Sin(r.Kick * Mathf.PI);
            Vector3 right = p.transform.right;
            Vector3 toFire = fire - p.transform.position;
            toFire.y = 0f;
            // The signed yaw toward the fire is clamped to ±40°. Neck and head each add half of
            // yaw·s, and the head also inherits the neck's turn, so a 60° fire angle at s = 1
            // turns the head about 40° in total.
            float yaw = toFire.sqrMagnitude > 0.001f
                ? Mathf.Clamp(Vector3.SignedAngle(p.transform.forward, toFire, Vector3.up), -HeadYawMax, HeadYawMax)
                : 0f;

            for (int i = 0; i < 4; i++)
            {
                Transform bone = r.Bones[i];
                if (bone == null) continue;
                // The same untouched-bone check as in Update, for any bone still flagged from the
                // last write.
                if (r.Has[i] && Mathf.Abs(Quaternion.Dot(bone.localRotation, r.Written[i])) > 0.999999f) bone.localRotation = r.Base[i];
                r.Base[i] = bone.localRotation;
            }
            for (int i = 0; i < 4; i++)
            {
                Transform bone = r.Bones[i];
                if (bone == null) continue;
                // Pitches about the player's right axis, and the rotations add up down the chain.
                // At s = 0.55 the spine gets 4.4°, chest 5.5°, neck 5.5° and head 7.7°.
                bone.rotation = Quaternion.AngleAxis((LeanAngles[i] + KickAngles[i] * kick) * s, right) * bone.rotation;
                if (i >= 2) bone.rotation = Quaternion.AngleAxis(yaw * 0.5f * s, Vector3.up) * bone.rotation;
            }
            for (int i = 0; i < 4; i++)
            {
                Transform bone = r.Bones[i];
                if (bone == null) continue;
                // Stores the local rotations just written, so the next check can tell whether
                // something has rewritten them.
                r.Written[i] = bone.localRotation;
                r.Has[i] = true;
            }
        }

        /// <summary>
        /// Uses the humanoid avatar's bones first and falls back to a name search for each bone
        /// still missing. Entries can stay null, and callers skip them.
        /// </summary>
        internal static Transform[] FindBones(Player p)
        {
            Transform[] bones = new Transform[4];
            Animator animator = p.GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                bones[0] = animator.GetBoneTransform(HumanBodyBones.Spine);
                bones[1] = animator.GetBoneTransform(HumanBodyBones.Chest);
                bones[2] = animator.GetBoneTransform(HumanBodyBones.Neck);
                bones[3] = animator.GetBoneTransform(HumanBodyBones.Head);
            }
            string[] names = new string[] { "Spine", "Spine1", "Neck", "Head" };
            for (int i = 0; i < 4; i++)
            {
                if (bones[i] != null) continue;
                foreach (Transform t in p.GetComponentsInChildren<Transform>())
                {
                    if (t.name == names[i])
                    {
                        bones[i] = t;
                        break;
                    }
                }
            }
            return bones;
        }

        /// <summary>
        /// Emits 24 particles from a point 0.14 m ahead of the head toward the fire and 0.07 m
        /// below it, aimed at the fire at about 1.9 m/s with spread. The particles always show, but
        /// the sound plays only within SoundRange of that point.
        /// </summary>
        private void RemotePuff(Player p, Vector3 fire)
        {
            if (_breath == null) _breath = BlowFireController.MakeParticles("CookingQTE_RemoteBreath", BlowFireController.SoftDot());
            Vector3 head = p.transform.position + Vector3.up * 1f;
            try
            {
                head = p.GetHeadPoint();
            }
            catch { }
            Vector3 flat = fire - head;
            flat.y = 0f;
            Vector3 mouth = head + (flat.sqrMagnitude > 0.001f ? flat.normalized : p.transform.forward) * 0.14f - Vector3.up * 0.07f;
            Vector3 dir = (fire - mouth).normalized;
            for (int i = 0; i < 24; i++)
            {
                _breath.Emit(new ParticleSystem.EmitParams
                {
                    position = mouth + Random.insideUnitSphere * 0.02f,
                    velocity = (dir + Random.insideUnitSphere * 0.18f) * 1.9f * Random.Range(0.75f, 1.2f),
                    startSize = Random.Range(0.08f, 0.14f),
                    startLifetime = Random.Range(0.5f, 0.8f),
                    startColor = BlowFireController.BreathColor
                }, 1);
            }
            if (!OthersSound) return;
            Player local = Player.m_localPlayer;
            if (local != null && Vector3.Distance(local.transform.position, mouth) > SoundRange) return;
            Sfx.PlayAt(SfxKind.Puff, mouth, RemoteVolume);
        }

        /// <summary>
        /// Destroys the particle systems made on first use, then all remote visuals.
        /// </summary>
        private void OnDestroy()
        {
            if (_breath != null) Destroy(_breath.gameObject);
            if (_sparks != null) Destroy(_sparks.gameObject);
            ClearRemotes();
        }
    }
}
