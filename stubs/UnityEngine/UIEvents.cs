// Stand-in for UnityEngine.Events (engine): UnityEvent with run-time listeners, as Button.onClick uses it.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        // Listeners added or removed during the call take effect on the next Invoke.
        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }
}
