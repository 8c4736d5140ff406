// Stand-in for the game: the ZDO manager (ZDOMan) that holds every networked object of the
// session, filed by id, by sector and (portals) in a per-sector portal index, plus the per-chunk
// save bookkeeping (ChunkSaveMapping). One manager serves the whole process; server and clients
// share it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ChunkSaveMapping
{
    // The world save holds an entry for the chunk, with this many ZDOs when last loaded or saved.
    public class ChunkInfo
    {
        public bool SaveChunk;
        public int m_numZDOs;
    }

    public Dictionary<ZoneSystem.ChunkIndex, ChunkInfo> Chunks = new Dictionary<ZoneSystem.ChunkIndex, ChunkInfo>();

    public void Record(ZoneSystem.ChunkIndex chunk, int count)
    {
        if (!Chunks.TryGetValue(chunk, out ChunkInfo info)) Chunks[chunk] = info = new ChunkInfo();
        info.SaveChunk = true;
        info.m_numZDOs = count;
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;

    // Prefab hashes of portals (Game.PortalPrefabHash hands out this same set).
    public static readonly HashSet<int> PortalPrefabs = new HashSet<int>();

    // Sectors walked per GetAllZDOsWithPrefabIterative call: 16 calls walk the world.
    private const int SectorsPerStep = ZoneSystem.SectorGrid * 32;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private float m_releaseTimer;
    private int m_portalPrefabCount = -1;

    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorGrid * ZoneSystem.SectorGrid];
    private Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();

    // Set whenever the portal index changes.
    public bool DirtyPortalObjects { get; set; }

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    // The uid of the ZNet acting now (server or a client).
    public static long GetSessionID() => ZNet.instance != null ? ZNet.instance.GetUID() : instance?.m_sessionID ?? 0L;

    internal ChunkSaveMapping GetChunkSaveMapping() => m_chunkSaveMapping;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long owner = GetSessionID();
        ZDO zdo = new ZDO(FreeID(owner), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(owner);
        AddZDO(zdo);
        return zdo;
    }

    internal void AddZDO(ZDO zdo)
    {
        if (m_objectsByID.TryGetValue(zdo.m_uid, out ZDO old)) DestroyZDO(old);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.m_man = this;
        Refile(zdo);
        RefilePortal(zdo);
    }

    internal ZDOID FreeID(long userID)
    {
        ZDOID id;
        do id = new ZDOID(userID, m_nextUid++); while (m_objectsByID.ContainsKey(id));
        return id;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_man != this) return;
        if (m_objectsByID.TryGetValue(zdo.m_uid, out ZDO held) && held == zdo) m_objectsByID.Remove(zdo.m_uid);
        if (zdo.m_sectorSlot >= 0) m_objectsBySector[zdo.m_sectorSlot]?.Remove(zdo);
        zdo.m_sectorSlot = -1;
        RemovePortal(zdo);
        zdo.m_man = null;
    }

    // Every side of this process reads the one shared manager: nothing to send.
    public void ForceSendZDO(ZDOID id)
    {
    }

    internal void Refile(ZDO zdo)
    {
        int slot = (int)zdo.GetSectorIndex().Sector;
        if (slot == zdo.m_sectorSlot) return;
        if (zdo.m_sectorSlot >= 0) m_objectsBySector[zdo.m_sectorSlot]?.Remove(zdo);
        (m_objectsBySector[slot] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sectorSlot = slot;
    }

    // Files a portal under its current sector (moving does not refile it), or drops a ZDO that is
    // no longer a portal.
    internal void RefilePortal(ZDO zdo)
    {
        bool isPortal = PortalPrefabs.Contains(zdo.GetPrefab());
        bool filed = m_portalObjects.Values.Any(list => list.Contains(zdo));
        if (isPortal && !filed)
        {
            ZoneSystem.SectorIndex s = zdo.GetSectorIndex();
            if (!m_portalObjects.TryGetValue(s, out List<ZDO> list)) m_portalObjects[s] = list = new List<ZDO>();
            list.Add(zdo);
            DirtyPortalObjects = true;
        }
        else if (!isPortal && filed) RemovePortal(zdo);
    }

    private void RemovePortal(ZDO zdo)
    {
        List<ZoneSystem.SectorIndex> emptied = new List<ZoneSystem.SectorIndex>();
        foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> e in m_portalObjects)
        {
            if (e.Value.RemoveAll(z => z == zdo) == 0) continue;
            DirtyPortalObjects = true;
            if (e.Value.Count == 0) emptied.Add(e.Key);
        }
        foreach (ZoneSystem.SectorIndex k in emptied) m_portalObjects.Remove(k);
    }

    internal List<ZDO> GetPortals() => m_portalObjects.Values.SelectMany(list => list).Distinct().ToList();

    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> objects)
    {
        for (int z = sector.y - area; z <= sector.y + area; z++)
        {
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                uint slot = ZoneSystem.SectorToIndex(x, z).Sector;
                if (slot < m_objectsBySector.Length && m_objectsBySector[slot] != null) objects.AddRange(m_objectsBySector[slot]);
            }
        }
    }

    // True when all sectors have been walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(index + SectorsPerStep, m_objectsBySector.Length);
        for (; index < end; index++)
        {
            if (m_objectsBySector[index] != null) zdos.AddRange(m_objectsBySector[index].FindAll(z => z.GetPrefab() == hash));
        }
        return index >= m_objectsBySector.Length;
    }

    // On the server: files portals of prefabs registered late, and every 2 s hands ZDOs out.
    public void Update(float dt)
    {
        if (PortalPrefabs.Count != m_portalPrefabCount)
        {
            m_portalPrefabCount = PortalPrefabs.Count;
            foreach (ZDO zdo in m_objectsByID.Values) RefilePortal(zdo);
        }
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.GetServer().GetSelfPeer());
        foreach (ZNetPeer peer in ZNet.GetServer().GetPeers().Where(p => p.IsReady()).ToArray())
        {
            ReleaseNearbyZDOS(peer);
        }
    }

    // Judged by where each ZDO is: one in the peer's range that no one else has in range goes to
    // it; one it owns out of its range goes to another player that has it in range, or no one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseNearbyZDOS(ZNetPeer peer)
    {
        ZNet net = ZNet.GetServer();
        Vector3 refPos = peer.GetRefPos();
        List<ZDO> nearby = new List<ZDO>();
        // One sector of margin: a ZDO's real spot may lie a little off its stored one.
        FindSectorObjects(ZoneSystem.GetZone(refPos), ZNetScene.ActiveArea + 1, nearby);
        nearby = nearby.Union(m_objectsByID.Values.Where(zdo => zdo.GetOwner() == peer.m_uid)).ToList();
        foreach (ZDO zdo in nearby)
        {
            if (zdo.m_man != this) continue;
            Vector3 pos = zdo.GetPosition();
            bool inRange = ZNetScene.InActiveArea(pos, refPos);
            long owner = zdo.GetOwner();
            if (owner == peer.m_uid)
            {
                if (inRange) continue;
                ZNetPeer other = net.FindPeerInRange(pos, peer.m_uid);
                zdo.SetOwner(other != null ? other.m_uid : 0L);
                continue;
            }
            if (!inRange) continue;
            ZNetPeer held = owner == 0L ? null : net.GetPlayerPeer(owner);
            if (held == null || !ZNetScene.InActiveArea(pos, held.GetRefPos())) zdo.SetOwner(peer.m_uid);
        }
    }

    // The chunks holding persistent ZDOs; portals go to ChunkPortal, returned (maybe empty) once the
    // save held portals.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> GetSaveClonePerChunk()
    {
        Dictionary<ZoneSystem.ChunkIndex, List<ZDO>> byChunk = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        List<ZDO> portals = new List<ZDO>();
        for (int slot = 0; slot < m_objectsBySector.Length; slot++)
        {
            if (m_objectsBySector[slot] == null) continue;
            ZoneSystem.ChunkIndex chunk = ZoneSystem.GetChunk(new ZoneSystem.SectorIndex((uint)slot));
            foreach (ZDO zdo in m_objectsBySector[slot])
            {
                if (!zdo.Persistent) continue;
                if (PortalPrefabs.Contains(zdo.GetPrefab())) portals.Add(zdo);
                else if (byChunk.TryGetValue(chunk, out List<ZDO> inChunk)) inChunk.Add(zdo);
                else byChunk[chunk] = new List<ZDO> { zdo };
            }
        }
        if (portals.Count > 0 || m_chunkSaveMapping.Chunks.ContainsKey(ZoneSystem.ChunkPortal)) byChunk[ZoneSystem.ChunkPortal] = portals;

        List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> result = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        foreach (KeyValuePair<ZoneSystem.ChunkIndex, List<ZDO>> e in byChunk)
        {
            result.Add(Tuple.Create(e.Key, e.Value));
            m_chunkSaveMapping.Record(e.Key, e.Value.Count);
        }
        return result;
    }
}
