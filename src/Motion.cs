/*
 * Keeps a roaming creature's route in values stored on its shared object, so every copy can
 * compute the same position. A seed, start point, heading, start time, version and optional goal
 * define a Route, and a distance along it gives the pose. Only the writer (the owner, or the
 * server while nobody owns it) runs Tick, which advances the distance count, re-plants the route
 * after 600 m and checks on the goal. Other copies compute Distance by extrapolating the last
 * written count. The built Route is cached in static fields and rebuilt whenever one of its
 * defining values changes.
 */
using System;
using UnityEngine;

namespace Lyngbakr
{
    internal static class Motion
    {
        /// <summary>
        /// Keys for the values that define a route; a seed of zero means no route at all (see
        /// HasRoute).
        /// </summary>
        public const string KeySeed     = "lyng_seed";
        public const string KeyStart    = "lyng_start";
        public const string KeyHeading  = "lyng_heading";
        public const string KeyEpochMs  = "lyng_epoch_ms";
        public const string KeySync     = "lyng_sync";

        /// <summary>
        /// Cache of the last built Route and the values it was built from. The cache is static and
        /// shared by every object, so alternating calls for two objects with different seeds
        /// rebuild the route each time.
        /// </summary>
        static Route    _route;
        static int      _routeSeed;
        static int      _routeVersion;
        static Vector2? _routeGoal;

        // the point he's swimming for, set once when he decides to go
        public const string KeyGoal = "lyng_goal";
        /// <summary>
        /// Counts goals picked so far; it is mixed into the random seed so each pick draws
        /// differently, while the same seed and count always give the same draw.
        /// </summary>
        const string KeyGoalCount = "lyng_goal_n";

        // the nearest he's got to that point, by the ocean's own distance -- through any
        // coast, around any land. he means to arrive; but a goal he can never reach must not be
        // swum after for ever. so: if he stops closing in for a good long swim, he's stuck,
        // and he goes and picks another.
        const string KeyGoalBest  = "lyng_goal_best";
        const string KeyGoalStall = "lyng_goal_stall";
        /// <summary>
        /// For example, with a best of 2000 m, the remaining route must fall below 1850 m to count
        /// as progress and reset the stall.
        /// </summary>
        const float  Progress     = 150f;   // that much nearer counts as getting somewhere
        const float  GiveUpAfter  = 3000f;  // this far swam and no nearer: he's stuck

        static Vector3 _routeStart;

        public const string KeyRouteVersion = "lyng_route_v";
        public const string KeyDistMm       = "lyng_dist_mm";
        public const string KeyDistAtMs     = "lyng_dist_at_ms";
        /// <summary>
        /// In seconds: a copy whose count stops being written freezes after this much guessed
        /// swimming.
        /// </summary>
        const double MaxExtrapolate = 5d;

