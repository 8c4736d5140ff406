/*
 * Builds the deck's ground material from a custom terrain shader, loaded once from an asset bundle
 * beside the plugin assembly, and falls back to the stock material when that shader can't be used.
 * LoadShader runs its checks at most once and caches both bundle shaders. MakeMaterial calls it,
 * copies the stock textures and floats onto a new material, then hands that material to Apply,
 * which packs the index and brightness tables into shader vectors. UsingCustomShader reflects the
 * most recent MakeMaterial call, so it only means something after one.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Lyngbakr;

/// <summary>
/// The deck's ground look: loads the deck terrain shader from the asset bundle and builds its material.
/// </summary>
internal static class DeckLook
{
    public const string BundleFile = "lyngbakr";

    /// <summary>
    /// Null both before loading and after any failed load; _tried is what tells those two cases
    /// apart.
    /// </summary>
    private static Shader _shader;
    /// <summary>
    /// Set before any check, so a failed load isn't retried and every later call returns the cached
    /// result.
    /// </summary>
    private static bool _tried;
    private static Shader _localTriplanar;

    /// <summary>Whether the custom shader is what's on the ground (otherwise the vanilla terrain shader is still being used).</summary>
    public static bool UsingCustomShader { get; private set; }

    public static readonly Heightmap.Biome[] Biomes =
    {
        Heightmap.Biome.Meadows,
        Heightmap.Biome.Mistlands,
        Heightmap.Biome.All,
        Heightmap.Biome.Plains, Heightmap.Biome.Plains, Heightmap.Biome.Plains,
        Heightmap.Biome.Mistlands, Heightmap.Biome.BlackForest,
        Heightmap.Biome.Meadows, Heightmap.Biome.Ocean, Heightmap.Biome.Swamp
    };

    public static readonly string[] Grounds =
    {
        "sand", "mistland sand",
        "paved", "grass", "rock", "snow",
        "mistland grass", "black soil",
        "meadow grass", "ocean sand", "forest ghost floor"
    };

    /// <summary>
    /// Apply reads only the first ten entries: indices 0–5 fill the base layer vectors and 6–9 fill
    /// the paint layer vector.
    /// </summary>
    public static readonly int[] Diffuse =
    {
        0, 0, 0, 0, 0,
        1,  3,  5,  7,
        9,  9,  9,  9,
        11, 11, 11, 11,
        13, 13, 13, 13
    };
    /// <summary>
    /// Indexed the same way as Diffuse in Apply: entries 0–5 go to the base normal vectors and 6–9
    /// to the paint normal vector.
    /// </summary>
    public static readonly int[] Normal =
    {
        0, 0, 0, 0, 2, 2, 2, 2,
        0,  2,  4,  6,
        8,  8,  8,  8,
        10, 10, 10, 10,
        12, 12, 12, 12
    };

    /// <summary>
    /// Only the first six entries reach the shader; _TintB pads its last two components with 1.
    /// </summary>
    public static readonly float[] Bright = { 1f, 1f, 1f, 1f, 5.3f, 5.8f, 1f, 1f };

    /// <summary>
    /// Compared with the running graphics API before the bundle is opened; any other API gets the
    /// vanilla shader.
    /// </summary>
    private static readonly UnityEngine.Rendering.GraphicsDeviceType[] BundleApis =
        { UnityEngine.Rendering.GraphicsDeviceType.Direct3D11, UnityEngine.Rendering.GraphicsDeviceType.Direct3D12 };

    private static Shader LoadShader()
    {
        if (_tried) return _shader;
        _tried = true;

        if (Array.IndexOf(BundleApis, SystemInfo.graphicsDeviceType) < 0)
        {
            LyngbakrPlugin.Log.LogWarning($"The deck shader isn't built for {SystemInfo.graphicsDeviceType}: the deck uses the vanilla terrain shader (textures will scroll)");
            return null;
        }

        // The bundle file is looked up in the folder that holds the plugin assembly, not the
        // game's folder.
        string path = Path.Combine(Path.GetDirectoryName(typeof(DeckLook).Assembly.Location), BundleFile);
        if (!File.Exists(path))
        {
            LyngbakrPlugin.Log.LogWarning($"No asset bundle at {path}: the deck uses the vanilla terrain shader (textures will scroll)");
            return null;
        }

        AssetBundle bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null)
        {
            LyngbakrPlugin.Log.LogError($"Couldn't load the asset bundle {path}");
            return null;
        }

        Shader[] all = bundle.LoadAllAssets<Shader>();
        _shader = all.FirstOrDefault(s => s.name == "Lyngbakr/DeckTerrain");
        // Looked up before the deck shader's support check, so this shader can still be set when
        // the deck shader fails; it stays null when unsupported.
        LocalTriplanarShader = all.FirstOrDefault(s => s.name == "Lyngbakr/LocalTriplanar" && s.isSupported);
        if (_shader == null || !_shader.isSupported)
        {
            LyngbakrPlugin.Log.LogError("The deck terrain shader is missing from the bundle or not supported");
            // Cleared so that later calls, which return the cached field, also yield null.
            _shader = null;
            return null;
        }

        LyngbakrPlugin.Log.LogInfo($"Loaded the deck terrain shader ({SystemInfo.graphicsDeviceType})");
        return _shader;
    }

    /// <summary>
    /// The getter forces the one-time bundle load, so callers get this shader without calling
    /// MakeMaterial first; it is null whenever the API, the file or shader support rules it out.
    /// </summary>
    public static Shader LocalTriplanarShader
    {
        get
        {
            LoadShader();
            return _localTriplanar;
        }
        private set => _localTriplanar = value;
    }

    /// <summary>A material for a terrain mesh, keeping the vanilla mesh's textures.</summary>
    public static Material MakeMaterial(Material vanilla)
    {
        Shader shader = LoadShader();
        UsingCustomShader = shader != null;
        // The fallback is the same vanilla instance that was passed in, not a new material.
        if (shader == null) return vanilla;

        Material m = new Material(shader) { name = "LyngbakrDeckTerrain" };

        string[] copy =
        {
            "_DiffuseArrayTex", "_NormalArrayTex", "_ColorVarietyNoise",
            "_SnowNormal", "_CliffNormal", "_MistlandsCliffNormal", "_RockNormal", "_PavedNormal"
        };
        foreach (string p in copy)
        {
            // A property is copied only when both materials declare it, so names missing from
            // either shader are skipped silently.
            if (vanilla.HasProperty(p) && m.HasProperty(p)) m.SetTexture(p, vanilla.GetTexture(p));
        }
        string[] floats = { "_UVScale", "_RockGloss", "_SnowGloss", "_Glossiness", "_Metallic", "_BumpScale" };
        foreach (string p in floats)
        {
            if (vanilla.HasProperty(p) && m.HasProperty(p)) m.SetFloat(p, vanilla.GetFloat(p));
        }

        Texture diffuse = vanilla.GetTexture("_DiffuseArrayTex");
        // The fix is on only in Linear colour space with a diffuse array not flagged sRGB; for
        // example Linear with a non-sRGB array gives 1, while Gamma space gives 0 whatever the
        // texture.
        bool gammaFix = QualitySettings.activeColorSpace == ColorSpace.Linear && diffuse != null && !diffuse.isDataSRGB;
        m.SetFloat("_GammaFix", gammaFix ? 1f : 0f);
        m.SetFloat("_SnowUVScale", 0.12f);
        LyngbakrPlugin.Log.LogInfo($"Deck shader: colour space {QualitySettings.activeColorSpace}, terrain textures sRGB {diffuse?.isDataSRGB}, gamma fix {gammaFix}");

        // Apply can also be called again later on the same material after the tables are edited.
        Apply(m);
        return m;
    }

    /// <summary>
    /// (Re)applies the per-layer tables and shader settings.
    /// </summary>
    public static void Apply(Material m)
    {
        // This guard lets Apply accept whatever MakeMaterial returned, including null or the
        // vanilla fallback, which has no _LayersA.
        if (m == null || !m.HasProperty("_LayersA")) return;
        // The integer layer indices are passed as float vector components, and unused components
        // are zero.
        m.SetVector("_LayersA", new Vector4(Diffuse[0], Diffuse[1], Diffuse[2], Diffuse[3]));
        m.SetVector("_LayersB", new Vector4(Diffuse[4], Diffuse[5], 0, 0));
        m.SetVector("_PaintLayers", new Vector4(Diffuse[6], Diffuse[7], Diffuse[8], Diffuse[9]));
        m.SetVector("_NLayersA", new Vector4(Normal[0], Normal[1], Normal[2], Normal[3]));
        m.SetVector("_NLayersB", new Vector4(Normal[4], Normal[5], 0, 0));
        m.SetVector("_NPaintLayers", new Vector4(Normal[6], Normal[7], Normal[8], Normal[9]));
        m.SetVector("_Tint", new Vector4(Bright[0], Bright[1], Bright[2], Bright[3]));
        m.SetVector("_TintB", new Vector4(Bright[4], Bright[5], 1, 1));
    }
}
