// Stand-in for the Unity engine's asset and renderer types (Mesh, BoneWeight, Material, Shader,
// Texture2D, Sprite, TextAsset, Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer,
// ParticleSystemRenderer). Nothing is drawn: meshes hold their arrays, materials their shader and
// property values, and SkinnedMeshRenderer.BakeMesh does linear-blend skinning on the CPU.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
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
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        /// <summary>
        /// Settable here, while Unity's Mesh.isReadable is read-only.
        /// </summary>
        public bool isReadable = true;
        /// <summary>
        /// Bounds change only in RecalculateBounds. Unity also recalculates them on its own when
        /// triangles are assigned, but assigning these fields does not.
        /// </summary>
        public Bounds bounds;
        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        protected override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.vertices = (Vector3[])vertices.Clone(); m.normals = (Vector3[])normals.Clone(); m.tangents = (Vector4[])tangents.Clone();
            m.uv = (Vector2[])uv.Clone(); m.triangles = (int[])triangles.Clone(); m.boneWeights = (BoneWeight[])boneWeights.Clone();
            m.bindposes = (Matrix4x4[])bindposes.Clone();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The shaders the running game has loaded; Shader.Find searches these only.</summary>
        public static readonly List<Shader> Loaded = new List<Shader>();
        public readonly HashSet<string> properties = new HashSet<string>();
        internal Shader(string name, IEnumerable<string> props) { this.name = name; if (props != null) properties.UnionWith(props); }
        public static Shader Find(string name) => Loaded.FirstOrDefault(s => s != null && s.name == name);
        /// <summary>Host side: a shader the game loads (or, with loaded false, one that came in a bundle).</summary>
        public static Shader Create(string name, bool loaded, params string[] properties)
        {
            var s = new Shader(name, properties);
            if (loaded) Loaded.Add(s);
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal Dictionary<string, float> floats = new Dictionary<string, float>();
        internal HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            colors = new Dictionary<string, Color>(source.colors); textures = new Dictionary<string, Texture>(source.textures);
            floats = new Dictionary<string, float>(source.floats); keywords = new HashSet<string>(source.keywords);
        }
        protected override Object CloneAsset()
        {
            var m = (Material)base.CloneAsset();
            m.colors = new Dictionary<string, Color>(colors); m.textures = new Dictionary<string, Texture>(textures);
            m.floats = new Dictionary<string, float>(floats); m.keywords = new HashSet<string>(keywords);
            return m;
        }

        public bool HasProperty(string n) => (shader != null && shader.properties.Contains(n)) || colors.ContainsKey(n) || textures.ContainsKey(n) || floats.ContainsKey(n);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string n, Color c) => colors[n] = c;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : Color.clear;
        public void SetTexture(string n, Texture t) => textures[n] = t;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
        public void SetFloat(string n, float f) => floats[n] = f;
        public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : 0f;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public string[] shaderKeywords => keywords.ToArray();
        /// <summary>Takes the other material's property values and keywords; the shader stays.</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            colors = new Dictionary<string, Color>(mat.colors); textures = new Dictionary<string, Texture>(mat.textures);
            floats = new Dictionary<string, float>(mat.floats); keywords = new HashSet<string>(mat.keywords);
        }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        /// <summary>
        /// Coordinates outside the texture are always clamped here, whereas Unity clamps or repeats
        /// them depending on wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Empty: makeNoLongerReadable has no effect, so GetPixels32 keeps working, where Unity
        /// would throw after a non-readable Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        /// <summary>
        /// These bytes are the UTF-8 encoding of text, not the raw asset content as in Unity.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        /// <summary>As in Unity, the getter hands out a copy of the array and the setter stores one.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public uint renderingLayerMask = 1;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { var m = sharedMaterials; if (m.Length == 0) m = new[] { value }; else m[0] = value; sharedMaterials = m; }
        }
        /// <summary>Renderer.materials hands out per-renderer copies, as Unity does on first access.</summary>
        public Material[] materials
        {
            // Every read makes fresh "(Instance)" copies and drops the ones made before, and each
            // copy adds another " (Instance)" to the name. Unity copies only on the first access
            // and hands back those same instances afterwards.
            get { _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        /// <summary>Without a camera nothing is culled: an enabled renderer on an active object counts as visible.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        protected virtual Vector3[] WorldVertices() => new Vector3[0];
        public Bounds bounds
        {
            get
            {
                var v = WorldVertices();
                if (v.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(v[0], Vector3.zero);
                foreach (var p in v) b.Encapsulate(p);
                return b;
            }
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public sealed class MeshRenderer : Renderer
    {
        protected override Vector3[] WorldVertices()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return new Vector3[0];
            var m = transform.localToWorldMatrix;
            return mesh.vertices.Select(m.MultiplyPoint3x4).ToArray();
        }
    }

    /// <summary>
    /// No vertices are given, so bounds is a zero-size box at the transform position, not the
    /// extent of the particles as in Unity.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        /// <summary>
        /// Has no effect here: bounds always skins the vertices anew.
        /// </summary>
        public bool updateWhenOffscreen;

        /// <summary>Skins the mesh with the bones' current pose into the renderer's frame (position
        /// and rotation taken out; the scale stays in the vertices when useScale is true).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var src = sharedMesh;
            if (src == null) { mesh.vertices = new Vector3[0]; mesh.normals = new Vector3[0]; mesh.tangents = new Vector4[0]; return; }
            var world = SkinWorld(src, out var worldNormals);
            var inv = Quaternion.Inverse(transform.rotation);
            var pos = transform.position;
            var s = transform.lossyScale;
            var unscale = useScale ? Vector3.one : new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
            mesh.vertices = world.Select(p => Vector3.Scale(inv * (p - pos), unscale)).ToArray();
            mesh.normals = worldNormals.Select(n => (inv * n).normalized).ToArray();
            mesh.tangents = (Vector4[])src.tangents.Clone();
            mesh.uv = (Vector2[])src.uv.Clone(); mesh.triangles = (int[])src.triangles.Clone();
            mesh.RecalculateBounds();
        }

        Vector3[] SkinWorld(Mesh src, out Vector3[] normals)
        {
            var v = src.vertices; var n = src.normals;
            var outV = new Vector3[v.Length]; normals = new Vector3[n.Length];
            var ltw = transform.localToWorldMatrix;
            bool skinned = src.boneWeights.Length == v.Length && bones.Length > 0 && src.bindposes.Length > 0;
            var mats = skinned ? bones.Select((b, i) => b != null && i < src.bindposes.Length ? b.localToWorldMatrix * src.bindposes[i] : ltw).ToArray() : null;
            for (int i = 0; i < v.Length; i++)
            {
                if (!skinned) { outV[i] = ltw.MultiplyPoint3x4(v[i]); if (i < n.Length) normals[i] = ltw.MultiplyVector(n[i]); continue; }
                var w = src.boneWeights[i];
                Vector3 p = Vector3.zero, q = Vector3.zero; float total = 0;
                void Add(int bi, float wt)
                {
                    if (wt <= 0 || bi < 0 || bi >= mats.Length) return;
                    p += mats[bi].MultiplyPoint3x4(v[i]) * wt; if (i < n.Length) q += mats[bi].MultiplyVector(n[i]) * wt; total += wt;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                outV[i] = total > 0 ? p / total : ltw.MultiplyPoint3x4(v[i]);
                if (i < n.Length) normals[i] = total > 0 ? q / total : ltw.MultiplyVector(n[i]);
            }
            return outV;
        }

        protected override Vector3[] WorldVertices() => sharedMesh == null ? new Vector3[0] : SkinWorld(sharedMesh, out _);
    }
}
