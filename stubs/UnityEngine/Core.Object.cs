// Stand-in for UnityEngine (engine): the base Object with the destroyed-object == null rule, Destroy and Instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public partial class Object
    {
        static int _nextId;
        static readonly List<WeakReference<Object>> _all = new List<WeakReference<Object>>();
        int _id;
        string _name = "";
        internal bool _destroyed;

        public Object() => Register();

        void Register()
        {
            _id = ++_nextId;
            lock (_all)
            {
                if (_all.Count > 4096 && _all.Count % 4096 == 0) _all.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
                _all.Add(new WeakReference<Object>(this));
            }
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, which moves the root object into a separate scene so
        /// it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Tears the object down at once; GameObject and Component override this.
        internal virtual void DestroyNow() => _destroyed = true;

        // The copy Instantiate makes of a non-scene object (meshes, materials...); subclasses may deepen it.
        protected internal virtual Object CloneForInstantiate() => (Object)MemberwiseClone();

        internal Object CloneBase()
        {
            var copy = CloneForInstantiate();
            if (ReferenceEquals(copy, this)) return copy;
            copy.Register();
            copy.name = name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Engine.Instantiate(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Instantiate(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Instantiate(original, parent, false, position, rotation);

        // The components (or objects) of that type in active objects, and the loose objects of that type.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var o in AllObjects())
            {
                // This stub also returns assets and other objects outside any scene, unlike Unity,
                // which returns only loaded scene objects here.
                if (!(o is T t)) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                result.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a._id.CompareTo(b._id));
            return result.ToArray();
        }

        // Every live object: scene objects (GameObjects and their components) and the loose ones (assets).
        internal static List<Object> AllObjects()
        {
            var result = new List<Object>();
            lock (_all)
            {
                foreach (var w in _all)
                    if (w.TryGetTarget(out var o) && !o._destroyed) result.Add(o);
            }
            return result;
        }

        internal static void ResetRegistry()
        {
            lock (_all)
            {
                foreach (var w in _all)
                    if (w.TryGetTarget(out var o)) o._destroyed = true;
                _all.Clear();
            }
        }
    }
}
