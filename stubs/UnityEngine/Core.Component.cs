// Stand-in for UnityEngine (engine): Component, Behaviour and MonoBehaviour with coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?._transform;

        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>(false);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform component, logs an error and leaves both the
            // component and the object in place.
            if (this is Transform) { if (_gameObject) _gameObject.DestroyNow(); return; }
            Engine.DestroyComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool _enabled = true;
        internal bool _awoken;
        internal bool _enableCalled;
        internal bool _started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => _enableCalled && !_destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!_gameObject || !_gameObject.activeInHierarchy)
            {
                // This stub writes the message as a plain log line, unlike Unity, which reports it
                // as an error; both return null.
                Debug.Log("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            if (!Engine._coroutineOwners.Contains(this)) Engine._coroutineOwners.Add(this);
            Engine.StepCoroutine(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines.ToArray()) co.Stop();
            _coroutines.Clear();
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> Waiters = new List<Coroutine>();
        internal object Waiting;
        internal float WaitUntilTime;
        internal int StepFrame = -1;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            Owner = owner;
            Stack.Push(root);
        }

        internal void Stop()
        {
            Done = true;
            Stack.Clear();
            foreach (var waiter in Waiters)
                if (waiter.Waiting == this) waiter.Waiting = null;
            Waiters.Clear();
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }
}
