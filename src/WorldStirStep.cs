/*
 * Runs a stirring minigame beside a cauldron in the game world. It places the camera by the pot,
 * puts a scaled copy of the dish and a cylinder ladle in the pot mouth, and draws a screen-space
 * ring projected onto that mouth. TryCreate builds the world props and undoes them if any step
 * fails. The caller then uses Build, Begin and Tick once per frame, and finally Dispose, which
 * re-enables hidden renderers and destroys everything created here. In plain mode the cursor has
 * to circle the ring clockwise for the required laps before time runs out. In scorch mode the pot
 * floor is split into ten zones that heat under drifting hot spots, cool only while the ladle
 * sweeps across them, and burn for good once full.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// 在世界里的大锅旁搅拌：镜头架近锅口，光标绕着锅画圈带动长柄勺。
    /// 不粘锅模式下锅底分成若干格，各格不断升温，用勺子刮过才降温，热满即烧糊。
    /// </summary>
    public class WorldStirStep : IMinigameStep, IGhostDemo
    {
        /// <summary>
        /// Used both for scoring laps in plain mode and for the estimate in EstimatedPoints, so two
        /// laps are worth 1 point.
        /// </summary>
        public const float LapPoints = 0.5f;  // 每圈的分数
        const float MaxAngleStep = 1.2f;      // 单帧最大角位移（弧度），光标瞬移时不算进度
        /// <summary>
        /// Added to the pot radius to get the minimum horizontal distance PlaceAtCauldron asks the
        /// view to keep between the pot bottom and the camera.
        /// </summary>
        const float StandGap = 0.5f;          // 锅壁到镜头的留白
        /// <summary>
        /// Margin added beyond the fire's outer edge when the fire sits farther out than the pot
        /// wall.
        /// </summary>
        const float FireGap = 0.55f;          // 镜头离炉火外缘
        /// <summary>
        /// Maximum extra zoom, reached when plain progress hits the goal or when scorch time runs
        /// out.
        /// </summary>
        const float ZoomIn = 0.12f;
        /// <summary>
        /// Dish widths as a share of the pot diameter: DishFill in plain mode, and the smaller
        /// ScorchDishFill in scorch mode so the zone disc stays visible.
        /// </summary>
        const float DishFill = 0.7f;
        const float DishAboveSoup = 0.08f;
        /// <summary>
        /// Starting and reset value of _reach, the ladle bowl's distance from the pot centre as a
        /// fraction of the pot radius.
        /// </summary>
        const float LadleReach = 0.6f;        // 长柄勺伸出锅口的比例
        /// <summary>
        /// World length of the whole ladle; PlaceLadle solves the handle height so the cylinder
        /// keeps this length.
        /// </summary>
        const float LadleLength = 0.9f;
        const float LadleLean = 0.35f;        // 勺柄离开垂直的程度
        const float LadleThickness = 0.03f;
        const float LadleSink = 0.08f;        // 勺碗吃进药水的深度

        // ── 不粘锅 ──
        public const int ScorchZones = 10;
        /// <summary>
        /// Radius fractions of the inner hole, the middle ring and the outer edge of the zone disc
        /// mesh.
        /// </summary>
        const float ScorchInner = 0.3f;   // 碗底心那一圈
        const float ScorchOuter = 0.97f;  // 碗边
        const float ScorchLift = 0.02f;   // 浅浅浮在锅面上
        const float ScorchDishFill = 0.4f;
        /// <summary>
        /// Each zone starts with a random heat between 0 and this value, so no zone begins near
        /// burning.
        /// </summary>
        const float StartHeatMax = 0.25f;
        const float SpotDrift = 0.12f;    // 热区每秒转过的圈数
        /// <summary>
        /// Seconds a hot spot keeps its direction before reversing; the first interval is drawn
        /// from 1 to 3 seconds instead.
        /// </summary>
        const float SpotTurnMin = 1.5f, SpotTurnMax = 4f;
        /// <summary>
        /// Share of the cooling that also reaches each of the two neighbouring zones, so a sweep
        /// cools three zones at once.
        /// </summary>
        const float ScrapeNeighbor = 0.35f; // 两侧的格子分一小份
        /// <summary>
        /// Threshold on the smoothed cursor speed, measured in ellipse-normalised units per second.
        /// </summary>
        const float ScrapeMoveMin = 0.3f;   // 勺子快过这个速度才算在刮
        const float GlowWidth = 0.12f;             // 火焰带外缘的宽度，相对锅半径
        const int SegmentsPerZone = 6;             // 每格的弧分段数
        const float DangerAt = 0.7f;               // 超过这个热度就开始闪
        const float RingGap = 4f;                  // 中心环扇区之间的空隙（度）
        const float LapDoneAlpha = 0.18f;

        // ── 桌边摆放 ──
        const float TableGap = 0.45f;
        /// <summary>
        /// A dish taller than 1.15 times its widest horizontal size is treated as upright and is
        /// not laid flat.
        /// </summary>
        const float TallRatio = 1.15f;        // 超过这个长宽比当作直立的物件
        const float TallMaxHeight = 1.1f;
        const float TallRaise = 0.25f;

        /// <summary>
        /// Camera rigs given in the order back, side, height, which matches the order StandRig
        /// parses from its setting.
        /// </summary>
        static readonly CamRig SitRig = new CamRig(0.9f, 0.5f, 1.9f);
        static readonly CamRig DefaultStandRig = new CamRig(0.25f, 0.85f, 2.5f);

        /// <summary>
        /// Zone colours run from faint clean, through warm, to toast as heat rises; burnt zones use
        /// ScorchBurnt.
        /// </summary>
        static readonly Color ScorchClean = new Color(0.95f, 0.88f, 0.65f, 0.12f);
        static readonly Color ScorchWarm = new Color(0.95f, 0.55f, 0.15f, 0.7f);
        static readonly Color ScorchToast = new Color(0.75f, 0.2f, 0.08f, 0.85f);
        static readonly Color ScrapeGlow = new Color(1f, 0.97f, 0.85f, 0.7f);

        /// <summary>
        /// Colours for the screen ring segments, in the same heat order as the world disc colours.
        /// </summary>
        static readonly Color RingClean = new Color(0.45f, 0.9f, 0.35f, 0.9f);
        static readonly Color RingWarm = new Color(1f, 0.82f, 0.2f, 0.95f);
        static readonly Color RingHot = new Color(1f, 0.22f, 0.12f, 1f);
        static readonly Color RingBurnt = new Color(0.08f, 0.06f, 0.05f, 0.95f);
        static readonly Color RingBack = new Color(0f, 0f, 0f, 0.5f); // 铺满中心环的暗底
        static readonly Color ScorchBurnt = new Color(0.13f, 0.09f, 0.07f, 0.93f);
        static readonly Color ScorchFlash = new Color(0.95f, 0.35f, 0.2f, 0.95f);
        static readonly Color GlowColor = new Color(1f, 0.55f, 0.12f, 0.55f);
        static readonly Color SteamColor = new Color(0.85f, 0.82f, 0.76f, 0.55f);
        static readonly Color SootColor = new Color(0.12f, 0.1f, 0.09f, 0.7f);

        /// <summary>
        /// Index order is fixed: SetupScorchRules reads slot 0 as heat rate, 1 as hot-spot
        /// multiplier, 2 as scrape strength and 3 as time limit.
        /// </summary>
        static readonly float[] DefaultTune = {
            0.12f,  // 加热速度
            2.4f,   // 热区倍率
            1.6f,   // 刮底力度
            8f,     // 时限（秒）
        };

        /// <summary>
        /// Colours for the plain-mode ring: idle before Begin, inside the band while stirring, and
        /// outside it.
        /// </summary>
        static readonly Color RingIdle = new Color(0.75f, 0.75f, 0.7f, 0.45f);
        static readonly Color RingIn = new Color(0.39f, 0.75f, 0.13f, 0.55f);
        static readonly Color RingOut = new Color(0.89f, 0.29f, 0.29f, 0.55f);
        static readonly Color ArcColor = new Color(0.94f, 0.62f, 0.15f, 0.55f);
        static readonly Color DoneColor = new Color(0.45f, 0.85f, 0.35f, 0.6f);

        static float RequiredLaps => Easy.F(2f, 1f);
        /// <summary>
        /// Read again on every access, so it follows the current values of its inputs.
        /// </summary>
        static float TimeLimit => Easy.F(Tier.StirLapTime * RequiredLaps, 30f);

        /// <summary>站立时的镜头，可由配置覆盖（后、侧、高三个数）。</summary>
        static CamRig StandRig { get {
            // Parses up to three numbers separated by spaces, semicolons, slashes or tabs, with
            // commas read as decimal points. A missing or unparsable token keeps its default, so
            // "0.4" alone changes only the back distance.
            var def = DefaultStandRig;
            if (Plugin.StirCamera == null || string.IsNullOrEmpty(Plugin.StirCamera.Value))
                return def;
            var p = Plugin.StirCamera.Value.Split(new[]{' ', ';', '/', '\t'}, System.StringSplitOptions.RemoveEmptyEntries);
            var f = new[]{ def.Back, def.Side, def.Height };
            for (int i = 0; i < p.Length && i < 3; i++)
                if (float.TryParse(p[i].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)) f[i] = v;
            return new CamRig(f[0], f[1], f[2]);
        }}

        /// <summary>不粘锅的手调参数（配置覆盖）：加热速度、热区倍率、刮底力度、时限秒数。</summary>
        static float[] Tune { get {
            // Cloned so that overriding values never changes the shared defaults between steps.
            var vals = (float[])DefaultTune.Clone();
            if (Plugin.StirScorchTune == null || string.IsNullOrEmpty(Plugin.StirScorchTune.Value))
                return vals;
            var p = Plugin.StirScorchTune.Value.Split(new[]{' ', ';', '/', '\t'}, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < p.Length && i < vals.Length; i++)
                if (float.TryParse(p[i].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0f) vals[i] = v;
            return vals;
        } }

        /// <summary>
        /// Scorch mode is on when the setting does not exist, and otherwise follows its value.
        /// </summary>
        static bool ScorchOn => Plugin.StirScorch == null || Plugin.StirScorch.Value;

        /// <summary>这一步预计能拿到的分数。</summary>
        internal static float EstimatedPoints
        {
            get
            {
                // Without scorch, or when WorldStir is turned off, the estimate uses lap points;
                // otherwise it is one point per zone, which is 10.
                if (!ScorchOn || (Plugin.WorldStir != null && !Plugin.WorldStir.Value))
                    return Easy.I(2, 1) * LapPoints;
                return ScorchZones;
            }
        }

        readonly CraftingStation _station;
        readonly WorldView _view;
        /// <summary>
        /// Station renderers disabled by HideAboveMouth; Cleanup turns back on only these
        /// renderers.
        /// </summary>
        readonly List<Renderer> _hiddenAbove = new List<Renderer>();

        // 2D 元素按世界→屏幕投影（投到 _center、半轴 (_ax,_by)）
        float _ax = 1f, _by = 1f;
        Vector3 _worldRight = Vector3.right;
        Vector3 _worldFwd = Vector3.forward;

        Vector3 _mouth;
        float _potRadius;
        /// <summary>
        /// Plain-mode limit; SetupScorchRules replaces it with the scorch time when scorch mode is
        /// on.
        /// </summary>
        float _timeLeft = TimeLimit;
        /// <summary>
        /// Cursor angle on screen, in radians, counter-clockwise from the right; the starting value
        /// points straight down toward the viewer.
        /// </summary>
        float _mouseAngle = -Mathf.PI / 2f;
        float _reach = LadleReach;
        int _spoonZone = -1;   // 勺子正覆盖的那格，-1 = 没搅到

        GameObject _dishPivot;
        GameObject _dish;
        GameObject _ladle;
        Quaternion _dishBaseRot;
        float _baseDishY;

        GameObject _root;
        RectTransform _rootRT;
        Image _ringBg;
        Image _lapDone;
        Image _arc;
        Image _spoonImg;
        RectTransform _ringBgRT, _lapDoneRT, _arcRT;
        RectTransform _marker, _spoon;
        Text _info;
        ResultMarks _marks;
        HudBar _timeBar;
        CursorHider _cursor;

        Vector2 _center;
        bool _running, _finished, _success, _inRing;
        float _progress;             // 弧度
        /// <summary>
        /// Angle from the previous frame; null after the cursor leaves the ring, so re-entering
        /// does not count a jump.
        /// </summary>
        float? _lastAngle;
        float _speed;
        /// <summary>
        /// _bounce is set to 1 on each new lap and decays at 3 per second, driving the dish hop and
        /// swell.
        /// </summary>
        float _time, _bounce;
        /// <summary>
        /// Number of full laps already celebrated, so each lap triggers the bounce only once.
        /// </summary>
        int _lapsShown;

        // ── 不粘锅 ──
        readonly bool _scorch;
        /// <summary>
        /// Copied from Tune once per step, so a settings change does not affect a step already
        /// running.
        /// </summary>
        float _heatRate, _hotMul, _scrape, _scorchTime;
        float[] _heat;        // 0 刚刮过 … 1 烧了
        bool[] _burnt;
        float[] _flash;       // 刚烧掉那一下的高亮
        float[] _scrapeGlow;  // 正在刮的那格
        Image[] _ringSegs;
        RectTransform _ringSegRoot;
        float _hissT;
        float[] _spotAngle;   // 世界角度
        /// <summary>
        /// Each hot spot's direction is +1 or -1; _spotTurn is the seconds left before that spot
        /// reverses.
        /// </summary>
        float[] _spotDir;
        float[] _spotTurn;
        Vector2? _lastNrm;    // 勺子的归一化坐标，算刮的速度用

        GameObject _discGO, _glowGO;
        Mesh _disc, _glow;
        Color[] _discColors, _glowColors;
        ParticleSystem _smoke;

        /// <summary>
        /// Scorch mode is fixed at construction; every later branch reads _scorch, not the live
        /// setting.
        /// </summary>
        private WorldStirStep(CraftingStation station, WorldView view)
        {
            _station = station;
            _view = view;
            _scorch = ScorchOn;
            if (_scorch) SetupScorchRules();
        }

        internal static WorldStirStep TryCreate(CraftingStation station, ItemDrop dish, WorldView view)
        {
            // Null means the caller must fall back; the Setup failure log suggests an in-studio
            // stir is used instead.
            if (station == null || dish == null || view == null) return null;
            var step = new WorldStirStep(station, view);
            try
            {
                // A false result or an exception both end in Cleanup, which undoes renderers
                // hidden so far and destroys props already built.
                if (step.Setup(dish)) return step;
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Dünyada karıştırma kurulamadı: " + ex?.ToString());
            }
            step.Cleanup();
            return null;
        }

        float TotalAngle => RequiredLaps * Mathf.PI * 2f;
        float Fraction => Mathf.Clamp01(_progress / TotalAngle);

        private bool Setup(ItemDrop dishItem)
        {
            // The camera must be placed first, because the mouth and radius it finds are used by
            // every later step, and PlaceLadle reads _view.Axis.
            if (!PlaceAtCauldron(_station, _view, out _mouth, out _potRadius))
            {
                Log.Info("[ChefsKiss] Kazanın etrafında kameraya yer yok, stüdyoda karıştırılacak");
                return false;
            }
            BuildDish(dishItem);
            BuildLadle();
            HideAboveMouth();
            if (_scorch) BuildScorch();
            // Paired with NetSync.EndProp in Cleanup, which runs on failure as well as on Dispose.
            NetSync.BeginStir(dishItem.gameObject.name);
            return true;
        }

        /// <summary>把镜头架在大锅旁，留出锅壁和炉火的余地。</summary>
        internal static bool PlaceAtCauldron(CraftingStation station, WorldView view,
            out Vector3 mouth, out float radius)
        {
            // The outputs get defaults before any early return, so callers always see a radius of
            // at least 0.1.
            mouth = Vector3.zero; radius = 0.1f;
            if (station == null || view == null) return false;
            var hb = Studio.GetRendererBounds(station.gameObject);
            if (hb.size == Vector3.zero) return false;
            CauldronScene.FindMouthIn(station.gameObject, hb, out mouth, out radius);
            radius = Mathf.Max(0.1f, radius);

            // A view that is already placed is not moved again; only the mouth and radius are
            // refreshed and its framing result is reused.
            if (view.IsPlaced) return view.Framed;

            var bottom = new Vector3(mouth.x, hb.min.y, mouth.z);
            var fire = CauldronScene.FindNearbyFire(station);
            // Example: a pot radius of 0.6 needs 1.1. A fire centre 0.4 away with a half-width of
            // 0.5 gives 0.9 + 0.55 = 1.45, so 1.45 is used.
            var needR = radius + StandGap;
            if (fire != null)
            {
                var fb = Studio.GetRendererBounds(fire.gameObject);
                if (fb.size != Vector3.zero)
                {
                    // Only horizontal distance counts; the height difference between the fire and
                    // the pot bottom is dropped.
                    var off = fb.center - bottom; off.y = 0f;
                    var fr = off.magnitude + Mathf.Max(fb.extents.x, fb.extents.z);
                    needR = Mathf.Max(needR, fr + FireGap);   // 留出火焰外缘的余地
                }
            }
            view.Place(bottom, needR, mouth, SitRig, StandRig, station, fire);
            if (!view.Framed) return false;
            // Choices returns the animation list and the index to use; an empty list leaves the
            // current animation.
            var pool = PlayerAnim.Choices(out int pick);
            if (pool.Count > 0) view.SetAnimation(pool[pick].Value);
            return true;
        }

        /// <summary>把镜头架在工作台最靠近玩家的那一面前。</summary>
        /// <param name="station">工作台。</param>
        /// <param name="view">舞台。</param>
        /// <returns>是否架得下。</returns>
        internal static bool PlaceAtTable(CraftingStation station, WorldView view)
        {
            // Unlike PlaceAtCauldron, an already-placed view is checked before the station bounds
            // are measured.
            if (station == null || view == null) return false;
            if (view.IsPlaced) return view.Framed;

            var b = Studio.GetRendererBounds(station.gameObject);
            if (b.size == Vector3.zero) return false;

            var player = Player.m_localPlayer;
            // Without a local player, a point 2 units against the station's forward direction from
            // the centre is used.
            var pp = player != null ? player.transform.position : b.center - station.transform.forward * 2f;
            // Moving the reference point to the centre height makes the nearest-point search
            // mostly horizontal.
            pp.y = b.center.y;
            // The bounds' nearest point is the fallback when no collider gives a usable point.
            var a = b.ClosestPoint(pp);
            var d = float.MaxValue;
            foreach (var col in station.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger || !col.enabled) continue;
                // Non-convex mesh colliders are skipped because Physics ClosestPoint only supports
                // convex mesh colliders.
                if (col is MeshCollider mc && !mc.convex) continue;
                Vector3 cp;
                try { cp = col.ClosestPoint(pp); } catch { continue; }
                if ((cp - pp).sqrMagnitude < 0.0001f) continue;          // 站在碰撞器里，最近点退化成自己
                var dd = (cp - pp).sqrMagnitude;
                if (dd < d) { d = dd; a = cp; }
            }
            // The standing point is dropped to the floor of the station's bounds.
            a.y = b.min.y;
            var o = b.center - a;
            o.y = 0f;
            // The look target moves at most 0.3 from the standing point toward the centre and is
            // raised to the top of the bounds. Example: with the centre 1.2 away, the target is
            // 0.3 inward.
            var look = a + (o.sqrMagnitude > 0.0001f ? o.normalized * Mathf.Min(0.3f, o.magnitude) : Vector3.zero);
            look.y = b.max.y;
            view.Place(a, TableGap, look, SitRig, StandRig, station);
            if (!view.Framed) return false;
            var ip = CauldronUIController.StationAnim(station);
            if (ip != 0) view.SetAnimation(ip);
            return true;
        }

        /// <summary>按锅口大小缩放并摆好菜品模型。</summary>
        /// <param name="dish">模型实例。</param>
        /// <param name="mouth">目标中心。</param>
        /// <param name="radius">目标半径。</param>
        /// <param name="fill">目标占比。</param>
        internal static void FitDish(GameObject dish, Vector3 mouth, float radius, float fill)
        {
            // Scaling multiplies the existing local scale, so it is relative to how the model was
            // spawned.
            var t = dish.transform;
            var b = Studio.GetRendererBounds(dish);
            if (b.size == Vector3.zero) return;
            var tall = b.size.y > TallRatio * Mathf.Max(b.size.x, b.size.z);   // 直立的物件
            if (!tall)
            {
                // 最薄的一边转成朝上
                if (b.size.x < b.size.y && b.size.x <= b.size.z)
                    t.rotation = Quaternion.Euler(0, 0, 90) * t.rotation;
                else if (b.size.z < b.size.y && b.size.z < b.size.x)
                    t.rotation = Quaternion.Euler(90, 0, 0) * t.rotation;
                // Bounds are measured again because rotation changes the world-axis sizes.
                b = Studio.GetRendererBounds(dish);
            }
            // Example: radius 0.5 and fill 0.7 give a target width of 0.7; a widest side of 0.35
            // gives a scale of 2. The 0.01 floor avoids dividing by zero.
            var s = radius * 2f * fill / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z));

            // 直立的物件另按高度限制
            if (tall)
                s = Mathf.Min(s, radius * TallMaxHeight / Mathf.Max(0.01f, b.size.y));

            // The clamp keeps broken bounds from shrinking or blowing up the model.
            t.localScale *= Mathf.Clamp(s, 0.05f, 30f);
            b = Studio.GetRendererBounds(dish);
            // A flat dish is moved so its top sits 0.08 radius above the mouth; an upright one is
            // centred 0.25 radius above it.
            var tgtY = tall ? mouth.y + radius * TallRaise : mouth.y + radius * DishAboveSoup - b.size.y * 0.5f;
            t.position += new Vector3(mouth.x, tgtY, mouth.z) - b.center;
        }

        private void BuildDish(ItemDrop dishItem)
        {
            // Spawned 2 units above the mouth, then moved into place by FitDish.
            _dish = Studio.CreateWorldVisual(dishItem.gameObject, _mouth + Vector3.up * 2f,
                Quaternion.identity, "StirDish");
            if (_dish == null) return;

            FitDish(_dish, _mouth, _potRadius, _scorch ? ScorchDishFill : DishFill);

            var b = Studio.GetRendererBounds(_dish);
            // The pivot stands on the pot axis, so turning it spins the dish around the pot
            // centre, not around the model's own origin.
            var pivotPos = new Vector3(_mouth.x, b.center.y, _mouth.z);
            // 包一层负责围着锅心转
            _dishPivot = new GameObject("CookingQTE_StirDishPivot");
            _dishPivot.transform.position = pivotPos;
            // worldPositionStays keeps the dish where FitDish put it while it becomes a child of
            // the pivot.
            _dish.transform.SetParent(_dishPivot.transform, true);
            _dishBaseRot = _dishPivot.transform.rotation;
            _baseDishY = pivotPos.y;
        }

        private void BuildLadle()
        {
            _ladle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _ladle.name = "CookingQTE_Ladle";
            var col = _ladle.GetComponent<Collider>();
            // The collider is removed so the ladle does not push or block anything near the
            // cauldron.
            if (col != null) Object.Destroy(col);
            var mat = SkewerStep.FindWoodMaterial();
            if (mat != null) _ladle.GetComponent<MeshRenderer>().sharedMaterial = mat;
            PlaceLadle();
        }

        /// <summary>
        /// 长柄勺：一头垂在锅里（勺碗吃进液面），另一头斜着伸向镜头这一侧。
        /// 光标转到哪，勺碗就在锅里转到哪。
        /// </summary>
        private void PlaceLadle()
        {
            if (_ladle == null) return;
            // Sends the angle and reach on every call, including ghost demo frames and the reset
            // in GhostEnd.
            NetSync.StirState(_mouseAngle, _reach);
            // The direction is built from the camera-aligned horizontal axes, so moving the cursor
            // right on screen moves the bowl right in the world.
            var dir = _worldRight * Mathf.Cos(_mouseAngle) + _worldFwd * Mathf.Sin(_mouseAngle);
            var bowl = _mouth + dir * (_potRadius * _reach) - Vector3.up * LadleSink;
            var axis = _view.Axis;
            // The handle top leans toward the view axis by 0.35 radius and outward along the bowl
            // direction by 0.2 radius.
            var top = _mouth + axis * (_potRadius * LadleLean) + dir * (_potRadius * 0.2f);
            var flat = top - bowl;
            flat.y = 0f;
            // The height is solved so the ladle keeps LadleLength. Example: a horizontal span of
            // 0.5 gives sqrt(0.81 - 0.25) ≈ 0.75 of rise. The 0.01 floor keeps the root valid when
            // the span exceeds the length.
            var rise = Mathf.Sqrt(Mathf.Max(0.01f, LadleLength * LadleLength - flat.sqrMagnitude));
            top = new Vector3(top.x, bowl.y + rise, top.z);
            var span = top - bowl;
            _ladle.transform.position = (bowl + top) * 0.5f;
            _ladle.transform.rotation = Quaternion.FromToRotation(Vector3.up, span.normalized);
            // Unity's cylinder primitive is 2 units tall, so a Y scale of half the span gives the
            // exact length.
            _ladle.transform.localScale = new Vector3(LadleThickness, span.magnitude * 0.5f, LadleThickness);
        }

        /// <summary>藏起锅口以上会挡住镜头的部件。</summary>
        private void HideAboveMouth()
        {
            foreach (var r in _station.GetComponentsInChildren<Renderer>())
            {
                // Renderers that are already disabled are skipped, so Cleanup never turns on
                // something that started off; particles stay visible.
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                // Only renderers lying wholly above the mouth plus 0.1 radius are hidden, so
                // anything reaching down into the pot stays.
                if (r.bounds.min.y > _mouth.y + _potRadius * 0.1f)
                {
                    r.enabled = false;
                    _hiddenAbove.Add(r);
                }
            }
        }

        private void Cleanup()
        {
            // Safe to call after a partial setup: every object is null-checked, and the fields are
            // cleared so a second call does nothing more.
            NetSync.EndProp();
            foreach (var r in _hiddenAbove)
                if (r != null) r.enabled = true;
            _hiddenAbove.Clear();
            // The dish is a child of the pivot, so destroying the pivot also removes the dish.
            if (_dishPivot != null) Object.Destroy(_dishPivot);
            else if (_dish != null) Object.Destroy(_dish);
            if (_ladle != null) Object.Destroy(_ladle);
            if (_discGO != null) Object.Destroy(_discGO);
            if (_glowGO != null) Object.Destroy(_glowGO);
            if (_disc != null) Object.Destroy(_disc);
            if (_glow != null) Object.Destroy(_glow);
            if (_smoke != null) Object.Destroy(_smoke.gameObject);
            _discGO = _glowGO = null;
            _disc = _glow = null;
            _smoke = null;
            _dishPivot = null;
            _dish = null;
            _ladle = null;
        }

        // ── IMinigameStep ─────────────────────────────────────────────────────────

        public void Build(Transform parent)
        {
            // The plain ring, lap ring, arc, marker, spoon and text are always created; marks and
            // the time bar only exist in plain mode, and scorch mode hides the plain ring and adds
            // its segmented ring.
            _root = new GameObject("WorldStirStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rootRT = (RectTransform)_root.transform;
            _cursor = _root.AddComponent<CursorHider>();

            _ringBg = CreateRingImage(CauldronStirStep.RingSprite, RingIdle, out _ringBgRT);
            _lapDone = CreateRingImage(CauldronStirStep.RingSprite,
                new Color(ArcColor.r, ArcColor.g, ArcColor.b, LapDoneAlpha), out _lapDoneRT);
            // Shown by UpdateVisuals once at least one full lap is done, as a faint complete ring
            // under the arc.
            _lapDone.gameObject.SetActive(false);
            _arc = CreateRingImage(CauldronStirStep.RingSprite, ArcColor, out _arcRT);
            // The arc fills radially from the top, clockwise, matching the required stir
            // direction.
            _arc.type = Image.Type.Filled;
            _arc.fillMethod = Image.FillMethod.Radial360;
            _arc.fillOrigin = (int)Image.Origin360.Top;
            _arc.fillClockwise = true;
            _arc.fillAmount = 0f;

            var markerGo = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(10f, 10f), Vector2.zero);
            markerGo.GetComponent<Image>().raycastTarget = false;
            // Turned 45 degrees so the square reads as a diamond above the ring.
            markerGo.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            _marker = (RectTransform)markerGo.transform;

            var spoonGo = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(18f, 18f), Vector2.zero);
            _spoonImg = spoonGo.GetComponent<Image>();
            _spoonImg.sprite = CauldronStirStep.DiscSprite;
            _spoonImg.raycastTarget = false;
            _spoon = (RectTransform)spoonGo.transform;
            // The spoon stays hidden until Begin so it does not follow the cursor during the demo.
            _spoon.gameObject.SetActive(false);

            _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
                Vector2.zero, new Vector2(480f, 30f));

            if (!_scorch && ResultMarks.Enabled)
            {
                // One mark per required lap, rounded to a whole number.
                _marks = new ResultMarks(_root.transform, Vector2.zero, Mathf.RoundToInt(RequiredLaps), 0, true);
                _timeBar = new HudBar(_root.transform, Vector2.zero, 240f, 8f,
                    new Color(0.7f, 0.66f, 0.6f, 0.9f), null, null).AddClock();
            }

            if (_scorch)
            {
                _ringBg.gameObject.SetActive(false);
                _arc.gameObject.SetActive(false);
                _marker.gameObject.SetActive(false);
                _spoon.sizeDelta = new Vector2(10f, 10f);
                BuildScorchRing();
            }

            // Layout happens here so the ring is placed before the first Tick.
            UpdateEllipse();
            LayoutRing();
            UpdateVisuals();
        }

        private Image CreateRingImage(Sprite sprite, Color color, out RectTransform rt)
        {
            var go = UIFactory.CreateImage(_root.transform, color, Vector2.one, Vector2.zero);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            rt = (RectTransform)go.transform;
            return img;
        }

        private Vector2 ToLocal(Camera cam, Vector3 world)
        {
            // A null camera is passed because the screen point already came from the world camera
            // and the UI root is treated as a screen-space overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT, cam.WorldToScreenPoint(world), null, out var p);
            return p;
        }

        /// <summary>把锅口投到屏幕上，量出椭圆的中心和两条半轴。</summary>
        private void UpdateEllipse()
        {
            // Runs every Tick, so the ellipse follows camera movement and zoom.
            var cam = Camera.main;
            if (cam == null || _rootRT == null) return;
            var right = cam.transform.right;
            right.y = 0f;
            // If the camera's right vector has no horizontal part, the previous axes are kept.
            if (right.sqrMagnitude < 0.0001f) return;
            right.Normalize();
            // Cross(right, up) points away from the camera in Unity's left-handed axes, so the far
            // rim is at +forward.
            var fwd = Vector3.Cross(right, Vector3.up);
            _worldRight = right;
            _worldFwd = fwd;
            var l = ToLocal(cam, _mouth - right * _potRadius);
            var r = ToLocal(cam, _mouth + right * _potRadius);
            var n = ToLocal(cam, _mouth - fwd * _potRadius);
            var f = ToLocal(cam, _mouth + fwd * _potRadius);
            _center = ToLocal(cam, _mouth);
            // Half the projected distance between opposite rim points gives each semi-axis; the
            // floor of 5 keeps the later divisions by _ax and _by safe.
            _ax = Mathf.Max(5f, Vector2.Distance(l, r) * 0.5f);
            _by = Mathf.Max(5f, Vector2.Distance(n, f) * 0.5f);
        }

        private void LayoutRing()
        {
            if (_ringBgRT == null) return;
            // The ring is drawn at 1.5 times the projected mouth size, so the plain stir band sits
            // around the pot rather than on it.
            var size = new Vector2(_ax * 1.5f * 2f, _by * 1.5f * 2f);
            foreach (var rt in new[] { _ringBgRT, _lapDoneRT, _arcRT })
            {
                rt.anchoredPosition = _center;
                rt.sizeDelta = size;
            }
            // The marker sits 10 units above the ring's top; text, marks and the time bar stack at
            // growing distances below it.
            _marker.anchoredPosition = _center + new Vector2(0f, _by * 1.5f + 10f);
            ((RectTransform)_info.transform).anchoredPosition = _center - new Vector2(0f, _by * 1.5f + 34f);
            if (_marks != null)
            {
                _marks.SetPosition(_center - new Vector2(0f, _by * 1.5f + 72f));
                _timeBar.Root.anchoredPosition = _center - new Vector2(0f, _by * 1.5f + 102f);
            }
        }

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) return;
            // The demo starts at the top and moves clockwise on screen, with one lap every 2.2
            // seconds in scorch mode or 1.6 in plain mode.
            var angle = Mathf.PI / 2f - t * Mathf.PI * 2f / (_scorch ? 2.2f : 1.6f);
            // Radius as a share of the ellipse: inside the pot for scorching, out in the ring band
            // for plain stirring.
            var radius = _scorch ? 0.72f : 1.25f;
            var pos = _center + new Vector2(Mathf.Cos(angle) * _ax * radius, Mathf.Sin(angle) * _by * radius);
            _mouseAngle = angle;
            if (_scorch)
            {
                _reach = radius;
                _spoonZone = ZoneAt(LadleWorldAngle());
                // Only the scrape highlight is lit; heat is not changed, so the demo does not
                // affect the game.
                if (_scrapeGlow != null) _scrapeGlow[_spoonZone] = 1f;
                if (_heat != null) UpdateScorchVisuals();
            }
            PlaceLadle();
            hand.Set(_rootRT, pos, false);
        }

        public void GhostEnd()
        {
            // Puts the ladle back at its starting pose and clears the zone highlight after the
            // demo.
            _mouseAngle = -Mathf.PI / 2f;
            _reach = LadleReach;
            _spoonZone = -1;
            PlaceLadle();
        }

        public void Begin()
        {
            _running = true;
            // The system cursor is hidden for the whole run; Finish and Dispose show it again.
            _cursor.Hide = true;
            _spoon.gameObject.SetActive(true);
        }

        /// <summary>
        /// Both modes rebuild the ellipse first, so cursor math and layout use this frame's
        /// projection.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (_root == null) return;
            _time += deltaTime;
            UpdateEllipse();
            LayoutRing();

            if (_scorch)
            {
                TickScorch(deltaTime);
            }
            else if (_running && !_finished)
            {
                _timeLeft -= deltaTime;
                // Zoom follows the lap fraction, so the camera closes in as the goal gets near.
                _view.Zoom = Fraction * ZoomIn;

                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rootRT, Input.mousePosition, null, out var m);
                _spoon.anchoredPosition = m;
                // The cursor is normalised by the ellipse semi-axes, so 1.0 means the pot rim in
                // any view.
                var nrm = new Vector2((m.x - _center.x) / _ax, (m.y - _center.y) / _by);
                var r = nrm.magnitude;
                // The band from 0.45 to 2.3 accepts a wide circle around the ring; a radius of
                // 0.05 or less keeps the last angle to avoid jitter near the centre.
                _inRing = r >= 0.45f && r <= 2.3f;
                if (r > 0.05f) _mouseAngle = Mathf.Atan2(nrm.y, nrm.x);

                var before = _progress;
                if (_inRing)
                {
                    var ang = _mouseAngle;
                    if (_lastAngle.HasValue)
                    {
                        // DeltaAngle gives the shortest signed step. Screen angles grow
                        // counter-clockwise, so a clockwise move gives a negative step, and
                        // subtracting it adds progress.
                        var step = Mathf.DeltaAngle(_lastAngle.Value * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                        if (Mathf.Abs(step) < MaxAngleStep)
                            _progress = Mathf.Max(0f, _progress - step);   // 顺时针为正
                    }
                    _lastAngle = ang;
                }
                else
                {
                    _lastAngle = null;
                }

                var spd = deltaTime > 0f ? Mathf.Abs(_progress - before) / deltaTime : 0f;
                // Smoothing with rate 8 keeps the speed steady. Example: at 60 frames per second
                // each frame moves about 12.5% toward the new value.
                _speed = Mathf.Lerp(_speed, spd, 1f - Mathf.Exp(-deltaTime * 8f));

                var laps = Mathf.FloorToInt(_progress / (Mathf.PI * 2f));
                if (laps > _lapsShown)
                {
                    _lapsShown = laps;
                    _bounce = 1f;
                }

                // Success is checked before the time limit, so reaching the goal in the final
                // frame still counts.
                if (_progress >= TotalAngle)
                {
                    Finish(true);
                    Juice.Golden(_root.transform, _center, null);
                }
                else if (_timeLeft <= 0f)
                {
                    Finish(false);
                }
            }
            else
            {
                // When not stirring, speed decays at half the smoothing rate, so the dish wobble
                // fades out.
                _speed = Mathf.Lerp(_speed, 0f, 1f - Mathf.Exp(-deltaTime * 4f));
            }

            _bounce = Mathf.Max(0f, _bounce - deltaTime * 3f);
            PlaceLadle();
            AnimateDish();
            UpdateVisuals();
        }

        /// <summary>菜品随搅拌转动、晃动，完成一圈时弹一下。</summary>
        private void AnimateDish()
        {
            if (_dishPivot == null) return;
            // Wobble is full at a stir speed of 8 radians per second and scales down linearly
            // below that.
            var k = Mathf.Clamp01(_speed / 8f);
            var wobX = Mathf.Sin(_time * 13f) * 7f * k;
            var wobZ = Mathf.Cos(_time * 11f) * 7f * k;
            // The dish turns at half the stir angle, so one lap spins it 180 degrees.
            var spin = _progress * Mathf.Rad2Deg * 0.5f;
            _dishPivot.transform.rotation = Quaternion.Euler(wobX, spin, wobZ) * _dishBaseRot;
            var bob = Mathf.Sin(_time * 9f) * _potRadius * 0.04f * k;
            // sin(_bounce * PI) rises and falls once as _bounce decays from 1, giving a hop of up
            // to 0.15 radius and a 12% swell over about a third of a second.
            var hop = Mathf.Sin(_bounce * Mathf.PI) * _potRadius * 0.15f;
            _dishPivot.transform.position = new Vector3(_mouth.x, _baseDishY + bob + hop, _mouth.z);
            var sc = 1f + Mathf.Sin(_bounce * Mathf.PI) * 0.12f;
            _dishPivot.transform.localScale = new Vector3(sc, sc, sc);
        }

        private void Finish(bool success)
        {
            _finished = true;
            _running = false;
            _success = success;
            // Clamped so the HUD never shows negative time after the last frame overshoots.
            _timeLeft = Mathf.Max(0f, _timeLeft);
            _cursor.Hide = false;
            _spoon.gameObject.SetActive(false);
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            if (_arc == null) return;
            if (_scorch)
            {
                UpdateScorchVisuals();
                return;
            }

            var lap = Mathf.PI * 2f;
            var done = Mathf.FloorToInt(_progress / lap);
            // The value shown is capped at the requirement, while done counts every full lap for
            // the marks.
            var shown = Mathf.Min(_progress / lap, RequiredLaps);

            if (_finished && _success)
            {
                _arc.fillAmount = 1f;
                _arc.color = DoneColor;
                _lapDone.gameObject.SetActive(false);
            }
            else
            {
                // The arc shows only the current lap's share; earlier laps are shown by the faint
                // full ring.
                _arc.fillAmount = _progress % lap / lap;
                _arc.color = ArcColor;
                _lapDone.gameObject.SetActive(done >= 1);
            }

            if (!_running) _ringBg.color = RingIdle;
            else _ringBg.color = _inRing ? RingIn : RingOut;

            _spoonImg.color = _inRing ? new Color(0.55f, 0.95f, 0.35f) : new Color(1f, 0.4f, 0.35f);

            string extra;
            if (_finished)
                extra = _success ? L.T("cauldronstir.stirred") : L.T("cauldronstir.time_s_up");
            else if (_running && !_inRing) extra = L.T("cauldronstir.back_ring");
            else extra = "";

            if (_marks != null)
            {
                var seq = new List<bool>();
                // Each completed lap adds a success mark; on failure the remaining marks are
                // filled as misses.
                for (int i = 0; i < done && i < _marks.Count; i++) seq.Add(true);
                if (_finished && !_success)
                    while (seq.Count < _marks.Count) seq.Add(false);
                _marks.SyncSequence(seq);
                _marks.Tick(Time.deltaTime);
                // The bar turns red once less than a quarter of the time remains.
                _timeBar.Set(_timeLeft / Mathf.Max(0.1f, TimeLimit));
                _timeBar.SetColor(_timeLeft < TimeLimit * 0.25f
                    ? new Color(0.88f, 0.35f, 0.29f)
                    : new Color(0.7f, 0.66f, 0.6f, 0.9f));
                // The marks path returns early and shows only the back-to-ring hint, leaving the
                // lap and time counts to the marks and bar.
                _info.text = _running && !_inRing && !_finished ? L.T("cauldronstir.back_ring") : "";
                return;
            }

            _info.text = L.T("hud.laps", shown.ToString("0.0") + " / " + RequiredLaps)
                + "    " + L.T("hud.time", L.T("hud.seconds", _timeLeft.ToString("0.0")))
                + "    " + extra;
        }

        // ── 不粘锅 ────────────────────────────────────────────────────────────────

        private void SetupScorchRules()
        {
            // Tune is read once here, because each property read parses the setting again.
            var c = Tune;
            _heatRate = Easy.F(Tier.Speed(c[0]), c[0] * 0.5f);
            // A multiplier below 1 would make hot spots colder than the rest, so it is raised to
            // 1.
            _hotMul = Mathf.Max(1f, c[1]);
            _scrape = c[2];
            _scorchTime = c[3];
            _timeLeft = _scorchTime;

            _heat = new float[ScorchZones];
            _burnt = new bool[ScorchZones]; _flash = new float[ScorchZones]; _scrapeGlow = new float[ScorchZones];
            for (int i = 0; i < ScorchZones; i++) _heat[i] = Random.Range(0f, StartHeatMax);

            // Each extra spot is offset by half a turn per index, on top of its own random start
            // angle.
            var spots = Tier.Count(1, 1, 2);
            _spotAngle = new float[spots]; _spotDir = new float[spots]; _spotTurn = new float[spots];
            for (int i = 0; i < spots; i++)
            {
                _spotAngle[i] = Random.Range(0f, Mathf.PI * 2f) + i * Mathf.PI;
                _spotDir[i] = Random.value < 0.5f ? -1f : 1f;
                _spotTurn[i] = Random.Range(1f, 3f);
            }
        }

        /// <summary>没烧着的格子数。</summary>
        private int CleanZones
        {
            // Zero before setup, so Points reads 0 when scorch arrays do not exist.
            get
            {
                if (_burnt == null) return 0;
                int n = 0;
                for (int i = 0; i < _burnt.Length; i++) if (!_burnt[i]) n++;
                return n;
            }
        }

        /// <summary>
        /// Splits the circle into 36-degree zones after wrapping the angle into 0 to 2π. Example:
        /// -0.1 radians wraps to about 6.18 and falls in zone 9. The clamp guards the rounding edge
        /// at exactly 2π.
        /// </summary>
        private static int ZoneAt(float angle) =>
            Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(angle, Mathf.PI * 2f) / (Mathf.PI * 2f) * ScorchZones), 0, ScorchZones - 1);

        /// <summary>
        /// Zone 0's middle is 18 degrees, about 0.31 radians.
        /// </summary>
        private static float ZoneMidAngle(int i) => (i + 0.5f) / ScorchZones * Mathf.PI * 2f;

        /// <summary>任意世界角度处的火力倍率：离热区越近越高。</summary>
        private float HotWeight(float angle)
        {
            // Each spot within 90 degrees adds (mult - 1) times cos³ of the angle gap, and the
            // weights add up. Example: multiplier 2.4 gives 2.4 straight over a spot and 1.175 at
            // 60 degrees away.
            float best = 1f;
            for (int i = 0; i < _spotAngle.Length; i++)
            {
                var d = Mathf.DeltaAngle(angle * Mathf.Rad2Deg, _spotAngle[i] * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                var c = Mathf.Max(0f, Mathf.Cos(d));
                best += (_hotMul - 1f) * (c * c * c);
            }
            return best;
        }

        /// <summary>勺子所在方向的世界角度。</summary>
        private float LadleWorldAngle()
        {
            // Turns the screen cursor angle into a world heading measured with atan2(z, x), the
            // same convention used by zone angles, the meshes and SurfacePoint.
            var dx = _worldRight * Mathf.Cos(_mouseAngle) + _worldFwd * Mathf.Sin(_mouseAngle);
            return Mathf.Atan2(dx.z, dx.x);
        }

        /// <summary>刮一格：按份额和边缘系数降温。</summary>
        private void Scrape(int zone, float share, float edge, float dt)
        {
            // Wrapping lets callers pass zone - 1 and zone + 1, so zone -1 becomes 9. Burnt zones
            // are never cooled, and heat never drops below zero.
            var z = ((zone % ScorchZones) + ScorchZones) % ScorchZones;
            if (_burnt[z]) return;
            _heat[z] = Mathf.Max(0f, _heat[z] - _scrape * share * edge * dt);
        }

        /// <summary>
        /// Spots, flash and scrape glow keep animating before Begin and after Finish; heat, time
        /// and scraping change only while running.
        /// </summary>
        private void TickScorch(float dt)
        {
            if (_heat == null) return;

            for (int i = 0; i < _spotAngle.Length; i++)
            {
                // Drift is 0.12 turns per second, about 43 degrees per second, in the spot's
                // current direction.
                _spotAngle[i] += _spotDir[i] * SpotDrift * Mathf.PI * 2f * dt;
                _spotTurn[i] -= dt;
                if (_spotTurn[i] <= 0f)
                {
                    _spotDir[i] = -_spotDir[i];   // 中途改向
                    _spotTurn[i] = Random.Range(SpotTurnMin, SpotTurnMax);
                }
            }

            for (int i = 0; i < ScorchZones; i++)
            {
                // Burn flash fades over about a third of a second and scrape glow over a quarter
                // second, unless scraping relights it.
                _flash[i] = Mathf.Max(0f, _flash[i] - dt * 3f);
                _scrapeGlow[i] = Mathf.Max(0f, _scrapeGlow[i] - dt * 4f);
            }

            if (!_running || _finished)
            {
                _speed = Mathf.Lerp(_speed, 0f, 1f - Mathf.Exp(-dt * 4f));
                return;
            }

            _timeLeft -= dt;
            // Zoom follows elapsed time. After it, every unburnt zone heats by rate × HotWeight at
            // its middle × dt. Example: rate 0.12 and weight 1 take about 8.3 seconds from cold to
            // burnt; under a 2.4 spot it takes about 3.5 seconds.
            _view.Zoom = Mathf.Clamp01(1f - _timeLeft / Mathf.Max(0.1f, _scorchTime)) * ZoomIn;

            // 火：每格按所在方向的火力升温
            for (int z = 0; z < ScorchZones; z++)
                if (!_burnt[z])
                    _heat[z] += _heatRate * HotWeight(ZoneMidAngle(z)) * dt;

            // 勺子
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _rootRT, Input.mousePosition, null, out var m);
            // Here the ring allows up to 1.05 of the rim, so the ladle only counts while the
            // cursor is over the pot.
            _spoon.anchoredPosition = m;
            var nrm = new Vector2((m.x - _center.x) / _ax, (m.y - _center.y) / _by);
            var r = nrm.magnitude;
            _inRing = r <= 1.05f;
            if (r > 0.05f) _mouseAngle = Mathf.Atan2(nrm.y, nrm.x);
            // _reach feeds the ladle bowl position; the upper clamp is a radius fraction, so the
            // bowl sits at most at 0.9 of the pot radius.
            _reach = Mathf.Clamp(r, 0.24f, 0.9f);

            float dist = 0f;
            // Speed is how far the normalised cursor moved per second; it is 0 on the first frame
            // and when dt is 0.
            if (_lastNrm.HasValue && dt > 0f) dist = (nrm - _lastNrm.Value).magnitude / dt;
            _lastNrm = nrm;
            _speed = Mathf.Lerp(_speed, dist, 1f - Mathf.Exp(-dt * 8f));

            // 碗底正中不算刮
            _spoonZone = _inRing && r >= 0.24f ? ZoneAt(LadleWorldAngle()) : -1;
            // Scraping needs the cursor over the ring outside the 0.24 centre hole and moving
            // faster than ScrapeMoveMin, so holding the ladle still cools nothing.
            if (_spoonZone >= 0 && _speed > ScrapeMoveMin)
            {
                // Burnt zones still pass their cooling share to their neighbours, but get no glow
                // or hiss themselves.
                var z = _spoonZone;
                if (!_burnt[z])
                {
                    _scrapeGlow[z] = 1f;
                    // The hiss timer only counts down while scraping, so a hot zone gives at most
                    // one puff every 0.06 seconds.
                    _hissT -= dt;
                    if (_heat[z] > 0.35f && _hissT <= 0f)
                    {
                        _hissT = 0.06f;
                        Hiss(LadleWorldAngle(), Mathf.Clamp(r, 0.3f, 0.95f));
                    }
                }
                // 靠近碗心刮得轻，往外到全力
                var edge = Mathf.Min(1f, r / 0.75f);
                // Example: at r = 0.3 the edge factor is 0.4, and with strength 1.6 the zone cools
                // by 0.64 per second and each neighbour by 0.224.
                Scrape(z, 1f, edge, dt);
                Scrape(z - 1, ScrapeNeighbor, edge, dt);
                Scrape(z + 1, ScrapeNeighbor, edge, dt);
                // In scorch mode, progress only drives the dish spin; it does not affect scoring.
                _progress += _speed * dt * 2f;
            }

            // 烧
            for (int i = 0; i < ScorchZones; i++)
            {
                // Reaching full heat burns the zone for good: heating and scraping both skip it
                // afterwards.
                if (_burnt[i] || _heat[i] < 1f) continue;
                _burnt[i] = true;
                _heat[i] = 1f;
                _flash[i] = 1f;
                Sfx.Play(SfxKind.Thud, 0.8f, 0.08f);
                Sfx.Play(SfxKind.Sizzle, 1.0f, 0.08f);
            }

            EmitSmoke(dt);

            if (_timeLeft <= 0f)
            {
                // At least 5 of the 10 zones must be unburnt for success; the ding plays only when
                // all are unburnt.
                Finish(CleanZones >= 5);
                if (CleanZones == ScorchZones) Sfx.Play(SfxKind.Ding, 0.7f, 0.08f);
            }
        }

        /// <summary>锅面上一点的世界坐标：angle 是世界角度，r 是离碗心的远近（0 = 正中）。</summary>
        /// <returns>世界坐标。</returns>
        private Vector3 SurfacePoint(float angle, float r, float lift)
        {
            // lift and r are both fractions of the pot radius; angle uses the same world
            // convention as the zone meshes.
            return _mouth + Vector3.up * (_potRadius * lift)
                + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (r * _potRadius);
        }

        /// <summary>热起来的格子冒热气，烧着的格子冒黑烟。</summary>
        private void EmitSmoke(float dt)
        {
            // Does nothing when the shader was missing, because BuildScorch then never creates the
            // particle system.
            if (_smoke == null) return;
            for (int z = 0; z < ScorchZones; z++)
            {
                var heat = _heat[z];
                if (!_burnt[z] && heat <= 0.6f) continue;
                // Burnt zones smoke at 3 per second. Hot zones steam at (heat - 0.5) × 14, so heat
                // 0.8 gives 4.2 per second.
                var rate = _burnt[z] ? 3f : (heat - 0.5f) * 14f;
                // Comparing a random value with dt × rate emits at most one particle per zone per
                // frame, at about that average rate.
                if (Random.value > dt * rate) continue;

                // The particle lands at a random angle inside the zone's 36-degree sector, near
                // the outer part of the disc.
                var angle = (z + Random.value) / ScorchZones * Mathf.PI * 2f;
                _smoke.Emit(new ParticleSystem.EmitParams
                {
                    position = SurfacePoint(angle, Random.Range(0.65f, 0.95f), ScorchLift),
                    velocity = new Vector3(Random.Range(-0.05f, 0.05f), Random.Range(0.25f, 0.45f),
                        Random.Range(-0.05f, 0.05f)),
                    startSize = Random.Range(0.06f, 0.12f),
                    startLifetime = Random.Range(1f, 1.6f),
                    startColor = _burnt[z] ? SootColor : SteamColor
                }, 1);
            }
        }

        /// <summary>刮到很热的格子时冒一口白汽。</summary>
        private void Hiss(float angle, float r)
        {
            // Emits a single fast white puff at the ladle; the caller's 0.3 to 0.95 clamp keeps it
            // on the disc.
            if (_smoke == null) return;
            _smoke.Emit(new ParticleSystem.EmitParams
            {
                position = SurfacePoint(angle, r, ScorchLift),
                velocity = new Vector3(Random.Range(-0.08f, 0.08f), Random.Range(0.5f, 0.8f),
                    Random.Range(-0.08f, 0.08f)),
                startSize = Random.Range(0.05f, 0.09f),
                startLifetime = Random.Range(0.5f, 0.8f),
                startColor = new Color(1f, 1f, 1f, 0.8f)
            }, 1);
        }

        /// <summary>
        /// Oscillates between 0 and 1 about twice a second; used for both danger flashes.
        /// </summary>
        float Pulse => 0.5f + 0.5f * Mathf.Sin(_time * 14f);

        /// <summary>锅面上一格的颜色：按热度从清到焦，烧着的是炭色。</summary>
        /// <returns>着色。</returns>
        private Color ZoneColor(int i)
        {
            // Burnt zones flash toward red and fade back to charcoal as the flash decays.
            if (_burnt[i])
                return Color.Lerp(ScorchBurnt, ScorchFlash, _flash[i]);
            var h = Mathf.Clamp01(_heat[i]);
            // Two-step blend: clean to warm across heat 0 to 0.5, then warm to toast across 0.5 to
            // 1. Example: heat 0.75 sits halfway between warm and toast.
            var c = h < 0.5f
                ? Color.Lerp(ScorchClean, ScorchWarm, h / 0.5f)
                : Color.Lerp(ScorchWarm, ScorchToast, (h - 0.5f) / 0.5f);
            // Above 0.7 heat the colour pulses up to 45% toward charcoal as a warning.
            if (h > DangerAt)
                c = Color.Lerp(c, ScorchBurnt, Pulse * 0.45f);
            // An active scrape lightens the zone by up to 60%.
            return Color.Lerp(c, ScrapeGlow, _scrapeGlow[i] * 0.6f);
        }

        /// <summary>中心环上一段扇区的颜色。</summary>
        private Color RingColor(int i)
        {
            // Same heat steps as ZoneColor, but with stronger HUD colours.
            if (_burnt[i])
                return Color.Lerp(RingBurnt, ScorchFlash, _flash[i]);
            var h = Mathf.Clamp01(_heat[i]);
            var c = h < 0.5f
                ? Color.Lerp(RingClean, RingWarm, h / 0.5f)
                : Color.Lerp(RingWarm, RingHot, (h - 0.5f) / 0.5f);
            // In danger the alpha pulses between 55% and 100% of its value.
            if (h > DangerAt) c.a *= 0.55f + 0.45f * Pulse;
            if (i == _spoonZone && _running)
                c = new Color(Mathf.Min(1f, c.r + 0.2f), Mathf.Min(1f, c.g + 0.2f), Mathf.Min(1f, c.b + 0.2f), 1f);
            return c;
        }

        /// <summary>中心环：暗底上叠 10 段扇区，每段对应锅底一格。</summary>
        private void BuildScorchRing()
        {
            // The segment root is square and later scaled in Y by LayoutScorchRing, so each
            // segment's radial fill keeps proper circle angles before being flattened.
            var segRootGo = new GameObject("ScorchRing", typeof(RectTransform));
            segRootGo.transform.SetParent(_root.transform, false);
            _ringSegRoot = (RectTransform)segRootGo.transform;

            var backGo = new GameObject("Back", typeof(RectTransform));
            backGo.transform.SetParent(_ringSegRoot, false);
            var backRt = (RectTransform)backGo.transform;
            backRt.anchorMin = Vector2.zero;
            backRt.anchorMax = Vector2.one;
            // The dark backing extends 6 units past the segments on every side.
            backRt.offsetMin = new Vector2(-6f, -6f);
            backRt.offsetMax = new Vector2(6f, 6f);
            var back = backGo.AddComponent<Image>();
            back.sprite = CauldronStirStep.RingSprite;
            back.color = RingBack;
            back.raycastTarget = false;

            _ringSegs = new Image[ScorchZones];
            for (int i = 0; i < ScorchZones; i++)
            {
                var go = new GameObject("Seg" + i, typeof(RectTransform));
                go.transform.SetParent(_ringSegRoot, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                var img = go.AddComponent<Image>();
                img.sprite = CauldronStirStep.RingSprite;
                img.raycastTarget = false;
                // 一格是一段扇区，扇区之间留 RingGap 度的缝
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                img.fillOrigin = (int)Image.Origin360.Right;
                img.fillClockwise = false;
                // Each segment fills 36 degrees minus the 4-degree gap, so fillAmount is 32/360,
                // about 0.089.
                img.fillAmount = (360f / ScorchZones - RingGap) / 360f;
                _ringSegs[i] = img;
            }
        }

        /// <summary>按镜头方向旋转各段扇区，并按每格热度上色。</summary>
        private void LayoutScorchRing()
        {
            // Called through UpdateScorchVisuals, not LayoutRing, because its colours depend on
            // heat.
            if (_ringSegRoot == null) return;
            var d = _ax * 1.5f * 2f;
            _ringSegRoot.anchoredPosition = _center;
            _ringSegRoot.sizeDelta = new Vector2(d, d);
            // Height is squashed by _by/_ax so the ring matches the projected ellipse; the Max
            // guard avoids dividing by zero.
            _ringSegRoot.localScale = new Vector3(
                1f,
                _by / Mathf.Max(1f, _ax),
                1f);
            // Rotating by minus the camera-right heading lines world zone 0 up with its on-screen
            // position, so screen segments match the world disc.
            var flip = -Mathf.Atan2(_worldRight.z, _worldRight.x) * Mathf.Rad2Deg;
            var shim = 2f;   // 半个缝宽，让扇区居中
            for (int i = 0; i < ScorchZones; i++)
            {
                // Each fill begins counter-clockwise from its rotated right edge; the 2-degree
                // shim centres the 32-degree arc in its 36-degree slot.
                _ringSegs[i].transform.localRotation = Quaternion.Euler(0f, 0f, i * 360f / ScorchZones + flip + shim);
                _ringSegs[i].color = RingColor(i);
            }
        }

        /// <summary>锅面上的两块网格：分格的圆盘和外缘的火光。</summary>
        private void BuildScorch()
        {
            // A vertex-colour sprite shader lets each zone be tinted through mesh colours. Without
            // it, no disc, glow or smoke is built, and the rest of the game still runs.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Dibi tutmasın: gölgelendirici bulunamadı, bölgeler görünmeyecek");
                return;
            }
            var mat = new Material(shader);

            // ── 圆盘：10 个扇环，中心留孔 ──
            var rBounds = new[] { ScorchInner, 0.635f, ScorchOuter };
            // Each zone gets its own seven columns of vertices, so neighbouring zones do not share
            // edge vertices and each keeps a solid colour.
            var segs = SegmentsPerZone;
            var per = segs + 1;
            var rings = rBounds.Length;
            // 10 zones × 7 columns × 3 radii = 210 vertices; a vertex's index is zone × 21 +
            // column × 3 + radius index.
            var verts = new Vector3[ScorchZones * per * rings];
            var tris = new List<int>();

            for (int z = 0; z < ScorchZones; z++)
            {
                for (int s = 0; s <= segs; s++)
                {
                    var a = (z + (float)s / segs) / ScorchZones * Mathf.PI * 2f;
                    for (int ri = 0; ri < rings; ri++)
                    {
                        var v = z * per * rings + s * rings + ri;
                        verts[v] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (rBounds[ri] * _potRadius);
                        // Two triangles join each cell to the next column, for 6 × 2 × 2 = 24
                        // triangles per zone.
                        if (s < segs && ri < rings - 1)
                        {
                            var nv = v + rings;
                            tris.Add(v); tris.Add(v + 1); tris.Add(nv + 1);
                            tris.Add(v); tris.Add(nv + 1); tris.Add(nv);
                        }
                    }
                }
            }

            _disc = new Mesh { name = "CookingQTE_ScorchDisc" };
            _disc.vertices = verts;
            _disc.triangles = tris.ToArray();
            // The colour array is kept and rewritten in place each frame by UpdateScorchMeshes.
            _discColors = new Color[verts.Length];
            _disc.colors = _discColors;
            _disc.RecalculateBounds();
            // The disc mesh is built around the origin and its object is placed at the mouth,
            // lifted slightly so it floats on the surface.
            _discGO = MakeMeshObject("CookingQTE_ScorchDisc", _disc, mat,
                _mouth + Vector3.up * (_potRadius * ScorchLift));

            // ── 火光：锅沿外的一圈 ──
            const int GSegs = 60;
            // 61 inner/outer pairs; the pair at 360 degrees closes the loop, matching the gSegs
            // count in UpdateScorchMeshes.
            var gv = new Vector3[(GSegs + 1) * 2];
            var gt = new List<int>();
            for (int i = 0; i <= GSegs; i++)
            {
                var a = (float)i / GSegs * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _potRadius;
                gv[i * 2] = dir;                          // 内缘
                gv[i * 2 + 1] = dir * (1f + GlowWidth);   // 外缘
                if (i < GSegs)
                {
                    var k = i * 2;
                    gt.Add(k); gt.Add(k + 1); gt.Add(k + 3);
                    gt.Add(k); gt.Add(k + 3); gt.Add(k + 2);
                }
            }
            _glow = new Mesh { name = "CookingQTE_ScorchGlow" };
            _glow.vertices = gv;
            _glow.triangles = gt.ToArray();
            _glowColors = new Color[gv.Length];
            _glow.colors = _glowColors;
            _glow.RecalculateBounds();
            // The glow sits twice as high as the disc, so it draws above it at the rim.
            _glowGO = MakeMeshObject("CookingQTE_ScorchGlow", _glow, mat,
                _mouth + Vector3.up * (_potRadius * ScorchLift * 2f));

            _smoke = BlowFireController.MakeParticles("CookingQTE_StirSmoke", BlowFireController.SoftDot());

            UpdateScorchMeshes();
        }

        private static GameObject MakeMeshObject(string name, Mesh mesh, Material mat, Vector3 pos)
        {
            // The object is not rotated, so mesh angles keep the same world convention as
            // HotWeight and ZoneAt.
            var go = new GameObject(name) { transform = { position = pos } };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Shadows are turned off so the flat overlays do not darken the pot.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// 圆盘按每格的热度上色，内环淡、外环浓；
        /// 火光按各方向的火力明暗，并带一点闪烁。
        /// </summary>
        private void UpdateScorchMeshes()
        {
            if (_disc != null && _discColors != null)
            {
                // Alpha per radius: inner 0.35, middle 0.8, outer 1, so each zone fades toward the
                // centre hole.
                var mul = new[] { 0.35f, 0.8f, 1f };
                var per = SegmentsPerZone + 1;
                var rings = mul.Length;
                for (int z = 0; z < ScorchZones; z++)
                {
                    var col = ZoneColor(z);
                    for (int s = 0; s <= SegmentsPerZone; s++)
                        for (int ri = 0; ri < rings; ri++)
                            _discColors[z * per * rings + s * rings + ri] =
                                new Color(col.r, col.g, col.b, col.a * mul[ri]);
                }
                _disc.colors = _discColors;
            }

            if (_glow != null && _glowColors != null)
            {
                // Recovers the segment count, 60, from the colour array: two vertices per step
                // minus the closing pair.
                var gSegs = _glowColors.Length / 2 - 1;
                var span = Mathf.Max(0.01f, _hotMul - 1f);
                for (int i = 0; i <= gSegs; i++)
                {
                    var a = (float)i / gSegs * Mathf.PI * 2f;
                    // Normalised so a spot directly overhead gives 1; two overlapping spots are
                    // clamped at 1.
                    var heat = Mathf.Clamp01((HotWeight(a) - 1f) / span);
                    // The flicker ranges from 0.8 to 1, with a different phase per vertex so the
                    // glow ripples around the rim.
                    var flick = 0.8f + 0.2f * Mathf.Sin(_time * 17f + i * 1.7f);
                    _glowColors[i * 2] = new Color(GlowColor.r, GlowColor.g, GlowColor.b,
                        GlowColor.a * heat * flick);
                    // Outer vertices are fully transparent, so the glow fades outward.
                    _glowColors[i * 2 + 1] = new Color(GlowColor.r, GlowColor.g, GlowColor.b, 0f);
                }
                _glow.colors = _glowColors;
            }
        }

        private void UpdateScorchVisuals()
        {
            if (_heat == null) return;
            UpdateScorchMeshes();
            LayoutScorchRing();

            int clean = CleanZones;
            // The spoon is a faint white dot while over the pot or when not running, and red when
            // the cursor has left the pot.
            _spoonImg.color = _inRing || !_running
                ? new Color(1f, 1f, 1f, 0.45f) : new Color(1f, 0.4f, 0.35f, 0.8f);

            string extra;
            if (_finished)
                extra = clean == ScorchZones ? L.T("worldstir.nothing_stuck_bottom") : L.T("hud.done");
            else if (_running && !_inRing) extra = L.T("worldstir.back_cauldron");
            else extra = "";

            // The clean count is wrapped in a rich-text colour tag unless every zone is still
            // clean.
            var cleanStr = clean == ScorchZones ? clean.ToString() : "<color=#FF9A6A>" + clean + "</color>";
            _info.text = L.T("hud.clean", cleanStr + " / " + ScorchZones)
                + "    " + L.T("hud.time", L.T("hud.seconds", Mathf.Max(0f, _timeLeft).ToString("0.0")))
                + "    " + extra;
        }

        public bool IsFinished => _finished;
        public bool Succeeded => _finished && _success;

        /// <summary>不粘锅：每格没烧着的算 1 分；否则每整圈 LapPoints。</summary>
        public float Points =>
            _scorch ? CleanZones : Mathf.Min(RequiredLaps, Mathf.Floor(_progress / (Mathf.PI * 2f))) * LapPoints;
        /// <summary>
        /// Scorch mode is worth one point per zone; plain mode is worth the required laps at
        /// LapPoints each.
        /// </summary>
        public float MaxPoints =>
            _scorch ? ScorchZones : RequiredLaps * LapPoints;

        public void Dispose()
        {
            // The cursor is shown again first, in case Dispose comes before Finish.
            if (_cursor != null) _cursor.Hide = false;
            Cleanup();
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
