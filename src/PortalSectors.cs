/*
 * Keeps the game's per-sector portal index in step with portals that move. The Harmony prefix
 * records a ZDO's sector before InternalSetPosition runs, and the postfix compares it afterwards.
 * When a portal's sector changed, Refile removes every entry for it, drops any list left empty and
 * files it once under the new sector. It then sets the manager's DirtyPortalObjects flag. Check
 * applies the same repair to portals moved without that hook.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Lyngbakr
{
    /// <summary>
    /// The game files portals per sector in its portal index, under the sector they were in when filed,
    /// and finds portals by scanning that index. When a portal moves into another sector it is refiled
    /// under the new one, so the scan still finds it. Only portals already in the index are refiled.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
    internal static class PortalSectors
    {
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Portals =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");

        private static readonly Action<ZDOMan, bool> SetDirty = AccessTools.MethodDelegate<Action<ZDOMan, bool>>(
            AccessTools.PropertySetter(typeof(ZDOMan), nameof(ZDOMan.DirtyPortalObjects)), null, virtualCall: true);

        /// <summary>
        /// Scratch list reused across calls. Keys are collected first and removed afterwards
        /// because removing from a dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<ZoneSystem.SectorIndex> Emptied = new List<ZoneSystem.SectorIndex>();

        private static void Prefix(ZDO __instance, out ZoneSystem.SectorIndex __state) =>
            __state = __instance.GetSectorIndex();

        private static void Postfix(ZDO __instance, ZoneSystem.SectorIndex __state)
        {
            try
            {
                ZoneSystem.SectorIndex now = __instance.GetSectorIndex();
                // Most position updates stay inside one sector and return here, before the prefab
                // lookup.
                if (now == __state || ZDOMan.instance == null || Game.instance == null) return;
                if (!Game.instance.PortalPrefabHash.Contains(__instance.GetPrefab())) return;
                Refile(__instance, now);
            }
            catch (Exception e) { LyngbakrPlugin.Log.LogError($"Refiling a portal failed: {e}"); }
        }

        /// <summary>
        /// Checks a portal where no position hook fires: it is refiled unless the list of its own sector
        /// holds it and it appears exactly once in the whole index.
        /// </summary>
        internal static void Check(ZDO zdo)
        {
            if (ZDOMan.instance == null || Game.instance == null || !Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) return;
            ZoneSystem.SectorIndex now = zdo.GetSectorIndex();
            // Example: a portal listed under both its old and new sectors counts 2 here and is
            // refiled, so it ends up listed once, under the new sector.
            if (Portals(ZDOMan.instance).TryGetValue(now, out List<ZDO> list) && list.Contains(zdo) && Count(zdo) == 1) return;
            Refile(zdo, now);
        }

        private static int Count(ZDO zdo)
        {
            int n = 0;
            foreach (List<ZDO> l in Portals(ZDOMan.instance).Values) foreach (ZDO z in l) if (ReferenceEquals(z, zdo)) n++;
            return n;
        }

        private static void Refile(ZDO zdo, ZoneSystem.SectorIndex now)
        {
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> store = Portals(ZDOMan.instance);
            bool before = false;
            Emptied.Clear();
            // Every list is scanned and every copy removed, not just the first, so a portal filed
            // twice ends up once.
            foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> e in store)
            {
                while (e.Value.Remove(zdo)) before = true;
                // Any list left empty is dropped, including lists that were already empty.
                if (e.Value.Count == 0) Emptied.Add(e.Key);
            }
            foreach (ZoneSystem.SectorIndex k in Emptied) store.Remove(k);
            if (!before) return;
            if (store.TryGetValue(now, out List<ZDO> inNow))
            {
                if (!inNow.Contains(zdo)) inNow.Add(zdo);
            }
            else store[now] = new List<ZDO> { zdo };
            SetDirty(ZDOMan.instance, true);
        }
    }
}
