/*
 * Runs a timed "stuff the dish" minigame: the result item is stood upright on a table scene, a
 * filling prop hovers above it, and each round a shrinking ring must be pressed when it matches
 * the target ring, held for a random time while the filling sinks in, then released as the ring
 * grows back to the target size. TryCreate builds the step and removes its props if Setup fails or
 * throws. Build creates the camera shot and UI, Begin starts reading input, and Tick then drives
 * Play and UpdateOverlay every frame. Every round adds exactly two entries to _res, one for the
 * press and one for the release, each worth 0, 0.5, 0.75 or 1, and Points sums them against
 * MaxPoints. Before Begin, GhostTick can loop a demo of one round, and GhostEnd resets it.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // "Mantarı doldur": küçülen halka hedefe oturunca SPACE'e basılır, dolgu mantara gömülürken
    // basılı tutulur, büyüyen halka yeniden hedefe oturunca bırakılır.
    public class StuffStep : IMinigameStep, IGhostDemo
    {
        // Yeşil bölge, altın toleransının bu katına kadar.
        private const float GreenMul = 2.2f;

        // Basıldıktan sonra rastgele beklenen tutma aralığı, sn.
        private const float HoldMin = 0.55f, HoldMax = 1.15f;
        // Halkanın başlangıç ve en küçük büyüklük çarpanı.
        private const float StartMul = 2.6f, InnerMul = 0.35f;
        // Turların arası.
        private const float RepGap = 0.55f;
        // Toplu sonlanmadan sonra özetin görünür kaldığı süre.
        private const float ResultHold = 1f;
        /// <summary>
        /// The dish is scaled so its height is this fraction of the table surface's z size, unless
        /// the width cap below gives a smaller scale.
        /// </summary>
        private const float DishHeight = 0.75f;
        /// <summary>
        /// Caps the dish's longest horizontal side at this fraction of the table's WorkWidth.
        /// </summary>
        private const float DishMaxWidth = 0.35f;
        /// <summary>
        /// The filling's longest axis is scaled to this fraction of the dish's longest horizontal
        /// side.
        /// </summary>
        private const float TurnipSize = 0.4f;
        // Dolgunun üst yüzeyin üstünde beklediği yükseklik (mantar uzunluğunun yarısı oranında).
        private const float TurnipHover = 0.9f;
        // Dolgunun yüzeyin içine ne kadar gömüldüğü (mantar yüksekliğine göre).
        private const float TurnipSink = 0.15f;

        /// <summary>
        /// Pitch in degrees and framing padding handed to Studio.ShotSide when the camera shot is
        /// built.
        /// </summary>
        private const float CameraPitch = 78.0f, CameraPadding = 0.7f;
        // Halkanın üst yüzeyin altına düşen payı, piksel.
        private const float RingDrop = 115.0f;
        private const float CameraBlend = 0.6f;
        private const float AreaSize = 420.0f, AreaY = -10.0f;
        // Halkanın yarıçapı, piksel.
        private const float TargetPx = 58.0f;
        // Tuş simgesi, piksel.
        private const float KeyW = 88.0f, KeyH = 34.0f, KeyPressScale = 0.72f;

        private static readonly KeyCode Key = KeyCode.Space;

        private static readonly Color KeyIdle = new Color(0.10f, 0.08f, 0.06f, 0.85f);
        private static readonly Color KeyLit = new Color(0.95f, 0.93f, 0.88f, 0.95f);
        private static readonly Color Gold = new Color(1.0f, 0.82f, 0.29f, 1.0f);
        private static readonly Color Good = new Color(0.49f, 0.91f, 0.49f, 1.0f);
        private static readonly Color Warn = new Color(1.0f, 0.65f, 0.29f, 1.0f);
        private static readonly Color Bad = new Color(1.0f, 0.47f, 0.40f, 1.0f);
        private static readonly Color Goo = new Color(0.45f, 0.12f, 0.18f, 1.0f);

        /// <summary>
        /// Number of rounds; the tier and easy-mode rules behind it live in Easy and Tier.
        /// </summary>
        public static int Reps => Easy.I(Tier.Count(2, 3, 3), 1);
        /// <summary>
        /// Two scored entries per round, one for the press and one for the release, so this is also
        /// the length _res is padded to.
        /// </summary>
        public static int Questions => Reps * 2;

        /// <summary>
        /// Seconds for the ring to go from StartMul to InnerMul; ExpandTime below is the reverse.
        /// </summary>
        private static float ShrinkTime => Easy.F(Tier.Pace(1.25f), 3f);
        private static float ExpandTime => Easy.F(Tier.Pace(1.05f), 3f);
        /// <summary>
        /// Largest distance of the ring's scale from 1 that still counts as gold.
        /// </summary>
        private static float GoldTol => Easy.F(Tier.Tol(0.11f), 0.35f);

        /// <summary>
        /// Only alpha changes, e.g. an alpha of 0.9 becomes 0.54.
        /// </summary>
        private static Color RingA(Color c) => new Color(c.r, c.g, c.b, c.a * RingAlpha);

        // Halkanın saydamlık çarpanı.
        private const float RingAlpha = 0.6f;

        private readonly Studio _studio;
        private readonly SurfaceScene _table;
        private readonly ItemDrop _filling;
        private readonly ItemDrop _result;
        private StudioProp _dish;
        private StudioProp _turnip;
        /// <summary>
        /// Top-centre point of the dish bounds; the filling lands here and the UI ring is anchored
        /// to its screen position.
        /// </summary>
        private Vector3 _dishTop;
        /// <summary>
        /// Scale of the filling after SpawnTurnip has sized it.
        /// </summary>
        private Vector3 _turnipScale;
        /// <summary>
        /// Dish height, and the longer of its two horizontal sides, taken from its upright bounds.
        /// </summary>
        private float _dishH, _dishLen;
        private GameObject _root;
        private Image _target, _ring, _keyBg;
        private Text _keyLabel;
        private bool _ghostPress;
        private Text _holdText, _keyText;
        private HudBar _bar;
        private ResultMarks _marks;
        private readonly List<float> _res = new List<float>();
        private UIParticles _particles;
        /// <summary>
        /// UI position of the ring centre, shared by the rings, texts, key icon and particle
        /// bursts.
        /// </summary>
        private Vector2 _c;
        private Phase _phase;
        private int _rep;
        /// <summary>
        /// _t is the time spent in the current phase, _holdFor the random hold length, _endT stays
        /// -1 until Finish and then counts up, _sink runs from 0 (hovering) to 1 (pressed in), and
        /// _flash keeps a miss message on screen.
        /// </summary>
        private float _t, _holdFor, _endT = -1f, _sink, _flash;
        /// <summary>
        /// _wasDown is last frame's key state, so Play can tell presses and releases apart from
        /// holding.
        /// </summary>
        private bool _running, _finished, _wasDown;

        private StuffStep(Studio studio, SurfaceScene table, ItemDrop filling, ItemDrop result)
        {
            _studio = studio;
            _table = table;
            _filling = filling;
            _result = result;
        }

        /// <summary>
        /// A null filling is allowed; the rounds then run with no filling prop. Any other null
        /// argument, a failed Setup or a thrown exception returns null.
        /// </summary>
        public static IMinigameStep TryCreate(Studio studio, SurfaceScene table, ItemDrop filling, ItemDrop result)
        {
            if (studio == null || table == null || result == null) return null;
            var step = new StuffStep(studio, table, filling, result);
            try
            {
                if (step.Setup()) return step;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Mantarı doldur kurulamadı: " + ex);
            }
            // Reached only on failure, so a dish that was already spawned does not stay in the
            // studio.
            step.RemoveProps();
            return null;
        }

        private bool Setup()
        {
            if (!PlaceUpright()) return false;
            // A zero-size bounds means the dish cannot be measured, so setup gives up.
            Bounds b = _dish.GetBounds();
            if (b.size == Vector3.zero) return false;
            _dishTop = new Vector3(b.center.x, b.max.y, b.center.z);
            _dishH = b.size.y;
            _dishLen = Mathf.Max(b.size.x, b.size.z);
            SpawnTurnip();
            Log.Info("[ChefsKiss] Mantarı doldur: " + _result.gameObject.name + ", dolgu " + (_filling != null ? _filling.gameObject.name : "yok") + ", " + Reps + " tekrar");
            return true;
        }

        /// <summary>
        /// Spawns the dish one unit above the surface, turns its longest axis up and its middle
        /// axis to the right, and can flip it upside down from the StuffFlip config.
        /// </summary>
        private bool PlaceUpright()
        {
            _dish = _studio.AddPrefab(_result.gameObject, _studio.ToLocal(_table.SurfaceCenter + Vector3.up), Quaternion.identity, "StuffDish");
            if (_dish == null) return false;
            var root = _dish.Root.transform;
            if (Studio.GetMainAxes(_dish, out var axes, out var len))
                root.rotation = Studio.AlignLongestAndMiddle(axes, len, Vector3.up, Vector3.right);
            if (Plugin.StuffFlip != null && Plugin.StuffFlip.Value)
                root.rotation = Quaternion.Euler(180f, 0f, 0f) * root.rotation;
            Bounds b = _dish.GetBounds();
            if (b.size == Vector3.zero) return false;
            // Takes the smaller of the height-fit and width-fit scales; e.g. a surface z of 1 and
            // a dish height of 0.5 give 1.5, a WorkWidth of 2 and a side of 0.6 give about 1.17,
            // so 1.17 is used.
            float scale = (_table.SurfaceSize.z * DishHeight) / Mathf.Max(0.01f, b.size.y);
            scale = Mathf.Min(scale, (_table.WorkWidth * DishMaxWidth) / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z)));
            root.localScale = root.localScale * Mathf.Clamp(scale, 0.05f, 20f);
            // Bounds are read again after scaling so the move below uses the new size.
            b = _dish.GetBounds();
            Vector3 c = _table.SurfaceCenter;
            // Centres the dish on the surface and sets its lowest point 0.005 above the surface.
            root.position += new Vector3(c.x - b.center.x, (c.y + 0.005f) - b.min.y, c.z - b.center.z);
            return true;
        }

        // SpawnTurnip: her tekrarda yeni dolgu, mantara göre ölçekli ve hafif eğik; konumu PlaceTurnip verir.
        private void SpawnTurnip()
        {
            // Each call replaces any earlier filling.
            if (_turnip != null) { _studio.RemoveProp(_turnip); _turnip = null; }
            if (_filling == null) return;
            _turnip = _studio.AddPrefab(_filling.gameObject, _studio.ToLocal(_dishTop + Vector3.up), Quaternion.identity, "StuffTurnip");
            if (_turnip == null) return;
            Bounds b = _turnip.GetBounds();
            float maxAxis = Mathf.Max(0.001f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
            // E.g. a _dishLen of 0.5 makes the filling's longest axis 0.2.
            _turnip.Root.transform.localScale = _turnip.Root.transform.localScale * (_dishLen * TurnipSize / maxAxis);
            _turnip.Root.transform.rotation = Quaternion.Euler(
                UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-20f, 20f));
            _turnipScale = _turnip.Root.transform.localScale;
            // A new filling always starts hovering, not sunk.
            _sink = 0f;
            PlaceTurnip();
        }

        /// <summary>
        /// Moves the filling by an offset measured from its bounds, so a tilted prop still ends up
        /// centred with its lowest point at the target height. That height runs from hover above
        /// the dish top at _sink 0 to 15% of the dish height below it at _sink 1; e.g. a _dishLen
        /// of 0.4 gives a hover of 0.18.
        /// </summary>
        private void PlaceTurnip()
        {
            if (_turnip == null || _turnip.Root == null) return;
            Transform t = _turnip.Root.transform;
            Bounds b = _turnip.GetBounds();
            float hover = (_dishLen * TurnipHover) * 0.5f;
            float y = Mathf.Lerp(_dishTop.y + hover, _dishTop.y - _dishH * TurnipSink, _sink);
            t.position = t.position + new Vector3(_dishTop.x - b.center.x, y - b.min.y, _dishTop.z - b.center.z);
        }

        /// <summary>
        /// Used when TryCreate fails and by Dispose.
        /// </summary>
        private void RemoveProps()
        {
            if (_studio != null)
            {
                if (_dish != null) _studio.RemoveProp(_dish);
                if (_turnip != null) _studio.RemoveProp(_turnip);
            }
            _dish = _turnip = null;
        }

        /// <summary>
        /// Needs a successful Setup, since it reads _dish and _dishTop.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("StuffStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            Bounds b = _dish.GetBounds();
            // Widens the framed bounds to the hover height so the camera also shows the waiting
            // filling.
            b.Encapsulate(_dishTop + Vector3.up * (_dishLen * TurnipHover));
            _studio.SetArea(new Vector2(AreaSize, AreaSize), new Vector2(0f, AreaY));
            _studio.SetShot(Studio.ShotSide(b, CameraPitch, 0f, CameraPadding), CameraBlend);
            _studio.Show();
            _c = _studio.WorldToUI(_dishTop) + new Vector2(0f, -RingDrop);
            // Keeps the ring from going lower than -150 on screen when the dish sits low.
            _c.y = Mathf.Max(_c.y, -150f);

            _target = PixelArt.Img(_root.transform, PixelArt.Ring, RingA(new Color(Gold.r, Gold.g, Gold.b, 0.9f)), Vector2.one * TargetPx * 2f, _c);
            _target.raycastTarget = false;
            UIFactory.AddOutline(_target.gameObject, new Color(0f, 0f, 0f, 0.36f));
            _ring = PixelArt.Img(_root.transform, PixelArt.Ring, Color.white, Vector2.one * TargetPx * 2f, _c);
            _ring.raycastTarget = false;
            UIFactory.AddOutline(_ring.gameObject, new Color(0f, 0f, 0f, 0.36f));

            _holdText = UIFactory.CreateText(_root.transform, "", 18, TextAnchor.MiddleCenter, Gold, _c, new Vector2(160, 28));
            _holdText.fontStyle = FontStyle.Bold;
            _keyText = UIFactory.CreateText(_root.transform, "", 15, TextAnchor.MiddleCenter, new Color(0.95f, 0.9f, 0.8f), _c + new Vector2(0f, -80f), new Vector2(200, 24));
            var key = UIFactory.CreateImage(_root.transform, KeyIdle, new Vector2(KeyW, KeyH), _c);
            UIFactory.AddOutline(key, new Color(0f, 0f, 0f, 0.8f));
            _keyBg = key.GetComponent<Image>();
            _keyBg.raycastTarget = false;
            _keyLabel = UIFactory.CreateText(key.transform, L.T("stuff.space"), 17, TextAnchor.MiddleCenter, Color.white, Vector2.zero, new Vector2(KeyW, KeyH));
            _keyLabel.fontStyle = FontStyle.Bold;
            // The hold prompt sits 33 px above the ring centre, clear of the key icon.
            _holdText.rectTransform.anchoredPosition = _c + new Vector2(0f, 33f);

            float barY = -240f;
            _bar = new HudBar(_root.transform, new Vector2(0f, barY), 300f, 14f, HudBar.GoodFill);
            if (ResultMarks.Enabled)
                _marks = new ResultMarks(_root.transform, new Vector2(0f, barY - 30f), Questions, 0, true);
            _particles = new UIParticles(_root.transform);

            // Play adds time in Gap from this start, so the first ring appears 0.22 s after Begin
            // unless the key is still held.
            _phase = Phase.Gap; _t = RepGap - 0.22f;
            UpdateOverlay();
        }

        /// <summary>
        /// Seeding _wasDown stops a key already held at start from counting as a press.
        /// </summary>
        public void Begin() { _running = true; _wasDown = KeyDown(); }

        // SPACE ya da fare sol düğmesi.
        private static bool KeyDown() => Pad.Key(Key) || Input.GetMouseButton(0);

        public void Tick(float dt)
        {
            if (_root == null) return;
            _particles.Tick(dt);
            if (_flash > 0f) _flash -= dt;
            if (_running && !_finished) Play(dt);
            // Counts time since Finish; IsFinished waits for it to reach ResultHold.
            if (_endT >= 0f) _endT += dt;
            UpdateOverlay();
        }

        // Halkanın şu anki büyüklük çarpanı.
        private float RingMul
        {
            get
            {
                switch (_phase)
                {
                    // E.g. with a ShrinkTime of 1.25 the scale is 1.475 at 0.625 s, and it reaches
                    // the target size 1 at about 0.89 s.
                    case Phase.Shrink: return Mathf.Lerp(StartMul, InnerMul, Mathf.Clamp01(_t / ShrinkTime));
                    case Phase.Hold: return InnerMul;
                    case Phase.Expand: return Mathf.Lerp(InnerMul, StartMul, Mathf.Clamp01(_t / ExpandTime));
                    default: return StartMul;
                }
            }
        }

        private void Play(float dt)
        {
            // Presses and releases are edges between this frame's state and last frame's.
            bool down = KeyDown();
            bool pressed = down && !_wasDown, released = !down && _wasDown;
            _wasDown = down; _t += dt;
            switch (_phase)
            {
                case Phase.Gap:
                    // A new ring starts only once the gap has passed and the key is up.
                    if (_t >= RepGap && !down) { _phase = Phase.Shrink; _t = 0f; Sfx.Play(SfxKind.Pop, 0.3f, 0.08f); }
                    return;
                case Phase.Shrink:
                    if (pressed)
                    {
                        Score(RingMul, true);
                        _phase = Phase.Hold; _t = 0f; _holdFor = UnityEngine.Random.Range(HoldMin, HoldMax);
                        Sfx.Play(SfxKind.Squish, 0.5f, 0.08f);
                    }
                    else if (_t >= ShrinkTime)
                    {
                        // Missing the press also forfeits the release, so two zeros are added but
                        // only one message is shown.
                        Miss(L.T("stuff.missed")); Miss(null); NextRep();
                    }
                    return;
                case Phase.Hold:
                    // The filling sinks fully in about 0.18 s while the key is held.
                    _sink = Mathf.MoveTowards(_sink, 1f, dt / 0.18f);
                    PlaceTurnip();
                    if (released)
                    {
                        // The press was already scored, so an early release adds just one zero,
                        // for the release.
                        Miss(L.T("stuff.too_early_your_hand")); GooBurst(); NextRep();
                    }
                    else if (_t >= _holdFor) { _phase = Phase.Expand; _t = 0f; }
                    return;
                case Phase.Expand:
                    if (released)
                    {
                        // The release is scored on the growing ring's scale, the same way as the
                        // press.
                        Score(RingMul, false);
                        NextRep();
                    }
                    else if (_t >= ExpandTime)
                    {
                        Miss(L.T("stuff.didn_t_let_go")); GooBurst(); NextRep();
                    }
                    return;
            }
        }

        private void Score(float mul, bool press)
        {
            float dev = Mathf.Abs(mul - 1f);
            // The press and release are each scored by how far the ring scale is from 1, the
            // target size. Gold is worth 1, within GreenMul times the tolerance it is worth
            // 0.75, otherwise 0.5. With a tolerance of 0.11, for example, a scale of
            // 1.2 is 0.2 away, which is inside 0.242 and scores 0.75.
            float p = dev <= GoldTol ? 1f : dev <= GoldTol * GreenMul ? 0.75f : 0.5f;
            _res.Add(p);
            // Effects appear 23.2 px above the ring centre.
            Vector2 at = _c + new Vector2(0f, 23.2f);
            // A press shows the filling's icon, or the result's icon when there is no filling; a
            // release always shows the result's icon.
            Sprite icon = UIFactory.GetItemIcon(press && _filling != null ? _filling : _result);
            // A gold (1) or good (0.75) result gets its effect below; a lower one splashes goo.
            if (p >= 1f) Juice.Golden(_root.transform, at, icon);
            else if (p >= 0.75f) Juice.Good(_root.transform, at, icon);
            else { _particles.Burst(at, 10, Warn, 90f, 70f, 0.45f, 180f, 4f); Sfx.Play(SfxKind.Pat, 1f, 0.08f); }
            // Only a gold or good release gets the pale burst, and only a weak release splashes
            // goo; a weak press does not.
            if (!press && p >= 0.75f) _particles.Burst(_c, 8, new Color(0.95f, 0.9f, 0.8f), 70f, 90f, 0.4f, 120f, 3f);
            if (!press && p < 0.75f) GooBurst();
        }

        /// <summary>
        /// A null text adds the zero with no message, which Play uses for the second entry of a
        /// missed press.
        /// </summary>
        private void Miss(string text)
        {
            _res.Add(0f);
            // Setting _flash keeps UpdateOverlay from writing over this message for 0.9 s.
            if (text != null) { _keyText.text = "<color=#FF7766>" + text + "</color>"; _flash = 0.9f; }
            Sfx.Play(SfxKind.Miss, 0.6f, 0.08f);
        }

        private void GooBurst() => _particles.Burst(_c, 12, Goo, 80f, 60f, 0.6f, 200f, 4f);

        private void NextRep()
        {
            _rep++;
            if (_turnip != null) { _studio.RemoveProp(_turnip); _turnip = null; }
            // Either limit ends the game; normally both are reached on the same round.
            if (_rep >= Reps || _res.Count >= Questions)
            {
                Finish(); return;
            }
            SpawnTurnip();
            // The gap timer starts from 0 here, so later rounds wait the full RepGap.
            _phase = Phase.Gap; _t = 0f;
        }

        private void Finish()
        {
            if (_finished) return;
            _finished = true; _running = false;
            _phase = Phase.Done;
            while (_res.Count < Questions) _res.Add(0f);
            if (Points >= MaxPoints * 0.9f)
                Sfx.Play(SfxKind.Ding, 0.6f, 0.08f);
            _endT = 0f;
        }

        private void UpdateOverlay()
        {
            bool play = _running && !_finished;
            // The moving ring is drawn only while a round is in progress.
            bool inEvent = play && (_phase == Phase.Shrink || _phase == Phase.Hold || _phase == Phase.Expand);
            if (_ring != null)
            {
                _ring.gameObject.SetActive(inEvent);
                if (inEvent)
                {
                    float m = RingMul;
                    _ring.rectTransform.sizeDelta = Vector2.one * TargetPx * 2f * m;
                    float dv = Mathf.Abs(m - 1f);
                    // While holding, the ring pulses gold with alpha 0.7 ± 0.3 before RingAlpha is
                    // applied; otherwise its colour shows how close the scale is to 1.
                    _ring.color = RingA(_phase == Phase.Hold
                        ? new Color(Gold.r, Gold.g, Gold.b, 0.7f + 0.3f * Mathf.Sin(Time.time * 10f))
                        : dv <= GoldTol ? Gold : dv <= GoldTol * GreenMul ? Good : new Color(1f, 0.97f, 0.9f, 0.9f));
                }
            }
            if (_target != null) _target.gameObject.SetActive(play);
            if (_holdText != null) _holdText.text = play && _phase == Phase.Hold ? L.T("stuff.hold") : "";
            if (_keyText != null && _flash <= 0f)
                _keyText.text = !play ? "" : _phase == Phase.Shrink ? L.T("stuff.press_space_when_touches") : _phase == Phase.Hold ? L.T("stuff.don_t_let_go") : _phase == Phase.Expand ? L.T("stuff.release_when_touches") : "";
            if (_keyBg != null)
            {
                bool lit = play ? _wasDown : _ghostPress;
                // The key icon shows during play, while the demo is pressing, and before Begin.
                _keyBg.gameObject.SetActive(play || _ghostPress || !_running);
                _keyBg.color = lit ? KeyLit : KeyIdle;
                _keyLabel.color = lit ? new Color(0.12f, 0.10f, 0.08f) : Color.white;
                _keyBg.rectTransform.localScale = Vector3.one * (lit ? KeyPressScale : 1f);
            }
            // The max of 1 keeps a zero MaxPoints from dividing by zero.
            if (_bar != null) _bar.Set(Points / Mathf.Max(1f, MaxPoints));
            if (_marks != null)
            {
                int good = 0, off = 0, miss = 0;
                // A 1 counts as good, a 0.5 or 0.75 as off, and a 0 as a miss; Sync gets good plus
                // off as its first count.
                foreach (float v in _res) { if (v >= 1f) good++; else if (v > 0f) off++; else miss++; }
                _marks.Sync(good + off, good, miss, 0);
                _marks.Tick(Time.deltaTime);
            }
        }

        // GhostTick: oyunun döngüsünü taklit eden tanıtım; süreler ShrinkTime/ExpandTime ile aynı.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            // The demo stops once real play has begun.
            if (_root == null || _running) return;
            float shrink = ShrinkTime;
            float show = 0.7f;
            float exp = ExpandTime;
            float hold = 0.6f;
            float total = shrink + show + exp + hold;
            float lt = GhostHand.Loop(t, total);
            float mul; bool below;
            if (lt < shrink)
            {
                mul = Mathf.Lerp(StartMul, InnerMul, lt / shrink);
                // The demo presses once the ring is at or under the target size and lets go once
                // it grows past it.
                below = mul <= 1f;
            }
            else if (lt < shrink + show)
            {
                mul = InnerMul; below = true;
            }
            else if (lt < shrink + show + exp)
            {
                mul = Mathf.Lerp(InnerMul, StartMul, (lt - shrink - show) / exp);
                below = mul < 1f;
            }
            else
            {
                mul = StartMul; below = false;
            }
            _ring.gameObject.SetActive(lt < shrink + show + exp);
            _ring.rectTransform.sizeDelta = Vector2.one * TargetPx * 2f * mul;
            _ring.color = RingA(Mathf.Abs(mul - 1f) <= GoldTol ? Gold : new Color(1f, 0.97f, 0.9f, 0.9f));
            _target.gameObject.SetActive(true);
            // The filling sinks in 0.18 s while pressed and rises back over 0.3 s when released.
            _sink = below ? Mathf.MoveTowards(_sink, 1f, dt / 0.18f) : Mathf.MoveTowards(_sink, 0f, dt / 0.3f);
            PlaceTurnip();
            // UpdateOverlay reads this to keep the key icon lit between demo frames.
            _ghostPress = below;
            hand.Hide();
            if (_keyBg != null)
            {
                _keyBg.color = below ? KeyLit : KeyIdle;
                _keyLabel.color = below ? new Color(0.12f, 0.10f, 0.08f) : Color.white;
                _keyBg.rectTransform.localScale = Vector3.one * (below ? KeyPressScale : 1f);
            }
        }

        /// <summary>
        /// Puts the filling back at its hover height and hides the ring, so play starts from the
        /// rest pose.
        /// </summary>
        public void GhostEnd()
        {
            _ghostPress = false;
            _sink = 0f;
            PlaceTurnip();
            if (_ring != null) _ring.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stays false for ResultHold seconds after Finish so the result can be seen.
        /// </summary>
        public bool IsFinished => _finished && _endT >= ResultHold;
        /// <summary>
        /// E.g. 6 questions need 3 points to succeed.
        /// </summary>
        public bool Succeeded => _finished && Points >= MaxPoints * 0.5f;
        public float Points { get { float sum = 0f; foreach (float v in _res) sum += v; return sum; } }
        public float MaxPoints => Questions;

        /// <summary>
        /// Removes both props, clears particles and destroys the UI root; clearing _root makes a
        /// later Tick return at once.
        /// </summary>
        public void Dispose()
        {
            RemoveProps();
            if (_particles != null) _particles.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        /// <summary>
        /// A round goes Gap, Shrink, Hold, Expand and back to Gap; Done is set only by Finish.
        /// </summary>
        private enum Phase { Gap, Shrink, Hold, Expand, Done }
    }
}
