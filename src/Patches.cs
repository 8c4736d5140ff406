/*
 * Harmony patches make the game's world-space checks work for buildings carried on Lyngbakr's
 * moving back, whose pieces sit under LyngbakrBody.PieceRoot. Transpilers replace calls to
 * Collider.attachedRigidbody and Quaternion.Euler with helpers here, so hits on his rigidbody
 * count as static ground and placement rotation follows his yaw. Points the game keeps across
 * sessions (spawn, logout) are stored in his frame with a large negative y marker and turned back
 * into world points on read, using the pose Motion.Pose reads from his ZDO. Portal arrivals and
 * teleports share the static _portalOnHim, _riding and _ride* fields, which must be set in order:
 * portal prefix, TeleportTo, then UpdateTeleport each frame.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    static class Patches
    {
        // y offset that marks a point stored in Lyngbakr's frame rather than the world's
        const float RelativeMarker = -10000f;

        // halfway through a portal crossing with a rider aboard: the next Player.TeleportTo is Valheim carrying them into the portal's pair
        static bool _portalOnHim, _riding;
        /// <summary>
        /// Arrival pose in Lyngbakr's frame, written by TeleportOnto or the portal prefix, then
        /// turned into a world pose by the TeleportTo prefix and again on every UpdateTeleport
        /// while _riding holds.
        /// </summary>
        static Vector3 _rideLocalPos;
        static Quaternion _rideLocalRot;
        /// <summary>
        /// Both the target and the helper take a Collider from the stack and leave a Rigidbody, so
        /// a call can be swapped one for one without touching the evaluation stack.
        /// </summary>
        static readonly MethodInfo GetAttachedRigidbody = AccessTools.PropertyGetter(typeof(Collider), "attachedRigidbody");
        static readonly MethodInfo ExceptLyngbakr =
            AccessTools.Method(typeof(Patches), nameof(AttachedRigidbodyExceptLyngbakr));

        // Lyngbakr's own rigidbody is hidden from the game, so what stands on him counts as standing on ground
        static Rigidbody AttachedRigidbodyExceptLyngbakr(Collider c)
        {
            Rigidbody rb = c.attachedRigidbody;
            LyngbakrBody lb = LyngbakrBody.Instance;
            // Only his own body is masked; any other rigidbody, or null, passes through unchanged,
            // as it also does when no LyngbakrBody exists.
            return rb != null && lb != null && rb == lb.Body ? null : rb;
        }

        /// <summary>
        /// The getter may be reached by call or callvirt, so both are matched. Labels and exception
        /// blocks move to the new instruction so branches that targeted the old call still land on
        /// it.
        /// </summary>
        static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction c in code)
            {
                if ((c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && c.operand as MethodInfo == GetAttachedRigidbody)
                {
                    yield return new CodeInstruction(OpCodes.Call, ExceptLyngbakr).WithLabels(c.labels).WithBlocks(c.blocks);
                }
                else yield return c;
            }
        }

        // near Lyngbakr but not part of him
        static bool NearButNotHis(Component c)
        {
            LyngbakrBody lb = LyngbakrBody.Instance;
            // With no Lyngbakr or no piece root this is false, so the StaticPhysics prefixes below
            // let the original run.
            return lb != null && lb.PieceRoot != null && !c.transform.IsChildOf(lb.PieceRoot)
                && lb.NearFootprint(c.transform.position, 25f, 120f);
        }

        // a point in Lyngbakr's frame, so a point stored on him is still on him wherever he goes
        static Vector3 ToLyngbakr(Vector3 world)
        {
            LyngbakrBody lb = LyngbakrBody.Instance;
            // Only points close to his footprint are converted; any other point, and every point
            // while his ZDO is unknown, is stored as a plain world point.
            if (lb == null || lb.PieceRoot == null || !lb.NearFootprint(world, 3f, 80f)) return world;
            ZDO z = WorldRunner.LyngbakrZdo();
            if (z == null) return world;
            Motion.Pose(z, out Vector3 p, out Quaternion q);
            Vector3 local = Quaternion.Inverse(q) * (world - p);
            // Example: a point 2 above his origin, 1 right and 3 ahead, is stored as (1, -9998,
            // 3).
            return new Vector3(local.x, RelativeMarker + local.y, local.z);
        }

        // back from Lyngbakr's frame to the world; unmarked points pass through
        static Vector3 FromLyngbakr(Vector3 stored)
        {
            // -5000 lies halfway to the marker, so world points pass and marked ones do not: y
            // -9998 becomes local y 2, which is then rotated and moved by his current pose.
            if (stored.y > -5000f) return stored;
            ZDO z = WorldRunner.LyngbakrZdo();
            // Without his ZDO the point is returned still marked; WaitForLyngbakr relies on this,
            // since it holds the spawn back while y stays below -5000.
            if (z == null) return stored;
            Motion.Pose(z, out Vector3 p, out Quaternion q);
            return p + q * new Vector3(stored.x, stored.y - RelativeMarker, stored.z);
        }

        /// <summary>
        /// Converts the given local pose to world with his current pose. Only when
        /// Player.TeleportTo accepts does it set _riding and keep the local pose, so
        /// FollowWhileTeleporting can move the target as he moves. It returns false for a null
        /// player, no ZDO or a refused teleport.
        /// </summary>
        internal static bool TeleportOnto(Player player, Vector3 localPos, Quaternion localRot)
        {
            ZDO z = WorldRunner.LyngbakrZdo();
            if (player == null || z == null) return false;
            Motion.Pose(z, out Vector3 p, out Quaternion q);
            if (!player.TeleportTo(p + q * localPos, q * localRot, true)) return false;
            _riding = true;
            _rideLocalPos = localPos;
            _rideLocalRot = localRot;
            return true;
        }

        // pieces placed on his back turn from where he points
        static Quaternion HeadingOnLyngbakr()
        {
            LyngbakrBody lb = LyngbakrBody.Instance;
            Player p = Player.m_localPlayer;
            // Away from him, or with no local player, the heading is identity and the Euler
            // wrappers act exactly like Quaternion.Euler.
            if (lb == null || lb.PieceRoot == null || p == null || !lb.NearFootprint(p.transform.position, 20f, 60f))
                return Quaternion.identity;
            // Only his yaw is used, so placed pieces stay upright even when his root pitches or
            // rolls.
            return Quaternion.Euler(0f, lb.PieceRoot.eulerAngles.y, 0f);
        }

        /// <summary>
        /// These match the two Quaternion.Euler overloads so the placement transpiler can swap
        /// calls directly; the heading is applied first, so a 30° turn chosen while he faces 90°
        /// gives 120° in the world.
        /// </summary>
        static Quaternion EulerOnLyngbakr(float x, float y, float z)
            => HeadingOnLyngbakr() * Quaternion.Euler(x, y, z);
        static Quaternion EulerVecOnLyngbakr(Vector3 e)
            => HeadingOnLyngbakr() * Quaternion.Euler(e);

        // the collider's shape as a box in its own local space
        static bool ShapeBox(Collider col, out Bounds box)
        {
            // Sphere becomes a cube of side 2r. A capsule gets 2r across and max(height, 2r) along
            // its axis, so r 0.5, height 3 on axis 1 gives (1, 3, 1). Other collider types return
            // false.
            switch (col)
            {
                case BoxCollider b: box = new Bounds(b.center, b.size); return true;
                case SphereCollider s: box = new Bounds(s.center, Vector3.one * (2 * s.radius)); return true;
                case CapsuleCollider c:
                    Vector3 size = Vector3.one * (2 * c.radius);
                    size[c.direction] = Mathf.Max(c.height, 2 * c.radius);
                    box = new Bounds(c.center, size);
                    return true;
                case MeshCollider m when m.sharedMesh != null: box = m.sharedMesh.bounds; return true;
                default: box = default; return false;
            }
        }
        // an effect area's box in Lyngbakr's frame, so it moves and turns with him
        static bool BoxOnLyngbakr(EffectArea area, Transform root, float expand, out Bounds onHim)
        {
            onHim = default;
            Collider col = AreaCollider(area);
            if (col == null || !ShapeBox(col, out Bounds box)) return false;
            // Maps points from the collider's local space into the root's local space.
            Matrix4x4 m = root.worldToLocalMatrix * col.transform.localToWorldMatrix;
            Vector3 c0 = box.center, ext0 = box.extents;
            onHim = new Bounds(m.MultiplyPoint3x4(c0), Vector3.zero);
            // The box is rotated into his frame, so all eight corners are mapped and enclosed;
            // bits 0, 1, 2 of i pick the sign on x, y, z. Starting from the mapped center with
            // zero size keeps the result tight.
            for (int i = 0; i < 8; i++)
                onHim.Encapsulate(m.MultiplyPoint3x4(c0 + new Vector3(
                    (i & 1) == 0 ? -ext0.x : ext0.x, (i & 2) == 0 ? -ext0.y : ext0.y, (i & 4) == 0 ? -ext0.z : ext0.z)));
            // Bounds.Expand grows the size by this amount on each axis, half on each face.
            onHim.Expand(new Vector3(expand, expand, expand));
            return true;
        }
        /// <summary>
        /// Areas under his root are tested against a box rebuilt in his frame on every query,
        /// because the bounds stored in the list were taken at a world position he has since left.
        /// All other areas use their stored bounds as they are. The first match in list order wins,
        /// and null means none.
        /// </summary>
        static EffectArea FindArea(List<KeyValuePair<Bounds, EffectArea>> areas, Vector3 p, float expand)
        {
            Transform root = LyngbakrBody.Instance?.PieceRoot;
            // Without a root, local is unused, since the branch that reads it also needs the root.
            Vector3 local = root != null ? root.InverseTransformPoint(p) : p;
            foreach (KeyValuePair<Bounds, EffectArea> kv in areas)
            {
                EffectArea a = kv.Value;
                if (root != null && a != null && a.transform.IsChildOf(root))
                {
                    // An area on his back whose collider has no box shape is skipped and never
                    // falls back to its stored bounds.
                    if (!BoxOnLyngbakr(a, root, expand, out Bounds onHim) || !onHim.Contains(local)) continue;
                    return a;
                }
                if (kv.Key.Contains(p)) return a;
            }
            return null;
        }

        /// <summary>
        /// Private game fields reached by reflection. The three area lists are read once when the
        /// type loads, and those list objects are then searched live by FindArea.
        /// </summary>
        static readonly AccessTools.FieldRef<Fish, ZNetView> FishView = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Game, bool> RespawnAfterDeath = AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");
        static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> PortalView = AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<Player, bool> Teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        static readonly AccessTools.FieldRef<Player, Vector3> TeleportPos = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        static readonly AccessTools.FieldRef<Player, Quaternion> TeleportRot = AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");
        static readonly MethodInfo EulerXYZ = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler), new[] { typeof(float), typeof(float), typeof(float) });
        static readonly MethodInfo EulerVec = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler), new[] { typeof(Vector3) });
        static readonly AccessTools.FieldRef<WearNTear, ZNetView> WntView = AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
        static readonly FieldInfo WntColliders = AccessTools.Field(typeof(WearNTear), "m_colliders");
        static readonly AccessTools.FieldRef<EffectArea, Collider> AreaCollider = AccessTools.FieldRefAccess<EffectArea, Collider>("m_collider");
        static readonly List<KeyValuePair<Bounds, EffectArea>> BurningAreas =
            (List<KeyValuePair<Bounds, EffectArea>>)AccessTools.Field(typeof(EffectArea), "s_BurningAreas").GetValue(null);
        static readonly List<KeyValuePair<Bounds, EffectArea>> NoMonsterAreas =
            (List<KeyValuePair<Bounds, EffectArea>>)AccessTools.Field(typeof(EffectArea), "s_noMonsterAreas").GetValue(null);
        static readonly List<KeyValuePair<Bounds, EffectArea>> NoMonsterCloseToAreas =
            (List<KeyValuePair<Bounds, EffectArea>>)AccessTools.Field(typeof(EffectArea), "s_noMonsterCloseToAreas").GetValue(null);

        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        static class PieceRayTest
        {
            /// <summary>
            /// Player ray tests for building see his colliders as static ground.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) => Swap(c);
        }

        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        static class FindHoverObject
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) => Swap(c);
        }

        [HarmonyPatch(typeof(Projectile), "FindHitObject")]
        static class ProjectileFindHitObject
        {
            /// <summary>
            /// Projectile hits on him are handled as hits on static ground rather than on a
            /// rigidbody.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) => Swap(c);
        }

        [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
        static class MineRock5Support
        {
            static readonly AccessTools.FieldRef<MineRock5, bool> HaveBounds = AccessTools.FieldRefAccess<MineRock5, bool>("m_haveSetupBounds");

            // rocks on his back moved since their bounds were taken, so they are taken again
            static void Prefix(MineRock5 __instance)
            {
                Transform root = LyngbakrBody.Instance?.PieceRoot;
                // Clearing the flag makes the original retake the bounds on this call; rocks
                // elsewhere keep their cached bounds.
                if (root != null && __instance.transform.IsChildOf(root)) HaveBounds(__instance) = false;
            }
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) => Swap(c);
        }

        [HarmonyPatch(typeof(MineRock5), "UpdateMesh")]
        static class MineRock5Mesh
        {
            static void Postfix(MineRock5 __instance)
            {
                Transform root = LyngbakrBody.Instance?.PieceRoot;
                if (root == null || !__instance.transform.IsChildOf(root)) return;
                // After the game rebuilds a rock's mesh, rocks under his root are passed to
                // LyngbakrBody.LocalTriplanar again.
                LyngbakrBody.LocalTriplanar(__instance.gameObject);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "SetupColliders")]
        static class SetupColliders
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) => Swap(c);
        }

        // the deck's heightmap is not ground the world knows about
        [HarmonyPatch(typeof(ZoneSystem), "GetGroundData")]
        static class GroundDataNotOnDeck
        {
            static void Postfix(ref Heightmap.Biome biome, ref Heightmap hmap)
            {
                DeckTerrain dt = DeckTerrain.Instance;
                // Callers then see no heightmap and Biome.None for points on the deck, the same as
                // finding no ground data.
                if (dt != null && hmap != null && hmap == dt.Hmap) { biome = Heightmap.Biome.None; hmap = null; }
            }
        }

        [HarmonyPatch(typeof(StaticPhysics), "CheckFall")]
        static class StaticFall
        {
            /// <summary>
            /// Returning false skips the original, so objects near him but not his neither fall nor
            /// get pushed up.
            /// </summary>
            static bool Prefix(StaticPhysics __instance) => !NearButNotHis(__instance);
        }
        [HarmonyPatch(typeof(StaticPhysics), "PushUp")]
        static class StaticPushUp
        {
            static bool Prefix(StaticPhysics __instance) => !NearButNotHis(__instance);
        }

        // fish that end up on his back are removed
        [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
        static class FishOutOfHisWay
        {
            static bool Prefix(Fish __instance)
            {
                LyngbakrBody lb = LyngbakrBody.Instance;
                if (lb == null || lb.PieceRoot == null) return true;
                ZNetView nv = FishView(__instance);
                // Only the owner of a valid view removes a fish, and fish already out of water are
                // left to the game.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || __instance.IsOutOfWater()) return true;
                if (!lb.NearFootprint(__instance.transform.position, 6f, 60f)) return true;
                // Returning false skips this fish's update, as it is being destroyed.
                ZNetScene.instance?.Destroy(__instance.gameObject);
                return false;
            }
        }

        // no spawns on or close to his footprint
        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        static class SpawnPointGood
        {
            static void Postfix(ref Vector3 spawnPoint, ref bool __result)
            {
                LyngbakrBody lb = LyngbakrBody.Instance;
                // Only ever turns a good point bad; a point already rejected is never allowed.
                if (__result && lb != null && lb.PieceRoot != null && lb.NearFootprint(spawnPoint, 15f, 80f)) __result = false;
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), "SetCustomSpawnPoint")]
        static class SetSpawn
        {
            /// <summary>
            /// Set and get together make a round trip: a point stored near him comes back at the
            /// same spot on his back, wherever he has moved.
            /// </summary>
            static void Prefix(ref Vector3 point) => point = ToLyngbakr(point);
        }
        [HarmonyPatch(typeof(PlayerProfile), "GetCustomSpawnPoint")]
        static class GetSpawn
        {
            static void Postfix(ref Vector3 __result) => __result = FromLyngbakr(__result);
        }
        [HarmonyPatch(typeof(PlayerProfile), "SetLogoutPoint")]
        static class SetLogout
        {
            static void Prefix(ref Vector3 point) => point = ToLyngbakr(point);
        }
        [HarmonyPatch(typeof(PlayerProfile), "GetLogoutPoint")]
        static class GetLogout
        {
            static void Postfix(ref Vector3 __result) => __result = FromLyngbakr(__result);
        }

        // a spawn point on his back waits until his position is known
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        static class WaitForLyngbakr
        {
            /// <summary>
            /// Seconds waited across calls for his pose; reset each time the original is allowed to
            /// run.
            /// </summary>
            static float _waited;

            static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, ref bool __result, float dt)
            {
                PlayerProfile profile = __instance.GetPlayerProfile();
                if (profile == null) return true;
                // Chooses the same point the game will use: the logout point unless respawning
                // after death, otherwise the custom spawn point.
                bool logout = !RespawnAfterDeath(__instance) && profile.HaveLogoutPoint();
                Vector3 target;
                if (logout) target = profile.GetLogoutPoint();
                else target = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : Vector3.zero;
                // A y below -5000 here means FromLyngbakr could not convert the point yet because
                // his ZDO is unknown.
                if (target.y > -5000f)
                {
                    _waited = 0f;
                    return true;
                }
                _waited += dt;
                if (_waited > 30f)
                {
                    LyngbakrPlugin.Log.LogWarning("Lyngbakr's position never arrived from the server; not spawning on him");
                    // After 30 seconds the logout point is dropped and the original runs.
                    if (logout) profile.ClearLoguoutPoint();
                    _waited = 0f;
                    return true;
                }
                // Skips the original and reports no point found, with zeroed outputs.
                point = Vector3.zero;
                usedLogoutPoint = false;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        static class PortalTeleport
        {
            static void Prefix(TeleportWorld __instance)
            {
                _portalOnHim = false;
                ZNetView nv = PortalView(__instance);
                // Follows the portal connection to the paired portal's ZDO; a missing view, ZDO or
                // pair leaves _portalOnHim false.
                ZDO target = nv != null && nv.GetZDO() != null
                    ? ZDOMan.instance.GetZDO(nv.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
                    : null;
                if (target == null || target.GetInt("lyng_attached", 0) != 1 || WorldRunner.LyngbakrZdo() == null) return;
                Quaternion rot = Quaternion.Euler(target.GetVec3("lyng_lrot", Vector3.zero));
                // The pair's stored local pose plus the exit distance along its facing, raised by
                // 1. Example: lpos (0,2,5), facing 90° yaw, exit 1 gives (1,3,5).
                _rideLocalPos = target.GetVec3("lyng_lpos", Vector3.zero) + rot * Vector3.forward * __instance.m_exitDistance + Vector3.up;
                _rideLocalRot = rot;
                _portalOnHim = true;
            }
            /// <summary>
            /// Cleared after the original so later teleports that are not portal arrivals are left
            /// alone; _riding, once set, stays.
            /// </summary>
            static void Postfix() => _portalOnHim = false;
        }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        static class TeleportTo
        {
            static void Prefix(Player __instance, ref Vector3 pos, ref Quaternion rot)
            {
                // Only the local player's teleport during this portal's Teleport is redirected.
                if (!_portalOnHim || __instance != Player.m_localPlayer) return;
                ZDO z = WorldRunner.LyngbakrZdo();
                if (z == null) return;
                Motion.Pose(z, out Vector3 p, out Quaternion q);
                // The arrival is rebuilt from his pose at this moment, not from where the pair
                // portal was when the game read it.
                pos = p + q * _rideLocalPos;
                rot = q * _rideLocalRot;
            }
            static void Postfix(Player __instance, bool __result)
            {
                // _riding is set only when the teleport was accepted, so a refused one leaves no
                // following behind.
                if (_portalOnHim && __result && __instance == Player.m_localPlayer) _riding = true;
            }
        }

        // while the teleport loads, its target keeps up with him
        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        static class FollowWhileTeleporting
        {
            static void Prefix(Player __instance)
            {
                if (!_riding || __instance != Player.m_localPlayer) return;
                ZDO z = WorldRunner.LyngbakrZdo();
                // Once teleporting has ended or his ZDO is gone, following stops.
                if (!Teleporting(__instance) || z == null)
                {
                    _riding = false;
                    return;
                }
                Motion.Pose(z, out Vector3 p, out Quaternion q);
                // Rewrites the target every frame so the player lands where the spot on his back
                // is now.
                TeleportPos(__instance) = p + q * _rideLocalPos;
                TeleportRot(__instance) = q * _rideLocalRot;
            }
            static void Postfix(Player __instance)
            {
                // Clears _riding on the frame the original finishes the teleport.
                if (_riding && __instance == Player.m_localPlayer && !Teleporting(__instance)) _riding = false;
            }
        }

        // a raven landing on his back rides with him
        [HarmonyPatch(typeof(Raven), "Spawn")]
        static class RavenSpawn
        {
            static void Postfix(Raven __instance)
            {
                LyngbakrBody lb = LyngbakrBody.Instance;
                Transform t = __instance.transform;
                if (lb == null || lb.PieceRoot == null) return;
                if (lb.NearFootprint(t.position, 5f, 40f))
                {
                    // Keeping the world position means the raven does not jump when parented; it
                    // then moves with him.
                    t.SetParent(lb.PieceRoot, true);
                    return;
                }
                // A raven that spawns away from him but is still parented to his root is released.
                if (t.parent == lb.PieceRoot) t.SetParent(null, true);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class UpdatePlacementGhost
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // Counts replacements so a game change that removes the Euler calls is reported
                // rather than passing unnoticed.
                int n = 0;
                foreach (CodeInstruction c in code)
                {
                    // Quaternion.Euler is static, so only plain call is matched.
                    if (c.opcode == OpCodes.Call && c.operand is MethodInfo m && (m == EulerXYZ || m == EulerVec))
                    {
                        n++;
                        MethodInfo onHim = AccessTools.Method(typeof(Patches),
                            m == EulerXYZ ? nameof(EulerOnLyngbakr) : nameof(EulerVecOnLyngbakr));
                        yield return new CodeInstruction(OpCodes.Call, onHim).WithLabels(c.labels).WithBlocks(c.blocks);
                    }
                    else yield return c;
                }
                if (n == 0)
                    LyngbakrPlugin.Log.LogWarning("Placement rotation patch found nothing to change; building on Lyngbakr won't follow his heading");
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        static class UpdateSupport
        {
            // pieces on his back gather their colliders afresh
            static void Prefix(WearNTear __instance)
            {
                ZNetView nv = WntView(__instance);
                ZDO z = nv != null ? nv.GetZDO() : null;
                if (z == null || z.GetInt("lyng_attached", 0) != 1) return;
                // Picked by the lyng_attached ZDO flag rather than by parent, and cleared on every
                // support update, so colliders are gathered again at his current position.
                WntColliders.SetValue(__instance, null);
            }
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c) => Swap(c);
        }

        [HarmonyPatch(typeof(EffectArea), "IsPointPlus025InsideBurningArea")]
        static class InBurningArea
        {
            static bool Prefix(Vector3 p, ref bool __result)
            {
                // The original is skipped; 0.25 is passed as the expansion for boxes on his back,
                // while other areas use their stored bounds.
                __result = FindArea(BurningAreas, p, 0.25f) != null;
                return false;
            }
        }
        [HarmonyPatch(typeof(EffectArea), "GetBurningAreaPointPlus025")]
        static class BurningAreaAt
        {
            static bool Prefix(Vector3 p, ref EffectArea __result)
            {
                // Same search as the check above, returning the area itself.
                __result = FindArea(BurningAreas, p, 0.25f);
                return false;
            }
        }
        [HarmonyPatch(typeof(EffectArea), "IsPointInsideNoMonsterArea")]
        static class InNoMonsterArea
        {
            static bool Prefix(Vector3 p, ref EffectArea __result)
            {
                // No expansion: a point must be inside the area's box.
                __result = FindArea(NoMonsterAreas, p, 0f);
                return false;
            }
        }
        [HarmonyPatch(typeof(EffectArea), "IsPointCloseToNoMonsterArea")]
        static class CloseToNoMonsterArea
        {
            static bool Prefix(Vector3 p, ref EffectArea __result)
            {
                // 15 is passed as the expansion for areas on his back, which grows each box face
                // by 7.5.
                __result = FindArea(NoMonsterCloseToAreas, p, 15f);
                return false;
            }
        }
    }
}
