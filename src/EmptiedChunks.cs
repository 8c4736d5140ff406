/*
 * Extends the world save so that chunks which once held saved objects but now hold no persistent
 * ones are written with an empty object list. A Harmony postfix on ZDOMan.GetSaveClonePerChunk
 * reads two private ZDOMan fields by reflection and walks the chunk save mapping. Each qualifying
 * chunk that isn't already in the result has its sectors scanned by HoldsAnything. Any error is
 * logged and swallowed, leaving the stock result as it was.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Lyngbakr;

// Chunks that held saved objects but now hold nothing persistent are saved as empty, so old copies
// of what was there don't come back.
[HarmonyPatch(typeof(ZDOMan), "GetSaveClonePerChunk")]
internal static class EmptiedChunks
{
    private static readonly AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> Mapping =
        AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");

    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> BySector =
        AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

    private static void Postfix(ZDOMan __instance, List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> __result)
    {
        try
        {
            ChunkSaveMapping mapping = Mapping(__instance);
            List<ZDO>[] bySector = BySector(__instance);
            // Game.instance is required because HoldsAnything reads the portal prefab hashes from
            // it.
            if (mapping == null || bySector == null || __result == null || Game.instance == null) return;

            // Chunks already being saved aren't added a second time
            HashSet<ZoneSystem.ChunkIndex> chosen = new();
            foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> entry in __result) chosen.Add(entry.Item1);

            int added = 0;
            foreach (KeyValuePair<ZoneSystem.ChunkIndex, ChunkSaveMapping.ChunkInfo> entry in mapping.Chunks)
            {
                ZoneSystem.ChunkIndex chunk = entry.Key;
                // The portal chunk is never given an empty entry.
                if (chunk.Equals(ZoneSystem.ChunkPortal)) continue;
                // Only chunks the mapping marks for saving that previously counted objects
                // qualify; a chunk whose count is 0 has no older contents to overwrite.
                if (!entry.Value.SaveChunk || entry.Value.m_numZDOs <= 0) continue;
                if (chosen.Contains(chunk)) continue;
                if (HoldsAnything(chunk, bySector)) continue;

                // Appended in place to the list the patched method returns, so the save writes
                // this chunk with no objects.
                __result.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(chunk, new List<ZDO>()));
                added++;
            }

            if (added > 0) LyngbakrPlugin.Log.LogInfo($"Saving {added} emptied world chunks as empty (so old copies of what was there don't come back)");
        }
        catch (Exception e)
        {
            LyngbakrPlugin.Log.LogError($"Checking for emptied world chunks failed: {e}");
        }
    }

    private static bool HoldsAnything(ZoneSystem.ChunkIndex chunk, List<ZDO>[] bySector)
    {
        (int zoneX, int zoneZ) = ZoneSystem.GetZoneFromChunk(chunk);
        // Side length in sectors: m_chunkSize 0 gives 8, so 64 sectors are scanned, and 1 gives
        // 16, so 256 sectors are scanned.
        int size = 8 << chunk.m_chunkSize;

        for (int z = zoneZ; z < zoneZ + size; z++)
        {
            for (int x = zoneX; x < zoneX + size; x++)
            {
                uint sector = ZoneSystem.SectorToIndex(x, z).Sector;
                // An out-of-range sector index is skipped rather than allowed to throw.
                if (sector >= bySector.Length) continue;
                List<ZDO> zdos = bySector[sector];
                if (zdos == null) continue;

                foreach (ZDO zdo in zdos)
                {
                    if (!zdo.Persistent) continue;
                    // Portals don't count
                    if (Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) continue;
                    // The first persistent object that isn't a portal ends the scan early.
                    return true;
                }
            }
        }

        return false;
    }
}
