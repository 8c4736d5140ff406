/*
 * Hands ownership of the vessel and its attached pieces to peers by where each piece really is.
 * Until SetPose has been called, RealPos gives every object its stored position, and after that it
 * places attached pieces by the vessel's pose. Assign first rebuilds the shared list of ready
 * peers. It then runs Hand on the vessel and on every piece still attached, and counts how many
 * owners changed. The Harmony transpiler makes the game's own nearby-release pass use RealPos as
 * well, so both hand-outs judge the same positions.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    /// <summary>
    /// Ownership of the vessel's pieces follows where the vessel is, not where they were built: an attached
    /// piece's real position is the vessel's pose times its stored local offset, and owners are handed to a
    /// peer whose active area holds that position.
    /// </summary>
    internal static class PieceOwnership
    {
        /// <summary>
        /// False until the first SetPose, so RealPos never applies the zero-initialised pose
        /// fields.
        /// </summary>
        private static bool _known;
        private static Vector3 _pos;
        private static Quaternion _rot;

        internal static void SetPose(Vector3 pos, Quaternion rot)
        {
            _pos = pos;
            _rot = rot;
            _known = true;
        }

        internal static Vector3 RealPos(ZDO z)
        {
            // Only pieces whose attached flag is exactly 1 are placed by the pose. Example: with
            // the pose at (100,0,50), turned 90 degrees about up, a stored offset of (0,0,10)
            // gives (110,0,50).
            if (!_known || z.GetInt("lyng_attached") != 1) return z.GetPosition();
            return _pos + _rot * z.GetVec3("lyng_lpos", Vector3.zero);
        }

        /// <summary>Ready peers, collected once per <see cref="Assign"/>.</summary>
        private static readonly List<ZNetPeer> Peers = new List<ZNetPeer>();

        internal static int Assign(ZDO lyng, List<ZDO> pieces, System.Func<ZDO, bool> stillAttached)
        {
            // Hand reads this list, so it must be filled before the first Hand call below.
            Peers.Clear();
            foreach (ZNetPeer p in ZNet.instance.GetPeers()) if (p.IsReady()) Peers.Add(p);
            // The vessel object is judged at its stored position, since it defines the pose and
            // has no offset.
            int moved = Hand(lyng, lyng.GetPosition()) ? 1 : 0;
            foreach (ZDO z in pieces)
            {
                if (!stillAttached(z)) continue;
                if (Hand(z, RealPos(z))) moved++;
            }
            return moved;
        }

        /// <summary>Keeps an owner that still has the position in its active area, and pieces this session
        /// owns; otherwise hands the piece to the first ready peer that has it in range, or to no one.
        /// True when the owner changed.</summary>
        private static bool Hand(ZDO z, Vector3 at)
        {
            long was = z.GetOwner();
            // An owner of 0 means none, so an unowned object goes straight to the search.
            if (was != 0)
            {
                ZNetPeer held = ZNet.instance.GetPeer(was);
                if (held != null && ZNetScene.InActiveArea(at, held.GetRefPos())) return false;
                if (was == ZDOMan.GetSessionID()) return false;
            }
            long best = 0;
            // The first match in peer order wins, not the nearest one. With no match, best stays 0
            // and the object is left without an owner.
            foreach (ZNetPeer p in Peers)
                if (ZNetScene.InActiveArea(at, p.GetRefPos())) { best = p.m_uid; break; }
            if (best == was) return false;
            z.SetOwner(best);
            return true;
        }

        /// <summary>Same hand-out, same order, with the position the offer is made at swapped for the
        /// pose-relative one. Every other ownership rule is the game's, not reimplemented here.</summary>
        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        private static class NearbyByRealPosition
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var getPos = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetPosition));
                var real = AccessTools.Method(typeof(PieceOwnership), nameof(RealPos));
                int hit = 0;
                foreach (var ci in code)
                {
                    // Both call and callvirt forms of ZDO.GetPosition become a static call to
                    // RealPos. The stack shape still fits because the ZDO instance becomes
                    // RealPos's only argument, and MoveLabelsFrom keeps any branch that targeted
                    // the old instruction.
                    if ((ci.opcode == System.Reflection.Emit.OpCodes.Callvirt ||
                         ci.opcode == System.Reflection.Emit.OpCodes.Call) && ci.operand is System.Reflection.MethodInfo m && m == getPos)
                    {
                        hit++;
                        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, real).MoveLabelsFrom(ci);
                        continue;
                    }
                    yield return ci;
                }
                // No replacement means the game method no longer matched, so it runs unchanged and
                // only a warning is logged.
                if (hit == 0)
                    LyngbakrPlugin.Log.LogWarning("Couldn't patch the game's ownership hand-out: pieces far from his centre may have no owner");
            }
        }
    }
}
