/*
 * Lays out a ship's route over the world's sea from seed, start, heading, version and an optional
 * goal. Repeat calls with the same inputs lay out the same points. Points and their cumulative
 * distances are kept in parallel lists that only grow. PosAt and RotAt ask for a distance and the
 * route is extended on demand: Grow adds long legs below version 3, and SteerGrow adds SteerStep
 * points from version 3. Headings are chosen by scoring open water using the world generator's
 * terrain height. With a goal, from version 7, the scoring also pulls toward waypoints on a path
 * taken from OceanMap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lyngbakr
{
    /// <summary>
    /// A procedural sailing route, deterministic from (seed, start, heading). Before version 3 the route
    /// is built from legs of 250-650m, each the first random candidate whose whole length stays in deep
    /// water clear of land. From version 3 it is laid out in 20m steering points, each heading scored for
    /// open water ahead and turned only a little from the last. Points are generated lazily and cached.
    /// </summary>
    internal class Route
    {
        /// <summary>
        /// Every branch below tests the stored _version, so a route keeps the behaviour of the
        /// version it was created with.
        /// </summary>
        public const int CurrentVersion = 9;

        public const float LegMin = 250f;
        public const float LegMax = 650f;
        public const float SteerStep = 20f;
        private const float MaxTurnDeg = 3f;      // the most a steering point turns in deep water
        private const float PivotOver = 45f;      // wanted turn beyond which a pivot step is taken
        private const float PivotTurnDeg = 6f;    // heading change of a pivot step
        private const float SampleStep = 20f;
        private const int Fan = 9;
        private const float MinDepth = 10f;
        private const float MaxRadius = 9900f;    // the edge of the world is ~10 km
        private const float GoalPull = 8f;
        private const float GoalPullV8 = 20f;
        private readonly int _seed;
        private readonly int _version;
        private readonly float _y;

        private readonly List<Vector3> _pts = new List<Vector3>();
        /// <summary>
        /// _cum[i] is the distance along the route to _pts[i]. It starts at 0 and never decreases,
        /// which PosAt's binary search relies on.
        /// </summary>
        private readonly List<double> _cum = new List<double>();
        private float _heading; // end heading of the route so far, radians

        public Route(int seed, Vector3 start, float headingDeg, float y, int version)
        {
            _seed = seed;
            _version = version;
            _y = y;
            _heading = headingDeg * Mathf.Deg2Rad;
            _pts.Add(new Vector3(start.x, y, start.z));
            _cum.Add(0d);
        }

        /// <summary>Total planned length so far; grows as the route is consumed.</summary>
        public double Length => _cum[_cum.Count - 1];
        public int Legs => _pts.Count - 1; // legs planned so far

        public Vector3 PosAt(double dist)
        {
            if (_version >= 3) return SteerPos(dist);
            if (dist <= 0) return _pts[0];
            while (dist > Length) Grow();
            // Legs are added until the route reaches dist, so asking far ahead builds every leg in
            // between. Example: with _cum [0, 400, 900] and dist 600, the search misses, ~i is 2,
            // a is 1 and t is (600-400)/500 = 0.4 along the second leg.
            int i = _cum.BinarySearch(dist);
            if (i >= 0) return _pts[i];
            i = ~i; // insertion point: _cum[i-1] < dist < _cum[i]
            int a = i - 1;
            double t = (dist - _cum[a]) / (_cum[i] - _cum[a]);
            return Vector3.Lerp(_pts[a], _pts[i], (float)t);
        }

        public Quaternion RotAt(double dist)
        {
            if (_version >= 3) return SteerRot(dist);
            // The heading is the direction between points 40m behind and 40m ahead, which smooths
            // the corner at a leg joint. Near dist 0 the back point is the start itself.
            Vector3 d = PosAt(dist + 40d) - PosAt(Math.Max(0d, dist - 40d));
            d.y = 0;
            return d.sqrMagnitude < 0.0001f ? Quaternion.identity : Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        private void Grow()
        {
            int n = _pts.Count;
            // The generator is seeded from the route seed and the point count, so the leg after a
            // given point comes out the same however late or often it is built.
            System.Random rng = new System.Random(_seed * 73856093 ^ n * 19349663);
            Vector3 last = _pts[n - 1];
            for (int attempt = 0; attempt < 60; attempt++)
            {
                // Mostly forward: early turns stay small; later attempts allow wider turns.
                float maxTurn = attempt < 40 ? Mathf.Lerp(35f, 150f, attempt / 40f) : 180f;
                // Example of the widening limit: 35 degrees either side at attempt 0, 92.5 at
                // attempt 20, and any direction from attempt 40 on.
                float turn = ((float)rng.NextDouble() * 2f - 1f) * maxTurn * Mathf.Deg2Rad;
                float leg = Mathf.Lerp(LegMin, LegMax, (float)rng.NextDouble());
                float h = _heading + turn;
                Vector3 c = last + new Vector3(Mathf.Sin(h), 0, Mathf.Cos(h)) * leg;
                if (new Vector2(c.x, c.z).magnitude > MaxRadius) continue;
                if (!DeepAllTheWay(last, c, _version)) continue;
                Add(c, h);
                return;
            }
            // No candidate passed: go back to the previous point and turn around.
            Add(n >= 2 ? _pts[n - 2] : last + new Vector3(MinDepth, 0, 0), _heading + Mathf.PI);
        }

        private void Add(Vector3 p, float heading)
        {
            p.y = _y;
            // The distance is measured to the current end before the point is appended, which
            // keeps _cum aligned with _pts.
            _cum.Add(Length + Vector3.Distance(_pts[_pts.Count - 1], p));
            _pts.Add(p);
            _heading = heading;
        }

        // Destination-aware route (v7 and up): the steering scores headings toward a waypoint on an
        // ocean path from the start to the goal, on top of the usual scoring for open water.
        private readonly Vector2? _goal;
        /// <summary>
        /// Built on first use, from the route start to the goal, and shared by NextWaypoint and
        /// RouteRemaining. An empty list means no path was found, and it turns both off.
        /// </summary>
        private List<Vector2> _path;
        /// <summary>
        /// NextWaypoint only ever moves this forward, so the ship isn't matched to an earlier
        /// stretch of a path that doubles back.
        /// </summary>
        private int _pathIndex;
        // Within this distance of the goal (v8 and up; 300m before) no waypoint is given and the
        // ordinary scoring carries on alone.
        public const float ArriveDist = 400f;

        public Route(int seed, Vector3 start, float headingDeg, float y, int version, Vector2? goal)
            : this(seed, start, headingDeg, y, version)
        {
            _goal = goal;
        }

        /// <summary>The next waypoint for a point being grown: a few points ahead of the ship along the
        /// ocean path. False with no goal, once close to it, or when no path could be worked out.</summary>
        private bool NextWaypoint(Vector3 from, out Vector2 wp)
        {
            wp = default(Vector2);
            if (!_goal.HasValue) return false;
            Vector2 here = new Vector2(from.x, from.z);
            if (_path == null)
            {
                _path = OceanMap.Path(new Vector2(_pts[0].x, _pts[0].z), _goal.Value, _version >= 8);
                _pathIndex = 0;
            }
            if (_path.Count == 0) return false;
            if ((here - _goal.Value).magnitude < (_version >= 8 ? ArriveDist : 300f)) return false;
            // The nearest path point among the next twelve from the one found last time.
            float best = float.MaxValue;
            int at = _pathIndex;
            // Example: with the last index at 10, the scan covers points 10 to 21. If point 14 is
            // nearest, the waypoint is point 17, or the final point when fewer remain.
            for (int i = _pathIndex; i < Math.Min(_path.Count, _pathIndex + 12); i++)
            {
                float d = (_path[i] - here).sqrMagnitude;
                if (d < best) { best = d; at = i; }
            }
            _pathIndex = at;
            // Three path points ahead of the nearest one, clamped to the end of the path.
            wp = _path[Math.Min(_path.Count - 1, at + 3)];
            return true;
        }

        /// <summary>Metres left along the ocean path from the nearest path point to the goal;
        /// negative with no destination or a path that could not be worked out.</summary>
        public float RouteRemaining(Vector2 here)
        {
            if (!_goal.HasValue) return -1f;
            if (_path == null) { _path = OceanMap.Path(new Vector2(_pts[0].x, _pts[0].z), _goal.Value, _version >= 8); _pathIndex = 0; }
            if (_path.Count == 0) return -1f;
            int at = 0; float best = float.MaxValue;
            for (int i = 0; i < _path.Count; i++)
            {
                float d = (_path[i] - here).sqrMagnitude;
                if (d < best) { best = d; at = i; }
            }
            float rest = Mathf.Sqrt(best);
            // Example: the nearest point is 30m away and is followed by segments of 100m and 120m,
            // giving 250m.
            for (int i = at; i < _path.Count - 1; i++) rest += (_path[i + 1] - _path[i]).magnitude;
            return rest;
        }

        // Version 3 and up: the route is laid out in SteerStep points, the heading turning gradually
        // between them; the heading of each point is kept here in degrees.
        private readonly List<float> _hdg = new List<float>();

        /// <summary>Position on the steered route: the exact position between whole SteerStep points.</summary>
        private Vector3 SteerPos(double dist)
        {
            if (dist <= 0) return _pts[0];
            // Every point counts as SteerStep of distance, pivot points included. So dist 50 falls
            // in step 2, points 2 and 3 must exist, and t is 0.5.
            int i = (int)(dist / SteerStep);
            while (_pts.Count < i + 2) SteerGrow();
            float t = (float)(dist / SteerStep - i);
            return Vector3.Lerp(_pts[i], _pts[i + 1], t);
        }

        private Quaternion SteerRot(double dist)
        {
            // _hdg is seeded here too, so a rotation asked for before any point is grown still
            // lines up with _pts[0].
            if (_hdg.Count == 0) _hdg.Add(_heading * Mathf.Rad2Deg);
            int i = Math.Max(0, (int)(dist / SteerStep));
            while (_pts.Count < i + 2) SteerGrow();
            float t = Mathf.Clamp01((float)(dist / SteerStep - i));
            // LerpAngle takes the short way round, so going from 350 to 10 degrees passes through
            // 0, not 180.
            return Quaternion.Euler(0, Mathf.LerpAngle(_hdg[i], _hdg[i + 1], t), 0);
        }

        /// <summary>One SteerStep point on from the route so far: the most open heading, turned at most
        /// maxTurn from the last one, with a slow meander.</summary>
        private void SteerGrow()
        {
            // _hdg[i] is the heading at _pts[i]. From here on the two lists and _cum each gain one
            // entry per step.
            if (_hdg.Count == 0) _hdg.Add(_heading * Mathf.Rad2Deg);
            int n = _pts.Count;
            Vector3 p = _pts[n - 1];
            float h = _hdg[n - 1];
            float prev = n >= 2 ? Mathf.DeltaAngle(_hdg[n - 2], h) : 0;
            // A slow bias of roughly plus or minus 30 degrees per seed: Perlin noise sampled along
            // the point count, offset by the seed, minus 0.5, times 60.
            float drift = (Mathf.PerlinNoise(n * 0.013f, (_seed % 10007) * 0.01f) - 0.5f) * 60f;
            // In very shallow water (v4 and up) she may turn twice as far per point.
            float maxTurn = _version >= 4 && Depth(p) < 2f ? 6f : MaxTurnDeg;
            float best, hd;
            if (_version >= 4)
            {
                float bestScore = float.MinValue; float bestH = h;
                if (_version >= 6)
                {
                    // The whole compass is scored in 15 degree steps, with a small cost for turning and
                    // for leaving the meander; from v7 a pull toward the next waypoint is added.
                    float wantH = float.NaN;
                    // Atan2 of x over z follows the same convention as movement below, where 0
                    // degrees is +z and 90 is +x.
                    if (_version >= 7 && NextWaypoint(p, out Vector2 wp)) wantH = Mathf.Atan2(wp.x - p.x, wp.y - p.z) * Mathf.Rad2Deg;
                    for (int k = 0; k < 24; k++)
                    {
                        // Candidates are absolute compass headings of 0, 15 and so on up to 345.
                        // bestH adds the signed turn to h, so the stored heading stays continuous
                        // instead of wrapping.
                        float cand = k * (360f / 24f);
                        float turn = Mathf.DeltaAngle(h, cand);
                        float score = Openness(p, cand, 12, 50f, _version >= 9) - Mathf.Abs(turn) * 0.004f
                                      - Mathf.Abs(Mathf.DeltaAngle(h + drift, cand)) * 0.002f;
                        // Openness over 12 samples and five lanes lies between about -28 and 28.
                        // The goal term, from +20 straight at the waypoint to -20 directly away on
                        // v8, can therefore outweigh a moderately more open heading. Turning costs
                        // are small by comparison: a 180 degree turn costs 0.72.
                        if (!float.IsNaN(wantH)) score += (_version >= 8 ? GoalPullV8 : GoalPull) * Mathf.Cos(Mathf.DeltaAngle(cand, wantH) * Mathf.Deg2Rad);
                        if (score > bestScore) { bestScore = score; bestH = h + turn; }
                    }
                }
                else
                {
                    // 21 offsets from -150 to +150 degrees, 15 apart. Turning the same way as the
                    // previous step earns a 0.05 bonus.
                    for (float d = -150f; d <= 150.1f; d += 15f)
                    {
                        float score = Openness(p, h + d, 12, 50f, _version >= 9) - Mathf.Abs(d) * 0.004f
                                      - Mathf.Abs(d - drift) * 0.002f
                                      + (Mathf.Sign(d) == Mathf.Sign(prev) && d != 0 ? 0.05f : 0);
                        if (score > bestScore) { bestScore = score; bestH = h + d; }
                    }
                }
                float want = Mathf.DeltaAngle(h, bestH);
                // Example: if the wish stays at 90 degrees, eight 6 degree pivots bring it down to
                // 42, below PivotOver, and normal steering resumes.
                if (_version >= 5 && Mathf.Abs(want) > PivotOver)
                {
                    // A sharp wanted turn: pivot in place, turning the heading without moving on.
                    float pivot = h + Mathf.Sign(want) * PivotTurnDeg;
                    _pts.Add(p);
                    _hdg.Add(pivot);
                    // The pivot still adds SteerStep of distance. Over that stretch SteerPos stays
                    // on one spot while SteerRot turns.
                    _cum.Add(_cum[_cum.Count - 1] + SteerStep);
                    return;
                }
                // The scored heading is only a target: each point turns toward it by at most
                // maxTurn, which is 3 degrees, or 6 in water under 2m.
                best = h + Mathf.Clamp(want, -maxTurn, maxTurn);
            }
            else
            {
                // Version 3: a fan of headings within maxTurn either side of the current one.
                float bestV = float.MinValue;
                best = h;
                for (int k = 0; k < Fan; k++)
                {
                    // In version 3 maxTurn is 3, so the fan runs from -3 to +3 degrees in steps of
                    // 0.75.
                    float t = Mathf.Lerp(-maxTurn, maxTurn, k / (Fan - 1f));
                    float cand = h + t;
                    float v = Openness(p, cand, 9, 40f, _version >= 9) - Mathf.Abs(t - drift / 10f) * 0.05f
                              + (Mathf.Sign(t) == Mathf.Sign(prev) ? 0.02f : 0);
                    if (v > bestV) { bestV = v; best = cand; }
                }
            }
            hd = best * Mathf.Deg2Rad;
            // Sin for x and cos for z put 0 degrees along +z, which matches the y rotation
            // SteerRot builds with Quaternion.Euler.
            Vector3 c = p + new Vector3(Mathf.Sin(hd), 0, Mathf.Cos(hd)) * SteerStep;
            c.y = _y;
            _pts.Add(c);
            _hdg.Add(best);
            _cum.Add(_cum[_cum.Count - 1] + SteerStep);
        }

        /// <summary>Water depth here from the world generator's height; 100 with no world.</summary>
        private static float Depth(Vector3 p)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return 100f;
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Positive means water depth and negative means land above the water level. Example:
            // terrain at 18 with water at 30 gives 12.
            return level - wg.GetHeight(p.x, p.z);
        }

        /// <summary>How open the water is ahead of 'from' on this heading: depth at 'samples' points
        /// 'spacing' apart, in five lanes 85m apart, each clamped to ±20m and weighted by one over the
        /// square root of its index. Beyond the world's edge, or near the Ashlands when asked, counts
        /// as land.</summary>
        private static float Openness(Vector3 from, float headingDeg, int samples, float spacing, bool avoidAsh = false)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return 0f;
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float hd = headingDeg * Mathf.Deg2Rad;
            Vector3 f = new Vector3(Mathf.Sin(hd), 0, Mathf.Cos(hd));
            // s is perpendicular to f on the ground plane; the lanes sit 170m and 85m to either
            // side of the track and on it.
            Vector3 s = new Vector3(f.z, 0, -f.x); // port
            const float relief = 20f;
            float score = 0;
            for (int i = 1; i <= samples; i++)
            {
                float dist = i * spacing;
                float w = 1f / Mathf.Sqrt(i); // the near stretch weighted most
                for (int l = -2; l <= 2; l++)
                {
                    Vector3 c = from + f * dist + s * (l * 85f);
                    float dep = new Vector2(c.x, c.z).magnitude > MaxRadius
                                || (avoidAsh && OceanMap.NearAshlands(c.x, c.z, 150f))
                        ? -relief : level - wg.GetHeight(c.x, c.z);
                    // Each sample adds its depth over 20, times w. A 5m depth adds 0.25 w, while
                    // 20m or more of water, or land 20m up, caps at plus or minus w, so extra
                    // depth past 20m earns nothing.
                    score += Mathf.Clamp(dep, -relief, relief) / relief * w;
                }
            }
            return score;
        }

        /// <summary>Water deep enough at every SteerStep along the segment from 'a' to 'b', and at every
        /// third sample also clear of land abeam on both sides.</summary>
        private static bool DeepAllTheWay(Vector3 a, Vector3 b, int version)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // With no world generator every segment passes, so Grow takes its first candidate
            // within MaxRadius.
            if (wg == null) return true;
            const float sideDepth = 8f;
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float len = Vector3.Distance(a, b);
            // Example: a 650m leg gives 33 samples about 19.7m apart, and the side checks run at
            // samples 3, 6 and so on up to 33.
            int steps = Mathf.CeilToInt(len / SteerStep);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
                // On the line: at least 15m of water from version 2, 10m before.
                if (wg.GetHeight(p) > level - (version >= 2 ? MinDepth + 5f : MinDepth)) return false;
                // Abeam, at every third point: half and full distance out on each side.
                if (i % 3 == 0)
                {
                    // From version 2 the side checks sit 85m and 170m out and need 8m of water;
                    // below version 2 they sit 30m and 60m out and need 4m.
                    float abeam = version >= 2 ? 170f : 60f;
                    float band = version >= 2 ? sideDepth : 4f;
                    Vector3 port = Vector3.Cross((b - a).normalized, Vector3.up);
                    for (float m = 0.5f; m <= 1.01f; m += 0.5f)
                    {
                        if (wg.GetHeight(p + port * abeam * m) > level - band) return false;
                        if (wg.GetHeight(p - port * abeam * m) > level - band) return false;
                    }
                }
            }
            return true;
        }
    }
}
