/*
 * Builds the work surface that a cooking step is played on in a studio scene, and places items on
 * it. The static builders add a prop to the Studio (a found game piece, a station prefab or a
 * procedurally textured stump) and return a SurfaceScene with the surface's top-centre point and
 * size, or null when anything is missing. Callers then use PlaceItem to set items on that surface,
 * StretchX to widen it along x and SetVisible to show or hide it. SurfaceCenter is read as a world
 * position: PlaceItem converts it with studio.ToLocal before spawning.
 */
using System;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Stüdyoya kondurulan çalışma yüzeyini (tezgah, kütük, havan, istasyon) temsil eder.
    /// </summary>
    public class SurfaceScene
    {
        /// <summary>
        /// Yüzeyi taşıyan stüdyo prop'u — yoksa null.
        /// </summary>
        public StudioProp Piece;
        /// <summary>
        /// Top face of the surface: x and z are the centre of the chosen renderer's bounds, and y
        /// is its top (bounds max.y).
        /// </summary>
        public Vector3 SurfaceCenter;
        /// <summary>
        /// Full extents of the surface. WorkWidth caps x at twice z, so a size of (2, h, 0.6) gives
        /// min(2, 1.2) = 1.2.
        /// </summary>
        public Vector3 SurfaceSize;

        /// <summary>
        /// Çalışma genişliği, derinliğin en çok bu katı olabilir.
        /// </summary>
        public const float WorkAspect = 2f;

        /// <summary>
        /// Çalışma alanı: x ekseni (ritim ekseni), derinliğin WorkAspect katıyla sınırlanır.
        /// </summary>
        public float WorkWidth => Mathf.Min(SurfaceSize.x, SurfaceSize.z * WorkAspect);

        public void SetVisible(bool visible)
        {
            // Does nothing when no prop was built.
            if (Piece != null) Piece.SetActive(visible);
        }

        /// <summary>
        /// BuildStump clears this flag, so StretchX never changes a stump.
        /// </summary>
        public bool Stretchable = true;

        /// <summary>
        /// Yüzeyi stüdyoda x ekseninde gererek büyütür.
        /// Parçanın kendi dönüşümü bozulmasın diye rotasyonsuz bir pivotun altına alınır; ondan sonra temiz bir çarpan.
        /// </summary>
        private StudioProp _stretchPivot;

        /// <summary>
        /// The first call with a factor above 1.001 creates the pivot and moves the piece under it.
        /// Later calls only set the pivot's x scale, so factors do not add up: 1.5 followed by 1.2
        /// ends at 1.2.
        /// </summary>
        public void StretchX(Studio studio, float factor)
        {
            if (Piece == null || Piece.Root == null || studio == null || !Stretchable) return;
            // The pivot is rebuilt if it was never made or its root object has since been
            // destroyed.
            if (_stretchPivot == null || _stretchPivot.Root == null)
            {
                // When no stretch is needed, no pivot is created and the piece keeps its parent.
                if (factor <= 1.001f) return;
                GameObject pivotGo = new GameObject("SurfaceStretch");
                // The pivot sits at the surface centre with no rotation, so scaling it stretches
                // the piece along world x around that centre.
                pivotGo.transform.position = SurfaceCenter;
                pivotGo.transform.rotation = Quaternion.identity;
                _stretchPivot = studio.AddObject(pivotGo, "SurfaceStretch");
                if (_stretchPivot == null) return;
                // The true flag keeps the piece's world position, rotation and scale while it is
                // reparented.
                Piece.Root.transform.SetParent(_stretchPivot.Root.transform, true);
            }
            // Factors below 1 are raised to 1, so this can widen the piece but never shrink it.
            // For example, 0.8 gives (1, 1, 1).
            _stretchPivot.Root.transform.localScale = new Vector3(Mathf.Max(1f, factor), 1f, 1f);
        }

        /// <summary>
        /// Kasap tezgahını bulur ve kopyalayıp stüdyoya kondurur.
        /// </summary>
        public static SurfaceScene BuildButcher(Studio studio)
        {
            // Uses the same (150, 0, 0) offset as BuildFromStation. A null result means no
            // matching piece was found.
            return Build(studio, "butcher", new Vector3(150f, 0f, 0f), L.T("surface.butcher_s_table"));
        }

        /// <summary>
        /// Kesme kütüğü: ahşap dokulu bir silindir ve üstünde halkalı, ince bir kapak.
        /// </summary>
        private const float StumpDiameter = 1f;
        private const float StumpHeight = 0.75f;
        private const float StumpTopInset = 0.94f;
        private const int StumpTopTex = 32;
        private const float StumpRingSpacing = 2.6f;
        /// <summary>
        /// Cached in static fields, so the materials are built once and shared by every stump.
        /// </summary>
        private static Material _stumpBarkMat;
        private static Material _stumpTopMat;

        public static SurfaceScene BuildStump(Studio studio)
        {
            if (studio == null) return null;
            // Shifts the shared offset (150, 0, 0) by the negated result of studio.ToLocal for the
            // world origin, so root can be positioned directly.
            Vector3 origin = new Vector3(150f, 0f, 0f) - studio.ToLocal(Vector3.zero);

            GameObject root = new GameObject("ChoppingStump");
            root.transform.position = origin;

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            body.transform.SetParent(root.transform, false);
            // The built-in cylinder is 2 units tall, so a y scale of 0.375 gives a 0.75 m body.
            // Raising it by half its height puts its base at y = 0.
            body.transform.localPosition = new Vector3(0f, StumpHeight * 0.5f, 0f);
            body.transform.localScale = new Vector3(StumpDiameter, StumpHeight * 0.5f, StumpDiameter);

            // Üst yüzey: gövdenin biraz içinde kalan ince bir kapak.
            GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cap.transform.SetParent(root.transform, false);
            // The cap is 0.006 m tall and centred 0.003 above the body, so it spans 0.75 to 0.756.
            // That top becomes SurfaceCenter.y.
            cap.transform.localPosition = new Vector3(0f, StumpHeight + 0.003f, 0f);
            // Diameter 0.94 against the body's 1, which leaves a 0.03 m rim of bark showing around
            // the cap.
            cap.transform.localScale = new Vector3(StumpTopInset, 0.003f, StumpTopInset);

            // The bark tiles 4 times around the cylinder and once vertically, so its 16 columns
            // repeat into 64 around the trunk.
            if (_stumpBarkMat == null) _stumpBarkMat = MakeStumpMaterial("CookingQTE_StumpBark", MakeBarkTexture(), new Vector2(4f, 1f));
            if (_stumpTopMat == null) _stumpTopMat = MakeStumpMaterial("CookingQTE_StumpTop", MakeRingTexture(), Vector2.one);
            // sharedMaterial is used so every stump points at the one cached material. If material
            // creation failed, the primitive keeps its default material.
            if (_stumpBarkMat != null) body.GetComponent<MeshRenderer>().sharedMaterial = _stumpBarkMat;
            if (_stumpTopMat != null) cap.GetComponent<MeshRenderer>().sharedMaterial = _stumpTopMat;

            StudioProp prop = studio.AddObject(root, "ChoppingStump");
            if (prop == null)
            {
                // The hierarchy is created outside the studio, so it is destroyed here if the
                // studio refuses it.
                UnityEngine.Object.Destroy(root);
                return null;
            }
            Log.Info($"[ChefsKiss] Kesme kütüğü stüdyoya kondu ({StumpDiameter:0.00} m)");

            float surfaceInset = StumpTopInset;
            // Both x and z are the cap diameter (0.94). y is the stump height. SurfaceCenter.y is
            // the top of the cap.
            return new SurfaceScene
            {
                Piece = prop,
                SurfaceCenter = origin + Vector3.up * (StumpHeight + 0.006f),
                SurfaceSize = new Vector3(surfaceInset, StumpHeight, surfaceInset),
                Stretchable = false
            };
        }

        /// <summary>
        /// Kesme kütüğünün materyali: oyunun ahşap materyali bulunursa kopyalanıp dokuları temizlenir,
        /// yoksa Standard shader kullanılır; doku ve tekrar bizim.
        /// </summary>
        private static Material MakeStumpMaterial(string name, Texture2D tex, Vector2 tiling)
        {
            Material mat;
            // Clones the wood material when one is found, to keep that shader's look. The standard
            // shader is used only as a fallback.
            Material wood = SkewerStep.FindWoodMaterial();
            if (wood != null)
            {
                mat = new Material(wood);
                mat.name = name;
                // Clears every texture slot, including any normal or detail maps, so only the
                // procedural texture set below shows.
                foreach (string property in mat.GetTexturePropertyNames())
                    mat.SetTexture(property, null);
            }
            else
            {
                Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
                // This is the only path that returns null. Callers then leave the renderer's
                // default material in place.
                if (shader == null) return null;
                mat = new Material(shader) { name = name };
            }
            // Each property is set only if the chosen shader has it, so a wood shader without
            // these names still produces a usable material.
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", tex);
                mat.SetTextureScale("_MainTex", tiling);
            }
            // Tam beyaz ton: renk yalnızca dokudan gelir.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            // A low gloss and zero metal value give a matte, wood-like finish under the standard
            // shader's property names.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.05f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        /// <summary>
        /// Kütük dokusunun renkleri: ahşap, halka ve kabuk.
        /// </summary>
        private static readonly Color StumpWood = new Color(0.80f, 0.62f, 0.40f, 1f);
        private static readonly Color StumpRing = new Color(0.64f, 0.46f, 0.28f, 1f);
        private static readonly Color StumpBark = new Color(0.34f, 0.23f, 0.14f, 1f);

        /// <summary>Kütüğün üst yüzeyi: yıllık halkalar, koyu merkez, kabuk kenarı ve iki çatlak.</summary>
        private static Texture2D MakeRingTexture()
        {
            // A 32×32 texture gives centre 15.5 and radius 16. With the distance thresholds below,
            // the bark edge starts at r = 14.4 and the crack zone runs from 5.6 to 14.4.
            const int n = StumpTopTex;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "CookingQTE_StumpRings";
            // The fixed seed makes the texture the same every time. The per-pixel draws happen in
            // row order, so changing the loop order or the number of draws changes the pattern.
            System.Random rnd = new System.Random(1717);
            float center = (n - 1) * 0.5f;
            float radius = n * 0.5f;
            // Merkezden dışa uzanan iki çatlağın açıları.
            float a0 = (float)rnd.NextDouble() * Mathf.PI * 2f;
            // The second crack is 2.3 radians (about 132°) from the first.
            float a1 = a0 + 2.3f;
            Color[] pixels = new Color[n * n];
            for (int yi = 0; yi < n; yi++)
                for (int xi = 0; xi < n; xi++)
                {
                    float dx = xi - center;
                    float dy = yi - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Adds 0.6 × sin(3θ + 1.3) to the radius, so each ring swells and dents three
                    // times around the centre.
                    float wob = r + 0.6f * Mathf.Sin(Mathf.Atan2(dy, dx) * 3f + 1.3f);
                    Color c = StumpWood;
                    // A dark band 0.9 px wide every 2.6 px, so about a third of the wood area is
                    // ring colour. For example, wob = 5.5 gives Repeat(5.5, 2.6) = 0.3, which
                    // falls in a ring.
                    if (Mathf.Repeat(wob, StumpRingSpacing) < 0.9f) c = StumpRing;
                    // The later checks override the earlier ones: first the dark core (r < 1.2),
                    // then the bark edge. For example, pixel (31, 15) has r ≈ 15.51, which is past
                    // 14.4, so it becomes bark.
                    if (r < 1.2f) c = StumpRing * 0.85f;
                    if (r > radius - 1.6f) c = StumpBark;
                    float a = Mathf.Atan2(dy, dx);
                    // Cracks are drawn only between 35% of the radius and the bark edge. Their
                    // angular half-widths are 3° and 2.5°.
                    if (r > radius * 0.35f && r < radius - 1.6f)
                    {
                        if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, a0 * Mathf.Rad2Deg)) < 3f ||
                            Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, a1 * Mathf.Rad2Deg)) < 2.5f)
                        {
                            // 0.75 darkens the crack color.
                            c = StumpRing * 0.75f;
                        }
                    }
                    // Brightness varies between 0.94 and 1.06. Multiplying a Color scales alpha
                    // too, so alpha is reset to 1 on the next line.
                    c *= 0.94f + 0.12f * (float)rnd.NextDouble();
                    c.a = 1f;
                    pixels[yi * n + xi] = c;
                }
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>Kütüğün gövdesi: dikey şeritli kabuk dokusu.</summary>
        private static Texture2D MakeBarkTexture()
        {
            const int n = 16;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "CookingQTE_StumpBark";
            System.Random rnd = new System.Random(2929);
            float[] colStyle = new float[n];
            // Every fourth column (0, 4, 8, 12) is a fixed dark stripe at 0.72. The other columns
            // draw a random shade from 0.9 to 1.1. The random draw is taken only for non-stripe
            // columns.
            for (int c = 0; c < n; c++) colStyle[c] = (c % 4 == 0 ? 0.72f : 0.9f + 0.2f * (float)rnd.NextDouble());
            Color[] pixels = new Color[n * n];
            for (int yi = 0; yi < n; yi++)
                for (int xi = 0; xi < n; xi++)
                {
                    // Each pixel makes two random draws: one for a 0.93 to 1.07 variation and one
                    // for the chance of darkening.
                    float v = colStyle[xi] * (0.93f + 0.14f * (float)rnd.NextDouble());
                    // About 7% of pixels are darkened further, again by a factor of 0.75.
                    if (rnd.NextDouble() > 0.93) v *= 0.75f;
                    Color c = StumpBark * v;
                    c.a = 1f;
                    pixels[yi * n + xi] = c;
                }
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Havanı bulur ve kopyalayıp stüdyoya kondurur.
        /// </summary>
        public static SurfaceScene BuildMortar(Studio studio)
        {
            // A null result means no mortar piece was found, which Build logs as a warning.
            return Build(studio, "mortar", new Vector3(300f, 0f, 0f), "Havan-tokmak");
        }

        /// <summary>
        /// Öğeyi yüzeyin üstüne koyar: uzun kenarını x eksenine çevirir, yüzeyin boyutuna göre
        /// ölçekler ve yüzeyin ortasına oturtur.
        /// </summary>
        public StudioProp PlaceItem(Studio studio, GameObject itemPrefab, string name, float ItemScale = 2.5f,
            float MinLengthFraction = 0.35f, float MaxLengthFraction = 0.75f, float MaxDepthFraction = 0.45f)
        {
            // Returns null if the prefab cannot be added or has empty bounds. In the empty-bounds
            // case the prop is removed first.
            if (studio == null || itemPrefab == null) return null;
            // Spawns 0.5 m above the surface, since the final position is set from the bounds
            // later.
            Vector3 spawnAt = studio.ToLocal(SurfaceCenter + Vector3.up * 0.5f);
            StudioProp prop = studio.AddPrefab(itemPrefab, spawnAt, Quaternion.identity, name);
            if (prop == null) return null;

            Transform rootTransform = prop.Root.transform;
            Bounds bounds = prop.GetBounds();
            // Empty bounds mean no size to measure, and a zero size would break the scale maths
            // below.
            if (bounds.size == Vector3.zero)
            {
                studio.RemoveProp(prop);
                return null;
            }
            // Dik duran öğeyi yatır.
            if (bounds.size.x < bounds.size.y && bounds.size.x <= bounds.size.z)
                rootTransform.rotation = Quaternion.Euler(0f, 0f, 90f) * rootTransform.rotation;
            else if (bounds.size.z < bounds.size.y && bounds.size.z < bounds.size.x)
                rootTransform.rotation = Quaternion.Euler(90f, 0f, 0f) * rootTransform.rotation;

            // Uzun kenar x ekseni boyunca olsun.
            bounds = prop.GetBounds();
            // The rotations are pre-multiplied, so they turn about world axes. This one swaps z
            // and x, leaving x as the long side.
            if (bounds.size.z > bounds.size.x)
            {
                rootTransform.rotation = Quaternion.Euler(0f, 90f, 0f) * rootTransform.rotation;
                bounds = prop.GetBounds();
            }

            // Uzunluk yüzey genişliğinin en az MinLengthFraction, en çok MaxLengthFraction katı;
            // derinlik de MaxDepthFraction ile sınırlı.
            float itemLength = Mathf.Max(0.01f, bounds.size.x);
            // Example with surface x = 2 and z = 0.8, an item 1.0 long and 0.1 deep, and ItemScale
            // 2.5: the length would be 2.5, which is over the 1.5 maximum, so scale becomes 1.5.
            // The depth cap allows up to 0.36 / 0.1 = 3.6, so 1.5 stands.
            float scale = ItemScale;
            // The lower bound is applied first and the upper bound second, so if the two conflict
            // the maximum wins.
            if (itemLength * scale < SurfaceSize.x * MinLengthFraction)
                scale = SurfaceSize.x * MinLengthFraction / itemLength;
            if (itemLength * scale > SurfaceSize.x * MaxLengthFraction)
                scale = SurfaceSize.x * MaxLengthFraction / itemLength;
            // The depth cap can push the length back below the minimum. The 0.2 to 8 clamp has the
            // final say.
            scale = Mathf.Min(scale, SurfaceSize.z * MaxDepthFraction / Mathf.Max(0.01f, bounds.size.z));
            scale = Mathf.Clamp(scale, 0.2f, 8f);
            // Multiplies the existing scale, so the prefab's own scale is kept in proportion.
            rootTransform.localScale = rootTransform.localScale * scale;
            bounds = prop.GetBounds();

            // Yüzeyin ortasına, hafifçe üstüne oturt.
            Vector3 delta = new Vector3(
                SurfaceCenter.x - bounds.center.x,
                SurfaceCenter.y + 0.005f - bounds.min.y,
                SurfaceCenter.z - bounds.center.z);
            // Centres the item on the surface in x and z, and sets its lowest point 0.005 m above
            // the top face.
            rootTransform.position += delta;
            return prop;
        }

        /// <summary>
        /// İstasyon parçalarının listesi yalnızca bir kez loglanır.
        /// </summary>
        private static bool _stationDumped;

        /// <summary>
        /// Pişirme istasyonunun prefab'ını stüdyoya kondurur; yüzey olarak kesme tahtası,
        /// yoksa en geniş parça kullanılır.
        /// </summary>
        public static SurfaceScene BuildFromStation(Studio studio, CraftingStation station, string label)
        {
            if (studio == null || station == null || ZNetScene.instance == null) return null;
            // The prefab is looked up by the name that Studio.PrefabName gives for the live
            // station object, not cloned from the station itself.
            GameObject prefab = ZNetScene.instance.GetPrefab(Studio.PrefabName(station.gameObject));
            if (prefab == null) return null;

            // Taken from the station in the world before its copy is added to the studio.
            studio.LightReference = station.transform.rotation;
            studio.ProbeAnchor = station.transform;
            StudioProp prop = studio.AddPrefab(prefab, new Vector3(150f, 0f, 0f), Quaternion.identity, "PrepStation");
            if (prop == null) return null;

            Renderer board = null;
            Renderer widest = null;
            float widestArea = 0f;
            System.Text.StringBuilder names = new System.Text.StringBuilder($"[ChefsKiss] {label} parçaları:\n");
            foreach (Renderer r in prop.Root.GetComponentsInChildren<Renderer>())
            {
                // Disabled renderers and particle renderers are skipped, so effects never count as
                // a surface.
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                names.Append("  ").Append(r.name).Append("  ").Append(r.bounds.size.ToString("F2")).Append("\n");
                string low = r.name.ToLowerInvariant();
                // The first renderer whose lowercased name contains board, cutting or chop wins.
                // Later matches are ignored.
                if (board == null && (low.Contains("board") || low.Contains("cutting") || low.Contains("chop"))) board = r;
                // The area is the x × z footprint of the world-space bounds. The strict
                // greater-than keeps the first of two equal areas and never picks a zero-area
                // renderer.
                float area = r.bounds.size.x * r.bounds.size.z;
                if (area > widestArea) { widestArea = area; widest = r; }
            }
            // A static flag, so the part list is logged only for the first station built, whatever
            // its label.
            if (!_stationDumped)
            {
                _stationDumped = true;
                Log.Info(names.ToString());
            }

            // A named cutting board is preferred over a larger part. If neither exists, the prop
            // is removed and null is returned.
            Renderer surface = board != null ? board : widest;
            if (surface == null)
            {
                studio.RemoveProp(prop);
                return null;
            }
            Bounds b = surface.bounds;
            Log.Info($"[ChefsKiss] {label} stüdyoya kondu: {prefab.name}, yüzey '{surface.name}'" +
                $"{(board != null ? " (kesme tahtası)" : " (en geniş parça)")} {b.size.x:0.00} x {b.size.z:0.00} m");
            // StationSurfaceScale is 1, so SurfaceSize currently equals the chosen renderer's
            // bounds size.
            return new SurfaceScene
            {
                Piece = prop,
                SurfaceCenter = new Vector3(b.center.x, b.max.y, b.center.z),
                SurfaceSize = new Vector3(b.size.x, b.size.y, b.size.z) * StationSurfaceScale,
            };
        }

        /// <summary>İstasyon yüzeyinin boyutuna uygulanan çarpan.</summary>
        public const float StationSurfaceScale = 1f;

        public static SurfaceScene Build(Studio studio, string keyword, Vector3 offset, string label)
        {
            // Both a missing studio and a missing prefab give null. Only the missing prefab also
            // logs a warning.
            if (studio == null || ZNetScene.instance == null) return null;
            GameObject prefab = FindPiecePrefab(keyword);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"[ChefsKiss] {label} bulunamadı, bu adım 2D olacak");
                return null;
            }
            return BuildFromPrefab(studio, prefab, offset, label);
        }

        /// <summary>
        /// Bilinen bir prefab'dan yüzey: en geniş renderer'ın üst yüzü kullanılır.
        /// </summary>
        public static SurfaceScene BuildFromPrefab(Studio studio, GameObject prefab, Vector3 offset, string label)
        {
            if (studio == null || prefab == null) return null;
            // The prop is named after the prefab in lowercase.
            StudioProp prop = studio.AddPrefab(prefab, offset, Quaternion.identity, prefab.name.ToLowerInvariant());
            if (prop == null) return null;

            Renderer widest = null;
            float widestArea = 0f;
            foreach (Renderer r in prop.Root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                // Uses the same widest-footprint rule as BuildFromStation, but here there is no
                // board preference.
                float area = r.bounds.size.x * r.bounds.size.z;
                if (area > widestArea) { widestArea = area; widest = r; }
            }
            if (widest == null)
            {
                studio.RemoveProp(prop);
                return null;
            }
            Bounds b = widest.bounds;
            Log.Info($"[ChefsKiss] {label} stüdyoya kondu: {prefab.name} (yüzey {b.size.x:0.00} x {b.size.z:0.00} m)");
            // SurfaceSize is the widest renderer's bounds size with no scaling.
            return new SurfaceScene
            {
                Piece = prop,
                SurfaceCenter = new Vector3(b.center.x, b.max.y, b.center.z),
                SurfaceSize = b.size,
            };
        }

        /// <summary>
        /// Returns the first prefab, in list order, whose lowercased name contains keyword and that
        /// has a Piece component. The keyword must be lowercase to match, and "butcher" and
        /// "mortar" both are.
        /// </summary>
        private static GameObject FindPiecePrefab(string keyword)
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                if (!prefab.name.ToLowerInvariant().Contains(keyword)) continue;
                if (prefab.GetComponent<Piece>() == null) continue;
                return prefab;
            }
            return null;
        }

    }
}
