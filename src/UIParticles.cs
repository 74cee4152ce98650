/*
 * Animates short-lived UI particle bursts. Burst creates square Images under the parent and
 * records each one's position, velocity and life. Tick, called with the elapsed time, applies
 * gravity and motion, fades each particle, and destroys those whose life has run out or whose
 * object is already gone. Clear destroys them all at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UI = UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>UI parçacık patlamaları: küçük piksel kareleri (Square sprite'ı) yerçekimiyle
    /// uçar ve ömürleri bitince solarak yok olur.
    /// </summary>
    internal class UIParticles
    {
        class P { public RectTransform Rect; public UI.Image Img; public Vector2 Pos, Vel; public float Life, MaxLife, Gravity; }
        readonly Transform _parent;
        readonly List<P> _list = new List<P>();
        public UIParticles(Transform parent) { _parent = parent; }

        public void Burst(Vector2 at, int n, Color color, float spread, float up, float life, float gravity, float size = 7f)
        {
            for (int i = 0; i < n; i++)
            {
                var go = PixelArt.Img(_parent, PixelArt.Square, color, new Vector2(size, size), at);
                // Each particle's life varies from 0.6× to 1.2× the given value. Its velocity is
                // random within ±spread horizontally and 0 to up vertically.
                float l = life * Random.Range(0.6f, 1.2f);
                _list.Add(new P
                {
                    Rect = go.rectTransform, Img = go,
                    Pos = at,
                    Vel = new Vector2(Random.Range(-spread, spread), Random.Range(0f, up)),
                    Life = l, MaxLife = l, Gravity = gravity,
                });
            }
        }

        public void Tick(float dt)
        {
            // The loop runs backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var p = _list[i];
                p.Life -= dt;
                if (p.Life <= 0f || p.Rect == null)
                {
                    if (p.Rect != null) Object.Destroy(p.Rect.gameObject);
                    _list.RemoveAt(i);
                    continue;
                }
                p.Vel.y -= p.Gravity * dt;
                p.Pos += p.Vel * dt;
                p.Rect.anchoredPosition = p.Pos;
                var c = p.Img.color;
                // Alpha stays at 1 for the first third of a particle's life and then falls
                // linearly; halfway through, it is 0.75.
                c.a = Mathf.Clamp01(p.Life / p.MaxLife * 1.5f);
                p.Img.color = c;
            }
        }

        public void Clear()
        {
            foreach (var p in _list) if (p.Rect != null) Object.Destroy(p.Rect.gameObject);
            _list.Clear();
        }
    }
}
