/*
 * Runs a pouring minigame step: holding the left mouse button spawns blobs at the cursor that
 * grow, then stamp paint into a CPU-side pixel buffer clipped to a mask taken from the target
 * sprite's alpha (or an oval), and sometimes shed falling drips that paint trails. Build creates
 * every object and must run before Begin and Tick. Tick drains the fill, spawns and ages blobs,
 * uploads the buffer only when it changed, and samples coverage every 0.15 s. The step ends as
 * Perfect once coverage reaches PerfectAt; otherwise, after the fill runs out and the last blobs
 * settle, it succeeds if coverage reaches Goal.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace CookingQTE
{
    // Dökme: basılı tut → imlecin altına damlalar düşer, büyüyüp yayılır ve malzemenin şeklini kaplar.
    // Üst bar = kalan dolgu; alt bar = kaplama; ince bar = kalan süre.
    public class HoneyStep : IMinigameStep, IGhostDemo
    {
        // Stil (bal/zeytinyağı/siyah) Dökme'ye geçirilir; motor hepsi için aynı.
        public HoneyStep(Sprite targetIcon, Sprite jarIcon, PourStyle style = null)
        {
            // A null style falls back to PourStyle.Honey, so _style is never null afterwards.
            _targetIcon = targetIcon; _jarIcon = jarIcon; _style = style ?? PourStyle.Honey;
        }
        private readonly PourStyle _style;
        private readonly Sprite _targetIcon;
        private readonly Sprite _jarIcon;
        private GameObject _root;
        private RectTransform _rootRT;

        /// <summary>
        /// Spawning uses an accumulator in Tick, so a long frame spawns several blobs at once
        /// rather than one.
        /// </summary>
        private const float SpawnInterval = 0.03f;   // saniyede ~33 damla
        private const float GrowTime = 0.35f;        // damla büyüme süresi
        private const float DripChance = 0.12f;      // büyürken aşağı damlama ihtimali
        private const float SettleTime = 0.7f;       // son damlalar için gecikme

        // Kazan ikonu boyutu ve dikey kayması
        private const float CauldronSize = 360f;
        private const float CauldronOffsetY = -14f;
        /// <summary>
        /// Canvas size in UI units equals the texture size in texels, so one local unit maps to one
        /// texel in ToTexel and StampPaint.
        /// </summary>
        private const float TargetSize = 220f;       // damla tuvali boyutu
        private const int TexSize = 220;
        private const int SampleStep = 4;            // kaplama ölçümünde örnek aralığı

        // Düzgün için gereken kaplama; Mükemmel biraz daha fazlası
        private static float Goal { get { return Easy.F(0.7f, 0.15f); } }
        /// <summary>
        /// Goal and PerfectAt are fractions of masked sample points; PerfectAt always sits 0.1
        /// above Goal, so a Goal of 0.7 makes Perfect need 0.8.
        /// </summary>
        private static float PerfectAt { get { return Goal + 0.1f; } }
        /// <summary>
        /// Fill drops by this much per second of pouring; at 0.2 per second a full fill lasts 5 s
        /// of held button.
        /// </summary>
        private static float PourRate { get { return Tier.Speed(0.2f); } }   // saniyede harcanan dolgu
        /// <summary>
        /// When run time reaches this limit, Tick zeroes the remaining fill, which sends the step
        /// into its settle-and-finish path.
        /// </summary>
        private static float TimeLimit { get { return Easy.F(Tier.Time(15f), 120f); } }

        private readonly System.Collections.Generic.List<Blob> _blobs = new System.Collections.Generic.List<Blob>();
        private readonly System.Collections.Generic.List<Drip> _drips = new System.Collections.Generic.List<Drip>();
        /// <summary>
        /// A growing blob: its radius eases from R0 to R1 (1.7 times R0) over GrowTime, T is its
        /// age, and OnTarget is fixed at spawn from the mask.
        /// </summary>
        private class Blob { public RectTransform Rect; public UnityEngine.UI.Image Img; public Vector2 Pos; public float R0, R1, T; public bool OnTarget; }
        /// <summary>
        /// A falling drip: Vy is negative (downward, units per second), Life counts down in
        /// seconds, and R shrinks toward 1.5.
        /// </summary>
        private class Drip { public RectTransform Rect; public Vector2 Pos; public float Vy, Life, R; }

        public void Build(Transform parent)
        {
            // Children are added in draw order: cauldron, target icon, paint canvas, streams, jar,
            // then bars, with later siblings drawn on top; blobs created later are pushed under
            // the jar again by UpdateJarAndStream.
            _root = new GameObject("HoneyStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rootRT = (RectTransform)_root.transform;
            _rootRT.sizeDelta = new Vector2(400f, 400f);

            // Kazan: piksel ikon (StirStep ile aynı sprite)
            UIFactory.CreateIcon(_root.transform, StirStep.LoadCauldronSprite(), new Vector2(CauldronSize, CauldronSize),
                new Vector2(0f, CauldronOffsetY));

            // Hedef malzeme ikonu
            UIFactory.CreateIcon(_root.transform, _targetIcon, new Vector2(TargetSize, TargetSize), Vector2.zero)
                .preserveAspect = false;
            // The paint buffer starts as default Color32 values, all fully transparent, so only
            // stamped texels show and count toward coverage.
            _paintTex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            _paintTex.wrapMode = TextureWrapMode.Clamp;
            _paint = new Color32[TexSize * TexSize];
            _paintTex.SetPixels32(_paint);
            _paintTex.Apply();
            // Damla tuvali (RawImage): şeffaf arka, tıklanmaz
            var paintGO = new GameObject("HoneyPaint", typeof(RectTransform));
            paintGO.transform.SetParent(_root.transform, false);
            var paintImg = paintGO.AddComponent<RawImage>();
            paintImg.texture = _paintTex;
            paintImg.raycastTarget = false;
            ((RectTransform)paintGO.transform).sizeDelta = new Vector2(TargetSize, TargetSize);

            // Hedef maskesi: malzemenin ŞEKLİ (PNG alfa); okunamazsa oval alan
            BuildMask();

            // Dolgu akışı + cam: önce dolgu, cam üstte
            _streamOuter = CreateStream(_style.StreamOuter);
            _streamInner = CreateStream(_style.StreamInner);

            // Cam ikonu; ikon yoksa stil rengiyle düz kare
            var jar = UIFactory.CreateIcon(_root.transform, _jarIcon, new Vector2(56f, 56f), Vector2.zero);
            if (_jarIcon == null) { jar.color = _style.Mid; }
            _jar = (RectTransform)jar.transform;
            // The jar stays hidden until Begin or a ghost demo shows it.
            _jar.gameObject.SetActive(false);

            _leftBar = new HudBar(_root.transform, new Vector2(0f, -208f), 300f, 14f, _style.StreamOuter);
            // The coverage bar gets tick marks at Goal and PerfectAt, white and gold.
            _covBar = new HudBar(_root.transform, new Vector2(0f, -232f), 300f, 14f, HudBar.GoodFill, new[] { Goal, PerfectAt },
                new[] { HudBar.NormalMark, HudBar.GoldMark });
            _timeBar = new HudBar(_root.transform, new Vector2(0f, -256f), 300f, 6f, new Color(0.7f, 0.66f, 0.6f, 0.9f)).AddClock();
            UpdateInfo();
        }
        private Texture2D _paintTex;
        private Color32[] _paint;
        private bool _dirty;  // doku gerçekten değiştiğinde (damla/yayılma; hareket/sızıntıda DEĞİL)
        private bool[] _mask; // true = üzerine boya tutar (malzeme şekli)
        /// <summary>
        /// Indices of masked texels on a 4-texel grid; their count is the denominator of coverage.
        /// </summary>
        private int[] _samples;
        private RectTransform _jar, _streamOuter, _streamInner;
        private HudBar _leftBar, _covBar, _timeBar;

        private float _runT;
        private bool _running;
        private bool _finished;
        private bool _success;
        private float _spawnT;
        private float _covT;
        private float _endT;
        private float _time;
        private float _coverage;
        private int _waste;
        private Vector2 _mouse;
        private bool _mouseValid;
        private float _left = 1f;   // kalan dolgu (0..1)

        /// <summary>
        /// Looked up from the style at every blob and drip spawn.
        /// </summary>
        private Sprite BlobSprite { get { return _style.GetBlobSprite(64, false); } }

        // Malzemenin PNG alfa şekli; yoksa oval yedek
        private void BuildMask()
        {
            _mask = new bool[TexSize * TexSize];
            if (!TryReadAlpha(_targetIcon, TexSize, _mask))
            {
                // Fallback circle centred at texel 110 on both axes (cx serves for y too), with
                // radius 0.85 × 220 / 2 = 93.5 texels.
                float cx = TexSize * 0.5f, r = TexSize * 0.85f * 0.5f;
                for (int y = 0; y < TexSize; y++)
                    for (int x = 0; x < TexSize; x++)
                        _mask[y * TexSize + x] = ((x - cx) * (x - cx) + (y - cx) * (y - cx)) <= r * r;
            }
            var list = new System.Collections.Generic.List<int>();
            // A 220-texel side stepped by 4 gives 55 × 55 = 3025 grid points; only those inside
            // the mask are kept, so the sample count depends on the shape.
            for (int y = 0; y < TexSize; y += SampleStep)
                for (int x = 0; x < TexSize; x += SampleStep)
                    if (_mask[y * TexSize + x]) { list.Add(y * TexSize + x); }
            _samples = list.ToArray();
        }

        // Sprite'ın alfa kanalını, doku boyutuna ölçekleyerek (filtreli blit) oku.
        private static bool TryReadAlpha(Sprite sprite, int size, bool[] mask)
        {
            // Returns false, which leaves BuildMask to draw the oval, for a missing sprite or
            // texture, for any exception, and when too little of the sprite is opaque.
            if (sprite == null || sprite.texture == null) { return false; }
            RenderTexture prev = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                var tex = sprite.texture;
                Rect r = sprite.textureRect; // sprite sheet'te yalnız dilim okunur
                rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
                // Blit scale and offset are the sprite rect as fractions of the whole texture, so
                // only that slice is resampled into the size×size target on the GPU.
                Graphics.Blit(tex, rt, new Vector2(r.width / tex.width, r.height / tex.height),
                    new Vector2(r.x / tex.width, r.y / tex.height));
                // ReadPixels copies from RenderTexture.active, so the temporary target is made
                // active first; finally restores the previous one and releases the temporary.
                RenderTexture.active = rt;
                var read = new Texture2D(size, size, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                read.Apply();
                // Pixels come back row by row from the bottom, the same layout ToTexel and the
                // paint texture use, so mask index i lines up with paint index i.
                var px = read.GetPixels32();
                Object.Destroy(read);
                int opaque = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    // A texel belongs to the shape when its alpha is above 100 of 255.
                    mask[i] = px[i].a > 100;
                    if (mask[i]) { opaque++; }
                }
                // At least 5% of texels must be opaque: 0.05 × 220 × 220 = 2420, so a nearly empty
                // sprite falls back to the oval.
                return opaque > size * size * 0.05f;
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Malzeme şekli okunamadı, oval alan kullanılıyor: " + ex.Message);
                return false;
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) { RenderTexture.ReleaseTemporary(rt); }
            }
        }

        /// <summary>
        /// The bottom-edge pivot lets anchoredPosition sit on the cursor while the 58-unit height
        /// reaches up toward the jar; streams start hidden.
        /// </summary>
        private RectTransform CreateStream(Color color)
        {
            // İmleçten yukarı (cam ağzına) uzar: pivotu altta
            var go = UIFactory.CreateImage(_root.transform, color, new Vector2(4f, 58f), Vector2.zero);
            go.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0f);
            go.SetActive(false);
            return rt;
        }

        /// <summary>
        /// Only starts the run and shows the jar; Build must already have created the jar.
        /// </summary>
        public void Begin()
        {
            _running = true;
            _jar.gameObject.SetActive(true);
        }

        public void Tick(float deltaTime)
        {
            // Before Begin nothing updates. After Finish, Tick keeps running so remaining blobs
            // and drips finish animating, but pouring stays off because _running is false.
            if (!_running && !_finished) { return; }
            _time += deltaTime;
            if (_running && !_finished)
            {
                _runT += deltaTime;
                if (_runT >= TimeLimit && _left > 0f) { _left = 0f; } // süre doldu: dolgu biter
            }

            // The cursor is converted to root-local units with a null camera, Unity's convention
            // for a screen-space overlay canvas; when this fails, pouring and the jar update are
            // skipped.
            _mouseValid = RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRT, Input.mousePosition, null, out _mouse);

            bool pouring = _running && _left > 0f && _mouseValid && Input.GetMouseButton(0);
            if (pouring)
            {
                _left = Mathf.Max(0f, _left - PourRate * deltaTime);
                _spawnT -= deltaTime;
                // Accumulator example: from _spawnT 0, a 0.1 s frame gives −0.1, and adding 0.03
                // four times reaches 0.02, so four blobs spawn.
                while (_spawnT <= 0f)
                {
                    _spawnT += SpawnInterval;
                    SpawnBlob();
                }
            }

            UpdateBlobs(deltaTime);
            UpdateDrips(deltaTime);
            // The texture is uploaded only when a stamp changed the buffer, not every frame.
            if (_dirty)
            {
                _paintTex.SetPixels32(_paint);
                _paintTex.Apply();
                _dirty = false;
            }
            _covT -= deltaTime;
            // Coverage is sampled every 0.15 s rather than every frame; _covT starts at 0, so the
            // first Tick measures.
            if (_covT <= 0f)
            {
                _covT = 0.15f;
                MeasureCoverage();
            }

            if (_running)
            {
                // Reaching PerfectAt ends the run at once, even with fill left.
                if (_coverage >= PerfectAt) { Finish(true); } // şekil örtüldü (dolgu bitmeden)
                else if (_left <= 0f)
                {
                    // dolgu bitti: son damlaların oturmasını bekle
                    _endT += deltaTime;
                    // Waits both SettleTime after the fill ran out and for every blob to finish
                    // growing, so their final stamps count; drips still falling do not delay the
                    // end, and coverage is re-measured so the verdict uses the latest buffer.
                    if (_endT >= SettleTime && _blobs.Count == 0)
                    {
                        MeasureCoverage();
                        Finish(_coverage >= Goal);
                    }
                }
            }
            UpdateJarAndStream(pouring);
            UpdateInfo();
        }

        // Demo: imleç tuvalin üstünde dalgalı bir yol izler, basılı tutarken dökme gösterilir.
        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) { return; }
            // The demo only moves the cursor, jar and stream; it spawns no blobs and paints
            // nothing. Pouring shows while u is in [0.5, 3.5), and over that span x sweeps from
            // −77 to 77 while y runs three full sine periods of amplitude 77, inside the ±110
            // canvas.
            float u = GhostHand.Loop(t, 4.3f);
            bool pour = u >= 0.5f && u < 3.5f;
            float p = Mathf.Clamp01((u - 0.5f) / 3f);
            float r = 77f;   // yol tuvalin (220px) içinde kalır
            _mouse = new Vector2(Mathf.Lerp(-r, r, p), Mathf.Sin(p * Mathf.PI * 6f) * r);
            _mouseValid = true;
            _jar.gameObject.SetActive(true);
            UpdateJarAndStream(pour);
            hand.Set(_rootRT, _mouse, pour);
        }

        // Demo bitince: oyun başlamadıysa cam ve akışı gizle.
        public void GhostEnd()
        {
            // While a real run is active, the jar and stream belong to Tick, so they are left
            // alone.
            if (_running) { return; }
            _jar.gameObject.SetActive(false);
            _streamOuter.gameObject.SetActive(false);
            _streamInner.gameObject.SetActive(false);
        }

        /// <summary>
        /// The celebration plays at the cursor position: golden when coverage reached PerfectAt,
        /// normal for a plain success, none on failure; the jar and streams are hidden either way.
        /// </summary>
        private void Finish(bool success)
        {
            _finished = true;
            _running = false;
            _success = success;
            if (success && _root != null)
            {
                if (_coverage >= PerfectAt) { Juice.Golden(_root.transform, _mouse, _jarIcon); }
                else { Juice.Good(_root.transform, _mouse, _jarIcon, true); }
            }
            _jar.gameObject.SetActive(false);
            _streamOuter.gameObject.SetActive(false);
            _streamInner.gameObject.SetActive(false);
        }

        private void SpawnBlob()
        {
            // Each blob lands within ±4 units of the cursor with a radius of 9–15 that grows to
            // 1.7×; its on-target state is decided once, here, from the mask at its spawn point.
            var pos = _mouse + new Vector2(Random.Range(-4f, 4f), Random.Range(-4f, 4f));
            float r1 = Random.Range(9f, 15f);
            bool onTarget = IsOnTarget(pos);
            if (!onTarget) { _waste++; }

            // İsabet: her BurstEvery isabette bir ikon patlaması
            if (onTarget)
            {
                _onTargetBlobs++;
                // Every tenth on-target blob (10, 20, …) triggers an icon burst at its position.
                if (_onTargetBlobs % BurstEvery == 0) { IconBurst.Spawn(_root.transform, pos, _jarIcon, 4, 0.6f); }
            }

            var go = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(r1 * 2f, r1 * 2f), pos);
            var img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = BlobSprite;
            img.raycastTarget = false;
            _blobs.Add(new Blob
            {
                Rect = (RectTransform)go.transform, Img = img, Pos = pos,
                R0 = r1, R1 = r1 * 1.7f, T = 0f, OnTarget = onTarget,
            });
        }

        private const int BurstEvery = 10;   // her onuncu isabette ikon parçacığı
        private int _onTargetBlobs;

        private void UpdateBlobs(float dt)
        {
            // Walks backward so RemoveAt does not skip the next entry.
            for (int i = _blobs.Count - 1; i >= 0; i--)
            {
                var b = _blobs[i];
                b.T += dt;
                float k = Mathf.Clamp01(b.T / GrowTime);
                // Out-cubic easing: at k = 0.5, e = 1 − 0.5³ = 0.875, so most of the growth
                // happens early.
                float e = 1f - Mathf.Pow(1f - k, 3f); // out-cubic
                float r = Mathf.Lerp(b.R0, b.R1, e);
                b.Rect.sizeDelta = new Vector2(r * 2f, r * 2f);
                // Off-target blobs fade to transparent as they grow and are destroyed without ever
                // stamping paint.
                if (!b.OnTarget) { b.Img.color = new Color(1f, 1f, 1f, 1f - k); } // sızıntı fade-out

                if (k >= 1f)
                {
                    if (b.OnTarget)
                    {
                        // A blob paints once, at full radius R1 and alpha 0.85, in the frame it
                        // finishes growing, and may drop a drip within ±half its radius
                        // horizontally.
                        StampPaint(b.Pos, b.R1, 0.85f);
                        if (Random.value < DripChance)
                        {
                            SpawnDrip(b.Pos + new Vector2(Random.Range(-0.5f, 0.5f) * b.R1, 0f));
                        }
                    }
                    Object.Destroy(b.Rect.gameObject);
                    _blobs.RemoveAt(i);
                }
            }
        }

        private void SpawnDrip(Vector2 pos)
        {
            float r = Random.Range(3.5f, 6f);
            var go = UIFactory.CreateImage(_root.transform, Color.white, new Vector2(r * 2f, r * 2f), pos);
            var img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = BlobSprite;
            img.raycastTarget = false;
            _drips.Add(new Drip
            {
                Rect = (RectTransform)go.transform, Pos = pos,
                Vy = -Random.Range(22f, 47f), Life = Random.Range(0.6f, 1.5f), R = r,
            });
        }

        private void UpdateDrips(float dt)
        {
            for (int i = _drips.Count - 1; i >= 0; i--)
            {
                var d = _drips[i];
                // Drips fall each frame, shrink by 1.5 per second down to 1.5, and stamp at alpha
                // 0.6 wherever they are over the mask, leaving a trail; the image is drawn one
                // unit wider than R.
                d.Pos.y += d.Vy * dt;
                d.Life -= dt;
                d.R = Mathf.Max(1.5f, d.R - dt * 1.5f);
                if (IsOnTarget(d.Pos)) { StampPaint(d.Pos, d.R, 0.6f); }
                d.Rect.anchoredPosition = d.Pos;
                d.Rect.sizeDelta = new Vector2((d.R + 1f) * 2f, (d.R + 1f) * 2f);
                if (d.Life <= 0f)
                {
                    Object.Destroy(d.Rect.gameObject);
                    _drips.RemoveAt(i);
                }
            }
        }

        private bool ToTexel(Vector2 p, out int x, out int y)
        {
            // The canvas centre (0,0) maps to texel 110; x = −110 maps to 0 and x = 110 to 220,
            // which falls outside and returns false.
            x = (int)((p.x / TargetSize + 0.5f) * TexSize);
            y = (int)((p.y / TargetSize + 0.5f) * TexSize);
            return x >= 0 && y >= 0 && x < TexSize && y < TexSize;
        }

        /// <summary>
        /// Points outside the canvas count as off target before the mask is indexed.
        /// </summary>
        private bool IsOnTarget(Vector2 p) { return ToTexel(p, out int x, out int y) && _mask[y * TexSize + x]; }

        private void StampPaint(Vector2 p, float radius, float alpha)
        {
            // Same mapping as ToTexel but kept in floats so the stamp centre is sub-texel; the
            // bounding box is clamped to the texture.
            float cx = (p.x / TargetSize + 0.5f) * TexSize, cy = (p.y / TargetSize + 0.5f) * TexSize;
            float rr = radius;
            int minX = Mathf.Max(0, (int)(cx - rr)), maxX = Mathf.Min(TexSize - 1, (int)(cx + rr));
            int minY = Mathf.Max(0, (int)(cy - rr)), maxY = Mathf.Min(TexSize - 1, (int)(cy + rr));
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int idx = y * TexSize + x;
                    // Boya yalnız malzeme şeklinin içine tutar
                    if (!_mask[idx]) { continue; }
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    // The style decides for each texel whether it paints and in what colour, given
                    // the offset from the centre, the radius, the alpha and the texel position.
                    if (!_style.Pixel(dx, dy, rr, alpha, x, y, out Color src)) { continue; }
                    var dst = _paint[idx]; // mevcut piksel; üstüne alfa karışımı
                    float da = dst.a / 255f;
                    // "Over" compositing of src onto the existing texel. Example: if Pixel returns
                    // alpha 0.85 over an empty texel, outA = 0.85 (byte 216), above the coverage
                    // threshold of 90; a second such stamp gives 0.85 + 0.85 × 0.15 ≈ 0.98.
                    float outA = src.a + da * (1f - src.a);
                    // Zero resulting alpha is skipped, which avoids dividing by zero below.
                    if (outA <= 0f) { continue; }
                    float outR = (src.r * src.a + (dst.r / 255f) * da * (1f - src.a)) / outA;
                    float outG = (src.g * src.a + (dst.g / 255f) * da * (1f - src.a)) / outA;
                    float outB = (src.b * src.a + (dst.b / 255f) * da * (1f - src.a)) / outA;
                    _paint[idx] = new Color32((byte)(outR * 255f), (byte)(outG * 255f), (byte)(outB * 255f), (byte)(outA * 255f));
                }
            }
            // Set even if no texel changed, so Tick re-uploads after any stamp call.
            _dirty = true;
        }

        private void MeasureCoverage()
        {
            // With no samples, coverage keeps its previous value, which is 0 unless it was
            // measured before.
            if (_samples == null || _samples.Length == 0) { return; }
            int covered = 0;
            // A sample counts as covered when its alpha exceeds 90 of 255, about 35%.
            foreach (var i in _samples) { if (_paint[i].a > 90) { covered++; } }
            _coverage = (float)covered / _samples.Length;
        }

        // Cam imleci izler; dökerken eğilir ve akış gösterilir.
        private void UpdateJarAndStream(bool pouring)
        {
            if (!_mouseValid) { return; }
            // The jar sits up and to the right of the cursor and tilts 40° while pouring.
            _jar.anchoredPosition = _mouse + new Vector2(16f, 74f);
            _jar.localRotation = Quaternion.Euler(0f, 0f, pouring ? 40f : 0f);
            _streamOuter.gameObject.SetActive(pouring);
            _streamInner.gameObject.SetActive(pouring);
            // Stream width follows the remaining fill: a full fill gives w = 7 (outer 9, inner
            // 2.8), and an empty one gives w = 2 (outer 4, inner clamped to 1.5).
            if (pouring)
            {
                // Akış imleçten (_mouse) yukarı uzar (rect pivotu altta)
                float w = 2f + 5f * _left;           // kalan azaldıkça incelir
                float wob = Mathf.Sin(_time * 9f) * 4f; // hafif sallanma
                var from = _mouse;
                _streamOuter.anchoredPosition = from;
                _streamOuter.sizeDelta = new Vector2(w + 2f, 58f);
                _streamOuter.localRotation = Quaternion.Euler(0f, 0f, wob);
                _streamInner.anchoredPosition = from;
                _streamInner.sizeDelta = new Vector2(Mathf.Max(1.5f, w * 0.4f), 58f);
                _streamInner.localRotation = Quaternion.Euler(0f, 0f, wob);
            }
            // The order is refreshed every call because blobs spawned later become later siblings
            // and would otherwise draw over the stream and jar; the jar ends up on top.
            _streamOuter.SetAsLastSibling();
            _streamInner.SetAsLastSibling();
            _jar.SetAsLastSibling();
        }

        private void UpdateInfo()
        {
            // Skips until Build has created the bars.
            if (_leftBar == null) { return; }
            _leftBar.Set(_left);
            if (_timeBar != null) { _timeBar.Set(1f - Mathf.Clamp01(_runT / TimeLimit)); } // süre ilerledikçe azalır
            _covBar.Set(_coverage);
            _covBar.SetColor(_coverage >= PerfectAt ? HudBar.GoldFill : HudBar.GoodFill); // hedef kaplayınca altın
        }

        // ---- IMinigameStep ----
        public bool IsFinished { get { return _finished; } }
        public bool Succeeded { get { return _finished && _success; } }
        // Kaplamanın Mükemmel eşiğine oranı 0..4 puana çevrilir.
        public float Points { get { return Mathf.Floor(Mathf.Clamp01(_coverage / PerfectAt) * 4f + 0.001f); } }
        /// <summary>
        /// Points tops out at this value. Example: coverage 0.6 with PerfectAt 0.8 gives 0.75 × 4 =
        /// 3 points; the 0.001 keeps a value a float step under a whole number from flooring down,
        /// and coverage at or above PerfectAt gives 4.
        /// </summary>
        public float MaxPoints { get { return 4f; } }

        public void Dispose()
        {
            if (_root != null) { Object.Destroy(_root); }
            // The paint texture is not part of the root hierarchy, so it is destroyed separately.
            if (_paintTex != null) { Object.Destroy(_paintTex); }
        }
    }
}
