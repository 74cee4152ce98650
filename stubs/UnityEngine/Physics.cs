// Stand-in for UnityEngine (engine): colliders with real shapes, Rigidbody state, layer masks; physics queries find nothing (no physics world).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The collider's shape as a local box; each kind narrows ClosestPoint to its own shape.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 min = LocalBox.min, max = LocalBox.max;
            local = new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z));
            return transform.TransformPoint(local);
        }
    }

    // The engine's default shapes: a unit box, a sphere of radius 0.5, an upright capsule 2 high and 0.5 wide.
    public class BoxCollider : Collider
    {
        /// <summary>
        /// Size and center are fixed at the default here, whereas a Unity BoxCollider has settable
        /// size and center that its ClosestPoint follows.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
    }

    public class SphereCollider : Collider
    {
        const float Radius = 0.5f;

        internal override Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one * (Radius * 2f));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            if (local.magnitude > Radius) local = local.normalized * Radius;
            return transform.TransformPoint(local);
        }
    }

    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// Unity's CapsuleCollider has settable radius, height and axis direction; here the capsule
        /// always lies along local y with these fixed sizes.
        /// </summary>
        const float Radius = 0.5f, Height = 2f;

        internal override Bounds LocalBox => new Bounds(Vector3.zero, new Vector3(Radius * 2f, Height, Radius * 2f));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float half = Height * 0.5f - Radius;
            Vector3 onAxis = Vector3.up * Mathf.Clamp(local.y, -half, half);
            Vector3 off = local - onAxis;
            if (off.magnitude > Radius) off = off.normalized * Radius;
            return transform.TransformPoint(onAxis + off);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;

        // As in the engine, only a convex mesh collider answers; its hull is taken as the mesh's box.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (!convex) throw new InvalidOperationException("ClosestPoint is only supported on convex MeshColliders");
            return base.ClosestPoint(position);
        }
    }

    public class Joint : Component
    {
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }

        /// <summary>
        /// Writes the transform at once; in Unity, setting Rigidbody.position moves the body and
        /// the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        Vector3 _point;
        float _distance;
        Collider _collider;

        public Vector3 point => _point;
        public float distance => _distance;
        public Collider collider => _collider;
    }

    // There is no physics world behind the stand-in: every query hits nothing.
    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity) => new RaycastHit[0];

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => new Collider[0];

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            new Collider[0];
    }

    public struct LayerMask
    {
        // The engine's built-in layers, then the world layers the plugin names.
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "static_solid", "Default_small", "piece", "terrain", "vehicle",
        };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = string.IsNullOrEmpty(n) ? -1 : Array.IndexOf(Names, n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
