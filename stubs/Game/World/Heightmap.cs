// Stand-in for the game: a terrain patch (Heightmap) - a square grid of local heights centred on
// its transform - with the biome flags, the lookup of the patch under a point and the terrain
// material the zone prefab carries.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2
    }

    // (m_width + 1)^2 heights, index z * (m_width + 1) + x, cells of m_scale
    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;
    public float[] m_heights;

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    // Bilinear in the transform's frame; false off the grid.
    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        int n = m_width + 1;
        if (m_heights == null || m_width <= 0 || m_heights.Length < n * n || m_scale <= 0f) return false;
        Vector3 local = transform.InverseTransformPoint(worldPos);
        float gx = local.x / m_scale + m_width / 2f;
        float gz = local.z / m_scale + m_width / 2f;
        if (gx < 0f || gz < 0f || gx > m_width || gz > m_width) return false;
        int x0 = Math.Min((int)gx, m_width - 1);
        int z0 = Math.Min((int)gz, m_width - 1);
        float fx = gx - x0, fz = gz - z0;
        float h00 = m_heights[z0 * n + x0], h10 = m_heights[z0 * n + x0 + 1];
        float h01 = m_heights[(z0 + 1) * n + x0], h11 = m_heights[(z0 + 1) * n + x0 + 1];
        float h = Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
        height = transform.TransformPoint(new Vector3(local.x, h, local.z)).y;
        return true;
    }

    // The last made enabled, active heightmap whose grid covers the point.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        s_heightmaps.RemoveAll(hm => hm == null);
        return s_heightmaps.FindLast(hm => hm.enabled && hm.gameObject.activeInHierarchy && hm.GetHeight(point, out _));
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point.x, point.z);

    internal static Material MakeTerrainMaterial()
    {
        string[] textures = { "_DiffuseArrayTex", "_NormalArrayTex", "_ColorVarietyNoise", "_SnowNormal",
            "_CliffNormal", "_MistlandsCliffNormal", "_RockNormal", "_PavedNormal" };
        (string name, float value)[] floats = { ("_UVScale", 0.1f), ("_RockGloss", 0.2f), ("_SnowGloss", 0.5f),
            ("_Glossiness", 0.1f), ("_Metallic", 0f), ("_BumpScale", 1f) };
        Shader shader = Shader.Find("StandIn/Terrain");
        List<string> declared = new List<string>(textures);
        foreach ((string name, float _) in floats) declared.Add(name);
        // The shader's property list is set here from the names below; in Unity a shader has no
        // settable property list, and its properties come only from its own source.
        shader.propertyNames = declared.ToArray();

        Material m = new Material(shader) { name = "Terrain" };
        m.SetTexture("_DiffuseArrayTex", new Texture2DArray(16, 16, 14, TextureFormat.RGBA32, false, false) { name = "DiffuseArray" });
        m.SetTexture("_NormalArrayTex", new Texture2DArray(16, 16, 14, TextureFormat.RGBA32, false, true) { name = "NormalArray" });
        for (int i = 2; i < textures.Length; i++)
        {
            m.SetTexture(textures[i], new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = textures[i].TrimStart('_') });
        }
        foreach ((string name, float value) in floats) m.SetFloat(name, value);
        return m;
    }
}
