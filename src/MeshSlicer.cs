/*
 * Cuts a readable mesh along a plane into two new meshes, copying each source submesh and adding a
 * cap submesh on each side. Slice first records every vertex's signed distance to the plane, then
 * sorts each triangle. Whole triangles go to one Builder; straddling ones are split at
 * interpolated cut vertices and also yield one segment of the cut outline. Segment endpoints are
 * welded into shared points, and BuildLoops chains the segments into rings. Each Builder's Cap
 * flattens those rings onto the plane, drops straight-line vertices and fills them with EarClip
 * triangles before Build makes the Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CookingQTE;

internal static class MeshSlicer
{
    // Plane'e göre iki yarıya böler: pozitif taraf (normal yönü) pos, diğeri neg.
    // Birleşik mesh için submesh başına üçgen sayılır; vertex'ler yeniden inşa edilir.
    // Yarıklar düz bir kapakla kapatılır; kapak, yarık çevrimini ear-clipping ile
    // üçgenleştirir.
    public static bool Slice(Mesh mesh, Plane plane, out Mesh pos, out Mesh neg)
    {
        // Cap texture coordinates use one UV unit per mesh unit.
        return Slice(mesh, plane, 1f, out pos, out neg);
    }

    public static bool Slice(Mesh mesh, Plane plane, float uvPerUnit, out Mesh pos, out Mesh neg)
    {
        pos = null;
        neg = null;
        // Returns false with both outputs null when the mesh is missing, not CPU-readable or has
        // no vertices.
        if (mesh == null || !mesh.isReadable) return false;
        var s = new Src { V = mesh.vertices };
        if (s.V == null || s.V.Length == 0) return false;
        Vector3[] n = mesh.normals;
        Vector2[] uv = mesh.uv;
        Vector4[] tg = mesh.tangents;
        Color[] col = mesh.colors;
        // An optional attribute array is kept only when its length matches the vertex count;
        // otherwise the builders fill defaults (normal up, zero UV, tangent (1,0,0,1), white).
        s.N = (n != null && n.Length == s.V.Length) ? n : null;
        s.UV = (uv != null && uv.Length == s.V.Length) ? uv : null;
        s.T = (tg != null && tg.Length == s.V.Length) ? tg : null;
        s.C = (col != null && col.Length == s.V.Length) ? col : null;
        s.D = new float[s.V.Length];
        for (int i = 0; i < s.V.Length; i++)
            s.D[i] = plane.GetDistanceToPoint(s.V[i]);

        int sc = mesh.subMeshCount;
        // posSide collects the non-negative side and negSide the negative side; each has one
        // extra submesh, at index sc, for its cap.
        var posSide = new Builder(s, sc) { UvPerUnit = uvPerUnit };
        var negSide = new Builder(s, sc) { UvPerUnit = uvPerUnit };
        var segs = new List<int[]>();
        var points = new List<Vector3>();
        var ids = new Dictionary<Vector3Int, int>();
        // The weld cell scales with the mesh: a bounds diagonal of 2 gives 2e-5, with 1e-7 as the
        // floor; cut points that round into the same cell share one point id.
        float weld = Mathf.Max(1e-7f, mesh.bounds.size.magnitude * 1e-5f);

        for (int sub = 0; sub < sc; sub++)
        {
            int[] t = mesh.GetTriangles(sub);
            for (int k = 0; k + 2 < t.Length; k += 3)
            {
                int a = t[k], b = t[k + 1], c = t[k + 2];
                // A vertex exactly on the plane counts as positive, so each cut edge joins a
                // non-negative and a negative distance and the divisor D[a] - D[b] is never zero.
                bool pa = s.D[a] >= 0f, pb = s.D[b] >= 0f, pc = s.D[c] >= 0f;
                if (pa && pb && pc)
                { posSide.Tri(sub, posSide.Orig(a), posSide.Orig(b), posSide.Orig(c)); continue; }
                if (!pa && !pb && !pc)
                { negSide.Tri(sub, negSide.Orig(a), negSide.Orig(b), negSide.Orig(c)); continue; }
                // lone is the position of the vertex alone on its side: pa = pb = true and pc =
                // false give 2, so o = c, n1 = a, n2 = b, a rotation that keeps the original
                // winding.
                int lone = pa == pb ? 2 : (pa == pc ? 1 : 0);
                int o = (lone == 0) ? a : (lone == 1 ? b : c);
                int n1 = (lone == 0) ? b : (lone == 1 ? c : a);
                int n2 = (lone == 0) ? c : (lone == 1 ? a : b);
                bool oPos = s.D[o] >= 0f;
                // big gets the corner triangle at o and small gets the remaining quad, split along
                // sc1 to n2; each builder makes both cut vertices so the halves meet on the same
                // edge.
                Builder big = oPos ? posSide : negSide, small = oPos ? negSide : posSide;
                int bc1 = big.Cut(o, n1), bc2 = big.Cut(o, n2);
                int sc1 = small.Cut(o, n1), sc2 = small.Cut(o, n2);
                big.Tri(sub, big.Orig(o), bc1, bc2);
                small.Tri(sub, sc1, small.Orig(n1), small.Orig(n2));
                small.Tri(sub, sc1, small.Orig(n2), sc2);
                // CutPoint interpolates in key order, so triangles sharing an edge get the
                // identical position; a segment whose two ends weld together is dropped.
                int p1 = PointId(CutPoint(s, Key(o, n1)), weld, points, ids);
                int p2 = PointId(CutPoint(s, Key(o, n2)), weld, points, ids);
                if (p1 != p2) segs.Add(new[] { p1, p2 });
            }
        }
        var loops = BuildLoops(points, segs);
        // The positive piece's open side looks against the plane normal, so its cap faces -normal
        // and the negative piece's cap faces +normal; both caps use the same loops.
        posSide.Cap(loops, -plane.normal);
        negSide.Cap(loops, plane.normal);
        bool hasColors = s.C != null;
        // A side with no triangles leaves its output null, so a mesh lying wholly on one side
        // returns true with one mesh.
        if (posSide.TriCount > 0) pos = posSide.Build(mesh.name + "_pos", hasColors);
        if (negSide.TriCount > 0) neg = negSide.Build(mesh.name + "_neg", hasColors);
        return pos != null || neg != null;
    }

    class Src
    {
        public Vector3[] V, N;
        public Vector2[] UV;
        public Vector4[] T;
        public Color[] C;
        public float[] D;
    }

    /// <summary>
    /// Both edge directions share one key, with the smaller index in the high 32 bits: Key(5, 2)
    /// and Key(2, 5) both pack 2 then 5.
    /// </summary>
    static long Key(int a, int b) => a >= b ? ((long)b << 32) | (uint)a : ((long)a << 32) | (uint)b;

    static Vector3 CutPoint(Src s, long key)
    {
        var a = (int)(key >> 32);
        var b = (int)(key & 0xffffffffL);
        // t is where the distance crosses zero along the edge: D[a] = 0.2 and D[b] = -0.6 give t =
        // 0.25.
        float t = s.D[a] / (s.D[a] - s.D[b]);
        return Vector3.Lerp(s.V[a], s.V[b], t);
    }

    static int PointId(Vector3 p, float q, List<Vector3> points, Dictionary<Vector3Int, int> ids)
    {
        var key = new Vector3Int(Mathf.RoundToInt(p.x / q), Mathf.RoundToInt(p.y / q), Mathf.RoundToInt(p.z / q));
        if (ids.TryGetValue(key, out var id)) return id;
        id = points.Count;
        points.Add(p);
        ids[key] = id;
        return id;
    }

    class Builder
    {
        readonly Src _s;
        /// <summary>
        /// These map source vertex indices and edge keys to this builder's vertices, so each source
        /// vertex or cut edge is emitted once per side however many triangles share it.
        /// </summary>
        readonly Dictionary<int, int> _orig = new Dictionary<int, int>();
        readonly Dictionary<long, int> _cut = new Dictionary<long, int>();
        public readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<Vector4> T = new List<Vector4>();
        public readonly List<Color> C = new List<Color>();
        public readonly List<List<int>> Sub = new List<List<int>>();
        public int TriCount;
        public float UvPerUnit = 1f;

        public Builder(Src s, int subCount)
        {
            _s = s;
            // One list per source submesh plus a final one, at index subCount, for the cap.
            for (int i = 0; i <= subCount; i++) Sub.Add(new List<int>());
        }

        int Add(Vector3 v, Vector3 n, Vector2 uv, Vector4 t, Color c)
        {
            V.Add(v); N.Add(n); UV.Add(uv); T.Add(t); C.Add(c);
            return V.Count - 1;
        }

        public int Orig(int i)
        {
            if (_orig.TryGetValue(i, out var id)) return id;
            id = Add(_s.V[i], _s.N != null ? _s.N[i] : Vector3.up, _s.UV != null ? _s.UV[i] : Vector2.zero,
                _s.T != null ? _s.T[i] : new Vector4(1f, 0f, 0f, 1f), _s.C != null ? _s.C[i] : Color.white);
            _orig[i] = id;
            return id;
        }

        public int Cut(int a, int b)
        {
            long k = Key(a, b);
            if (_cut.TryGetValue(k, out var id)) return id;
            float t = _s.D[a] / (_s.D[a] - _s.D[b]);
            id = Add(Vector3.Lerp(_s.V[a], _s.V[b], t),
                _s.N != null ? Vector3.Lerp(_s.N[a], _s.N[b], t).normalized : Vector3.up,
                _s.UV != null ? Vector2.Lerp(_s.UV[a], _s.UV[b], t) : Vector2.zero,
                _s.T != null ? Vector4.Lerp(_s.T[a], _s.T[b], t) : new Vector4(1f, 0f, 0f, 1f),
                _s.C != null ? Color.Lerp(_s.C[a], _s.C[b], t) : Color.white);
            _cut[k] = id;
            return id;
        }

        public void Tri(int sub, int a, int b, int c)
        {
            var list = Sub[sub];
            list.Add(a); list.Add(b); list.Add(c);
            TriCount++;
        }

        // Yarık düzleminde ear-clipping: yüzeyle uyumlu, konveks köşelere yayılır.
        public void Cap(List<List<Vector3>> loops, Vector3 facing)
        {
            int capSub = Sub.Count - 1;
            Vector3 f = facing.normalized;
            // u and w form an orthonormal basis in the plane. The helper axis is up unless f is
            // nearly vertical, where the cross product would be near zero. Since w = f × u, u × w
            // points along f.
            Vector3 u = Vector3.Cross(f, Mathf.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(f, u);
            var tan = new Vector4(u.x, u.y, u.z, 1f);
            foreach (var loop in loops)
            {
                var ring = DropCollinear(loop, u, w);
                if (ring.Count < 3) continue;
                var p = new List<Vector2>(ring.Count);
                foreach (var v in ring) p.Add(new Vector2(Vector3.Dot(v, u), Vector3.Dot(v, w)));
                var tris = MeshSlicer.EarClip(p);
                if (tris.Count == 0) continue; // üçgenleştirilemeyen yarık: kapak atlanır.
                int baseIdx = V.Count;
                // Cap vertices are added fresh with f as normal, u as tangent and planar UVs
                // scaled by UvPerUnit; a point 0.5 along u with UvPerUnit 2 gets U = 1. Indices
                // from EarClip are offset by baseIdx.
                foreach (var v in ring) Add(v, f, new Vector2(Vector3.Dot(v, u), Vector3.Dot(v, w)) * UvPerUnit, tan, Color.white);
                foreach (int i in tris) Sub[capSub].Add(baseIdx + i);
            }
        }

        static List<Vector3> DropCollinear(List<Vector3> loop, Vector3 u, Vector3 w)
        {
            var ring = new List<Vector3>(loop);
            bool changed = true;
            // Each removal restarts the scan, and the loop stops at three vertices, so the ring
            // never shrinks below a triangle.
            while (changed && ring.Count > 3)
            {
                changed = false;
                for (int i = 0; i < ring.Count; i++)
                {
                    Vector3 prev = ring[(i + ring.Count - 1) % ring.Count], cur = ring[i], next = ring[(i + 1) % ring.Count];
                    var d1 = new Vector2(Vector3.Dot(cur - prev, u), Vector3.Dot(cur - prev, w));
                    var d2 = new Vector2(Vector3.Dot(next - cur, u), Vector3.Dot(next - cur, w));
                    // A vertex goes when its two edges are parallel within a length-relative
                    // tolerance and point the same way: (0,0), (1,0), (2,0) give d1 = d2 = (1,0),
                    // cross 0, dot 1. A turn back (dot < 0) is kept.
                    if (Mathf.Abs(d1.x * d2.y - d1.y * d2.x) <= 1e-6f * (d1.magnitude * d2.magnitude + 1e-12f)
                        && Vector2.Dot(d1, d2) > 0f)
                    {
                        ring.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return ring;
        }

        public Mesh Build(string name, bool hasC)
        {
            var m = new Mesh { name = name };
            // 16-bit indices can't address more than 65535 vertices, so larger meshes switch to
            // 32-bit.
            if (V.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(V);
            m.SetNormals(N);
            m.SetUVs(0, UV);
            m.SetTangents(T);
            if (hasC) m.SetColors(C);
            m.subMeshCount = Sub.Count;
            for (int i = 0; i < Sub.Count; i++) m.SetTriangles(Sub[i], i, false);
            m.RecalculateBounds();
            return m;
        }
    }

    static List<List<Vector3>> BuildLoops(List<Vector3> points, List<int[]> segs)
    {
        var loops = new List<List<Vector3>>();
        var adj = new Dictionary<int, List<int>>();
        for (int i = 0; i < segs.Count; i++)
        {
            foreach (int p in segs[i])
            {
                if (!adj.TryGetValue(p, out var l))
                    adj[p] = l = new List<int>();
                l.Add(i);
            }
        }
        // Points with a single segment are tried first, so an open chain is walked from one end
        // rather than split at a middle point.
        var start = new List<int>();
        foreach (var kv in adj) if (kv.Value.Count == 1) start.Add(kv.Key);
        foreach (var kv in adj) if (kv.Value.Count != 1) start.Add(kv.Key);
        var used = new bool[segs.Count];
        foreach (int s0 in start)
        {
            foreach (int seg in adj[s0])
            {
                if (used[seg]) continue;
                var ring = new List<int> { s0 };
                int prev = s0, cur = seg;
                // The walk marks each segment used and moves to its other point, ending on return
                // to s0 or when no unused segment remains; the guard caps it at segs.Count + 1
                // steps.
                for (int guard = 0; guard <= segs.Count; guard++)
                {
                    used[cur] = true;
                    int a = segs[cur][0] == prev ? segs[cur][1] : segs[cur][0];
                    if (a == s0) break;
                    ring.Add(a);
                    prev = a;
                    cur = -1;
                    foreach (int o in adj[prev])
                        if (!used[o]) { cur = o; break; }
                    if (cur < 0) break;
                }
                // Chains of fewer than three points enclose no area and are discarded; an open
                // chain of three or more is returned like a closed one.
                if (ring.Count >= 3)
                {
                    var lp = new List<Vector3>(ring.Count);
                    foreach (int i in ring) lp.Add(points[i]);
                    loops.Add(lp);
                }
            }
        }
        return loops;
    }

    // Basit (yardımcı çokgensiz) çokgen için ear-clipping. İşaretli alana göre yönü alır.
    static List<int> EarClip(List<Vector2> p)
    {
        var tris = new List<int>();
        int n = p.Count;
        var idx = new List<int>(n);
        for (int i = 0; i < n; i++) idx.Add(i);
        // This shoelace sum is twice the signed area. A negative sum means the loop runs clockwise
        // in this basis, so the order is reversed to give convex corners a positive cross product.
        float area = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector2 a = p[i], b = p[(i + 1) % n];
            area += a.x * b.y - b.x * a.y;
        }
        if (area < 0f) idx.Reverse();
        int guard = 0;
        // Each pass clips the first ear it finds. If a pass finds none the loop stops, and the
        // last triangle is added only when exactly three vertices remain. Returned indices are
        // positions in p.
        while (idx.Count > 3 && guard++ < 10000)
        {
            bool clipped = false;
            for (int k = 0; k < idx.Count; k++)
            {
                int a0 = idx[(k - 1 + idx.Count) % idx.Count], b0 = idx[k], c0 = idx[(k + 1) % idx.Count];
                Vector2 a = p[a0], b = p[b0], c = p[c0];
                float cross = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                if (cross <= 1e-9f) continue; // reflex veya dejenere
                // An ear is also rejected when any other remaining vertex lies inside or on its
                // triangle.
                bool inside = false;
                foreach (int j in idx)
                {
                    if (j == a0 || j == b0 || j == c0) continue;
                    if (InTri(p[j], a, b, c)) { inside = true; break; }
                }
                if (inside) continue;
                tris.Add(a0); tris.Add(b0); tris.Add(c0);
                idx.RemoveAt(k);
                clipped = true;
                break;
            }
            if (!clipped) break;
        }
        if (idx.Count == 3)
        {
            tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
        }
        return tris;
    }

    static bool InTri(Vector2 q, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = (b.x - a.x) * (q.y - a.y) - (b.y - a.y) * (q.x - a.x);
        float d2 = (c.x - b.x) * (q.y - b.y) - (c.y - b.y) * (q.x - b.x);
        float d3 = (a.x - c.x) * (q.y - c.y) - (a.y - c.y) * (q.x - c.x);
        // Inclusive test for a counter-clockwise triangle: q must lie left of or on all three
        // edges.
        return d1 >= 0f && d2 >= 0f && d3 >= 0f;
    }
}
