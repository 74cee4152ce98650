// Stand-in for UnityEngine (engine): the player loop the host drives, the scene, lifecycle messages, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Transform> Roots = new List<Transform>();
        static readonly List<Behaviour> _enabled = new List<Behaviour>();
        internal static readonly List<MonoBehaviour> _coroutineOwners = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> _executionOrder = new Dictionary<Type, int>();
        static readonly MethodInfo _memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Runs one whole frame: input edges, time, Start, Update, coroutines, LateUpdate, delayed destroys.
        public static void RunFrame(float deltaTime)
        {
            Input.BeginFrame();
            Time.Advance(deltaTime);
            var list = Snapshot();
            foreach (var b in list)
                if (b._enableCalled && !b._started && !b._destroyed)
                {
                    b._started = true;
                    Send(b, "Start");
                }
            // No FixedUpdate is sent and no physics step runs in this frame loop, unlike Unity's
            // player loop, which calls FixedUpdate on its fixed time step.
            foreach (var b in list)
                if (b._enableCalled && b._started && !b._destroyed) Send(b, "Update");
            RunCoroutines();
            foreach (var b in Snapshot())
                if (b._enableCalled && b._started && !b._destroyed) Send(b, "LateUpdate");
            ProcessDestroys();
        }

        // Destroys every object (scene objects with OnDisable/OnDestroy, then the loose ones) and clears the engine's static state.
        public static void Reset()
        {
            foreach (var root in Roots.ToArray())
            {
                try { DestroyGameObject(root._gameObject); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Roots.Clear();
            Object.ResetRegistry();
            _enabled.Clear();
            _coroutineOwners.Clear();
            _destroyQueue.Clear();
            Time.ResetTime();
            Input.ResetState();
            Screen.ResetSize();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Random.InitState(0);
        }

        static List<Behaviour> Snapshot()
        {
            var list = new List<Behaviour>(_enabled);
            var order = new Dictionary<Behaviour, int>();
            for (int i = 0; i < list.Count; i++) order[list[i]] = i;
            list.Sort((a, b) =>
            {
                int c = ExecutionOrder(a.GetType()).CompareTo(ExecutionOrder(b.GetType()));
                return c != 0 ? c : order[a].CompareTo(order[b]);
            });
            return list;
        }

        static int ExecutionOrder(Type t)
        {
            if (!_executionOrder.TryGetValue(t, out int order))
            {
                var attr = t.GetCustomAttribute<DefaultExecutionOrder>(true);
                _executionOrder[t] = order = attr?.order ?? 0;
            }
            return order;
        }

        static MethodInfo Message(Type type, string name)
        {
            if (!_messages.TryGetValue(type, out var byName)) _messages[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out var mi)) return mi;
            for (var t = type; t != null && t != typeof(Behaviour) && mi == null; t = t.BaseType)
                mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            byName[name] = mi;
            return mi;
        }

        static void Send(Object target, string name)
        {
            var mi = Message(target.GetType(), name);
            if (mi == null) return;
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static Component CreateComponent(Type type, GameObject go)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = go;
            go._components.Add(c);
            return c;
        }

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go._transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t._gameObject = go;
            t.TakePlaceOf(old);
            go._components[0] = t;
            go._transform = t;
            old._destroyed = true;
            return t;
        }

        // Brings a behaviour's Awake / OnEnable / OnDisable state in line with its enabled flag and its object's activity.
        internal static void Refresh(Behaviour b)
        {
            var go = b._gameObject;
            if (b._destroyed || go == null || go._destroyed) return;
            bool active = go.activeInHierarchy;
            if (active && !b._awoken)
            {
                b._awoken = true;
                Send(b, "Awake");
                if (b._destroyed || go._destroyed) return;
                active = go.activeInHierarchy;
            }
            bool should = active && b._enabled && b._awoken;
            if (should != b._enableCalled)
            {
                b._enableCalled = should;
                if (should) _enabled.Add(b);
                else _enabled.Remove(b);
                Send(b, should ? "OnEnable" : "OnDisable");
            }
            if (!active && b is MonoBehaviour mb && mb._coroutines.Count > 0) mb.StopAllCoroutines();
        }

        internal static void ChangeActivation(GameObject go, Action change)
        {
            change();
            if (go == null) return;
            foreach (var g in Hierarchy(go))
                foreach (var c in g._components.ToArray())
                    if (c is Behaviour b) Refresh(b);
        }

        static List<GameObject> Hierarchy(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t._gameObject);
                foreach (var child in t._children) Walk(child);
            }
            Walk(go._transform);
            return list;
        }

        internal static void AddRoot(Transform t) => Roots.Add(t);

        internal static void RemoveRoot(Transform t) => Roots.Remove(t);

        internal static List<GameObject> AllGameObjects()
        {
            var list = new List<GameObject>();
            foreach (var root in Roots.ToArray()) list.AddRange(Hierarchy(root._gameObject));
            return list;
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            _destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                var due = _destroyQueue.FindAll(p => p.Value <= Time.time);
                if (due.Count == 0) return;
                _destroyQueue.RemoveAll(p => p.Value <= Time.time);
                foreach (var p in due)
                    if (p.Key) p.Key.DestroyNow();
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b._enableCalled)
                {
                    b._enableCalled = false;
                    _enabled.Remove(b);
                    Send(b, "OnDisable");
                }
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (b._awoken) Send(b, "OnDestroy");
            }
            c._gameObject?._components.Remove(c);
            c._destroyed = true;
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go._destroyed) return;
            var all = Hierarchy(go);
            foreach (var g in all)
                foreach (var c in g._components.ToArray())
                    if (c is Behaviour b)
                    {
                        if (b._enableCalled)
                        {
                            b._enableCalled = false;
                            _enabled.Remove(b);
                            Send(b, "OnDisable");
                        }
                        if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
            foreach (var g in all)
                foreach (var c in g._components.ToArray())
                    if (c is Behaviour b && b._awoken && !b._destroyed) Send(b, "OnDestroy");
            var t = go._transform;
            if (t._parent != null) t._parent._children.Remove(t);
            else Roots.Remove(t);
            t._parent = null;
            foreach (var g in all)
            {
                foreach (var c in g._components) c._destroyed = true;
                g._destroyed = true;
            }
        }

        static void RunCoroutines()
        {
            _coroutineOwners.RemoveAll(o => o._coroutines.Count == 0 || !o);
            foreach (var mb in _coroutineOwners.ToArray())
                foreach (var co in mb._coroutines.ToArray())
                {
                    if (co.Done || !mb || co.StepFrame == Time.frameCount || co.Waiting is Coroutine) continue;
                    // Any yielded value other than an unfinished Coroutine or a pending
                    // WaitForSeconds resumes in the next frame's coroutine pass after Update. This
                    // stub gives end-of-frame and fixed-step yields no timing of their own, unlike
                    // Unity.
                    if (co.Waiting is WaitForSeconds && Time.time < co.WaitUntilTime) continue;
                    StepCoroutine(co);
                }
        }

        internal static void StepCoroutine(Coroutine co)
        {
            co.StepFrame = Time.frameCount;
            while (!co.Done)
            {
                if (co.Stack.Count == 0)
                {
                    co.Done = true;
                    break;
                }
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Stop();
                    break;
                }
                if (co.Done) break;
                if (!moved)
                {
                    co.Stack.Pop();
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                if (y is Coroutine awaited)
                {
                    if (awaited.Done) continue;
                    awaited.Waiters.Add(co);
                }
                co.Waiting = y;
                if (y is WaitForSeconds w) co.WaitUntilTime = Time.time + w.Seconds;
                return;
            }
            co.Owner._coroutines.Remove(co);
            // A coroutine waiting on this one goes on in the same frame.
            foreach (var waiter in co.Waiters.ToArray())
                if (!waiter.Done && waiter.Waiting == co && waiter.Owner) StepCoroutine(waiter);
            co.Waiters.Clear();
        }

        internal static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?._gameObject;
            if (sourceGo == null) return original.CloneBase();
            var map = new Dictionary<Object, Object>();
            var clone = CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            var t = clone._transform;
            var src = sourceGo._transform;
            if (parent != null)
            {
                Roots.Remove(t);
                t._parent = parent;
                parent._children.Add(t);
                if (instantiateInWorldSpace && position == null)
                {
                    t.position = src.position;
                    t.rotation = src.rotation;
                }
            }
            else if (position == null && src._parent != null)
            {
                t.position = src.position;
                t.rotation = src.rotation;
            }
            if (position != null)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            foreach (var g in Hierarchy(clone))
                foreach (var c in g._components.ToArray())
                    if (c is Behaviour b) Refresh(b);
            t.OnParentChanged();
            return original is GameObject ? clone : map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source._transform.GetType());
            map[source] = go;
            map[source._transform] = go._transform;
            go._activeSelf = source._activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            foreach (var c in source._components)
                if (!(c is Transform) && !c._destroyed) map[c] = CreateComponent(c.GetType(), go);
            foreach (var child in source._transform._children)
            {
                var copy = CloneHierarchy(child._gameObject, map);
                Roots.Remove(copy._transform);
                copy._transform._parent = go._transform;
                go._transform._children.Add(copy._transform);
            }
            return go;
        }

        static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        // Copies a component's fields as the engine's serializer would: the stand-ins' own fields, and in the plugin's
        // types the public ones; references into the copied hierarchy point at the copies.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform ft) ((Transform)to).CopyLocal(ft);
            if (from is Behaviour fb) ((Behaviour)to)._enabled = fb._enabled;
            for (var type = from.GetType(); type != null && !IsEngineBase(type); type = type.BaseType)
            {
                bool own = type.Assembly == typeof(Object).Assembly;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    // Private fields marked with SerializeField are skipped in this stub, unlike
                    // Unity, which copies them on Instantiate.
                    if (!own && (f.IsInitOnly || !f.IsPublic)) continue;
                    if (TryCopyValue(f.GetValue(from), map, own, 0, out var value)) f.SetValue(to, value);
                }
            }
        }

        static bool TryCopyValue(object value, Dictionary<Object, Object> map, bool own, int depth, out object copy)
        {
            copy = value;
            // A null field of a serializable class type stays null in the clone in this stub,
            // unlike Unity, whose serializer gives such a field a new instance.
            if (value == null || value is string || value.GetType().IsValueType) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out var mapped)) copy = mapped;
                return true;
            }
            var type = value.GetType();
            // A UnityEvent field keeps the new instance's own value in this stub, so the clone
            // loses the listeners set on the source, unlike Unity, which copies a UnityEvent's
            // persistent listeners.
            if (value is Delegate || type.Name.StartsWith("UnityEvent")) return false;
            if (value is Array array)
            {
                var arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    arrayCopy.SetValue(TryCopyValue(array.GetValue(i), map, own, depth + 1, out var e) ? e : array.GetValue(i), i);
                copy = arrayCopy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(TryCopyValue(item, map, own, depth + 1, out var e) ? e : item);
                copy = list;
                return true;
            }
            if (type.IsGenericType) return false;
            if (type.IsDefined(typeof(SerializableAttribute), false) && depth < 8)
            {
                copy = _memberwiseClone.Invoke(value, null);
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType.IsPrimitive || f.FieldType == typeof(string) || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (TryCopyValue(f.GetValue(value), map, own, depth + 1, out var v)) f.SetValue(copy, v);
                    }
                return true;
            }
            return own;
        }
    }
}
