/*
 * Spawns a short-lived burst of icon particles on a UI canvas and animates them until they vanish.
 * Spawn makes a zero-sized holder under the given parent and moves it to the last sibling so it
 * draws over its siblings. It then adds an IconBurst component and fills that component's list
 * with randomly sized and rotated copies of the icon, all thrown upward. Each frame, Update
 * applies gravity, moves and spins every particle, and fades it over the second half of its life.
 * Expired particles are destroyed, and the holder destroys itself once the list is empty, so each
 * burst cleans up on its own.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public class IconBurst : MonoBehaviour
    {
        /// <summary>
        /// Per-particle state: Pos is tracked separately and written to the RectTransform each
        /// frame, and MaxLife keeps the starting lifetime for the fade ratio.
        /// </summary>
        private class P { public RectTransform Rect; public Image Img; public Vector2 Pos, Vel; public float Life, MaxLife; }
        private readonly List<P> _list = new List<P>();

        private const float SizeMin = 10f, SizeMax = 16f;
        private const float SpeedMin = 80f, SpeedMax = 190f;
        private const float Gravity = 420f;
        private const float LifeMin = .45f, LifeMax = .65f;
        private const float Scatter = 20f;

        public static void Spawn(Transform parent, Vector2 at, Sprite icon, int count = 12, float power = 1f)
        {
            // A missing parent or icon, or a count of zero or less, creates nothing, so no empty
            // holder is left behind.
            if (parent == null || icon == null || count <= 0) return;
            GameObject go = new GameObject("CookingQTE_IconBurst", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            go.transform.SetAsLastSibling();

            IconBurst b = go.AddComponent<IconBurst>();

            for (int i = 0; i < count; i++)
            {
                // The angle runs from 0.1π to 0.9π (18° to 162°), so every particle starts with a
                // positive y velocity and flies up and to either side.
                float ang = Mathf.PI * Random.Range(.1f, .9f);
                // Power scales the speed range linearly; at power 1.2 it becomes 96 to 228 units
                // per second.
                float spd = Random.Range(SpeedMin, SpeedMax) * power;
                Vector2 start = at + new Vector2(Random.Range(-Scatter, Scatter), Random.Range(-6f, 6f));

                Image img = UIFactory.CreateIcon(go.transform, icon,
                                                 Vector2.one * Random.Range(SizeMin, SizeMax), start);
                img.raycastTarget = false;
                img.rectTransform.localRotation = Quaternion.Euler(0, 0, Random.Range(0f, 360f));

                float life = Random.Range(LifeMin, LifeMax);
                b._list.Add(new P
                {
                    Rect = img.rectTransform,
                    Img = img,
                    Pos = start,
                    Vel = new Vector2(Mathf.Cos(ang) * spd, Mathf.Sin(ang) * spd),
                    Life = life, MaxLife = life
                });
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // The loop runs backwards so that RemoveAt does not shift entries that have not yet
            // been visited.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                P p = _list[i];
                p.Life -= dt;

                // A null Rect means the icon object was destroyed elsewhere, so the entry is
                // dropped without another Destroy call.
                if (p.Life <= 0 || p.Rect == null)
                {
                    if (p.Rect != null) Destroy(p.Rect.gameObject);
                    _list.RemoveAt(i);
                    continue;
                }

                p.Vel.y -= Gravity * dt;
                p.Pos += p.Vel * dt;
                p.Rect.anchoredPosition = p.Pos;
                // The spin rate follows horizontal velocity at 3 degrees per unit, so vx = 100
                // turns the particle 300° per second and particles thrown left spin the other way.
                p.Rect.localRotation = Quaternion.Euler(0, 0,
                    p.Rect.localEulerAngles.z + p.Vel.x * dt * 3f);

                Color c = p.Img.color;
                // Alpha is twice the remaining life fraction, clamped. It stays at 1 for the first
                // half of life, then falls linearly, e.g. 0.5 at a quarter of life left.
                c.a = Mathf.Clamp01(p.Life / p.MaxLife * 2f);
                p.Img.color = c;
            }

            // Spawn always adds at least one particle, so the holder survives until its last
            // particle expires.
            if (_list.Count == 0) Destroy(gameObject);
        }
    }
}
