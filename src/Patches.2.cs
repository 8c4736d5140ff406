/*
 * Patches the game so that Lyngbakr, a body that moves and carries building pieces, can be built
 * on, spawned on and teleported onto like ground. Transpilers replace calls to
 * Collider.attachedRigidbody with a helper that hides his rigidbody, and replace Quaternion.Euler
 * during placement with versions that add his heading. Spawn and logout points near him are stored
 * in his local frame with y shifted by RelativeMarker, and they are turned back into world
 * positions when read. FindSpawnPoint waits while such a point is still unconverted. The portal
 * and teleport patches share _portalOnHim, _riding, _rideLocalPos and _rideLocalRot: the portal
 * prefix sets them, the TeleportTo prefix reads them, and UpdateTeleport keeps retargeting until
 * the teleport ends.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr;

internal static class Patches
{
    // Points stored in Lyngbakr's frame are shifted this far down, so they can be told
    // apart from world positions
    private const float RelativeMarker = -10000f;

    /// <summary>
    /// True only between PortalTeleport's prefix and postfix. While it is set, the TeleportTo
    /// prefix swaps the game's target for a point on Lyngbakr.
    /// </summary>
    private static bool _portalOnHim;
    /// <summary>
    /// Set when a teleport onto him starts, either through TeleportOnto or the TeleportTo postfix.
    /// Cleared by FollowWhileTeleporting once the player's teleport flag is off or his ZDO is gone.
    /// </summary>
    private static bool _riding;
    /// <summary>
    /// Target pose in his local frame. It is applied to his current pose each time it is used, so
    /// the target moves with him.
    /// </summary>
    private static Vector3 _rideLocalPos;
    private static Quaternion _rideLocalRot;

    /// <summary>
    /// Stands in for Collider.attachedRigidbody in transpiled code. It returns null when the
    /// collider's rigidbody is Lyngbakr's body, and otherwise returns the real rigidbody.
    /// </summary>
    private static Rigidbody AttachedRigidbodyExceptLyngbakr(Collider c)
    {
        var rb = c.attachedRigidbody;
        var body = LyngbakrBody.Instance;
        if (rb != null && body != null && rb == body.Body)
        {
            return null;
        }
        return rb;
    }

    /// <summary>
    /// The getter is an instance method whose only argument is the collider. A static call to the
    /// helper, which takes one Collider, therefore uses the same stack. Labels and exception blocks
    /// are copied so that jumps and try regions that started at the replaced call still start
    /// there.
    /// </summary>
    private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
    {
        foreach (var ins in code)
        {
            // Both opcodes are checked because a property getter may be reached by either call or
            // callvirt.
            if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) && ins.operand is MethodInfo mi && mi == GetAttachedRigidbody)
            {
                yield return new CodeInstruction(OpCodes.Call, Helper).WithLabels(ins.labels).WithBlocks(ins.blocks);
                continue;
            }
            yield return ins;
        }
    }

    /// <summary>
    /// True for a component that is not under PieceRoot and passes the footprint test with 25f and
    /// 120f. It is false when there is no body or no PieceRoot.
    /// </summary>
    private static bool NearButNotHis(Component c)
    {
        var body = LyngbakrBody.Instance;
        return body != null && body.PieceRoot != null && !c.transform.IsChildOf(body.PieceRoot)
            && body.NearFootprint(c.transform.position, 25f, 120f);
    }

    /// <summary>
    /// Example: his pose is (100,20,50) with identity rotation and the world point is (103,22,50).
    /// The local point is (3,2,0), which is stored as (3,-9998,0). Points that fail the footprint
    /// test, or arrive while there is no body or ZDO, come back unchanged.
    /// </summary>
    private static Vector3 ToLyngbakr(Vector3 world)
    {
        var body = LyngbakrBody.Instance;
        if (body == null || body.PieceRoot == null || !body.NearFootprint(world, 3f, 80f))
        {
            return world;
        }
        var zdo = WorldRunner.LyngbakrZdo();
        if (zdo == null)
        {
            return world;
        }
        Motion.Pose(zdo, out var pos, out var rot);
        var local = Quaternion.Inverse(rot) * (world - pos);
        // FromLyngbakr and WaitForLyngbakr read any y below -5000 as relative. A local height
        // within about 5000 of him keeps the shifted value on that side of the test.
        return new Vector3(local.x, RelativeMarker + local.y, local.z);
    }

    /// <summary>
    /// Undoes ToLyngbakr using his pose at read time. Continuing the example, (3,-9998,0) becomes
    /// local (3,2,0) and then pos + rot * local. With the same pose that gives (103,22,50), and the
    /// result moves if he has moved. Without his ZDO the shifted value is returned as is, which
    /// WaitForLyngbakr detects.
    /// </summary>
    private static Vector3 FromLyngbakr(Vector3 stored)
    {
        if (stored.y > -5000f)
        {
            return stored;
        }
        var zdo = WorldRunner.LyngbakrZdo();
        if (zdo == null)
        {
            return stored;
        }
        Motion.Pose(zdo, out var pos, out var rot);
        return pos + rot * new Vector3(stored.x, stored.y - RelativeMarker, stored.z);
    }

    /// <summary>
    /// Converts the local target with his current pose. The local pose is recorded and _riding set
    /// only if TeleportTo accepts, so FollowWhileTeleporting can keep retargeting. Returns false
    /// for a null player, a missing ZDO or a refused teleport.
    /// </summary>
    internal static bool TeleportOnto(Player player, Vector3 localPos, Quaternion localRot)
    {
        var zdo = WorldRunner.LyngbakrZdo();
        if (player == null || zdo == null)
        {
            return false;
        }
        Motion.Pose(zdo, out var pos, out var rot);
        if (!player.TeleportTo(pos + rot * localPos, rot * localRot, true))
        {
            return false;
        }
        _riding = true;
        _rideLocalPos = localPos;
        _rideLocalRot = localRot;
        return true;
    }

    /// <summary>
    /// Only the y angle of PieceRoot is kept. Identity comes back unless the local player passes
    /// the footprint test with 20f and 60f.
    /// </summary>
    private static Quaternion HeadingOnLyngbakr()
    {
        var body = LyngbakrBody.Instance;
        var player = Player.m_localPlayer;
        if (body == null || body.PieceRoot == null || player == null || !body.NearFootprint(player.transform.position, 20f, 60f))
        {
            return Quaternion.identity;
        }
        return Quaternion.Euler(0f, body.PieceRoot.eulerAngles.y, 0f);
    }

    /// <summary>
    /// Same parameters as the Quaternion.Euler overloads, so the transpiler can swap the calls in
    /// place. With an identity heading the result equals the original.
    /// </summary>
    private static Quaternion EulerOnLyngbakr(float x, float y, float z) => HeadingOnLyngbakr() * Quaternion.Euler(x, y, z);

    private static Quaternion EulerVecOnLyngbakr(Vector3 e) => HeadingOnLyngbakr() * Quaternion.Euler(e);

    /// <summary>
    /// Reflection handles resolved once, when the type is first used. The FieldRefs read and write
    /// private game fields by name.
    /// </summary>
    private static readonly MethodInfo GetAttachedRigidbody = AccessTools.PropertyGetter(typeof(Collider), "attachedRigidbody");
    private static readonly MethodInfo Helper = AccessTools.Method(typeof(Patches), nameof(AttachedRigidbodyExceptLyngbakr));
    private static readonly AccessTools.FieldRef<Fish, ZNetView> FishView =
        AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Game, bool> RespawnAfterDeath =
        AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");
    private static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> PortalView =
        AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
        AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
    private static readonly AccessTools.FieldRef<Player, Vector3> TeleportPos =
        AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
    private static readonly AccessTools.FieldRef<Player, Quaternion> TeleportRot =
        AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");
    private static readonly MethodInfo EulerXYZ = AccessTools.Method(typeof(Quaternion), "Euler", new[] { typeof(float), typeof(float), typeof(float) });
    private static readonly MethodInfo EulerVec = AccessTools.Method(typeof(Quaternion), "Euler", new[] { typeof(Vector3) });
    private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WntView =
        AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
    /// <summary>
    /// Written to null through SetValue in the UpdateSupport prefix.
    /// </summary>
    private static readonly FieldInfo WntColliders = AccessTools.Field(typeof(WearNTear), "m_colliders");

    /// <summary>
    /// Wherever the game asks a collider for its attached rigidbody, Lyngbakr's own body
    /// is hidden, so his pieces are treated like static ground rather than something
    /// riding on a rigidbody.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    static class PieceRayTest
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> c) => Swap(c);
    }

    /// <summary>
    /// The same swap is applied to hover detection and to projectile hit detection. A hit on one of
    /// his colliders then reports no rigidbody.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    static class FindHoverObject
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> c) => Swap(c);
    }

    [HarmonyPatch(typeof(Projectile), "FindHitObject")]
    static class ProjectileFindHitObject
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> c) => Swap(c);
    }

    /// <summary>
    /// Rocks carried on his hull move with him, so their bounds are set up again before
    /// each support check.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
    static class MineRock5Support
    {
        private static readonly AccessTools.FieldRef<MineRock5, bool> HaveBounds =
            AccessTools.FieldRefAccess<MineRock5, bool>("m_haveSetupBounds");
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> c) => Swap(c);

        /// <summary>
        /// Only rocks under PieceRoot lose their cached bounds; all other rocks keep them.
        /// </summary>
        static void Prefix(MineRock5 __instance)
        {
            var pieceRoot = LyngbakrBody.Instance?.PieceRoot;
            if (pieceRoot != null && __instance.transform.IsChildOf(pieceRoot))
            {
                HaveBounds(__instance) = false;
            }
        }
    }

    /// <summary>
    /// Rocks carried on his hull get their triplanar mapping in his local frame.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "UpdateMesh")]
    static class MineRock5Mesh
    {
        static void Postfix(MineRock5 __instance)
        {
            var pieceRoot = LyngbakrBody.Instance?.PieceRoot;
            if (pieceRoot == null || !__instance.transform.IsChildOf(pieceRoot))
            {
                return;
            }
            LyngbakrBody.LocalTriplanar(__instance.gameObject);
        }
    }

    /// <summary>
    /// Building pieces collect their colliders without counting Lyngbakr's body as a
    /// rigidbody they rest on.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "SetupColliders")]
    static class SetupColliders
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> c) => Swap(c);
    }

    [HarmonyPatch(typeof(ZoneSystem), "GetGroundData")]
    static class GroundDataNotOnDeck
    {
        // The deck's own heightmap is not real ground: it reports no biome and no heightmap
        static void Postfix(ref Heightmap.Biome biome, ref Heightmap hmap)
        {
            var deck = DeckTerrain.Instance;
            if (deck != null && hmap != null && hmap == deck.Hmap)
            {
                biome = Heightmap.Biome.None;
                hmap = null;
            }
        }
    }

    [HarmonyPatch(typeof(StaticPhysics), "CheckFall")]
    static class StaticFall
    {
        // Loose objects near Lyngbakr that aren't part of him neither fall nor get pushed up
        static bool Prefix(StaticPhysics __instance) => !Patches.NearButNotHis(__instance);
    }

    [HarmonyPatch(typeof(StaticPhysics), "PushUp")]
    static class StaticPushUp
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so neither CheckFall
        /// nor PushUp runs for these objects.
        /// </summary>
        static bool Prefix(StaticPhysics __instance) => !Patches.NearButNotHis(__instance);
    }

    /// <summary>
    /// Fish in the water close to Lyngbakr's footprint are removed by their owner.
    /// </summary>
    [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
    static class FishOutOfHisWay
    {
        /// <summary>
        /// Only the client that owns the fish's view acts, so other clients leave the fish alone.
        /// Fish out of water, or beyond the footprint test with 6f and 60f, run their normal
        /// update. Returning false skips the fish's own update for the frame in which it is
        /// destroyed.
        /// </summary>
        static bool Prefix(Fish __instance)
        {
            var body = LyngbakrBody.Instance;
            if (body == null || body.PieceRoot == null)
            {
                return true;
            }
            var view = FishView(__instance);
            if (view == null || !view.IsValid() || !view.IsOwner() || __instance.IsOutOfWater())
            {
                return true;
            }
            if (!body.NearFootprint(__instance.transform.position, 6f, 60f))
            {
                return true;
            }
            ZNetScene.instance?.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    static class SpawnPointGood
    {
        // Nothing spawns on or right next to him
        static void Postfix(ref Vector3 spawnPoint, ref bool __result)
        {
            var body = LyngbakrBody.Instance;
            // Can only turn an accepted point into a rejected one; it never accepts a point the
            // game rejected.
            if (__result && body != null && body.PieceRoot != null && body.NearFootprint(spawnPoint, 15f, 80f))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// Spawn and logout points on Lyngbakr are stored in his frame and turned back into
    /// world positions where he is when they are read.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), "SetCustomSpawnPoint")]
    static class SetSpawn
    {
        /// <summary>
        /// The setter converts before the profile stores the point and the getter converts after it
        /// is read. The profile therefore holds only the shifted local form for points near him.
        /// </summary>
        static void Prefix(ref Vector3 point) => point = Patches.ToLyngbakr(point);
    }

    [HarmonyPatch(typeof(PlayerProfile), "GetCustomSpawnPoint")]
    static class GetSpawn
    {
        static void Postfix(ref Vector3 __result) => __result = Patches.FromLyngbakr(__result);
    }

    [HarmonyPatch(typeof(PlayerProfile), "SetLogoutPoint")]
    static class SetLogout
    {
        static void Prefix(ref Vector3 point) => point = Patches.ToLyngbakr(point);
    }

    [HarmonyPatch(typeof(PlayerProfile), "GetLogoutPoint")]
    static class GetLogout
    {
        static void Postfix(ref Vector3 __result) => __result = Patches.FromLyngbakr(__result);
    }

    /// <summary>
    /// While the point to spawn at is still in Lyngbakr's frame (his position hasn't
    /// arrived yet), spawning waits, for up to 30 seconds.
    /// </summary>
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    static class WaitForLyngbakr
    {
        /// <summary>
        /// Adds up dt across calls while the target is still relative, and is reset whenever
        /// spawning is allowed to go ahead.
        /// </summary>
        private static float _waited;

        /// <summary>
        /// Uses the logout point unless respawning after death, and otherwise the custom spawn
        /// point. Both reads pass through the GetLogout/GetSpawn postfixes, so a y still below
        /// -5000 means his ZDO was not available to convert it.
        /// </summary>
        static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, ref bool __result, float dt)
        {
            var profile = __instance.GetPlayerProfile();
            if (profile == null)
            {
                return true;
            }
            var logout = !RespawnAfterDeath(__instance) && profile.HaveLogoutPoint();
            Vector3 target;
            if (logout)
            {
                target = profile.GetLogoutPoint();
            }
            else if (profile.HaveCustomSpawnPoint())
            {
                target = profile.GetCustomSpawnPoint();
            }
            else
            {
                // With no stored point the target is zero, whose y is 0, so spawning goes ahead at
                // once.
                target = Vector3.zero;
            }
            if (target.y > -5000f)
            {
                _waited = 0f;
                return true;
            }
            _waited += dt;
            // Example: at 0.02 s per call the wait gives up after just over 1500 calls. The logout
            // point is cleared so the next search does not wait on it again, but a custom spawn
            // point stays stored.
            if (_waited > 30f)
            {
                LyngbakrPlugin.Log.LogWarning("Lyngbakr's position never arrived from the server; not spawning on him");
                if (logout)
                {
                    profile.ClearLoguoutPoint();
                }
                _waited = 0f;
                return true;
            }
            // Returning false with __result false reports no spawn point for this call, and the
            // outputs are zeroed.
            point = Vector3.zero;
            usedLogoutPoint = false;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Going through a portal whose other end sits on Lyngbakr lands the player in front
    /// of that portal wherever he is by then.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    static class PortalTeleport
    {
        /// <summary>
        /// The flag is reset first so a previous teleport cannot leave it set. The prefix reads the
        /// ZDO connected to this portal. Only if that portal is marked attached and his ZDO is
        /// known does it compute a landing point in his frame: the portal's local position, plus
        /// m_exitDistance along its facing, plus one unit up. Example: lpos (2,5,0), lrot zero and
        /// exit distance 1 give (2,6,1).
        /// </summary>
        static void Prefix(TeleportWorld __instance)
        {
            _portalOnHim = false;
            var view = PortalView(__instance);
            var target = view != null && view.GetZDO() != null
                ? ZDOMan.instance.GetZDO(view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
                : null;
            if (target == null || target.GetInt("lyng_attached", 0) != 1 || WorldRunner.LyngbakrZdo() == null)
            {
                return;
            }
            var rot = Quaternion.Euler(target.GetVec3("lyng_lrot", Vector3.zero));
            _rideLocalPos = target.GetVec3("lyng_lpos", Vector3.zero) + rot * Vector3.forward * __instance.m_exitDistance + Vector3.up;
            _rideLocalRot = rot;
            _portalOnHim = true;
        }

        /// <summary>
        /// Cleared when the original Teleport returns, so only TeleportTo calls made inside it are
        /// redirected.
        /// </summary>
        static void Postfix() => _portalOnHim = false;
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class TeleportTo
    {
        /// <summary>
        /// Only the local player is redirected, using his pose at the moment of the call.
        /// </summary>
        static void Prefix(Player __instance, ref Vector3 pos, ref Quaternion rot)
        {
            if (!_portalOnHim || __instance != Player.m_localPlayer)
            {
                return;
            }
            var zdo = WorldRunner.LyngbakrZdo();
            if (zdo == null)
            {
                return;
            }
            Motion.Pose(zdo, out var bodyPos, out var bodyRot);
            pos = bodyPos + bodyRot * _rideLocalPos;
            rot = bodyRot * _rideLocalRot;
        }

        /// <summary>
        /// _riding is set only if TeleportTo reported success.
        /// </summary>
        static void Postfix(Player __instance, bool __result)
        {
            if (_portalOnHim && __result && __instance == Player.m_localPlayer)
            {
                _riding = true;
            }
        }
    }

    /// <summary>
    /// While a teleport onto Lyngbakr is in progress, its target follows him.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    static class FollowWhileTeleporting
    {
        /// <summary>
        /// On every call during a teleport the target position and rotation are rebuilt from his
        /// current pose. _riding is dropped when the player is not teleporting or his ZDO is
        /// missing.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (!_riding || __instance != Player.m_localPlayer)
            {
                return;
            }
            var zdo = WorldRunner.LyngbakrZdo();
            if (!Teleporting(__instance) || zdo == null)
            {
                _riding = false;
                return;
            }
            Motion.Pose(zdo, out var pos, out var rot);
            TeleportPos(__instance) = pos + rot * _rideLocalPos;
            TeleportRot(__instance) = rot * _rideLocalRot;
        }

        /// <summary>
        /// Clears _riding as soon as the teleport has finished during this call.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (_riding && __instance == Player.m_localPlayer && !Teleporting(__instance))
            {
                _riding = false;
            }
        }
    }

    /// <summary>
    /// A raven that appears on Lyngbakr moves with him; one that appears elsewhere is
    /// let go.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "Spawn")]
    static class RavenSpawn
    {
        /// <summary>
        /// A raven that passes the footprint test with 5f and 40f becomes a child of PieceRoot and
        /// keeps its world position. One elsewhere that is still his child is detached, also
        /// keeping its world position.
        /// </summary>
        static void Postfix(Raven __instance)
        {
            var body = LyngbakrBody.Instance;
            var t = __instance.transform;
            if (body == null || body.PieceRoot == null)
            {
                return;
            }
            if (body.NearFootprint(t.position, 5f, 40f))
            {
                t.SetParent(body.PieceRoot, true);
                return;
            }
            if (t.parent == body.PieceRoot)
            {
                t.SetParent(null, true);
            }
        }
    }

    /// <summary>
    /// Every rotation the placement ghost builds from Euler angles is turned by
    /// Lyngbakr's heading while the local player is on or near him, so building on him
    /// follows his orientation.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    static class UpdatePlacementGhost
    {
        /// <summary>
        /// Both Euler overloads are replaced wherever they are called directly in the method. If
        /// nothing matched, only a warning is logged and the method runs unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var patched = 0;
            foreach (var ins in code)
            {
                if (ins.opcode == OpCodes.Call && ins.operand is MethodInfo mi)
                {
                    if (mi == EulerXYZ || mi == EulerVec)
                    {
                        patched++;
                        // The replacement is chosen by which overload matched. MoveLabelsFrom
                        // keeps any jump that targeted the old call pointing at the new one.
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                            typeof(Patches), mi == EulerXYZ ? "EulerOnLyngbakr" : "EulerVecOnLyngbakr")).MoveLabelsFrom(ins);
                        continue;
                    }
                }
                yield return ins;
            }
            if (patched == 0)
            {
                LyngbakrPlugin.Log.LogWarning("Placement rotation patch found nothing to change; building on Lyngbakr won't follow his heading");
            }
        }
    }

    /// <summary>
    /// Pieces attached to Lyngbakr drop their cached colliders before each support
    /// check, and his body doesn't count as a rigidbody during it.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    static class UpdateSupport
    {
        /// <summary>
        /// Only pieces whose ZDO has lyng_attached set to 1 lose their cached colliders; all other
        /// pieces keep them.
        /// </summary>
        static void Prefix(WearNTear __instance)
        {
            var view = WntView(__instance);
            var zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || zdo.GetInt("lyng_attached", 0) != 1)
            {
                return;
            }
            WntColliders.SetValue(__instance, null);
        }

        /// <summary>
        /// Unlike the prefix, the swap applies to every WearNTear, attached to him or not.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> c) => Swap(c);
    }
}
