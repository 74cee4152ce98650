// Stand-in for UnityEngine (engine): Transform, the position/rotation/scale hierarchy with sibling order.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public virtual Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }

        public virtual Vector3 localScale { get => _localScale; set => _localScale = value; }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where assigning localEulerAngles sets
        /// localRotation from the angles.
        /// </summary>
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where assigning parent reparents the transform
        /// while keeping its world position.
        /// </summary>
        public Transform parent { get => _parent; }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public virtual void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            for (var p = parent; p != null; p = p._parent)
                if (p == this) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            Engine.ChangeActivation(_gameObject, () =>
            {
                if (_parent != null) _parent._children.Remove(this);
                else Engine.RemoveRoot(this);
                _parent = parent;
                if (parent != null) parent._children.Add(this);
                else Engine.AddRoot(this);
            });
            if (worldPositionStays)
            {
                rotation = rot;
                if (parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    localScale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
                }
                else localScale = scale;
                position = pos;
            }
            OnParentChanged();
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        // Called after the parent changed; RectTransform uses it to refresh its layout.
        protected internal virtual void OnParentChanged()
        {
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(Vector3 position) => localToWorldMatrix.inverse.MultiplyPoint3x4(position);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in current._children)
                    if (child._gameObject.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        List<Transform> Siblings => _parent != null ? _parent._children : Engine.Roots;

        public void SetSiblingIndex(int index)
        {
            var list = Siblings;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal void CopyLocal(Transform from)
        {
            _localPosition = from._localPosition;
            _localRotation = from._localRotation;
            _localScale = from._localScale;
        }

        // Takes over another transform's place in the hierarchy (RectTransform replacing a Transform).
        internal void TakePlaceOf(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            _parent = old._parent;
            var list = old.Siblings;
            int i = list.IndexOf(old);
            if (i >= 0) list[i] = this;
            foreach (var child in old._children)
            {
                child._parent = this;
                _children.Add(child);
            }
            old._children.Clear();
            old._parent = null;
        }
    }
}
