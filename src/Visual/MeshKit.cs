using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BearRiding.Visual
{
    /// <summary>
    /// Plain shapes built into a MeshBuilder, and the objects that show a finished mesh. Faces
    /// are wound so that Cross(b − a, c − a) points along the outward normal, as Face and Tube do.
    /// </summary>
    internal static class MeshKit
    {
        /// <summary>A child object under the parent that shows the mesh in one material, casting and receiving shadows when asked.</summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            return r;
        }

        /// <summary>Moves the children so the meshes under the object are centred on its origin.</summary>
        public static void CenterOnBounds(GameObject go)
        {
            Transform root = go.transform;
            bool any = false;
            var b = new Bounds();
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds mb = f.sharedMesh.bounds;
                Matrix4x4 m = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (any) b.Encapsulate(p); else { b = new Bounds(p, Vector3.zero); any = true; }
                }
            }
            if (!any) return;
            foreach (Transform child in root) child.localPosition -= b.center;
        }

        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size) =>
            Box(mb, center, size, Quaternion.identity, 4f);

        /// <summary>A box of the full size given, turned by rot, with flat faces and uvs in tiles per metre.</summary>
        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot, float uvPerMeter)
        {
            Vector3 h = size * 0.5f;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
            {
                // u and v span the face; n = u × v points out of it.
                Vector3 n = axes[a], u = axes[(a + 1) % 3], v = axes[(a + 2) % 3];
                float hn = Vector3.Dot(h, n), hu = Vector3.Dot(h, u), hv = Vector3.Dot(h, v);
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 nn = n * side, uu = u * side;   // flipping u keeps u × v along the normal
                    Vector3 c = nn * hn;
                    float w = 2f * hu * uvPerMeter, ht = 2f * hv * uvPerMeter;
                    int i0 = mb.Add(center + rot * (c - uu * hu - v * hv), rot * nn, new Vector2(0f, 0f));
                    int i1 = mb.Add(center + rot * (c + uu * hu - v * hv), rot * nn, new Vector2(w, 0f));
                    int i2 = mb.Add(center + rot * (c + uu * hu + v * hv), rot * nn, new Vector2(w, ht));
                    int i3 = mb.Add(center + rot * (c - uu * hu + v * hv), rot * nn, new Vector2(0f, ht));
                    mb.Quad(i0, i1, i2, i3);
                }
            }
        }

        public static void Sphere(MeshBuilder mb, Vector3 center, float radius, int seg, int rings) =>
            Ellipsoid(mb, center, new Vector3(radius, radius, radius), Quaternion.identity, seg, rings);

        /// <summary>An ellipsoid with these radii, turned by rot: seg columns round, rings rows from pole to pole.</summary>
        public static void Ellipsoid(MeshBuilder mb, Vector3 center, Vector3 radii, Quaternion rot, int seg, int rings)
        {
            seg = Mathf.Max(3, seg);
            rings = Mathf.Max(2, rings);
            var pts = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int i = 0; i <= rings; i++)
            {
                float lat = Mathf.PI * i / rings;   // 0 at the top pole
                for (int j = 0; j <= seg; j++)
                {
                    float lon = 2f * Mathf.PI * j / seg;
                    var d = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                    pts.Add(Vector3.Scale(d, radii));
                    // The surface normal of an ellipsoid is the direction divided by the radii.
                    nrm.Add(new Vector3(d.x / Mathf.Max(radii.x, 1e-6f), d.y / Mathf.Max(radii.y, 1e-6f), d.z / Mathf.Max(radii.z, 1e-6f)));
                    uvs.Add(new Vector2((float)j / seg, 1f - (float)i / rings));
                }
            }
            Grid(mb, center, rot, pts, nrm, uvs, rings, seg);
        }

        /// <summary>
        /// A ring round the local y axis, turned by rot: major is the ring's radius, minor the
        /// tube's; seg sections round the ring, sides round the tube.
        /// </summary>
        public static void Torus(MeshBuilder mb, Vector3 center, Quaternion rot, float major, float minor, int seg, int sides)
        {
            seg = Mathf.Max(3, seg);
            sides = Mathf.Max(3, sides);
            var pts = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int i = 0; i <= seg; i++)
            {
                float a = 2f * Mathf.PI * i / seg;
                var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j <= sides; j++)
                {
                    float b = 2f * Mathf.PI * j / sides;
                    var n = outward * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                    pts.Add(outward * major + n * minor);
                    nrm.Add(n);
                    uvs.Add(new Vector2((float)i / seg, (float)j / sides));
                }
            }
            Grid(mb, center, rot, pts, nrm, uvs, seg, sides);
        }

        /// <summary>
        /// Adds a (rows + 1) × (cols + 1) block of local points, placed at center and turned by
        /// rot, and covers it with quads, each wound to face along its corners' normals.
        /// </summary>
        static void Grid(MeshBuilder mb, Vector3 center, Quaternion rot, List<Vector3> pts, List<Vector3> nrm, List<Vector2> uvs, int rows, int cols)
        {
            int first = mb.Vertices.Count;
            for (int i = 0; i < pts.Count; i++) mb.Add(center + rot * pts[i], rot * nrm[i], uvs[i]);
            int w = cols + 1;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    int a = i * w + j, b = a + 1, c = a + w + 1, d = a + w;
                    // The diagonals' cross still measures the facing where two corners meet at a pole.
                    Vector3 cross = Vector3.Cross(pts[c] - pts[a], pts[d] - pts[b]);
                    bool outward = Vector3.Dot(cross, nrm[a] + nrm[b] + nrm[c] + nrm[d]) >= 0f;
                    if (outward) mb.Quad(first + a, first + b, first + c, first + d);
                    else mb.Quad(first + a, first + d, first + c, first + b);
                }
        }
    }
}
