// Stand-in for the game: the world generator (WorldGenerator). Ground height and biome of the
// 10 km disc, computed from the seed with Perlin noise: a landmass at the centre, scattered
// islands, three wide wedges of deep open sea between about 2 and 8.5 km out, the Ashlands in
// the far south and the Deep North in the far north.
using UnityEngine;

public partial class WorldGenerator
{
    public static WorldGenerator instance;

    public const float WaterLevel = 30f;
    private const float AshlandsZ = -7000f;
    private const float DeepNorthZ = 7000f;

    private readonly int m_seed;
    private readonly float[] m_off = new float[16];
    // Centre directions (degrees, 0 = +z, 90 = +x) of the deep-sea wedges.
    private readonly float[] m_seaDirs = new float[3];

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        System.Random rng = new System.Random(seed);
        for (int i = 0; i < m_off.Length; i++) m_off[i] = (float)rng.NextDouble() * 5000f + 100f;
        // Three wedges about 120 degrees apart, the first pointed away from the south.
        float first = (float)rng.NextDouble() * 200f - 100f;
        for (int i = 0; i < m_seaDirs.Length; i++) m_seaDirs[i] = first + i * 120f + ((float)rng.NextDouble() * 30f - 15f);
    }

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);

    public int GetSeed() => m_seed;

    private float Noise(int o, float x, float z, float scale) =>
        Mathf.PerlinNoise(m_off[o] + x / scale, m_off[o + 1] + z / scale);

    private static float Smooth(float a, float b, float v)
    {
        float t = Mathf.Clamp01((v - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    // How strongly the deep-sea wedges claim a point: 1 inside a wedge, 0 outside.
    private float DeepSea(float x, float z, float r)
    {
        float radial = Smooth(1700f, 2300f, r) * (1f - Smooth(8300f, 9000f, r));
        if (radial <= 0f) return 0f;
        float angle = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
        float best = 0f;
        for (int i = 0; i < m_seaDirs.Length; i++)
        {
            float off = Mathf.Abs(Mathf.DeltaAngle(angle, m_seaDirs[i]));
            float half = 20f + 12f * Noise(12, x, z, 1500f);
            best = Mathf.Max(best, 1f - Smooth(half - 8f, half, off));
        }
        return best * radial;
    }

    // Above 0 is land, below 0 sea; about -1 .. 1.
    private float Continent(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        float v = Noise(0, x, z, 2600f) * 0.55f + Noise(2, x, z, 800f) * 0.3f + Noise(4, x, z, 220f) * 0.15f - 0.55f;
        v += 0.5f * (1f - Smooth(900f, 2200f, r));
        v -= 0.9f * DeepSea(x, z, r);
        v -= 1f * Smooth(9200f, 10000f, r);
        return v;
    }

    public float GetHeight(float x, float z)
    {
        float c = Continent(x, z);
        if (c < 0f)
        {
            // Sea floor: falls away from the shore, 25 m deep at c = -0.16.
            return WaterLevel + c * 150f - 0.5f + (Noise(6, x, z, 90f) - 0.5f) * 3f;
        }
        float hills = (Noise(8, x, z, 120f) - 0.5f) * 16f * Mathf.Clamp01(c * 5f);
        float ridge = Mathf.Max(0f, Noise(10, x, z, 700f) - 0.55f) * 500f * Mathf.Clamp01(c * 3f);
        return WaterLevel - 0.5f + c * 110f + hills + ridge;
    }

    public float GetHeight(Vector3 p) => GetHeight(p.x, p.z);

    public Heightmap.Biome GetBiome(Vector3 p) => GetBiome(p.x, p.z);

    public Heightmap.Biome GetBiome(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        float wobble = (Noise(14, x, z, 900f) - 0.5f) * 1200f;
        if (z + wobble * 0.5f < AshlandsZ) return Heightmap.Biome.AshLands;
        float h = GetHeight(x, z);
        if (h < WaterLevel) return Heightmap.Biome.Ocean;
        if (z + wobble * 0.5f > DeepNorthZ) return Heightmap.Biome.DeepNorth;
        if (h > WaterLevel + 80f) return Heightmap.Biome.Mountain;
        float d = r + wobble;
        float pick = Noise(12, x, z, 450f);
        if (h < WaterLevel + 4f && d > 1500f && pick > 0.55f) return Heightmap.Biome.Swamp;
        if (d < 1800f) return pick > 0.62f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (d < 3500f) return pick > 0.45f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (d < 5500f) return pick > 0.5f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        return pick > 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    // Median when the biome is the same 64 m around the point, else Edge.
    public Heightmap.BiomeArea GetBiomeArea(Vector3 p)
    {
        Heightmap.Biome b = GetBiome(p.x, p.z);
        const float d = 64f;
        if (GetBiome(p.x + d, p.z) != b || GetBiome(p.x - d, p.z) != b || GetBiome(p.x, p.z + d) != b || GetBiome(p.x, p.z - d) != b)
            return Heightmap.BiomeArea.Edge;
        return Heightmap.BiomeArea.Median;
    }
}
