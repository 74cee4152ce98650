/*
 * Builds and animates a brief UI flash for a perfect hit, in one of four styles chosen from
 * config. Spawn creates a zero-sized holder drawn after its siblings, adds a PerfectFlash
 * component, and calls one builder. Each builder composes parts of four kinds: diamond sparks,
 * velocity-aligned streaks, an expanding ring and stretched flare bars. NewPart, AddRing and
 * AddFlare create each image and register it in the shared part list. Each frame, Update ages
 * every part, blends its color through three stops, and moves, resizes or fades it according to
 * its kind. Expired parts are destroyed, and the holder destroys itself once nothing is left.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public class PerfectFlash : MonoBehaviour
    {
        /// <summary>
        /// Same RGB as Juice.GoldBar, but fully opaque.
        /// </summary>
        private static readonly Color Gold = new Color(1.00f, 0.84f, 0.30f, 1f);

        private enum Kind { Spark, Streak, Ring, Flare }

        /// <summary>
        /// Gravity and Drag default to 0, so parts that do not set them coast without slowing or
        /// falling. FadeVel picks a simpler motion model that ignores both.
        /// </summary>
        private class Part
        {
            public Kind Kind;
            public RectTransform Rect;
            public Image Img;
            public Vector2 Pos, Vel;
            public float Life, MaxLife, Gravity, Drag;
            public bool FadeVel;
            public bool Flicker;
            public float FlickerPhase;
            public Vector2 SizeFrom, SizeTo;
            public Color C0, C1, C2;
        }

        private readonly List<Part> _parts = new List<Part>();

        public static void Spawn(Transform parent, Vector2 at)
        {
            if (parent == null) return;

            GameObject go = new GameObject("CookingQTE_PerfectFlash", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            go.transform.SetAsLastSibling();

            PerfectFlash c = go.AddComponent<PerfectFlash>();

            // With no config entry, ForgeHit is used. Any value other than the three named cases
            // builds the ring style.
            switch (Plugin.GoldEffect?.Value ?? "ForgeHit")
            {
                case "Sparks":    c.BuildEmbers(go.transform, at); break;
                case "ForgeHit":  c.BuildForgeHit(go.transform, at); break;
                case "Parry":     c.BuildParry(go.transform, at); break;

                default:          c.BuildRing(go.transform, at); break;
            }
        }

        private void BuildRing(Transform root, Vector2 at)
        {
            // The ring grows from 20 to 120 units over 0.45 seconds, fading as it grows.
            AddRing(root, at, 20f, 120f, .45f, Gold);
            for (int i = 0; i < 10; i++)
            {
                // Ten evenly spaced slots around the full circle, each jittered by up to 0.3 of a
                // slot, so the sparks stay roughly evenly spread.
                float ang = (i + Random.Range(-.3f, .3f)) / 10f * Mathf.PI * 2f;
                var p = NewPart(root, Kind.Spark, at, new Vector2(7, 7), Gold);
                p.Vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 260f * Random.Range(.7f, 1.1f);
                p.Life = p.MaxLife = .45f;
                // FadeVel sparks slow linearly to a stop without gravity and shrink to 30% size.
                p.FadeVel = true;
                p.C0 = p.C1 = p.C2 = Gold;
            }
        }

        private void BuildEmbers(Transform root, Vector2 at)
        {
            var hot  = new Color(1.00f, .95f, .60f, 1f);
            var mid  = new Color(1.00f, .72f, .20f, 1f);
            var cool = new Color(1.00f, .38f, .08f, 1f);

            for (int i = 0; i < 22; i++)
            {
                // About 80% of embers head upward (0.05π to 0.95π) and the rest downward (π to
                // 2π), so a few drop below the hit point.
                float ang = Random.value < .8f
                    ? Random.Range(.05f, .95f) * Mathf.PI
                    : Random.Range(1f, 2f) * Mathf.PI;
                float sz = Random.Range(4f, 8f);

                var p = NewPart(root, Kind.Spark, at + new Vector2(Random.Range(-6f, 6f),
                                                                   Random.Range(-4f, 4f)),
                                new Vector2(sz, sz), hot);
                p.Vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Random.Range(140f, 380f);
                p.Life = p.MaxLife = Random.Range(.35f, .75f);
                // Strong gravity and moderate drag make the embers arc and fall, and Flicker gives
                // them a shimmer.
                p.Gravity = 520f;
                p.Drag = 1.6f;
                p.Flicker = true;
                p.C0 = hot; p.C1 = mid; p.C2 = cool;
            }
        }

        private void BuildForgeHit(Transform root, Vector2 at)
        {
            Color hot  = new Color(1.00f, 1.00f, .85f, 1f);
            Color mid  = new Color(1.00f, .88f, .28f, 1f);
            Color cool = new Color(1.00f, .50f, .10f, 1f);

            // Two crossed bars, 96 wide and 62 tall, form a brief cross that lasts 0.16 seconds.
            AddFlare(root, at, new Vector2(96f, 8f), .16f, hot, 0f);
            AddFlare(root, at, new Vector2(8f, 62f), .16f, hot, 0f);

            for (int i = 0; i < 25; i++)
            {
                // 85% of streaks take an upward angle from 0 to π. The rest are scaled by -0.4,
                // giving 0 to -0.4π, so they fly right and downward.
                float ang = Random.Range(0f, 1f) * Mathf.PI
                    * (Random.value < .85f ? 1f : -.4f);

                var p = NewPart(root, Kind.Streak, at, new Vector2(Random.Range(20f, 38f), 4f), hot);
                p.Vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Random.Range(300f, 740f);
                p.Life = p.MaxLife = Random.Range(.25f, .55f);
                p.Gravity = 760f;
                p.Drag = .9f;
                // Streak shrinking in Update is measured from SizeFrom.
                p.SizeFrom = p.Rect.sizeDelta;
                p.C0 = hot; p.C1 = mid; p.C2 = cool;
            }

            // Slower diamond sparks (120 to 320 units per second) flicker among the fast streaks.
            for (int i = 0; i < 13; i++)
            {
                float ang = Random.Range(.1f, .9f) * Mathf.PI;
                var p = NewPart(root, Kind.Spark, at, new Vector2(6, 6), mid);
                p.Vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Random.Range(120f, 320f);
                p.Life = p.MaxLife = Random.Range(.3f, .6f);
                p.Gravity = 640f;
                p.Drag = 1.2f;
                p.Flicker = true;
                p.C0 = hot; p.C1 = mid; p.C2 = cool;
            }
        }

        private void BuildParry(Transform root, Vector2 at)
        {
            Color white     = new Color(1.00f, 1.00f, 1.00f, 1f);
            Color electric  = new Color(.70f, .88f, 1.00f, 1f);
            Color deep      = new Color(.35f, .60f, 1.00f, 1f);

            // The ring grows from 10 to 150 units in 0.3 seconds. With the four flares below, it
            // forms an eight-pointed star: white horizontal and vertical bars plus shorter
            // electric-blue diagonals at ±45°.
            AddRing(root, at, 10f, 150f, .30f, electric);

            AddFlare(root, at, new Vector2(150f, 8f), .22f, white, 0f);
            AddFlare(root, at, new Vector2(8f, 150f), .22f, white, 0f);
            AddFlare(root, at, new Vector2(100f, 6f), .18f, electric, 45f);
            AddFlare(root, at, new Vector2(100f, 6f), .18f, electric, -45f);

            for (int i = 0; i < 12; i++)
            {
                // Twelve streaks are spaced evenly around the circle. They have no gravity, and
                // drag 3.2 brakes them hard within their roughly 0.3 second life.
                float ang = (i + Random.Range(-.25f, .25f)) / 12f * Mathf.PI * 2f;
                var p = NewPart(root, Kind.Streak, at, new Vector2(Random.Range(22f, 40f), 3f), white);
                p.Vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Random.Range(420f, 680f);
                p.Life = p.MaxLife = Random.Range(.22f, .34f);
                p.Drag = 3.2f;
                p.SizeFrom = p.Rect.sizeDelta;
                p.C0 = white; p.C1 = electric; p.C2 = deep;
            }
        }

        /// <summary>
        /// Defaults set here include a 0.4 second life, a fixed size and a single color, plus a
        /// random flicker phase from 0 to about 2π so flickering parts do not pulse together.
        /// Callers overwrite whatever they need.
        /// </summary>
        private Part NewPart(Transform root, Kind kind, Vector2 at, Vector2 size, Color c)
        {
            Image img = UIFactory.CreateImage(root, c, size, at).GetComponent<Image>();
            img.raycastTarget = false;
            // Sparks are turned 45°, so their square images show as diamonds.
            if (kind == Kind.Spark) img.rectTransform.localRotation = Quaternion.Euler(0, 0, 45f);

            var p = new Part
            {
                Kind = kind,
                Rect = img.rectTransform,
                Img = img,
                Pos = at,
                Life = .4f, MaxLife = .4f,
                SizeFrom = size, SizeTo = size,
                C0 = c, C1 = c, C2 = c,
                FlickerPhase = Random.Range(0f, 6.28f)
            };
            _parts.Add(p);
            return p;
        }

        private void AddRing(Transform root, Vector2 at, float from, float to, float life, Color c)
        {
            Image img = PixelArt.Img(root, CauldronStirStep.RingSprite, c,
                                     new Vector2(from, from), at);
            img.raycastTarget = false;
            // Ring parts never move. Only their size and alpha change in Update.
            _parts.Add(new Part
            {
                Kind = Kind.Ring,
                Rect = img.rectTransform,
                Img = img,
                Pos = at,
                Life = life, MaxLife = life,
                SizeFrom = new Vector2(from, from),
                SizeTo = new Vector2(to, to),
                C0 = c, C1 = c, C2 = c
            });
        }

        private void AddFlare(Transform root, Vector2 at, Vector2 size, float life, Color c, float angle)
        {
            Image img = UIFactory.CreateImage(root, c, size, at).GetComponent<Image>();
            img.raycastTarget = false;
            img.rectTransform.localRotation = Quaternion.Euler(0, 0, angle);
            _parts.Add(new Part
            {
                Kind = Kind.Flare,
                Rect = img.rectTransform,
                Img = img,
                Pos = at,
                Life = life, MaxLife = life,
                SizeFrom = size, SizeTo = size,
                C0 = c, C1 = c, C2 = c
            });
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            for (int i = _parts.Count - 1; i >= 0; i--)
            {
                Part p = _parts[i];
                p.Life -= dt;
                if (p.Life <= 0 || p.Rect == null)
                {
                    if (p.Rect != null) Destroy(p.Rect.gameObject);
                    _parts.RemoveAt(i);
                    continue;
                }

                // k runs from 0 at spawn to 1 at expiry.
                float k = 1f - p.Life / p.MaxLife;   // 0 başlangıç, 1 son

                // Renk: C0→C1→C2 zinciri
                Color c = k < .35f ? Color.Lerp(p.C0, p.C1, k / .35f)
                                   : Color.Lerp(p.C1, p.C2, (k - .35f) / .65f);

                switch (p.Kind)
                {
                    case Kind.Ring:
                        // Quadratic ease-out: at k = 0.5, e = 0.75, so the ring covers three
                        // quarters of its growth in the first half of its life.
                        float e = 1f - (1f - k) * (1f - k);  // easeOut
                        p.Rect.sizeDelta = Vector2.Lerp(p.SizeFrom, p.SizeTo, e);
                        c.a = 1f - k;
                        break;

                    case Kind.Flare:
                        // A flare's width shrinks to 45% and its height to 0, so it collapses into
                        // a thin line as it fades.
                        p.Rect.sizeDelta = new Vector2(p.SizeFrom.x * (1f - .55f * k),
                                                       p.SizeFrom.y * (1f - k));
                        c.a = 1f - k;
                        break;

                    default:
                        if (p.FadeVel)
                        {
                            // Only the step is scaled by 1 - k; Vel itself is unchanged, so the
                            // part glides to a stop exactly at expiry.
                            p.Pos += p.Vel * dt * (1f - k);
                        }
                        else
                        {
                            // Drag removes a fraction Drag·dt of the velocity each frame; at 60
                            // fps with Drag 1.6 that is about 2.7% per frame. Gravity is then
                            // applied.
                            p.Vel -= p.Vel * p.Drag * dt;
                            p.Vel.y -= p.Gravity * dt;
                            p.Pos += p.Vel * dt;
                        }
                        p.Rect.anchoredPosition = p.Pos;

                        if (p.Kind == Kind.Streak)
                        {
                            // Each streak is rotated to its current velocity, so it points along
                            // its curving path.
                            float a = Mathf.Atan2(p.Vel.y, p.Vel.x) * Mathf.Rad2Deg;
                            p.Rect.localRotation = Quaternion.Euler(0, 0, a);
                            p.Rect.sizeDelta = new Vector2(p.SizeFrom.x * (1f - .6f * k),
                                                           p.SizeFrom.y * (1f - .5f * k));
                            // Streak alpha stays at 1 until k reaches one third, then falls to 0.
                            c.a = Mathf.Clamp01((1f - k) * 1.5f);
                        }
                        else
                        {
                            // The flicker factor swings between 0.5 and 1 at 40 radians per
                            // second.
                            float fl = p.Flicker
                                ? .75f + .25f * Mathf.Sin(Time.time * 40f + p.FlickerPhase)
                                : 1f;
                            // FadeVel parts fade linearly. The others stay opaque until k = 0.375
                            // (1 / 1.6 = 0.625 of life left), then fade, multiplied by the flicker
                            // factor.
                            c.a = p.FadeVel ? (1f - k) : Mathf.Clamp01((1f - k) * 1.6f) * fl;
                            // FadeVel sparks shrink to 30% and the others to 35% by expiry.
                            p.Rect.localScale = Vector3.one * (p.FadeVel ? 1f - k * .7f
                                                                         : Mathf.Lerp(1f, .35f, k));
                        }
                        break;
                }

                p.Img.color = c;
            }

            // Every style adds at least one part, so the holder survives until the last part
            // expires.
            if (_parts.Count == 0) Destroy(gameObject);
        }
    }
}
