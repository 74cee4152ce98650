// Stand-in for UnityEngine (engine): Mesh and MeshFilter, with vertex data kept in memory and real bounds.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        int[][] _subMeshes = { new int[0] };
        Bounds _bounds;

        /// <summary>
        /// Always true in this stub, whereas in Unity a mesh imported without Read/Write enabled
        /// reports false and its data can't be read from scripts.
        /// </summary>
        public bool isReadable => true;
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds => _bounds;
        public int vertexCount => _vertices.Length;

        // Setting vertices recalculates the bounds, as the engine's default update flags do.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }

        public Vector3[] normals => (Vector3[])_normals.Clone();
        public Vector4[] tangents => (Vector4[])_tangents.Clone();
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = value != null ? (Color[])value.Clone() : new Color[0]; }

        // All submeshes' triangles in one list; setting it leaves a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // No index is checked against vertexCount here, while Unity rejects triangles that
                // reference vertices past the end of the vertex array and logs an error.
                _subMeshes = new[] { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                var next = new int[System.Math.Max(0, value)][];
                for (int i = 0; i < next.Length; i++) next[i] = i < _subMeshes.Length ? _subMeshes[i] : new int[0];
                _subMeshes = next;
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
            RecalculateBounds();
        }

        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals != null ? inNormals.ToArray() : new Vector3[0];
        public void SetTangents(List<Vector4> inTangents) => _tangents = inTangents != null ? inTangents.ToArray() : new Vector4[0];
        public void SetColors(List<Color> inColors) => _colors = inColors != null ? inColors.ToArray() : new Color[0];

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Any channel other than 0 is ignored in this stub, whereas Unity keeps a separate UV
            // set for each channel from 0 to 7.
            if (channel == 0) _uv = uvs != null ? uvs.ToArray() : new Vector2[0];
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            // Here a submesh index past the end grows subMeshCount to fit, whereas Unity logs a
            // submesh-out-of-bounds error and leaves the mesh unchanged.
            if (submesh >= _subMeshes.Length) subMeshCount = submesh + 1;
            _subMeshes[submesh] = triangles != null ? triangles.ToArray() : new int[0];
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _colors = new Color[0];
            _subMeshes = new[] { new int[0] };
            _bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex, as the engine does for shared vertices.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    int a = tris[k], b = tris[k + 1], c = tris[k + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Takes over another mesh's data; the arrays are never changed in place, so they can be shared.
        internal void CopyFrom(Mesh source)
        {
            _vertices = source._vertices;
            _normals = source._normals;
            _tangents = source._tangents;
            _uv = source._uv;
            _colors = source._colors;
            _subMeshes = (int[][])source._subMeshes.Clone();
            _bounds = source._bounds;
            indexFormat = source.indexFormat;
        }

        protected internal override Object CloneForInstantiate()
        {
            var copy = (Mesh)MemberwiseClone();
            copy._subMeshes = (int[][])_subMeshes.Clone();
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
