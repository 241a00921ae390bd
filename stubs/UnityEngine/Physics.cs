// Stand-in for UnityEngine's physics: colliders with world bounds, Rigidbody integration (gravity, ground plane y = 0), overlap/ray queries, OnCollisionStay delivery, LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // No trigger colliders exist, so every query leaves triggers out.
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum ForceMode { Impulse = 1 }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // Only Default is named among Unity's built-in layers, so NameToLayer gives -1 here
            // for TransparentFX, Ignore Raycast and UI, which are layers 1, 2 and 5 in Unity.
            s_names[0] = "Default";
            string[] game = { "Default_small", "character", "piece", "terrain", "item", "piece_nonsolid", "static_solid", "vehicle",
                              "character_trigger", "hitbox", "character_noenv", "viewblock", "WaterVolume", "Water", "smoke" };
            for (int i = 0; i < game.Length; i++) s_names[8 + i] = game[i];
        }
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_point;
        public Vector3 point => m_point;
    }

    public class Collision
    {
        internal Collider m_collider;
        internal ContactPoint[] m_contacts;
        public Collider collider => m_collider;
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point => m_Point;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent) { Rigidbody rb = t.m_gameObject.GetComponent<Rigidbody>(); if (rb != null) return rb; }
                return null;
            }
        }
        // The collider's shape as a box in its own transform space.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => WorldBox(transform.localToWorldMatrix, LocalBox);

        internal static Bounds WorldBox(Matrix4x4 m, Bounds local)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        // The nearest point on (or in) the collider; a point inside is returned as is.
        public virtual Vector3 ClosestPoint(Vector3 p)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 local = m.inverse.MultiplyPoint3x4(p);
            return m.MultiplyPoint3x4(LocalBox.ClosestPoint(local));
        }

        // Ray against the collider's oriented box.
        internal bool RayTest(Ray ray, out float dist)
        {
            Matrix4x4 m = transform.localToWorldMatrix, inv = m.inverse;
            Vector3 o = inv.MultiplyPoint3x4(ray.origin), d = inv.MultiplyVector(ray.direction);
            float len = d.magnitude;
            dist = 0;
            // The ray meets the collider's local box, so a capsule is hit as a box: a ray through
            // the corners beyond its rounded ends counts here, though Unity's capsule test would
            // miss it.
            if (len < 1e-12f || !LocalBox.IntersectRay(new Ray(o, d), out float t)) return false;
            dist = (m.MultiplyPoint3x4(o + d / len * t) - ray.origin).magnitude;
            return true;
        }
        /// <summary>
        /// The test is against the collider's world axis-aligned bounding box, not its shape, so
        /// OverlapSphere can return a rotated box or a capsule that Unity's exact test would leave
        /// out.
        /// </summary>
        internal bool SphereTest(Vector3 center, float radius) => (bounds.ClosestPoint(center) - center).sqrMagnitude <= radius * radius;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // Upright along the local y axis.
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 local = m.inverse.MultiplyPoint3x4(p);
            float half = Math.Max(0f, height / 2f - radius);
            Vector3 a = center - new Vector3(0f, half, 0f), b = center + new Vector3(0f, half, 0f);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(local - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axisPoint = a + ab * t, d = local - axisPoint;
            Vector3 onShape = d.sqrMagnitude <= radius * radius ? local : axisPoint + d.normalized * radius;
            return m.MultiplyPoint3x4(onShape);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        // An impulse: the velocity changes by force / mass.
        public void AddForce(Vector3 force, ForceMode mode) { if (!isKinematic) linearVelocity += force / (mass > 0f ? mass : 1f); }
        // Bodies do not spin, so every point moves with the body.
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity;
    }

    public static class Physics
    {
        static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Enabled colliders of live objects on the layers of the mask.
        static IEnumerable<Collider> Query(int layerMask)
        {
            foreach (Collider c in Engine.s_colliders.ToArray())
            {
                if (c.m_destroyed || !c.m_enabled) continue;
                GameObject go = c.m_gameObject;
                if ((layerMask & (1 << go.m_layer)) == 0 || !go.IsLive) continue;
                yield return c;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Query(layerMask).Where(c => c.SphereTest(position, radius)).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (Collider c in Query(layerMask))
            {
                if (n >= results.Length) break;
                if (c.SphereTest(position, radius)) results[n++] = c;
            }
            return n;
        }

        // Every collider the ray meets within maxDistance, on any layer.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Query(-1))
                if (c.RayTest(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { m_Point = ray.GetPoint(d), m_Distance = d, m_Collider = c });
            return hits.ToArray();
        }

        // One physics step: integrate free bodies, keep them above the ground plane, report touching colliders.
        internal static void Step(float dt)
        {
            var moving = new List<Rigidbody>();
            foreach (Rigidbody rb in Engine.s_bodies.ToArray())
            {
                if (rb.m_destroyed || rb.isKinematic || !rb.m_gameObject.IsLive) continue;
                moving.Add(rb);
                Vector3 v = rb.linearVelocity + gravity * dt;
                Transform t = rb.transform;
                Vector3 p = t.position + v * dt;
                // Only the plane y = 0 stops a body here: bodies pass through every collider,
                // while Unity resolves those contacts and pushes the bodies apart.
                if (p.y < 0f) { p.y = 0f; if (v.y < 0f) v.y = 0f; }
                t.position = p;
                rb.linearVelocity = v;
            }
            if (moving.Count == 0) return;

            var all = new List<(Collider c, Rigidbody body, Bounds b)>();
            foreach (Collider c in Engine.s_colliders.ToArray())
                if (!c.m_destroyed && c.m_enabled && c.m_gameObject.IsLive)
                    all.Add((c, c.attachedRigidbody, c.bounds));
            var done = new HashSet<(Collider, Collider)>();
            foreach (Rigidbody rb in moving)
                foreach (var own in all)
                {
                    if (!ReferenceEquals(own.body, rb)) continue;
                    foreach (var other in all)
                    {
                        if (ReferenceEquals(other.body, rb) || !own.b.Intersects(other.b)) continue;
                        if (done.Contains((other.c, own.c)) || !done.Add((own.c, other.c))) continue;
                        Deliver(own.c, own.body, other.c);
                        Deliver(other.c, other.body, own.c);
                    }
                }
        }

        // Tells 'self' (its object and its body's object) that it touches 'other'.
        static void Deliver(Collider self, Rigidbody selfBody, Collider other)
        {
            // Each touch carries one contact, the other collider's closest point to this
            // collider's bounds centre, while Unity reports the points where the shapes actually
            // meet.
            var col = new Collision { m_collider = other, m_contacts = new[] { new ContactPoint { m_point = other.ClosestPoint(self.bounds.center) } } };
            Engine.SendCollision(self.m_gameObject, col);
            if (selfBody != null && !ReferenceEquals(selfBody.m_gameObject, self.m_gameObject) && !selfBody.m_destroyed)
                Engine.SendCollision(selfBody.m_gameObject, col);
        }
    }
}
