// Stand-in for UnityEngine (engine): GameObject.CreatePrimitive with real primitive meshes, a renderer and a collider.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Capsule, Plane and Quad; the values kept here match Unity's, so casts between
    /// ints and these names hold.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> _primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material _defaultMaterial;

        // The engine's primitive sizes: unit cube, sphere of radius 0.5, cylinder 2 high and 0.5 wide.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!_primitiveMeshes.TryGetValue(type, out Mesh mesh) || !mesh)
                _primitiveMeshes[type] = mesh = BuildPrimitive(type);
            if (!_defaultMaterial) _defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = _defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        static Mesh BuildPrimitive(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            const int seg = 24, rings = 16;
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 axis in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = axis.y != 0f ? Vector3.right : Vector3.up;
                        Vector3 w = Vector3.Cross(axis, u);
                        Quad(v, n, uv, t, axis * 0.5f, w * 0.5f, u * 0.5f, axis);
                    }
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, n, uv, t, seg, rings, k =>
                    {
                        float a = Mathf.PI * k / rings;
                        return (new Vector2(Mathf.Sin(a) * 0.5f, -Mathf.Cos(a) * 0.5f), new Vector2(Mathf.Sin(a), -Mathf.Cos(a)));
                    });
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, t, seg, 1, k => (new Vector2(0.5f, k == 0 ? -1f : 1f), new Vector2(1f, 0f)));
                    foreach (float y in new[] { -1f, 1f })
                    {
                        int c = v.Count;
                        v.Add(new Vector3(0f, y, 0f)); n.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                        for (int s = 0; s <= seg; s++)
                        {
                            float a = 2f * Mathf.PI * s / seg;
                            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f)); n.Add(new Vector3(0f, y, 0f));
                            uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                            if (s < seg) t.AddRange(y > 0f ? new[] { c, c + s + 2, c + s + 1 } : new[] { c, c + s + 1, c + s + 2 });
                        }
                    }
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            return mesh;
        }

        static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 c, Vector3 right, Vector3 up, Vector3 normal)
        {
            int i = v.Count;
            v.Add(c - right - up); v.Add(c + right - up); v.Add(c - right + up); v.Add(c + right + up);
            for (int k = 0; k < 4; k++) n.Add(normal);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
            // Wound so the cross product of each triangle's edges points along the normal, as RecalculateNormals reads it.
            if (Vector3.Dot(Vector3.Cross(right, up), normal) > 0f) t.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i + 3 });
            else t.AddRange(new[] { i, i + 2, i + 1, i + 2, i + 3, i + 1 });
        }

        // Revolves a profile (radius, height) and its normal (radial, vertical) around the Y axis.
        static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int seg, int rings,
            System.Func<int, (Vector2 point, Vector2 normal)> profile)
        {
            int start = v.Count;
            for (int k = 0; k <= rings; k++)
            {
                var (p, pn) = profile(k);
                for (int s = 0; s <= seg; s++)
                {
                    float a = 2f * Mathf.PI * s / seg;
                    float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    v.Add(new Vector3(cos * p.x, p.y, sin * p.x));
                    n.Add(new Vector3(cos * pn.x, pn.y, sin * pn.x).normalized);
                    uv.Add(new Vector2((float)s / seg, (float)k / rings));
                    if (k < rings && s < seg)
                    {
                        int i = start + k * (seg + 1) + s, up = i + seg + 1;
                        t.AddRange(new[] { i, up, i + 1, i + 1, up, up + 1 });
                    }
                }
            }
        }
    }
}
