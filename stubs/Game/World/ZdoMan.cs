// Stand-in for the game: the ZDO manager (ZDOMan) that holds every networked object of the
// session, filed by id, by sector and (portals) in a per-sector portal index, plus the per-chunk
// save bookkeeping (ChunkSaveMapping). One manager serves the whole process; server and clients
// share it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ChunkSaveMapping
{
    public class ChunkInfo
    {
        // The world save holds an entry for this chunk.
        public bool SaveChunk;
        // How many ZDOs that entry held when last loaded or saved.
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

    // Prefab hashes of portals; the scene helper's Game.PortalPrefabHash hands out this same set.
    public static readonly HashSet<int> PortalPrefabs = new HashSet<int>();

    // Sectors walked per GetAllZDOsWithPrefabIterative call (32 rows of the grid: 16 calls walk
    // the world).
    private const int SectorsPerStep = ZoneSystem.SectorGrid * 32;
    private const float ReleaseInterval = 2f;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private float m_releaseTimer;
    private int m_portalPrefabCount = -1;

    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorGrid * ZoneSystem.SectorGrid];
    private Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();
    // ZDOs marked to go out with the next send (each Update "sends" and clears them).
    private HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
    private readonly List<ZDO> m_tempNearby = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempSeen = new HashSet<ZDO>();

    // Set whenever the portal index changes.
    public bool DirtyPortalObjects { get; set; }

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    // This session's id: the uid of the ZNet currently acting (server or a client), else the
    // manager's own.
    public static long GetSessionID()
    {
        if (ZNet.instance != null) return ZNet.instance.GetUID();
        return instance != null ? instance.m_sessionID : 0L;
    }

    internal ChunkSaveMapping GetChunkSaveMapping() => m_chunkSaveMapping;

    // ---- create, find, destroy -------------------------------------------------------------

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long owner = GetSessionID();
        ZDOID id;
        do id = new ZDOID(owner, m_nextUid++); while (m_objectsByID.ContainsKey(id));
        ZDO zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(owner);
        AddZDO(zdo);
        return zdo;
    }

    // Files a ZDO (new or loaded) in every table.
    public void AddZDO(ZDO zdo)
    {
        if (zdo.m_man == this) return;
        if (m_objectsByID.TryGetValue(zdo.m_uid, out ZDO old)) DestroyZDO(old);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.m_man = this;
        zdo.m_sectorSlot = -1;
        Refile(zdo);
        RefilePortal(zdo);
    }

    // A fresh id for userID (a loaded copy whose id was taken).
    internal ZDOID FreeID(long userID)
    {
        ZDOID id;
        do id = new ZDOID(userID, m_nextUid++); while (m_objectsByID.ContainsKey(id));
        return id;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_man != this) return;
        if (m_objectsByID.TryGetValue(zdo.m_uid, out ZDO held) && held == zdo) m_objectsByID.Remove(zdo.m_uid);
        if (zdo.m_sectorSlot >= 0) m_objectsBySector[zdo.m_sectorSlot]?.Remove(zdo);
        zdo.m_sectorSlot = -1;
        RemovePortal(zdo);
        m_forceSend.Remove(zdo.m_uid);
        zdo.m_man = null;
    }

    // Marks a ZDO to be sent to every peer with the next update.
    public void ForceSendZDO(ZDOID id)
    {
        if (m_objectsByID.ContainsKey(id)) m_forceSend.Add(id);
    }

    // ---- sector and portal filing -------------------------------------------------------------

    internal void Refile(ZDO zdo)
    {
        int slot = (int)zdo.GetSectorIndex().Sector;
        if (slot == zdo.m_sectorSlot) return;
        if (zdo.m_sectorSlot >= 0) m_objectsBySector[zdo.m_sectorSlot]?.Remove(zdo);
        (m_objectsBySector[slot] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sectorSlot = slot;
    }

    // Files a portal under its current sector, or drops a ZDO that is no longer a portal. A portal
    // already filed stays where it was filed (moving does not refile it).
    internal void RefilePortal(ZDO zdo)
    {
        bool isPortal = PortalPrefabs.Contains(zdo.GetPrefab());
        bool filed = false;
        foreach (List<ZDO> list in m_portalObjects.Values)
        {
            if (list.Contains(zdo)) { filed = true; break; }
        }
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
        List<ZoneSystem.SectorIndex> emptied = null;
        foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> e in m_portalObjects)
        {
            if (!e.Value.Remove(zdo)) continue;
            while (e.Value.Remove(zdo)) { }
            DirtyPortalObjects = true;
            if (e.Value.Count == 0) (emptied ??= new List<ZoneSystem.SectorIndex>()).Add(e.Key);
        }
        if (emptied != null) foreach (ZoneSystem.SectorIndex k in emptied) m_portalObjects.Remove(k);
    }

    // Files every portal anew (after PortalPrefabs was filled late).
    public void RefilePortals()
    {
        foreach (ZDO zdo in m_objectsByID.Values) RefilePortal(zdo);
    }

    // Every portal in the index (each once).
    public List<ZDO> GetPortals()
    {
        List<ZDO> all = new List<ZDO>();
        foreach (List<ZDO> list in m_portalObjects.Values)
            foreach (ZDO z in list) if (!all.Contains(z)) all.Add(z);
        return all;
    }

    // ---- queries -------------------------------------------------------------------------------

    // The ZDOs filed in the square of sectors sector-area .. sector+area.
    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> objects)
    {
        for (int z = sector.y - area; z <= sector.y + area; z++)
        {
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                uint slot = ZoneSystem.SectorToIndex(x, z).Sector;
                if (slot >= m_objectsBySector.Length) continue;
                List<ZDO> list = m_objectsBySector[slot];
                if (list != null) objects.AddRange(list);
            }
        }
    }

    // Walks SectorsPerStep sector lists from index, adding ZDOs of the prefab; true when all
    // sectors have been walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(index + SectorsPerStep, m_objectsBySector.Length);
        for (; index < end; index++)
        {
            List<ZDO> list = m_objectsBySector[index];
            if (list == null) continue;
            foreach (ZDO zdo in list)
            {
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
            }
        }
        return index >= m_objectsBySector.Length;
    }

    // ---- ownership hand-out -----------------------------------------------------------------------

    // Runs on the server (the server ZNet's Update calls it each frame): files portals whose
    // prefab was registered late, and every 2 s hands ZDOs out by position to the host itself and
    // each ready peer, then sends the forced ZDOs.
    public void Update(float dt)
    {
        // Portal prefabs registered after ZDOs were loaded: file the portals now.
        if (PortalPrefabs.Count != m_portalPrefabCount)
        {
            m_portalPrefabCount = PortalPrefabs.Count;
            RefilePortals();
        }
        m_releaseTimer += dt;
        if (m_releaseTimer < ReleaseInterval) return;
        m_releaseTimer = 0f;
        ZNet net = ZNet.GetServer();
        if (net != null)
        {
            ReleaseNearbyZDOS(net.GetSelfPeer());
            foreach (ZNetPeer peer in net.GetPeers().ToArray())
            {
                if (peer.IsReady()) ReleaseNearbyZDOS(peer);
            }
        }
        m_forceSend.Clear();
    }

    // For every ZDO near the peer (its active area) or owned by it, judged by where the ZDO is:
    // an unowned one in the peer's range, or one whose owner no longer has it in range, goes to
    // this peer; one the peer owns but no longer has in range goes to another player that has it
    // in range, or to no one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseNearbyZDOS(ZNetPeer peer)
    {
        ZNet net = ZNet.GetServer();
        if (peer == null || net == null) return;
        Vector3 refPos = peer.GetRefPos();
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        m_tempNearby.Clear();
        m_tempSeen.Clear();
        // One sector of margin: a ZDO's real spot may lie a little off its stored one.
        FindSectorObjects(ZoneSystem.GetZone(refPos), area + 1, m_tempNearby);
        foreach (ZDO zdo in m_tempNearby) m_tempSeen.Add(zdo);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetOwner() == peer.m_uid && m_tempSeen.Add(zdo)) m_tempNearby.Add(zdo);
        }

        foreach (ZDO zdo in m_tempNearby)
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
        m_tempNearby.Clear();
        m_tempSeen.Clear();
    }

    // ---- saving ------------------------------------------------------------------------------------

    // The chunks to save: each chunk holding at least one persistent ZDO with its persistent ZDOs.
    // Portals go to ZoneSystem.ChunkPortal, which is also returned (maybe empty) once the save
    // held portals. Records each returned chunk's count in the mapping.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> GetSaveClonePerChunk()
    {
        Dictionary<ZoneSystem.ChunkIndex, List<ZDO>> byChunk = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        List<ZDO> portals = new List<ZDO>();
        for (int slot = 0; slot < m_objectsBySector.Length; slot++)
        {
            List<ZDO> list = m_objectsBySector[slot];
            if (list == null || list.Count == 0) continue;
            ZoneSystem.ChunkIndex chunk = ZoneSystem.GetChunk(new ZoneSystem.SectorIndex((uint)slot));
            foreach (ZDO zdo in list)
            {
                if (!zdo.Persistent) continue;
                if (PortalPrefabs.Contains(zdo.GetPrefab()))
                {
                    portals.Add(zdo);
                    continue;
                }
                if (!byChunk.TryGetValue(chunk, out List<ZDO> inChunk)) byChunk[chunk] = inChunk = new List<ZDO>();
                inChunk.Add(zdo);
            }
        }

        List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> result = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        foreach (KeyValuePair<ZoneSystem.ChunkIndex, List<ZDO>> e in byChunk)
        {
            result.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(e.Key, e.Value));
            m_chunkSaveMapping.Record(e.Key, e.Value.Count);
        }
        if (portals.Count > 0 || m_chunkSaveMapping.Chunks.ContainsKey(ZoneSystem.ChunkPortal))
        {
            result.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ZoneSystem.ChunkPortal, portals));
            m_chunkSaveMapping.Record(ZoneSystem.ChunkPortal, portals.Count);
        }
        return result;
    }
}
