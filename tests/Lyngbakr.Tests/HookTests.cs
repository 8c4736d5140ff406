/*
 * Checks the game hooks that let pieces, portals, spawn points and effect areas live on his moving
 * back. Pieces are made either as raw ZDOs marked attached with a local offset or through build
 * commands. His motion is driven by raising his distance counter in Swim rather than by waiting.
 * Each case then lets WorldRunner scan or time pass, and reads ZDO positions, owners and the
 * game's own lookups, several of them private members reached through Harmony's AccessTools and
 * Traverse.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Lyngbakr.Tests
{
    public class HookTests
    {
        private static ZDO Make(string prefab, Vector3 at) => ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());

        private static ZDO Piece(string prefab, Vector3 at, Vector3 lpos) => Attach(Make(prefab, at), lpos);

        /// <summary>
        /// Marks a ZDO as riding on him, with lyng_lpos as its offset in his frame. Its stored
        /// world position is left as given, which gives the upkeep something to put right.
        /// </summary>
        private static ZDO Attach(ZDO z, Vector3 lpos)
        {
            z.Set("lyng_attached", 1);
            z.Set("lyng_lpos", lpos);
            return z;
        }

        // his clock runs on, a metre a frame, until he is that far from where he was
        private static void Swim(ZDO him, float away)
        {
            Vector3 from = World.Pose(him);
            // Capped at 2000 frames so that a turn in place, which adds distance without moving
            // him, can't loop forever; the assert below then fails instead.
            for (int i = 0; i < 2000 && Flat(World.Pose(him) - from) < away; i++)
            {
                him.Set(Motion.KeyDistMm, him.GetLong(Motion.KeyDistMm, 0L) + 1000L);
                World.Wait(StandInGame.FrameTime);
            }
            Assert.True(Flat(World.Pose(him) - from) >= away);
        }

        private static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;

        private static GameObject Put(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Returns the first loaded component of type T that passes the filter; First throws when
        /// none is loaded.
        /// </summary>
        private static T Loaded<T>(System.Func<T, bool> which) where T : Component =>
            ZNetScene.instance.LoadedObjects().Select(v => v.GetComponent<T>()).First(c => c != null && which(c));

        /// <summary>
        /// Two portals share one local spot. The one linked to a pair 150 m off beats the unlinked
        /// one at his centre. Of two floors at one spot, the one at his centre beats the one 150 m
        /// off. The winning portal is moved onto him and re-filed in the portal index, and a boat
        /// moored 70 m to his right is brought back beside him.
        /// </summary>
        [Fact]
        public void ServerUpkeepRemovesCopiesAndPutsBackDriftedZdosAndMooredBoats()
        {
            World.Start();
            ZDO him = World.Him();
            Motion.Pose(him, out Vector3 at, out _);
            Vector3 far = at + new Vector3(150f, 0f, 0f), spot = new Vector3(0f, 12f, 3f);
            // copies at one spot: a linked portal beats a nearer, older one; else the nearer copy wins
            ZDO lone = Piece("portal_wood", at, spot), linked = Piece("portal_wood", far, spot), pair = Make("portal_wood", new Vector3(100f, 40f, 100f));
            // Tagging both ends and linking them each way makes linked and pair a connected pair;
            // lone stays unlinked.
            foreach ((ZDO a, ZDO b) in new[] { (linked, pair), (pair, linked) })
            {
                a.Set("tag", "t");
                a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
            }
            ZDO farFloor = Piece("wood_floor", far, spot), nearFloor = Piece("wood_floor", at, spot);
            ZDO boat = Make("Karve", far + new Vector3(0f, 0f, 200f));
            boat.Set("lyng_moored", 1);
            boat.Set("lyng_moor_lpos", new Vector3(70f, 0f, 0f));
            // One requested scan plus three seconds lets the server upkeep go over these ZDOs.
            WorldRunner.RequestScan();
            World.Wait(3);

            // Only ZDOs still registered under their ids remain, in the order given: lone and
            // farFloor are gone.
            Assert.Equal(new[] { linked, nearFloor }, new[] { lone, linked, farFloor, nearFloor }.Where(z => ZDOMan.instance.GetZDO(z.m_uid) == z));
            Motion.Pose(him, out at, out Quaternion rot);
            // Within 5 m flat of his centre, since spot (0, 12, 3) is only 3 m from it across the
            // ground.
            Assert.InRange(Flat(linked.GetPosition() - at), 0f, 5f);
            // the portal is filed under the sector it moved to, and only there
            var index = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects")(ZDOMan.instance);
            // Any stale entry left under the sector the portal came from would show up here as a
            // second key.
            Assert.Equal(new[] { linked.GetSectorIndex() }, index.Where(e => e.Value.Contains(linked)).Select(e => e.Key));
            // The boat is measured against its mooring offset turned by his heading, which is 70 m
            // to his right.
            Assert.InRange(Flat(boat.GetPosition() - (at + rot * new Vector3(70f, 0f, 0f))), 0f, 5f);
        }

        /// <summary>
        /// A piece whose ZDO sits at his centre, but whose offset puts it one zone east, must go to
        /// a guest three zones east, who is two zones from that real spot. This holds for the
        /// server scan, for the game's ReleaseNearbyZDOS and for PieceOwnership.Assign.
        /// </summary>
        [Fact]
        public void APieceGoesToThePlayerNearItsRealSpotInBothHandOuts()
        {
            World.Start();
            ZDO him = World.Him();
            Motion.Pose(him, out Vector3 at, out Quaternion rot);
            Vector2i zone = ZoneSystem.GetZone(at);
            // its real spot lies one zone east of his centre, the guest three zones east
            Vector3 spot = ZoneSystem.GetZonePos(new Vector2i(zone.x + 1, zone.y));
            // The offset is the spot's displacement from his centre turned back by his heading, so
            // at + rot * offset lands on the spot.
            ZDO piece = Piece("wood_floor", at, Quaternion.Inverse(rot) * (spot - at));
            // Owner 0 clears ownership, so each check after it sees whom the hand-out picks.
            piece.SetOwner(0L);
            StandInGame.Connect("Guest", ZoneSystem.GetZonePos(new Vector2i(zone.x + 3, zone.y)), false);
            long guest = StandInGame.GetGuest("Guest").GetUID();
            WorldRunner.RequestScan();
            World.Wait(3);
            Assert.Equal(guest, piece.GetOwner());

            piece.SetOwner(0L);
            // Invoked through reflection because ReleaseNearbyZDOS is private; it takes the
            // guest's peer.
            AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS").Invoke(ZDOMan.instance, new object[] { ZNet.instance.GetPeer(guest) });
            Assert.Equal(guest, piece.GetOwner());
            piece.SetOwner(0L);
            PieceOwnership.Assign(him, new List<ZDO> { piece }, z => true);
            Assert.Equal(guest, piece.GetOwner());
        }

        /// <summary>
        /// A portal built on him and its pair at (100, 100) share the tag home. After he swims 60
        /// m, using it lands the player 1.5 m in front of the portal on him. Crossing back again
        /// aims at the same spot on him, and that still holds when he moves 40 m during the load.
        /// </summary>
        [Fact]
        public void ThePairOfAPortalOnHimLandsThePlayerInFrontOfItWhereverHeIs()
        {
            World.Start();
            ZDO him = World.Him();
            World.OnHisBack();
            World.Run("build portal_wood home");
            World.Run("goto 100 100");
            World.Run("build portal_wood home");
            Swim(him, 60f);
            World.Wait(3);
            Assert.Contains(World.Run("use home"), l => l.StartsWith("You came out at"));
            Assert.InRange(Vector3.Distance(Me.transform.position, InFront()), 0f, 1.5f);
            Vector3 landed = OnHim(him, Me.transform.position);

            // the next crossing aims at the same spot on him; he swims on while it loads, and the target follows
            World.Run("goto 100 100");
            // The pair is the portal without a parent, not the one under his PieceRoot.
            TeleportWorld pairPortal = Loaded<TeleportWorld>(p => p.transform.parent == null);
            Me.transform.position = pairPortal.transform.position;
            pairPortal.Teleport(Me);
            // The private teleport target, put into his frame, must match where the player landed
            // the first time.
            Assert.InRange(Vector3.Distance(OnHim(him, Traverse.Create(Me).Field<Vector3>("m_teleportTargetPos").Value), landed), 0f, 1.5f);
            // 40000 mm adds 40 m to his distance while the teleport is still in progress.
            him.Set(Motion.KeyDistMm, him.GetLong(Motion.KeyDistMm, 0L) + 40000L);
            // Allows up to 15 s for the teleport to finish.
            Assert.True(StandInGame.StepUntil(() => !Me.IsTeleporting(), 15f));
            Assert.InRange(Vector3.Distance(Me.transform.position, InFront()), 0f, 1.5f);
        }

        /// <summary>
        /// Turns a world point into his local frame: subtract his position, then undo his heading.
        /// </summary>
        private static Vector3 OnHim(ZDO him, Vector3 p)
        {
            Motion.Pose(him, out Vector3 at, out Quaternion rot);
            return Quaternion.Inverse(rot) * (p - at);
        }

        private static Vector3 InFront()
        {
            // The portal on him is the one under LyngbakrBody.Instance.PieceRoot; 1.5 m along its
            // forward is where a crossing should set the player down.
            Transform p = Loaded<TeleportWorld>(t => t.transform.IsChildOf(LyngbakrBody.Instance.PieceRoot)).transform;
            return p.position + p.forward * 1.5f;
        }

        /// <summary>
        /// A spawn point set on him is stored with a height below -5000 rather than at a spot in
        /// the sea. After he swims 60 m, a death puts the player at the bed's local position, 0.5 m
        /// up, in his current pose. The logout point is stored the same way and brings the player
        /// back onto him after a restart.
        /// </summary>
        [Fact]
        public void SpawnAndLogoutPointsOnHisBackComeBackOnHisBack()
        {
            World.Start();
            ZDO him = World.Him();
            World.OnHisBack();
            World.Run("setspawn");
            Assert.True(Stored("m_spawnPoint").y < -5000f);
            Swim(him, 60f);
            World.Run("die");
            ZDO bed = World.Zdos(z => z.GetPrefab() == "piece_bed01".GetStableHashCode())[0];
            Motion.Pose(him, out Vector3 at, out Quaternion rot);
            Assert.InRange(Vector3.Distance(Me.transform.position, at + rot * (bed.GetVec3("lyng_lpos", Vector3.zero) + Vector3.up * 0.5f)), 0f, 1f);

            Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            World.Restart();
            World.Wait(1);
            Assert.True(Stored("m_logoutPoint").y < -5000f);
            // With ?. and == true, a null standing-on object fails the assert instead of throwing.
            Assert.True(Me.GetStandingOn()?.IsChildOf(LyngbakrBody.Instance.transform) == true);
        }

        /// <summary>
        /// Reads a Vector3 field of the object returned by the profile's private World method,
        /// through Traverse.
        /// </summary>
        private static Vector3 Stored(string field) => Traverse.Create(Game.instance.GetPlayerProfile()).Method("World").Field<Vector3>(field).Value;

        /// <summary>
        /// With his ZDO destroyed, FindSpawnPoint keeps failing while it waits, leaving the point
        /// at zero and the logout point in place. Each call is given 10 s, so three calls reach 30
        /// s and the fourth gives up, dropping the logout point and logging it.
        /// </summary>
        [Fact]
        public void SpawningOnHimWaitsForHisPositionAndGivesUpAfter30Seconds()
        {
            World.Start();
            ZDO him = World.Him();
            World.OnHisBack();
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            profile.SetLogoutPoint(Me.transform.position);
            ZDOMan.instance.DestroyZDO(him);
            // args holds the out point, the second out value and the 10 s step; the reflective
            // call writes the outs back into this array.
            object[] args = { null, null, 10f };
            bool Find() => (bool)AccessTools.Method(typeof(Game), "FindSpawnPoint").Invoke(Game.instance, args);
            // || stops only at a true, so all three calls run when each returns false.
            Assert.False(Find() || Find() || Find());
            Assert.Equal(Vector3.zero, (Vector3)args[0]);
            Assert.True(profile.HaveLogoutPoint());
            Find();
            Assert.False(profile.HaveLogoutPoint());
            Assert.True(World.Logged("Lyngbakr's position never arrived"));
        }

        /// <summary>
        /// His back is not game terrain. Ground queries on him find no heightmap and no biome.
        /// Static pickables off him stay where they are placed, while one parented to him ends near
        /// the player's height. Fish are kept away from him, ravens land on him, and the burning
        /// and no-monster areas of pieces follow him.
        /// </summary>
        [Fact]
        public void GroundStaticPhysicsFishSpawnsRavensAndAreasKeepOffHisBack()
        {
            World.Start();
            ZDO him = World.Him();
            LyngbakrBody body = World.OnHisBack();
            Transform t = body.transform, root = body.PieceRoot;
            Vector3 me = Me.transform.position, g = me;
            ZoneSystem.instance.GetGroundData(ref g, out _, out Heightmap.Biome biome, out _, out Heightmap hm);
            Assert.Null(hm);
            Assert.Equal(Heightmap.Biome.None, biome);

            // 58 m to his right; one stone placed there floats at y 36 and one lies 2 m under the
            // ground height, and neither is moved.
            Vector3 side = t.TransformPoint(new Vector3(58f, 0f, 0f));
            GameObject floating = Put("Pickable_Stone", new Vector3(side.x, 36f, side.z));
            float deep = ZoneSystem.instance.GetGroundHeight(side) - 2f;
            GameObject buried = Put("Pickable_Stone", new Vector3(side.x, deep, side.z));
            GameObject his = Put("Pickable_Stone", me + Vector3.up * 3f);
            his.transform.SetParent(root, true);
            // One fish at his centre and one 75 m to his right; after three seconds only the one
            // at his centre is gone.
            GameObject fish = Put("Fish1", new Vector3(t.position.x, 29f, t.position.z));
            GameObject fishAside = Put("Fish1", new Vector3(side.x, 29f, side.z) + t.right * 17f);
            World.Wait(3);
            Assert.Equal(36f, floating.transform.position.y);
            Assert.Equal(deep, buried.transform.position.y);
            Assert.InRange(me.y - his.transform.position.y, -1f, 1f);
            Assert.True(fish == null);
            Assert.False(fishAside == null);

            SpawnSystem spawner = ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>();
            // This spawn accepts 1 to 500 m of ocean depth, so only his footprint can refuse it:
            // 65 m to his right is refused, while 110 m is accepted.
            var fishes = new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Fish1"), m_minOceanDepth = 1f, m_maxOceanDepth = 500f };
            Vector3 near = t.TransformPoint(new Vector3(65f, 0f, 0f)), away = t.TransformPoint(new Vector3(110f, 0f, 0f));
            Assert.False(spawner.IsSpawnPointGood(fishes, ref near));
            Assert.True(spawner.IsSpawnPointGood(fishes, ref away));

            // A raven landing 3 m in front of the player on him is parented to PieceRoot; one
            // landing beside him has no parent.
            Assert.Equal(root, Game.instance.LandRaven(me + Me.transform.forward * 3f).transform.parent);
            Assert.Null(Game.instance.LandRaven(near).transform.parent);

            World.Run("build fire_pit");
            World.Run("build guard_stone");
            // Where the fire pit stood before he swims; afterwards the no-monster area must be
            // gone from there.
            Vector3 old = Loaded<Piece>(p => p.m_name == "fire_pit").transform.position;
            Swim(him, 60f);
            World.Wait(3);
            Transform fire = Loaded<Piece>(p => p.m_name == "fire_pit").transform;
            // A point 0.5 m above the moved fire pit is still inside a burning area. A no-monster
            // area is found at the fire's new spot and within reach 18 m to his right.
            Assert.True(EffectArea.IsPointPlus025InsideBurningArea(fire.TransformPoint(new Vector3(0f, 0.5f, 0f))));
            Assert.NotNull(EffectArea.GetBurningAreaPointPlus025(fire.TransformPoint(new Vector3(0f, 0.5f, 0f))));
            Assert.NotNull(EffectArea.IsPointInsideNoMonsterArea(fire.position));
            Assert.NotNull(EffectArea.IsPointCloseToNoMonsterArea(fire.position + t.right * 18f));
            Assert.Null(EffectArea.IsPointInsideNoMonsterArea(old));
        }

        /// <summary>
        /// Building a wall onto a floor on him succeeds, and the player's hover object is the wall.
        /// A projectile falling beside the player hits the deck terrain. After a 150 m swim, the
        /// floor keeps support 100 and an attached coast rock keeps 4 parts.
        /// </summary>
        [Fact]
        public void HisBodyIsStaticGroundForBuildingHoverHitsAndSupport()
        {
            World.Start();
            ZDO him = World.Him();
            LyngbakrBody body = World.OnHisBack();
            World.Run("build wood_floor");
            Assert.Contains(World.Run("build wood_wall"), l => l.StartsWith("Built wood_wall"));
            WearNTear floor = Loaded<WearNTear>(w => w.name.StartsWith("wood_floor"));
            Assert.Equal(Loaded<WearNTear>(w => w.name.StartsWith("wood_wall")).gameObject, Me.GetHoverObject());

            Transform me = Me.transform;
            Projectile shot = new GameObject("shot").AddComponent<Projectile>();
            shot.transform.position = me.position + me.right * 6f + Vector3.up * 30f;
            // Fired from 30 m above a point 6 m to the player's right, straight down at 30 m/s.
            shot.Setup(null, Vector3.down * 30f);
            // GroundAt gives the deck surface 6 m behind the player; the rock is placed there and
            // attached at that point in PieceRoot's frame.
            DeckTerrain.Instance.GroundAt(me.position - me.forward * 6f, out Vector3 ground, out _);
            MineRock5 rock = Put("rock4_coast", ground).GetComponent<MineRock5>();
            Attach(rock.GetComponent<ZNetView>().GetZDO(), body.PieceRoot.InverseTransformPoint(ground));
            WorldRunner.RequestScan();
            World.Wait(2);
            Assert.False(shot == null);
            Assert.Equal(DeckTerrain.Instance.gameObject, shot.GetHitObject());
            Swim(him, 150f);
            World.Wait(12);
            // Unity's == null is also true once an object has been destroyed, so this fails if the
            // floor or the rock broke.
            Assert.False(floor == null || rock == null);
            Assert.Equal(100f, floor.GetSupport());
            Assert.Equal(4, rock.RemainingParts());
        }
    }
}
