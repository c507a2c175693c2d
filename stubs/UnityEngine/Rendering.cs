// Stand-in for the Unity engine: renderers, meshes, materials, shaders, textures and lights.
// Nothing is drawn; each keeps the state that scripts set and read.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep a CPU array of Color32 pixels that SetPixel, ReadPixels, LoadImage and
    /// EncodeToPNG work on, with row y stored at index y * width. Renderer and MeshFilter give out
    /// shared materials and meshes until material or mesh is first read, then swap in a copy and
    /// mark that slot as instanced. Renderer.bounds transforms the eight corners of the mesh box
    /// into world space and encloses them.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        PVRTC_RGB2 = 30,
        PVRTC_RGBA2 = 31,
        PVRTC_RGB4 = 32,
        PVRTC_RGBA4 = 33,
        ETC_RGB4 = 34,
        ATC_RGB4 = 35,
        ATC_RGBA8 = 36,
        ATF_RGB_DXT1 = 38,
        ATF_RGBA_JPG = 39,
        ATF_RGB_JPG = 40
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly HashSet<string> s_Keywords = new HashSet<string>();

        public static int globalMaximumLOD = int.MaxValue;

        public int maximumLOD = int.MaxValue;
        public int renderQueue = 2000;

        // The stand-in has no shader files: Find gives a shader object carrying the name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader s;
            if (!s_Found.TryGetValue(name, out s) || s == null)
            {
                s = new Shader();
                s.name = name;
                s_Found[name] = s;
            }
            return s;
        }

        public static void EnableKeyword(string keyword) { s_Keywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { s_Keywords.Remove(keyword); }
        public static void WarmupAllShaders() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Shader shader;
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            shader = source.shader;
        }

        /// <summary>
        /// The contents argument is ignored and the shader stays null, whereas the engine compiles
        /// the given shader source into the material's shader.
        /// </summary>
        public Material(string contents) { name = ""; }

        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : (shader != null ? shader.renderQueue : 2000); }
            set { m_RenderQueue = value; }
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public void SetColor(string propertyName, Color color) { m_Colors[propertyName] = color; }
        public Color GetColor(string propertyName)
        {
            Color c;
            return m_Colors.TryGetValue(propertyName, out c) ? c : Color.white;
        }
        public void SetFloat(string propertyName, float value) { m_Floats[propertyName] = value; }
        public float GetFloat(string propertyName)
        {
            float f;
            return m_Floats.TryGetValue(propertyName, out f) ? f : 0f;
        }
        public void SetInt(string propertyName, int value) { SetFloat(propertyName, value); }
        public int GetInt(string propertyName) { return (int)GetFloat(propertyName); }
        public void SetTexture(string propertyName, Texture texture) { m_Textures[propertyName] = texture; }
        public Texture GetTexture(string propertyName)
        {
            Texture t;
            return m_Textures.TryGetValue(propertyName, out t) ? t : null;
        }
        public void SetTextureOffset(string propertyName, Vector2 offset) { m_Offsets[propertyName] = offset; }
        public Vector2 GetTextureOffset(string propertyName)
        {
            Vector2 v;
            return m_Offsets.TryGetValue(propertyName, out v) ? v : Vector2.zero;
        }
        public void SetTextureScale(string propertyName, Vector2 scale) { m_Scales[propertyName] = scale; }
        public Vector2 GetTextureScale(string propertyName)
        {
            Vector2 v;
            return m_Scales.TryGetValue(propertyName, out v) ? v : Vector2.one;
        }
        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var kv in mat.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in mat.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in mat.m_Textures) m_Textures[kv.Key] = kv.Value;
            foreach (var kv in mat.m_Offsets) m_Offsets[kv.Key] = kv.Value;
            foreach (var kv in mat.m_Scales) m_Scales[kv.Key] = kv.Value;
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = mat.m_RenderQueue;
        }
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        TextureFormat m_Format;
        int m_MipmapCount;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
            m_MipmapCount = mipmap ? MipCount(width, height) : 1;
            m_Pixels = new Color32[Math.Max(0, width * height)];
        }

        static int MipCount(int w, int h)
        {
            int n = 1;
            while (w > 1 || h > 1) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); n++; }
            return n;
        }

        public TextureFormat format { get { return m_Format; } }
        public int mipmapCount { get { return m_MipmapCount; } }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here, whereas the engine wraps or clamps
            // them according to wrapMode.
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        /// <summary>
        /// Nothing happens here because there is no GPU copy; the engine uploads the changed pixels
        /// and, with makeNoLongerReadable, also frees the CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Nothing is rendered, so the screen reads as black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, Color.black);
        }

        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        // Reads the size from a PNG or JPEG header; the pixels are not decoded.
        public bool LoadImage(byte[] data)
        {
            int w, h;
            if (!ImageSize(data, out w, out h)) return false;
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color32[w * h];
            return true;
        }

        static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null) return false;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        // A real PNG (8-bit RGBA) of the texture's pixels, bottom row last as in the engine.
        public byte[] EncodeToPNG()
        {
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                byte[] ihdr = new byte[13];
                WriteBE(ihdr, 0, m_Width);
                WriteBE(ihdr, 4, m_Height);
                ihdr[8] = 8;
                ihdr[9] = 6;
                WriteChunk(png, "IHDR", ihdr);
                using (MemoryStream raw = new MemoryStream())
                {
                    using (System.IO.Compression.ZLibStream z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, true))
                    {
                        for (int y = m_Height - 1; y >= 0; y--)
                        {
                            z.WriteByte(0);
                            for (int x = 0; x < m_Width; x++)
                            {
                                Color32 c = m_Pixels[y * m_Width + x];
                                z.WriteByte(c.r);
                                z.WriteByte(c.g);
                                z.WriteByte(c.b);
                                z.WriteByte(c.a);
                            }
                        }
                    }
                    WriteChunk(png, "IDAT", raw.ToArray());
                }
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static void WriteBE(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] len = new byte[4];
            WriteBE(len, 0, data.Length);
            s.Write(len, 0, 4);
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, t), data) ^ 0xFFFFFFFFu;
            byte[] c = new byte[4];
            WriteBE(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        static uint[] s_CrcTable;

        static uint Crc(uint crc, byte[] data)
        {
            if (s_CrcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            foreach (byte b in data) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public class RenderTexture : Texture
    {
        public int depth;
        public RenderTextureFormat format;

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// Always reports success without allocating anything, whereas the engine creates the GPU
        /// surface and can fail.
        /// </summary>
        public bool Create() { return true; }
    }

    public class Cubemap : Texture
    {
        TextureFormat m_Format;

        /// <summary>
        /// The mipmap argument is ignored here, whereas the engine gives the cubemap a mip chain
        /// when it is true.
        /// </summary>
        public Cubemap(int size, TextureFormat format, bool mipmap)
        {
            m_Width = size;
            m_Height = size;
            m_Format = format;
        }

        public TextureFormat format { get { return m_Format; } }
        public void Apply() { }
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];
        Vector2[] m_UV = new Vector2[0];
        Vector2[] m_UV2 = new Vector2[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];

        public Bounds bounds;

        public Mesh() { name = ""; }

        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        /// <summary>
        /// Setting triangles here neither checks indices against the vertex count nor updates
        /// bounds, both of which the engine does, so bounds stay stale until RecalculateBounds
        /// runs.
        /// </summary>
        public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = value != null ? (int[])value.Clone() : new int[0]; } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; } }
        public Vector2[] uv2 { get { return (Vector2[])m_UV2.Clone(); } set { m_UV2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector4[] tangents { get { return (Vector4[])m_Tangents.Clone(); } set { m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; } }

        /// <summary>
        /// The submesh index is ignored and the whole index list is replaced, unlike the engine,
        /// which sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { this.triangles = triangles; }

        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored here; every array and the bounds are reset either way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Triangles = new int[0];
            m_UV = new Vector2[0];
            m_UV2 = new Vector2[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++) b.Encapsulate(m_Vertices[i]);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        [NonSerialized] bool m_Instanced;

        // The first read makes the filter's own copy of the shared mesh, as in the engine.
        public Mesh mesh
        {
            get
            {
                if (!m_Instanced && sharedMesh != null)
                {
                    Mesh copy = new Mesh();
                    copy.name = sharedMesh.name + " Instance";
                    copy.vertices = sharedMesh.vertices;
                    copy.triangles = sharedMesh.triangles;
                    copy.uv = sharedMesh.uv;
                    copy.uv2 = sharedMesh.uv2;
                    copy.normals = sharedMesh.normals;
                    copy.tangents = sharedMesh.tangents;
                    copy.colors = sharedMesh.colors;
                    copy.bounds = sharedMesh.bounds;
                    sharedMesh = copy;
                }
                if (sharedMesh == null) sharedMesh = new Mesh();
                m_Instanced = true;
                return sharedMesh;
            }
            set
            {
                sharedMesh = value;
                m_Instanced = true;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;

        Material[] m_SharedMaterials = new Material[0];
        [NonSerialized] bool[] m_InstancedFlags;

        bool[] m_Instanced
        {
            get
            {
                if (m_InstancedFlags == null || m_InstancedFlags.Length != m_SharedMaterials.Length)
                    m_InstancedFlags = new bool[m_SharedMaterials.Length];
                return m_InstancedFlags;
            }
        }

        public Material sharedMaterial
        {
            get { return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set
            {
                if (m_SharedMaterials.Length == 0)
                {
                    m_SharedMaterials = new Material[1];
                }
                m_SharedMaterials[0] = value;
                m_Instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_SharedMaterials.Clone(); }
            set
            {
                m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
                m_InstancedFlags = null;
            }
        }

        // The first read makes the renderer's own copy of the shared material, as in the engine.
        public Material material
        {
            get
            {
                if (m_SharedMaterials.Length == 0) return null;
                Instance(0);
                return m_SharedMaterials[0];
            }
            set
            {
                sharedMaterial = value;
                m_Instanced[0] = true;
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_SharedMaterials.Length; i++) Instance(i);
                return (Material[])m_SharedMaterials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < m_Instanced.Length; i++) m_Instanced[i] = true;
            }
        }

        void Instance(int i)
        {
            if (m_Instanced[i]) return;
            Material shared = m_SharedMaterials[i];
            if (shared != null)
            {
                Material copy = new Material(shared);
                copy.name = shared.name + " (Instance)";
                m_SharedMaterials[i] = copy;
            }
            m_Instanced[i] = true;
        }

        protected virtual Mesh BoundsMesh
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f != null ? f.sharedMesh : null;
            }
        }

        // The mesh's bounds carried into the world by the transform; an empty box at the position without a mesh.
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                Mesh m = BoundsMesh;
                if (m == null) return new Bounds(t.position, Vector3.zero);
                Matrix4x4 w = t.localToWorldMatrix;
                Vector3 lo = m.bounds.min, hi = m.bounds.max;
                Bounds b = new Bounds(w.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
                    b.Encapsulate(w.MultiplyPoint3x4(c));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public int cullingMask = -1;
    }
}
