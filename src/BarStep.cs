/*
 * Runs one timed cooking step as a vertical bar. Build creates a track with a target band and a
 * marker, plus a separate progress column. Begin starts a fresh CookingMinigameState. Each Tick
 * feeds that state the right mouse button and copies its values onto the UI. Build must run before
 * Tick, GhostTick or GhostEnd, because they all write through SetVisuals into the transforms it
 * creates. GhostTick plays a demo on the same widgets from a private second state, so the real
 * result is untouched.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE;

public class BarStep : IMinigameStep, IGhostDemo
{
    /// <summary>
    /// Normalized values map to pixels as (value - 0.5) * 380, so 0 sits 190 below the track centre
    /// and 1 sits 190 above it.
    /// </summary>
    private const float BarHeight = 380f;
    private const float BarWidth = 40f;
    private const float ProgressWidth = 22f;
    private const float Gap = 8f;

    private readonly Sprite _markerIcon;
    private readonly Sprite _bottomIcon;
    private readonly float _cookTime;

    private CookingMinigameState _state;
    private GameObject _root;
    private RectTransform _target;
    private RectTransform _marker;
    private RectTransform _fill;

    private CookingMinigameState _ghostState;

    public BarStep(Sprite markerIcon, Sprite bottomIcon, float cookTimeSeconds = 0f)
    {
        _markerIcon = markerIcon;
        _bottomIcon = bottomIcon;
        _cookTime = cookTimeSeconds;
    }

    public void Build(Transform parent)
    {
        _root = new GameObject("BarStep", typeof(RectTransform));
        _root.transform.SetParent(parent, false);

        // With these centres the track spans -44 to -4 and the progress column (centre 15, width
        // 22) spans 4 to 26, leaving exactly Gap between them.
        float barLeft = -(BarWidth / 2f + Gap / 2f);

        var track = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor, new Vector2(BarWidth, BarHeight), new Vector2(barLeft, 0f));
        UIFactory.StyleTrack(track);

        var target = UIFactory.CreateImage(track.transform,
            new Color(0.30f, 0.85f, 0.30f, 0.75f),
            new Vector2(BarWidth * 0.85f, BarHeight * 0.22f),
            Vector2.zero);
        _target = (RectTransform)target.transform;

        Image marker = UIFactory.CreateIcon(track.transform, _markerIcon, new Vector2(BarWidth * 0.85f, BarWidth * 0.85f), Vector2.zero);
        if (_markerIcon == null)
        {
            marker.color = new Color(0.8f, 0.3f, 0.2f, 1f);
        }

        _marker = (RectTransform)marker.transform;

        float progLeft = ProgressWidth / 2f + Gap / 2f;
        var progTrack = UIFactory.CreateImage(_root.transform, UIFactory.PanelColor, new Vector2(ProgressWidth, BarHeight), new Vector2(progLeft, 0f));
        UIFactory.StyleTrack(progTrack);

        var fill = UIFactory.CreateImage(progTrack.transform, new Color(0.85f, 0.72f, 0.28f, 1f), new Vector2(ProgressWidth - 6f, 0f), Vector2.zero);
        _fill = (RectTransform)fill.transform;
        // The fill is anchored and pivoted at bottom centre and raised 3, so changing its height
        // grows it upward from the column floor.
        _fill.anchorMin = new Vector2(0.5f, 0f);
        _fill.anchorMax = new Vector2(0.5f, 0f);
        _fill.pivot = new Vector2(0.5f, 0f);
        _fill.anchoredPosition = new Vector2(0f, 3f);

        if (_bottomIcon != null)
        {
            UIFactory.CreateIcon(_root.transform, _bottomIcon, new Vector2(38f, 38f), new Vector2(progLeft, -(BarHeight / 2f + 28f)));
        }

        // Shows an idle picture until a state exists: the band is centred with half-height 0.11
        // (83.6 px tall), the marker is in the middle and the fill is half full.
        SetVisuals(0.5f, 0.11f, 0.5f, 0.5f);
    }

    public void Begin()
    {
        // Each call makes a new state, so calling Begin again restarts the step; Tick does nothing
        // until this has run.
        _state = new CookingMinigameState(_cookTime);
    }

    public void Tick(float deltaTime)
    {
        if (_state == null || IsFinished)
        {
            return;
        }

        _state.Tick(deltaTime, Input.GetMouseButton(1));
        SetVisuals(_state.TargetCenter, _state.TargetHalfHeight, _state.MeatPosition, _state.Progress);

        // The sizzle repeats on every frame the marker lies within the band, edges included.
        if (Mathf.Abs(_state.MeatPosition - _state.TargetCenter) <= _state.TargetHalfHeight)
        {
            Sfx.Play(SfxKind.Sizzle, 0.35f, 0.08f);
        }

        // Checked after the tick so the win or lose sound plays only on the frame the result
        // leaves InProgress.
        if (IsFinished)
        {
            Sfx.Play(Succeeded ? SfxKind.Win : SfxKind.Lose, 0.7f, 0.08f);
        }
    }

    public bool IsFinished => _state != null && _state.Result != MinigameResult.InProgress;

    public bool Succeeded => _state != null && (_state.Result == MinigameResult.Perfect || _state.Result == MinigameResult.Success);

    public float MaxPoints => 1f;

    public float Points
    {
        get
        {
            if (_state == null) return 0f;
            switch (_state.Result)
            {
                case MinigameResult.Perfect: return 1f;
                case MinigameResult.Success: return 0.75f;
                default: return 0f;
            }
        }
    }

    public void Dispose()
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }
    }

    public void GhostTick(float t, float dt, GhostHand hand)
    {
        if (_root == null)
        {
            return;
        }
        // The demo replaces its state once that state ends, so it loops without ever changing
        // IsFinished or Points.
        if (_ghostState == null || _ghostState.Result != MinigameResult.InProgress)
        {
            _ghostState = new CookingMinigameState(_cookTime);
        }
        var s = _ghostState;
        // Gerçek oyuncu gibi: etin bir sonraki konumuna göre bas/bırak.
        bool hold = s.MeatPosition + s.MeatVelocity * 0.3f < s.TargetCenter;
        // Looks 0.3 s ahead: with meat at 0.40, velocity 0.5 and target 0.50 the prediction is
        // 0.55, so the button is released this tick.
        s.Tick(dt, hold);
        SetVisuals(s.TargetCenter, s.TargetHalfHeight, s.MeatPosition, s.Progress);
        hand.UseRightButton(true);
        hand.Set((RectTransform)_root.transform, new Vector2(80f, -95f), hold);
    }

    public void GhostEnd()
    {
        _ghostState = null;
        // The idle picture is restored only when no real round has begun, so a started game keeps
        // its display.
        if (_state == null)
        {
            SetVisuals(0.5f, 0.11f, 0.5f, 0.5f);
        }
    }

    private void SetVisuals(float targetCenter, float targetHalf, float markerPos, float progress)
    {
        _target.anchoredPosition = new Vector2(0f, (targetCenter - 0.5f) * BarHeight);
        _target.sizeDelta = new Vector2(BarWidth * 0.85f, targetHalf * 2f * BarHeight);

        _marker.anchoredPosition = new Vector2(0f, (markerPos - 0.5f) * BarHeight);

        // The fill keeps a 3 px margin at each end, so progress 0.5 gives (380 - 6) * 0.5 = 187
        // px.
        _fill.sizeDelta = new Vector2(ProgressWidth - 6f, (BarHeight - 6f) * progress);
    }
}
