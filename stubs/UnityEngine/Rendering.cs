// Stand-in for UnityEngine's rendering data: Mesh, renderers (incl. skinning by BakeMesh), LODGroup, Material, Shader, textures, Sprite. Nothing is drawn: Camera, RenderTexture, Graphics and ScreenCapture are no-op stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        readonly Dictionary<int, Vector2[]> m_uvs = new Dictionary<int, Vector2[]>();
        List<int[]> m_submeshes = new List<int[]> { new int[0] };
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        Bounds m_bounds;

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// This is always true here, while Unity gives false for a mesh imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds => m_bounds;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv => m_uvs.TryGetValue(0, out Vector2[] a) ? (Vector2[])a.Clone() : new Vector2[0];
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count > Math.Max(1, value)) m_submeshes.RemoveAt(m_submeshes.Count - 1);
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
            }
        }
        public int[] triangles => m_submeshes.SelectMany(s => s).ToArray();
        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            if (submesh >= m_submeshes.Count) throw new IndexOutOfRangeException($"Failed setting triangles. Submesh index is out of bounds.");
            m_submeshes[submesh] = Check(tris);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        int[] Check(int[] tris)
        {
            if (tris.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in tris)
                if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return (int[])tris.Clone();
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetNormals(Vector3[] n) => normals = n;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => m_uvs[channel] = (Vector2[])(uvs ?? new Vector2[0]).Clone();

        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0];
            m_uvs.Clear(); m_boneWeights = new BoneWeight[0];
            m_submeshes = new List<int[]> { new int[0] };
            m_bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_vertices[tris[i]], b = m_vertices[tris[i + 1]], c = m_vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        // Tangents only feed a renderer, which the stand-in lacks: nothing to compute.
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        internal Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        // Property blocks only feed a renderer, which the stand-in lacks.
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }

        internal virtual Bounds LocalMeshBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => Collider.WorldBox(BoundsSpace.localToWorldMatrix, LocalMeshBounds);
        internal virtual Transform BoundsSpace => transform;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalMeshBounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        internal Bounds m_localBounds;
        internal bool m_boundsSet;
        internal Transform[] m_bones = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = (Transform[])(value ?? new Transform[0]).Clone(); }
        internal override Bounds LocalMeshBounds => m_boundsSet ? m_localBounds : sharedMesh != null ? sharedMesh.bounds : default;
        public Bounds localBounds { get => LocalMeshBounds; set { m_localBounds = value; m_boundsSet = true; } }
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;

        // Skins the shared mesh by the bones' current pose into this renderer's space;
        // without useScale the renderer's own scale is left in the vertices.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src == null) return;
            Vector3[] v = src.vertices, n = src.normals;
            BoneWeight[] w = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Matrix4x4 world = transform.localToWorldMatrix;
            var skin = new Matrix4x4[m_bones.Length];
            for (int b = 0; b < skin.Length; b++)
                skin[b] = m_bones[b] != null && b < bind.Length ? toLocal * m_bones[b].localToWorldMatrix * bind[b] : toLocal * world;
            var ov = new Vector3[v.Length];
            var on = new Vector3[n.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (i >= w.Length || skin.Length == 0)
                {
                    Matrix4x4 rigid = toLocal * world;
                    ov[i] = rigid.MultiplyPoint3x4(v[i]);
                    if (i < n.Length) on[i] = rigid.MultiplyVector(n[i]).normalized;
                    continue;
                }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, nn = Vector3.zero;
                Accumulate(skin, bw.boneIndex0, bw.weight0, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref nn);
                Accumulate(skin, bw.boneIndex1, bw.weight1, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref nn);
                Accumulate(skin, bw.boneIndex2, bw.weight2, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref nn);
                Accumulate(skin, bw.boneIndex3, bw.weight3, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref nn);
                ov[i] = p;
                if (i < n.Length) on[i] = nn.normalized;
            }
            mesh.vertices = ov;
            mesh.normals = on;
            // Only UV channel 0 is carried over, while Unity's baked mesh keeps the source's other
            // vertex channels too.
            mesh.SetUVs(0, src.uv);
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }
        static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 nn)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            nn += skin[bone].MultiplyVector(n) * weight;
        }
    }

    // Nothing draws lines here, so a line renderer holds no positions.
    public class LineRenderer : Renderer
    {
        /// <summary>
        /// This is fixed at true with no setter, while in Unity it defaults to true and can be
        /// changed.
        /// </summary>
        public bool useWorldSpace => true;
        public int positionCount => 0;
        public int GetPositions(Vector3[] ps) => 0;
    }

    public class ParticleSystemRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        internal LOD[] m_lods = new LOD[0];
        public LOD[] GetLODs() => Copy(m_lods);
        public void SetLODs(LOD[] lods) => m_lods = Copy(lods);
        static LOD[] Copy(LOD[] lods) => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers != null ? (Renderer[])l.renderers.Clone() : null)).ToArray();
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal readonly HashSet<int> m_properties = new HashSet<int>();

        // Unity's own built-in shaders and the properties they declare.
        static readonly Dictionary<string, string[]> s_builtin = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
        };

        Shader(string name) { m_name = name; }
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_shaders.TryGetValue(name, out Shader s))
            {
                // Every name gets a shader here, made on first request, while Unity's Shader.Find
                // returns null for a name it does not know.
                s_shaders[name] = s = new Shader(name);
                if (s_builtin.TryGetValue(name, out string[] props)) s.DeclareProperties(props);
            }
            return s;
        }
        // Host-facing: the game stand-in declares its shaders' properties (HasProperty is true for them).
        public void DeclareProperties(params string[] names) { foreach (string n in names) m_properties.Add(PropertyToID(n)); }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        internal Shader m_shader;
        internal Dictionary<int, float> m_floats = new Dictionary<int, float>();
        internal Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        internal Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { m_shader = shader; m_name = ""; }
        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_name = source.m_name;
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public Color color { get => m_colors.TryGetValue(ColorId, out Color c) ? c : Color.white; set => m_colors[ColorId] = value; }
        public Texture mainTexture { get => m_textures.TryGetValue(MainTexId, out Texture t) ? t : null; set => m_textures[MainTexId] = value; }

        /// <summary>
        /// A value set on the material makes this true here even when the shader does not declare
        /// the property, while Unity checks only the material's shader.
        /// </summary>
        public bool HasProperty(int id) => (m_shader != null && m_shader.m_properties.Contains(id)) || m_floats.ContainsKey(id) || m_colors.ContainsKey(id) || m_textures.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int id, float v) => m_floats[id] = v;
        /// <summary>
        /// An unset float reads 0 here, while Unity returns the shader's default for a property it
        /// declares.
        /// </summary>
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float f) ? f : 0f;
        public void SetTexture(int id, Texture t) => m_textures[id] = t;
        // Keywords only feed a renderer, which the stand-in lacks.
        public void EnableKeyword(string k) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0 }
    public enum FilterMode { Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    // No pixels are kept: nothing is drawn or read back.
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_width = width; m_height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        // Host-facing too (Jotunn's LoadImage sets the decoded image's size).
        public bool Reinitialize(int width, int height) { m_width = width; m_height = height; return true; }
        // Nothing on the GPU to update.
        public void Apply() { }
        // No render target exists to read from.
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    // No renderer: a render texture is just a sized texture.
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        RenderTexture(int width, int height) { m_width = width; m_height = height; }
        /// <summary>
        /// Each call makes a new texture and drops the depth and format arguments, while Unity
        /// hands out pooled textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }

    // No renderer: blits draw nothing.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    // No renderer: no screenshot is written.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        Sprite() { }
        /// <summary>
        /// The rect and pivot are dropped here, so the sprite keeps only its texture, while a Unity
        /// sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    // No renderer: a camera keeps its settings and draws nothing.
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// With no active camera tagged MainCamera, this falls back to the first active camera,
        /// while Unity's Camera.main returns null in that case.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"))
                                     ?? Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.isActiveAndEnabled);
    }
}
