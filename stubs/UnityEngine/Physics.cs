// Stand-in for UnityEngine's physics: colliders with world bounds, Rigidbody integration (gravity, ground plane y = 0), overlap/ray queries, OnCollisionStay delivery, LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };

        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[5] = "UI";
            string[] game = { "Default_small", "character", "piece", "terrain", "item", "piece_nonsolid", "static_solid", "vehicle",
                              "character_trigger", "hitbox", "character_noenv", "viewblock", "WaterVolume", "Water", "smoke" };
            for (int i = 0; i < game.Length; i++) s_names[8 + i] = game[i];
        }
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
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
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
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

        // Ray against the collider's shape: by default its oriented box.
        internal virtual bool RayTest(Ray ray, out float dist, out Vector3 normal)
        {
            Matrix4x4 m = transform.localToWorldMatrix, inv = m.inverse;
            Vector3 o = inv.MultiplyPoint3x4(ray.origin), d = inv.MultiplyVector(ray.direction);
            float len = d.magnitude;
            dist = 0; normal = Vector3.up;
            if (len < 1e-12f) return false;
            Bounds box = LocalBox;
            if (!box.IntersectRay(new Ray(o, d), out float t)) return false;
            Vector3 hitLocal = o + d / len * t;
            dist = (m.MultiplyPoint3x4(hitLocal) - ray.origin).magnitude;
            Vector3 rel = hitLocal - box.center, e = box.extents;
            int axis = 0; float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = e[i] > 1e-9f ? Math.Abs(rel[i]) / e[i] : 1f;
                if (f > best) { best = f; axis = i; }
            }
            var n = Vector3.zero; n[axis] = rel[axis] >= 0 ? 1 : -1;
            normal = m.MultiplyVector(n).normalized;
            return true;
        }
        internal virtual bool SphereTest(Vector3 center, float radius) => (bounds.ClosestPoint(center) - center).sqrMagnitude <= radius * radius;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        Vector3 WorldCenter => transform.TransformPoint(center);
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
        internal override bool SphereTest(Vector3 p, float radius) => (p - WorldCenter).magnitude <= radius + WorldRadius;
        internal override bool RayTest(Ray ray, out float dist, out Vector3 normal)
        {
            Vector3 c = WorldCenter, oc = ray.origin - c;
            float r = WorldRadius, b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            dist = 0; normal = Vector3.up;
            if (disc < 0) return false;
            float s = (float)Math.Sqrt(disc), t = -b - s;
            if (t < 0) t = -b + s;
            if (t < 0) return false;
            if (q <= 0) t = 0;
            dist = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 local = m.inverse.MultiplyPoint3x4(p);
            float half = Math.Max(0f, height / 2f - radius);
            Vector3 a = center, b = center;
            a[direction] -= half; b[direction] += half;
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(local - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axisPoint = a + ab * t, d = local - axisPoint;
            Vector3 onShape = d.sqrMagnitude <= radius * radius ? local : axisPoint + d.normalized * radius;
            return m.MultiplyPoint3x4(onShape);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        // The mesh's bounding box stands for its triangles.
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => linearVelocity += Change(force, mode);
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return Vector3.zero;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Engine.s_colliders.ToArray())
            {
                if (c.m_destroyed || !c.m_enabled || (c.isTrigger && !triggers)) continue;
                GameObject go = c.m_gameObject;
                if ((layerMask & (1 << go.m_layer)) == 0 || !go.IsLive) continue;
                yield return c;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Query(layerMask, q).Where(c => c.SphereTest(position, radius)).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Query(layerMask, q))
            {
                if (n >= results.Length) break;
                if (c.SphereTest(position, radius)) results[n++] = c;
            }
            return n;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Query(layerMask, q))
                if (c.RayTest(ray, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { m_Point = ray.GetPoint(d), m_Normal = n, m_Distance = d, m_Collider = c });
            return hits.ToArray();
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            bool any = false;
            foreach (RaycastHit h in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || h.m_Distance < hit.m_Distance) { hit = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, q);

        // One physics step: integrate free bodies, keep them above the ground plane, report touching colliders.
        internal static void Step(float dt)
        {
            var moving = new List<Rigidbody>();
            foreach (Rigidbody rb in Engine.s_bodies.ToArray())
            {
                if (rb.m_destroyed || rb.isKinematic || !rb.m_gameObject.IsLive) continue;
                moving.Add(rb);
                Vector3 v = rb.linearVelocity;
                if (rb.useGravity) v += gravity * dt;
                Transform t = rb.transform;
                Vector3 p = t.position + v * dt;
                if (p.y < 0f) { p.y = 0f; if (v.y < 0f) v.y = 0f; }
                t.position = p;
                rb.linearVelocity = v;
                Vector3 w = rb.angularVelocity;
                rb.angularVelocity = w;
                if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            }
            if (moving.Count == 0) return;

            var all = new List<(Collider c, Rigidbody body, Bounds b)>();
            foreach (Collider c in Engine.s_colliders.ToArray())
                if (!c.m_destroyed && c.m_enabled && !c.isTrigger && c.m_gameObject.IsLive)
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
                        Deliver(own.c, own.body, other.c, other.body);
                        Deliver(other.c, other.body, own.c, own.body);
                    }
                }
        }

        // Tells 'self' (its object and its body's object) that it touches 'other'.
        static void Deliver(Collider self, Rigidbody selfBody, Collider other, Rigidbody otherBody)
        {
            var col = new Collision { m_collider = other, m_contacts = new[] { new ContactPoint { m_point = other.ClosestPoint(self.bounds.center) } } };
            Engine.SendCollision(self.m_gameObject, col);
            if (selfBody != null && !ReferenceEquals(selfBody.m_gameObject, self.m_gameObject) && !selfBody.m_destroyed)
                Engine.SendCollision(selfBody.m_gameObject, col);
        }
    }
}
