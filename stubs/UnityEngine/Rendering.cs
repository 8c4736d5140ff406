// Stand-in for the engine (UnityEngine, UnityEngine.Rendering): shaders, materials, textures with a real PNG
// encoder, sprites, meshes, renderers, asset bundles, SystemInfo and QualitySettings. Nothing renders here.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, Vulkan, OpenGLCore, OpenGLES3, Metal }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }

    public static class SystemInfo
    {
        // Nothing renders here: Null unless a test sets another API (stand-in setter).
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int processorCount => Environment.ProcessorCount;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => 16384;
        public static bool supportsComputeShaders => false;
    }

    public static class QualitySettings
    {
        // Stand-in setter: the real value comes from the game's build settings.
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static ColorSpace desiredColorSpace => activeColorSpace;
        public static int vSyncCount { get; set; }
        public static int GetQualityLevel() => 0;
    }

    // Shader.Find gives one shared Shader per name. propertyNames (stand-in) lists the properties it declares.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_idNames = new List<string>();

        public string[] propertyNames { get; set; } = Array.Empty<string>();
        public bool isSupported { get; set; } = true;
        public int renderQueue { get; set; } = 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_byName)
            {
                if (!s_byName.TryGetValue(name, out Shader s) || IsNull(s))
                    s_byName[name] = s = new Shader { m_name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_idNames.Count + 1;
                s_idNames.Add(name);
                s_ids[name] = id;
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_ids) return id >= 1 && id <= s_idNames.Count ? s_idNames[id - 1] : "";
        }

        public int GetPropertyCount() => propertyNames.Length;
        public string GetPropertyName(int propertyIndex) => propertyNames[propertyIndex];
        public int FindPropertyIndex(string propertyName) => Array.IndexOf(propertyNames, propertyName);
    }

    // Property values live in dictionaries by name.
    public class Material : Object
    {
        private Shader m_shader;
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { m_shader = shader; m_name = ""; }
        public Material(Material source)
        {
            m_name = source.m_name;
            CopyFrom(source, true);
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => new List<string>(m_keywords).ToArray(); set => m_keywords = new HashSet<string>(value ?? Array.Empty<string>()); }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        // True for a property set on this material or declared by its shader.
        public bool HasProperty(string name) =>
            m_textures.ContainsKey(name) || m_floats.ContainsKey(name) || m_vectors.ContainsKey(name) || m_colors.ContainsKey(name)
            || (!IsNull(m_shader) && Array.IndexOf(m_shader.propertyNames, name) >= 0);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasColor(string name) => HasProperty(name);

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public string[] GetTexturePropertyNames() => new List<string>(m_textures.Keys).ToArray();
        public void SetTextureScale(string name, Vector2 value) => m_scales[name] = value;
        public Vector2 GetTextureScale(string name) => m_scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => m_offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public int GetInteger(string name) => (int)GetFloat(name);

        public void SetVector(string name, Vector4 value) => m_vectors[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public Vector4 GetVector(string name) =>
            m_vectors.TryGetValue(name, out Vector4 v) ? v : m_colors.TryGetValue(name, out Color c) ? (Vector4)c : Vector4.zero;
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdToName(nameID));

        public void SetColor(string name, Color value) => m_colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) =>
            m_colors.TryGetValue(name, out Color c) ? c : m_vectors.TryGetValue(name, out Vector4 v) ? (Color)v : default;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat) => CopyFrom(mat, false);

        private void CopyFrom(Material s, bool withShader)
        {
            if (withShader)
            {
                m_shader = s.m_shader;
                renderQueue = s.renderQueue;
                enableInstancing = s.enableInstancing;
            }
            m_textures = new Dictionary<string, Texture>(s.m_textures);
            m_floats = new Dictionary<string, float>(s.m_floats);
            m_vectors = new Dictionary<string, Vector4>(s.m_vectors);
            m_colors = new Dictionary<string, Color>(s.m_colors);
            m_scales = new Dictionary<string, Vector2>(s.m_scales);
            m_offsets = new Dictionary<string, Vector2>(s.m_offsets);
            m_keywords = new HashSet<string>(s.m_keywords);
        }

        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.CopyFrom(this, true);
            return m;
        }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal bool m_srgb = true;

        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        // False for textures made with linear = true.
        public bool isDataSRGB => m_srgb;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; internal set; } = 1;
    }

    // Pixels are stored as Color, row 0 at the bottom.
    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_width = width;
            m_height = height;
            m_srgb = !linear;
            format = textureFormat;
            m_pixels = new Color[width * height];
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            m_name = "";
        }

        public override int width { get => m_width; set => throw new InvalidOperationException("Use Reinitialize to resize a Texture2D"); }
        public override int height { get => m_height; set => throw new InvalidOperationException("Use Reinitialize to resize a Texture2D"); }
        public TextureFormat format { get; private set; }
        public bool isReadable => true;

        public bool Reinitialize(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color[width * height];
            return true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(a, b, ty);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Not enough pixels for the block");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length) throw new ArgumentException("Not enough pixels");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }
        public Color32[] GetPixels32()
        {
            var r = new Color32[m_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_pixels[i];
            return r;
        }

        // Uploading to a GPU: nothing to do here.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        internal override Object CloneObject()
        {
            var t = (Texture2D)base.CloneObject();
            t.m_pixels = (Color[])m_pixels.Clone();
            return t;
        }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            format = textureFormat;
            m_srgb = !linear;
            m_name = "";
        }
        public int depth { get; }
        public TextureFormat format { get; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    // PNG encode (8-bit RGBA, top row first) and decode (8-bit RGB/RGBA, not interlaced).
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly uint[] CrcTable = MakeCrcTable();

        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            byte[] len = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(len, (uint)data.Length);
            s.Write(len);
            s.Write(t);
            s.Write(data);
            byte[] crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(t, data));
            s.Write(crc);
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var ihdr = new byte[13];
            BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0), (uint)w);
            BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)h);
            ihdr[8] = 8;  // bit depth
            ihdr[9] = 6;  // RGBA
            Color32[] px = tex.GetPixels32();
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * 4];
                for (int y = h - 1; y >= 0; y--)
                {
                    row[0] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        int o = 1 + x * 4;
                        row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b; row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(Signature);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int w = 0, h = 0, colorType = 0, pos = 8;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int d = pos + 8;
                if (type == "IHDR")
                {
                    w = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(d));
                    h = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(d + 4));
                    if (data[d + 8] != 8 || data[d + 12] != 0) return false;
                    colorType = data[d + 9];
                    if (colorType != 2 && colorType != 6) return false;
                }
                else if (type == "IDAT") idat.Write(data, d, len);
                else if (type == "IEND") break;
                pos = d + len + 4;
            }
            if (w <= 0 || h <= 0) return false;
            int bpp = colorType == 6 ? 4 : 3, stride = w * bpp;
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] r = raw.ToArray();
            if (r.Length < h * (stride + 1)) return false;
            var prev = new byte[stride];
            var cur = new byte[stride];
            tex.Reinitialize(w, h);
            for (int row = 0; row < h; row++)
            {
                int f = r[row * (stride + 1)];
                Array.Copy(r, row * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int pred = f switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    cur[i] = (byte)(cur[i] + pred);
                }
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    tex.SetPixel(x, y, new Color32(cur[o], cur[o + 1], cur[o + 2], bpp == 4 ? cur[o + 3] : (byte)255));
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Rect textureRect => rect;
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        // pivot is given 0..1 across the rect, as the engine takes it; the property gives it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (IsNull(texture)) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                m_name = "",
            };
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();
        private Vector3[] m_normals = Array.Empty<Vector3>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private Vector2[] m_uv = Array.Empty<Vector2>();
        private Vector2[] m_uv2 = Array.Empty<Vector2>();
        private Color[] m_colors = Array.Empty<Color>();
        private List<int[]> m_submeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds m_bounds;

        public Mesh() { m_name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        // Setting vertices or triangles recalculates the bounds.
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_uv2.Clone(); set => m_uv2 = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Color32[] colors32
        {
            get { var r = new Color32[m_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_colors[i]; return r; }
            set { m_colors = new Color[value?.Length ?? 0]; for (int i = 0; i < m_colors.Length; i++) m_colors[i] = value[i]; }
        }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (int[] s in m_submeshes) l.AddRange(s); return l.ToArray(); }
            set { m_submeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set { while (m_submeshes.Count < value) m_submeshes.Add(Array.Empty<int>()); if (value >= 1 && m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(m_vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(m_normals); }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else if (channel == 1) uv2 = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else if (channel == 1) uv2 = uvs; }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_submeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(m_submeshes[submesh]); }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>();
            m_normals = Array.Empty<Vector3>();
            m_tangents = Array.Empty<Vector4>();
            m_uv = Array.Empty<Vector2>();
            m_uv2 = Array.Empty<Vector2>();
            m_colors = Array.Empty<Color>();
            m_submeshes = new List<int[]> { Array.Empty<int>() };
            m_bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }

        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.m_submeshes = new List<int[]>(m_submeshes.ConvertAll(s => (int[])s.Clone()));
            return m;
        }
    }

    public class Renderer : Component
    {
        internal Material[] m_materials = Array.Empty<Material>();
        internal bool m_instanced;
        internal bool m_enabled = true;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                else m_materials = (Material[])m_materials.Clone();
                m_materials[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        // The first read makes this renderer's own copies of its materials.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; m_instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; m_instanced = true; }
        }

        private void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            var copies = new Material[m_materials.Length];
            for (int i = 0; i < copies.Length; i++)
            {
                Material src = m_materials[i];
                if (IsNull(src)) continue;
                copies[i] = new Material(src) { name = src.name + " (Instance)" };
            }
            m_materials = copies;
        }

        // World AABB: the mesh's bounds through the transform, or a point at the transform.
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (IsNull(mesh)) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds lb = mesh.bounds;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                Vector3 c = lb.center, e = lb.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public Bounds localBounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default;
            }
        }

        internal override void ResetForClone() => m_instanced = false;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;
        private bool m_owned;

        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_owned = false; } }

        // The first read makes this filter's own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!m_owned && !IsNull(m_mesh))
                {
                    Mesh copy = (Mesh)m_mesh.CloneObject();
                    copy.name = m_mesh.name + " Instance";
                    m_mesh = copy;
                }
                m_owned = true;
                return m_mesh;
            }
            set { m_mesh = value; m_owned = true; }
        }

        internal override void ResetForClone() => m_owned = false;
    }

    // Bundles can't be read here: LoadFromFile logs why and returns null.
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> m_assets = new List<Object>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            Debug.LogError($"Unable to read header from archive file: {path} (the stand-in engine can't load asset bundles)");
            return null;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles() => Array.Empty<AssetBundle>();

        public T[] LoadAllAssets<T>() where T : Object => m_assets.FindAll(a => a is T).ConvertAll(a => (T)a).ToArray();
        public Object[] LoadAllAssets() => m_assets.ToArray();
        public T LoadAsset<T>(string name) where T : Object => (T)m_assets.Find(a => a is T && a.name == name);
        public Object LoadAsset(string name) => m_assets.Find(a => a.name == name);
        public string[] GetAllAssetNames() => m_assets.ConvertAll(a => a.name).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object a in m_assets) Object.Destroy(a);
            m_assets.Clear();
            m_destroyed = true;
        }
    }
}
