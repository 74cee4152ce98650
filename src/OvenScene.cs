using System.Collections.Generic;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Stone oven in the studio: a stripped copy of the station, its fire mouth, the floor the
    /// baked item sits on, and the flames the fire bar drives.
    /// </summary>
    public class OvenScene
    {
        public StudioProp Oven;
        public Bounds Frame;
        public Vector3 FireMouth;
        /// <summary>Horizontal axes as seen from the camera: Front points at it, Back away.</summary>
        public Vector3 Right, Front, Back;
        public StudioShot Shot;
        /// <summary>Length the baked item is scaled to.</summary>
        public float ItemSize;

        const float SidePitch = 22f;
        const float ShotPadding = 1.05f;
        const float MouthHeight = 0.15f;     // fire mouth above the oven's base, of its height
        const float FloorHeight = 0.4f;      // baking floor above the base, of the height
        const float FloorForward = 0.25f;    // baking spot toward the mouth, of the half-depth
        const float ItemFraction = 0.35f;    // item length, of the oven's smaller width
        const float FlameSize = 0.18f;       // stand-in flame, of the oven's smaller width
        const float FlameEase = 2.5f;        // fire level change per second on screen
        static readonly Color FlameColor = new Color(1f, 0.55f, 0.15f, 1f);

        readonly List<Transform> _flames = new List<Transform>();
        readonly List<Vector3> _flameScale = new List<Vector3>();
        readonly List<GameObject> _logs = new List<GameObject>();
        SurfaceScene _floor;
        float _level = 1f, _shown = 1f;
        bool _burning = true, _hasLogs = true;

        public static OvenScene Build(Studio studio, CookingStation station)
        {
            if (studio == null || station == null || ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(Studio.PrefabName(station.gameObject));
            if (prefab == null) return null;
            studio.LightReference = station.transform.rotation;
            studio.ProbeAnchor = station.transform;
            var s = new OvenScene();
            s.Oven = studio.AddPrefab(prefab, Vector3.zero, Quaternion.identity, "Oven");
            if (s.Oven == null) return null;
            s.Frame = s.Oven.GetBounds();
            if (s.Frame.size == Vector3.zero)
            {
                studio.RemoveProp(s.Oven);
                return null;
            }
            FindParts(s.Oven.Root.transform, s._flames, s._logs);
            s.Layout();
            if (s._flames.Count == 0) s.AddStandInFlame();
            foreach (Transform f in s._flames) s._flameScale.Add(f.localScale);
            return s;
        }

        /// <summary>
        /// Flames are the parts with particles or lights or a fire-like name; logs are named
        /// after wood. A match's children are not listed again; logs may be null.
        /// </summary>
        internal static void FindParts(Transform t, List<Transform> flames, List<GameObject> logs)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                string n = c.name.ToLowerInvariant();
                if (n.Contains("fire") || n.Contains("flame") || c.GetComponent<ParticleSystem>() != null || c.GetComponent<Light>() != null)
                    flames.Add(c);
                else if (logs != null && (n.Contains("log") || n.Contains("wood") || n.Contains("fuel")))
                    logs.Add(c.gameObject);
                else FindParts(c, flames, logs);
            }
        }

        /// <summary>
        /// The mouth faces the side the flames lean to (toward the camera by default); the camera
        /// looks at it, the item sits on the floor just inside.
        /// </summary>
        void Layout()
        {
            Vector3 c = Frame.center, e = Frame.extents;
            Front = Vector3.back;
            if (_flames.Count > 0)
            {
                Vector3 sum = Vector3.zero;
                foreach (Transform f in _flames) sum += f.position;
                Vector3 lean = sum / _flames.Count - c;
                lean.y = 0f;
                if (lean.magnitude > Mathf.Min(e.x, e.z) * 0.2f) Front = lean.normalized;
            }
            Back = -Front;
            float yaw = Mathf.Atan2(-Front.x, -Front.z) * Mathf.Rad2Deg;
            Right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            float depth = Mathf.Abs(Vector3.Dot(e, new Vector3(Mathf.Abs(Front.x), 0f, Mathf.Abs(Front.z))));
            FireMouth = new Vector3(c.x, Frame.min.y + Frame.size.y * MouthHeight, c.z) + Front * depth;
            ItemSize = Mathf.Min(Frame.size.x, Frame.size.z) * ItemFraction;
            _floor = new SurfaceScene
            {
                SurfaceCenter = new Vector3(c.x, Frame.min.y + Frame.size.y * FloorHeight, c.z) + Front * depth * FloorForward,
                SurfaceSize = new Vector3(ItemSize, Frame.size.y, ItemSize),
                Stretchable = false
            };
            Shot = Studio.ShotSide(Frame, SidePitch, yaw, ShotPadding);
        }

        /// <summary>A glowing blob at the mouth when the oven model brings no fire of its own.</summary>
        void AddStandInFlame()
        {
            GameObject flame = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            flame.name = "OvenFlame";
            foreach (Collider col in flame.GetComponentsInChildren<Collider>()) Object.Destroy(col);
            Renderer r = flame.GetComponent<Renderer>();
            if (r != null) r.material.color = FlameColor;
            flame.layer = Studio.Layer;
            flame.transform.SetParent(Oven.Root.transform, true);
            flame.transform.position = FireMouth + Back * Mathf.Min(Frame.extents.x, Frame.extents.z) * 0.3f;
            flame.transform.localScale = Vector3.one * Mathf.Min(Frame.size.x, Frame.size.z) * FlameSize;
            _flames.Add(flame.transform);
        }

        /// <summary>Places an item on the baking floor, laid flat and scaled to ItemSize.</summary>
        public StudioProp PlaceItem(Studio studio, GameObject prefab, string name)
        {
            return _floor != null ? _floor.PlaceItem(studio, prefab, name, 2.5f, 1f, 1f, 1f) : null;
        }

        public void SetFire(bool burning, bool hasLogs)
        {
            if (burning != _burning)
                foreach (Transform f in _flames) if (f != null) f.gameObject.SetActive(burning);
            if (hasLogs != _hasLogs)
                foreach (GameObject l in _logs) if (l != null) l.SetActive(hasLogs);
            _burning = burning;
            _hasLogs = hasLogs;
        }

        /// <summary>Flame size: 0.55 cold, 1 in the band, up to 2.2 when too hot.</summary>
        public void SetFireLevel(float level) { _level = Mathf.Clamp(level, 0.55f, 2.2f); }

        /// <summary>Per frame: the flames ease toward the set level.</summary>
        public void SyncPose()
        {
            _shown = Mathf.MoveTowards(_shown, _level, FlameEase * Time.deltaTime);
            for (int i = 0; i < _flames.Count; i++)
                if (_flames[i] != null) _flames[i].localScale = _flameScale[i] * _shown;
        }
    }
}
