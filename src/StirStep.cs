using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// 2D minigame: hold the mouse over a wooden spoon and move it in a full circle around the
    /// cauldron. Each complete 360° loop counts up. Drop out of the ring and the spoon "resets" —
    /// nothing is undone, the progress just can't advance until you re-enter and make another
    /// clockwise sweep. Time-limited; too slow / distracted and the food is burnt for that step.
    /// Counter-clockwise sweeps wind progress back, but never below zero.
    /// </summary>
    public class StirStep : IMinigameStep, IGhostDemo
    {
        // --- Difficulty tuning ---

        /// <summary>Laps on this specific step.</summary>
        private static float RequiredLaps => Easy.F(2f, 1f);
        /// <summary>The tier's lap time times the laps required.</summary>
        private static float TimeLimit => Easy.F(Tier.StirLapTime * RequiredLaps, 30f);

        /// <summary>Angle the spoon is allowed to drift per frame without counting as leaving the circle.</summary>
        private const float MaxAngleStep = 1.2f; // radians

        private static Sprite _cauldronSprite;
        private const float CauldronSize = 360f;
        private const float CauldronOffsetY = -14f;

        // The ring is the area the spoon has to stay in. RingOuter sets the drawn ring's size.
        // GraceOuter extends past the edge so the spoon doesn't drop because it drifted a few
        // pixels beyond the line, while GraceInner (45% of RingInner) leaves a dead void around
        // the rotation centre.
        private const float RingInner = 110f;
        private const float RingOuter = 165f;
        private const float GraceInner = RingInner * 0.45f;
        private const float GraceOuter = 253f;

        // --- Artwork ---
        private const float BowlSize = 222f;          // the masked bowl window
        private const float DishSize = 260f;          // plain food square, filling the same frame
        private static Sprite _bowlMaskSprite;        // generated disc used as the bowl's mask
        private static Sprite _ringSprite;
        private static Sprite _discSprite;

        // --- State ---
        private readonly Sprite _dishIcon;
        private readonly Sprite _fallbackIcon;
        private GameObject _root;
        private RectTransform _rootRT;
        private Image _ringBg, _lapDone, _arc;
        private RectTransform _dish, _spoon;
        private Image _spoonImg;
        private Text _info;

        /// <summary>
        /// Never negative: counter-clockwise sweeps wind it back but are floored at zero. The step
        /// succeeds once it reaches RequiredLaps times 2π, for example 4π on the two-lap setting.
        /// </summary>
        private float _progress;                 // radians of clockwise sweep accrued
        /// <summary>
        /// Null after leaving the ring or before the first in-ring sample, so the first sample back
        /// only sets a reference and adds no progress.
        /// </summary>
        private float? _lastAngle;               // angle of the last counted sample
        private bool _inRing;
        private bool _running, _finished, _success;
        /// <summary>
        /// Starts at the full limit and only counts down while running; Finish clamps it at zero so
        /// the status line never shows a negative time.
        /// </summary>
        private float _timeLeft = TimeLimit;

        public StirStep(Sprite dishIcon, Sprite fallbackIcon)
        {
            _dishIcon = dishIcon;
            _fallbackIcon = fallbackIcon;
        }

        private float TotalAngle => RequiredLaps * Mathf.PI * 2f;

        public void Build(Transform parent)
        {
            _root = new GameObject("StirStep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            _rootRT = (RectTransform)_root.transform;
            _rootRT.sizeDelta = new Vector2(400f, 400f);

            // The stock cauldron piece icon; the fallback icon if the cauldron prefab can't be found.
            var cauldronSprite = LoadCauldronSprite() ?? _fallbackIcon;
            // Created first so it renders underneath the ring, bowl and spoon.
            UIFactory.CreateIcon(_root.transform, cauldronSprite, new Vector2(CauldronSize, CauldronSize),
                new Vector2(0f, CauldronOffsetY));

            // Ring showing where the spoon has to stay.
            const float ringDisplay = RingOuter * 2f;
            // Ring sprites are scaled to twice RingOuter, so the outer edge sits at radius 165.
            // The hole's 2/3 ratio puts the inner edge at 110, matching RingInner.
            _ringBg = CreateSpriteImage(RingSprite, RingIdle, ringDisplay, Vector2.zero);
            _lapDone = CreateSpriteImage(RingSprite, new Color(ArcColor.r, ArcColor.g, ArcColor.b, 0.35f),
                ringDisplay, Vector2.zero);
            // Drawn over the idle ring but under the arc, since siblings created later render on
            // top.
            _lapDone.gameObject.SetActive(false); // shown once a full loop is complete

            // Progress arc around the same ring, rather than a second circle of its own.
            _arc = CreateSpriteImage(RingSprite, ArcColor, ringDisplay, Vector2.zero);
            _arc.type = Image.Type.Filled;
            _arc.fillMethod = Image.FillMethod.Radial360;
            _arc.fillOrigin = (int)Image.Origin360.Top;
            _arc.fillClockwise = true;
            _arc.fillAmount = 0f;

            // Small marker above the ring.
            const float MarkerOffsetY = 175f;
            var marker = UIFactory.CreateImage(_root.transform, Color.white,
                new Vector2(10f, 10f), new Vector2(0f, MarkerOffsetY));
            marker.GetComponent<Image>().raycastTarget = false;
            marker.transform.localRotation = Quaternion.Euler(0f, 0f, 45f); // drawn as a diamond

            // Food icon in a masked round bowl window; the icon inside turns as progress climbs.
            var bowlContainer = UIFactory.CreateImage(_root.transform, Color.white,
                new Vector2(BowlSize, BowlSize), Vector2.zero);
            var bowlImg = bowlContainer.GetComponent<Image>();
            // Mask clips by the graphic's alpha, so the solid disc makes the square dish show as a
            // round window. The mask graphic itself is hidden.
            bowlImg.sprite = BowlMaskSprite; // circle gives Mask something to clip to
            bowlImg.raycastTarget = false;
            bowlContainer.AddComponent<Mask>().showMaskGraphic = false;

            var dishImg = UIFactory.CreateIcon(bowlContainer.transform, _dishIcon,
                new Vector2(DishSize, DishSize), Vector2.zero);
            dishImg.preserveAspect = false;
            _dish = (RectTransform)dishImg.transform;

            // Outside the bowl container so the dish's own rotation doesn't swing the spoon away
            // with it.
            _spoonImg = CreateSpriteImage(DiscSprite, Color.white, 18f, Vector2.zero);
            _spoon = (RectTransform)_spoonImg.transform;
            _spoon.gameObject.SetActive(false); // only shown while the step is running

            _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
                new Vector2(0f, -215f), new Vector2(460f, 30f));

            UpdateVisuals();
        }

        private Image CreateSpriteImage(Sprite sprite, Color color, float size, Vector2 pos)
        {
            var img = UIFactory.CreateImage(_root.transform, color, new Vector2(size, size), pos)
                .GetComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            return img;
        }

        // --- IGhostDemo ---

        public void GhostTick(float t, float dt, GhostHand hand)
        {
            if (_root == null) return;

            // Full lap every 1.6 seconds, starting at 12 o'clock and rotating clockwise - the
            // same direction the real minigame wants, so the ghost reads as a valid input, not an
            // ambiguous back-and-forth sweep.
            float angle = (Mathf.PI * 0.5f) - (t * Mathf.PI * 2f / 1.6f);
            var pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ((RingInner + RingOuter) * 0.5f);
            _spoon.gameObject.SetActive(true);
            _spoon.anchoredPosition = pos;
            // The ghost hand follows the same point with the button up, since the real input is
            // hover-only.
            hand.Set(_rootRT, pos, pressed: false);
        }

        public void GhostEnd()
        {
            // Hides the ghost's spoon only if the real step has not begun, because Begin needs it
            // visible.
            if (!_running && _spoon != null) _spoon.gameObject.SetActive(false);
        }

        public void Begin()
        {
            _running = true;
            _spoon.gameObject.SetActive(true);
        }

        public void Tick(float deltaTime)
        {
            // Tick does nothing until Begin, and nothing after Finish, so timer and progress
            // freeze at their final values.
            if (!_running || _finished) return;

            _timeLeft -= deltaTime;

            // The null camera suits a screen-space overlay canvas. Local is measured from the
            // root's pivot, which is also the ring's centre.
            bool mouseInside = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _rootRT, Input.mousePosition, null, out var local);
            float dist = local.magnitude;
            // The accepted band runs from 49.5 (45% of 110) to 253 from the centre, wider than the
            // drawn ring of 110 to 165. The bounds are inclusive.
            _inRing = mouseInside && dist >= GraceInner && dist <= GraceOuter;
            _spoon.anchoredPosition = local;

            if (_inRing)
            {
                var angle = Mathf.Atan2(local.y, local.x);
                if (_lastAngle.HasValue)
                {
                    // Atan2 grows counter-clockwise, so a clockwise sweep gives a negative delta.
                    // Jumps larger than MaxAngleStep are ignored rather than guessed.
                    float delta = Mathf.DeltaAngle(_lastAngle.Value * Mathf.Rad2Deg, angle * Mathf.Rad2Deg)
                        * Mathf.Deg2Rad;
                    // About 69° per frame. A larger jump, such as cutting across the centre, is
                    // discarded, although its angle still becomes the new reference below.
                    if (Mathf.Abs(delta) < MaxAngleStep)
                        _progress = Mathf.Max(0f, _progress - delta); // CW reduces Atan2 angle, so subtract to accrue
                }
                _lastAngle = angle;
            }
            else
            {
                // Leaving the circle: spoon resets. Nothing is undone - _progress just stops being
                // fed until a fresh clockwise sweep starts this way back round.
                _lastAngle = null;
            }

            // Success is checked before time-out, so a final lap finished on the frame the clock
            // runs out still counts.
            if (_progress >= TotalAngle)
            {
                Finish(true);
                Sfx.Play(SfxKind.Ding, 0.7f, 0.08f);
            }
            else if (_timeLeft <= 0f)
            {
                Finish(false);
            }

            UpdateVisuals();
        }

        private void Finish(bool success)
        {
            _finished = true;
            _running = false;
            _success = success;
            _timeLeft = Mathf.Max(0f, _timeLeft);
            _spoon.gameObject.SetActive(false);
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            // The lap count is not capped, while the displayed laps are capped at RequiredLaps.
            // Progress can overshoot on the last frame, for example 4.1π still shows 2.0.
            int completedLaps = Mathf.FloorToInt(_progress / (Mathf.PI * 2f));
            float lapsShown = Mathf.Min(_progress / (Mathf.PI * 2f), RequiredLaps);

            // Arc is the current lap's progress; snaps to full when finished-success.
            if (_finished && _success)
            {
                _arc.fillAmount = 1f;
                _arc.color = DoneColor;
                _lapDone.gameObject.SetActive(false);
            }
            else
            {
                // Only the current lap is shown, for example 2.5π gives 0.25 of the ring filled.
                // At an exact multiple of 2π the arc reads empty while the tinted full ring shows
                // the lap.
                _arc.fillAmount = (_progress % (Mathf.PI * 2f)) / (Mathf.PI * 2f);
                _arc.color = ArcColor;
                _lapDone.gameObject.SetActive(completedLaps >= 1); // tinted ring once a lap is done
            }

            if (!_running)
                _ringBg.color = RingIdle;
            else
                _ringBg.color = _inRing ? RingIn : RingOut;

            _spoonImg.color = _inRing ? new Color(0.55f, 0.95f, 0.35f) : new Color(1f, 0.4f, 0.35f);

            // Dish turns with the progress, so the stirring reads as actually reaching the food.
            _dish.localRotation = Quaternion.Euler(0f, 0f, -_progress * Mathf.Rad2Deg * 0.5f);

            string status;
            if (_finished)
                status = _success ? L.T("cauldronstir.stirred") : L.T("cauldronstir.time_s_up");
            else if (_running && !_inRing)
                status = L.T("cauldronstir.back_ring");
            else
                status = "";

            _info.text = L.T("hud.laps", lapsShown.ToString("0.0") + " / " + RequiredLaps)
                       + "    "
                       + L.T("hud.time", L.T("hud.seconds", _timeLeft.ToString("0.0")))
                       + "    "
                       + status;
        }

        public bool IsFinished => _finished;
        public bool Succeeded => _finished && _success;

        /// <summary>Full laps, capped at the required count, half a point each; a half-lap pays nothing.</summary>
        public float Points => Mathf.Min(RequiredLaps, Mathf.Floor(_progress / (Mathf.PI * 2f))) * 0.5f;
        public float MaxPoints => RequiredLaps * 0.5f;

        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
        }

        // --- Art sources ---

        /// <summary>
        /// Cauldron's own stock piece icon, loaded once and cached.
        /// </summary>
        internal static Sprite LoadCauldronSprite()
        {
            // Null is not cached. If the scene or prefab is not ready yet, the next call tries
            // again.
            if (_cauldronSprite != null) return _cauldronSprite;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_cauldron") : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Returns null when the lookup fails, and Build falls back to the other icon.
            _cauldronSprite = piece != null ? piece.m_icon : null;
            return _cauldronSprite;
        }

        // Generated rather than stock: the ring needs the HOLE in the middle.
        private static Sprite RingSprite => _ringSprite != null ? _ringSprite : (_ringSprite = MakeRing(256, 2f / 3f));
        private static Sprite DiscSprite => _discSprite != null ? _discSprite : (_discSprite = MakeRing(64, 0f));
        /// <summary>Solid disc used as the bowl's Mask target.</summary>
        private static Sprite BowlMaskSprite => _bowlMaskSprite != null ? _bowlMaskSprite : (_bowlMaskSprite = MakeRing(256, 0f));

        private static Sprite MakeRing(int size, float innerRatio)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            float r = size / 2f;
            float inner = r * innerRatio;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                    // Alpha fades from 1 to 0 across the pixel at radius r, which gives one pixel
                    // of soft edge.
                    float outerSoft = Mathf.Clamp01(r - d); // 1px AA on the outer edge
                    // An innerRatio of zero or less skips the hole, giving a solid disc. Otherwise
                    // alpha rises over one pixel past the inner radius.
                    float innerSoft = innerRatio <= 0f ? 1f : Mathf.Clamp01(d - inner); // AA into/out of the hole
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, outerSoft * innerSoft));
                }
            }
            // Apply uploads the SetPixel writes to the GPU. Without it the sprite would not show
            // them.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        // Palette: translucent grey so the cauldron still reads through, not a flat UI disc.
        private static readonly Color RingIdle = new Color(0.55f, 0.55f, 0.5f, 0.30f);
        private static readonly Color RingIn = new Color(0.39f, 0.6f, 0.13f, 0.40f);   // #639922
        private static readonly Color RingOut = new Color(0.89f, 0.29f, 0.29f, 0.35f); // #E24B4A
        private static readonly Color ArcColor = new Color(0.94f, 0.62f, 0.15f, 0.90f); // amber
        private static readonly Color DoneColor = new Color(0.45f, 0.85f, 0.35f, 0.90f);
    }
}
