/*
 * Builds a small 3D scene, the studio, on its own layer under a root placed at a far-off world
 * position, and shows it in a UI rect. The dedicated camera either renders into a square render
 * texture shown by a RawImage, or draws straight onto the screen over the game image with a
 * backdrop sprite behind the props. Props come from cloned prefabs that Strip removes behaviours,
 * network views and physics from, or from existing objects that are adopted; both are moved onto
 * the studio layer and registered in one list. Callers pick a camera pose through SetShot, which
 * the StudioCamera helper blends toward. WorldToUI, ViewportRay and the mask captures all use that
 * target shot rather than the blended pose. Create is the entry point, and Dispose tears
 * everything down, including the world-space reflection probe that is not under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Logger = Jotunn.Logger;

namespace CookingQTE
{
    public class Studio
    {
        /// <summary>
        /// Every studio object, the camera and mask culling masks, and the studio lights use 1
        /// &lt;&lt; Layer, so changing it moves the whole studio at once; CaptureEnvironment
        /// removes this bit so the world capture leaves studio objects out.
        /// </summary>
        public const int Layer = 3;
        public const float DefaultFov = 30f;

        /// <summary>
        /// Position given to the root in Build; ToLocal subtracts the root position, so prop
        /// positions passed to AddPrefab are relative to this point.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(10000f, 10000f, 10000f);
        public static readonly bool UseWorldLight = true;
        /// <summary>
        /// Write-only. It does something only when CopyPostProcessing returned a profile copy,
        /// which happens on its first branch only; it then toggles that copy's bloom model through
        /// reflection.
        /// </summary>
        public bool Bloom
        {
            set
            {
                if (_ppProfile != null) SetModelEnabled(_ppProfile, "bloom", value);
            }
        }
        /// <summary>
        /// With this false, Build skips all three AddLight calls.
        /// </summary>
        private static readonly bool UseFillLights = false;
        private static readonly Color FrameColor = new Color(0.62f, 0.47f, 0.26f, 0.95f);
        private static readonly Color FrameShadow = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color BackdropColor = new Color(0.10f, 0.08f, 0.06f, 1f);
        private static readonly Color TextureBackground = new Color(0.15f, 0.12f, 0.09f, 1f);
        /// <summary>
        /// Side of the square render texture in Texture mode; Build forces the camera aspect to 1
        /// to match it.
        /// </summary>
        private const int TextureSize = 768;
        /// <summary>
        /// Intensity of the key light; the two fill lights in Build use 35% of it.
        /// </summary>
        private const float LightBrightness = 0.35f;

        public const float NightFillMin = 0.15f;
        internal const float BackdropAlpha = 0.45f;
        internal const float BackdropDayFactor = 0.35f;
        internal const float FramedBackdropAlpha = 0.62f;
        internal const float FramedDayFactor = 0.7f;

        public const float GlowSizeLight = 0.5f;
        public const float GlowAlphaLight = 0.5f;
        public const float GlowNightBelow = 0.6f;

        /// <summary>
        /// Static lazy cache shared by every Studio instance; built on first use by
        /// FramedBackdropSprite.
        /// </summary>
        private static Sprite _framedBackdropSprite;

        /// <summary>
        /// Props registered by AddPrefab and AddObject; RemoveProp takes one out and Dispose clears
        /// the list.
        /// </summary>
        private readonly List<StudioProp> _props = new List<StudioProp>();

        private GameObject _root;
        private Camera _camera;
        private StudioCamera _helper;
        private RectTransform _area;
        private RenderTexture _texture;
        /// <summary>
        /// Copy of the main camera's profile made by CopyPostProcessing, or null; only Bloom reads
        /// it.
        /// </summary>
        private ScriptableObject _ppProfile;
        private const float EnvProbeHeight = 1.5f;
        private const int EnvProbeResolution = 128;
        private const float EnvProbeFar = 80f;
        /// <summary>
        /// Set only when CaptureEnvironment fails; ApplyProbeAnchor hands it to the studio
        /// renderers as their probe anchor.
        /// </summary>
        private Transform _probeAnchor;
        /// <summary>
        /// World-space proxy probe object, not parented to _root. A non-null value marks a
        /// successful capture and stops CaptureEnvironment from running again; Dispose destroys it
        /// on its own because destroying the root does not reach it.
        /// </summary>
        private GameObject _envProbeGO;

        public RectTransform Area { get { return _area; } }

        public Transform Root
        {
            // Null before Build and after Dispose.
            get { return _root != null ? _root.transform : null; }
        }

        public bool Visible
        {
            // False whenever the helper is missing, such as after Dispose or a failed Build.
            get { return _helper != null && _helper.Visible; }
        }

        /// <summary>
        /// Returns null for mode Off, and also when Build throws; in that case Dispose tears down
        /// whatever Build had already created, so a caller never receives a half-built studio.
        /// </summary>
        public static Studio Create(Transform uiParent, Studio3DMode mode)
        {
            if (mode == Studio3DMode.Off) return null;
            Studio studio = new Studio();
            try
            {
                studio.Build(uiParent, mode);
                return studio;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ChefsKiss] 3D stüdyo kurulamadı: " + ex);
                studio.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Order matters: the root must exist before the lights, camera and backdrop are parented
        /// to it, and the helper is wired last so it receives every part. It then starts hidden and
        /// is refreshed once.
        /// </summary>
        private void Build(Transform uiParent, Studio3DMode mode)
        {
            _root = new GameObject("CookingQTE_Studio");
            _root.transform.position = Origin;
            _root.layer = Layer;

            // Fill lights are created disabled; AddLight sets enabled to false.
            if (UseFillLights)
            {
                // The yaw is 30°.
                AddLight(Quaternion.Euler(35f, 30f, 0f), new Color(1f, 0.86f, 0.7f), LightBrightness);
                AddLight(Quaternion.Euler(20f, -35f, 0f), new Color(0.8f, 0.75f, 0.7f), LightBrightness * 0.35f);
                AddLight(Quaternion.Euler(15f, -150f, 0f), new Color(0.6f, 0.55f, 0.55f), LightBrightness * 0.35f);
            }

            // First sibling means it renders beneath the other children of uiParent. The 340x340
            // size stays in place until SetArea is called.
            GameObject areaGo = new GameObject("Studio3DArea", typeof(RectTransform));
            areaGo.transform.SetParent(uiParent, false);
            areaGo.transform.SetAsFirstSibling();
            _area = (RectTransform)areaGo.transform;
            _area.sizeDelta = new Vector2(340f, 340f);

            GameObject camGo = new GameObject("StudioCamera");
            camGo.transform.SetParent(_root.transform, false);
            _camera = camGo.AddComponent<Camera>();
            // The studio camera sees only the studio layer, so world geometry near Origin never
            // appears in it.
            _camera.cullingMask = 1 << Layer;
            _camera.fieldOfView = DefaultFov;
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 60f;
            _camera.renderingPath = RenderingPath.DeferredShading;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;
            _camera.depthTextureMode = DepthTextureMode.Depth;

            // A null config entry counts as on, so post-processing is copied unless the option is
            // explicitly off.
            if (Plugin.GameColors == null || Plugin.GameColors.Value)
            {
                _ppProfile = CopyPostProcessing(camGo);
            }

            SpriteRenderer backdropRenderer = null;
            RawImage raw = null;

            // Texture mode renders offscreen into a 768x768 texture with 4x MSAA over a solid
            // background. A depth of -50 makes it render before cameras with a higher depth.
            if (mode == Studio3DMode.Texture)
            {
                _texture = new RenderTexture(TextureSize, TextureSize, 24, RenderTextureFormat.ARGB32);
                _texture.antiAliasing = 4;
                _texture.Create();
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = TextureBackground;
                _camera.targetTexture = _texture;
                _camera.aspect = 1f;
                _camera.depth = -50f;

                raw = areaGo.AddComponent<RawImage>();
                raw.texture = _texture;
                raw.raycastTarget = false;
                UIFactory.AddOutline(areaGo, UIFactory.BorderColor);
            }
            else
            {
                // Screen mode clears only depth, so the props draw over the game image that is
                // already rendered. A depth one above the main camera makes it render after it: a
                // main depth of -1 gives 0, and no main camera gives 1.
                _camera.clearFlags = CameraClearFlags.Depth;
                _camera.depth = (Camera.main != null ? Camera.main.depth : 0f) + 1f;

                GameObject backdropGo = new GameObject("Backdrop");
                backdropGo.transform.SetParent(_root.transform, false);
                backdropGo.layer = Layer;
                backdropRenderer = backdropGo.AddComponent<SpriteRenderer>();
                // As in the framed check below, a null config entry counts as on.
                bool frameOn = Plugin.StudioFrame == null || Plugin.StudioFrame.Value;
                backdropRenderer.sprite = frameOn ? FramedBackdropSprite : BackdropSprite;
                // The sprite pixels are white with alpha only, so this color supplies the hue and
                // multiplies the sprite alpha by 0.45.
                backdropRenderer.color = new Color(BackdropColor.r, BackdropColor.g, BackdropColor.b, BackdropAlpha);
                // SpriteMaterial is null when the shader cannot be found; the renderer then keeps
                // its default material.
                if (SpriteMaterial != null)
                {
                    backdropRenderer.sharedMaterial = SpriteMaterial;
                }
                backdropRenderer.enabled = true;
            }

            _helper = camGo.AddComponent<StudioCamera>();
            _helper.Area = _area;
            _helper.Root = _root;
            _helper.Texture = _texture;
            _helper.Raw = raw;
            _helper.Backdrop = backdropRenderer;
            // Only Screen mode places the camera through a viewport; Texture mode leaves it false
            // and uses the RawImage instead.
            _helper.UseViewport = (mode == Studio3DMode.Screen);

            // The UI frame is built only in Screen mode, and only when the frame option is on or
            // unset.
            if (mode == Studio3DMode.Screen)
            {
                if (Plugin.StudioFrame == null || Plugin.StudioFrame.Value)
                {
                    _helper.Framed = true;
                    _helper.Frame = BuildFrame(_area);
                }
            }

            _helper.Visible = false;
            _helper.Refresh();
        }

        /// <summary>
        /// Does nothing before Build or after Dispose, because both leave _helper null.
        /// </summary>
        public void Show()
        {
            if (_helper == null) return;
            _helper.Visible = true;
            _helper.Refresh();
        }

        public void Hide()
        {
            if (_helper == null) return;
            _helper.Visible = false;
            _helper.Refresh();
        }

        /// <summary>
        /// Moves and resizes the on-screen rect, then refreshes the helper; after Dispose _area is
        /// null, so the call returns early.
        /// </summary>
        public void SetArea(Vector2 size, Vector2 pos)
        {
            if (_area == null) return;
            _area.sizeDelta = size;
            _area.anchoredPosition = pos;
            _helper.Refresh();
        }

        /// <summary>
        /// Hands the shot to the helper to blend toward over blendTime; WorldToUI and the captures
        /// use this target right away, even mid-blend.
        /// </summary>
        public void SetShot(StudioShot shot, float blendTime)
        {
            if (_helper != null) _helper.SetTarget(shot, blendTime);
        }

        /// <summary>
        /// Fits the frame bounds into the fixed 30° vertical FOV. The larger of the half-height and
        /// the half-width/depth is divided by tan(15°) ≈ 0.268, and the horizontal half-extent is
        /// added, since the distance is measured from the center. For extents (0.5, 0.3, 0.4) and
        /// padding 1.2: horizontal is 0.5, 0.5 / 0.268 ≈ 1.87, plus 0.5 gives 2.37, and times 1.2
        /// gives ≈ 2.84.
        /// </summary>
        public static StudioShot ShotSide(Bounds frame, float pitch, float yaw, float padding)
        {
            Vector3 center = frame.center;
            Vector3 extents = frame.extents;
            float fovRad = DefaultFov * 0.5f * Mathf.Deg2Rad;
            float horizontal = Mathf.Max(extents.x, extents.z);
            float distance = (Mathf.Max(extents.y, horizontal) / Mathf.Tan(fovRad) + horizontal) * padding;

            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            // The camera backs away from the center against the pitch/yaw forward direction, in
            // the same space as frame.
            Vector3 position = center - rotation * Vector3.forward * distance;

            StudioShot shot = new StudioShot();
            shot.Position = position;
            shot.Rotation = rotation;
            shot.Fov = DefaultFov;
            // Places the backdrop beyond the far side of the object plus 0.5: 2.84 + 0.5 + 0.5 =
            // 3.84 in the example above.
            shot.BackdropDistance = distance + horizontal + 0.5f;
            return shot;
        }

        /// <summary>
        /// Returns the anchoredPosition, in the area's parent space, where a world point lands
        /// under the target shot. Returns zero when there is no shot.
        /// </summary>
        public Vector2 WorldToUI(Vector3 world)
        {
            if (_camera == null || _area == null || _helper == null || !_helper.HasShot)
            {
                return Vector2.zero;
            }

            // The camera is moved to the target pose only for the projection and is then put back,
            // so the helper's blended pose is not disturbed.
            Transform ct = _camera.transform;
            Vector3 savedPos = ct.position;
            Quaternion savedRot = ct.rotation;
            float savedFov = _camera.fieldOfView;

            StudioShot shot = _helper.Target;
            ct.SetPositionAndRotation(shot.Position, shot.Rotation);
            _camera.fieldOfView = shot.Fov;

            Vector3 vp = _camera.WorldToViewportPoint(world);

            ct.SetPositionAndRotation(savedPos, savedRot);
            _camera.fieldOfView = savedFov;

            // Maps viewport space onto the area rect around its anchored position: with a 340-wide
            // area, vp.x of 0.75 gives +85 and vp.x of 0.5 gives 0.
            return _area.anchoredPosition + new Vector2(
                (vp.x - 0.5f) * _area.sizeDelta.x,
                (vp.y - 0.5f) * _area.sizeDelta.y);
        }

        /// <summary>
        /// vp is in 0..1 viewport space of the target shot. Without a shot it returns a downward
        /// ray from the world origin, not a null value.
        /// </summary>
        public Ray ViewportRay(Vector2 vp)
        {
            if (_camera == null || _helper == null || !_helper.HasShot)
            {
                return new Ray(Vector3.zero, Vector3.down);
            }

            Transform ct = _camera.transform;
            Vector3 savedPos = ct.position;
            Quaternion savedRot = ct.rotation;
            float savedFov = _camera.fieldOfView;

            StudioShot shot = _helper.Target;
            ct.SetPositionAndRotation(shot.Position, shot.Rotation);
            _camera.fieldOfView = shot.Fov;
            // z = 0 starts the ray on the camera's near plane.
            Ray ray = _camera.ViewportPointToRay(new Vector3(vp.x, vp.y, 0f));

            ct.SetPositionAndRotation(savedPos, savedRot);
            _camera.fieldOfView = savedFov;
            return ray;
        }

        /// <summary>
        /// Silhouette of one prop under the target shot: a true entry for each pixel the prop
        /// covers, in size x size row-major order starting from the bottom row, as GetPixels32
        /// returns it. Returns null without a shot, on failure, or when no pixel is covered.
        /// </summary>
        public bool[] CaptureMask(StudioProp prop, int size)
        {
            if (prop == null || prop.Root == null || _root == null || _helper == null || !_helper.HasShot)
            {
                return null;
            }

            // The prop's own renderers are left as they are, so parts of it that are already
            // disabled stay out of the mask.
            HashSet<Renderer> protectedRenderers = new HashSet<Renderer>(prop.Root.GetComponentsInChildren<Renderer>());
            List<Renderer> hidden = new List<Renderer>();
            foreach (Renderer r in _root.GetComponentsInChildren<Renderer>())
            {
                // Renderers that are already disabled are skipped, so the finally block re-enables
                // only the ones this method switched off.
                if (r == null || !r.enabled || protectedRenderers.Contains(r)) continue;
                r.enabled = false;
                hidden.Add(r);
            }

            // ReadPixels below needs temp to be the active render texture, so the previous one is
            // saved and restored in finally.
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture temp = null;
            GameObject maskGo = null;
            Camera mask = null;
            try
            {
                temp = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
                maskGo = new GameObject("MaskCamera");
                maskGo.transform.SetParent(_root.transform, false);
                mask = maskGo.AddComponent<Camera>();
                // Disabled so the camera renders only through the explicit Render call, once.
                mask.enabled = false;

                StudioShot shot = _helper.Target;
                maskGo.transform.SetPositionAndRotation(shot.Position, shot.Rotation);
                mask.fieldOfView = shot.Fov;
                mask.aspect = 1f;
                mask.nearClipPlane = _camera.nearClipPlane;
                mask.farClipPlane = _camera.farClipPlane;
                mask.cullingMask = 1 << Layer;
                mask.clearFlags = CameraClearFlags.SolidColor;
                // Pure magenta marks the background; the loop below treats near-magenta as empty.
                mask.backgroundColor = new Color(1f, 0f, 1f, 1f);
                mask.renderingPath = RenderingPath.Forward;
                mask.allowHDR = false;
                mask.allowMSAA = false;
                mask.targetTexture = temp;
                mask.Render();

                RenderTexture.active = temp;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                tex.Apply();
                Color32[] pixels = tex.GetPixels32();
                Object.Destroy(tex);

                bool[] result = new bool[size * size];
                int filled = 0;
                for (int i = 0; i < pixels.Length && i < result.Length; i++)
                {
                    Color32 c = pixels[i];
                    // The tolerance accepts values near (255, 0, 255); a prop pixel that is itself
                    // that color also counts as background.
                    bool background = c.r > 200 && c.g < 60 && c.b > 200;
                    result[i] = !background;
                    if (!background) filled++;
                }
                return filled > 0 ? result : null;
            }
            catch (Exception ex)
            {
                // Any exception gives null; the finally block still restores every renderer and
                // render state.
                Logger.LogWarning("[ChefsKiss] Parçanın şekli okunamadı: " + ex.Message);
                return null;
            }
            finally
            {
                // Cleanup runs on success and failure alike: restore the active target, detach and
                // release the temporary texture, destroy the camera object, then re-enable the
                // hidden renderers.
                RenderTexture.active = prevActive;
                if (mask != null) mask.targetTexture = null;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                if (maskGo != null) Object.Destroy(maskGo);
                foreach (Renderer r in hidden)
                {
                    if (r != null) r.enabled = true;
                }
            }
        }

        /// <summary>
        /// Narrows the silhouette to the pixels where the prop is actually seen past the other
        /// studio objects. It renders the full scene twice, with and without the prop, and keeps
        /// the silhouette pixels that change. Falls back to the silhouette when a render fails or
        /// nothing differs.
        /// </summary>
        public bool[] CaptureVisibleMask(StudioProp prop, int size)
        {
            bool[] baseline = CaptureMask(prop, size);
            if (baseline == null) return null;

            // Only enabled parts are collected, so the finally block turns back on just these and
            // the prop's disabled parts stay off.
            List<Renderer> visibleParts = new List<Renderer>();
            foreach (Renderer r in prop.Root.GetComponentsInChildren<Renderer>())
            {
                if (r != null && r.enabled) visibleParts.Add(r);
            }
            List<Renderer> hiddenEffects = new List<Renderer>();
            // Particle renderers across the whole studio stay off during both renders and are
            // restored in finally.
            foreach (ParticleSystemRenderer psr in _root.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                if (psr != null && psr.enabled)
                {
                    psr.enabled = false;
                    hiddenEffects.Add(psr);
                }
            }

            try
            {
                // The first render includes the prop and the second leaves it out; the prop is
                // re-enabled at once, and again in finally in case the second render throws.
                Color32[] colored = RenderPixels(size);
                foreach (Renderer r in visibleParts) r.enabled = false;
                Color32[] white = RenderPixels(size);
                foreach (Renderer r in visibleParts) r.enabled = true;
                if (colored == null || white == null) return baseline;

                bool[] visible = new bool[size * size];
                int filled = 0;
                for (int i = 0; i < visible.Length; i++)
                {
                    if (!baseline[i]) continue;
                    Color32 a = colored[i];
                    Color32 b = white[i];
                    // Summed RGB difference; a prop pixel (120, 80, 40) against a backdrop (30,
                    // 25, 20) gives 90 + 55 + 20 = 165, which counts as visible, while a pixel
                    // hidden behind another prop gives about 0.
                    int diff = Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);
                    visible[i] = diff > 12;
                    if (visible[i]) filled++;
                }

                // Two dilation passes fill pinholes. Inside the silhouette, a hidden pixel with at
                // least 3 of its 4 neighbours visible becomes visible. Each pass reads the
                // previous array and writes a clone, so growth spreads at most one pixel per pass.
                // Border rows and columns are skipped so idx ± 1 and idx ± size stay in range.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool[] grown = (bool[])visible.Clone();
                    for (int row = 1; row < size - 1; row++)
                    {
                        for (int col = 1; col < size - 1; col++)
                        {
                            int idx = row * size + col;
                            if (visible[idx] || !baseline[idx]) continue;
                            int near = (visible[idx - 1] ? 1 : 0) + (visible[idx + 1] ? 1 : 0)
                                + (visible[idx - size] ? 1 : 0) + (visible[idx + size] ? 1 : 0);
                            if (near >= 3)
                            {
                                grown[idx] = true;
                                filled++;
                            }
                        }
                    }
                    visible = grown;
                }

                // filled also counts the pixels added by dilation, but it can only be non-zero
                // when some pixel passed the difference test.
                return filled > 0 ? visible : baseline;
            }
            finally
            {
                foreach (Renderer r in visibleParts)
                {
                    if (r != null) r.enabled = true;
                }

                foreach (Renderer r in hiddenEffects)
                {
                    if (r != null) r.enabled = true;
                }
            }
        }

        /// <summary>
        /// Renders every enabled studio renderer under the target shot with a throwaway camera over
        /// magenta, using the same setup as CaptureMask. Returns the pixels bottom row first, or
        /// null on failure.
        /// </summary>
        private Color32[] RenderPixels(int size)
        {
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture temp = null;
            GameObject maskGo = null;
            Camera mask = null;
            try
            {
                temp = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
                maskGo = new GameObject("MaskCamera");
                maskGo.transform.SetParent(_root.transform, false);
                mask = maskGo.AddComponent<Camera>();
                mask.enabled = false;

                StudioShot shot = _helper.Target;
                maskGo.transform.SetPositionAndRotation(shot.Position, shot.Rotation);
                mask.fieldOfView = shot.Fov;
                mask.aspect = 1f;
                mask.nearClipPlane = _camera.nearClipPlane;
                mask.farClipPlane = _camera.farClipPlane;
                mask.cullingMask = 1 << Layer;
                mask.clearFlags = CameraClearFlags.SolidColor;
                mask.backgroundColor = new Color(1f, 0f, 1f, 1f);
                mask.renderingPath = RenderingPath.Forward;
                mask.allowHDR = false;
                mask.allowMSAA = false;
                mask.targetTexture = temp;
                mask.Render();

                // ReadPixels reads from RenderTexture.active, so temp has to be active here.
                RenderTexture.active = temp;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                tex.Apply();
                Color32[] pixels = tex.GetPixels32();
                Object.Destroy(tex);
                return pixels;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ChefsKiss] Sahne çekilemedi: " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prevActive;
                if (mask != null) mask.targetTexture = null;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                if (maskGo != null) Object.Destroy(maskGo);
            }
        }

        /// <summary>
        /// Finds the first enabled behaviour on the main camera whose type name matches one of two
        /// post-processing components and adds the same type to the studio camera. Matching is by
        /// name and fields are reached through reflection, so no compile-time reference to that
        /// type is needed. Returns the profile copy only on the first branch; every other outcome
        /// returns null.
        /// </summary>
        internal static ScriptableObject CopyPostProcessing(GameObject camGO)
        {
            try
            {
                Camera main = Camera.main;
                if (main == null) return null;
                foreach (MonoBehaviour mb in main.GetComponents<MonoBehaviour>())
                {
                    if (mb == null || !mb.enabled) continue;
                    Type t = mb.GetType();
                    if (t.Name == "PostProcessingBehaviour")
                    {
                        FieldInfo profileField = AccessTools.Field(t, "profile");
                        ScriptableObject src = profileField != null
                            ? profileField.GetValue(mb) as ScriptableObject
                            : null;
                        // Without a profile, nothing is added to the studio camera.
                        if (src == null) return null;

                        // The profile is cloned so the effects switched off below do not change
                        // the main camera's profile.
                        ScriptableObject copy = Object.Instantiate(src);
                        string[] offModels = { "eyeAdaptation", "motionBlur", "depthOfField",
                                "antialiasing", "screenSpaceReflection", "vignette", "grain",
                                "chromaticAberration", "dithering" };
                        foreach (string name in offModels) SetModelEnabled(copy, name, false);

                        // Adding the component while the object is inactive delays its Awake and
                        // OnEnable until after the profile is assigned; the earlier active state
                        // is then restored.
                        bool wasActive = camGO.activeSelf;
                        camGO.SetActive(false);
                        Component behaviour = camGO.AddComponent(t);
                        profileField.SetValue(behaviour, copy);
                        camGO.SetActive(wasActive);

                        Log.Info("[ChefsKiss] Stüdyo kamerasına oyunun renk ayarı eklendi (v1)");
                        return copy;
                    }
                    // The second component type has no single profile to clone. The volume layer,
                    // resources and NaN flag are copied instead, and the trigger is set to the
                    // main camera's transform, so volumes are picked by the main camera's
                    // position. This branch returns null, so Bloom has no effect with this type.
                    if (t.Name == "PostProcessLayer")
                    {
                        bool wasActive = camGO.activeSelf;
                        camGO.SetActive(false);
                        Component behaviour = camGO.AddComponent(t);
                        string[] copyFields = { "volumeLayer", "m_Resources", "stopNaNPropagation" };
                        foreach (string name in copyFields)
                        {
                            FieldInfo f = AccessTools.Field(t, name);
                            if (f != null) f.SetValue(behaviour, f.GetValue(mb));
                        }
                        FieldInfo trig = AccessTools.Field(t, "volumeTrigger");
                        if (trig != null) trig.SetValue(behaviour, main.transform);
                        camGO.SetActive(wasActive);

                        Log.Info("[ChefsKiss] Stüdyo kamerasına oyunun renk ayarı eklendi (v2)");
                        return null;
                    }
                }

                Log.Info("[ChefsKiss] Ana kamerada renk ayarı bileşeni bulunamadı");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[ChefsKiss] Oyunun renk ayarı stüdyoya kopyalanamadı: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the named model field from the profile and writes its enabled property. Does
        /// nothing when the field, the model or a writable property is missing; profile must not be
        /// null.
        /// </summary>
        private static void SetModelEnabled(object profile, string field, bool enabled)
        {
            FieldInfo f = AccessTools.Field(profile.GetType(), field);
            object model = f != null ? f.GetValue(profile) : null;
            if (model == null) return;
            PropertyInfo p = AccessTools.Property(model.GetType(), "enabled");
            if (p != null && p.CanWrite)
            {
                p.SetValue(model, enabled, null);
            }
        }

        /// <summary>
        /// Forwarded to the helper; ignored when there is no helper.
        /// </summary>
        public Quaternion LightReference
        {
            set { if (_helper != null) _helper.LightReference = value; }
        }

        public float NightFillFactor
        {
            set { if (_helper != null) _helper.NightFillFactor = value; }
        }

        /// <summary>
        /// First tries the realtime environment capture. If that succeeds, or has already succeeded
        /// before, the anchor is not used. Otherwise the anchor is stored and applied to the
        /// renderers under the root now, and AddPrefab and AddObject apply it to later props.
        /// </summary>
        public Transform ProbeAnchor
        {
            set
            {
                if (CaptureEnvironment(value)) return;
                _probeAnchor = value;
                if (_root != null) ApplyProbeAnchor(_root);
            }
        }

        /// <summary>
        /// Returns true when an environment probe exists, whether made now or earlier. A null
        /// station or a missing root or helper gives false unless a probe already exists.
        /// </summary>
        private bool CaptureEnvironment(Transform station)
        {
            if (station == null || _root == null || _helper == null || _envProbeGO != null)
                return _envProbeGO != null;
            try
            {
                _envProbeGO = new GameObject("CookingQTE_EnvProbe");
                // The proxy sits 1.5 above the station in world space. Its 0.01 box covers almost
                // nothing there, and importance 0 ranks it below other probes.
                _envProbeGO.transform.position = station.position + Vector3.up * EnvProbeHeight;
                ReflectionProbe proxy = _envProbeGO.AddComponent<ReflectionProbe>();
                proxy.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
                proxy.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
                proxy.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.NoTimeSlicing;
                proxy.resolution = EnvProbeResolution;
                proxy.hdr = false;
                proxy.size = Vector3.one * 0.01f;
                proxy.importance = 0;
                proxy.nearClipPlane = 0.3f;
                proxy.farClipPlane = EnvProbeFar;
                proxy.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.Skybox;
                // Without a main camera, -1 captures every layer. Either way the studio layer bit
                // is cleared, so studio objects do not reflect themselves.
                int oldMask = Camera.main != null ? Camera.main.cullingMask : -1;
                proxy.cullingMask = oldMask & ~(1 << Layer);
                // Rendered once here; the refresh mode is script-driven, so it is not re-rendered
                // on its own.
                proxy.RenderProbe();

                GameObject staticGo = new GameObject("StudioEnvProbe") { layer = Layer };
                staticGo.transform.SetParent(_root.transform, false);
                ReflectionProbe staticProbe = staticGo.AddComponent<ReflectionProbe>();
                staticProbe.mode = UnityEngine.Rendering.ReflectionProbeMode.Custom;
                // A 2000 box centered on the root, with importance 100, covers every studio
                // object.
                staticProbe.size = Vector3.one * 2000f;
                staticProbe.importance = 100;
                staticProbe.boxProjection = false;
                _helper.EnvWorldProbe = proxy;
                _helper.EnvStudioProbe = staticProbe;
                Log.Info("[ChefsKiss] Stüdyo yansıması gerçek çevreden çekiliyor");
                return true;
            }
            catch (Exception ex)
            {
                // On failure the proxy is destroyed and cleared, so a later ProbeAnchor assignment
                // can try again, and the setter falls back to the probe anchor.
                Logger.LogWarning("[ChefsKiss] Çevre yansıması kurulamadı, eski yöntem kullanılacak: " + ex.Message);
                if (_envProbeGO != null) Object.Destroy(_envProbeGO);
                _envProbeGO = null;
                return false;
            }
        }

        /// <summary>
        /// Includes inactive children. Particle and sprite renderers are skipped, so the backdrop
        /// and effects keep their own probe settings.
        /// </summary>
        private void ApplyProbeAnchor(GameObject go)
        {
            if (go == null || _probeAnchor == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || r is SpriteRenderer) continue;
                r.probeAnchor = _probeAnchor;
            }
        }

        /// <summary>
        /// Clones a prefab into the studio as a static prop. The clone is made under an inactive
        /// holder so its components do not wake up while still whole. Effect objects are collected
        /// first, then behaviours, network views and physics are stripped, and a clone that still
        /// has behaviours is rejected. localPos and localRot are relative to the root, since both
        /// reparentings keep local values.
        /// </summary>
        public StudioProp AddPrefab(GameObject prefab, Vector3 localPos, Quaternion localRot, string name)
        {
            if (prefab == null || _root == null) return null;

            GameObject holder = new GameObject("Holder");
            holder.SetActive(false);
            holder.transform.SetParent(_root.transform, false);

            GameObject copy = Object.Instantiate(prefab, holder.transform, false);
            copy.name = name;
            copy.transform.localPosition = localPos;
            copy.transform.localRotation = localRot;

            List<GameObject> keepAlive = new List<GameObject>();
            // Collected before Strip, because Strip destroys the fire and station components that
            // hold these references.
            CollectEffectObjects(copy, keepAlive);

            Strip(copy);
            if (!IsClean(copy))
            {
                Logger.LogWarning("[ChefsKiss] '" + name + "' kopyası temizlenemedi, eklenmedi");
                Object.Destroy(holder);
                return null;
            }

            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layer;
            }

            // The components that held these objects are stripped, so they are switched on here
            // directly.
            foreach (GameObject part in keepAlive)
            {
                part.SetActive(true);
            }

            // The static flag is raised only around the reparent that makes the clone active, and
            // its earlier value is restored even if the reparent throws.
            bool prevInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                copy.transform.SetParent(_root.transform, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = prevInit;
            }
            // The holder is empty by now, so destroying it does not touch the clone.
            Object.Destroy(holder);

            // Lights from the prefab are turned off and limited to the studio layer, so they
            // cannot light the world if they are turned back on.
            foreach (Light l in copy.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
                l.cullingMask = 1 << Layer;
                l.renderMode = LightRenderMode.ForcePixel;
            }

            ApplyProbeAnchor(copy);
            StudioProp prop = new StudioProp();
            prop.Name = name;
            prop.Root = copy;
            _props.Add(prop);
            return prop;
        }

        /// <summary>
        /// Adopts an existing object as it is: its colliders are destroyed at the end of the frame,
        /// but its behaviours are not stripped. The world pose is kept when reparenting, so it must
        /// already sit where it belongs in the studio.
        /// </summary>
        public StudioProp AddObject(GameObject go, string name)
        {
            if (go == null || _root == null) return null;

            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(col);
            }
            go.name = name;
            go.transform.SetParent(_root.transform, true);
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layer;
            }

            ApplyProbeAnchor(go);
            StudioProp prop = new StudioProp();
            prop.Name = name;
            prop.Root = go;
            _props.Add(prop);
            return prop;
        }

        /// <summary>
        /// Finds the prop's main orientation from its biggest visible mesh, judged by the diagonal
        /// of its scaled bounds. The result is that mesh's axes relative to the prop root's
        /// rotation, with the scaled bounds size along each one. Example: mesh size (0.2, 1, 0.1)
        /// with lossy scale (2, -1, 1) gives (0.4, 1, 0.1). The out values are always assigned,
        /// even when it returns false.
        /// </summary>
        public static bool GetMainAxes(StudioProp prop, out Vector3[] axes, out float[] len)
        {
            axes = new Vector3[] { Vector3.right, Vector3.up, Vector3.forward };
            len = new float[3];
            if (prop == null || prop.Root == null) return false;

            MeshFilter best = null;
            Vector3 bestSize = Vector3.zero;
            foreach (MeshFilter mf in prop.Root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf == null || mf.sharedMesh == null || !mf.gameObject.activeInHierarchy) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                Vector3 s = mf.transform.lossyScale;
                Vector3 size = Vector3.Scale(
                    mf.sharedMesh.bounds.size,
                    new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                if (size.magnitude > bestSize.magnitude)
                {
                    bestSize = size;
                    best = mf;
                }
            }

            if (best != null)
            {
                Quaternion meshLocal = Quaternion.Inverse(prop.Root.transform.rotation) * best.transform.rotation;
                axes = new Vector3[] {
                    meshLocal * Vector3.right,
                    meshLocal * Vector3.up,
                    meshLocal * Vector3.forward,
                };
                len = new float[] { bestSize.x, bestSize.y, bestSize.z };
                return true;
            }

            // Fallback: identity axes with the prop's overall bounds size; returns false when that
            // size is zero.
            Bounds b = prop.GetBounds();
            if (b.size == Vector3.zero) return false;
            len = new float[] { b.size.x, b.size.y, b.size.z };
            return true;
        }

        /// <summary>
        /// Builds a rotation that turns axes[longest] onto toLongest and axes[middle] toward
        /// toMiddle, as the second LookRotation undoes the source frame and the first applies the
        /// target frame. Ties go to the lower index. Example: len (0.4, 1, 0.1) gives longest 1,
        /// shortest 2 and middle 0. When all lengths are equal, shortest is moved to 1, so middle
        /// becomes 2, because the indices sum to 3.
        /// </summary>
        public static Quaternion AlignLongestAndMiddle(Vector3[] axes, float[] len, Vector3 toLongest, Vector3 toMiddle)
        {
            int longest = 0;
            int shortest = 0;
            for (int i = 1; i < 3; i++)
            {
                if (len[i] > len[longest]) longest = i;
                if (len[i] < len[shortest]) shortest = i;
            }
            if (longest == shortest) shortest = (longest + 1) % 3;
            int middle = 3 - longest - shortest;
            return Quaternion.LookRotation(toLongest, toMiddle) * Quaternion.Inverse(Quaternion.LookRotation(axes[longest], axes[middle]));
        }

        /// <summary>
        /// Looks up an exact item name first; otherwise does a case-insensitive substring search
        /// and returns the first match in list order. Null when the item database is missing or
        /// nothing matches.
        /// </summary>
        public static GameObject FindItemPrefab(string exactName, string contains = null)
        {
            if (ObjectDB.instance == null) return null;
            if (!string.IsNullOrEmpty(exactName))
            {
                GameObject direct = ObjectDB.instance.GetItemPrefab(exactName);
                if (direct != null) return direct;
            }

            if (string.IsNullOrEmpty(contains)) return null;
            string needle = contains.ToLowerInvariant();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go != null && go.name.ToLowerInvariant().Contains(needle))
                {
                    return go;
                }
            }

            return null;
        }

        /// <summary>
        /// Subtracts only the root position; no rotation is applied, and the root keeps the
        /// identity rotation it gets in Build. After Dispose the input is returned as it is.
        /// </summary>
        public Vector3 ToLocal(Vector3 world)
        {
            if (_root == null) return world;
            return world - _root.transform.position;
        }

        /// <summary>
        /// Looks up a network scene prefab by name and uses that name as the prop name; a missing
        /// prefab returns null through the other overload.
        /// </summary>
        public StudioProp AddPrefab(string prefabName, Vector3 localPos, Quaternion localRot)
        {
            if (ZNetScene.instance == null) return null;
            return AddPrefab(ZNetScene.instance.GetPrefab(prefabName), localPos, localRot, prefabName);
        }

        /// <summary>
        /// Tames oversized fire glow particles. Full mode, or a null prop, leaves the prop
        /// untouched, and an unset config counts as Soft. The size threshold is 1.2 times the
        /// larger horizontal bounds size, with a floor of 0.3. Example: a fire 0.8 wide gives a
        /// 0.96 threshold, so a particle with start size 1.5 at scale 1 counts as glow.
        /// </summary>
        public static void DisableFireGlow(StudioProp fire)
        {
            FireGlowMode mode = Plugin.FireGlow != null ? Plugin.FireGlow.Value : FireGlowMode.Soft;
            if (mode == FireGlowMode.Full || fire == null || fire.Root == null) return;

            Bounds b = fire.GetBounds();
            float max = Mathf.Max(0.3f, Mathf.Max(b.size.x, b.size.z));

            foreach (ParticleSystem ps in fire.Root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                float rawSize = Mathf.Max(main.startSize.constantMax, main.startSizeMultiplier);
                Vector3 scale = ps.transform.lossyScale;
                rawSize *= Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));

                string nm = ps.name.ToLowerInvariant();
                bool namedGlow = nm.Contains("glow") || nm.Contains("flare") || nm.Contains("halo") || nm.Contains("light");
                // Smoke and steam are exempt from the size test, but a glow-like name still
                // selects them.
                bool hugeParticle = rawSize > max * 1.2f && !nm.Contains("smoke") && !nm.Contains("steam");
                if (!namedGlow && !hugeParticle) continue;

                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                if (psr == null) continue;

                if (mode == FireGlowMode.Soft)
                {
                    // Soft mode halves the size and the alpha of constant or two-color start
                    // colors; gradient modes keep their colors. It then attaches GlowNightOnly
                    // bound to the renderer.
                    main.startSizeMultiplier = main.startSizeMultiplier * 0.5f;
                    ParticleSystem.MinMaxGradient c = main.startColor;
                    if (c.mode == ParticleSystemGradientMode.Color)
                    {
                        Color col = c.color;
                        col.a *= 0.5f;
                        main.startColor = col;
                    }
                    else if (c.mode == ParticleSystemGradientMode.TwoColors)
                    {
                        Color col0 = c.colorMin;
                        col0.a *= 0.5f;
                        Color col1 = c.colorMax;
                        col1.a *= 0.5f;
                        main.startColor = new ParticleSystem.MinMaxGradient(col0, col1);
                    }
                    ps.gameObject.AddComponent<GlowNightOnly>().Renderer = psr;
                    Log.Info("[ChefsKiss] Ateş parıltısı hafifletildi: " + ps.name + " (boyut " + rawSize.ToString("0.00") + " m)");
                }
                else
                {
                    // Any mode other than Soft and Full hides the glow renderer outright.
                    psr.enabled = false;
                    Log.Info("[ChefsKiss] Ateş parıltısı kapatıldı: " + ps.name + " (boyut " + rawSize.ToString("0.00") + " m)");
                }
            }
        }

        /// <summary>
        /// Destruction is deferred to the end of the frame. Root is cleared, so a repeated call
        /// skips the destroy.
        /// </summary>
        public void RemoveProp(StudioProp prop)
        {
            if (prop == null) return;
            _props.Remove(prop);
            if (prop.Root != null)
            {
                UnityEngine.Object.Destroy(prop.Root);
            }
            prop.Root = null;
        }

        /// <summary>
        /// Tear-down. The env probe is destroyed on its own, because it lives outside the root. The
        /// target texture is detached before the texture is released. Props, the camera and the
        /// helper go with the root, since they are all parented under it. A second call finds nulls
        /// and does nothing more.
        /// </summary>
        public void Dispose()
        {
            if (_envProbeGO != null)
            {
                UnityEngine.Object.Destroy(_envProbeGO);
            }
            _envProbeGO = null;
            if (_camera != null)
            {
                _camera.targetTexture = null;
            }
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            if (_area != null)
            {
                UnityEngine.Object.Destroy(_area.gameObject);
            }
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _props.Clear();
            _root = null;
            _camera = null;
            _helper = null;
            _area = null;
            _texture = null;
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)" and trims it: "Pot (Clone)(Clone)" becomes "Pot"; a
        /// name without it is returned unchanged.
        /// </summary>
        public static string PrefabName(GameObject go)
        {
            string n = go.name;
            int idx = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (idx < 0) return n;
            return n.Substring(0, idx).Trim();
        }

        /// <summary>
        /// Union of the enabled, active renderers, excluding particle, trail and line renderers. It
        /// starts from the first renderer's bounds so the object position does not stretch the
        /// union. With no renderer it returns a zero-size box at the object position; a null object
        /// gives a default box.
        /// </summary>
        public static Bounds GetRendererBounds(GameObject go)
        {
            if (go == null) return new Bounds();
            bool has = false;
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!has)
                {
                    bounds = r.bounds;
                    has = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            if (!has)
            {
                return new Bounds(go.transform.position, Vector3.zero);
            }

            return bounds;
        }

        /// <summary>
        /// Gathers the effect objects that fires and crafting stations point to. A fire's high
        /// variant is preferred, and its low variant is taken only when the high one is null.
        /// Fields are read by name, so a missing field just adds nothing.
        /// </summary>
        private static void CollectEffectObjects(GameObject copy, List<GameObject> list)
        {
            foreach (Fireplace fire in copy.GetComponentsInChildren<Fireplace>(true))
            {
                AddIfNotNull(list, GetObjectField(fire, "m_enabledObject"));
                GameObject high = GetObjectField(fire, "m_enabledObjectHigh");
                if (high != null)
                {
                    list.Add(high);
                }
                else
                {
                    AddIfNotNull(list, GetObjectField(fire, "m_enabledObjectLow"));
                }
            }
            foreach (CraftingStation station in copy.GetComponentsInChildren<CraftingStation>(true))
            {
                AddIfNotNull(list, GetObjectField(station, "m_haveFireObject"));
            }
        }

        /// <summary>
        /// Null when the target is null, the field does not exist, or its value is not a
        /// GameObject.
        /// </summary>
        private static GameObject GetObjectField(object target, string field)
        {
            if (target == null) return null;
            Traverse t = Traverse.Create(target).Field(field);
            return t.FieldExists() ? t.GetValue() as GameObject : null;
        }

        private static void AddIfNotNull(List<GameObject> list, GameObject go)
        {
            if (go != null) list.Add(go);
        }

        /// <summary>
        /// Only MonoBehaviours whose type name is LightFlicker survive Strip and pass IsClean.
        /// </summary>
        private static bool Keep(Component c)
        {
            return c is MonoBehaviour && c.GetType().Name == "LightFlicker";
        }

        /// <summary>
        /// Removes gameplay parts from a clone in three passes over one transform list. Unity will
        /// not destroy a component that another component on the same object requires, so order
        /// matters. Pass one takes behaviours, except network views and kept ones, plus joints,
        /// which need a Rigidbody. Pass two takes network views, and pass three colliders,
        /// rigidbodies and audio sources. DestroyImmediate lets IsClean see the result at once.
        /// </summary>
        private static void Strip(GameObject root)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                Component[] cs = t.GetComponents<Component>();
                // Components are walked from last to first on each object.
                for (int i = cs.Length - 1; i >= 0; i--)
                {
                    Component c = cs[i];
                    if (c == null || c is Transform || Keep(c)) continue;
                    if (c is MonoBehaviour && !(c is ZNetView))
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                    else if (c is Joint)
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }
            }
            foreach (Transform t in all)
            {
                foreach (ZNetView nv in t.GetComponents<ZNetView>())
                {
                    UnityEngine.Object.DestroyImmediate(nv);
                }
            }
            foreach (Transform t in all)
            {
                Component[] cs = t.GetComponents<Component>();
                for (int i = cs.Length - 1; i >= 0; i--)
                {
                    Component c = cs[i];
                    if (c == null) continue;
                    if (c is Collider || c is Rigidbody || c is AudioSource)
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }
            }
        }

        /// <summary>
        /// Same cloning and stripping as AddPrefab, but the copy goes into the world at pos and
        /// rot: the layer is unchanged and it is not registered as a prop, so the caller owns it
        /// and must destroy it. Returns null if the copy still has behaviours.
        /// </summary>
        internal static GameObject CreateWorldVisual(GameObject prefab, Vector3 pos, Quaternion rot, string name)
        {
            if (prefab == null) return null;
            GameObject holder = new GameObject("CookingQTE_Holder");
            holder.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            copy.name = name;
            Strip(copy);
            if (!IsClean(copy))
            {
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                copy.transform.SetParent(null, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = prev;
            }
            UnityEngine.Object.Destroy(holder);
            copy.transform.SetPositionAndRotation(pos, rot);
            return copy;
        }

        /// <summary>
        /// True only when no MonoBehaviour other than a kept one remains anywhere under root,
        /// inactive children included; null entries from missing scripts are ignored.
        /// </summary>
        private static bool IsClean(GameObject root)
        {
            foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (!Keep(mb)) return false;
            }

            return true;
        }

        /// <summary>
        /// Directional light with no shadows, limited to the studio layer and created disabled.
        /// </summary>
        private void AddLight(Quaternion rotation, Color color, float intensity)
        {
            GameObject lightGo = new GameObject("StudioLight");
            lightGo.transform.SetParent(_root.transform, false);
            lightGo.transform.rotation = rotation;

            Light l = lightGo.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = color;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << Layer;
            l.enabled = false;
        }

        private static Sprite _backdropSprite;
        private static Material _spriteMaterial;

        /// <summary>
        /// Frame-style backdrop, 64 px at 64 pixels per unit, so 1 unit square. Alpha uses a
        /// power-4 rounded-square distance from the center: 0.82 up to distance 0.5, easing up to
        /// 1.0 at the edges. The center pixel gives 0.82; a corner pixel gives a distance of about
        /// 1.17, clamped, so 1.0.
        /// </summary>
        private static Sprite FramedBackdropSprite
        {
            get
            {
                if (_framedBackdropSprite != null) return _framedBackdropSprite;
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = Mathf.Abs((x + 0.5f) / 64f * 2f - 1f);
                        float dy = Mathf.Abs((y + 0.5f) / 64f * 2f - 1f);
                        float dist = Mathf.Pow(Mathf.Pow(dx, 4f) + Mathf.Pow(dy, 4f), 0.25f);
                        float a = 0.82f + 0.18f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, dist));
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
                tex.Apply();
                _framedBackdropSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
                return _framedBackdropSprite;
            }
        }

        /// <summary>
        /// Fills the area with two sets of edges: a 4-wide shadow reaching 3 outside, then a 2-wide
        /// colored border reaching 1 outside, drawn above it because it is added later. Built
        /// inactive and returned to the helper.
        /// </summary>
        private static GameObject BuildFrame(RectTransform area)
        {
            GameObject frameGo = new GameObject("StudioFrame", typeof(RectTransform));
            frameGo.transform.SetParent(area, false);
            RectTransform rt = (RectTransform)frameGo.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            AddFrameEdges(rt, FrameShadow, 4f, -3f);
            AddFrameEdges(rt, FrameColor, 2f, -1f);
            frameGo.SetActive(false);
            return frameGo;
        }

        /// <summary>
        /// Edges 0-3 are top, bottom, left and right. A negative inset pushes each edge outward and
        /// lengthens it by twice the inset so the corners meet. Example: inset -3, thickness 4 puts
        /// the top edge's top 3 above the area and its bottom 1 inside, and makes it 6 wider than
        /// the area.
        /// </summary>
        private static void AddFrameEdges(RectTransform parent, Color c, float thick, float inset)
        {
            for (int i = 0; i < 4; i++)
            {
                GameObject edgeGo = new GameObject("Edge", typeof(RectTransform));
                edgeGo.transform.SetParent(parent, false);
                Image img = edgeGo.AddComponent<Image>();
                img.color = c;
                img.raycastTarget = false;
                RectTransform rt = (RectTransform)edgeGo.transform;
                if (i < 2)
                {
                    float y = i == 0 ? 1f : 0f;
                    rt.anchorMin = new Vector2(0f, y);
                    rt.anchorMax = new Vector2(1f, y);
                    rt.pivot = new Vector2(0.5f, y);
                    rt.sizeDelta = new Vector2(-2f * inset, thick);
                    rt.anchoredPosition = new Vector2(0f, i == 0 ? -inset : inset);
                }
                else
                {
                    float x = i == 2 ? 0f : 1f;
                    rt.anchorMin = new Vector2(x, 0f);
                    rt.anchorMax = new Vector2(x, 1f);
                    rt.pivot = new Vector2(x, 0.5f);
                    rt.sizeDelta = new Vector2(thick, -2f * inset);
                    rt.anchoredPosition = new Vector2(i == 2 ? inset : -inset, 0f);
                }
            }
        }

        /// <summary>
        /// Soft vignette backdrop, 128 px at 128 pixels per unit, so 1 unit square. It is opaque up
        /// to a rounded-square distance of 0.55 and fades smoothly to transparent at the edges, so
        /// the corners vanish.
        /// </summary>
        private static Sprite BackdropSprite
        {
            get
            {
                if (_backdropSprite != null) return _backdropSprite;
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        float dx = Mathf.Abs((x + 0.5f) / 128f * 2f - 1f);
                        float dy = Mathf.Abs((y + 0.5f) / 128f * 2f - 1f);
                        float dist = Mathf.Pow(Mathf.Pow(dx, 4f) + Mathf.Pow(dy, 4f), 0.25f);
                        float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, dist));
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
                tex.Apply();
                _backdropSprite = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f);
                return _backdropSprite;
            }
        }

        /// <summary>
        /// Created lazily from the built-in sprite shader and shared. If the shader is not found it
        /// stays null, and the lookup is tried again on the next access.
        /// </summary>
        private static Material SpriteMaterial
        {
            get
            {
                if (_spriteMaterial != null) return _spriteMaterial;
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    _spriteMaterial = new Material(shader);
                }
                return _spriteMaterial;
            }
        }
    }
}
