/*
 * Places a feast prefab on the studio table, turns its long side along x, scales it to fit the
 * work width and the surface depth, and seats its bottom on the surface. Levels are set full while
 * measuring, then set to the requested fill. It returns null for missing inputs or zero-size
 * bounds.
 */
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Bir yiyeceği Studio sahnesine koymanın ve ölçüsünü tezgâha göre almanın ortak yolu.
    /// </summary>
    internal static class FeastStudio
    {
        public static StudioProp Place(Studio studio, SurfaceScene table, GameObject prefab,
            float fit, float shiftX, float fill, out FeastLevels levels, float depthFit = 0.9f)
        {
            levels = null;
            if (studio == null || table == null || prefab == null) return null;

            StudioProp prop = studio.AddPrefab(prefab,
                studio.ToLocal(table.SurfaceCenter + Vector3.up * 0.5f),
                Quaternion.identity, "FeastModel");
            if (prop == null) return null;
            levels = FeastLevels.Read(prefab, prop.Root);
            levels.Set(1f);

            Transform t = prop.Root.transform;
            Bounds b = prop.GetBounds();
            if (b.size == Vector3.zero) { studio.RemoveProp(prop); return null; }

            if (b.size.z > b.size.x) { t.rotation = Quaternion.Euler(0f, 90f, 0f) * t.rotation; b = prop.GetBounds(); }
            float s = table.WorkWidth * fit / Mathf.Max(0.01f, b.size.x);

            // For example, WorkWidth 1 with fit 1 and a width of 0.5 gives 2, while a depth of 0.6
            // × 1.4 over 0.3 gives 2.8. The smaller value, 2, is used after clamping to 0.05–8.
            s = Mathf.Min(s, table.SurfaceSize.z * depthFit / Mathf.Max(0.01f, b.size.z));
            t.localScale = t.localScale * Mathf.Clamp(s, 0.05f, 8f);

            b = prop.GetBounds();
            Vector3 at = table.SurfaceCenter + new Vector3(table.WorkWidth * shiftX, 0f, 0f);
            // Moves the bounds centre to the target x and z, and the bottom to 0.005 above the
            // surface.
            t.position += new Vector3(at.x - b.center.x, at.y + 0.005f - b.min.y, at.z - b.center.z);
            levels.Set(fill);
            return prop;
        }
    }
}
