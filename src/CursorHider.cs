using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Mini oyun sırasında işletim sistemi imlecini gizler. Oyun imleci başka yerde yeniden
    /// açabildiği için her karenin sonunda (LateUpdate) görünürlük tekrar kapatılır; bileşen
    /// devre dışı kalınca imleç geri gösterilir.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class CursorHider : MonoBehaviour
    {
        private bool _hide;

        public bool Hide
        {
            get => _hide;
            set
            {
                if (_hide == value) return;
                _hide = value;
                // Hiding counts components that are currently hiding; the early return above keeps
                // one component from counting twice.
                Hiding += value ? 1 : -1;
                Cursor.visible = !value;
            }
        }

        public static int Hiding;

        private void LateUpdate()
        {
            // Visibility is forced off again every frame, after other scripts, since the execution
            // order is 10000.
            if (_hide) Cursor.visible = false;
        }

        private void OnDisable()
        {
            if (_hide)
            {
                _hide = false;
                // Clamped at zero so the shared count cannot go negative.
                Hiding = Mathf.Max(0, Hiding - 1);
                Cursor.visible = true;
            }
        }
    }
}
