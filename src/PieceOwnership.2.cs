using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr;

/// <summary>
/// Pieces attached to Lyngbakr keep their position relative to him; their real spot is
/// his pose applied to that stored local position. Ownership of his pieces is decided by
/// that real spot rather than by the stored world position.
/// </summary>
static class PieceOwnership
{
    // Lyngbakr's last known pose
    private static bool _known;
    private static Vector3 _pos;
    private static Quaternion _rot = Quaternion.identity;

    internal static void SetPose(Vector3 pos, Quaternion rot)
    {
        _pos = pos;
        _rot = rot;
        _known = true;
    }

    internal static Vector3 RealPos(ZDO z)
    {
        if (!_known || z.GetInt("lyng_attached", 0) != 1)
        {
            return z.GetPosition();
        }
        return _pos + _rot * z.GetVec3("lyng_lpos", Vector3.zero);
    }

    private static readonly List<ZNetPeer> Peers = new List<ZNetPeer>();

    /// <summary>
    /// Hands Lyngbakr and every piece still attached to him to a ready peer whose active
    /// area holds its real position, keeping the current owner while that owner is still
    /// close by or is this session. Returns how many changed owner.
    /// </summary>
    internal static int Assign(ZDO lyng, List<ZDO> pieces, Func<ZDO, bool> stillAttached)
    {
        Peers.Clear();
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer.IsReady())
            {
                Peers.Add(peer);
            }
        }

        var got = Hand(lyng, lyng.GetPosition()) ? 1 : 0;
        foreach (var piece in pieces)
        {
            if (stillAttached(piece) && Hand(piece, RealPos(piece)))
            {
                got++;
            }
        }
        return got;
    }

    private static bool Hand(ZDO z, Vector3 at)
    {
        var owner = z.GetOwner();
        if (owner != 0)
        {
            var peer = ZNet.instance.GetPeer(owner);
            if (peer != null && ZNetScene.InActiveArea(at, peer.GetRefPos()))
            {
                return false;
            }
            if (owner == ZDOMan.GetSessionID())
            {
                return false;
            }
        }
        var target = 0L;
        foreach (var peer in Peers)
        {
            if (ZNetScene.InActiveArea(at, peer.GetRefPos()))
            {
                target = peer.m_uid;
                break;
            }
        }
        if (target == owner)
        {
            return false;
        }
        z.SetOwner(target);
        return true;
    }

    /// <summary>
    /// Every position 'ReleaseNearbyZDOS' reads goes through RealPos, so the game's own
    /// hand-out judges his pieces by where they really are.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    static class NearbyByRealPosition
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var getPos = AccessTools.Method(typeof(ZDO), "GetPosition");
            var real = AccessTools.Method(typeof(PieceOwnership), nameof(RealPos));
            var patched = 0;
            foreach (var ins in code)
            {
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) && ins.operand is MethodInfo m && m == getPos)
                {
                    patched++;
                    // A jump landing on the call keeps its label on the instruction that now
                    // hands it the object
                    yield return new CodeInstruction(OpCodes.Call, real).MoveLabelsFrom(ins);
                    continue;
                }
                yield return ins;
            }
            if (patched == 0)
            {
                LyngbakrPlugin.Log.LogWarning("Couldn't patch the game's ownership hand-out: pieces far from his centre may have no owner");
            }
        }
    }
}

/// <summary>
/// When a portal's position moves it into another sector, it is refiled in the game's
/// portal list under its new sector.
/// </summary>
[HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
static class PortalSectors
{
    // The sector before the move, compared with the one after it
    static void Prefix(ZDO __instance, out ZoneSystem.SectorIndex __state) => __state = __instance.GetSectorIndex();

    static void Postfix(ZDO __instance, ZoneSystem.SectorIndex __state)
    {
        try
        {
            var now = __instance.GetSectorIndex();
            if (now == __state || ZDOMan.instance == null || Game.instance == null)
            {
                return;
            }
            if (!Game.instance.PortalPrefabHash.Contains(__instance.GetPrefab()))
            {
                return;
            }
            Refile(__instance, now);
        }
        catch (Exception e)
        {
            // Positions are set very often; a failure here is logged rather than passed on
            LyngbakrPlugin.Log.LogError($"Refiling a portal failed: {e}");
        }
    }

    /// <summary>
    /// Makes sure a portal is filed exactly once, under the sector it is in now.
    /// </summary>
    internal static void Check(ZDO zdo)
    {
        if (ZDOMan.instance == null || Game.instance == null || !Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
        {
            return;
        }
        var now = zdo.GetSectorIndex();
        if (Portals(ZDOMan.instance).TryGetValue(now, out var zdos) && zdos.Contains(zdo))
        {
            if (Count(zdo) == 1)
            {
                return;
            }
        }
        Refile(zdo, now);
    }

    private static int Count(ZDO zdo)
    {
        var n = 0;
        foreach (var list in Portals(ZDOMan.instance).Values)
        {
            foreach (var candidate in list)
            {
                if (candidate == zdo)
                {
                    n++;
                }
            }
        }
        return n;
    }

    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> Portals =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");
    private static readonly Action<ZDOMan, bool> SetDirty = AccessTools.MethodDelegate<Action<ZDOMan, bool>>(
        AccessTools.PropertySetter(typeof(ZDOMan), "DirtyPortalObjects"));

    private static readonly List<ZoneSystem.SectorIndex> Emptied = new List<ZoneSystem.SectorIndex>();

    private static void Refile(ZDO zdo, ZoneSystem.SectorIndex now)
    {
        var dict = Portals(ZDOMan.instance);
        var moved = false;
        Emptied.Clear();
        foreach (var pair in dict)
        {
            while (pair.Value.Remove(zdo))
            {
                moved = true;
            }
            if (pair.Value.Count == 0)
            {
                Emptied.Add(pair.Key);
            }
        }
        foreach (var sector in Emptied)
        {
            dict.Remove(sector);
        }
        if (!moved)
        {
            return;
        }
        if (dict.TryGetValue(now, out var list))
        {
            if (!list.Contains(zdo))
            {
                list.Add(zdo);
            }
        }
        else
        {
            dict[now] = new List<ZDO> { zdo };
        }
        SetDirty(ZDOMan.instance, true);
    }
}
