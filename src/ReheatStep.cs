using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // Reheat — an oven temperature gauge. Left-click the fire to feed it; heat
    // climbs with the fire and settles back to ambient when you stop feeding it. Hold
    // the food in the green band until it cooks. Past the band the food chars, and
    // too long over the top burns it. Gold counts only if it was in the band for most
    // of the cook. In hold mode the button is held instead and released once the food
    // steams.
    public class ReheatStep : IMinigameStep, IGhostDemo
    {
        // The band and cook time are level-scaled; char time stays fixed.
        private static float BandMin   => Easy.F(0.53f, 0.35f);
        private static float BandMax   => Easy.F(0.77f, 0.95f);
        private static float WarmTime  => Easy.F(6f, 3f);   // seconds in-band to finish

        private const float Ambient     = 0.08f;  // gauge rests here — cool to start
        private const float PumpPower   = 0.35f;  // fire a click adds
        private const float FireDecay   = 0.6f;   // fire fades this fast after you stop
        private const float HeatPerFire = 0.5f;   // temp above ambient = fire * this
        private const float HeatResponse= 1.5f;   // how fast the gauge follows the fire
        private const float MaxFire     = 2.2f;   // cap on stored fire

        private const float ColdWarmRate   = 0.35f;

        private const float CharTime    = 2.5f;   // seconds of sustained overheating to burn it
        private const float GoldBand    = 0.8f;   // ≥ this fraction of cook time in band = gold
        private const float GoodBand    = 0.5f;

        // Gauge layout.
        private const float BarW = 30f, BarH = 240f;
        private const float ProgW = 14f;
        private const float FoodSize = 150f;

        private readonly ItemDrop _item;
        private GameObject _root;
        private Image _food, _glow, _progImg;
        private RectTransform _needle, _prog;
        private float _fire;      // 0..MaxFire heat injected by clicks
        private float _done;
        private float _char;      // seconds spent over-cooked
        private float _bandT;     // time spent in the band (gold metric)
        private float _cookT;     // total in-cook time (gold metric denominator)
        private bool _started;
        private bool _running;
        private bool _finished;
        private float _points;
        private readonly System.Collections.Generic.List<RectTransform> _puffs = new System.Collections.Generic.List<RectTransform>();
        private readonly System.Collections.Generic.List<float> _puffLife = new System.Collections.Generic.List<float>();
        // Where the gauge sits; NaN keeps the default spot beside the food. FxAt is where
        // the finale effects pop when there is no food icon.
        public float BarX = float.NaN;
        public Vector2 FxAt = Vector2.zero;

        public ReheatStep(ItemDrop item, bool barOnly = false)
        {
            _item = item;
            _barOnly = barOnly;
            _hold = Plugin.ReheatHold != null && Plugin.ReheatHold.Value;
        }

        private static readonly Color ColdZone = new Color(0.17f, 0.26f, 0.44f);
        private static readonly Color GoodZone = new Color(0.24f, 0.54f, 0.16f);
        private static readonly Color HotZone  = new Color(0.52f, 0.19f, 0.12f);
        private static readonly Color ProgColor = new Color(0.44f, 0.75f, 0.29f);
        private static readonly Color SteamColor = new Color(0.91f, 0.90f, 0.87f, 0.55f);
        private static readonly Color CharColor  = new Color(0.11f, 0.08f, 0.07f, 1f);
        private static readonly Color HoldHeatColor = new Color(0.82f, 0.48f, 0.23f, 1f);

        private const float HoldHeatRate    = 0.55f;  // climb rate while the button is held
        private const float HoldCoolRate    = 0.12f;  // cools back off when you let go
        private const float HoldSteamWindow = 0.9f;   // leave it this long steaming to scorch
        private const float HoldGoldWindow  = 0.3f;   // release inside this to get the gold
        private const float HoldCharTime    = 0.33f;  // seconds from scorching to char

        private readonly bool _hold;        // held button, not tap-fire
        private float _warm;                // 0..1 toward steaming — held builds it, cools off
        private float _temp = Ambient;      // oven temp (tap-fire)
        private float _steamT = -1f;        // hold: seconds steaming, -1 = not steaming
        private bool _holding;
        private Image _fill, _top;          // hold-mode heat/char columns
        private readonly bool _barOnly;     // leave the food icon out, gauge only

        private bool InBand => _temp >= BandMin && _temp <= BandMax;
        /// <summary>
        /// Before the cook starts the fraction reads 1, so the progress bar shows gold until time
        /// outside the band is logged.
        /// </summary>
        private float BandFraction => _cookT > 0f ? _bandT / _cookT : 1f;

        // Gauge state for other visuals — fire level, steam, over-hot, doneness.
        public float Warm => _hold ? Mathf.Clamp01(_warm) : Mathf.Clamp01((_temp - Ambient) / Mathf.Max(0.01f, BandMin - Ambient));
        /// <summary>
        /// Tap mode scales fire by 1.6 so the glow saturates at about 62% of MaxFire.
        /// </summary>
        public float FireLevel => _hold ? _fire : Mathf.Clamp01(_fire / MaxFire * 1.6f);
        /// <summary>
        /// Tap mode also steams above the band, so puffs continue while the food chars.
        /// </summary>
        public bool Steaming => _hold ? _steamT >= 0f : (InBand || _temp > BandMax);
        public bool GoldNow => _hold ? _steamT >= 0f && _steamT <= HoldGoldWindow : (InBand && BandFraction >= GoldBand);
        public float Burnt => _hold ? Mathf.Clamp01(_char) : Mathf.Clamp01(_char / CharTime);
        public float Progress => _hold ? Mathf.Clamp01(_warm) : Mathf.Clamp01(_done);

        public bool IsFinished => _finished;
        public bool Succeeded => _points > 0f;
        public float Points => _points;
        public float MaxPoints => 1f;

        public void Build(Transform parent)
        {
            _root = new GameObject("ReheatStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            var t = _root.transform;

            if (!_barOnly)
            {
                // Glow under the food, tinted by fire level, and a hearth line below it.
                var g0 = UIFactory.CreateImage(t, new Color(1f, 0.55f, 0.15f, 0.25f),
                                              new Vector2(210f, 60f), new Vector2(0f, -82.5f));
                _glow = g0.GetComponent<Image>(); _glow.raycastTarget = false;
                var hearth = UIFactory.CreateImage(t, new Color(0.17f, 0.16f, 0.15f, 1f),
                                                   new Vector2(180f, 6f), new Vector2(0f, -62.5f - 0.5f));
                hearth.GetComponent<Image>().raycastTarget = false;
                _food = UIFactory.CreateIcon(t, UIFactory.GetItemIcon(_item), new Vector2(FoodSize, FoodSize), Vector2.zero);
                _food.raycastTarget = false;
            }

            // With the default position the gauge sits 175 units to the right of the food's
            // centre.
            float bx = float.IsNaN(BarX) ? 175f : BarX;
            if (_hold) { BuildHoldBar(t, bx); return; }

            // The gauge: a tall column with cold/good/hot zones and a lag needle.
            var track = UIFactory.CreateImage(t, Color.black, new Vector2(BarW, BarH),
                                              new Vector2(bx, 0f));
            UIFactory.StyleTrack(track);
            var tt = track.transform;
            Zone(tt, 0f, BandMin, ColdZone);
            Zone(tt, BandMin, BandMax, GoodZone);
            Zone(tt, BandMax, 1f, HotZone);
            var needleGO = UIFactory.CreateImage(tt, Color.white, new Vector2(46f, 6f), Vector2.zero);
            var needleO = needleGO.AddComponent<Outline>(); needleO.effectColor = Color.black;
            _needle = (RectTransform)needleGO.transform;
            _needle.anchorMin = _needle.anchorMax = new Vector2(0.5f, 0f);
            needleGO.GetComponent<Image>().raycastTarget = false;

            // Doneness progress bar, grows upward beside the gauge.
            var pgTrack = UIFactory.CreateImage(t, Color.black, new Vector2(ProgW, BarH),
                                                new Vector2(bx + BarW / 2f + 8f + ProgW / 2f, 0f));
            UIFactory.StyleTrack(pgTrack);
            var pgBar = UIFactory.CreateImage(pgTrack.transform, ProgColor, new Vector2(ProgW - 6f, 0f), Vector2.zero);
            _progImg = pgBar.GetComponent<Image>(); _progImg.raycastTarget = false;
            _prog = (RectTransform)pgBar.transform;
            _prog.anchorMin = _prog.anchorMax = new Vector2(0.5f, 0f);
            _prog.pivot = new Vector2(0.5f, 0f);
            _prog.anchoredPosition = new Vector2(0f, 3f);
        }

        // Hold bar: a single column that fills while the button is held, with a green
        // lane at the top and a char strip over it that grows once the food scorches.
        private void BuildHoldBar(Transform t, float bx)
        {
            var track = UIFactory.CreateImage(t, Color.black, new Vector2(BarW, BarH),
                                              new Vector2(bx, 0f));
            UIFactory.StyleTrack(track);
            var tt = track.transform;
            // The lane sits at y 105.6 with a height of 28.8, so its top is at 120, the upper edge
            // of the 240-high track.
            var lane = UIFactory.CreateImage(tt, new Color(0.18f, 0.35f, 0.13f, 1f), new Vector2(26f, 28.8f), new Vector2(0f, 105.6f));
            lane.GetComponent<Image>().raycastTarget = false;
            var fillGO = UIFactory.CreateImage(tt, HoldHeatColor, new Vector2(22f, 0f), Vector2.zero);
            _fill = fillGO.GetComponent<Image>(); _fill.raycastTarget = false;
            var fillT = (RectTransform)fillGO.transform;
            fillT.anchorMin = fillT.anchorMax = new Vector2(0.5f, 0f);
            fillT.pivot = new Vector2(0.5f, 0f);
            fillT.anchoredPosition = new Vector2(0f, 2f);
            var topGO = UIFactory.CreateImage(tt, new Color(0.91f, 0.38f, 0.3f, 1f), new Vector2(22f, 0f), new Vector2(0f, 105.6f));
            _top = topGO.GetComponent<Image>(); _top.raycastTarget = false;
        }

        internal static void Zone(Transform track, float from, float to, Color c)
        {
            var go = UIFactory.CreateImage(track, c, Vector2.zero, Vector2.zero);
            go.GetComponent<Image>().raycastTarget = false;
            var r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0f, Mathf.Clamp01(from));
            r.anchorMax = new Vector2(1f, Mathf.Clamp01(to));
            // The zone is inset 3 units on each side so the track's border stays visible.
            r.offsetMin = new Vector2(3f, 0f);    // 3 pad each side
            r.offsetMax = new Vector2(-3f, 0f);
        }

        public void Begin()
        {
            _running = true;
        }

        public void Tick(float dt)
        {
            // A null root means the step was never built or was disposed, so there is nothing to
            // drive.
            if (_finished || _root == null) return;

            if (_hold)
            {
                TickHold(dt);
                return;
            }

            if (_running)
            {
                // Left-click strokes the fire — each click adds a burst, with a poof.
                if (Input.GetMouseButtonDown(0))
                {
                    _fire = Mathf.Min(MaxFire, _fire + PumpPower);
                    Sfx.Play(SfxKind.Puff, 0.35f, 0.15f);
                }
                // Exponential decay: with FireDecay 0.6 the fire halves in about 1.16 seconds with
                // no clicks.
                _fire *= Mathf.Exp(-FireDecay * dt);   // fire dies back without a near-constant feed

                // Temperature is capped at 1, so stored fire beyond (1 - Ambient) / HeatPerFire =
                // 1.84 adds nothing to heat; MaxFire 2.2 only prolongs it.
                float target = Mathf.Min(1f, Ambient + _fire * HeatPerFire);
                // Exponential approach toward the target, frame-rate independent: with
                // HeatResponse 1.5 and dt 0.1 the gauge closes about 14% of the gap per tick.
                _temp += (target - _temp) * (1f - Mathf.Exp(-HeatResponse * dt));

                bool in_band = InBand;
                // The cook clock starts the first time the band is reached, so slow warm-up before
                // it never counts against the gold fraction.
                if (!_started && in_band) _started = true;
                if (_started)
                {
                    _cookT += dt;
                    if (in_band) _bandT += dt;   // gold is about time actually held in the band
                }

                // Doneness fills at full rate in or above the band; below it, once
                // started, it creeps at a reduced rate.
                if (in_band || _temp > BandMax) _done += dt / WarmTime;
                else if (_started) _done += ColdWarmRate * dt / WarmTime;

                if (_temp > BandMax)
                {
                    _char += dt;
                    if (Random.value < dt * 5f) Sfx.Play(SfxKind.Sizzle, 0.45f, 0.08f);
                    // Char time accumulates and is never reset by dropping back into the band, so
                    // 2.5 seconds above the band in total burns the food.
                    if (_char >= CharTime) { Done(0f); return; }   // burnt is a fail
                }
                else if (in_band && Random.value < dt * 2f) Sfx.Play(SfxKind.Sizzle, 0.15f, 0.08f);

                if (_done >= 1f)
                {
                    // Finishing is decided by band fraction alone: at least 0.8 gives gold, at
                    // least 0.5 gives good, anything lower fails with zero points.
                    float frac = BandFraction;
                    var at = _food != null ? ((RectTransform)_food.transform).anchoredPosition : FxAt;
                    if (frac >= GoldBand) { Juice.Golden(_root.transform, at, UIFactory.GetItemIcon(_item)); Done(1f);  return; }
                    // The good result awards 0.6 as its points.
                    if (frac >= GoodBand)  { Juice.Good(_root.transform, at, UIFactory.GetItemIcon(_item), sound: true); Done(0.6f);  return; }
                    Done(0f);
                    return;
                }
            }

            UpdateVisual(dt);
        }

        private void TickHold(float dt)
        {
            bool holding = _running && Input.GetMouseButton(0);
            if (_running)
            {
                // Fire climbs while you hold and cools when you let go.
                _fire += ((holding ? 1f : HoldCoolRate) - _fire) * Mathf.Min(1f, dt * (holding ? 3f : 2f));
                // Warm rises by fire * 0.88 per second while held; released, it falls by 0.12 per
                // second less the fire's contribution, and never drops below zero.
                _warm = Mathf.Max(0f, _warm + (_fire * HoldHeatRate * 1.6f - (holding ? 0f : HoldCoolRate)) * dt);

                if (_warm >= 1f)
                {
                    if (_steamT < 0f) { _steamT = 0f; Sfx.Play(SfxKind.Sizzle, 0.4f, 0.08f); }
                    _steamT += dt;
                    // Scorching starts only after 0.9 seconds of steaming; from there the char
                    // reaches 1 in HoldCharTime 0.33 seconds, giving a fail.
                    if (_steamT > HoldSteamWindow)     // holding past the window scorches it
                    {
                        _char += dt / HoldCharTime;
                        if (_char >= 1f) { Done(0f); return; }
                    }
                }
                else _steamT = -1f;

                // A release counts only on the frame the button goes from held to up while
                // steaming; releasing earlier just lets the food cool.
                if (_holding && !holding && _steamT >= 0f)
                {
                    // Releasing within 0.3 seconds of steam starting is gold; later, up to the
                    // scorch point, is a good result.
                    bool gold = _steamT <= HoldGoldWindow;
                    var at = _food != null ? ((RectTransform)_food.transform).anchoredPosition : FxAt;
                    if (gold) Juice.Golden(_root.transform, at, UIFactory.GetItemIcon(_item));
                    else Juice.Good(_root.transform, at, UIFactory.GetItemIcon(_item), sound: true);
                    Done(gold ? 1f : 0.6f);
                    return;
                }
                if (holding && Random.value < dt * 4f) Sfx.Play(SfxKind.Sizzle, 0.15f, 0.08f);
            }
            // This must run after the release check, which compares last frame's held state with
            // this frame's.
            _holding = holding;
            UpdateVisual(dt);
        }

        /// <summary>
        /// Zero or negative points count as a fail and play the miss sound; any positive amount is
        /// a success.
        /// </summary>
        private void Done(float pts)
        {
            _points = pts;
            if (pts <= 0f) Sfx.Play(SfxKind.Miss, 0.8f, 0.08f);
            _finished = true;
            _running = false;
        }

        private void UpdateVisual(float dt)
        {
            if (_hold && _fill != null)
            {
                float w = Mathf.Clamp01(_warm);
                ((RectTransform)_fill.transform).sizeDelta = new Vector2(22f, (BarH - 4f) * w);
                // The fill turns gold inside the gold window and green afterward, marking when to
                // let go.
                _fill.color = _steamT < 0f ? HoldHeatColor : (_steamT <= HoldGoldWindow ? HudBar.GoldFill : new Color(0.56f, 0.82f, 0.42f, 1f));
                ((RectTransform)_top.transform).sizeDelta = new Vector2(22f, BarH * 0.12f * Mathf.Clamp01(_char));
            }
            if (_needle != null)
            {
                // Lag: the needle follows the smoothed temperature, so twiddling reads.
                _needle.anchoredPosition = new Vector2(0f, Mathf.Clamp01(_temp) * (BarH - 4f) + 2f);
            }
            if (_prog != null)
            {
                _prog.sizeDelta = new Vector2(ProgW - 6f, (BarH - 6f) * Progress);
                float frac = BandFraction;
                _progImg.color = frac >= GoldBand ? HudBar.GoldFill : (frac >= GoodBand ? ProgColor : new Color(0.88f, 0.35f, 0.29f));
            }

            // With no food icon, _glow and _food are never created, so everything below must be
            // skipped.
            if (_barOnly) return;  // no food icon to tint or steam
            _glow.color = new Color(1f, 0.55f, 0.15f, 0.15f + 0.45f * FireLevel);
            Color cold = Color.Lerp(Color.white, new Color(1f, 0.8f, 0.6f), Progress * 0.4f);
            _food.color = Color.Lerp(cold, CharColor, Burnt);

            if (Steaming && Random.value < dt * 18f) SpawnPuff();
            // Iterating backwards lets items be removed in place without skipping any.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                _puffLife[i] -= dt;
                var p = _puffs[i];
                // A null entry, or one whose lifetime has run out, is removed from both lists
                // together so their indices stay aligned.
                if (_puffLife[i] <= 0f || p == null) { if (p != null) Object.Destroy(p.gameObject); _puffs.RemoveAt(i); _puffLife.RemoveAt(i); continue; }
                p.anchoredPosition += new Vector2(0f, 40f * dt);
                p.GetComponent<Image>().color = new Color(SteamColor.r, SteamColor.g, SteamColor.b, SteamColor.a * Mathf.Clamp01(_puffLife[i]));
            }
        }

        private void SpawnPuff()
        {
            var go = UIFactory.CreateImage(_root.transform, SteamColor, new Vector2(14f, 14f),
                                           new Vector2(Random.Range(-52.5f, 52.5f), 37.5f));
            go.GetComponent<Image>().raycastTarget = false;
            _puffs.Add((RectTransform)go.transform);
            _puffLife.Add(Random.Range(0.8f, 1.3f));
        }

        // The demo taps the food (or holds on it in hold mode), as ReheatPanStep's does.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) return;
            float local = GhostHand.Loop(t, _hold ? 3f : 0.8f);
            hand.Set((RectTransform)_root.transform, _food != null ? ((RectTransform)_food.transform).anchoredPosition : FxAt,
                _hold ? local < 2f : GhostHand.Click(local, 0.2f));
        }

        public void GhostEnd() { }

        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            // Puff objects are children of the root and are destroyed with it, so only the lists
            // need clearing.
            _puffs.Clear(); _puffLife.Clear();
        }
    }
}
