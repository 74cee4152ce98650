// Stand-in for UnityEngine (engine): Camera with real projection math, Light, ReflectionProbe, RenderSettings and Graphics.Blit; drawing is a no-op.

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }

    public enum ReflectionProbeRefreshMode { OnAwake = 0, ViaScripting = 2 }

    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, NoTimeSlicing = 2 }

    public enum ReflectionProbeClearFlags { Skybox = 1 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3 }

    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }

    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1 }

    public enum LightType { Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Soft = 2 }

    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public sealed class Camera : Behaviour
    {
        float? _aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }

        // The first enabled camera tagged MainCamera in an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        Rect PixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y), x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
        }

        // Width over height of the pixel rect unless set; ResetAspect goes back to that.
        public float aspect
        {
            get
            {
                if (_aspect.HasValue) return _aspect.Value;
                Rect p = PixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => _aspect = value;
        }

        public void ResetAspect() => _aspect = null;

        // Half extents of the view at one unit of depth.
        Vector2 HalfExtent
        {
            get
            {
                float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                return new Vector2(h * aspect, h);
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            Vector2 half = HalfExtent;
            float nx = local.x / (half.x * local.z), ny = local.y / (half.y * local.z);
            return new Vector3(nx * 0.5f + 0.5f, ny * 0.5f + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = PixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        // The ray starts on the near plane; its direction is built in camera space, so far from the origin it loses no precision.
        public Ray ViewportPointToRay(Vector3 position)
        {
            Transform t = transform;
            Vector2 half = HalfExtent;
            Vector3 dir = t.rotation * new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, 1f);
            return new Ray(t.position + dir * nearClipPlane, dir.normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect p = PixelRect;
            return ViewportPointToRay(new Vector3(p.width > 0f ? (position.x - p.x) / p.width : 0f, p.height > 0f ? (position.y - p.y) / p.height : 0f, 0f));
        }

        // Nothing is drawn: the target is only cleared the way clearFlags says.
        public void Render()
        {
            if (targetTexture == null) return;
            // Skybox is handled here the same as SolidColor, filling the target with
            // backgroundColor, whereas Unity draws the skybox into the cleared area.
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) targetTexture.Fill(backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        int _renderId;

        public Rendering.ReflectionProbeMode mode { get; set; } = Rendering.ReflectionProbeMode.Baked;
        public Rendering.ReflectionProbeRefreshMode refreshMode { get; set; } = Rendering.ReflectionProbeRefreshMode.OnAwake;
        public Rendering.ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public Rendering.ReflectionProbeClearFlags clearFlags { get; set; } = Rendering.ReflectionProbeClearFlags.Skybox;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int importance { get; set; } = 1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public bool boxProjection { get; set; }
        public Texture customBakedTexture { get; set; }
        public Texture realtimeTexture { get; set; }

        // Nothing is rendered; a realtime probe gets a cleared cube face texture of its resolution.
        public int RenderProbe()
        {
            if (realtimeTexture == null) realtimeTexture = new RenderTexture(resolution, resolution, 16, RenderTextureFormat.Default) { name = "ReflectionProbe" };
            return ++_renderId;
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Light sun { get; set; }
        public static bool fog { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Copies source into dest, each dest texel sampling source at uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest falls back to RenderTexture.active here, and with none active nothing is
            // written; Unity instead targets the main camera's targetTexture, or else the screen.
            RenderTexture target = dest != null ? dest : RenderTexture.active;
            if (source == null || target == null) return;
            for (int y = 0; y < target._height; y++)
                for (int x = 0; x < target._width; x++)
                {
                    float u = (x + 0.5f) / target._width * scale.x + offset.x;
                    float v = (y + 0.5f) / target._height * scale.y + offset.y;
                    target._pixels[y * target._width + x] = source.Sample(u, v);
                }
        }
    }
}
