/*
 * Drives a running world through the deck on Lyngbakr's back. Each case calls World.Start, stands
 * the player on him with World.OnHisBack, then issues console commands or lets time pass.
 * Reshaping by seed, scouting seeds, re-scattering scenery and rebuilding the deck are checked
 * against snapshots taken beforehand: biome shares, scenery ZDO ids and counts of networked
 * objects. A change must replace the generated scenery, while a floor built before it keeps the
 * very same ZDO. Later cases cover animals that wander on, pieces and boats that ride with him as
 * he swims, placement rotation and the NearFootprint test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Lyngbakr.Tests
{
    public class DeckTests
    {
        /// <summary>
        /// Seed 1 is the deck seed before any command. After lyng_seed 7 every old scenery id is
        /// gone, while the floor built beforehand keeps its ZDO object, its attached flag and its
        /// parent, the body's PieceRoot.
        /// </summary>
        [Fact]
        public void SeedShowsAndReshapesHisBackForEveryoneKeepingBuilds()
        {
            World.Start();
            LyngbakrBody body = World.OnHisBack();
            World.Wait(2);
            Assert.Contains("Lyngbakr's deck seed: 1", World.Run("lyng_seed"));
            // Copied into a new dictionary, so the comparison after the reshape is made against
            // the old shares even if BiomeShare is updated in place.
            var share = new Dictionary<Heightmap.Biome, float>(DeckTerrain.Instance.BiomeShare);
            List<ZDOID> scenery = Scenery();
            World.Run("build wood_floor");
            ZDO floor = Floor();

            Assert.Contains("Deck reshaped with seed 7 (player builds and plantings kept).", World.Run("lyng_seed 7"));
            // The new seed is stored on his ZDO, where WorldSettings.DeckSeed reads it, and the
            // scenery signature on the same ZDO must match it.
            Assert.Equal(7, WorldSettings.DeckSeed(World.Him()));
            Assert.NotEqual(share, DeckTerrain.Instance.BiomeShare);
            Assert.Equal("deck 7", World.Him().GetString("lyng_scenery_sig", ""));
            Assert.NotEmpty(Scenery());
            // An empty intersection means no scenery ZDO survived the reshape; only newly made
            // ones exist.
            Assert.Empty(Scenery().Intersect(scenery));
            // kept by the reshape, still riding on him
            Assert.Same(floor, ZDOMan.instance.GetZDO(floor.m_uid));
            Assert.Equal(1, floor.GetInt("lyng_attached", 0));
            // FindInstance resolves the live object of the kept ZDO, so this proves the floor is
            // still parented to the same root after the rebuild.
            Assert.Same(body.PieceRoot, ZNetScene.instance.FindInstance(floor).transform.parent);
        }

        /// <summary>
        /// lyng_scout tries a range of seeds without touching the world. The count of non-creature
        /// ZDOs is unchanged, its ranked lines are repeated in a file under the BepInEx root, and
        /// the deck goes back to the world's seed when the run ends or is cut short.
        /// </summary>
        [Fact]
        public void ScoutListsTheBestSeedsWritesTheFileAndChangesNothing()
        {
            World.Start();
            World.OnHisBack();
            World.Wait(2);
            var share = new Dictionary<Heightmap.Biome, float>(DeckTerrain.Instance.BiomeShare);
            int things = Things();
            string file = Path.Combine(BepInEx.Paths.BepInExRootPath, "LyngbakrScout.txt");

            List<string> said = World.Run("lyng_scout 1 10");
            Assert.Equal(things, Things());
            List<string> ranked = said.Where(l => l.StartsWith("seed ")).ToList();
            Assert.NotEmpty(ranked);
            // The suggested command names the first ranked seed: Split(' ', ':') on a line such as
            // "seed 3: ..." gives "3" at index 1.
            Assert.Contains($"Use one with: lyng_seed {ranked[0].Split(' ', ':')[1]}", said);
            // the most balanced mix of Plains and Mistlands first
            List<float> least = ranked.Select(l => Mathf.Min(Share(l, "Plains"), Share(l, "Mistlands"))).ToList();
            // Equal to its own descending sort means each ranked seed's smaller share of the two
            // biomes is no less than the next one's.
            Assert.Equal(least.OrderByDescending(x => x), least);
            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("Deck seeds 1-10 (at least 20% Plains and 20% Mistlands", lines[0]);
            // The file lays out the header, the ranked lines in the same order, a blank line, "All
            // seeds:", then one line per seed of the range, 1 to 10 in order, ranked or not.
            Assert.Equal(ranked, lines.Skip(1).Take(ranked.Count));
            Assert.Equal(new[] { "", "All seeds:" }, lines.Skip(1 + ranked.Count).Take(2));
            Assert.Equal(Enumerable.Range(1, 10).Select(s => $"seed {s}"), lines.Skip(3 + ranked.Count).Select(l => l.Split(':')[0]));

            // With 100 100 added no seed of 1 to 2 is ranked, so the file goes straight from its
            // header to the blank line. The reply offers the next range of the same length, 3 to
            // 4.
            said = World.Run("lyng_scout 1 2 100 100");
            Assert.Contains(said, l => l.EndsWith("Try another range (lyng_scout 3 4)."));
            Assert.Equal(new[] { "", "All seeds:" }, File.ReadAllLines(file).Skip(1).Take(2));
            Assert.Equal(things, Things());
            // his back is the world's seed again
            Assert.False(DeckTerrain.Scouting);
            Assert.Equal("deck 1", DeckTerrain.Instance.Signature);
            Assert.Equal(share, DeckTerrain.Instance.BiomeShare);

            // a run cut short by leaving his back ends too: another may start, on the world's seed
            World.Run("lyng_scout 1 200");
            // Going 3000 m east of his pose leaves his back while 200 seeds are still being tried.
            // Coming back must find the deck on seed 1 and no run left that would block a new one.
            Vector3 away = World.Pose(World.Him()) + new Vector3(3000f, 0f, 0f);
            World.Run($"goto {away.x} {away.z}");
            World.Wait(5);
            World.OnHisBack();
            Assert.Equal("deck 1", DeckTerrain.Instance.Signature);
            Assert.DoesNotContain("Already scouting.", World.Run("lyng_scout 1 1"));
        }

        /// <summary>
        /// lyng_scenery replaces every scenery ZDO with the same number of new ones within two
        /// seconds, and the built floor keeps its ZDO.
        /// </summary>
        [Fact]
        public void SceneryScattersAgainKeepingBuilds()
        {
            World.Start();
            World.OnHisBack();
            World.Wait(2);
            List<ZDOID> scenery = Scenery();
            World.Run("build wood_floor");
            ZDO floor = Floor();

            Assert.Contains("Re-scattering the scenery...", World.Run("lyng_scenery"));
            World.Wait(2);
            Assert.Equal(scenery.Count, Scenery().Count);
            Assert.Empty(Scenery().Intersect(scenery));
            Assert.Same(floor, ZDOMan.instance.GetZDO(floor.m_uid));
        }

        /// <summary>
        /// A seed's deck is deterministic: seed 5 twice gives equal shares and equal scenery
        /// counts, and seed 6 differs in both. Rebuilding afterwards uses the material of the
        /// game's own zone Heightmap rather than a custom shader.
        /// </summary>
        [Fact]
        public void TheSameSeedGivesTheSameDeckAndItsMaterialIsTheGamesTerrain()
        {
            World.Start();
            LyngbakrBody body = World.OnHisBack();
            var (share5, scenery5) = Deck(body, 5);
            var (again, sceneryAgain) = Deck(body, 5);
            var (share6, scenery6) = Deck(body, 6);
            Assert.NotEmpty(scenery5);
            Assert.Equal(share5, again);
            Assert.Equal(scenery5, sceneryAgain);
            Assert.NotEqual(share5, share6);
            Assert.NotEqual(scenery5, scenery6);

            // This rebuild also leaves the seed-6 deck behind, since Deck's finally resets only
            // the settings and not the built deck.
            body.RebuildDeck();
            // Passing true makes GetComponentInChildren search inactive children of the zone
            // prefab as well.
            Material vanilla = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true).m_material;
            Assert.NotNull(vanilla);
            Assert.Same(vanilla, DeckTerrain.Instance.Hmap.m_material);
            Assert.False(DeckLook.UsingCustomShader);
        }

        /// <summary>
        /// Each pass starts a fresh world and waits up to 300 s for the log line of an animal
        /// wandering on. The log then names the five peaceful kinds with their biomes, and every
        /// ZDO flagged as a deck animal must be one of them.
        /// </summary>
        [Fact]
        public void PeacefulAnimalsWanderOntoHisBackAndStraysAreRemoved()
        {
            // a second world in the same run still finds the game's animals
            LyngbakrBody body = null;
            for (int world = 0; world < 2; world++)
            {
                World.Start();
                body = World.OnHisBack();
                Assert.True(StandInGame.StepUntil(() => World.Logged("wandered onto his back"), 300f), "no animal came");
            }
            Assert.Contains(World.Seen, l => l.EndsWith("Peaceful animals for his back: Boar (Meadows), Deer (Meadows, BlackForest), " +
                "Neck (Meadows, Swamp), Hare (Plains, Mistlands), Lox (Plains)"));
            string[] peaceful = { "Boar", "Deer", "Neck", "Hare", "Lox" };
            Assert.All(World.Zdos(z => z.GetBool(DeckAnimals.KeyDeckAnimal, false)), z => Assert.Contains(ZNetScene.instance.GetPrefab(z.GetPrefab()).name, peaceful));

            // deck animals whose ZDOs load off his footprint: the untamed one goes, the tamed one stays
            Vector3 away = body.transform.TransformPoint(new Vector3(LyngbakrBody.HalfWidth + 20f, 0f, 0f));
            // Two raw Boar ZDOs sit 20 m past his half width, 3 m apart. After a second the
            // untamed one's ZDO is destroyed, while the tamed one has been instantiated.
            ZDO stray = Animal(away), tamed = Animal(away + Vector3.forward * 3f);
            tamed.Set(ZDOVars.s_tamed, true);
            World.Wait(1);
            Assert.Null(ZDOMan.instance.GetZDO(stray.m_uid));
            Assert.NotNull(ZNetScene.instance.FindInstance(tamed));
        }

        /// <summary>
        /// A floor built on him is marked attached with a local position. After 120 s its object
        /// sits at his pose plus that offset turned by his heading, to within 1 cm.
        /// </summary>
        [Fact]
        public void APieceBuiltOnHimAttachesAndStaysAtItsSpotAsHeSwims()
        {
            World.Start();
            LyngbakrBody body = World.OnHisBack();
            World.Run("build wood_floor");
            ZDO floor = Floor();
            Assert.Equal(1, floor.GetInt("lyng_attached", 0));
            Vector3 lpos = floor.GetVec3("lyng_lpos", Vector3.zero);
            Motion.Pose(World.Him(), out Vector3 start, out Quaternion turned);

            World.Wait(120);
            Motion.Pose(World.Him(), out Vector3 pos, out Quaternion rot);
            // he swims on or, facing away from his way, turns in place
            Assert.True(Vector3.Distance(start, pos) > 50f || Quaternion.Angle(turned, rot) > 20f, "he didn't swim");
            // pos + rot * lpos turns the stored local offset into world space. A floor left
            // behind, or one turned with the wrong heading, would miss by metres.
            Assert.True(Vector3.Distance(pos + rot * lpos, ZNetScene.instance.FindInstance(floor).transform.position) < 0.01f);
        }

        /// <summary>
        /// With the player's placement rotation at step 3, which is 67.5 degrees here, a floor's
        /// world rotation must be his yaw followed by that turn. Placement is therefore measured
        /// from his heading, not from north.
        /// </summary>
        [Fact]
        public void PlacementTurnsWithHisHeading()
        {
            World.Start();
            LyngbakrBody body = World.OnHisBack();
            // Only the yaw of PieceRoot, with pitch and roll dropped.
            Quaternion Yaw() => Quaternion.Euler(0f, body.PieceRoot.eulerAngles.y, 0f);
            // Waits up to 120 s for his yaw to leave north by more than 5 degrees; at yaw 0 the
            // check below could not tell his heading from world north.
            Assert.True(StandInGame.StepUntil(() => Quaternion.Angle(Yaw(), Quaternion.identity) > 5f, 120f), "he faces north");
            Player.m_localPlayer.m_placeRotation = 3;
            World.Run("build wood_floor");
            Quaternion yaw = Yaw(), turn = Quaternion.Euler(0f, 67.5f, 0f);
            Assert.True(Quaternion.Angle(yaw * turn, ZNetScene.instance.FindInstance(Floor()).transform.rotation) < 0.1f);
        }

        /// <summary>
        /// Points are given in his local frame: x across up to HalfWidth, z along up to HalfLength,
        /// and y up and down. The second argument grows the outline, or shrinks it when negative,
        /// and the third raises the height limit.
        /// </summary>
        [Fact]
        public void NearFootprintGrowsTheOutlineByTheMarginAndLimitsTheHeight()
        {
            World.Start();
            LyngbakrBody b = World.OnHisBack();
            Vector3 At(float x, float y, float z) => b.transform.TransformPoint(new Vector3(x, y, z));
            float w = LyngbakrBody.HalfWidth, l = LyngbakrBody.HalfLength;
            Assert.True(b.NearFootprint(At(w - 1f, 0f, 0f)));
            Assert.False(b.NearFootprint(At(w + 1f, 0f, 0f)));
            // A 2 m margin takes in a point 1 m outside the side, but on the long axis a point 2.5
            // m past the end stays out.
            Assert.True(b.NearFootprint(At(w + 1f, 0f, 0f), 2f));
            Assert.False(b.NearFootprint(At(0f, 0f, l + 2.5f), 2f));
            // A margin of -5 shrinks the half width to w - 5, which leaves w - 4 outside.
            Assert.False(b.NearFootprint(At(w - 4f, 0f, 0f), -5f));
            // an ellipse, not a box
            Assert.False(b.NearFootprint(At(0.75f * w, 0f, 0.75f * l)));
            // A point 49 m below counts and one 51 m above does not, until the third argument
            // raises the limit to 60.
            Assert.True(b.NearFootprint(At(0f, -49f, 0f)));
            Assert.False(b.NearFootprint(At(0f, 51f, 0f)));
            Assert.True(b.NearFootprint(At(0f, 51f, 0f), 0f, 60f));
        }

        /// <summary>
        /// A Karve placed 12 m off his side on the water is moored within 2 s and follows its
        /// mooring spot as he swims. Once the player stands on it and it is driven away from him at
        /// 10 m/s, it is cast off within 5 s.
        /// </summary>
        [Fact]
        public void ABoatLeftAlongsideIsMooredAndCastOffWhenSailedAway()
        {
            World.Start();
            LyngbakrBody body = World.OnHisBack();
            Vector3 side = body.transform.TransformPoint(new Vector3(LyngbakrBody.HalfWidth + 12f, 0f, 0f));
            side.y = ZoneSystem.instance.m_waterLevel;
            GameObject boat = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), side, body.transform.rotation);
            ZDO z = boat.GetComponent<ZNetView>().GetZDO();
            World.Wait(2);
            Assert.Equal(1, z.GetInt("lyng_moored", 0));
            Vector3 left = boat.transform.position;

            World.Wait(60);
            // The mooring spot is stored in his local frame, so his current transform turns it
            // back into world space.
            Vector3 want = body.transform.TransformPoint(z.GetVec3("lyng_moor_lpos", Vector3.zero));
            Assert.True(Vector3.Distance(left, want) > 10f, "he didn't swim");
            Assert.True(Vector3.Distance(want, boat.transform.position) < 3f);

            Player.m_localPlayer.TeleportTo(boat.transform.position + Vector3.up, boat.transform.rotation, false);
            World.Wait(1);
            Assert.Same(boat.transform, Player.m_localPlayer.GetStandingOn());
            Vector3 off = boat.transform.position - body.transform.position;
            // The push is horizontal, along the line from his centre to the boat, so the boat
            // moves away from him whatever his heading.
            boat.GetComponent<Rigidbody>().linearVelocity = new Vector3(off.x, 0f, off.z).normalized * 10f;
            World.Wait(5);
            // A default of 1 makes a missing key fail here rather than pass as cast off.
            Assert.Equal(0, z.GetInt("lyng_moored", 1));
            Assert.True(World.Logged("A boat cast off from Lyngbakr"));
        }

        /// <summary>
        /// Single throws when there is no floor or more than one, so each case that calls it must
        /// build exactly one.
        /// </summary>
        private static ZDO Floor() => World.Zdos(z => z.GetPrefab() == "wood_floor".GetStableHashCode()).Single();

        /// <summary>
        /// Scenery objects are those with lyng_scenery_obj 1. Their ids are compared, since a
        /// re-scatter replaces the ZDOs.
        /// </summary>
        private static List<ZDOID> Scenery() => World.Zdos(z => z.GetInt("lyng_scenery_obj", 0) == 1).Select(z => z.m_uid).ToList();

        // networked objects other than creatures and fish, which the game spawns by itself
        private static int Things() => World.Zdos(z =>
        {
            GameObject p = ZNetScene.instance.GetPrefab(z.GetPrefab());
            // A ZDO whose prefab can't be found is counted too.
            return p == null || (p.GetComponent<Character>() == null && p.GetComponent<Fish>() == null);
        }).Count;

        /// <summary>
        /// Splits a ranked line at ", ", ": " and "; ", takes the first part that starts with the
        /// biome name and a space, and parses the number after it. For example, a part "Plains 24%"
        /// gives 24. Throws if the biome isn't on the line.
        /// </summary>
        private static float Share(string line, string biome) =>
            float.Parse(line.Split(new[] { ", ", ": ", "; " }, System.StringSplitOptions.None)
                .First(p => p.StartsWith(biome + " ")).Split(' ')[1].TrimEnd('%'));

        // the deck of a seed as lyng_scout tries it: its biome shares and the scenery Populate counts
        private static (Dictionary<Heightmap.Biome, float>, Dictionary<string, int>) Deck(LyngbakrBody body, int seed)
        {
            // Setting Scouting together with ScoutSeed makes RebuildDeck build this seed's deck.
            WorldSettings.ScoutSeed = seed;
            DeckTerrain.Scouting = true;
            try
            {
                body.RebuildDeck();
                DeckTerrain d = DeckTerrain.Instance;
                var counts = new Dictionary<string, int>();
                // Running the Populate iterator to its end fills counts with the scenery it would
                // place; the empty loop body only drives it.
                for (var it = d.Populate(d.Signature, counts); it.MoveNext();) { }
                return (new Dictionary<Heightmap.Biome, float>(d.BiomeShare), counts);
            }
            finally
            {
                // These are reset even when something throws, so later rebuilds go back to the
                // world's seed.
                WorldSettings.ScoutSeed = null;
                DeckTerrain.Scouting = false;
            }
        }

        private static ZDO Animal(Vector3 at)
        {
            // A bare ZDO flagged as a deck animal, as if it had wandered on.
            ZDO z = ZDOMan.instance.CreateNewZDO(at, "Boar".GetStableHashCode());
            z.Set(DeckAnimals.KeyDeckAnimal, true);
            return z;
        }
    }
}
