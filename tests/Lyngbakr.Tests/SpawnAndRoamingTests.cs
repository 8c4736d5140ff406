/*
 * Covers where he rises and how he roams: his first spawn in deep ocean, a single copy kept after
 * a restart, the removed flag, his speed and distance clock, goals picked and replaced, the sea
 * chart and the paths drawn on it, and lyng_remove. Cases start worlds through World and read his
 * ZDO, his pose from World.Pose and his distance counter from Motion. Some also reach OceanMap's
 * private sea grid, which Cell indexes as 200 by 200 cells of 100 m.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Lyngbakr.Tests
{
    public class SpawnAndRoamingTests
    {
        /// <summary>
        /// The stable hash of his prefab, used to find every copy of his ZDO.
        /// </summary>
        private static readonly int Hash = LyngbakrPrefab.Name.GetStableHashCode();

        private static Vector2 Flat(Vector3 p) => new Vector2(p.x, p.z);

        private static List<ZDO> Copies() => World.Zdos(z => z.GetPrefab() == Hash);

        // He may rise in a deep inland lake (about 1 spawn in 300), with no goal a journey away: a new world then.
        private static ZDO HimAtSea()
        {
            // Tries up to five worlds; the fifth is returned even without a goal, so a case may
            // still run on an inland spawn.
            for (int i = 0; ; i++)
            {
                World.Start();
                ZDO him = World.Him();
                // PickGoal with a fixed Random(0) only asks whether any goal can be found from his
                // spot.
                if (i == 4 || OceanMap.PickGoal(Flat(World.Pose(him)), new System.Random(0), out _))
                {
                    return him;
                }
            }
        }

        /// <summary>
        /// He rises between the configured distances from the centre, where the ground is at least
        /// 25 m below water level and no Ashlands lie within 1000 m. A persistent copy added 500 m
        /// east is dropped on restart, leaving one ZDO with the original seed, and the log reports
        /// him where he is instead of rising again.
        /// </summary>
        [Fact]
        public void NewWorldRaisesHimInDeepOceanAndARestartAdoptsOneCopy()
        {
            World.Start();
            ZDO him = World.Him();
            Vector3 p = him.GetPosition();
            Assert.True(World.Logged("Lyngbakr has risen at"));
            Assert.InRange(Flat(p).magnitude, LyngbakrPlugin.MinDistanceFromCenter.Value, LyngbakrPlugin.MaxDistanceFromCenter.Value);
            Assert.True(WorldGenerator.instance.GetHeight(p.x, p.z) <= ZoneSystem.instance.m_waterLevel - 25f);
            Assert.False(OceanMap.NearAshlands(p.x, p.z, 1000f));
            int seed = him.GetInt(Motion.KeySeed);
            // a copy that never swam, as an old save can hold
            ZDO copy = ZDOMan.instance.CreateNewZDO(p + new Vector3(500f, 0f, 0f), Hash);
            copy.Persistent = true;

            World.Restart();
            World.Wait(8);
            Assert.True(World.Logged("Lyngbakr is at"));
            Assert.False(World.Logged("has risen"));
            // Assert.Single also fails if both copies survived.
            Assert.Equal(seed, Assert.Single(Copies()).GetInt(Motion.KeySeed));
        }

        /// <summary>
        /// The lyngbakr_removed key doesn't stop a restart from finding a copy that still exists.
        /// Only with his ZDO destroyed and the key set does the restart log that he won't rise
        /// again and leave no copy.
        /// </summary>
        [Fact]
        public void RemovedFlagKeepsHimFromRisingOnlyWhenNoCopyIsLeft()
        {
            World.Start();
            World.Him();
            ZoneSystem.instance.SetGlobalKey("lyngbakr_removed");
            World.Restart();
            World.Wait(8);
            Assert.True(World.Logged("Lyngbakr is at"));

            // a new world whose only copy goes before any save
            World.Start();
            ZDOMan.instance.DestroyZDO(World.Him());
            ZoneSystem.instance.SetGlobalKey("lyngbakr_removed");
            World.Restart();
            World.Wait(8);
            Assert.True(World.Logged("he won't rise again"));
            Assert.Empty(Copies());
        }

        /// <summary>
        /// Over 60 waits of 10 s, or 600 s, his distance counter must grow by Speed times 600 to
        /// within 10%. His ground track must cover between 40% of that and that plus 1 m, and his
        /// ZDO must stay within 10 m of his pose.
        /// </summary>
        [Fact]
        public void HeSetsOffForAGoalAndSwimsAtHisSpeedWithHisZdoAtHisPose()
        {
            ZDO him = HimAtSea();
            Vector3 last = World.Pose(him);
            double clock = Motion.Distance(him);
            float swum = 0f, moved = 0f;
            for (int i = 0; i < 60; i++)
            {
                World.Wait(10);
                Vector3 p = World.Pose(him);
                moved += (Flat(p) - Flat(last)).magnitude;
                last = p;
                // his count starts again from 0 where his route is re-planted
                double d = Motion.Distance(him);
                // A drop in the counter is read as a reset, so only the new value is added: going
                // from 950 to 30 counts 30.
                swum += (float)(d >= clock ? d - clock : d);
                clock = d;
            }
            Assert.True(World.Logged("Lyngbakr sets off for"));
            float expected = LyngbakrPlugin.Speed.Value * 600f;
            Assert.InRange(swum, 0.9f * expected, 1.1f * expected);
            // turning in place takes his time too
            Assert.InRange(moved, 0.4f * swum, swum + 1f);
            Assert.True((Flat(him.GetPosition()) - Flat(last)).magnitude < 10f, "his ZDO lags his pose");
        }

        /// <summary>
        /// A guest connected at his pose takes ownership within 10 s. Over the next 60 s the guest
        /// keeps it and his distance grows by 100 to 140 m.
        /// </summary>
        [Fact]
        public void AClientThatOwnsHimKeepsHisClockGoing()
        {
            World.Start();
            ZDO him = World.Him();
            Vector3 p = World.Pose(him);
            StandInGame.Connect("guest", p, false);
            long guest = StandInGame.GetGuest("guest").GetUID();
            Assert.True(StandInGame.StepUntil(() => him.GetOwner() == guest, 10f), "the guest never owned him");
            double clock = Motion.Distance(him);
            World.Wait(60);
            Assert.Equal(guest, him.GetOwner());
            Assert.InRange(Motion.Distance(him) - clock, 100.0, 140.0);
        }

        /// <summary>
        /// UpdateGoal is called directly with the distance swum. A goal 300 m away is treated as
        /// reached and replaced by one at least 1500 m off. The goal (100, 100) is given up as
        /// unreachable by open sea and replaced with a new one.
        /// </summary>
        [Fact]
        public void AGoalReachedOrOutOfReachIsReplacedByANewOne()
        {
            ZDO him = HimAtSea();
            Vector2 here = Flat(World.Pose(him));
            Vector3 Goal() => him.GetVec3(Motion.KeyGoal, Vector3.zero);

            him.Set(Motion.KeyGoal, new Vector3(here.x + 300f, 0f, here.y));
            Motion.UpdateGoal(him, 0);
            Assert.True((Flat(Goal()) - here).magnitude >= 1500f, "no new goal after reaching one");

            // the world's centre is land for every seed
            World.Log.Clear();
            him.Set(Motion.KeyGoal, new Vector3(100f, 0f, 100f));
            Motion.UpdateGoal(him, 0);
            Assert.True(World.Logged("gives up on (100, 100): it can't be reached by open sea"));
            Assert.NotEqual(new Vector3(100f, 0f, 100f), Goal());
            Assert.True(World.Logged("Lyngbakr sets off for"));

            // no nearer for a long swim: a tick counts at most 100 m
            World.Log.Clear();
            him.Set("lyng_goal_best", 0f);
            him.Set("lyng_goal_stall", 2950f);
            // 1e6 m is passed, and with a stall of 2950 m already counted the log reports 3050 m,
            // that is 2950 + 100.
            Motion.UpdateGoal(him, 1e6);
            Assert.True(World.Logged("no closer after swimming 3050 m"));
        }

        /// <summary>
        /// For 100 seeds, each goal picked from here is at least 1500 m away, and 12 points on a
        /// 300 m circle around it, every 30 degrees, all lie outside the Ashlands.
        /// </summary>
        [Fact]
        public void PickedGoalsLieAJourneyAwayAndClearOfTheAshlands()
        {
            Vector2 here = Flat(World.Pose(HimAtSea()));
            for (int i = 0; i < 100; i++)
            {
                Assert.True(OceanMap.PickGoal(here, new System.Random(i), out Vector2 goal));
                Assert.True((goal - here).magnitude >= 1500f);
                for (int a = 0; a < 360; a += 30)
                {
                    Vector2 s = goal + new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * 300f;
                    Assert.NotEqual(Heightmap.Biome.AshLands, WorldGenerator.instance.GetBiome(s.x, s.y));
                }
            }
        }

        /// <summary>
        /// The sea count in the summary must match the one logged when the chart was made. The file
        /// must start with the fixed bytes checked below, and its IHDR chunk, whose type sits at
        /// offset 12, must give 200 * 4 for both width and height.
        /// </summary>
        [Fact]
        public void SeaMapWritesAPngAndPrintsTheSummary()
        {
            HimAtSea();
            List<string> said = World.Run("lyng_seamap");
            string seas = World.Log.Select(l => Regex.Match(l, @"Sea chart made: (\d+) seas")).First(m => m.Success).Groups[1].Value;
            Assert.Contains(said, l => l.StartsWith($"Sea map: {seas} seas") && l.Contains("he is in sea") && l.Contains("goal ("));
            byte[] png = File.ReadAllBytes(Path.Combine(BepInEx.Paths.BepInExRootPath, "LyngbakrSeaMap.png"));
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
            Assert.Equal("IHDR", Encoding.ASCII.GetString(png, 12, 4));
            // Width is at offset 16 and height at offset 20, each read as four bytes with the most
            // significant first.
            Assert.Equal(200 * 4, BigEndian(png, 16));
            Assert.Equal(200 * 4, BigEndian(png, 20));
        }

        /// <summary>
        /// Toward the farthest of 20 goals, the path starts here and ends at the goal. Each step
        /// after the first is under 150 m, and every point but the goal has a height of at most 15
        /// m. A point in another sea gets an empty path.
        /// </summary>
        [Fact]
        public void PathRunsThroughOneSeaAndNeverAcrossLandToAnother()
        {
            Vector2 here = Flat(World.Pose(HimAtSea()));
            // the farthest of some goals, so that land lies between
            Vector2 goal = here;
            for (int i = 0; i < 20; i++)
            {
                Assert.True(OceanMap.PickGoal(here, new System.Random(i), out Vector2 g));
                goal = (g - here).magnitude > (goal - here).magnitude ? g : goal;
            }
            List<Vector2> path = OceanMap.Path(here, goal, false);
            Assert.Equal(here, path[0]);
            Assert.Equal(goal, path[path.Count - 1]);
            for (int i = 1; i < path.Count; i++)
            {
                // The first step is exempt from the length limit and the last point, the goal
                // itself, from the height limit.
                Assert.True(i == 1 || (path[i] - path[i - 1]).magnitude < 150f, "the path jumps");
                Assert.True(i == path.Count - 1 || WorldGenerator.instance.GetHeight(path[i].x, path[i].y) <= 15f, "the path crosses shallows or land");
            }

            int[] sea = (int[])AccessTools.Field(typeof(OceanMap), "_sea").GetValue(null);
            // The sea id of the goal's cell; ids of 0 are skipped when looking for another sea.
            int mine = sea[Cell(goal)];
            int other = Array.FindIndex(sea, s => s != 0 && s != mine);
            // Turns the cell index back into the centre of its cell: index 201 is column 1, row 1,
            // which gives (-9850, -9850).
            Assert.Empty(OceanMap.Path(here, new Vector2(other % 200 * 100f - 9950f, other / 200 * 100f - 9950f), true));
        }

        /// <summary>
        /// After he has carried scenery and the world has been saved, lyng_remove confirm and
        /// another save leave nothing of him: after a restart no attached ZDO and no copy of him
        /// remain.
        /// </summary>
        [Fact]
        public void AfterLyngRemoveAndARestartNothingOfHimComesBack()
        {
            World.Start();
            World.OnHisBack();
            // Waits up to 60 s for ZDOs marked lyng_attached 1 to appear.
            Assert.True(StandInGame.StepUntil(() => World.Zdos(z => z.GetInt("lyng_attached") == 1).Count > 0, 60f), "no scenery");
            World.Run("save");
            World.Run("goto 0 0");
            // animals that wandered onto his back aren't his, and would keep his chunk in the save
            World.Zdos(z => z.GetBool(DeckAnimals.KeyDeckAnimal)).ForEach(ZDOMan.instance.DestroyZDO);
            World.Run("lyng_remove confirm");
            World.Run("save");
            // the stand-in's save keeps a chunk's old contents unless the chunk is returned
            Assert.True(World.Logged("emptied world chunks as empty"));

            World.Restart();
            World.Wait(8);
            Assert.Empty(World.Zdos(z => z.GetInt("lyng_attached") == 1));
            Assert.Empty(Copies());
        }

        /// <summary>
        /// Row from y and column from x, each counting 100 m cells from -10000: (-9850, -9850)
        /// falls in row 1, column 1, which is index 201.
        /// </summary>
        private static int Cell(Vector2 p) => Mathf.FloorToInt((p.y + 10000f) / 100f) * 200 + Mathf.FloorToInt((p.x + 10000f) / 100f);

        /// <summary>
        /// Reads four bytes with the most significant first as an int.
        /// </summary>
        private static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }
}
