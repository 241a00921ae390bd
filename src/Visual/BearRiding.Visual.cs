using System;
using System.Collections.Generic;
using System.IO;
using BearRiding.Core;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace BearRiding.Visual
{
    /// <summary>
    /// The creature, as Unity stores it.  The animation writes the bones every frame,
    /// skinning bakes them, and our bone-parented tack rides along.
    /// </summary>
    public sealed class BodyRig
    {
        public readonly Transform Root;
        public readonly SkinnedMeshRenderer Body;

        /// <summary>The creature's bind-pose reading, captured from the mesh we are riding.</summary>
        internal readonly RestBody Rest;

        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        private readonly Dictionary<string, Transform> _frames = new Dictionary<string, Transform>();

        public BodyRig(Transform root)
        {
            Root = root;
            Body = RestBody.BodyRenderer(root);
            // Rest stays null here, so Valid is false and Frame falls back to the root.
            if (Body == null) return;

            // The prefab's reading is preferred. The live renderer is read only when the prefab
            // gives none.
            Rest = RestBody.OfPrefab(Utils.GetPrefabName(root.gameObject), null)
                ?? RestBody.For(Body, root);

            // If two bones share a name, the first one wins.
            foreach (Transform bone in Body.bones)
                if (bone != null && !_bones.ContainsKey(bone.name)) _bones[bone.name] = bone;
        }

        public bool Valid => Body != null && Rest != null;

        public Transform Bone(string name)
            => _bones.TryGetValue(name, out Transform t) ? t : null;

        /// <summary>
        /// A parent for a fitting, in the creature's own bone.  If the bone is missing
        /// we fall back to the root.
        ///
        /// The frame sits in the bone's REST frame, taken from the mesh's own bind pose
        /// rather than from the bone's live transform (see RestBody).  A fitting carried
        /// as the bare bone drifts off as the bone moves; one carried by this frame
        /// rides the body exactly.
        /// </summary>
        public Transform Frame(string bone, string name)
        {
            string key = bone + "/" + name;
            // A destroyed frame compares equal to null under Unity's rules, so a stale cache entry
            // is rebuilt rather than returned.
            if (_frames.TryGetValue(key, out Transform existing) && existing != null)
                return existing;

            Transform b = Bone(bone);
            int index = Rest != null ? Rest.BoneIndex(bone) : -1;

            var go = new GameObject(name);
            Transform f = go.transform;
            // With no bone or no bind pose, the frame sits at the root with an identity local
            // transform.
            if (b == null || index < 0)
            {
                f.SetParent(Root, false);
            }
            else
            {
                f.SetParent(b, false);
                // Bind pose first, then the mesh's own placement beneath the root.
                Matrix4x4 m = Rest.BindPoses[index] * Rest.RootToMesh;
                SetLocal(f, m);
            }

            _frames[key] = f;
            return f;
        }

        /// <summary>Write an absolute bone-parent matrix as a local transform over a scaled reference.</summary>
        internal static void SetLocal(Transform t, Matrix4x4 m)
        {
            // The three columns are the basis axes with scale folded in, so their lengths are the
            // scales. A column of length 2 gives a scale of 2 on that axis.
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            float sx = x.magnitude, sy = y.magnitude, sz = z.magnitude;

            // Guard reflection anywhere in the chain.
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) { sx = -sx; x = -x; }

            t.localPosition = m.GetColumn(3);
            // LookRotation keeps z exactly and bends y to be perpendicular to it, so any shear in
            // m is dropped.
            t.localRotation = Quaternion.LookRotation(z / sz, y / sy);
            t.localScale = new Vector3(sx, sy, sz);
        }
    }

    /// <summary>
    /// The coat, trimmed where the tack is.
    ///
    /// The creature's own mesh travels with the game -- it is never copied -- but the
    /// fur is a skinned mesh of its own, and where our harness crosses it the two
    /// fight: finite edges of fur and straps meet at a hair's difference.
    ///
    /// We never edit the game's mesh.  From the creature's original mesh we build one
    /// without the triangles where our tack sits.  The geometry bakes once, then
    /// follows the animation for free.
    /// </summary>
    internal static class FurCut
    {
        /// <summary>The renderer that draws the coat.</summary>
        public const string FurRenderer = "Plane";

        private static readonly Dictionary<(Mesh, TackKind), Mesh> Cache = new Dictionary<(Mesh, TackKind), Mesh>();

        public static Mesh For(Mesh full, Transform root, TackKind kind)
        {
            if (full == null) return null;
            if (Cache.TryGetValue((full, kind), out Mesh cached)) return cached;

            Mesh cut = null;
            try
            {
                // Both readings come from the prefab name. The mesh passed in serves only as the
                // cache key and the source of the name.
                RestBody fur = RestBody.OfPrefab(Utils.GetPrefabName(root.gameObject), FurRenderer);
                RestBody body = RestBody.OfPrefab(Utils.GetPrefabName(root.gameObject), null);
                if (fur != null && body != null) cut = Make(fur, body, kind, full.name);
            }
            catch (Exception e)
            {
                BearRidingPlugin.Log.LogWarning("Could not trim the fur: " + e.Message);
            }

            // A null result is cached too. A fur that failed to trim is not retried for the same
            // mesh and kind.
            Cache[(full, kind)] = cut;
            return cut;
        }

        /// <summary>
        /// Where fur is dropped.  Deliberately simple geometry in the body's own space.
        /// </summary>
        internal static bool Covered(RestBody body, TackKind kind, Vector3 c, string bone)
        {
            // The head test runs first, so head pieces stay even when they fall inside the barding
            // box.
            if (TackModel.IsHead(bone)) return false;            // the head keeps its face

            // Barding: a plate from the crest down over the point of the haunch.
            if (TackRules.BardingOf(kind) != Barding.None
                && c.z > -1.95f && c.z < 1.2f && c.y > 1.3f)
                return true;

            // Saddle: as far back as the saddle is cinched.
            if (TackRules.IsRideable(kind) && c.z > -1.2f && c.z < 0.19999999f && c.y > body.TopAt(c.z) - 0.85f)
                return true;

            // Panniers hang over the rump; the mesh is bigger than the carrier.
            if (TackRules.HasBags(kind) && Mathf.Abs(c.z - -1.42f) < 0.5f && c.y > 1.2f)
                return true;

            return false;
        }

        private static Mesh Make(RestBody fur, RestBody body, TackKind kind, string name)
        {
            int n = fur.Verts.Length;

            // Weld coincident vertices: a seam is the same point described twice, and
            // cutting it by its description leaves a crack.
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Union-find with path halving: each step points x at its grandparent, which keeps the
            // chains short.
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }

            var seen = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < n; i++)
            {
                Vector3 v = fur.Verts[i];
                // Positions snap to a 1/1000 grid, so points within about 0.0005 of the same grid
                // point weld together. Two points just either side of a rounding boundary do not
                // weld.
                var key = new Vector3Int(Mathf.RoundToInt(v.x * 1000), Mathf.RoundToInt(v.y * 1000), Mathf.RoundToInt(v.z * 1000));
                if (seen.TryGetValue(key, out int j)) Union(i, j);
                else seen[key] = i;
            }

            int[] tris = fur.Tris;
            // After welding, joining each triangle's corners makes every root stand for one
            // connected piece. A piece is then dropped or kept whole, never split.
            for (int t = 0; t + 2 < tris.Length; t += 3) { Union(tris[t], tris[t + 1]); Union(tris[t], tris[t + 2]); }

            // Decide by the centroid of each welded piece.
            var centre = new Dictionary<int, Vector3>();
            var count = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                centre[r] = (centre.TryGetValue(r, out Vector3 s) ? s : Vector3.zero) + fur.Verts[i];
                count[r] = (count.TryGetValue(r, out int c) ? c : 0) + 1;
            }
            var drop = new HashSet<int>();
            foreach (var kv in centre)
            {
                // The centroid is the plain average of the piece's vertices in the fur's rest
                // space. The same space is what Covered tests against.
                Vector3 c = kv.Value / count[kv.Key];
                if (Covered(body, kind, c, fur.DominantBoneName(kv.Key))) drop.Add(kv.Key);
            }

            // The vertex array is kept complete and only triangles are removed. Vertex indices
            // therefore still line up with Weights, BindPoses and the UVs.
            var kept = new List<int>(tris.Length);
            for (int t = 0; t + 2 < tris.Length; t += 3)
                if (!drop.Contains(Find(tris[t]))) { kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]); }

            var mesh = new Mesh { name = name + "_BearRiding_" + kind.ToString() };
            mesh.SetVertices(fur.MeshVerts);
            mesh.SetNormals(fur.MeshNormals);
            // UVs are set only if there is one per vertex. Otherwise the mesh gets none.
            if (fur.Uvs != null && fur.Uvs.Length == n) mesh.SetUVs(0, fur.Uvs);
            mesh.SetTriangles(kept, 0, true);
            mesh.boneWeights = fur.Weights;
            mesh.bindposes = fur.BindPoses;
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    internal sealed class TierMats
    {
        public Material Leather, Strap, Metal, Cloth, Pelt, Plate;    // the six roles
    }

    /// <summary>
    /// The tack's leather, metal and cloth.
    ///
    /// Five quality tiers of six roles each, built on first use.  Textures load
    /// lazily and are cached by file name.
    /// </summary>
    internal static class Mats
    {
        private static readonly TierMats[] Tiers = new TierMats[TackRules.MaxQuality];
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int GlossId = Shader.PropertyToID("_Glossiness");
        private static readonly int BumpId = Shader.PropertyToID("_BumpMap");

        // roles: leather, strap, metal, cloth (the caparison), pelt, plate
        private static readonly (string tex, Color color, float metallic, float gloss)[,] Spec =
        {
            { ("leather", new Color(0.45f, 0.30f, 0.19f), 0f,   .26f), ("leather", new Color(0.27f, 0.17f, 0.10f), 0f,   .28f), ("metal", new Color(0.74f, 0.50f, 0.27f), .8f, .5f), ("quilt", new Color(0.27f, 0.36f, 0.20f), 0f, .08f), ("fur", new Color(0.46f, 0.33f, 0.22f), 0f, .05f), ("metal", new Color(0.70f, 0.46f, 0.24f), .8f, .5f) },
            { ("leather", new Color(0.62f, 0.42f, 0.27f), 0f,   .28f), ("leather", new Color(0.36f, 0.23f, 0.14f), 0f,   .30f), ("metal", new Color(0.55f, 0.55f, 0.56f), .75f,.45f), ("quilt", new Color(0.55f, 0.16f, 0.12f), 0f, .08f), ("fur", new Color(0.86f, 0.86f, 0.88f), 0f, .05f), ("metal", new Color(0.58f, 0.58f, 0.60f), .8f, .5f) },
            { ("leather", new Color(0.28f, 0.23f, 0.20f), 0f,   .35f), ("leather", new Color(0.19f, 0.15f, 0.13f), 0f,   .35f), ("metal", new Color(0.26f, 0.28f, 0.31f), .85f,.55f), ("quilt", new Color(0.80f, 0.74f, 0.60f), 0f, .06f), ("fur", new Color(0.50f, 0.36f, 0.22f), 0f, .05f), ("metal", new Color(0.24f, 0.26f, 0.29f), .85f,.55f) },
            { ("scales",  new Color(0.42f, 0.48f, 0.50f), .10f, .4f),  ("leather", new Color(0.20f, 0.22f, 0.25f), 0f,   .35f), ("metal", new Color(0.30f, 0.46f, 0.55f), .5f, .7f), ("quilt", new Color(0.22f, 0.33f, 0.55f), 0f, .08f), ("fur", new Color(0.24f, 0.26f, 0.30f), 0f, .05f), ("chitin", new Color(0.16f, 0.20f, 0.28f), .25f, .82f) },
            { ("scales",  new Color(0.58f, 0.26f, 0.15f), .05f, .35f), ("leather", new Color(0.24f, 0.13f, 0.09f), 0f,   .30f), ("metal", new Color(0.78f, 0.50f, 0.24f), .8f, .5f), ("quilt", new Color(0.16f, 0.14f, 0.14f), 0f, .06f), ("fur", new Color(0.62f, 0.30f, 0.14f), 0f, .05f), ("metal", new Color(0.60f, 0.36f, 0.18f), .75f,.42f) },
        };

        /// <summary>
        /// This order must match each row of Spec and the assignment to TierMats below.
        /// </summary>
        private static readonly string[] Roles = { "Leather", "Strap", "Metal", "Cloth", "Pelt", "Plate" };

        public static TierMats For(int quality)
        {
            // Out-of-range quality is clamped. Zero or less maps to tier 1, and anything above 5
            // maps to tier 5.
            int i = Mathf.Clamp(quality, 1, Tiers.Length) - 1;
            if (Tiers[i] != null) return Tiers[i];

            var mats = new Material[Roles.Length];
            for (int r = 0; r < Roles.Length; r++)
            {
                var s = Spec[i, r];
                mats[r] = Make($"BearRiding_{Roles[r]}{i + 1}", s.tex, s.color, s.metallic, s.gloss);
            }
            Tiers[i] = new TierMats
            {
                Leather = mats[0], Strap = mats[1], Metal = mats[2],
                Cloth = mats[3], Pelt = mats[4], Plate = mats[5],
            };
            return Tiers[i];
        }

        private static Material Make(string name, string tex, Color c, float metallic, float gloss)
        {
            // The property checks that follow are needed because the fallback shader has no
            // metallic, gloss or bump slots.
            Shader sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            // DontUnloadUnusedAsset stops Unity's unused-asset sweep from destroying these
            // materials while Tiers still holds them.
            var m = new Material(sh) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset, color = c };
            if (m.HasProperty(MetallicId)) m.SetFloat(MetallicId, metallic);
            if (m.HasProperty(GlossId))    m.SetFloat(GlossId, gloss);

            Texture2D diffuse = Load(tex + "_d.png", linear: false);
            if (diffuse != null) m.mainTexture = diffuse;

            // Normal maps load as linear data. Diffuse maps load as sRGB colour.
            Texture2D normal = Load(tex + "_n.png", linear: true);
            if (normal != null && m.HasProperty(BumpId))
            {
                m.SetTexture(BumpId, normal);
                // The Standard shader samples _BumpMap only with this keyword enabled.
                m.EnableKeyword("_NORMALMAP");
            }
            return m;
        }

        private static Texture2D Load(string file, bool linear)
        {
            if (Textures.TryGetValue(file, out Texture2D cached)) return cached;
            Texture2D tex = null;
            string path = BearRidingPlugin.AssetPath(file);
            try
            {
                if (File.Exists(path))
                {
                    // The 2x2 size is a placeholder; LoadImage replaces it with the image's own
                    // size.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
                    {
                        name = "BearRiding_" + Path.GetFileNameWithoutExtension(file),
                        wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Trilinear,
                        anisoLevel = 4,
                    };
                    if (!AssetUtils.LoadImage(tex, File.ReadAllBytes(path))) tex = null;
                }
            }
            catch (Exception e)
            {
                tex = null;
                BearRidingPlugin.Log.LogWarning($"Could not load {file}: {e.Message}");
            }
            // Missing or failed files are cached as null. Each file name is tried once, and
            // materials that share a texture share one instance.
            Textures[file] = tex;
            return tex;
        }
    }

    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity;
        private Matrix4x4 _local = Matrix4x4.identity;
        private Matrix4x4 _m = Matrix4x4.identity;
        private Matrix4x4 _n = Matrix4x4.identity;
        private bool _flip;

        public bool IsEmpty => Triangles.Count == 0;

        /// <summary>The creature's placement, above whatever piece is on top right now.</summary>
        public void SetBase(Matrix4x4 m)
        {
            // The PartSet indexer calls this on every access. Skipping an unchanged base avoids
            // recomputing the inverse.
            if (m == _base) return;
            _base = m;
            Recalc();
        }

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_local);
            // Multiplying on the right places each pushed transform inside the one beneath it.
            _local = _local * m;
            Recalc();
        }

        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));

        public void Pop()
        {
            // Popping an empty stack resets to identity rather than throwing.
            _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;
            Recalc();
        }

        private void Recalc()
        {
            _m = _base * _local;
            // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform
            // scale.
            _n = _m.inverse.transpose;
            // A mirroring transform reverses winding. Tri swaps two corners so faces keep pointing
            // outward.
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            Vector3 g = _n.MultiplyVector(n);
            float len = g.magnitude;
            // Degenerate normals fall back to up instead of producing NaN.
            Normals.Add(len > 1e-8f ? g / len : Vector3.up);
            UVs.Add(uv);
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else       { Triangles.Add(b); Triangles.Add(c); }
        }

        /// <summary>
        /// This gives two triangles sharing the a–c diagonal, so the corners must run around the
        /// quad in order.
        /// </summary>
        public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices stop at 65535. Past 65000 vertices the mesh switches to 32-bit
            // indices.
            if (Vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            mesh.SetTriangles(Triangles, 0, true);
            // Tangents are needed by the normal-mapped materials and require the normals and UVs
            // set above.
            mesh.RecalculateTangents();
            return mesh;
        }

        public void Clear() { Vertices.Clear(); Normals.Clear(); UVs.Clear(); Triangles.Clear(); }
    }

    /// <summary>One builder per material, transforms included.</summary>
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        // The builder is picked by material, so the SAME call works with either:
        // pieces accumulate into the rig's meshes or, in the picker, each on their
        // own.
        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder b = null;
                // Materials match by reference. A null material is also a valid key and gets its
                // own builder.
                for (int i = 0; i < _mats.Count; i++) if (ReferenceEquals(_mats[i], mat)) { b = _builders[i]; break; }
                if (b == null)
                {
                    b = new MeshBuilder();
                    _mats.Add(mat);
                    _builders.Add(b);
                }
                // The base is applied only when a builder is fetched. A builder reference kept
                // across a PartSet Push or Pop keeps the old transform until it is fetched again.
                b.SetBase(_current);
                return b;
            }
        }

        public void Push(Matrix4x4 m) { _stack.Push(_current); _current = _current * m; }
        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) => Push(Matrix4x4.TRS(pos, rot, scale));
        public void Pop() { _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; }

        /// <summary>The pieces as meshes, one per material.</summary>
        public List<(Mesh, Material)> Bake(string name)
        {
            var result = new List<(Mesh, Material)>();
            for (int i = 0; i < _builders.Count; i++)
                if (!_builders[i].IsEmpty) result.Add((_builders[i].ToMesh(name + "_" + (_mats[i] != null ? _mats[i].name : "Mat")), _mats[i]));
            // Baking consumes the builders and resets the transform, so the set can be reused for
            // the next batch.
            _mats.Clear(); _builders.Clear(); _stack.Clear(); _current = Matrix4x4.identity;
            return result;
        }

        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                MeshBuilder b = _builders[i];
                Material mat = _mats[i];
                if (b.IsEmpty) continue;

                // For example, "BearRiding_Leather3" gives the child name suffix "Leather3".
                string piece = mat != null ? mat.name.Replace("BearRiding_", "") : "Mat";
                var go = new GameObject(name + "_" + piece);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(go.name);
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            // Like Bake, this clears everything, so each piece set is emitted once.
            _mats.Clear(); _builders.Clear(); _stack.Clear(); _current = Matrix4x4.identity;
        }
    }
}
