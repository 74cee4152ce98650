using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // The little "3, 2, 1, GO!" overlay with the prompt, shared by the minigames.
    public class CountdownOverlay
    {
        private const float NumberDuration = 0.6f;
        private const float GoDuration = 0.45f;
        /// <summary>
        /// In seconds; past this TimedOut becomes true and the owner ends the game.
        /// </summary>
        private const float WaitLimit = 60f;

        private readonly GameObject _root;
        private readonly GameObject _promptBox;
        private readonly Text _prompt;
        private readonly Text _number;

        public bool Waiting { get; private set; }     // blinking, waiting for the click — the ghost hand needs this
        public bool TimedOut { get; private set; }    // 60 seconds for the click means walking away, so the minigame must end

        public CountdownOverlay(Transform canvasRoot, Vector2 center, float promptY = -335f)
        {
            _root = new GameObject("CookingQTE_Countdown", typeof(RectTransform));
            _root.transform.SetParent(canvasRoot, false);
            ((RectTransform)_root.transform).anchoredPosition = center;

            _promptBox = UIFactory.CreateImage(_root.transform, new Color(0.05f, 0.05f, 0.05f, 0.75f), new Vector2(440f, 84f), new Vector2(0f, promptY));
            _promptBox.GetComponent<Image>().raycastTarget = false;     // a click on a bar must still reach the bar
            UIFactory.StylePanel(_promptBox);
            _prompt = UIFactory.CreateText(_promptBox.transform, L.T("countdownoverlay.when_ready_left_click"), 30, TextAnchor.MiddleCenter, Color.white, Vector2.zero, new Vector2(440f, 84f));

            _number = UIFactory.CreateText(_root.transform, "", 150, TextAnchor.MiddleCenter, Color.white, Vector2.zero, new Vector2(700f, 220f));
            _number.fontStyle = FontStyle.Bold;
            _number.horizontalOverflow = HorizontalWrapMode.Overflow;    // a long word (or two digits) would otherwise wrap
            _number.verticalOverflow = VerticalWrapMode.Overflow;
            UIFactory.AddOutline(_number.gameObject, new Color(0f, 0f, 0f, 0.9f));
            _root.SetActive(false);
        }

        // Blinks the prompt till a click, then counts down pop by pop up to GO!.
        public IEnumerator Run(int count)
        {
            _root.SetActive(true);
            _root.transform.SetAsLastSibling();     // the number is the one thing the player should look at
            _promptBox.SetActive(true);
            _number.gameObject.SetActive(false);
            yield return null;
            while (Input.GetMouseButton(0)) yield return null;     // the click that opened the game is history
            // Instant skips the prompt, Click starts on the click, anything else counts down after it.
            var mode = Plugin.StartMode != null ? Plugin.StartMode.Value : "Click";
            // Any value other than Instant or Click gives the full numbered count.
            if (mode == "Instant")
            {
                Waiting = false; TimedOut = false;
                MusicDuck.Begin();
                _root.SetActive(false);
                yield break;
            }
            var t = 0f; Waiting = true; TimedOut = false;
            while (!Input.GetMouseButtonDown(0))
            {
                t += Time.deltaTime;
                if (t >= WaitLimit) { Waiting = false; TimedOut = true; _root.SetActive(false); yield break; }
                var a = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(t * 3f));
                _prompt.color = new Color(1f, 1f, 1f, a);
                yield return null;
            }
            Waiting = false;
            _promptBox.SetActive(false);
            if (mode == "Click") { MusicDuck.Begin(); _root.SetActive(false); yield break; }    // no count, just the start
            _number.gameObject.SetActive(true);
            for (var i = count; i > 0; i--) yield return Pop(i.ToString(), Color.white, NumberDuration);
            // Red and blue at 0.45 with full green give a light green.
            yield return Pop(L.T("countdownoverlay.go"), new Color(0.45f, 1f, 0.45f), GoDuration);
            MusicDuck.Begin();
            _root.SetActive(false);
        }

        private IEnumerator Pop(string text, Color color, float duration)
        {
            _number.text = text;
            var t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                var p = Mathf.Clamp01(t / duration);
                // The scale eases from 1.6 to 1 during the first 40% of the pop. The text fades
                // out over the last 30%.
                var ease = 1f - Mathf.Pow(1f - Mathf.Min(1f, p * 2.5f), 3f);
                var alpha = p < 0.7f ? 1f : 1f - (p - 0.7f) / 0.3f;
                _number.transform.localScale = Vector3.one * Mathf.Lerp(1.6f, 1f, ease);
                _number.color = new Color(color.r, color.g, color.b, alpha);
                yield return null;
            }
        }

        // The game closed without the count finishing — the overlay must not stay on screen.
        public void Hide()
        {
            Waiting = false;
            if (_root != null) _root.SetActive(false);
        }
    }
}
