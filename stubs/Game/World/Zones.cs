// Stand-in for the game: the zone system (ZoneSystem) - 64 m zones (= sectors) on a 512 x 512
// grid centred on the world origin, sector and chunk indices, global keys, ground data, the
// vegetation table and the zone prefabs - and the integer vector Vector2i.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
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

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Sector;

        public SectorIndex(uint sector)
        {
            Sector = sector;
        }

        public bool Equals(SectorIndex o) => Sector == o.Sector;
        public override bool Equals(object obj) => obj is SectorIndex o && Equals(o);
        public override int GetHashCode() => (int)Sector;
        public static bool operator ==(SectorIndex a, SectorIndex b) => a.Sector == b.Sector;
        public static bool operator !=(SectorIndex a, SectorIndex b) => a.Sector != b.Sector;
        public override string ToString() => $"sector {Sector}";
    }

    // A block of (8 << m_chunkSize) x (8 << m_chunkSize) sectors whose first sector is
    // (m_x, m_z) times that side, or the portal chunk that holds every portal.
    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public int m_x;
        public int m_z;
        public int m_chunkSize;
        public bool m_portals;

        public ChunkIndex(int x, int z, int chunkSize, bool portals = false)
        {
            m_x = x;
            m_z = z;
            m_chunkSize = chunkSize;
            m_portals = portals;
        }

        public bool Equals(ChunkIndex o) => m_x == o.m_x && m_z == o.m_z && m_chunkSize == o.m_chunkSize && m_portals == o.m_portals;
        public override bool Equals(object obj) => obj is ChunkIndex o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(m_x, m_z, m_chunkSize, m_portals);
        public static bool operator ==(ChunkIndex a, ChunkIndex b) => a.Equals(b);
        public static bool operator !=(ChunkIndex a, ChunkIndex b) => !a.Equals(b);
        public override string ToString() => m_portals ? "portal chunk" : $"chunk ({m_x}, {m_z}) size {m_chunkSize}";
    }

    public static readonly ChunkIndex ChunkPortal = new ChunkIndex(0, 0, 0, true);

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
    }

    public float m_waterLevel = 30f;
    // Zones around the player that are kept loaded.
    public int m_activeArea = 2;
    // Holds the SpawnSystem and its spawn lists (filled by the scene side).
    public GameObject m_zoneCtrlPrefab;
    // Inactive prefab with a child Heightmap carrying the terrain material.
    public GameObject m_zonePrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    // Keys read from a save before a ZoneSystem existed; taken over by the next Awake.
    private static List<string> s_pendingKeys;

    private void Awake()
    {
        instance = this;
        if (s_pendingKeys != null)
        {
            foreach (string k in s_pendingKeys) m_globalKeys.Add(k);
            s_pendingKeys = null;
        }
        if (m_zonePrefab == null) m_zonePrefab = MakeZonePrefab();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // ---- global keys ---------------------------------------------------------------------

    private static string KeyName(string name) => (name ?? "").Trim().ToLowerInvariant();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(KeyName(name));
    public void SetGlobalKey(string name) => m_globalKeys.Add(KeyName(name));
    internal List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    // Loads saved keys into the live ZoneSystem, or parks them for the next one.
    internal static void LoadGlobalKeys(List<string> keys)
    {
        if (instance != null)
        {
            instance.m_globalKeys.Clear();
            foreach (string k in keys) instance.m_globalKeys.Add(k);
        }
        else s_pendingKeys = new List<string>(keys);
    }

    internal static void ClearPendingKeys() => s_pendingKeys = null;

    // ---- zones, sectors, chunks ----------------------------------------------------------------

    // The zone a point lies in; zone (0, 0) is centred on the origin.
    public static Vector2i GetZone(Vector3 p) =>
        new Vector2i(Mathf.FloorToInt((p.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2f) / ZoneSize));

    // The centre of a zone, at height 0.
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

    public static Vector2i IndexToSector(SectorIndex index) =>
        new Vector2i((int)(index.Sector % SectorGrid) - HalfGrid, (int)(index.Sector / SectorGrid) - HalfGrid);

    // The chunk (m_chunkSize 0) holding a zone.
    public static ChunkIndex GetChunk(Vector2i zone) =>
        new ChunkIndex(FloorDiv(zone.x, ChunkSectors), FloorDiv(zone.y, ChunkSectors), 0);

    public static ChunkIndex GetChunk(SectorIndex sector) => GetChunk(IndexToSector(sector));

    // The zone of the chunk's first (lowest x and z) sector.
    public static (int, int) GetZoneFromChunk(ChunkIndex chunk)
    {
        int side = ChunkSectors << chunk.m_chunkSize;
        return (chunk.m_x * side, chunk.m_z * side);
    }

    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    // ---- ground ------------------------------------------------------------------------------

    // Sets p.y to the ground under p and reports the ground's normal, biome and heightmap: the
    // loaded Heightmap under the point if any, else the world generator's ground (hmap null).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        const float e = 0.5f;
        WorldGenerator gen = WorldGenerator.instance;
        hmap = Heightmap.FindHeightmap(p);
        if (hmap != null && hmap.GetHeight(p, out float h))
        {
            Heightmap hm = hmap;
            float y = p.y;
            float Sample(float x, float z) => hm.GetHeight(new Vector3(x, y, z), out float s) ? s : h;
            p.y = h;
            normal = SlopeNormal(Sample(p.x - e, p.z), Sample(p.x + e, p.z), Sample(p.x, p.z - e), Sample(p.x, p.z + e), e);
            biome = hmap.GetBiome(p);
        }
        else
        {
            hmap = null;
            if (gen == null)
            {
                normal = Vector3.up;
                biome = Heightmap.Biome.None;
                biomeArea = Heightmap.BiomeArea.Everything;
                return;
            }
            p.y = gen.GetHeight(p.x, p.z);
            normal = SlopeNormal(gen.GetHeight(p.x - e, p.z), gen.GetHeight(p.x + e, p.z),
                gen.GetHeight(p.x, p.z - e), gen.GetHeight(p.x, p.z + e), e);
            biome = gen.GetBiome(p.x, p.z);
        }
        biomeArea = gen != null ? gen.GetBiomeArea(p) : Heightmap.BiomeArea.Everything;
    }

    // The ground height at a point (heightmap or generator).
    public float GetGroundHeight(Vector3 p)
    {
        GetGroundData(ref p, out _, out _, out _, out _);
        return p.y;
    }

    private static Vector3 SlopeNormal(float left, float right, float back, float front, float e) =>
        new Vector3(left - right, 2f * e, back - front).normalized;

    // The zone prefab: an inactive object with a child Heightmap using the terrain material.
    private static GameObject MakeZonePrefab()
    {
        GameObject root = new GameObject("_ZoneCtrl_Zone");
        root.SetActive(false);
        GameObject terrain = new GameObject("Terrain");
        terrain.transform.SetParent(root.transform, false);
        Heightmap hm = terrain.AddComponent<Heightmap>();
        hm.m_width = 64;
        hm.m_scale = 1f;
        hm.m_material = Heightmap.MakeTerrainMaterial();
        return root;
    }
}
