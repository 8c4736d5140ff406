// Stand-in for the game: the zone system (ZoneSystem) - 64 m zones (= sectors) on a 512 x 512
// grid centred on the world origin, sector and chunk indices, global keys, ground data, the
// vegetation table and the zone prefabs - and the integer vector Vector2i.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial record struct Vector2i(int x, int y)
{
    public override string ToString() => $"({x}, {y})";
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public const float ZoneSize = 64f;
    public const int SectorGrid = 512;
    private const int HalfGrid = SectorGrid / 2;
    // Sectors along one side of a chunk of m_chunkSize 0.
    public const int ChunkSectors = 8;

    public record struct SectorIndex(uint Sector);

    // A block of (8 << m_chunkSize) x (8 << m_chunkSize) sectors whose first sector is
    // (m_x, m_z) times that side, or the portal chunk that holds every portal.
    public record struct ChunkIndex(int m_x, int m_z, int m_chunkSize, bool m_portals = false);

    public static readonly ChunkIndex ChunkPortal = new ChunkIndex(0, 0, 0, true);

    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
        public float m_min;
        public float m_max = 10f;
    }

    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_zonePrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    // The world's keys: cleared when a server starts, then filled from its save.
    internal static readonly HashSet<string> GlobalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        m_zonePrefab ??= MakeZonePrefab();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => GlobalKeys.Contains(name.Trim().ToLowerInvariant());
    public void SetGlobalKey(string name) => GlobalKeys.Add(name.Trim().ToLowerInvariant());

    // The zone a point lies in; zone (0, 0) is centred on the origin.
    public static Vector2i GetZone(Vector3 p) =>
        new Vector2i(Mathf.FloorToInt((p.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public static Vector2i ClampToGrid(Vector2i zone) =>
        new Vector2i(Math.Clamp(zone.x, -HalfGrid, HalfGrid - 1), Math.Clamp(zone.y, -HalfGrid, HalfGrid - 1));

    // The sector index of a zone; one outside the grid gets an index past the end.
    public static SectorIndex SectorToIndex(int x, int z)
    {
        if (x < -HalfGrid || x >= HalfGrid || z < -HalfGrid || z >= HalfGrid) return new SectorIndex(uint.MaxValue);
        return new SectorIndex((uint)((z + HalfGrid) * SectorGrid + (x + HalfGrid)));
    }

    public static SectorIndex SectorToIndex(Vector2i zone) => SectorToIndex(zone.x, zone.y);

    public static ChunkIndex GetChunk(SectorIndex sector)
    {
        int x = (int)(sector.Sector % SectorGrid) - HalfGrid, z = (int)(sector.Sector / SectorGrid) - HalfGrid;
        return new ChunkIndex(Mathf.FloorToInt(x / (float)ChunkSectors), Mathf.FloorToInt(z / (float)ChunkSectors), 0);
    }

    // The zone of the chunk's first (lowest x and z) sector.
    public static (int, int) GetZoneFromChunk(ChunkIndex chunk)
    {
        int side = ChunkSectors << chunk.m_chunkSize;
        return (chunk.m_x * side, chunk.m_z * side);
    }

    // The ground under p: a loaded Heightmap if any, else the world generator's (hmap null).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        const float e = 0.5f;
        WorldGenerator gen = WorldGenerator.instance;
        hmap = Heightmap.FindHeightmap(p);
        float y = p.y;
        Func<float, float, float> height = (x, z) => gen.GetHeight(x, z);
        if (hmap != null && hmap.GetHeight(p, out float h))
        {
            Heightmap hm = hmap;
            height = (x, z) => hm.GetHeight(new Vector3(x, y, z), out float s) ? s : h;
            biome = hmap.GetBiome(p);
        }
        else
        {
            hmap = null;
            biome = gen.GetBiome(p.x, p.z);
        }
        p.y = height(p.x, p.z);
        normal = new Vector3(height(p.x - e, p.z) - height(p.x + e, p.z), 2f * e, height(p.x, p.z - e) - height(p.x, p.z + e)).normalized;
        biomeArea = gen.GetBiomeArea(p);
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundData(ref p, out _, out _, out _, out _);
        return p.y;
    }

    // An inactive object with a child Heightmap using the terrain material.
    private static GameObject MakeZonePrefab()
    {
        GameObject root = new GameObject("_ZoneCtrl_Zone");
        root.SetActive(false);
        GameObject terrain = new GameObject("Terrain");
        terrain.transform.SetParent(root.transform, false);
        Heightmap hm = terrain.AddComponent<Heightmap>();
        hm.m_width = 64;
        hm.m_material = Heightmap.MakeTerrainMaterial();
        return root;
    }
}
