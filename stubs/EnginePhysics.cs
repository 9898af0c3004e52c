// Stand-in for the Unity engine's physics (UnityEngine): plain rigid bodies that settle on static colliders, and queries against box and sphere colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point, normal;
        public float distance;
    }

    public sealed class PhysicsMaterial : Object
    {
        public float staticFriction, dynamicFriction, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public class Joint : Component { }
    public sealed class LODGroup : Component { }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool useGravity = true, isKinematic;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyConstraints constraints;
        public Vector3 centerOfMass, linearVelocity, angularVelocity;
        Vector3 force, acceleration, velocityChange, angularChange;
        bool sleeping;
        public Quaternion rotation => transform.rotation;
        Vector3 WorldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// Torque is divided by the mass as a single scalar, floored at 0.001, whereas Unity
        /// applies torque through the body's inertia tensor. Angular response in this stub
        /// therefore depends on mass alone.
        /// </summary>
        float Inertia => Math.Max(0.001f, mass);
        public void WakeUp() => sleeping = false;
        public Vector3 GetPointVelocity(Vector3 point) => linearVelocity + Vector3.Cross(angularVelocity, point - WorldCenterOfMass);
        public void AddForce(Vector3 value, ForceMode mode = ForceMode.Force)
        {
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: force += value; break;
                case ForceMode.Acceleration: acceleration += value; break;
                case ForceMode.Impulse: velocityChange += value / mass; break;
                default: velocityChange += value; break;
            }
        }
        public void AddTorque(Vector3 value, ForceMode mode = ForceMode.Force)
        {
            sleeping = false;
            angularChange += mode == ForceMode.Force ? value / Inertia * Time.fixedDeltaTime :
                mode == ForceMode.Acceleration ? value * Time.fixedDeltaTime :
                mode == ForceMode.Impulse ? value / Inertia : value;
        }
        public void AddForceAtPosition(Vector3 value, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(value, mode);
            var arm = Vector3.Cross(position - WorldCenterOfMass, value);
            AddTorque(arm, mode);
        }

        internal void Step(float dt)
        {
            if (!gameObject.activeInHierarchy) return;
            // Only the exact FreezeAll value stops the body. Partial values such as FreezeRotation
            // or FreezePosition are not enforced here, unlike Unity, which locks each flagged
            // axis.
            if (isKinematic || constraints == RigidbodyConstraints.FreezeAll || sleeping)
            {
                force = acceleration = velocityChange = angularChange = Vector3.zero;
                if (!isKinematic && !sleeping) linearVelocity = angularVelocity = Vector3.zero;
                return;
            }
            var gravity = useGravity ? Physics.gravity : Vector3.zero;
            linearVelocity += (force / mass + acceleration + gravity) * dt + velocityChange;
            angularVelocity += angularChange;
            linearVelocity *= 1f / (1f + linearDamping * dt);
            angularVelocity *= 1f / (1f + angularDamping * dt);
            force = acceleration = velocityChange = angularChange = Vector3.zero;
            var com = WorldCenterOfMass;
            var turn = angularVelocity.magnitude > 1e-6f ? Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) : Quaternion.identity;
            transform.position = com + linearVelocity * dt + turn * (transform.position - com);
            transform.rotation = (turn * transform.rotation).Normalized();
            // Bodies never collide with one another or bounce in this stub: after integrating, a
            // body is only pushed straight up out of static colliders below it. Materials,
            // friction, interpolation and collisionDetectionMode play no part, unlike in Unity's
            // contact solver.
            float lift = Settle();
            if (lift > 0f)
            {
                transform.position += Vector3.up * lift;
                if (linearVelocity.y < 0f) linearVelocity.y = 0f;
                sleeping = linearVelocity.sqrMagnitude < 1e-6f && angularVelocity.sqrMagnitude < 1e-6f;
            }
        }

        /// <summary>How far the body's own colliders have sunk into static colliders below them.</summary>
        float Settle()
        {
            float lift = 0f;
            var hits = new RaycastHit[8];
            foreach (var own in GetComponentsInChildren<Collider>())
            {
                if (own.isTrigger || !own.enabled || own.attachedRigidbody != this) continue;
                var b = own.bounds;
                int count = Physics.RaycastNonAlloc(b.center, Vector3.down, hits, b.extents.y + 0.01f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                    if (!hits[i].collider.attachedRigidbody) lift = Math.Max(lift, hits[i].point.y - b.min.y);
            }
            return lift;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }
        /// <summary>The entry distance of a sphere of the given radius swept along a unit direction, with the surface normal.</summary>
        internal abstract bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal);
        internal abstract bool Overlaps(Vector3 point, float radius);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal override bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            var inverse = transform.worldToLocalMatrix; var scale = transform.lossyScale;
            Vector3 o = inverse.MultiplyPoint3x4(origin) - center, d = inverse.MultiplyVector(direction);
            // A sphere cast against a box uses the box grown by the radius along each local axis,
            // so its edges and corners stay square. Unity's sphere cast sees them rounded, so this
            // stub can report hits just outside a corner where Unity reports none.
            var half = size * 0.5f + new Vector3(radius / scale.x, radius / scale.y, radius / scale.z);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = 0;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            normal = Vector3.zero; distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f) { if (Math.Abs(os[i]) > hs[i]) return false; continue; }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (enter > exit || enter < 0f) return false;
            var local = new float[3]; local[axis] = ds[axis] > 0 ? -1f : 1f;
            normal = (transform.rotation * new Vector3(local[0] / scale.x, local[1] / scale.y, local[2] / scale.z)).normalized;
            distance = enter;
            return true;
        }
        internal override bool Overlaps(Vector3 point, float radius)
        {
            var p = transform.worldToLocalMatrix.MultiplyPoint3x4(point) - center;
            var closest = new Vector3(Mathf.Clamp(p.x, -size.x / 2, size.x / 2), Mathf.Clamp(p.y, -size.y / 2, size.y / 2), Mathf.Clamp(p.z, -size.z / 2, size.z / 2));
            return Vector3.Distance(transform.TransformPoint(closest + center), point) <= radius;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);
        internal override bool Sweep(Vector3 origin, Vector3 direction, float sweep, out float distance, out Vector3 normal)
        {
            var offset = origin - WorldCenter; float reach = WorldRadius + sweep;
            float b = Vector3.Dot(offset, direction), c = offset.sqrMagnitude - reach * reach, disc = b * b - c;
            distance = -b - (float)Math.Sqrt(Math.Max(0f, disc));
            normal = (offset + direction * distance).normalized;
            return disc >= 0f && distance >= 0f;
        }
        internal override bool Overlaps(Vector3 point, float r) => Vector3.Distance(point, WorldCenter) <= WorldRadius + r;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();

        internal static void Step(float dt) { foreach (var body in Bodies.ToArray()) if (body) body.Step(dt); }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction query) => Colliders.Where(c =>
            c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 &&
            (!c.isTrigger || query != QueryTriggerInteraction.Ignore));

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, query);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, query))
                if (c.Sweep(origin, direction, radius, out float distance, out var normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = origin + direction * distance - normal * radius });
            int count = Math.Min(results.Length, hits.Count);
            // Hits come back nearest first, and when the array is too short the nearest ones are
            // kept; Unity's RaycastNonAlloc and SphereCastNonAlloc give no such ordering.
            hits.OrderBy(h => h.distance).Take(count).ToArray().CopyTo(results, 0);
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction query)
        {
            var found = Candidates(layerMask, query).Where(c => c.Overlaps(position, radius)).Take(results.Length).ToArray();
            found.CopyTo(results, 0);
            return found.Length;
        }
    }
}
