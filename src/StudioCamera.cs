using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE;

    /// <summary>
    /// Studio camera that blends between shots and renders the studio lit by its own lights; world fog is
    /// turned off for its render and the world sun is either disabled or turned relative to
    /// <see cref="LightReference"/>. Set <see cref="UseViewport"/> to draw the camera straight into the screen
    /// rectangle of <see cref="Area"/>.
    /// </summary>
    public class StudioCamera : MonoBehaviour
    {
        public RectTransform Area;
        public GameObject Root;
        public RenderTexture Texture;
        public RawImage Raw;

        /// <summary>Backdrop plane placed behind the subjects on every shot update; its alpha follows the world light. Set by the owner.</summary>
        public SpriteRenderer Backdrop;
        /// <summary>
        /// Every instance registers on Awake and unregisters on OnDestroy; VisibleArea also drops
        /// destroyed entries it finds.
        /// </summary>
        private static readonly List<StudioCamera> _all = new();

        /// <summary>
        /// Refresh maps the world corners of Area to a normalized viewport rect, so Area must be in
        /// a screen-space overlay canvas (null camera).
        /// </summary>
        public bool UseViewport; // camera renders straight into the screen rectangle of Area
        public bool Framed; // boost the gray backstop so the framed photo has a subtle backdrop

        /// <summary>Frame object shown and hidden together with the render. Set by the owner.</summary>
        public GameObject Frame;

        /// <summary>False hides the render: no rendering, no frame, no raw image.</summary>
        public bool Visible;

        public StudioShot Target => _target;
        public bool HasShot => _hasShot;

        private Camera _cam;
        private StudioShot _from;
        private StudioShot _target;
        private StudioShot _current;
        private bool _hasShot;
        /// <summary>
        /// Blend duration in unscaled seconds; 0 means the camera sits on the target with no blend.
        /// </summary>
        private float _blendTime;
        private float _blendT;
        // OnPreCull/OnPostRender modifications stashed between the two calls.
        private bool _fog;
        private Light _sun;
        private bool _sunEnabled;
        public ReflectionProbe EnvWorldProbe;
        public ReflectionProbe EnvStudioProbe;
        public Quaternion LightReference = Quaternion.identity;
        private Quaternion _sunRot;
        private bool _sunRotated;
        private readonly Vector3[] _corners = new Vector3[4];

        public void SetTarget(StudioShot shot, float blendTime)
        {
            // The first shot, or a zero or negative blend time, snaps: from, current and target
            // become the same shot.
            if (!_hasShot || blendTime <= 0f)
            {
                _from = shot;
                _current = shot;
                _blendTime = 0f;
                _blendT = 0f;
                _hasShot = true;
            }
            else
            {
                // _current holds the last blended pose, so a retarget mid-blend starts from what
                // is on screen.
                _from = _current; // interrupting a blend continues from where it is, no snap
                _blendTime = blendTime;
                _blendT = 0f;
            }
            _target = shot;
            ApplyShot();
        }

        // LateUpdate: after the game camera settled this frame, so the viewport tracks a moving/scaling frame
        // with no lag
        private void LateUpdate()
        {
            if (Area == null)
            {
                Cleanup(); // area gone: free the texture and the studio
                return;
            }
            Refresh();
            if (_cam == null || !_cam.enabled)
            {
                return;
            }
            if (_blendT < _blendTime)
            {
                // Unscaled time keeps blends running while the game is paused or time-scaled.
                _blendT = Mathf.Min(_blendTime, _blendT + Time.unscaledDeltaTime);
            }
            ApplyShot();
        }

        public void Refresh()
        {
            if (_cam == null)
            {
                _cam = GetComponent<Camera>();
            }
            if (_cam == null || Area == null)
            {
                return;
            }
            // Camera, frame and raw image are all switched by this one flag, so they never show
            // out of step.
            bool on = Visible && Area.gameObject.activeInHierarchy;
            _cam.enabled = on;
            if (Frame != null && Frame.activeSelf != on)
            {
                Frame.SetActive(on);
            }
            if (Raw != null)
            {
                Raw.enabled = on;
            }
            if (!on || !UseViewport)
            {
                return;
            }
            Area.GetWorldCorners(_corners);
            Vector2 lo = RectTransformUtility.WorldToScreenPoint(null, _corners[0]); // bottom-left
            Vector2 hi = RectTransformUtility.WorldToScreenPoint(null, _corners[2]); // top-right
            // Guards against a zero screen size dividing to infinity while a window is minimized.
            float w = Mathf.Max(1f, Screen.width);
            float h = Mathf.Max(1f, Screen.height);
            // Example: a 400x300 area at (100,50) on 1920x1080 gives rect (0.052, 0.046, 0.208,
            // 0.278).
            _cam.rect = new Rect(lo.x / w, lo.y / h, (hi.x - lo.x) / w, (hi.y - lo.y) / h);
            // Aspect must be recomputed after the rect changes, or the picture stretches to the
            // old ratio.
            _cam.ResetAspect();
        }

        private void ApplyShot()
        {
            if (!_hasShot)
            {
                return;
            }
            if (_cam == null)
            {
                _cam = GetComponent<Camera>();
            }
            // SmoothStep eases in and out; with no blend time t is 1 so the target is used
            // directly.
            float t = _blendTime > 0f ? Mathf.SmoothStep(0f, 1f, _blendT / _blendTime) : 1f;
            _current = new StudioShot
            {
                Position = Vector3.Lerp(_from.Position, _target.Position, t),
                Rotation = Quaternion.Slerp(_from.Rotation, _target.Rotation, t),
                Fov = Mathf.Lerp(_from.Fov, _target.Fov, t),
                BackdropDistance = Mathf.Lerp(_from.BackdropDistance, _target.BackdropDistance, t)
            };
            transform.SetPositionAndRotation(_current.Position, _current.Rotation);
            if (_cam != null)
            {
                _cam.fieldOfView = _current.Fov;
            }
            if (Backdrop != null)
            {
                // Clamped to half a unit so a zero or negative distance still leaves a plane in
                // front of the camera.
                float dist = Mathf.Max(0.5f, _current.BackdropDistance);
                // full visible height at that distance; scaled by the aspect for the width, so the one
                // plane covers the whole rendered area (subjects must stay in front of it)
                float height = 2f * dist * Mathf.Tan(_current.Fov * 0.5f * Mathf.Deg2Rad);
                Transform bt = Backdrop.transform;
                bt.SetPositionAndRotation(_current.Position + _current.Rotation * (Vector3.forward * dist), _current.Rotation);
                float aspect = _cam != null ? Mathf.Max(0.1f, _cam.aspect) : 1f;
                // The extra 2% hides the plane's edges at the frame border.
                bt.localScale = new Vector3(height * aspect * 1.02f, height * 1.02f, 1f);
            }
        }

        private void Cleanup()
        {
            if (_cam != null)
            {
                // Detach first so the camera never renders into a released texture.
                _cam.targetTexture = null;
            }
            if (Texture != null)
            {
                Texture.Release();
                Object.Destroy(Texture);
                Texture = null;
            }
            if (Root != null)
            {
                Object.Destroy(Root);
            }
        }

        // render settings are changed only for this camera's render and restored in OnPostRender
        private void OnPreCull()
        {
            // Copied once only, while the studio probe has no baked texture of its own.
            if (EnvStudioProbe != null && EnvStudioProbe.customBakedTexture == null && EnvWorldProbe != null && EnvWorldProbe.realtimeTexture != null)
            {
                EnvStudioProbe.customBakedTexture = EnvWorldProbe.realtimeTexture; // world reflections for the studio probe
            }
            // Saved so OnPostRender can restore the world state exactly, including a sun that was
            // already off.
            _fog = RenderSettings.fog;
            _sun = RenderSettings.sun;
            _sunEnabled = _sun != null && _sun.enabled;
            RenderSettings.fog = false; // no world fog in the studio
            if (_sun != null && !Studio.UseWorldLight)
            {
                _sun.enabled = false; // studio-lit only
            }
            _sunRotated = false;
            if (_sun != null && Studio.UseWorldLight && LightReference != Quaternion.identity)
            {
                _sunRot = _sun.transform.rotation;
                // Turns the sun into the studio's frame, so the world light hits the subjects from
                // the same relative side.
                _sun.transform.rotation = Quaternion.Inverse(LightReference) * _sunRot;
                _sunRotated = true;
            }
            if (Backdrop != null)
            {
                float wg = RenderSettings.ambientLight.grayscale;
                if (_sun != null && _sun.enabled)
                {
                    wg = Mathf.Max(wg, _sun.intensity * 0.35f); // rough skylight estimate, no exposure scaling
                }
                // Example: ambient gray 0.2 and sun intensity 1 give max(0.2,0.35)*2.2 = 0.77.
                float day = Mathf.Clamp01(wg * 2.2f);
                Color bc = Backdrop.color;
                // Framed uses a stronger base alpha and fades less in daylight, so the photo keeps
                // a backdrop.
                bc.a = Framed ? 0.62f * Mathf.Lerp(1f, 0.7f, day) : 0.45f * Mathf.Lerp(1f, 0.35f, day); // dark at night, fades out in the day
                Backdrop.color = bc;
            }
            // Must come after the sun is read, since AdaptFillToWorld uses _sun.
            SetStudioLights(true);
        }

        private void OnPostRender()
        {
            SetStudioLights(false);
            RenderSettings.fog = _fog;
            if (_sun != null)
            {
                _sun.enabled = _sunEnabled;
                if (_sunRotated)
                {
                    _sun.transform.rotation = _sunRot;
                }
            }
            _sunRotated = false;
        }

        // reused list, so collecting the lights doesn't allocate each frame
        private readonly List<Light> _lights = new List<Light>();
        // per world-lit light: original intensity/color, to tint the studio fill by daylight without accumulating
        private readonly Dictionary<Light, float> _baseIntensity = new Dictionary<Light, float>();
        private readonly Dictionary<Light, Color> _baseColor = new Dictionary<Light, Color>();

        /// <summary>
        /// Enables the studio's active lights for this camera's render and disables them again afterwards.
        /// </summary>
        private void SetStudioLights(bool on)
        {
            if (Root == null)
            {
                return;
            }
            if (on)
            {
                // Includes inactive children; the loop below still only switches lights whose
                // object is active.
                Root.GetComponentsInChildren(true, _lights);
                AdaptFillToWorld();
            }
            foreach (Light light in _lights)
            {
                if (light != null && light.gameObject.activeInHierarchy)
                {
                    light.enabled = on;
                }
            }
            if (!on)
            {
                _lights.Clear(); // don't hold light references between renders
            }
        }

        /// <summary>
        /// With world light in use, scales the studio lights by the world's daylight (never below 0.15) and tints
        /// them toward the ambient hue as it gets darker; <see cref="NightFillFactor"/> scales them further at night.
        /// </summary>
        private void AdaptFillToWorld()
        {
            if (!Studio.UseWorldLight)
            {
                return;
            }
            Color ambient = RenderSettings.ambientLight;
            float worldGray = ambient.grayscale;
            if (_sun != null && _sun.enabled)
            {
                worldGray = Mathf.Max(worldGray, _sun.intensity * 0.35f);
            }
            float day = Mathf.Clamp(worldGray * 2.2f, 0.15f, 1f);
            // Floor stops a black ambient from dividing by zero.
            float ambientMax = Mathf.Max(0.001f, Mathf.Max(ambient.r, Mathf.Max(ambient.g, ambient.b)));
            // Normalized so the brightest channel is 1: only the hue is used, brightness comes
            // from intensity.
            Color worldHue = new Color(ambient.r / ambientMax, ambient.g / ambientMax, ambient.b / ambientMax, 1f);
            float nightMix = 1f - day;
            foreach (Light light in _lights)
            {
                if (light == null || light.gameObject.name != "StudioLight") // only the studio lights, not other children's lights
                {
                    continue;
                }
                // The first value seen is kept as the base, so repeated scaling never compounds
                // frame to frame.
                if (!_baseIntensity.ContainsKey(light))
                {
                    _baseIntensity[light] = light.intensity;
                    _baseColor[light] = light.color;
                }
                // 0 at full day, 1 at the 0.15 floor; NightFillFactor blends in only as it gets
                // darker.
                float night = 1f - Mathf.InverseLerp(0.15f, 1f, day);
                // Example: base 2, day 0.5, factor 1 gives 1.0.
                light.intensity = _baseIntensity[light] * day * Mathf.Lerp(1f, NightFillFactor, night);
                // At most 60% toward the world hue, reached at the darkest light.
                light.color = Color.Lerp(_baseColor[light], worldHue, nightMix * 0.6f);
            }
        }

        public float NightFillFactor = 1f; // studio light intensity factor at deep night, 1 leaves it unchanged

        private void Awake() => _all.Add(this);

        private void OnDestroy() => _all.Remove(this);

        /// <summary>The area of the visible render, null when nothing shows.</summary>
        public static RectTransform VisibleArea()
        {
            // Walks backwards so removing dead entries keeps indices valid, and later-created
            // cameras win.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                StudioCamera cam = _all[i];
                if (cam == null)
                {
                    _all.RemoveAt(i);
                    continue;
                }
                if (cam.Visible && cam.Area != null && cam.Area.gameObject.activeInHierarchy)
                {
                    return cam.Area;
                }
            }
            return null;
        }

        // keep the studio lights off while the camera is disabled
        private void OnDisable()
        {
            if (Root == null)
            {
                return;
            }
            // Also covers a disable between OnPreCull and OnPostRender, which would leave lights
            // on.
            foreach (Light light in Root.GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    light.enabled = false;
                }
            }
        }
    }
