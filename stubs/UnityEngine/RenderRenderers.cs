// Stand-in for UnityEngine (engine): Renderer and its kinds; bounds are the world box of the mesh or sprite, drawing is a no-op.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool[] _instanced = new bool[0];
        PropertyStore _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Transform probeAnchor { get; set; }

        // Local box of what this renderer draws; the base draws nothing.
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => transform != null ? TransformBounds(LocalBounds, transform.localToWorldMatrix) : LocalBounds;

        // The axis-aligned box around the eight transformed corners of a local box.
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                if (i == 0) { min = p; max = p; continue; }
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) { _materials = new Material[1]; _instanced = new bool[1]; }
                else { _materials = (Material[])_materials.Clone(); _instanced = (bool[])_instanced.Clone(); }
                _materials[0] = value;
                _instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _instanced = new bool[_materials.Length];
            }
        }

        // Reading material gives this renderer its own copy of the shared material the first time.
        public Material material
        {
            get => _materials.Length > 0 ? Instance(0) : null;
            set
            {
                sharedMaterial = value;
                _instanced[0] = true;
            }
        }

        Material Instance(int i)
        {
            if (_instanced[i] || _materials[i] == null) return _materials[i];
            _materials = (Material[])_materials.Clone();
            _instanced = (bool[])_instanced.Clone();
            var copy = (Material)_materials[i].CloneBase();
            copy.name = _materials[i].name + " (Instance)";
            _materials[i] = copy;
            _instanced[i] = true;
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new PropertyStore();
            _block.CopyFrom(properties.Values);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Values.Clear();
            if (_block != null) dest.Values.CopyFrom(_block);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                MeshFilter f = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;

        // There is no skinning here, so the baked pose is the bind pose of the shared mesh.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
            else mesh.Clear();
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override Bounds LocalBounds => sprite != null ? sprite.bounds : base.LocalBounds;
    }

    /// <summary>
    /// This stub has no positions or widths, so bounds is the zero-size box at the transform's
    /// position, whereas Unity's bounds enclose the drawn line.
    /// </summary>
    public sealed class LineRenderer : Renderer
    {
    }

    /// <summary>
    /// Bounds are also a zero-size box here, unlike Unity's, which cover the trail drawn so far.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
    }
}
