/*
 * Reads an animal's body mesh from its renderer and carries every vertex and normal into the
 * prefab root's space, so geometry can be queried without a live animal. For looks a renderer up
 * in a cache keyed on the shared mesh; a readable mesh is copied directly, while an unreadable one
 * is rebuilt by posing the bones in bind pose, baking, and measuring bone weights by moving each
 * bone in turn. The constructor also samples the body's top height along the forward axis with
 * Cast, which TopAt later interpolates. The remaining methods answer queries on the stored data:
 * bone positions, dominant bones per vertex and ray hits against the triangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BearRiding.Visual
{
    /// <summary>
    /// The animal's body mesh, read out of its prefab and carried into the prefab root's space.
    /// </summary>
    internal sealed class RestBody
    {
        public readonly Mesh Mesh;
        /// <summary>
        /// Maps the renderer's local space into the prefab root's local space; RootToMesh maps
        /// back.
        /// </summary>
        public readonly Matrix4x4 MeshToRoot;
        public readonly Matrix4x4 RootToMesh;
        /// <summary>
        /// MeshVerts and MeshNormals stay in renderer space; Verts and Normals are the same data in
        /// root space, which Cast uses.
        /// </summary>
        public readonly Vector3[] MeshVerts;
        public readonly Vector3[] MeshNormals;
        public readonly Vector3[] Verts;
        public readonly Vector3[] Normals;
        public readonly Vector2[] Uvs;
        public readonly int[] Tris;
        public readonly BoneWeight[] Weights;
        public readonly Matrix4x4[] BindPoses;
        public readonly string[] BoneNames;

        /// <summary>
        /// Top heights of the body sampled along z from TopMin in steps of TopStep; NaN marks a
        /// sample whose ray missed.
        /// </summary>
        readonly float[] _top;
        const float TopStep = 0.025f;
        const float TopMin = -2.6f;
        const float TopMax = 2.8f;

        /// <summary>Whichever mesh renderer carries the most of it — the body, on every animal.</summary>
        public static SkinnedMeshRenderer BodyRenderer(Transform root)
        {
            // Takes the renderer with the most vertices, searching inactive children too and
            // passing over renderers whose name starts with BearRiding.
            SkinnedMeshRenderer best = null;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || smr.name.StartsWith("BearRiding", StringComparison.Ordinal)) continue;
                if (best == null || smr.sharedMesh.vertexCount > best.sharedMesh.vertexCount) best = smr;
            }
            return best;
        }

        /// <summary>Memoised on the shared mesh asset.</summary>
        static readonly Dictionary<Mesh, RestBody> Cache = new Dictionary<Mesh, RestBody>();

        /// <summary>
        /// rebuild is chosen by For when the mesh is not readable, since its vertex arrays cannot
        /// be read directly then.
        /// </summary>
        RestBody(SkinnedMeshRenderer smr, Transform root, bool rebuild)
        {
            Mesh = smr.sharedMesh;
            // Renderer local to world, then world to root local, which gives a matrix independent
            // of where the prefab sits in the world.
            MeshToRoot = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            RootToMesh = MeshToRoot.inverse;
            BindPoses = Mesh.bindposes;
            BoneNames = new string[smr.bones.Length];
            // A missing bone keeps an empty name, so indexes still line up with the bind poses.
            for (int i = 0; i < BoneNames.Length; i++) BoneNames[i] = smr.bones[i] != null ? smr.bones[i].name : "";

            if (rebuild) Rebuild(smr, out MeshVerts, out MeshNormals, out Uvs, out Tris, out Weights);
            else
            {
                MeshVerts = Mesh.vertices;
                MeshNormals = Mesh.normals;
                Uvs = Mesh.uv;
                Tris = Mesh.triangles;
                Weights = Mesh.boneWeights;
            }
            Verts = new Vector3[MeshVerts.Length];
            Normals = new Vector3[MeshVerts.Length];
            for (int i = 0; i < Verts.Length; i++)
            {
                Verts[i] = MeshToRoot.MultiplyPoint3x4(MeshVerts[i]);
                // A vertex with no normal gets up as its normal rather than failing.
                Normals[i] = MeshToRoot.MultiplyVector(MeshNormals.Length > i ? MeshNormals[i] : Vector3.up).normalized;
            }

            // The height of the body's top along the forward axis, cast straight down at each step.
            _top = new float[216];
            for (int i = 0; i < _top.Length; i++)
            {
                float z = TopMin + i * TopStep;
                // 216 samples cover z from -2.6 to 2.775 (i = 104 is z = 0); each ray starts at
                // height 6 and goes down at most 8, so it reaches down to height -2.
                _top[i] = Cast(new Vector3(0f, 6f, z), Vector3.down, out Vector3 h, out _, 8f) ? h.y : float.NaN;
            }
        }

        /// <summary>
        /// Bones into bind pose, then bake: the mesh and its triangles in the renderer's space. The
        /// weights are measured by nudging each bone and seeing which vertices follow it.
        /// </summary>
        static void Rebuild(SkinnedMeshRenderer smr, out Vector3[] verts, out Vector3[] normals,
                            out Vector2[] uvs, out int[] tris, out BoneWeight[] weights)
        {
            Transform[] bones = smr.bones;
            Matrix4x4[] bind = smr.sharedMesh.bindposes;
            // Every bone's local pose is saved so the finally block can put the live skeleton back
            // exactly.
            var saved = new List<(Transform t, Vector3 p, Quaternion r, Vector3 s)>();
            foreach (Transform t in bones) if (t != null) saved.Add((t, t.localPosition, t.localRotation, t.localScale));
            Mesh bakedNow = new Mesh(), bakedNudged = new Mesh();
            try
            {
                Matrix4x4 rendererWorld = smr.transform.localToWorldMatrix;
                // Parents first, so a child is placed after the bone it hangs from.
                var order = new List<int>();
                for (int i = 0; i < bones.Length; i++) if (bones[i] != null) order.Add(i);
                // Depth counts up to the top of the hierarchy, so sorting by it puts parents
                // before children and a parent's move cannot displace a child already placed.
                order.Sort((x, y) => Depth(bones[x]).CompareTo(Depth(bones[y])));
                foreach (int bone in order)
                {
                    // The inverse bind pose gives the bone's pose in renderer space; multiplying
                    // by the renderer's world matrix gives its world pose, from which position and
                    // rotation are read.
                    Matrix4x4 pose = rendererWorld * bind[bone].inverse;
                    bones[bone].position = pose.GetColumn(3);
                    bones[bone].rotation = Quaternion.LookRotation(pose.GetColumn(2), pose.GetColumn(1));
                }
                // Baking with the renderer's scale gives vertices in the renderer's local space,
                // matching what mesh.vertices would hold.
                smr.BakeMesh(bakedNow, true);
                verts = bakedNow.vertices;
                normals = bakedNow.normals;
                uvs = bakedNow.uv;
                tris = bakedNow.triangles;

                // For each vertex, the bones that moved it and by how much.
                var influence = new List<(int bone, float w)>[verts.Length];
                for (int v = 0; v < influence.Length; v++) influence[v] = new List<(int bone, float w)>(4);
                Matrix4x4 worldToRenderer = smr.transform.worldToLocalMatrix;
                // A fixed world nudge of 0.5 along x, converted into renderer space because the
                // baked vertices are in that space.
                Vector3 nudge = new Vector3(0.5f, 0f, 0f);
                Vector3 localNudge = worldToRenderer.MultiplyVector(nudge);
                float nudgeSqr = localNudge.sqrMagnitude;
                for (int b = 0; b < bones.Length; b++)
                {
                    Transform moved = bones[b];
                    if (moved == null) continue;
                    // The children are held in place so only this bone's own vertices follow.
                    var children = new List<(Transform t, Vector3 p, Quaternion r)>();
                    foreach (Transform child in moved) children.Add((child, child.position, child.rotation));
                    Vector3 at = moved.position;
                    moved.position = at + nudge;
                    // Moving a bone drags its children along; putting them back in world space
                    // leaves only this bone's own vertices displaced.
                    foreach (var c in children) { c.t.position = c.p; c.t.rotation = c.r; }
                    smr.BakeMesh(bakedNudged, true);
                    Vector3[] nudged = bakedNudged.vertices;
                    for (int v = 0; v < verts.Length && v < nudged.Length; v++)
                    {
                        // The vertex's move projected on the nudge, as a fraction of it: a vertex
                        // moving the full nudge gives 1, half of it gives 0.5.
                        float w = Vector3.Dot(nudged[v] - verts[v], localNudge) / nudgeSqr;
                        // Tiny responses below 0.01 are ignored so rounding noise does not count
                        // as influence.
                        if (w > 0.01f) influence[v].Add((b, w));
                    }
                    moved.position = at;
                    foreach (var c in children) { c.t.position = c.p; c.t.rotation = c.r; }
                }

                // The four strongest bones, normalised; a vertex no bone moves stays on bone 0.
                weights = new BoneWeight[verts.Length];
                for (int v = 0; v < verts.Length; v++)
                {
                    List<(int bone, float w)> found = influence[v];
                    // Strongest first; with responses 0.8 and 0.4 the sum is 1.2 and the shares
                    // become about 0.667 and 0.333.
                    found.Sort((x, y) => y.w.CompareTo(x.w));
                    int n = Math.Min(4, found.Count);
                    float sum = 0f;
                    for (int k = 0; k < n; k++) sum += found[k].w;
                    // The default used when nothing moved the vertex: bone 0 with full weight.
                    var bw = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
                    if (sum > 0f)
                    {
                        bw.weight0 = 0f;
                        for (int k = 0; k < n; k++)
                        {
                            float share = found[k].w / sum;
                            if (k == 0) { bw.boneIndex0 = found[k].bone; bw.weight0 = share; }
                            else if (k == 1) { bw.boneIndex1 = found[k].bone; bw.weight1 = share; }
                            else if (k == 2) { bw.boneIndex2 = found[k].bone; bw.weight2 = share; }
                            else { bw.boneIndex3 = found[k].bone; bw.weight3 = share; }
                        }
                    }
                    weights[v] = bw;
                }
            }
            finally
            {
                // Runs even if baking throws, so the animal's skeleton is never left in bind pose.
                foreach (var v in saved)
                {
                    if (v.t == null) continue;
                    v.t.localPosition = v.p; v.t.localRotation = v.r; v.t.localScale = v.s;
                }
                // The temporary bake meshes are released on every path out of this method.
                UnityEngine.Object.Destroy(bakedNow);
                UnityEngine.Object.Destroy(bakedNudged);
            }
        }

        /// <summary>How many hops between a bone and the top of its hierarchy.</summary>
        static int Depth(Transform t)
        {
            // The bone itself counts, so a root is 1; only the relative order matters to the sort.
            int d = 0;
            for (Transform p = t; p != null; p = p.parent) d++;
            return d;
        }

        public static RestBody For(SkinnedMeshRenderer smr, Transform root)
        {
            if (smr == null || smr.sharedMesh == null) return null;
            // The cache holds the first result for a mesh, including its MeshToRoot, and later
            // calls with another root get that same object.
            if (Cache.TryGetValue(smr.sharedMesh, out RestBody hit)) return hit;
            // Building from an unreadable mesh goes through Rebuild, which moves the renderer's
            // real bones for the duration.
            try { hit = new RestBody(smr, root, !smr.sharedMesh.isReadable); }
            catch (Exception ex) { BearRidingPlugin.Log.LogWarning("Could not read the body mesh: " + ex); hit = null; }
            // A failure caches null too, so a mesh that failed once is not read again.
            Cache[smr.sharedMesh] = hit;
            return hit;
        }

        /// <summary>A prefab by name, for reading sizes without an animal.</summary>
        public static RestBody OfPrefab(string prefabName, string renderer = null)
        {
            GameObject prefab = null;
            try { prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName); } catch (Exception) { }
            if (prefab == null) return null;
            SkinnedMeshRenderer smr = null;
            // With no renderer name the largest body renderer is used; with a name, the last match
            // wins and no match gives null through For.
            if (renderer == null) smr = BodyRenderer(prefab.transform);
            else foreach (SkinnedMeshRenderer s in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (s.name == renderer) smr = s;
            return For(smr, prefab.transform);
        }

        public int BoneIndex(string name) => Array.IndexOf(BoneNames, name);

        /// <summary>A bone's bind-pose transform in the prefab root's space.</summary>
        public Matrix4x4 BoneInRoot(int i) => MeshToRoot * BindPoses[i].inverse;

        public Vector3 BonePosition(string name)
        {
            int i = BoneIndex(name);
            // A bone that is not found gives the zero vector, the same as a bone at the root's
            // origin.
            return i >= 0 ? BoneInRoot(i).MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
        }

        /// <summary>The height of the body's top at a forward position, interpolated between samples.</summary>
        public float TopAt(float z)
        {
            // Fractional sample index: z = 0.01 gives 104.4, so samples 104 and 105 are blended
            // 0.4 of the way.
            float at = (z - TopMin) / TopStep;
            // Outside the sampled range the index is clamped, so the height holds at the end
            // sample instead of reading past the array.
            int lo = Mathf.Clamp(Mathf.FloorToInt(at), 0, _top.Length - 1);
            int hi = Mathf.Clamp(lo + 1, 0, _top.Length - 1);
            float a = Near(lo);
            float b = Near(hi);
            return Mathf.Lerp(a, b, Mathf.Clamp01(at - lo));
        }

        /// <summary>The nearest sample that hit the body; 1 if none did.</summary>
        float Near(int k)
        {
            // Searches outward from k, checking the lower side first at each distance, so of two
            // equally near hits the lower index wins.
            for (int d = 0; d < _top.Length; d++)
            {
                if (k - d >= 0 && !float.IsNaN(_top[k - d])) return _top[k - d];
                if (k + d < _top.Length && !float.IsNaN(_top[k + d])) return _top[k + d];
            }
            return 1f;
        }

        /// <summary>The bone with the largest weight on a vertex, or -1.</summary>
        public int DominantBone(int v)
        {
            // No weights, or an index past the end, gives -1.
            if (Weights == null || v >= Weights.Length) return -1;
            BoneWeight w = Weights[v];
            int bone = w.boneIndex0;
            float best = w.weight0;
            // Strict comparisons mean a tie keeps the earlier slot's bone.
            if (w.weight1 > best) { bone = w.boneIndex1; best = w.weight1; }
            if (w.weight2 > best) { bone = w.boneIndex2; best = w.weight2; }
            if (w.weight3 > best) bone = w.boneIndex3;
            return bone;
        }

        public string DominantBoneName(int v)
        {
            int bone = DominantBone(v);
            // An index outside the bone list gives an empty name.
            return bone < 0 || bone >= BoneNames.Length ? "" : BoneNames[bone];
        }

        /// <summary>The nearest triangle a ray meets, in the prefab root's space.</summary>
        public bool Cast(Vector3 from, Vector3 dir, out Vector3 hit, out Vector3 normal, float maxDist = 3f)
        {
            hit = normal = Vector3.zero;
            // Distances are in multiples of dir, so with a unit direction maxDist is a distance in
            // root space.
            float best = maxDist;
            bool found = false;
            for (int t = 0; t + 2 < Tris.Length; t += 3)
            {
                Vector3 p0 = Verts[Tris[t]];
                Vector3 p1 = Verts[Tris[t + 1]];
                Vector3 p2 = Verts[Tris[t + 2]];
                Vector3 e1 = p1 - p0;
                Vector3 e2 = p2 - p0;
                Vector3 pv = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, pv);
                // Möller–Trumbore intersection; a near-zero determinant means the ray runs
                // parallel to the triangle's plane.
                if (Mathf.Abs(det) < 1e-9f) continue;
                float inv = 1f / det;
                Vector3 tv = from - p0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(dir, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float dist = Vector3.Dot(e2, qv) * inv;
                // Hits at or behind the origin, or no nearer than the best so far, are dropped,
                // leaving the nearest hit.
                if (dist <= 0f || dist >= best) continue;
                best = dist;
                found = true;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                // The normal is flipped to face back against the ray, whatever the triangle's
                // winding.
                if (Vector3.Dot(n, dir) > 0f) n = -n;
                normal = n;
            }
            // The hit point is computed once from the nearest distance; without a hit both outputs
            // stay zero.
            if (found) hit = from + dir * best;
            return found;
        }
    }
}
