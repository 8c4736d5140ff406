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
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12 }
}

namespace UnityEngine
{
    public enum ColorSpace { Linear }
    public enum TextureFormat { RGBA32 }

    public static class SystemInfo
    {
        // Nothing renders here: Null unless a test sets another API (stand-in setter).
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static class QualitySettings
    {
        // Stand-in setter: the real value comes from the game's build settings.
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    // Shader.Find gives one shared Shader per name. propertyNames (stand-in) lists the properties it declares.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();

        public string[] propertyNames { get; set; } = Array.Empty<string>();
        public bool isSupported { get; set; } = true;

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
    }

    // Property values live in dictionaries by name.
    public class Material : Object
    {
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        // True for a property set on this material or declared by its shader.
        public bool HasProperty(string name) =>
            m_textures.ContainsKey(name) || m_floats.ContainsKey(name) || m_vectors.ContainsKey(name)
            || (!IsNull(shader) && Array.IndexOf(shader.propertyNames, name) >= 0);

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;

        public void SetVector(string name, Vector4 value) => m_vectors[name] = value;
    }

    public class Texture : Object
    {
        internal bool m_srgb = true;

        // False for textures made with linear = true.
        public bool isDataSRGB => m_srgb;
    }

    // Pixels are stored as Color, row 0 at the bottom.
    public sealed class Texture2D : Texture
    {
        internal readonly int m_width, m_height;
        internal readonly Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_width = width;
            m_height = height;
            m_srgb = !linear;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = color;
        }

        // Uploading to a GPU: nothing to do here.
        public void Apply() { }
    }

    // Texture arrays hold no pixels here.
    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_srgb = !linear;
        }
    }

    // PNG encode: 8-bit RGBA, top row first.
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

        // A channel in 0..255, rounded as the engine's Color32 does.
        private static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.m_width, h = tex.m_height;
            var ihdr = new byte[13];
            BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0), (uint)w);
            BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)h);
            ihdr[8] = 8;  // bit depth
            ihdr[9] = 6;  // RGBA
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * 4];
                for (int y = h - 1; y >= 0; y--)
                {
                    row[0] = 0;
                    for (int x = 0; x < w; x++)
                    {
                        Color c = tex.m_pixels[y * w + x];
                        int o = 1 + x * 4;
                        row[o] = B(c.r); row[o + 1] = B(c.g); row[o + 2] = B(c.b); row[o + 3] = B(c.a);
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
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (IsNull(texture)) throw new ArgumentNullException(nameof(texture));
            return new Sprite();
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();

        // Setting the triangles sets the bounds to those of the vertices they use.
        public int[] triangles
        {
            get => m_triangles;
            set
            {
                m_triangles = value;
                Bounds b = value.Length > 0 ? new Bounds(vertices[value[0]], Vector3.zero) : default;
                foreach (int i in value) b.Encapsulate(vertices[i]);
                bounds = b;
            }
        }
        private int[] m_triangles = Array.Empty<int>();
    }

    // Nothing renders here: a renderer only holds its materials.
    public class Renderer : Component
    {
        internal Material[] m_materials = Array.Empty<Material>();

        public Material[] materials => (Material[])m_materials.Clone();
    }

    // Bundles can't be read here: LoadFromFile logs why and returns null, so no bundle is ever open.
    public sealed class AssetBundle : Object
    {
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


        public T[] LoadAllAssets<T>() where T : Object => Array.Empty<T>();
    }
}
