/*
 * Loads a deck terrain shader and a local triplanar shader from an asset bundle beside the plugin
 * assembly, once per process, and builds a deck material from the game's terrain material.
 * MakeMaterial calls LoadShader, copies the textures and floats both shaders share, sets a gamma
 * flag, then calls Apply, which packs the layer index and brightness tables into shader vectors.
 * The table elements can be changed, and a later Apply call on the same material pushes those
 * changes to the shader. If the graphics API, bundle or shader is unavailable, the vanilla
 * material comes back unchanged and UsingCustomShader is false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lyngbakr
{
	/// <summary>
	/// Ships a native deck terrain shader in an asset bundle. Its triplanar
	/// projection is computed in deck space, so the textures don't drift
	/// across the deck as it moves. Without the bundle the stock shader is used.
	/// </summary>
	internal static class DeckLook
	{
		public const string BundleFile = "lyngbakr";

		private static Shader _shader;
		/// <summary>
		/// Makes loading one-shot: after the first call, success or failure is cached, so a missing
		/// bundle is logged once and never retried.
		/// </summary>
		private static bool _tried;
		private static Shader _localTriplanar;

		public static bool UsingCustomShader { get; private set; }

		public static readonly Heightmap.Biome[] Biomes =
		{
			Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
			Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
			Heightmap.Biome.Ashlands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean,
			Heightmap.Biome.WarpedOcean
		};

		public static readonly string[] Grounds =
		{
			"None", "CaveRock01", "Cultivated01", "DirtPath01", "DirtPath02", "Ashlands_mud02",
			"GrassDark01", "GrassGreen01", "GrassRed_yel01", "ThickGrass01", "Ashlands_ash",
			"Ashlands_bone", "Ashlands_floor01", "Dirt_Dark01", "Dirt_Red03", "DuckTail01",
			"Glacier1", "MeadowsForest_ground1", "Mud01", "Mud02", "Mud03", "Ocean1", "PlainGrass01",
			"PlainGrass02", "PlainGrass_voke1", "Rock_01", "Rock_mossy01", "Snow01", "Snow02",
			"MistlandsFloor01", "MistlandsFloor01_a", "MistlandsFloor02", "MistlandsFloor02_a",
			"MistlandsFloor03", "MistlandsFloor03_a"
		};
		/// <summary>
		/// Array-texture layer indices: Apply sends entries 0–5 as _LayersA and _LayersB and
		/// entries 6–9 as _PaintLayers; Normal follows the same split.
		/// </summary>
		public static readonly int[] Diffuse =
		{
			5, 29, 6, 15, 18, 24, 32, 28, 1, 31
		};
		public static readonly int[] Normal =
		{
			2, 14, 7, 13, 26, 22, 7, 7, 7, 7
		};
		/// <summary>
		/// Brightness multipliers: Apply sends entries 0–3 as _Tint and entries 4–5 as the first
		/// two components of _TintB, whose last two are fixed at 1.
		/// </summary>
		public static readonly float[] Bright =
		{
			1.1f, 1.35f, 1.35f, 1.25f, 1.25f, 1.2f, 1.5f, 1.6f
		};

		/// <summary>
		/// Graphics APIs the bundle's shaders are built for; on any other API, loading stops before
		/// the file is touched.
		/// </summary>
		private static readonly GraphicsDeviceType[] BundleApis =
		{
			GraphicsDeviceType.Direct3D11, GraphicsDeviceType.OpenGLCore, GraphicsDeviceType.Vulkan
		};

		private static Shader LoadShader()
		{
			if (_tried) return _shader;
			_tried = true;

			if (Array.IndexOf(BundleApis, SystemInfo.graphicsDeviceType) < 0)
			{
				LyngbakrPlugin.Log.LogWarning($"The deck shader isn't built for {SystemInfo.graphicsDeviceType}: the deck uses the vanilla terrain shader (textures will scroll)");
				return null;
			}

			string pluginDir = Path.GetDirectoryName(typeof(DeckLook).Assembly.Location);
			string path = Path.Combine(pluginDir, BundleFile);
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
			// Stored even when the deck shader check below fails, and only if this device supports
			// it; the private setter writes the field directly, so it doesn't re-enter LoadShader.
			LocalTriplanarShader = all.FirstOrDefault(s => s.name == "Lyngbakr/LocalTriplanar" && s.isSupported);
			if (_shader == null || !_shader.isSupported)
			{
				LyngbakrPlugin.Log.LogError("The deck terrain shader is missing from the bundle or not supported");
				_shader = null;
			}
			else
			{
				LyngbakrPlugin.Log.LogInfo($"Loaded the deck terrain shader ({SystemInfo.graphicsDeviceType})");
			}

			return _shader;
		}

		/// <summary>
		/// The minimal local-space triplanar shader for true planet walking.
		/// Loaded from the same bundle; null on platforms without it.
		/// </summary>
		public static Shader LocalTriplanarShader
		{
			get
			{
				// Forces the one-time bundle load, which is the only place _localTriplanar gets
				// filled.
				LoadShader();
				return _localTriplanar;
			}
			private set
			{
				_localTriplanar = value;
			}
		}

		/// <summary>
		/// The vanilla material with the deck shader swapped in if it could be
		/// loaded. Sets the custom shader's properties for later Apply() calls.
		/// </summary>
		public static Material MakeMaterial(Material vanilla)
		{
			Shader s = LoadShader();
			// Updated on every call, so it reflects the material most recently built.
			UsingCustomShader = s != null;
			if (s == null) return vanilla;

			Material m = new Material(s) { name = "LyngbakrDeckTerrain" };
			string[] textures =
			{
				"_DiffuseArrayTex", "_NormalArrayTex", "_ColorVarietyNoise",
				"_SnowNormal", "_CliffNormal", "_MistlandsCliffNormal", "_RockNormal", "_PavedNormal"
			};
			foreach (string name in textures)
			{
				// Copies only properties both shaders declare; a name missing on either side is
				// skipped silently.
				if (vanilla.HasProperty(name) && m.HasProperty(name))
				{
					m.SetTexture(name, vanilla.GetTexture(name));
				}
			}
			string[] floats = { "_UVScale", "_RockGloss", "_SnowGloss", "_Glossiness", "_Metallic", "_BumpScale" };
			foreach (string name in floats)
			{
				if (vanilla.HasProperty(name) && m.HasProperty(name))
				{
					m.SetFloat(name, vanilla.GetFloat(name));
				}
			}

			// On a linear-space renderer, terrain textures that aren't sRGB need
			// the shader to correct them or they come out noticeably brighter.
			Texture diffuse = vanilla.GetTexture("_DiffuseArrayTex");
			// Example: linear colour space plus a diffuse array that isn't sRGB gives gammaFix
			// true, so _GammaFix is 1; gamma space or a missing diffuse texture gives 0.
			bool gammaFix = QualitySettings.activeColorSpace == ColorSpace.Linear && diffuse != null && !diffuse.isDataSRGB;
			m.SetFloat("_GammaFix", gammaFix ? 1 : 0);
			m.SetFloat("_SnowUVScale", 0.12f);
			LyngbakrPlugin.Log.LogInfo($"Deck shader: colour space {QualitySettings.activeColorSpace}, terrain textures sRGB {diffuse?.isDataSRGB}, gamma fix {gammaFix}");
			Apply(m);
			return m;
		}

		public static void Apply(Material m)
		{
			// Materials without _LayersA are left untouched, including the vanilla material
			// MakeMaterial returns when loading fails.
			if (m == null || !m.HasProperty("_LayersA")) return;

			// With the default tables, _LayersA is (5, 29, 6, 15), _LayersB is (18, 24, 0, 0) and
			// _PaintLayers is (32, 28, 1, 31).
			m.SetVector("_LayersA", new Vector4(Diffuse[0], Diffuse[1], Diffuse[2], Diffuse[3]));
			m.SetVector("_LayersB", new Vector4(Diffuse[4], Diffuse[5], 0, 0));
			m.SetVector("_PaintLayers", new Vector4(Diffuse[6], Diffuse[7], Diffuse[8], Diffuse[9]));
			m.SetVector("_NLayersA", new Vector4(Normal[0], Normal[1], Normal[2], Normal[3]));
			m.SetVector("_NLayersB", new Vector4(Normal[4], Normal[5], 0, 0));
			m.SetVector("_NPaintLayers", new Vector4(Normal[6], Normal[7], Normal[8], Normal[9]));

			m.SetVector("_Tint", new Vector4(Bright[0], Bright[1], Bright[2], Bright[3]));
			m.SetVector("_TintB", new Vector4(Bright[4], Bright[5], 1f, 1f));
		}
	}
}
