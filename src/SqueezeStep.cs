/*
 * Runs a hold-and-release timing minigame over BerryCount rounds. Build creates the gauge, berry,
 * ram and text and rolls a first window; Begin starts the first round; Tick must then be called
 * every frame. Tick drives a three-state machine: Waiting lets the press value _p sink and waits
 * for a fresh mouse press, Holding raises _p until release or the top, and Judged pauses before
 * the next round or Finish. Judge turns the release into hits, golds and score, and UpdateVisuals
 * maps _p onto the gauge fill, the berry's squash and the ram's height. GhostTick and GhostEnd
 * drive the same visuals without input for a demo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Pressure: the berry under a ram is squeezed to juice. Hold to let the
    /// ram down; release it inside the window and the berry turns to juice.
    ///
    /// The window slides each round. Holding all the way to the top ends the
    /// round as a miss.
    /// </summary>
    public class SqueezeStep : IMinigameStep, IGhostDemo
    {
        private enum State { Waiting, Holding, Judged }
        /// <summary>
        /// Early covers a release on either side of the window, below _winLo or above _winHi; Over
        /// is only reaching the top of the gauge while still holding.
        /// </summary>
        private enum Judgement { Perfect, Early, Over }

        /// <summary>
        /// One juice droplet made by Splash and moved, faded and destroyed by UpdateDrops.
        /// </summary>
        private class Drop
        {
            public RectTransform Rect;
            public Image Img;
            public Vector2 Vel;
            public float Life;
        }

        private static int BerryCount => HammerSmashStep.BerryCount;
        /// <summary>
        /// Rounded up, so with 5 berries 3.0 needs 3 hits and with 4 berries 2.4 also needs 3.
        /// </summary>
        private static int RequiredHits => Mathf.CeilToInt(BerryCount * 0.6f);

        private readonly Sprite _icon;
        private readonly Color _juice;

        private GameObject _root;
        private RectTransform _berry;
        private Image _berryImg;
        private RectTransform _press;
        private RectTransform _window;
        private RectTransform _gold;
        /// <summary>
        /// Bounds of the gold band, in the same 0 to 1 gauge fraction as _p.
        /// </summary>
        private float _goldLo;
        private float _goldHi;
        /// <summary>
        /// Set only on a release, so an Over never reads it.
        /// </summary>
        private float _releaseP;
        /// <summary>
        /// Adds 1 for a release in the gold band and 0.6 elsewhere in the window, against
        /// MaxPoints.
        /// </summary>
        private float _score;
        private ResultMarks _marks;
        private int _golds;
        /// <summary>
        /// Counts every judged round, so _judged - _hits is the misses shown by the marks.
        /// </summary>
        private int _judged;
        private RectTransform _fill;
        private RectTransform _line;
        private Text _counter;
        private Text _message;
        private readonly List<Drop> _drops = new List<Drop>();

        private bool _running;
        private bool _finished;

        private State _state;
        private int _index;
        private int _hits;
        /// <summary>
        /// Press progress from 0 to 1 as a fraction of the gauge; it drives the fill, the line, the
        /// squash and the ram.
        /// </summary>
        private float _p;
        /// <summary>
        /// Both start at 0; RollWindow reads _winHi &lt;= 0 as meaning no window has been rolled
        /// yet.
        /// </summary>
        private float _winLo, _winHi;
        private float _pauseTimer;

        /// <summary>
        /// Least distance, in gauge fraction, between the middles of two windows in a row.
        /// </summary>
        private const float WindowMinJump = 0.25f;
        private const float JudgePause = 0.65f;

        private const float GaugeHeight = 300f;
        private const float GaugeWidth = 34f;
        private const float GaugeY = 50f;

        private const float BerrySize = 90f;
        private const float BerryX = -70f;

        private const float GaugeX = 70f;
        /// Lowest point of the berry and the ram, above the message line.
        private const float BaseY = -80f;

        /// <summary>
        /// Seconds a hold takes to carry _p from 0 to 1.
        /// </summary>
        private static float FillTime => Tier.Pace(1.2f);
        private static float WindowMinSize => Easy.F(Tier.Tol(0.09f), 0.6f);
        private static float WindowMaxSize => Easy.F(Tier.Tol(0.14f), 0.6f);

        /// Both ends are held clear of the edges of the gauge.
        private static float WindowLowest => Easy.F(0.08f, 0.3f);
        /// <summary>
        /// RollWindow draws _winLo from WindowLowest up to WindowHighest minus the size, so the top
        /// of the window stays at or below WindowHighest.
        /// </summary>
        private static float WindowHighest => Easy.F(0.97f, 0.95f);

        public SqueezeStep(Sprite? icon, Color juiceColor)
        {
            _icon = icon;
            _juice = juiceColor;
        }

        public void Build(Transform parent)
        {
            _root = new GameObject("SqueezeStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            // Press under the berry.
            UIFactory.CreateImage(_root.transform,
                new Color(0.35f, 0.3f, 0.22f, 0.9f),
                new Vector2(150f, 8f), new Vector2(BerryX, BaseY - 4f));

            _berryImg = UIFactory.CreateIcon(_root.transform, _icon, new Vector2(BerrySize, BerrySize), new Vector2(BerryX, BaseY));
            // With no sprite the berry is a plain square tinted with the juice colour.
            if (_icon == null) _berryImg.color = _juice;
            _berry = _berryImg.transform as RectTransform;
            // Squeezed from the top; keep squashed on the ground line, not
            // floating in the middle of the gauge.
            _berry!.pivot = new Vector2(0.5f, 0f);
            _berry.anchoredPosition = new Vector2(BerryX, BaseY);

            var press = UIFactory.CreateImage(_root.transform,
                new Color(0.45f, 0.42f, 0.38f, 0.95f),
                new Vector2(120f, 22f), new Vector2(BerryX, GaugeY));
            UIFactory.AddOutline(press, UIFactory.BorderColor);
            _press = press.transform as RectTransform;

            var gauge = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor,
                new Vector2(GaugeWidth, GaugeHeight), new Vector2(GaugeX, GaugeY));
            UIFactory.StyleTrack(gauge);

            // Hit window in the gauge.
            _window = AnchorBottom(UIFactory.CreateImage(gauge.transform,
                new Color(0.45f, 0.85f, 0.35f, 0.75f), new Vector2(GaugeWidth - 6f, 0f), Vector2.zero));
            // Gold band in the middle of the window.
            _gold = AnchorBottom(UIFactory.CreateImage(gauge.transform, Juice.GoldBar,
                new Vector2(GaugeWidth - 6f, 0f), Vector2.zero));
            // The fill and the line are made after the window and gold band so they draw over
            // them.
            _fill = AnchorBottom(UIFactory.CreateImage(gauge.transform,
                new Color(0.94f, 0.62f, 0.15f, 0.9f), new Vector2(GaugeWidth - 6f, 0f), Vector2.zero));
            _line = AnchorBottom(UIFactory.CreateImage(gauge.transform, Color.white,
                new Vector2(GaugeWidth - 6f, 2f), Vector2.zero));
            // Count at the top, results under it, messages at the bottom.
            _counter = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, -125f), new Vector2(420f, 30f));
            // Placed on the counter's spot; UpdateCounter shows either the marks or the text,
            // never both.
            _marks = new ResultMarks(_root.transform, new Vector2(0f, -125f), BerryCount, 0, true);
            _message = UIFactory.CreateText(_root.transform, "", 24, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, -160f), new Vector2(420f, 34f));
            _message.fontStyle = FontStyle.Bold;

            _state = State.Waiting;
            // Rolled here so a window shows before Begin; Begin's NextBerry rolls again and moves
            // it away from this one.
            RollWindow();
            UpdateCounter();
            UpdateVisuals();
        }

        /// <summary>
        /// Anchor and pivot at the bottom centre make a bar grow upward as its height changes; y 3
        /// clears the gauge frame.
        /// </summary>
        private static RectTransform AnchorBottom(GameObject go)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 3f);
            return rt;
        }

        public void Begin()
        {
            _running = true;
            NextBerry();
        }

        public void Tick(float deltaTime)
        {
            // Marks and droplets keep animating after the round ends or the step finishes.
            _marks?.Tick(deltaTime);
            UpdateDrops(deltaTime);
            if (!_running || _finished) return;

            switch (_state)
            {
                case State.Waiting:
                    // The ram rises again between holds.
                    if (_p > 0f) _p = Mathf.Max(0f, _p - deltaTime * 2f);
                    // GetMouseButtonDown fires only on the frame of the press, so a button still
                    // held through the Judged pause does not start a new hold.
                    if (Input.GetMouseButtonDown(0)) _state = State.Holding;
                    break;

                case State.Holding:
                    // At a FillTime of 1.2 s, _p reaches 0.5 after 0.6 s of holding.
                    _p += deltaTime / FillTime;
                    // Tested before the release, so reaching the top on the same frame as letting
                    // go counts as Over.
                    if (_p >= 1f)
                    {
                        _p = 1f;
                        Judge(Judgement.Over);
                    }
                    else if (!Input.GetMouseButton(0))
                    {
                        _releaseP = _p;
                        Judge(_p < _winLo || _p > _winHi ? Judgement.Early : Judgement.Perfect);
                    }
                    break;

                case State.Judged:
                    _pauseTimer -= deltaTime;
                    if (_pauseTimer <= 0f)
                    {
                        _index++;
                        // After the last round _index equals BerryCount.
                        if (_index >= BerryCount) Finish();
                        else NextBerry();
                    }
                    break;
            }

            // Skipped once finished, so the last pose of the gauge and berry stays on screen.
            UpdateVisuals();
        }

        /// Reaches into the middle of the window and lets it go; between berries
        /// it waits at the top and holds again, like the player does.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) return;
            // The hand aims at the middle of the window; held is how long a hold takes to reach
            // it.
            float target = (_winLo + _winHi) * 0.5f;
            float held = FillTime * target;
            const float phase = 0.5f;
            // c is the place within one cycle from GhostHand.Loop: 0.5 s at rest, held seconds
            // pressing, then 0.8 s letting go.
            float c = GhostHand.Loop(t, phase + held + 0.8f);
            // For a window of 0.4 to 0.5 and a FillTime of 1.2, target is 0.45 and held is 0.54,
            // so the press runs from 0.5 to 1.04 in a 1.84 s cycle and ends with _p at 0.45.
            bool press = c >= phase && c < phase + held;
            if (c < phase) _p = 0f;
            else if (press) _p = (c - phase) / FillTime;
            else _p = Mathf.Max(0f, _p - dt * 2f);
            UpdateVisuals();
            hand.Set(_root.transform as RectTransform, new Vector2(-50f, -70f), press);
        }

        public void GhostEnd()
        {
            // Puts the berry and ram back at rest when the demo stops.
            _p = 0f;
            UpdateVisuals();
        }

        // --- berry flow ----------------------------------------------------

        private void NextBerry()
        {
            RollWindow();
            _p = 0f;
            _state = State.Waiting;
            _berryImg.color = _icon != null ? Color.white : _juice;
            _message.text = L.T("hammersmash.hold");
            _message.color = Color.white;
            UpdateCounter();
        }

        private void RollWindow()
        {
            float size = UnityEngine.Random.Range(WindowMinSize, WindowMaxSize);
            // Far enough from the last one that it is felt to move.
            float prev = (_winLo + _winHi) * 0.5f;
            // On the first roll there is no earlier window to move away from.
            bool fresh = _winHi <= 0f;
            // Up to 12 draws; if none lands far enough away, the last draw is kept.
            for (int tries = 0; tries < 12; tries++)
            {
                _winLo = UnityEngine.Random.Range(WindowLowest, WindowHighest - size);
                float mid = _winLo + size * 0.5f;
                if (fresh || Mathf.Abs(mid - prev) >= WindowMinJump) break;
            }
            _winHi = _winLo + size;

            // The gauge is 34 wide with a 3 px frame; the bars fill the inside.
            int barWidth = (int)(GaugeWidth - 6f);
            float H = GaugeHeight - 6f;
            // Gauge fraction to pixels: with _winLo 0.3 the bar starts at 3 + 0.3 × 294 = 91.2.
            _window.anchoredPosition = new Vector2(0f, 3f + _winLo * H);
            _window.sizeDelta = new Vector2(barWidth, (_winHi - _winLo) * H);

            // The gold band is Juice.PerfectBand of the window's height, centred on its middle.
            float inner = (_winHi - _winLo) * Juice.PerfectBand;
            float mid2 = (_winLo + _winHi) * 0.5f;
            _goldLo = mid2 - inner * 0.5f;
            _goldHi = mid2 + inner * 0.5f;
            _gold.anchoredPosition = new Vector2(0f, 3f + _goldLo * H);
            _gold.sizeDelta = new Vector2(barWidth, inner * H);
        }

        // --- judgement -----------------------------------------------------

        private void Judge(Judgement j)
        {
            _state = State.Judged;
            _pauseTimer = JudgePause;
            _judged++;

            // Alpha changes only for Perfect and Over, so after an Early the berry stays as it
            // was.
            var col = _berryImg.color;
            switch (j)
            {
                case Judgement.Perfect:
                    _hits++;
                    _message.text = "";
                    _message.color = new Color(0.5f, 1f, 0.5f);
                    Splash(_juice);
                    col.a = 0.25f;
                    // Tested against _releaseP, the value of _p saved when the button was let go.
                    bool inGold = _releaseP >= _goldLo && _releaseP <= _goldHi;
                    _score += inGold ? 1f : 0.6f;
                    if (inGold) _golds++;
                    var centre = new Vector2(BerryX, BaseY + BerrySize * 0.3f);
                    if (inGold) Juice.Golden(_root.transform, centre, _icon);
                    else IconBurst.Spawn(_root.transform, centre, _icon, 6, power: 0.8f);
                    // Uses the squish sound of HammerSmashStep.
                    HammerSmashStep.PlaySquish();
                    break;

                case Judgement.Early:
                    _message.text = "";
                    _message.color = new Color(1f, 0.8f, 0.4f);
                    Sfx.Play(SfxKind.Thud, 1f, 0.08f);
                    break;

                case Judgement.Over:
                    _message.text = "";
                    _message.color = new Color(1f, 0.45f, 0.4f);
                    Splash(new Color(0.9f, 0.3f, 0.3f));
                    col.a = 0.15f;
                    Sfx.Play(SfxKind.Thud, 1f, 0.08f);
                    break;
            }
            _berryImg.color = col;
            UpdateCounter();
        }

        private void Finish()
        {
            _finished = true;
            _running = false;
            // Same test as Succeeded.
            bool pass = _hits >= RequiredHits;
            _message.text = "";
            _message.color = pass ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.45f, 0.4f);
        }

        // --- visuals -------------------------------------------------------

        private void UpdateVisuals()
        {
            float H = GaugeHeight - 6f;
            // The inside of the gauge is 294 px tall, the 300 px gauge less its 3 px frame on each
            // side.
            _fill.sizeDelta = new Vector2(GaugeWidth - 6f, H * _p);
            // Puts the 2 px line at the top of the fill; the minus 1 centres it there.
            _line.anchoredPosition = new Vector2(0f, 3f + H * _p - 1f);

            // Squeezed flat and wider as the ram comes down.
            float squash = 1f - _p * 0.6f;
            // At _p = 1 the berry is scaled 1.55 wide and 0.4 tall.
            _berry!.localScale = new Vector3(1f + _p * 0.55f, squash, 1f);
            // The ram rests on the berry's top while held and lifts off it
            // otherwise; the berry squeezes from the top.
            float top = BaseY + BerrySize * squash;
            // The ram sits 25 px higher whenever the state is not Holding.
            float barH = _state == State.Holding ? 0f : 25f;
            _press.anchoredPosition = new Vector2(BerryX, top + 11f + barH);
        }

        private void Splash(Color color)
        {
            // Droplets start halfway up the squashed berry.
            var centre = new Vector2(BerryX, BaseY + BerrySize * (1f - _p * 0.6f) * 0.5f);
            for (int i = 0; i < 8; i++)
            {
                var go = UIFactory.CreateImage(_root.transform, color, new Vector2(10f, 10f), centre);
                // Angles from 20 to 160 degrees throw the droplets in an upward fan.
                float a = UnityEngine.Random.Range(20f, 160f) * Mathf.Deg2Rad;
                float speed = UnityEngine.Random.Range(180f, 300f);
                _drops.Add(new Drop
                {
                    Rect = go.transform as RectTransform,
                    Img = go.GetComponent<Image>(),
                    Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * speed,
                    Life = 0.5f
                });
            }
        }

        private void UpdateDrops(float deltaTime)
        {
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                var d = _drops[i];
                d.Life -= deltaTime;
                // A droplet whose RectTransform is already destroyed, for instance with the root,
                // compares to null in Unity and is only dropped from the list.
                if (d.Life <= 0f || d.Rect == null)
                {
                    if (d.Rect != null) UnityEngine.Object.Destroy(d.Rect.gameObject);
                    _drops.RemoveAt(i);
                    continue;
                }
                // Gravity of 600 px/s² pulls each droplet back down.
                d.Vel.y -= 600f * deltaTime;
                d.Rect.anchoredPosition += d.Vel * deltaTime;
                var c = d.Img.color;
                // Alpha falls in a straight line from 1 to 0 over the 0.5 s life.
                c.a = d.Life / 0.5f;
                d.Img.color = c;
            }
        }

        private void UpdateCounter()
        {
            // Build has not run yet.
            if (_counter == null) return;
            // Figures and results would say the same thing twice.
            if (ResultMarks.Enabled && _marks != null)
            {
                _counter.text = "";
                _marks.Sync(_hits, _golds, _judged - _hits, 0);
                return;
            }
            // Capped because _index reaches BerryCount after the last round.
            int shown = Mathf.Min(_index + 1, BerryCount);
            _counter.text = $"{L.T("hud.berry", shown + "/" + BerryCount)}    " +
                            L.T("hud.smashed_needed", _hits, RequiredHits);
        }

        public bool IsFinished => _finished;
        public bool Succeeded => _finished && _hits >= RequiredHits;
        public float Points => _score;
        /// <summary>
        /// All golds gives BerryCount points, the most possible.
        /// </summary>
        public float MaxPoints => BerryCount;

        public void Dispose()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }
}