        /// <summary>
        /// Called after each clock advance with the metres swum on that tick. Routes before version
        /// 7 are left alone. Having no goal, or being within 400 m of it in a straight line, falls
        /// through to picking a new goal.
        /// </summary>
        public static void UpdateGoal(ZDO zdo, double travelled)
        {
            int version = zdo.GetInt(KeyRouteVersion, 1);
            if (!HasRoute(zdo) || version < 7) return;

            Pose(zdo, out Vector3 pos, out Quaternion rot);
            var here = new Vector2(pos.x, pos.z);

            var goal3 = zdo.GetVec3(KeyGoal, Vector3.zero);
            // A zero vector means no goal, so a goal exactly at the world origin would read as
            // none.
            bool hasGoal = goal3 != Vector3.zero;
            string giveUp = null;

            if (hasGoal)
            {
                var there = new Vector2(goal3.x, goal3.z);
                if (// he's still far from the goal as the crow flies
                    (there - here).magnitude > 400f)
                {
                    if (version < 8) return;   // on old routes he just keeps swimming

                    // RouteRemaining gives the length left along the route to the goal; a negative
                    // value is taken to mean it is unreachable.
                    float left = RouteFor(zdo).RouteRemaining(here);
                    if (left < 0f)             // across sea and off a shore -- the way back never
                        giveUp = "it can't be reached by open sea";
                    else if (left < zdo.GetFloat(KeyGoalBest, float.MaxValue) - Progress)
                    {
                        zdo.Set(KeyGoalBest, left);
                        zdo.Set(KeyGoalStall, 0f);
                        return;
                    }
                    else
                    {
                        // Each tick adds at most 100 m and never a negative amount, so one long
                        // gap cannot jump straight past GiveUpAfter; 2950 m stalled plus a 60 m
                        // tick gives 3010, and he gives up.
                        float stalled = zdo.GetFloat(KeyGoalStall, 0f)
                            + (float)Math.Max(0, Math.Min(100, travelled));
                        zdo.Set(KeyGoalStall, stalled);
                        if (stalled < GiveUpAfter) return;
                        giveUp = $"no closer after swimming {stalled:F0} m ({left:F0} m of route left)";
                    }
                }
            }

            int count = zdo.GetInt(KeyGoalCount, 0) + 1;
            var rng   = new System.Random(zdo.GetInt(KeySeed, 1) * 7919 + count * 104729);
            // The give-up log below reports the old goal from goal3, not the new pick.
            bool found = OceanMap.PickGoal(here, rng, out Vector2 goal);
            if (giveUp != null)
                LyngbakrPlugin.Log.LogInfo($"Lyngbakr gives up on ({goal3.x:F0}, {goal3.z:F0}): {giveUp}");

            // A held goal is cleared and the route re-planted from the pose read before clearing,
            // so the route built without a goal starts where he was.
            if (!found)      // nowhere that needs him -- or nowhere left he can reach
            {
                if (hasGoal)
                {
                    zdo.Set(KeyGoal, Vector3.zero);
                    Reanchor(zdo, null, pos, rot);   // he stands where he gave up
                    LyngbakrPlugin.Log.LogWarning(
                        $"Lyngbakr found no reachable destination from ({here.x:F0}, {here.y:F0}); roaming");
                }
                return;
            }

            // The count is stored only on success. A failed pick with no goal held retries next
            // tick with the same seed and count, from his new position.
            zdo.Set(KeyGoalCount, count);
            zdo.Set(KeyGoal, new Vector3(goal.x, 0f, goal.y));

            // fresh goal, fresh journey
            zdo.Set(KeyGoalBest, float.MaxValue);
            zdo.Set(KeyGoalStall, 0f);

            // he sets off for it from wherever he is
            Reanchor(zdo, null, pos, rot);
            LyngbakrPlugin.Log.LogInfo(
                $"Lyngbakr sets off for ({goal.x:F0}, {goal.y:F0}), {(goal - here).magnitude:F0} m away");
        }

        // ---- shared route state ---------------------------------------------------------

        public static bool HasRoute(ZDO zdo) => zdo != null && zdo.GetInt(KeySeed, 0) != 0;

