using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Photo mode: while enabled, a key toggles freezing game time.
    /// </summary>
    public static class PhotoMode
    {

        /// <summary>
        /// This is false until the config entry exists.
        /// </summary>
        public static bool On { get { return Plugin.PhotoOn != null && Plugin.PhotoOn.Value; } }

        /// <summary>True while game time is frozen; Time.timeScale is then
        /// held at 0 every late frame.</summary>
        public static bool Frozen { get; private set; }

        /// <summary>Watches the pause key and keeps time frozen while
        /// <see cref="Frozen"/> is set.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                if (!PhotoMode.On) {
                    // Turning photo mode off while frozen restores the saved time scale, so time
                    // cannot stay stuck at zero.
                    if (PhotoMode.Frozen) PhotoMode.Unfreeze();
                    return;
                }
                // P is the fallback key when the config entry has not been bound.
                if (Input.GetKeyDown(Plugin.PhotoPauseKey == null ? KeyCode.P : Plugin.PhotoPauseKey.Value)) {
                    if (PhotoMode.Frozen) PhotoMode.Unfreeze();
                    else PhotoMode.Freeze();
                }
            }

            private void LateUpdate()
            {
                // Keep time frozen even if something else changed timeScale this frame.
                if (PhotoMode.Frozen) Time.timeScale = 0f;
            }
        }

        private static Runner _runner;

        /// <summary>Attaches the runner to the given host once.</summary>
        public static void Install(GameObject host)
        {
            // A second call, or a null host, is ignored, so only one runner ever toggles the
            // freeze.
            if (_runner != null || host == null) return;
            _runner = host.AddComponent<Runner>();
        }

        private static float _savedScale = 1f;

        private static void Freeze()
        {
            // A timeScale that is already zero is not saved, so unfreezing from it resumes at 1
            // instead of staying paused.
            _savedScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            Frozen = true;
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Foto: donduruldu");
        }

        private static void Unfreeze()
        {
            // Frozen is cleared before restoring, so LateUpdate does not zero timeScale again.
            Frozen = false;
            Time.timeScale = _savedScale;
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Foto: devam");
        }

        /// <summary>Prefab name of the photo mode ingredient; RawMeat when not configured.</summary>
        public static string IngredientName
        {
            get
            {
                if (Plugin.PhotoIngredient == null || string.IsNullOrWhiteSpace(Plugin.PhotoIngredient.Value))
                    return "RawMeat";
                // The configured name is trimmed so stray spaces do not break the prefab lookup.
                return Plugin.PhotoIngredient.Value.Trim();
            }
        }
    }
}
