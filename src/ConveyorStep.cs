/*
 * Runs a conveyor-belt timing minigame. A shuffled mix of target and decoy icons scrolls left to
 * right across a masked track, and a click while a target sits over the central hole drops it
 * along a falling arc into a cauldron mouth; a click on a decoy or an empty gap counts as a
 * mistake. Build creates the whole UI tree and picks one of three cauldron setups (a tracked world
 * point, a 3D studio view, or a 2D sprite), and the fall, splash and guide dots all use the mouth
 * height it settles on. Begin must be called before Tick moves items or accepts clicks; each Tick
 * follows the mouth, reads the mouse, advances effects and falls, moves items, handles a click,
 * checks for an end and redraws. GhostTick and GhostEnd replay a demo by repositioning items
 * without touching their state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE;
/// <summary>
/// GhostTick and GhostEnd below are the demo half; everything else drives real play through Build,
/// Begin, Tick and Dispose.
/// </summary>
public class ConveyorStep : IMinigameStep, IGhostDemo
{
    private readonly Sprite _targetIcon;
    private readonly string _targetName;
    private readonly List<Sprite> _decoyIcons;
    private readonly Sprite _cauldronIcon;
    private readonly Studio     _studio;
    private readonly CauldronScene _scene;
    /// <summary>
    /// Starts at the 2D default, but Build overwrites it for every setup, so it is only meaningful
    /// after Build.
    /// </summary>
    private float _mouthY = MouthY;
    private bool _use3D;
    /// <summary>
    /// When set, Build takes the world-point setup and skips both the studio and the sprite
    /// cauldron.
    /// </summary>
    private readonly Vector3? _worldMouth;
    /// <summary>
    /// Mouth height in root space for the world-point setup; FollowWorldMouth moves the whole root
    /// so this point lands on the projected mouth.
    /// </summary>
    private const float WorldMouthY = -110f;
    /// <summary>
    /// These counts are properties, not stored values, so they are re-evaluated on every access;
    /// TotalItems depends on TargetCount, which depends on Need.
    /// </summary>
    private static int    TotalItems => Easy.I(TargetCount * 2 + 1, 3);
    private static int    TargetCount => Easy.I(Need + 2, 2);
    public static int Need => Easy.I(Tier.Count(2, 3, 4), 1);
    /// <summary>
    /// Read every frame by MoveItems, UpdateEffects and GhostTick, so belt scroll and item motion
    /// always use the same current value.
    /// </summary>
    private static float  Speed => Tier.Speed(260f);
    /// <summary>
    /// MaxMistakes ends the run in CheckEnd; MaxInARow caps how many targets BuildSequence lets
    /// appear back to back.
    /// </summary>
    private const int MaxMistakes = 2, MaxInARow = 2;
    /// <summary>
    /// Random horizontal gap between neighbouring items, drawn fresh for each item in BuildItems.
    /// </summary>
    private const float MinSpacing = 98f, MaxSpacing = 190f;
    private const float FallTime    = 0.45f;
    /// <summary>
    /// TrackY is the track centre in root space and is also where falling items start; TrackHeight
    /// is only the track's thickness, though the guide dots also start at that height.
    /// </summary>
    private const float TrackY      = 150f;
    private const float TrackWidth  = 540f;
    private const float TrackHeight = 92f;
    /// <summary>
    /// Base half-width of the clickable zone around x = 0, scaled by Tier.Tol before use in
    /// ItemInGap and HandleClick.
    /// </summary>
    private const float GapRadius   = 38f;
    /// <summary>
    /// Multiplier on Juice.PerfectBand giving the fraction of the click zone that counts as a
    /// perfect hit; the result is clamped to 0.25–0.8.
    /// </summary>
    private const float GoldShare   = 1.5f;
    private const float ClickSlack  = 22f;
    private const float ItemSize    = 58f;
    private const float CauldronSize = 280f;
    private const float CauldronY    = -85f;
    private const float MouthY       = -25f;
    private const float View3DSize   = 340f;
    private const float View3DY      =  -75f;
    /// <summary>
    /// Largest horizontal shift Build will apply to the 3D view to line the cauldron mouth up with
    /// the drop column at x = 0.
    /// </summary>
    private const float MaxAlignShift =    60f;
    private const float View3DNudgeX  =     0f;
    private const float SplashIconMin =    40f;
    private const float SplashIconMax =    64f;
    /// <summary>
    /// Blend time, in seconds, of the camera move to the side shot.
    /// </summary>
    private const float CameraBlend   =   0.6f;
    private const float InfoY       = -240f;

    private static readonly Color WaterLight = new Color(0.75f, 0.88f, 1.00f, 0.95f);
    private static readonly Color WaterDark  = new Color(0.45f, 0.65f, 0.85f, 0.95f);
    private static readonly Color TrackColor  = new Color(0.29f, 0.20f, 0.09f, 0.95f);
    private static readonly Color TrackBorder = new Color(0.16f, 0.11f, 0.05f, 1f);
    private static readonly Color GapColor    = new Color(0.10f, 0.07f, 0.03f, 1f);

    private const float CursorSize   = 52f;
    private static readonly Vector2 HandSize = new Vector2(60f, 64f);
    /// <summary>
    /// Width in UI units of one repeat of the belt texture; both the uvRect width and the scroll
    /// speed divide by it.
    /// </summary>
    private const float BeltTile     = 46f;
    /// <summary>
    /// HandReady is how far the hand dips when an item is in the gap, and HandPress is how far it
    /// dips at the peak of a push.
    /// </summary>
    private const float HandHover    = 58f;
    private const float HandReady    =  8f;
    private const float HandPress    = 34f;
    private const float TargetBadge  = 76f;
    private const float TargetBadgeX = 120f;
    /// <summary>
    /// Length in seconds of the push animation, restarted on every click.
    /// </summary>
    private const float PushTime     = 0.22f;

    private static readonly Color BeltWood  = new Color(0.50f, 0.34f, 0.19f, 1f);
    private static readonly Color BeltSeam  = new Color(0.22f, 0.14f, 0.07f, 1f);
    private static readonly Color BeltRail  = new Color(0.30f, 0.20f, 0.10f, 1f);
    private static readonly Color HoleDark  = new Color(0.05f, 0.035f, 0.02f, 1f);
    private static readonly Color HoleRim   = new Color(0.33f, 0.22f, 0.11f, 1f);
    private static readonly Color GuideColor = new Color(0.94f, 0.62f, 0.15f, 0.30f);
    private static readonly Color SplashGreen = new Color(0.39f, 0.60f, 0.13f, 1f);
    private static readonly Color SplashBrown = new Color(0.54f, 0.35f, 0.17f, 1f);

    /// <summary>
    /// Cached once and shared by all instances; Unity's overloaded null check means a destroyed
    /// texture or sprite is rebuilt on next access.
    /// </summary>
    private static Texture2D _beltTex;
    private static Sprite _holeSprite;
    private static Sprite _discSprite;
    private static Texture2D BeltTexture
    {
        get
        {
            if (_beltTex != null) return _beltTex;
            var tex = new Texture2D(8, 16, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode   = TextureWrapMode.Repeat;
            tex.name       = "CookingQTE_Belt";
            // Fixed seed, so the belt's wood grain comes out identical every time it is built.
            var rnd = new System.Random(808);
            var shade = new float[16];
            // One brightness factor per row gives horizontal plank streaks, and the inner factor
            // adds small per-pixel variation.
            for (int y = 0; y < 16; ++y) shade[y] = 0.9f + 0.18f * (float)rnd.NextDouble();
            for (int y = 0; y < 16; ++y) for (int x = 0; x < 8; ++x)
            {
                Color c = BeltWood * shade[y] * (0.95f + 0.10f * (float)rnd.NextDouble());
                // Later assignments win: column 0 becomes a seam, rows 0–1 and 14–15 become rails
                // and override the seam, and the two bolt pixels at x = 3 override both.
                if (x == 0)            c = BeltSeam;
                if (y <= 1 || y >= 14) c = BeltRail;
                if (x == 3 && (y == 3 || y == 12)) c = new Color(0.62f, 0.60f, 0.55f, 1f);
                c.a = 1f;
                tex.SetPixel(x, y, c);
            }
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return _beltTex = tex;
        }
    }
    private static Sprite HoleSprite
    {
        get
        {
            if (_holeSprite != null) return _holeSprite;
            var tex = new Texture2D(12, 14, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode   = TextureWrapMode.Clamp;
            tex.name       = "CookingQTE_Hole";
            // Builds a 12×14 hole: the four corner pixels are transparent, the border is rim
            // colour, and rows 10–12 lighten toward the rim (y = 10 → 0.18, y = 12 → 0.54 of the
            // way).
            for (int y = 0; y < 14; ++y) for (int x = 0; x < 12; ++x)
            {
                bool corner = (x == 0 || x == 11) && (y == 0 || y == 13);
                bool rim = x == 0 || x == 11 || y == 0 || y == 13;
                Color c;
                if (corner)  c = Color.clear;
                else if (rim) c = HoleRim;
                else if (y >= 10) c = Color.Lerp(HoleDark, HoleRim, (y - 9) * 0.18f);
                else c = HoleDark;
                tex.SetPixel(x, y, c);
            }
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return _holeSprite = Sprite.Create(tex, new Rect(0, 0, 12, 14), new Vector2(0.5f, 0.5f), 100f);
        }
    }
    private static Sprite DiscSprite
    {
        get
        {
            if (_discSprite != null) return _discSprite;
            // A solid disc, because an inner ratio of 0 skips the inner cut in MakeCircle.
            return _discSprite = MakeCircle(64, 0f);
        }
    }
    /// <summary>
    /// Draws a white circle whose alpha falls off over one pixel at the edge; a positive innerRatio
    /// also cuts a soft hole, making a ring.
    /// </summary>
    private static Sprite MakeCircle(int size, float innerRatio)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        float c = size / 2f, inner = c * innerRatio;
        for (int y = 0; y < size; ++y)
        for (int x = 0; x < size; ++x)
        {
            float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(c, c));
            // For size 64 the centre is 32, so a pixel whose centre lies 31.5 away gets alpha 0.5
            // and anything 32 or farther is transparent.
            float outerA = Mathf.Clamp01(c - d);
            float innerA = innerRatio <= 0f ? 1f : Mathf.Clamp01(d - inner);
            tex.SetPixel(x, y, new Color(1, 1, 1, outerA * innerA));
        }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Splashed shares Missed's value, so a landed item and one that ran off the belt have the same
    /// State, and loops that look for OnBelt or Falling skip both.
    /// </summary>
    private enum St { OnBelt, Falling, Missed, Splashed = Missed }

    /// <summary>
    /// X is the item's position along the belt, where 0 is the hole; State stores an St value as an
    /// int.
    /// </summary>
    private class Item
    {
        public RectTransform Rect;
        public Image Img;
        public bool IsTarget;
        public float X;
        public int State;
        public float FallT;
        public float Rot;
    }
    private class Particle
    {
        public RectTransform Rect;
        public Image Img;
        public Vector2 Pos, Vel;
        public float Life, MaxLife;
    }

    private readonly List<Item> _items = new List<Item>();
    private readonly List<Particle> _particles = new List<Particle>();

    private GameObject _root;
    private RectTransform _rootRT;
    private ResultMarks _marks;
    private RectTransform _cauldron, _fallLayer, _track, _itemLayer, _particleLayer;
    private RawImage _belt;
    /// <summary>
    /// Horizontal UV offset of the belt texture, decreased as the belt scrolls.
    /// </summary>
    private float _beltU;
    private Image _hand, _gapGlow;
    /// <summary>
    /// Remaining push-animation time; _flash, _shake and _pulse below are other countdown timers in
    /// seconds.
    /// </summary>
    private float _push;
    private RectTransform _badge;
    private RectTransform _cursor;
    private Text _info;

    private bool _running, _finished, _success;
    /// <summary>
    /// Targets dropped so far, counted at the click, before they land.
    /// </summary>
    private int _caught;
    /// <summary>
    /// Sum of catch scores, 1 for a perfect hit and 0.6 otherwise.
    /// </summary>
    private float _score;
    /// <summary>
    /// _missed counts only targets that ran off the right end; decoys leaving the belt cost
    /// nothing.
    /// </summary>
    private int _mistakes, _missed;
    private string _endReason = "";
    private float _flash, _shake, _pulse;
    private Vector2 _mouse;
    private bool _mouseValid;

    public ConveyorStep(Sprite targetIcon, string targetName, List<Sprite> decoyIcons,
                        Sprite cauldronIcon, Studio studio, CauldronScene scene, Vector3? worldMouth = null)
    {
        _worldMouth = worldMouth;
        _studio     = studio;
        _scene      = scene;
        _targetIcon  = targetIcon;
        // A null or empty name falls back to a localized generic label, which is used in the
        // out-of-targets message.
        _targetName  = string.IsNullOrEmpty(targetName) ? L.T("common.ingredient") : targetName;
        // A null decoy list is treated as empty, so PickDecoy returns null and decoys become grey
        // discs.
        _decoyIcons  = decoyIcons ?? new List<Sprite>();
        _cauldronIcon = cauldronIcon;
    }

    public void Build(Transform parent)
    {
        _root = new GameObject("ConveyorStep", typeof(RectTransform));
        _root.transform.SetParent(parent, false);
        _rootRT = (RectTransform)_root.transform;
        _rootRT.sizeDelta = new Vector2(TrackWidth, 460f);

        // The 3D view is used only without a world point and only when both the studio and the
        // scene were supplied; otherwise the sprite cauldron is drawn.
        _use3D = _worldMouth == null && _studio != null && _scene != null;

        if (_worldMouth != null)
        {
            _mouthY = WorldMouthY;
            _cauldron = null;
            // Places the root immediately, so the layout is right before the first Tick.
            FollowWorldMouth();
        }
        else if (_use3D)
        {
            _scene.SetVisible(true);
            _scene.SetDecorVisible(true);
            _studio.SetArea(new Vector2(View3DSize, View3DSize), new Vector2(0f, View3DY));
            _studio.SetShot(_scene.SideShot, blendTime: CameraBlend);
            _studio.Show();

            // Mouth position in root UI space, used to align the view and to set the fall target
            // height.
            Vector2 mouthSpot = _studio.WorldToUI(_scene.MouthWorld);
            // Shifts the view by the negative of the mouth's offset, capped at ±60, so the mouth
            // sits under x = 0 where items fall; for example a mouth at x = 25 moves the area by
            // −25.
            float autoX = Mathf.Clamp(-mouthSpot.x, -MaxAlignShift, MaxAlignShift) + View3DNudgeX;
            if (Mathf.Abs(autoX) > 0.5f)
            {
                _studio.SetArea(new Vector2(View3DSize, View3DSize), new Vector2(autoX, View3DY));
                // The projection is repeated because moving the area changes where the mouth
                // appears.
                mouthSpot = _studio.WorldToUI(_scene.MouthWorld);
            }
            _mouthY = mouthSpot.y;
            _cauldron = null;
        }
        else
        {
            Sprite ca = _cauldronIcon != null ? _cauldronIcon : StirStep.LoadCauldronSprite();
            Image cart = UIFactory.CreateIcon(_root.transform, ca, new Vector2(CauldronSize, CauldronSize), new Vector2(0f, CauldronY));
            cart.raycastTarget = false;
            _cauldron = (RectTransform)cart.transform;
            _mouthY = MouthY;
        }

        {
            // Five evenly spaced guide dots from the track down to just above the mouth; with the
            // 2D mouth at −25 they sit at 92, 68.75, 45.5, 22.25 and −1.
            float startY = TrackHeight;
            float endY   = _mouthY + 24f;
            int   dots   = 5;
            for (int i = 0; i < dots; i++)
            {
                float t = i / (float)(dots - 1);
                float dy = Mathf.Lerp(startY, endY, t);
                CreateDisc(_root.transform, GuideColor, 6f, new Vector2(0f, dy));
            }
        }

        // Created before the track, so items reparented here on a catch draw underneath the track,
        // hand and badge.
        _fallLayer = CreateLayer("FallLayer");

        GameObject trGo = UIFactory.CreateImage(_root.transform, TrackColor, new Vector2(TrackWidth, TrackHeight), new Vector2(0f, TrackY));
        trGo.GetComponent<Image>().raycastTarget = false;
        UIFactory.StyleTrack(trGo);
        // Clips items to the track, so items parked left of the visible area stay hidden until
        // they scroll in.
        trGo.AddComponent<RectMask2D>();
        _track = (RectTransform)trGo.transform;

        var beltGo = new GameObject("Belt", typeof(RectTransform));
        beltGo.transform.SetParent(_track, false);
        RectTransform belt = (RectTransform)beltGo.transform;
        belt.anchorMin = Vector2.zero; belt.anchorMax = Vector2.one;
        belt.offsetMin = Vector2.zero; belt.offsetMax = Vector2.zero;
        _belt = beltGo.AddComponent<RawImage>();
        _belt.texture = BeltTexture;
        _belt.raycastTarget = false;
        // 540 / 46 gives about 11.7 texture repeats across the track, keeping each tile at 46 UI
        // units.
        _belt.uvRect = new Rect(0f, 0f, TrackWidth / BeltTile, 1f);
        // The glow starts fully transparent; UpdateVisuals lights it only while an item is in the
        // gap.
        _gapGlow = CreateDisc(_track, new Color(1f, 0.85f, 0.45f, 0f), GapRadius * 2.6f, Vector2.zero);
        PixelArt.Img(_track, HoleSprite, Color.white, new Vector2(TargetBadge, TargetBadge + 4f), Vector2.zero);

        GameObject itemsGo = new GameObject("Items", typeof(RectTransform));
        itemsGo.transform.SetParent(_track, false);
        _itemLayer = (RectTransform)itemsGo.transform;
        // Items are built after the belt and hole so they draw on top of them.
        BuildItems();

        _hand = PixelArt.Img(_root.transform, PixelArt.Hand, Color.white, HandSize, new Vector2(0f, 208f));
        // Flipped upside down so the hand points down at the hole from above the track.
        _hand.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);


        GameObject badgeGo = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor,
            new Vector2(TargetBadge, TargetBadge), new Vector2(TargetBadgeX, 208f));
        badgeGo.GetComponent<Image>().raycastTarget = false;
        UIFactory.StyleSlot(badgeGo);
        _badge = (RectTransform)badgeGo.transform;
        UIFactory.CreateIcon(badgeGo.transform, _targetIcon, new Vector2(60f, 60f), Vector2.zero).raycastTarget = false;
        {
            GameObject lblGo = UIFactory.CreateText(badgeGo.transform, "<b>" + L.T("conveyor.throw") + "</b>", 18,
                TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.4f), new Vector2(0f, -50f), new Vector2(120f, 24f)).gameObject;
            UIFactory.AddOutline(lblGo, new Color(0, 0, 0, 0.9f));
        }
        // Created after the badge, so splash particles draw above everything built so far except
        // the cursor and info text.
        _particleLayer = CreateLayer("Particles");

        Image curGo = UIFactory.CreateIcon(_root.transform, _targetIcon,
            new Vector2(CursorSize, CursorSize), Vector2.zero);
        curGo.raycastTarget = false;
        _cursor = (RectTransform)curGo.transform;
        // Hidden until UpdateMouse finds the pointer inside the root during a running game.
        _cursor.gameObject.SetActive(false);

        _info = UIFactory.CreateText(_root.transform, "", 20, TextAnchor.MiddleCenter, Color.white,
            new Vector2(0f, InfoY), new Vector2(560f, 30f));

        // Runs once so the hand, glow and text are correct before the first Tick.
        UpdateVisuals();
    }

    private RectTransform CreateLayer(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        return (RectTransform)go.transform;
    }

    private Image CreateDisc(Transform parent, Color color, float size, Vector2 pos)
    {
        Image img = UIFactory.CreateImage(parent, color, new Vector2(size, size), pos).GetComponent<Image>();
        img.sprite = DiscSprite;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// Items start just off the left end of the track (x = −328) and each following one is placed a
    /// further 98–190 units left, so they enter one after another as the belt carries them right.
    /// </summary>
    private void BuildItems()
    {
        var seq = BuildSequence();
        float startX = TrackWidth * 0.5f + ItemSize;
        float x = -startX;

        foreach (bool isTarget in seq)
        {
            Sprite s = isTarget ? _targetIcon : PickDecoy();
            Image img = UIFactory.CreateIcon(_itemLayer, s, new Vector2(ItemSize, ItemSize), new Vector2(x, 0f));
            img.raycastTarget = false;
            // A decoy with no sprite gets a grey disc so it is still visible and clickable as a
            // wrong choice.
            if (!isTarget && s == null)
            {
                img.sprite = DiscSprite;
                img.color = new Color(0.55f, 0.55f, 0.52f, 1f);
            }
            _items.Add(new Item { Rect = (RectTransform)img.transform, Img = img, IsTarget = isTarget, X = x });
            x -= Random.Range(MinSpacing, MaxSpacing);
        }
    }

    /// <summary>
    /// Lays out TargetCount targets followed by decoys, shuffles them with Fisher–Yates, and
    /// retries up to 50 times until no more than MaxInARow targets are adjacent; if every attempt
    /// fails, the last shuffle is kept.
    /// </summary>
    private static List<bool> BuildSequence()
    {
        List<bool> seq = null;
        for (int attempt = 0; attempt < 50; attempt++)
        {
            seq = new List<bool>();
            for (int i = 0; i < TotalItems; i++) seq.Add(i < TargetCount);
            for (int i = seq.Count - 1; i > 0; --i)
            {
                int j = Random.Range(0, i + 1);
                bool tmp = seq[i]; seq[i] = seq[j]; seq[j] = tmp;
            }
            // LongestRun counts only runs of targets, so long runs of decoys are allowed.
            if (LongestRun(seq) <= MaxInARow) break;
        }
        return seq;
    }

    /// <summary>
    /// Returns the longest run of true values; for T, T, F, T it returns 2.
    /// </summary>
    private static int LongestRun(List<bool> seq)
    {
        int best = 0, run = 0;
        foreach (bool t in seq)
        {
            run = t ? run + 1 : 0;
            if (run > best) best = run;
        }
        return best;
    }

    private Sprite PickDecoy()
    {
        if (_decoyIcons.Count == 0) return null;
        return _decoyIcons[Random.Range(0, _decoyIcons.Count)];
    }

    /// <summary>
    /// Until this is called, Tick still runs visuals and effects but items do not move and clicks
    /// are ignored.
    /// </summary>
    public void Begin() { _running = true; }

    /// <summary>
    /// Keeps the root glued to a 3D world point: the point is projected to the screen and then into
    /// the root's parent rectangle.
    /// </summary>
    private void FollowWorldMouth()
    {
        if (_worldMouth == null || _rootRT == null) return;
        Camera cam = Camera.main;
        RectTransform canvas = _rootRT.parent as RectTransform;
        if (cam == null || canvas == null) return;
        Vector3 s = cam.WorldToScreenPoint((Vector3)_worldMouth);
        // A point behind the camera has a non-positive depth and would project to a misleading
        // spot, so the root keeps its last position.
        if (s.z <= 0f) return;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, s, null, out Vector2 local))
            _rootRT.anchoredPosition = local - new Vector2(0f, WorldMouthY);
    }

    /// <summary>
    /// Order matters: effects advance before items move, and CheckEnd runs after the click so a
    /// catch or mistake is judged in the same frame.
    /// </summary>
    public void Tick(float deltaTime)
    {
        FollowWorldMouth();
        UpdateMouse();
        UpdateEffects(deltaTime);
        if (_running && !_finished)
        {
            MoveItems(deltaTime);
            // A click counts only within 60 units of the hole, and no further clicks are taken
            // once Need targets are caught, while the last ones are still falling.
            if (Input.GetMouseButtonDown(0) && _mouseValid && _caught < Need &&
                Vector2.Distance(_mouse, new Vector2(0f, TrackY)) <= 60f)
                HandleClick();
            CheckEnd();
        }
        UpdateVisuals();
    }

    /// <summary>
    /// Simulates play for a demo hand from time t alone: positions are computed from each item's
    /// starting X, so no item state or X is changed and GhostEnd can restore the belt.
    /// </summary>
    public void GhostTick(float t, float dt, GhostHand hand)
    {
        if (_root == null || _items.Count == 0) return;
        const float endX   = TrackWidth * 0.5f + ItemSize;
        // The demo catches targets among the first four items, or fewer if the list is shorter.
        int   targetIdx    = Mathf.Min(3, _items.Count - 1);
        // The loop lasts until the last demo item reaches the right end, capped at 7 seconds, plus
        // a short pause.
        float anticipation = Mathf.Min(7f, (endX - _items[targetIdx].X) / Speed);
        float cycle        = anticipation + 0.6f;
        float nt           = GhostHand.Loop(t, cycle);
        float pt           = GhostHand.Loop(t - dt, cycle);
        bool pressing = false;
        for (int i = 0; i < _items.Count; ++i)
        {
            Item it = _items[i];
            if (it.State != (int)St.OnBelt) continue;
            float x    = it.X + Speed * nt;
            // Time at which this item reaches the hole; with a speed of 260, an item starting at
            // −328 reaches it after about 1.26 s.
            float tHit = -it.X / Speed;
            bool caught = it.IsTarget && i <= targetIdx && nt >= tHit;
            if (it.IsTarget && i <= targetIdx && GhostHand.Click(nt, tHit))
            {
                pressing = true;
                // The push animation restarts only if the previous frame's time was before the hit
                // or the loop just wrapped around (pt > nt).
                if (pt < tHit || pt > nt) _push = PushTime;
            }
            // Demo-caught targets and items past the right end are hidden instead of changing
            // state.
            it.Rect.gameObject.SetActive(!caught && x <= endX);
            it.Rect.anchoredPosition = new Vector2(x, 0f);
        }
        hand.Set(_rootRT, new Vector2(34f, 144f), pressing);
    }

    /// <summary>
    /// Undoes GhostTick's visual changes for items still on the belt by showing them again at their
    /// real X.
    /// </summary>
    public void GhostEnd()
    {
        foreach (Item it in _items)
        {
            if (it.State != (int)St.OnBelt) continue;
            it.Rect.gameObject.SetActive(true);
            it.Rect.anchoredPosition = new Vector2(it.X, 0f);
        }
        _push = 0f;
    }

    private void UpdateMouse()
    {
        // The null camera matches a screen-space overlay canvas; outside the rectangle the mouse
        // is marked invalid and clicks are ignored.
        _mouseValid = RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _rootRT, Input.mousePosition, null, out _mouse);
        bool show = _running && !_finished && _mouseValid;
        _cursor.gameObject.SetActive(show);
        if (show) _cursor.anchoredPosition = _mouse;
    }

    /// <summary>
    /// Advances every belt item by Speed × dt; once past x = 328 it is marked missed and hidden,
    /// and only a target raises the missed count.
    /// </summary>
    private void MoveItems(float dt)
    {
        float endX = TrackWidth * 0.5f + ItemSize;
        foreach (Item item in _items)
        {
            if (item.State != (int)St.OnBelt) continue;
            item.X += Speed * dt;
            item.Rect.anchoredPosition = new Vector2(item.X, 0f);
            if (item.X > endX)
            {
                item.State = (int)St.Missed;
                item.Rect.gameObject.SetActive(false);
                if (item.IsTarget) _missed++;
            }
        }
    }

    /// <summary>
    /// Returns the belt item nearest x = 0 within the tolerance; shrinking radius to each hit keeps
    /// the closest, and an equal distance keeps the earlier item.
    /// </summary>
    private Item ItemInGap()
    {
        Item best = null;
        float radius = Tier.Tol(GapRadius);
        foreach (Item i in _items)
        {
            if (i.State != (int)St.OnBelt) continue;
            float ax = Mathf.Abs(i.X);
            if (ax < radius)
            {
                radius = ax;
                best = i;
            }
        }
        return best;
    }

    private void HandleClick()
    {
        Item item = ItemInGap();
        // Every click plays the push, whether it catches, misses or hits an empty gap.
        _push = PushTime;
        if (item != null && item.IsTarget)
        {
            item.State = (int)St.Falling;
            item.FallT = 0f;
            item.Rot = 0f;
            // Moved out of the masked track so it is not clipped while falling; the fall layer
            // sits at the root origin, so (0, TrackY) keeps it at the same spot on screen.
            item.Rect.SetParent(_fallLayer, false);
            item.Rect.anchoredPosition = new Vector2(0f, TrackY);
            _caught++;
            Sfx.Play(SfxKind.Pat, 1f, 0.08f);
            // If Tier.Tol gave 38 and PerfectBand × 1.5 were 0.6, a catch within 22.8 units of the
            // centre counts as perfect.
            float goldenRadius = Tier.Tol(GapRadius) * Mathf.Clamp(Juice.PerfectBand * GoldShare, 0.25f, 0.8f);
            bool pure = Mathf.Abs(item.X) <= goldenRadius;
            _score += pure ? 1f : 0.6f;
            if (pure) Juice.Golden(_root.transform, new Vector2(0f, TrackY), _targetIcon);
            else      Juice.Good(_root.transform, new Vector2(0f, TrackY), _targetIcon);
        }
        else
        {
            // Clicking a decoy or an empty gap are both mistakes and trigger the red flash and
            // shake.
            _mistakes++;
            _flash = 0.35f;
            _shake = 0.30f;
            Sfx.Play(SfxKind.Miss, 1f, 0.08f);
        }
    }

    private void CheckEnd()
    {
        // Checked first, so reaching the mistake limit ends the run even if enough targets are
        // still on the belt.
        if (_mistakes >= MaxMistakes)
        {
            Finish(false, L.T("hud.n_mistakes", MaxMistakes));
            return;
        }
        if (_caught >= Need)
        {
            // Success waits until every caught target has finished its fall and splash.
            if (!AnyFalling()) Finish(true, "");
            return;
        }
        int stillOnBelt = 0;
        foreach (Item i in _items) if (i.State == (int)St.OnBelt && i.IsTarget) stillOnBelt++;
        // Ends early once the required count can no longer be reached; with Need 3, one caught and
        // one target left on the belt, the run fails.
        if (_caught + stillOnBelt < Need) Finish(false, L.T("conveyor.out", _targetName));
    }

    private bool AnyFalling()
    {
        foreach (Item i in _items) if (i.State == (int)St.Falling) return true;
        return false;
    }

    /// <summary>
    /// Stops item motion and clicks; effects and falls keep running in Tick so the last splashes
    /// still play out.
    /// </summary>
    private void Finish(bool success, string reason)
    {
        _finished = true;
        _running = false;
        _success = success;
        _endReason = reason;
        _cursor.gameObject.SetActive(false);
    }

    private void UpdateEffects(float dt)
    {
        // All timers count down even after the run ends, so flashes and shakes finish.
        _flash = Mathf.Max(0f, _flash - dt);
        _shake = Mathf.Max(0f, _shake - dt);
        _pulse = Mathf.Max(0f, _pulse - dt);
        _push  = Mathf.Max(0f, _push  - dt);

        if (_running && !_finished && _belt != null)
        {
            // Scrolls the texture by the same distance per second as the items move, measured in
            // tiles.
            _beltU -= Speed * dt / BeltTile;
            _belt.uvRect = new Rect(_beltU, 0f, TrackWidth / BeltTile, 1f);
        }

        foreach (Item i in _items)
        {
            if (i.State != (int)St.Falling) continue;
            i.FallT += dt;
            float k = Mathf.Clamp01(i.FallT / FallTime);
            // Quadratic ease-in from the track to the mouth; with the mouth at −25, halfway
            // through the fall (k = 0.5) the item is at 150 − 175 × 0.25 = 106.25.
            float y = TrackY + (_mouthY - TrackY) * k * k;
            i.Rot += dt * 360f;
            i.Rect.anchoredPosition = new Vector2(0f, y);
            i.Rect.localRotation = Quaternion.Euler(0f, 0f, -i.Rot);
            i.Rect.localScale = Vector3.one * (1f + 0.25f * k);
            // Full opacity until the last quarter of the fall, then linear fade; at k = 0.875
            // alpha is 0.5.
            float fade = k > 0.75f ? 1f - (k - 0.75f) / 0.25f : 1f;
            Color c = i.Img.color; c.a = fade; i.Img.color = c;
            if (k >= 1f)
            {
                i.State = (int)St.Splashed;
                i.Rect.gameObject.SetActive(false);
                Splash();
                _pulse = 0.18f;
                Sfx.PlayDrop(1f);
            }
        }

        // Walks backwards so RemoveAt does not skip the next particle.
        for (int p = _particles.Count - 1; p >= 0; --p)
        {
            Particle pt = _particles[p];
            pt.Life -= dt;
            if (pt.Life <= 0f)
            {
                UnityEngine.Object.Destroy(pt.Rect.gameObject);
                _particles.RemoveAt(p);
                continue;
            }
            // Gravity of 420 units per second squared pulls every particle back down.
            pt.Vel.y -= 420f * dt;
            pt.Pos += pt.Vel * dt;
            pt.Rect.anchoredPosition = pt.Pos;
            pt.Rect.localRotation = Quaternion.Euler(0f, 0f, pt.Rect.localEulerAngles.z + pt.Vel.x * dt * 3f);
            // Alpha stays at 1 for the first half of a particle's life, then fades to 0.
            Color c = pt.Img.color; c.a = Mathf.Clamp01(pt.Life / pt.MaxLife * 2f);
            pt.Img.color = c;
        }

        // A fast sine wobble of ±5 units that stops when the shake timer reaches zero; the hand
        // uses the same formula.
        float shakeX = _shake > 0f ? Mathf.Sin(_shake * 80f) * 5f : 0f;
        _track.anchoredPosition = new Vector2(shakeX, TrackY);
        if (!_use3D && _cauldron != null)
        {
            // Swells the cauldron up to 4% and back over the 0.18 s pulse after each landing.
            float pulseS = 1f + (_pulse > 0f ? Mathf.Sin(_pulse / 0.18f * Mathf.PI) * 0.04f : 0f);
            _cauldron.localScale = new Vector3(pulseS, pulseS, 1f);
        }
    }

    /// <summary>
    /// Spawns 18 water drops and 14 ingredient chunks at the mouth, all launched upward between
    /// 0.1π and 0.9π, and lets UpdateEffects animate and remove them.
    /// </summary>
    private void Splash()
    {
        for (int i = 0; i < 18; i++)
        {
            float ang = Mathf.PI * Random.Range(0.15f, 0.85f);
            float vel = Random.Range(150f, 320f);
            Vector2 pos = new Vector2(Random.Range(-30f, 30f), _mouthY);
            Image img = CreateDisc(_particleLayer,
                Random.value < 0.6f ? WaterLight : WaterDark,
                Random.Range(6f, 13f), pos);
            float life = Random.Range(0.35f, 0.6f);
            _particles.Add(new Particle
            {
                Rect = (RectTransform)img.transform, Img = img, Pos = pos,
                Vel = new Vector2(Mathf.Cos(ang) * vel * 0.6f, Mathf.Sin(ang) * vel),
                Life = life, MaxLife = life
            });
        }
        for (int i = 0; i < 14; i++)
        {
            float ang = Mathf.PI * Random.Range(0.1f, 0.9f);
            float vel = Random.Range(80f, 190f);
            Vector2 pos = new Vector2(Random.Range(-24f, 24f), _mouthY);
            Image img;
            // Uses copies of the target icon as chunks when one exists, otherwise small green and
            // brown discs.
            if (_targetIcon != null)
            {
                img = UIFactory.CreateIcon(_particleLayer, _targetIcon,
                    Vector2.one * Random.Range(SplashIconMin, SplashIconMax), pos);
                img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            }
            else
            {
                Color chunk = Random.value < 0.5f ? SplashGreen : SplashBrown;
                img = CreateDisc(_particleLayer, chunk, Random.Range(5f, 9f), pos);
            }
            float life = Random.Range(0.45f, 0.65f);
            _particles.Add(new Particle
            {
                Rect = (RectTransform)img.transform, Img = img, Pos = pos,
                Vel = new Vector2(Mathf.Cos(ang) * vel, Mathf.Sin(ang) * vel),
                Life = life, MaxLife = life
            });
        }
    }

    private void UpdateVisuals()
    {
        // Hot while any belt item is inside the click zone; it lowers the hand and lights the
        // glow.
        bool hot = _running && !_finished && ItemInGap() != null;
        // A half sine over the push time, going 0 → 1 → 0, so the hand dips and squashes and then
        // recovers.
        float push = _push > 0f ? Mathf.Sin((1f - _push / PushTime) * Mathf.PI) : 0f;
        float bob = _finished ? 0f : Mathf.Sin(Time.time * 3f) * 3f;
        float handX = _shake > 0f ? Mathf.Sin(_shake * 80f) * 5f : 0f;
        // The hand bobs gently while the game runs, dips HandReady when hot, and drops up to
        // HandPress at the peak of a push.
        _hand.rectTransform.anchoredPosition = new Vector2(handX, 208f + bob - (hot ? HandReady : 0f) - push * HandPress);
        _hand.rectTransform.localScale = new Vector3(1f + push * 0.08f, 1f - push * 0.12f, 1f);
        _hand.color = _flash > 0f ? new Color(1f, 0.45f, 0.4f, 1f) : Color.white;

        if (_badge != null)
            _badge.localScale = Vector3.one * (_finished ? 1f : 1f + 0.06f * Mathf.Sin(Time.time * 4f));

        _gapGlow.color = new Color(1f, 0.85f, 0.45f, hot ? 0.35f : 0f);

        string progress;
        if (_finished)
            progress = _success ? L.T("conveyor.into_cauldron") : $"<color=#FF8080>{_endReason}</color>";
        else
            progress = "";

        // With result marks enabled, caught and mistake counts are shown as marks and the text
        // shows only missed targets and the end message.
        if (ResultMarks.Enabled && Need > 0)
        {
            // Created lazily on first use at the info text's position, and the text is moved 30
            // units down to make room.
            if (_marks == null)
            {
                var r = _info.rectTransform;
                _marks = new ResultMarks(_root.transform, r.anchoredPosition, Need, MaxMistakes, true);
                r.anchoredPosition = r.anchoredPosition + new Vector2(0f, -30f);
            }
            _marks.Sync(Mathf.Min(_caught, Need), 0, 0, _mistakes);
            // Advanced with Time.deltaTime, not the delta passed to Tick.
            _marks.Tick(Time.deltaTime);
            _info.text = (_missed > 0 ? L.T("hud.missed", _missed) + "    " : "") + progress;
        }
        else
        {
            string mistakesCol = _mistakes > 0 ? "#FF8080" : "#FFFFFF";
            _info.text = L.T("hud.added", _caught + " / " + Need)
                       + "    " + L.T("hud.mistakes", "<color=" + mistakesCol + ">" + _mistakes + " / " + MaxMistakes + "</color>")
                       + "    " + L.T("hud.missed", _missed)
                       + "    " + progress;
        }
    }

    public bool IsFinished { get { return _finished; } }
    public bool Succeeded { get { return _finished && _success; } }
    /// <summary>
    /// Capped at Need; for example two perfect and one plain catch out of three give 2.6.
    /// </summary>
    public float Points { get { return Mathf.Min(_score, Need); } }
    public float MaxPoints { get { return Need; } }

    public void Dispose()
    {
        // Destroying the root also removes every item, particle and layer parented under it; the
        // lists are cleared so no destroyed objects are referenced.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _items.Clear();
        _particles.Clear();
    }
}