        /// <summary>
        /// Only the first call seeds a route; later calls return early. Heading is a random angle
        /// in degrees, and the start time is network time in milliseconds.
        /// </summary>
        public static void InitRoute(ZDO zdo)
        {
            if (HasRoute(zdo)) return;
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            zdo.Set(KeySeed,    seed);
            zdo.Set(KeyStart,   zdo.GetPosition());
            zdo.Set(KeyHeading, UnityEngine.Random.Range(0f, 360f));
            zdo.Set(KeyEpochMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            zdo.Set(KeyRouteVersion, Route.CurrentVersion);

            LyngbakrPlugin.Log.LogInfo($"Lyngbakr starts roaming from {zdo.GetPosition()} (seed {seed})");
        }

        // re-plant an in-flight route that predates the current rules
        public static void UpgradeRoute(ZDO zdo)
        {
            // Routes already at version 9 are untouched. Older ones are re-planted from their
            // current computed pose with the goal cleared, which also stamps version 9.
            if (!HasRoute(zdo) || zdo.GetInt(KeyRouteVersion, 1) >= Route.CurrentVersion) return;
            Pose(zdo, out Vector3 pos, out Quaternion rot);
            zdo.Set(KeyGoal, Vector3.zero);   // any goal was chosen by the old rules
            Reanchor(zdo, pos, rot,
                "renewed (rules v9: only heads for places he can reach, keeps out of the Ashlands' burning sea)");
        }

        // once he has swum far on the current route, re-plant it from where he is
        public static void ReanchorIfLong(ZDO zdo)
        {
            // Applies from version 3; re-planting at the current pose sets the count back to zero.
            if (HasRoute(zdo) && zdo.GetInt(KeyRouteVersion, 1) >= 3 && Distance(zdo) > 600d)
                Reanchor(zdo, null);
        }

        // re-plant a route: start swimming again from `pos`/`rot` (or where he is now) with a
        // fresh seed, heading and timing
        static void Reanchor(ZDO zdo, Vector3 pos, Quaternion rot, string why)
            => Reanchor(zdo, why, pos, rot);

        /// <summary>
        /// Both pose values must be given, or the pose computed from the current route is used.
        /// That pose is read before the seed changes, so it reflects the old route.
        /// </summary>
        static void Reanchor(ZDO zdo, string why,
            Vector3? atPos = null, Quaternion? atRot = null)
        {
            Vector3 pos; Quaternion rot;
            if (atPos.HasValue && atRot.HasValue) { pos = atPos.Value; rot = atRot.Value; }
            else Pose(zdo, out pos, out rot);
            int seed    = UnityEngine.Random.Range(1, int.MaxValue);
            double now  = ZNet.instance.GetTimeSeconds();
            zdo.Set(KeySeed,    seed);
            zdo.Set(KeyStart,   pos);
            zdo.Set(KeyHeading, rot.eulerAngles.y);
            zdo.Set(KeyEpochMs, (long)(now * 1000.0));
            // Zeroing the count and stamping its time makes Distance take the count branch from
            // zero rather than the epoch clock.
            zdo.Set(KeyDistMm,  0L);
            zdo.Set(KeyDistAtMs, (long)(now * 1000.0));
            zdo.Set(KeyRouteVersion, Route.CurrentVersion);
            if (why != null)
                LyngbakrPlugin.Log.LogInfo($"Lyngbakr's route {why}, from {pos}");
        }

        // metres swum on the current route
        public static double Distance(ZDO zdo)
        {
            // With no network instance, now is 0, so the results clamp to the stored count or to
            // zero.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

            // the owner's count, plus a short stretch of time since it was last written
            long at = zdo.GetLong(KeyDistAtMs, 0);
            if (at != 0)
            {
                // Only the time since the count was written is extrapolated, capped at
                // MaxExtrapolate: a count written 8 s ago at 2 m/s adds 5 × 2 = 10 m, not 16.
                double paused = Math.Min(MaxExtrapolate, Math.Max(0, now - at / 1000.0));
                return zdo.GetLong(KeyDistMm, 0) / 1000.0 + paused * WorldSettings.Speed(zdo);
            }

            // Before any count has been written, the distance is the time since KeyEpochMs times
            // speed, floored at zero.
            double clock = now - zdo.GetLong(KeyEpochMs, 0) / 1000.0;
            return Math.Max(0, clock) * WorldSettings.Speed(zdo);
        }

        // ---- the owner's odometer --------------------------------------------------------
        // The count is just a number. Only the owner ever adds to it (see Tick). Other copies
        // extrapolate from the last written count for at most `MaxExtrapolate` seconds.
        public static double AdvanceClock(ZDO zdo, double? realSeconds)
        {
            // Returns the metres added on this call, never negative. The count is stored in whole
            // millimetres, truncated.
            double old      = zdo.GetLong(KeyDistMm, 0) / 1000.0;
            double now      = ZNet.instance.GetTimeSeconds();
            double swum;

            // With no stamp yet, or no interval, the extrapolated Distance becomes the new count,
            // up to MaxExtrapolate seconds beyond the last write.
            if (zdo.GetLong(KeyDistAtMs, 0) == 0 || realSeconds == null)
            {
                // first pass, or paused: hold the clock's own reckoning
                swum = Distance(zdo);
            }
            else
            {
                // carry on from the count, by the time that has gone by
                swum = zdo.GetLong(KeyDistMm, 0) / 1000.0
                     + Math.Max(0, realSeconds.Value) * WorldSettings.Speed(zdo);
            }

            zdo.Set(KeyDistMm,   (long)(swum * 1000.0));
            zdo.Set(KeyDistAtMs, (long)(now * 1000.0));

            return Math.Max(0, swum - old);
        }

        // ---- current route (cached) -----------------------------------------------------

        public static Route RouteFor(ZDO zdo)
        {
            // The goal is handed to Route only from version 7, but it is still compared for the
            // cache on older versions.
            int seed    = zdo.GetInt(KeySeed, 0);
            var start   = zdo.GetVec3(KeyStart, zdo.GetPosition());
            int version = zdo.GetInt(KeyRouteVersion, 1);
            var goalRaw = zdo.GetVec3(KeyGoal, Vector3.zero);
            Vector2? goal = goalRaw == Vector3.zero
                ? null : new Vector2(goalRaw.x, goalRaw.z);

            if (_route == null || seed != _routeSeed || version != _routeVersion
                || (start - _routeStart).sqrMagnitude > 0.01f
                || goal != _routeGoal)
            {
                if (version >= 7) OceanMap.Ensure();   // read the ocean's own chart for the goal
                // Sea level is the water level plus the prefab's float offset, or the start height
                // when no zone system exists.
                float seaLevel = ZoneSystem.instance != null
                    ? ZoneSystem.instance.m_waterLevel + LyngbakrPrefab.FloatOffset
                    : start.y;
                _route        = new Route(seed, start, zdo.GetFloat(KeyHeading, 0f), seaLevel,
                                          version, version >= 7 ? goal : null);
                _routeSeed    = seed;
                _routeVersion = version;
                _routeStart   = start;
                _routeGoal    = goal;
            }
            return _route;
        }

        /// <summary>
        /// With no route, the object's stored transform; otherwise the route evaluated at the
        /// current distance, so copies with the same values and clock agree.
        /// </summary>
        public static void Pose(ZDO zdo, out Vector3 pos, out Quaternion rot)
        {
            if (!HasRoute(zdo))
            {
                pos = zdo.GetPosition();
                rot = zdo.GetRotation();
                return;
            }

            var       route = RouteFor(zdo);
            double dist  = Distance(zdo);

            pos = route.PosAt(dist);
            rot = route.RotAt(dist);
        }

        // ---- the owner's tick -----------------------------------------------------------

        // only the owner writes his route -- or the server, while nobody owns him
        public static bool MayWrite(ZDO zdo, Vector3? where = null)
            => zdo != null && (zdo.IsOwner()
                || (!zdo.HasOwner() && ZNet.instance != null && ZNet.instance.IsServer()));

        /// <summary>
        /// lastClock holds the Time.time of the previous tick, or -1 for none. A copy that may not
        /// write resets it, so after gaining write rights its first tick takes the no-interval
        /// branch of AdvanceClock.
        /// </summary>
        public static void Tick(ZDO zdo, ref float lastClock)
        {
            // a copy of him: show him where he is, write nothing
            if (!MayWrite(zdo) || !HasRoute(zdo))
            {
                lastClock = -1f;
                return;
            }

            float now = Time.time;
            // The interval is capped at 10 s: a tick arriving 25 s after the last one counts as 10
            // s of swimming.
            double travelled = AdvanceClock(zdo, lastClock < 0f ? null
                : Mathf.Min(10f, now - lastClock));
            lastClock = now;

            // once he's swum far on this route, re-plant it from where he stands
            ReanchorIfLong(zdo);

            // then check on his goal: not reached, he keeps closing in; reached or stuck,
            // he picks a new one
            UpdateGoal(zdo, travelled);
        }
    }
}
