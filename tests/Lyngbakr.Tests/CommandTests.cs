using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Lyngbakr.Tests
{
    public class CommandTests
    {
        private static Player Me => Player.m_localPlayer;

        // Puts the player at (dx, dz) from him: his pose, where the player stands, what the console said.
        private static (Vector3 him, Vector3 me, List<string> said) Goto(float dx, float dz)
        {
            // His pose is read before the goto so the target is offset from where he is now, and
            // read again afterwards because he can move in the meantime: him at (1000, y, 2000)
            // with Goto(150, -150) runs "goto 1150 1850".
            Vector3 p = World.Pose(World.Him());
            List<string> said = World.Run($"goto {p.x + dx} {p.z + dz}");
            return (World.Pose(World.Him()), Me.transform.position, said);
        }

        /// <summary>
        /// SingleOrDefault throws if two pins share the name, so every caller also checks that
        /// there is at most one Lyngbakr pin.
        /// </summary>
        private static Minimap.PinData Pin() => Minimap.instance.GetPins().SingleOrDefault(p => p.m_name == "Lyngbakr");

        /// <summary>
        /// Tags are compared with ==, which is ordinal and case-sensitive, so Portals("home") does
        /// not match a portal tagged "HOME".
        /// </summary>
        private static List<ZDO> Portals(string tag) => World.Zdos(z => z.GetInt("lyng_attached", 0) == 1 &&
            z.GetPrefab() == "portal_wood".GetStableHashCode() && z.GetString("tag", "") == tag);

        // Another world in the same game folder, played by the same character.
        private static void OtherWorld()
        {
            StandInGame.Quit();
            World.Load(7, "Other");
        }

        // Waits until he swims on (he may first turn on the spot for a while).
        private static ZDO Swimming()
        {
            ZDO z = World.Him();
            Vector3 last = World.Pose(z);
            // He counts as swimming once his position moves more than 0.05 between two checks.
            // last is updated on every check, so turning on the spot (position unchanged) keeps
            // the wait going until the 600 limit fails the assert.
            Assert.True(StandInGame.StepUntil(() =>
            {
                Vector3 p = World.Pose(z);
                bool moved = Vector3.Distance(p, last) > 0.05f;
                last = p;
                return moved;
            }, 600f), "he never swam");
            return z;
        }

        [Fact]
        public void DiscoveryIsOncePerCharacterAndWorldAndThePinFollowsHim()
        {
            World.Start();
            World.Him();
            World.Wait(3f);
            // Right after start, with the player nowhere near him, no pin may exist yet.
            Assert.Null(Pin());
            // This goto puts the player about 212 m from him horizontally (sqrt(150² + 150²)), and
            // the pin has to exist as soon as the command returns.
            List<string> said = Goto(150f, -150f).said;
            Minimap.PinData pin = Pin();
            Assert.True(pin != null && pin.m_doubleSize && pin.m_icon != null);
            Vector3 first = pin.m_pos;
            // He must swim more than 20 m from where the pin first appeared, and the pin must then
            // lie within 5 m of his new pose, so the pin tracks him instead of marking the spot of
            // discovery.
            Assert.True(StandInGame.StepUntil(() => Vector3.Distance(first, World.Pose(World.Him())) > 20f, 600f), "he never swam");
            said.AddRange(World.Run("wait 2"));
            // The found message must appear exactly once across the goto output and the two extra
            // seconds, even though the player stays close to him the whole time.
            Assert.Single(said, l => l.Contains("You have found Lyngbakr"));
            Assert.True(Vector3.Distance(pin.m_pos, World.Pose(World.Him())) < 5f);

            World.Restart();
            World.Him();
            // After the restart the player is still inside the discovery radius, yet no message
            // follows, while the pin comes back and another world finds him undiscovered:
            // discovery is kept per character and per world.
            Assert.True(Vector3.Distance(Me.transform.position, World.Pose(World.Him())) < LyngbakrPlugin.DiscoverRadius.Value);
            Assert.DoesNotContain(World.Run("wait 3"), l => l.Contains("You have found"));
            Assert.NotNull(Pin());
            OtherWorld();
            Assert.False(WorldRunner.IsDiscovered(Me));
        }

        [Fact]
        public void LyngbakrGivesDistanceAndCompassPointOnceFound()
        {
            World.Start();
            // This puts the player 500 m away horizontally (sqrt(300² + 400²)), and the command
            // refuses because he hasn't been found.
            Goto(300f, -400f);
            Assert.Contains("You haven't found Lyngbakr yet. It roams the deep ocean, far from shore.", World.Run("lyngbakr"));
            World.Run("lyngbakr_reveal");
            // north-west, and a bearing near 355° that must wrap round to north
            foreach (var (dx, dz, point) in new[] { (300f, -400f, "north-west"), (35f, -400f, "north") })
            {
                // He lies at (-dx, -dz) from the player. For (300, -400) that is (-300, 400), a
                // bearing of atan2(-300, 400) ≈ -37°, i.e. 323°, north-west. For (35, -400) it is
                // atan2(-35, 400) ≈ -5°, i.e. 355°.
                var (him, me, _) = Goto(dx, dz);
                Vector3 d = him - me;
                float n = new Vector2(d.x, d.z).magnitude;
                // n is the horizontal distance, about 500 and 402 for the two cases. The expected
                // line is built from the same positions with F0 rounding, so the command has to
                // use x and z only.
                Assert.InRange(n, 380f, 520f);
                Assert.Equal($"Lyngbakr is {n:F0} m to the {point} ({him.x:F0}, {him.z:F0}).", World.Run("lyngbakr")[0]);
            }
        }

        [Fact]
        public void RevealIsACheatThatMarksHimFound()
        {
            World.Start(cheats: false);
            World.Him();
            // With cheats off, the command must refuse and leave him undiscovered; devcommands
            // then turns cheats on within the same session.
            Assert.Contains("'lyngbakr_reveal' is a cheat: turn cheats on with devcommands first", World.Run("lyngbakr_reveal"));
            Assert.False(WorldRunner.IsDiscovered(Me));
            World.Run("devcommands");
            Assert.Contains("Lyngbakr revealed on your map.", World.Run("lyngbakr_reveal"));
            World.Wait(2f);
            Assert.True(WorldRunner.IsDiscovered(Me) && Pin() != null);
        }

        [Fact]
        public void TeleportLandsOnHisBackAndTheTargetFollowsHimWhileLoading()
        {
            World.Start();
            ZDO z = Swimming();
            // The accessor reads Player's private m_teleportTargetPos on every call, so target(Me)
            // always returns the current value.
            var target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
            Terminal.instance.TryRunCommand("lyng_tp");
            Vector3 start = target(Me);
            float moved = 0f;
            while (Me.IsTeleporting())
            {
                World.Wait(StandInGame.FrameTime);
                Motion.Pose(z, out Vector3 p, out Quaternion q);
                // Only frames still teleporting are checked. On each of them the target must be 40
                // units along his up axis above his pose, within 0.01, and moved records how far
                // the target has drifted from its first value.
                if (Me.IsTeleporting())
                {
                    Assert.True(Vector3.Distance(target(Me), p + q * (Vector3.up * 40f)) < 0.01f);
                    moved = Vector3.Distance(target(Me), start);
                }
            }
            Assert.True(moved > 0.05f, "the target stood still");
            // After landing, the player must reach his footprint and still be on it 30 s later,
            // standing on something inside his transform's hierarchy, so the player rides along
            // with him.
            Assert.True(StandInGame.StepUntil(() => LyngbakrBody.Instance != null && LyngbakrBody.Instance.NearFootprint(Me.transform.position), 30f));
            World.Wait(30f);
            Assert.True(LyngbakrBody.Instance.NearFootprint(Me.transform.position) && Me.GetStandingOn().IsChildOf(LyngbakrBody.Instance.transform));
        }

        [Fact]
        public void PortalsOnHimAreListedAndRemovedByTheHostOrAnAdminClient()
        {
            World.Start();
            World.OnHisBack();
            World.Run("build portal_wood home");
            Assert.Contains(World.Run("lyng_portals"), l => l.StartsWith("portal_wood 'home': ZDO"));
            Vector3 near = Me.transform.position;
            StandInGame.Connect("guest", near, false);
            // The last argument separates the two clients: guest is refused below and boss is
            // accepted, which matches a non-admin and an admin.
            StandInGame.Connect("boss", near, true);
            World.Wait(1f);
            StandInGame.RunAs("guest", "lyng_portals remove home");
            World.Wait(1f);
            Assert.Single(Portals("home"));
            Assert.True(World.Logged("Rejected portal removal: connection is not a server admin."));
            // boss types "HOME" and the portal tagged "home" goes away, so the server matches tags
            // case-insensitively, while the log repeats the name as typed.
            StandInGame.RunAs("boss", "lyng_portals remove HOME");
            World.Wait(1f);
            Assert.Empty(Portals("home"));
            Assert.True(World.Logged("Admin removed 1 portal(s) named 'HOME' from Lyngbakr."));
            World.Run("build portal_wood home");
            // The host removes portals directly, with no admin check.
            Assert.Contains("Removed 1 portal(s) named 'home' from Lyngbakr.", World.Run("lyng_portals remove home"));
            Assert.Empty(Portals("home"));
        }

        [Fact]
        public void PortalRemovalRefusesBadNamesOnBothEnds()
        {
            World.Start();
            World.OnHisBack();
            // An empty name, 129 characters (one over the 128 limit), and a tab as a control
            // character.
            string[] bad = { "", new string('x', 129), "a\tb" };
            for (int i = 0; i < bad.Length; i++)
            {
                Me.m_placeRotation = i; // three portals, not one spot's duplicates
                // Trim turns the empty case into "build portal_wood", so that portal is built
                // without a tag and reads back as "".
                World.Run(("build portal_wood " + bad[i]).Trim());
            }
            Assert.All(bad, tag => Assert.Single(Portals(tag)));
            StandInGame.Connect("boss", Me.transform.position, true);
            World.Wait(1f);
            // The empty name is skipped here because it cannot be passed as a typed argument; it
            // is tested only through the RPC below.
            foreach (string tag in bad.Skip(1))
            {
                Assert.Contains("Use a non-empty portal name of at most 128 characters, without control characters.",
                    World.Run("lyng_portals remove " + tag));
            }
            // a client that skips the check: the server checks again
            foreach (string tag in bad)
            {
                // The removal RPC is invoked straight on boss's server peer, bypassing the
                // client-side check, so only the server's own validation can keep all three
                // portals.
                StandInGame.GetGuest("boss").GetServerPeer().m_rpc.Invoke(PortalRemoval.RequestRpc, tag);
            }
            World.Wait(1f);
            Assert.All(bad, tag => Assert.Single(Portals(tag)));
            Assert.False(World.Logged("Admin removed"));
        }

        [Fact]
        public void RemoveAsksFirstThenTakesHimAndAllOnHisBackForGood()
        {
            World.Start();
            LyngbakrBody body = World.OnHisBack();
            World.Run("build portal_wood home");
            // The Karve is placed in his frame, 10 beyond his half-width to one side and 2 below
            // his origin, and must be flagged lyng_moored = 1 within 10.
            GameObject boat = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"),
                body.transform.TransformPoint(new Vector3(LyngbakrBody.HalfWidth + 10f, -2f, 0f)), body.transform.rotation);
            ZDO moored = boat.GetComponent<ZNetView>().GetZDO();
            Assert.True(StandInGame.StepUntil(() => moored.GetInt("lyng_moored", 0) == 1, 10f), "never moored");
            StandInGame.Connect("guest", Me.transform.position, false);
            // A non-host guest is refused even with confirm, and the host without confirm is only
            // prompted.
            StandInGame.RunAs("guest", "lyng_remove confirm");
            Assert.Contains(StandInGame.TakeOutput(), l => l.StartsWith("Only the host can do this"));
            Assert.Contains(World.Run("lyng_remove"), l => l.EndsWith("Type: lyng_remove confirm"));
            // Every ZDO attached to him plus his own Lyngbakr ZDO; at least two means at least one
            // thing rides on him alongside him.
            List<ZDO> his() => World.Zdos(z => z.GetInt("lyng_attached", 0) == 1 || z.GetPrefab() == "Lyngbakr".GetStableHashCode());
            Assert.True(his().Count >= 2 && Portals("home").Count == 1);
            Assert.Contains(World.Run("lyng_remove confirm"), l => l.StartsWith("Removed Lyngbakr and "));
            Assert.Empty(his());
            // The moored boat survives as its own ZDO. The default of 1 makes a missing key fail,
            // so lyng_moored must have been set to 0 explicitly.
            Assert.True(ZDOMan.instance.GetZDO(moored.m_uid) != null && moored.GetInt("lyng_moored", 1) == 0);
            // for good: SpawnAndRoamingTests.AfterLyngRemoveAndARestartNothingOfHimComesBack restarts the world
            Assert.True(ZoneSystem.instance.GetGlobalKey("lyngbakr_removed"));
        }

        [Fact]
        public void NearListsTheObjectsAroundAndSaysWhenThereAreNone()
        {
            World.Start();
            // Checked right after start, before the player is moved onto his back.
            Assert.Contains("Nothing networked within 15 m.", World.Run("lyng_near"));
            World.OnHisBack();
            // Only his scenery ZDOs that currently have a loaded instance, so FindInstance below
            // never returns null.
            List<ZDO> scenery() => World.Zdos(z => z.GetInt("lyng_scenery_obj", 0) == 1 && ZNetScene.instance.FindInstance(z) != null);
            Assert.True(StandInGame.StepUntil(() => scenery().Count > 0, 30f), "no scenery loaded");
            ZNetView tree = ZNetScene.instance.FindInstance(scenery()[0]);
            // The player is put 3 m to the tree's right and waited on until the teleport ends, and
            // the tree's line must report its attachment flags.
            Me.TeleportTo(tree.transform.position + tree.transform.right * 3f, Me.transform.rotation, false);
            StandInGame.StepUntil(() => !Me.IsTeleporting(), 5f);
            Assert.Contains(World.Run("lyng_near"), l => l.StartsWith(tree.name) && l.Contains("attached 1, his scenery 1, on him yes"));
        }
    }
}
