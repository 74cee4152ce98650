using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Where the camera is, relative to the station.
    /// </summary>
    internal struct CamRig
    {
        /// <summary>
        /// Distance along the axis from the standing spot, away from the station.
        /// </summary>
        public float Back;
        /// <summary>
        /// Offset across the axis, towards the chosen shoulder.
        /// </summary>
        public float Side;
        /// <summary>
        /// Height above the standing spot, not above the focus.
        /// </summary>
        public float Height;

        public CamRig(float back, float side, float height)
        {
            Back = back;
            Side = side;
            Height = height;
        }
    }

    /// <summary>
    /// The camera for a cooking minigame.
    ///
    /// The player is walked to a free spot in front of the station, their hand
    /// items and the HUD are hidden, and the game camera is blended onto one rig
    /// that moves between a sitting and a standing pose, clamped clear of the
    /// world between the camera and the food.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class WorldView : MonoBehaviour
    {
        private Player _player;
        private Vector3 _standSpot;
        private Vector3 _axis;
        private Vector3 _side;
        private Vector3 _look;
        /// Where the player is walked from. They walk, the camera blends.
        private Vector3 _moveFrom;
        private float _moveT = -1f;
        private const float BlendTime = 0.6f;
        private const float Follow = 4f;
        private CamRig _sit;
        private CamRig _stand;
        private bool _placed;
        private bool _active;
        private bool _released;
        private float _blend;
        private Vector3 _camPos;
        private Transform[] _ignore;

        private Quaternion _camRot;
        /// <summary>
        /// Whether the camera got clear of the world when it was placed.
        /// </summary>
        public bool Framed { get; private set; }

        /// <summary>
        /// False once released, even while the camera is still fading back.
        /// </summary>
        public bool IsPlaced { get { return _placed && !_released; } }

        private int _anim;
        private bool _handsHidden;

        /// <summary>
        /// The HUD is hidden over the minigame and shown again when it's done.
        /// </summary>
        private bool _hudTouched;
        private bool _hudWasHidden;
        public WorldView() { }

        private float _handCheck;
        private const float HandCheckEvery = 0.15f;

        public static WorldView Create(Player player)
        {
            if (player == null)
                return null;

            GameObject go = new GameObject("CookingQTE_WorldView");
            WorldView view = go.AddComponent<WorldView>();
            view._player = player;
            view.HideHands();
            return view;
        }

        private void HideHands()
        {
            if (_player == null)
                return;

            PlayerAnim.Call(_player, "HideHandItems");
            _handsHidden = true;
        }

        /// If something shows the hand items again, keep taking them down,
        /// checked every <see cref="HandCheckEvery"/> seconds.
        private void KeepHandsHidden()
        {
            // Only runs after the hands were hidden, and stops once Restore clears the flag.
            if (!_handsHidden)
                return;
            _handCheck -= Time.deltaTime;
            if (_handCheck > 0f)
                return;
            _handCheck = HandCheckEvery;
            // Errors while reading hand items are swallowed, so the per-frame check can't break
            // Update.
            try
            {
                if (_player.GetRightItem() != null || _player.GetLeftItem() != null)
                    PlayerAnim.Call(_player, "HideHandItems");
            }
            catch { }
        }

        /// The world layers that can block a standing spot or the view.
        private static readonly string[] BlockLayers =
        {
            "Default", "static_solid", "Default_small",
            "piece", "terrain", "vehicle"
        };
        private static int BlockMask => LayerMask.GetMask(BlockLayers);

        /// <summary>
        /// Place the camera on focus, with the player standing
        /// <paramref name="standDistance"/> away from it.
        ///
        /// <paramref name="look"/> is where the camera points – the food, not the place
        /// it sits on.
        /// </summary>
        public void Place(Vector3 focus, float standDistance, Vector3 look, CamRig sit, CamRig stand,
                          params Component[] ignore)
        {
            PlaceAt(focus, standDistance, look, sit, stand, null, 0, ignore);
        }

        /// <summary>
        /// Where, exactly. Decided once.
        ///
        /// <paramref name="axis"/> is the direction from the station towards
        /// the standing spot; without it, the direction to the player is used.
        /// </summary>
        public void PlaceAt(Vector3 focus, float standDistance, Vector3 look,
                            CamRig sit, CamRig stand, Vector3? axis, int shoulder,
                            params Component[] ignore)
        {
            List<Transform> scene = new List<Transform>();
            foreach (Component scenery in ignore)
                if (scenery != null)
                    scene.Add(scenery.transform);
            _ignore = scene.ToArray();

            // With no axis given, the direction runs from the focus to the player, flattened to
            // the ground.
            Vector3 d = axis ?? (_player.transform.position - focus);
            d.y = 0f;
            // If the player stands almost on the focus, the axis falls back to behind the player.
            if (d.sqrMagnitude < 0.01f)
                d = -_player.transform.forward;
            _axis = d.normalized;

            // stand standDistance away along the axis, stepping further out when
            // the spot is blocked; too far a walk is skipped, and if there is
            // nowhere to stand the player stays where they are.
            _moveFrom = _player.transform.position;
            _moveT = -1f;
            _standSpot = _moveFrom;
            for (int i = 0; i < StandTries; i++)
            {
                // Each try steps StandStep further out. Example: a standDistance of 1 tries 1.0,
                // 1.15, 1.3, 1.45 and 1.6.
                Vector3 spot = focus + _axis * (standDistance + i * StandStep);
                spot.y = _moveFrom.y;
                // A spot beyond MaxMove is skipped rather than ending the search, so later tries
                // are still checked.
                if (Vector3.Distance(_moveFrom, spot) > MaxMove)
                    continue;
                if (CanStand(spot))
                {
                    _standSpot = spot;
                    _moveT = 0f;
                    break;
                }
            }
            if (_moveT < 0f)
                Log.Info("[ChefsKiss] Oyuncunun duracağı yer dolu, olduğu yerde kalıyor");

            // which shoulder the camera sits over: given, or the side the
            // game camera is already on.
            _side = Vector3.Cross(Vector3.up, _axis);
            // A positive shoulder flips the side, a negative one keeps the cross product, and zero
            // follows the game camera's current side.
            if (shoulder > 0)
                _side = -_side;
            else if (shoulder == 0)
            {
                GameCamera cam = GameCamera.instance;
                if (cam != null && Vector3.Dot(_side, cam.transform.position - _standSpot) < 0f)
                    _side = -_side;
            }
            _look = look;
            _sit = sit;
            _stand = stand;

            _placed = true;
            _active = true;
            // A zero time step snaps the pose, so Framed reflects the real starting clearance.
            UpdateTarget(0f, out float clear);
            Framed = clear >= MinClear;

            HideHud(true);
            if (!_handsHidden)
            {
                PlayerAnim.Call(_player, "HideHandItems");
                _handsHidden = true;
            }
            Face();
        }

        public Vector3 StandSpot { get { return _standSpot; } }
        public Vector3 Axis { get { return _axis; } }

        /// <summary>
        /// Set the crafting animation; it is re-applied every frame while
        /// non-zero, until the view is released.
        /// </summary>
        public void SetAnimation(int value)
        {
            _anim = value;
            if (!_released)
                PlayerAnim.SetCrafting(_player, value);
        }

        public void Release()
        {
            if (_released)
                return;
            _released = true;
            // Clearing _active makes LateUpdate fade _blend back to 0 before the object is
            // destroyed.
            _active = false;
            Restore();
            // if it's barely been placed there is nothing to fade out back to
            if (_blend <= 0f)
                Destroy(gameObject);
        }

        private void Restore()
        {
            if (_player != null)
            {
                // The crafting animation is cleared before the hand items are shown again.
                PlayerAnim.SetCrafting(_player, 0);
                if (_handsHidden)
                    PlayerAnim.Call(_player, "ShowHandItems");
            }
            _handsHidden = false;
            HideHud(false);
        }

        /// Whether a player fits at feet, ignoring the given scenery.
        private bool CanStand(Vector3 feet)
        {
            // The capsule starts 0.6 above the feet, so the ground itself is not hit; only things
            // at body height block the spot.
            Collider[] hit = Physics.OverlapCapsule(feet + Vector3.up * 0.6f,
                feet + Vector3.up * 1.6f, 0.25f, BlockMask,
                QueryTriggerInteraction.Ignore);
            foreach (Collider c in hit)
            {
                if (c == null)
                    continue;
                bool scenery = false;
                foreach (Transform t in _ignore)
                    if (t != null && c.transform.IsChildOf(t))
                    {
                        scenery = true;
                        break;
                    }
                if (!scenery)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Turn the player towards the food.
        /// </summary>
        private void Face()
        {
            Vector3 to = _look - _player.transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.001f)
                PlayerAnim.Face(_player, to.normalized);
        }

        private void HideHud(bool hidden)
        {
            if (Hud.instance == null)
                return;

            Traverse t = Traverse.Create(Hud.instance).Field("m_userHidden");
            if (!t.FieldExists())
                return;

            if (hidden)
            {
                if (_hudTouched)
                    return;
                // The HUD state is captured only once, so hiding twice can't record "hidden" as
                // the state to restore.
                _hudWasHidden = t.GetValue<bool>();
                _hudTouched = true;
                t.SetValue(true);
            }
            else if (_hudTouched)
            {
                // Put back what the user had, rather than forcing the HUD on.
                t.SetValue(_hudWasHidden);
                _hudTouched = false;
            }
        }

        /// How far the camera is pulled from the rig towards the food (0..1).
        public float Zoom;

        /// Blend between the sitting (0) and standing (1) rig.
        private float _pose = -1f;

        private void UpdateTarget(float dt, out float clear)
        {
            float head = StandHeadHeight;
            // If the head point can't be read, the standing pose is assumed.
            try { head = _player.GetHeadPoint().y - _standSpot.y; } catch {}
            // 0 when the head is at sitting height, 1 when standing, clamped. Example: a head 1.3
            // above the spot gives a pose of 0.5.
            float want = Mathf.InverseLerp(SitHeadHeight, StandHeadHeight, head);
            // The first call, or a call with no time step, snaps straight to the wanted pose;
            // after that it follows at a rate set by Follow.
            _pose = _pose < 0f || dt <= 0f ? want
                : Mathf.Lerp(_pose, want, Mathf.Clamp01(dt * Follow));

            float back = Mathf.Lerp(_sit.Back, _stand.Back, _pose);
            float side = Mathf.Lerp(_sit.Side, _stand.Side, _pose);
            float height = Mathf.Lerp(_sit.Height, _stand.Height, _pose);

            Vector3 pos = _standSpot + _axis * back + _side * side;
            pos.y = _standSpot.y + height;
            pos = Vector3.Lerp(pos, _look, Mathf.Clamp01(Zoom));

            Vector3 to = pos - _look;
            float far = to.magnitude;
            clear = far;
            if (far > 0.01f)
            {
                to /= far;
                // The cast starts 0.35 out from the food, so colliders within that distance of it
                // don't count as blocking. Views closer than that are never clamped.
                if (far > 0.35f &&
                    Physics.SphereCast(_look + to * 0.35f, ClearRadius, to,
                                       out RaycastHit hit, far - 0.35f, BlockMask,
                                       QueryTriggerInteraction.Ignore))
                {
                    // Pull the camera back in front of the hit, less a margin. Example: a hit at
                    // 1.0 along the cast gives 0.35 + 1.0 - 0.12 = 1.23 from the food.
                    clear = Mathf.Max(0f, 0.35f + hit.distance - ClearMargin);
                    pos = _look + to * clear;
                }
            }

            _camPos = pos;
            _camRot = Quaternion.LookRotation(_look - _camPos, Vector3.up);
        }

        private const float SitHeadHeight = 1f;
        private const float StandHeadHeight = 1.6f;
        private const float ClearRadius = 0.12f;
        private const float ClearMargin = 0.12f;
        private const float MinClear = 0.8f;
        private const float MoveTime = 0.4f;
        private const float MaxMove = 3f;
        private const float StandStep = 0.15f;
        private const int StandTries = 5;

        private void Update()
        {
            if (_released || !_placed || _player == null)
                return;

            // the player walks to the standing spot
            if (_moveT >= 0f && _moveT < 1f)
            {
                // MoveTime sets the walk length; SmoothStep eases the start and the end.
                _moveT = Mathf.Min(1f, _moveT + Time.deltaTime / MoveTime);
                PlayerAnim.MoveTo(_player, Vector3.Lerp(_moveFrom, _standSpot, Mathf.SmoothStep(0f, 1f, _moveT)));
                Face();
            }
            // Re-applied every frame, so anything else resetting the animation is overridden while
            // the view is live.
            if (_anim != 0)
                PlayerAnim.SetCrafting(_player, _anim);
            Face();
            KeepHandsHidden();
        }

        private void LateUpdate()
        {
            // Release as soon as the player is gone, so the camera and HUD are handed back.
            if (!_released && _placed && PlayerAnim.Gone(_player))
                Release();
            // A full fade in or out takes BlendTime seconds.
            _blend = Mathf.MoveTowards(_blend, _active ? 1f : 0f, Time.deltaTime / BlendTime);

            if (_active && _player != null)
            {
                // While walking, Update already faces the player each step.
                if (_moveT < 0f || _moveT >= 1f) Face();
                UpdateTarget(Time.deltaTime, out _);
            }

            GameCamera cam = GameCamera.instance;
            if (cam != null && _blend > 0f && _placed)
            {
                float s = Mathf.SmoothStep(0f, 1f, _blend);
                Transform t = cam.transform;
                // This overwrites whatever the game camera set this frame; the execution order of
                // 10000 makes this LateUpdate run late, so the blend is applied on top. Lerping
                // from the camera's current pose by a smoothed factor eases in and out, and at a
                // blend of 1 the camera sits exactly on the rig.
                t.SetPositionAndRotation(
                    Vector3.Lerp(t.position, _camPos, s),
                    Quaternion.Slerp(t.rotation, _camRot, s));
            }

            // Destroy only after the fade back to the game camera has finished.
            if (_released && _blend <= 0f)
                Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // If the object is destroyed without Release, the animation, hand items and HUD are
            // still restored. The flag stops Restore from running twice.
            if (!_released)
            {
                _released = true;
                Restore();
            }
        }
    }
}
