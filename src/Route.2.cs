using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lyngbakr
{
    internal class Route
    {
        public const int CurrentVersion = 8;
        public const float SteerStep = 20f;   // v3: distance between steering steps
        private const float MaxTurnDeg = 3f;  // v4
        private const float PivotOver = 45f;  // v5
        private const float PivotTurnDeg = 6f;
        private readonly Vector2? _goal;          // v7
        private List<Vector2> _path;
        private int _pathIndex;
        private const int Fan = 9;
        private const float GoalPull = 8f;     // v7: bonus toward the map route
        private const float GoalPullV8 = 20f;  // v8: route course outbids the fan
        public const float ArriveDist = 400f;
        public const float LegMin = 250f;
        public const float LegMax = 650f;
        private const float SampleStep = 20f;
        private const float MinDepth = 10f;


        private const float MaxRadius = 9900f;

        private float _heading;
        private readonly float _y;
        private readonly int _seed;
        private readonly int _version;
        private readonly List<Vector3> _pts = new List<Vector3>();
        private readonly List<double> _cum = new List<double>();
        private readonly List<float> _hdg = new List<float>();

        public Route(int seed, Vector3 start, float headingDeg, float y,
                     int version)
        {
            _seed = seed;
            _version = version;
            _y = y;
            _heading = headingDeg * Mathf.Deg2Rad;
            _pts.Add(new Vector3(start.x, y, start.z));
            _cum.Add(0);
        }

        public double Length => _cum[_cum.Count - 1];
        public int Legs => _pts.Count - 1;

        public Vector3 PosAt(double dist)
        {
            if (_version >= 3) return SteerPos(dist);
            if (dist <= 0) return _pts[0];
            while (Length < dist) Grow();
            int i = _cum.BinarySearch(dist);
            if (i >= 0) return _pts[i];
            i = ~i;
            int j = i - 1;
            double f = (dist - _cum[j]) / (_cum[i] - _cum[j]);
            return Vector3.Lerp(_pts[j], _pts[i], (float)f);
        }

        /// <summary>Along-track direction, taken over forty metres of run
        /// behind and ahead so the legs' corners are smoothed out.</summary>
        public Quaternion RotAt(double dist)
        {
            if (_version >= 3) return SteerRot(dist);
            Vector3 d = PosAt(dist + 40) - PosAt(Math.Max(0, dist - 40));
            d.y = 0;
            return d.sqrMagnitude < 0.0001f
                ? Quaternion.identity
                : Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        private void Grow()
        {
            int i = _pts.Count;
            var rng = new System.Random(_seed * 73856093 ^ i * 19349663);
            Vector3 cur = _pts[i - 1];
            for (int t = 0; t < 60; t++)
            {
                float cone = t < 40 ? Mathf.Lerp(35f, 150f, t / 40f) : 180f;
                float turn = ((float)rng.NextDouble() * 2f - 1f) * cone * Mathf.Deg2Rad;
                float leg = Mathf.Lerp(LegMin, LegMax, (float)rng.NextDouble());
                float h = _heading + turn;
                Vector3 next = cur + new Vector3(Mathf.Sin(h), 0, Mathf.Cos(h)) * leg;
                if (new Vector2(next.x, next.z).magnitude > MaxRadius)
                    continue; // never leave the loaded world
                if (DeepAllTheWay(cur, next, _version)) { Add(next, h); return; }
            }
            Add(i >= 2 ? _pts[i - 2] : cur + new Vector3(MinDepth, 0, 0),
                _heading + Mathf.PI);   // boxed in: backtrack
        }

        private void Add(Vector3 p, float heading)
        {
            p.y = _y;                 // never trust the grid for altitude
            _cum.Add(Length + Vector3.Distance(_pts[_pts.Count - 1], p));
            _pts.Add(p);
            _heading = heading;
        }

        // ---------- v3: steering ---------------------------------------

        public Route(int seed, Vector3 start, float headingDeg, float y,
                     int version, Vector2? goal)
            : this(seed, start, headingDeg, y, version)
        {
            _goal = goal;
        }



        /// <summary>v7: the next waypoint on the map's route toward the
        /// goal. Returns false when there is no goal, no route, or the
        /// goal is already close; the steering fan then steers alone.</summary>
        private bool NextWaypoint(Vector3 from, out Vector2 wp)
        {
            wp = default;
            if (_goal == null) return false;
            var a = new Vector2(from.x, from.z);
            if (_path == null)
            {
                _path = OceanMap.Path(new Vector2(_pts[0].x, _pts[0].z),
                                      _goal.Value, _version >= 8);
                _pathIndex = 0;
            }
            if (_path.Count == 0) return false;
            if ((a - _goal.Value).magnitude < (_version >= 8 ? ArriveDist : 300f))
                return false;
            // _pathIndex only ever advances: find the nearest of the next
            // twelve waypoints and aim three beyond it.
            float best = float.MaxValue; int bi = _pathIndex;
            for (int i = _pathIndex;
                 i < Math.Min(_path.Count, _pathIndex + 12); i++)
            {
                float d = (_path[i] - a).sqrMagnitude;
                if (d < best) { best = d; bi = i; }
            }
            _pathIndex = bi;
            wp = _path[Math.Min(_path.Count - 1, bi + 3)];
            return true;
        }

        /// <summary>Sea distance remaining to the map point along
        /// OceanMap.Path, or -1 when there is no goal or no route.</summary>
        public float RouteRemaining(Vector2 here)          // m of sea left
        {
            if (_goal == null) return -1f;
            if (_path == null)
            {
                _path = OceanMap.Path(new Vector2(_pts[0].x, _pts[0].z),
                                      _goal.Value, _version >= 8);
                _pathIndex = 0;
            }
            if (_path.Count == 0) return -1f;
            int nearest = 0; float best = float.MaxValue;
            for (int i = 0; i < _path.Count; i++)
            {
                float d = (_path[i] - here).sqrMagnitude;
                if (d < best) { best = d; nearest = i; }
            }
            float total = Mathf.Sqrt(best);
            for (int i = nearest; i < _path.Count - 1; i++)
                total += (_path[i + 1] - _path[i]).magnitude;
            return total;
        }



        private Vector3 SteerPos(double dist)
        {
            if (dist <= 0) return _pts[0];
            int i = (int)(dist / SteerStep);
            while (_pts.Count < i + 2) SteerGrow();
            float f = (float)(dist / SteerStep - i);
            return Vector3.Lerp(_pts[i], _pts[i + 1], f);
        }

        /// <summary>The along-track heading, interpolated between this
        /// step's heading and the next.</summary>
        private Quaternion SteerRot(double dist)
        {
            if (_hdg.Count == 0) _hdg.Add(_heading * Mathf.Rad2Deg);
            int i = Math.Max(0, (int)(dist / SteerStep));
            while (_pts.Count < i + 2) SteerGrow();
            float f = Mathf.Clamp01((float)(dist / SteerStep - i));
            return Quaternion.Euler(0, Mathf.LerpAngle(_hdg[i], _hdg[i + 1], f), 0);
        }

        /// <summary>Adds one step: scores candidate headings by how open
        /// the sea ahead is, nudged by a gentle perlin wander, and turns
        /// toward the best one. The walk is fixed per seed and version.</summary>
        private void SteerGrow()
        {
            if (_hdg.Count == 0) _hdg.Add(_heading * Mathf.Rad2Deg); // birth tack
            int i = _pts.Count;
            Vector3 cur = _pts[i - 1];
            float curHdg = _hdg[i - 1];
            float last = i >= 2 ? Mathf.DeltaAngle(_hdg[i - 2], curHdg) : 0;
            float wander = (Mathf.PerlinNoise(i * 0.013f, _seed % 10007 * 0.01f)
                            - 0.5f) * 60f;
            // v4: a gradual turn, allowed to be quicker in shallow water.
            float maxTurn = _version >= 4 && Depth(cur) < 2f ? 6f : MaxTurnDeg;
            float bestH, h;
            Vector3 next;
            if (_version >= 4)
            {
                float best = float.MinValue;
                float want = curHdg;
                if (_version >= 6)
                {
                    // v6: score a 15° compass over the full circle by
                    // openness (12 samples 50 m apart). v7 adds a pull
                    // toward the map route's next waypoint; v8 pulls harder.
                    Vector2 wpt;
                    float offBearing = float.NaN;
                    if (_version >= 7 && NextWaypoint(cur, out wpt))
                        offBearing = Mathf.Atan2(wpt.x - cur.x,
                                                 wpt.y - cur.z) * Mathf.Rad2Deg;
                    for (int t = 0; t < 24; t++)
                    {
                        float trial = t * 15f;
                        float off = Mathf.DeltaAngle(curHdg, trial);
                        float s = Openness(cur, trial, 12, 50f)
                            - Mathf.Abs(off) * 0.004f
                            - Mathf.Abs(Mathf.DeltaAngle(curHdg + wander,
                                                         trial)) * 0.002f;
                        if (!float.IsNaN(offBearing))
                            s += (_version >= 8 ? GoalPullV8 : GoalPull)
                                * Mathf.Cos(Mathf.DeltaAngle(
                                    trial, offBearing) * Mathf.Deg2Rad);
                        if (s > best) { best = s; want = curHdg + off; }
                    }
                }
                else
                {
                for (float off = -150f; off <= 150.1f; off += 15f)
                {
                    float trial = curHdg + off;
                    float s = Openness(cur, trial, 12, 50f)
                        - Mathf.Abs(off) * 0.004f
                        - Mathf.Abs(off - wander) * 0.002f
                        + (Mathf.Sign(off) == Mathf.Sign(last) && off != 0
                            ? 0.05f : 0f);
                    if (s > best) { best = s; want = trial; }
                }
                }
                float turn = Mathf.DeltaAngle(curHdg, want);
                if (_version >= 5 && Mathf.Abs(turn) > PivotOver)
                {
                    // v5: a sharp turn is made on the spot, a few degrees
                    // per step, without moving forward.
                    bestH = curHdg + Mathf.Sign(turn) * PivotTurnDeg;
                    _pts.Add(cur); _hdg.Add(bestH);
                    _cum.Add(_cum[_cum.Count - 1] + SteerStep);
                    return;
                }
                bestH = curHdg + Mathf.Clamp(turn, -maxTurn, maxTurn);
            }
            else
            {
            float best = float.MinValue;
            bestH = curHdg;
            for (int t = 0; t < Fan; t++)
            {
                float off = Mathf.Lerp(-MaxTurnDeg, MaxTurnDeg, t / (Fan - 1f));
                float trial = curHdg + off;
                float s = Openness(cur, trial, 9, 40f)
                        - Mathf.Abs(off - wander / 10f) * 0.05f
                        + (Mathf.Sign(off) == Mathf.Sign(last) ? 0.02f : 0f);
                if (s > best) { best = s; bestH = trial; }
            }
            }
            h = bestH * Mathf.Deg2Rad;
            next = cur + new Vector3(Mathf.Sin(h), 0, Mathf.Cos(h)) * SteerStep;
            next.y = _y;
            _pts.Add(next);
            _hdg.Add(bestH);
            _cum.Add(_cum[_cum.Count - 1] + SteerStep);
        }

        private static float Depth(Vector3 p)
        {
            var gen = WorldGenerator.instance;
            if (gen == null) return 100;
            float lvl = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f;
            return lvl - gen.GetHeight(p.x, p.z);
        }

        /// <summary>Openness toward a heading: depth samples along it and
        /// on four parallel lines beside it, each clamped to ±20 m and
        /// weighted 1/√n by how far ahead it lies.</summary>
        private static float Openness(Vector3 from, float headingDeg,
                                      int samples, float spacing)
        {
            var gen = WorldGenerator.instance;
            if (gen == null) return 0;
            float lvl = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f;
            float h = headingDeg * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(h), 0, Mathf.Cos(h));
            Vector3 side = new Vector3(dir.z, 0, -dir.x);
            float score = 0f;
            for (int i = 1; i <= samples; i++)
            {
                float d = i * spacing;
                float w = 1f / Mathf.Sqrt(i);
                for (int lat = -2; lat <= 2; lat++)
                {
                    Vector3 p = from + dir * d + side * (lat * 85f);
                    float depth = new Vector2(p.x, p.z).magnitude > MaxRadius
                        ? -20f : lvl - gen.GetHeight(p.x, p.z);
                    score += Mathf.Clamp(depth, -20f, 20f) / 20f * w;
                }
            }
            return score;
        }

        /// <summary>The corridor is clear only if every 20 m step is deep
        /// enough (10 m, 15 m from v2) and, every third step, the water
        /// abeam is deep too. Permissive by default - a generator failure
        /// must never hang the route.</summary>
        private static bool DeepAllTheWay(Vector3 a, Vector3 b, int version)
        {
            var gen = WorldGenerator.instance;
            if (gen == null) return true;
            float lvl = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f;
            int steps = Mathf.CeilToInt(Vector3.Distance(a, b) / SampleStep);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
                if (gen.GetHeight(p) > lvl - (version >= 2 ? 15f : MinDepth))
                    return false;
                if (i % 3 != 0) continue;
                // Probe abeam on both sides at half and full width.
                float abeam = version >= 2 ? 170f : 60f;
                float min = version >= 2 ? 8f : 4f;
                Vector3 dir = Vector3.Cross((b - a).normalized, Vector3.up);
                for (float off = 0.5f; off <= 1.01f; off += 0.5f)
                    if (gen.GetHeight(p + dir * abeam * off) > lvl - min
                        || gen.GetHeight(p - dir * abeam * off) > lvl - min)
                        return false;
            }
            return true;
        }
    }
}
