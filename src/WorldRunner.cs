/*
 * Keeps Lyngbakr alive in the world and mirrors his position onto the local map. On a server, once
 * rooms load, EnsureSpawned adopts one Lyngbakr ZDO, destroying extra copies, or spawns a new one
 * in deep ocean, then hands it to ServerSync. ServerSync rescans for attached pieces and moored
 * boats every 30 s, and every 2 s it advances his clock, hands out piece ownership and snaps
 * drifted ZDOs back to his pose. On every machine, Update runs TrackForLocalPlayer about once a
 * second to find his ZDO, detect discovery and move the map pin. Console commands registered once
 * on terminal init read the same cached ZDO and static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    /// <summary>
    /// Makes sure Lyngbakr exists, keeps him and everything on him in step on the server,
    /// and shows him on the local player's map once found.
    /// </summary>
    internal class WorldRunner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it is null until the component exists; the static helpers and console
        /// commands reach the shared state (the cached ZDO, scan timer) through it.
        /// </summary>
        internal static WorldRunner Instance;

        // "_<worlduid>" is appended to this: player custom data is saved in the character file,
        // so a flag set on one world would otherwise show on every world the character visits.
        private const string DiscoveredKey = "lyngbakr_discovered";
        /// <summary>
        /// The ZNet the spawn check last ran for. It is compared by reference, so each new session,
        /// with its own ZNet, runs EnsureSpawned exactly once.
        /// </summary>
        private ZNet _spawnCheckedFor;
        /// <summary>
        /// Countdown to the next map-tracking pass; Update resets it to 1 s, so TrackForLocalPlayer
        /// runs about once a second rather than every frame.
        /// </summary>
        private float _tick;

        /// <summary>
        /// Lyngbakr's ZDO as cached on this machine. It is filled by ContinueSearch or LyngbakrZdo
        /// and dropped when the manager no longer knows its UID or networking goes away.
        /// </summary>
        private ZDO _zdo;
        /// <summary>
        /// Resume point for GetAllZDOsWithPrefabIterative, so one search can span many ticks.
        /// </summary>
        private int _searchIndex;
        /// <summary>
        /// True while a search is under way; the list and index are reset only when a new search
        /// starts, not on every tick.
        /// </summary>
        private bool _searching;
        private readonly List<ZDO> _search = new List<ZDO>();
        private Minimap.PinData _pin;
        /// <summary>
        /// Incremented once per sync pass and written as "lyng_sync", so a correction always
        /// changes the ZDO's data even when the position written matches the old one.
        /// </summary>
        private int _syncCounter;
        /// <summary>
        /// Time.time at which ServerSync rescans for pieces and boats; RequestScan sets it to 0 to
        /// make the next pass scan at once.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Time.time after which the portal report is logged again even if the piece count hasn't
        /// changed; each log pushes it 120 s ahead.
        /// </summary>
        private float _nextPortalLog;
        /// <summary>
        /// Clock reading carried between Motion.Tick calls by ref; -1 marks "no previous reading".
        /// It is reset at every spawn check and whenever no players are connected.
        /// </summary>
        private float _lastClock = -1f;

        private void Awake()
        {
            // The most recently awakened runner wins; there is no check for an earlier one.
            Instance = this;
        }

        private void Update()
        {
            ZNet net = ZNet.instance;
            // With no network or ZDO manager (e.g. back at the main menu), drop the cached ZDO,
            // the pin and any half-done search so nothing from the last world carries into the
            // next. _spawnCheckedFor is left alone because a new session brings a new ZNet anyway.
            if (net == null || ZDOMan.instance == null)
            {
                _zdo = null;
                _pin = null;
                _searching = false;
                return;
            }

            // Deferred until rooms have loaded, so a new spawn doesn't race the first save.
            if (net.IsServer() && _spawnCheckedFor != net &&
                ZoneSystem.instance != null && ZNetScene.instance != null)
            {
                // Recorded before the coroutine starts, so later frames, which still satisfy the
                // same conditions, don't start a second spawn check for this session.
                _spawnCheckedFor = net;
                StartCoroutine(EnsureSpawned());
            }

            _tick -= Time.deltaTime;
            if (_tick > 0f)
            {
                return;
            }
            // The tick is reset to a full second rather than incremented, so a long frame doesn't
            // cause catch-up passes.
            _tick = 1.0f;

            // A failing pass is logged and swallowed so Update keeps running; the next tick simply
            // tries again.
            try
            {
                TrackForLocalPlayer();
            }
            catch (Exception e)
            {
                LyngbakrPlugin.Log.LogError($"Map tracking failed: {e}");
            }
        }

        // Set once Lyngbakr has been removed with lyng_remove, so he isn't spawned again.
        private const string RemovedKey = "lyngbakr_removed";

        /// <summary>
        /// Deletes every portal on Lyngbakr whose tag matches, ignoring case, and returns
        /// how many went.
        /// </summary>
        internal static int RemovePortals(string tag)
        {
            // Works on a ToList snapshot because destroying ZDOs changes the manager's dictionary
            // during the loop. A portal counts only if its UID isn't None, it carries
            // lyng_attached = 1, its prefab has a TeleportWorld, and its tag equals the given one
            // ignoring case, so "Home" also removes "home".
            int removed = 0;
            foreach (ZDO z in ObjectsById.Invoke(ZDOMan.instance).Values.ToList())
            {
                if (!z.m_uid.IsNone() && z.GetInt("lyng_attached", 0) == 1 &&
                    ZNetScene.instance != null && ZNetScene.instance.GetPrefab(z.GetPrefab()) != null &&
                    ZNetScene.instance.GetPrefab(z.GetPrefab()).GetComponent<TeleportWorld>() != null &&
                    string.Equals(z.GetString("tag", ""), tag, StringComparison.OrdinalIgnoreCase))
                {
                    ZNetView view = ZNetScene.instance.FindInstance(z);
                    // This session takes ownership first, so the destroy is issued by the ZDO's
                    // owner, the same pattern RemoveFromWorld and RemoveDuplicates use.
                    z.SetOwner(ZDOMan.GetSessionID());
                    if (view != null)
                    {
                        // A loaded portal goes through ZNetScene so its GameObject and ZDO go
                        // together; an unloaded one only has a ZDO to destroy.
                        ZNetScene.instance.Destroy(view.gameObject);
                    }
                    else
                    {
                        ZDOMan.instance.DestroyZDO(z);
                    }
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Reflection handles into private fields of the game's managers. The two FieldInfos may
        /// come back null, and ServerSync checks for that before using the fast scan. The two
        /// FieldRefs are used directly by the commands, the removal code, the deck and the body.
        /// </summary>
        private static readonly FieldInfo BySector = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        private static readonly FieldInfo PortalObjects = AccessTools.Field(typeof(ZDOMan), "m_portalObjects");
        internal static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        internal static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SceneInstances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        // Finds Lyngbakr's ZDO, or spawns him if the world has none, then starts the server sync.
        private IEnumerator EnsureSpawned()
        {
            // The wait comes after the Update checks have already passed, so data from nearby
            // peers and rooms has time to arrive before the world is searched for an existing
            // Lyngbakr.
            yield return new WaitForSeconds(5f); // let nearby ZDO data arrive

            // A fresh session must not measure elapsed time from the previous session's clock
            // reading.
            _lastClock = -1f;

            List<ZDO> found = new List<ZDO>();
            int index = 0;
            // The iterative search returns true once it has walked all ZDOs. Until then the loop
            // yields a frame per step, and it stops early if the ZDO manager disappears.
            while (ZDOMan.instance != null &&
                   !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Lyngbakr", found, ref index))
            {
                yield return null;
            }
            if (ZDOMan.instance == null)
            {
                yield break;
            }

            // The removed flag only blocks a new spawn; if a copy of him still exists, it is
            // adopted as usual.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(RemovedKey) && found.Count == 0)
            {
                LyngbakrPlugin.Log.LogInfo("Lyngbakr was removed from this world (lyng_remove); he won't rise again");
                yield break;
            }

            ZDO z;
            if (found.Count > 0)
            {
                // Keep the copy that has travelled furthest, ties broken by UID, and destroy the rest.
                z = found.OrderByDescending(x => x.GetLong("lyng_dist_at_ms", 0L))
                         .ThenBy(x => x.m_uid.UserID).ThenBy(x => x.m_uid.ID).First();
                foreach (ZDO other in found)
                {
                    if (other != z)
                    {
                        // Ownership is taken before each destroy, as elsewhere in this file.
                        other.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(other);
                    }
                }
                LyngbakrPlugin.Log.LogInfo($"Lyngbakr is at {z.GetPosition()}" +
                    (found.Count > 1 ? $" (removed {found.Count - 1} old copies of him)" : ""));
            }
            else
            {
                // Spawn path: an ocean spot and the prefab must both exist, otherwise an error is
                // logged and no spawn or sync happens for this session.
                Vector3? spot = FindDeepOcean();
                GameObject prefab = ZNetScene.instance.GetPrefab("Lyngbakr");
                if (spot == null || prefab == null)
                {
                    LyngbakrPlugin.Log.LogError(spot == null
                        ? "Couldn't find deep open ocean to spawn Lyngbakr"
                        : "Lyngbakr prefab missing");
                    yield break;
                }
                // Spawned facing a random yaw; the ZDO comes from the new object's ZNetView.
                GameObject obj = Instantiate(prefab, spot.Value,
                    Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                z = obj.GetComponent<ZNetView>().GetZDO();
                LyngbakrPlugin.Log.LogInfo($"Lyngbakr has risen at {spot.Value}");
            }

            // Both the adopted and the new Lyngbakr go through the same setup: settings published
            // when Motion.MayWrite allows, then InitRoute and UpgradeRoute in that order, before
            // syncing starts.
            if (Motion.MayWrite(z))
            {
                WorldSettings.Publish(z);
            }
            Motion.InitRoute(z);
            Motion.UpgradeRoute(z);

            // Runs on this runner, so StopAllCoroutines in RemoveFromWorld ends it.
            StartCoroutine(ServerSync(z));
        }

        /// <summary>
        /// Logs where Lyngbakr is by his clock and by his ZDO, who owns him, and every portal
        /// among the given pieces: whether it's linked, where its ZDO is and who owns it.
        /// </summary>
        private static void LogPortals(ZDO lyng, List<ZDO> found)
        {
            // Both the clock pose and the stored ZDO position are logged, so a gap between where
            // he should be and where the network thinks he is shows up.
            Motion.Pose(lyng, out Vector3 at, out _);
            Vector3 pos = lyng.GetPosition();
            LyngbakrPlugin.Log.LogInfo(
                $"Lyngbakr by his clock at ({at.x:F0}, {at.z:F0}), his ZDO at ({pos.x:F0}, {pos.z:F0}), " +
                $"owned by {(!lyng.HasOwner() ? "nobody" : lyng.IsOwner() ? "the server" : ZNet.instance.GetPeer(lyng.GetOwner())?.m_playerName ?? lyng.GetOwner().ToString())}, " +
                $"route {lyng.GetInt("lyng_route_v", 1)} dist {Motion.Distance(lyng):F0} m");

            // Non-portal pieces in the list are skipped; only prefabs with a TeleportWorld
            // component are reported.
            foreach (ZDO z in found)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
                {
                    continue;
                }
                Vector3 p = z.GetPosition();
                long owner = z.GetOwner();
                // Owner 0 means unowned; an owner with no matching peer is reported with its raw
                // ID as a player who left.
                string who = owner == 0 ? "nobody"
                    : !z.IsOwner() ? (ZNet.instance.GetPeer(owner) == null ? $"a player who left ({owner})" : (ZNet.instance.GetPeer(owner).m_playerName ?? ""))
                    : "the server";
                LyngbakrPlugin.Log.LogInfo(
                    $"Portal on Lyngbakr: {prefab.name} '{z.GetString("tag", "")}' " +
                    $"{(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None ? "linked" : "not linked")}, " +
                    $"ZDO at ({p.x:F0}, {p.z:F0}), " +
                    $"{new Vector2(p.x - at.x, p.z - at.z).magnitude:F0} m from his centre, owned by {who}");
            }
        }

        // Piece ZDOs linger briefly after a destroy, so manager membership counts too.
        private static bool Attached(ZDO z) => !z.m_uid.IsNone() &&
            ZDOMan.instance.GetZDO(z.m_uid) == z && z.GetInt("lyng_attached", 0) == 1;

        /// <summary>Has the next server scan of his pieces happen right away rather than
        /// waiting for the scheduled pass.</summary>
        internal static void RequestScan()
        {
            // Without a runner there is no sync loop to wake, so this does nothing.
            if (Instance != null)
            {
                Instance._nextScan = 0f;
            }
        }

        /// <summary>
        /// A random spot in deep ocean between the configured distances from the world's
        /// centre, with deep water all around it and away from the Ashlands. Null if none
        /// was found.
        /// </summary>
        private static Vector3? FindDeepOcean()
        {
            // Null when the world generator isn't up, just as when every attempt fails.
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null)
            {
                return null;
            }
            float water = ZoneSystem.instance.m_waterLevel;
            float minRadius = LyngbakrPlugin.MinDistanceFromCenter.Value;
            // Keeps the radius range at least 100 m wide even if the configured maximum is below
            // the minimum: min 4000 and max 3000 give a 4000–4100 m range.
            float maxRadius = Mathf.Max(minRadius + 100f, LyngbakrPlugin.MaxDistanceFromCenter.Value);
            // At most 5000 random spots are tried; each has a random angle and a radius drawn from
            // the range above.
            for (int attempt = 0; attempt < 5000; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radius = UnityEngine.Random.Range(minRadius, maxRadius);
                Vector3 spot = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Rejects the spot unless the generator calls it Ocean, the seabed lies at least
                // 25 m below the water level, and OceanMap.NearAshlands is false within 1000 m.
                if (gen.GetBiome(spot) != Heightmap.Biome.Ocean || gen.GetHeight(spot) > water - 25f ||
                    OceanMap.NearAshlands(spot.x, spot.z, 1000f))
                {
                    continue;
                }
                // Open water in every direction, 300 m out.
                bool open = true;
                // Twelve probes 30° apart (i × π/6) on a 300 m circle; each seabed must lie at
                // least 12 m below the water level, and the loop stops at the first one that
                // doesn't.
                for (int i = 0; i < 12 && open; i++)
                {
                    float a = i * Mathf.PI / 6f;
                    Vector3 probe = spot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 300f;
                    if (gen.GetHeight(probe) > water - 12f)
                    {
                        open = false;
                    }
                }
                if (open)
                {
                    LyngbakrPlugin.Log.LogInfo($"Spawn spot found after {attempt + 1} tries: depth {water - gen.GetHeight(spot):F0} m");
                    // The returned spot sits on the water surface plus LyngbakrPrefab.FloatOffset,
                    // not on the seabed that was sampled.
                    return new Vector3(spot.x, water + LyngbakrPrefab.FloatOffset, spot.z);
                }
            }
            return null;
        }

        private void TrackForLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            // Without a minimap the old pin object no longer applies, so it is dropped and a fresh
            // one is added once the map is back.
            if (Minimap.instance == null)
            {
                _pin = null;
                return;
            }
            if (player == null)
            {
                return;
            }
            // A cached ZDO the manager no longer holds, such as after a destroy, is dropped so the
            // search runs again.
            if (_zdo != null && ZDOMan.instance.GetZDO(_zdo.m_uid) == null)
            {
                _zdo = null;
            }
            if (_zdo == null)
            {
                // ContinueSearch advances the search by one step per tick; tracking resumes only
                // once a search has finished and found him.
                ContinueSearch();
                if (_zdo == null)
                {
                    return;
                }
            }

            // The pin and discovery use the position from Motion.Pose, the one the logs call "by
            // his clock", not the ZDO's stored position.
            Motion.Pose(_zdo, out Vector3 pos, out _);
            bool known = IsDiscovered(player);
            // Distance is full 3D between the player and that pose, and the check is made only
            // while undiscovered, so the message shows once per character per world.
            if (!known && Vector3.Distance(player.transform.position, pos) <= LyngbakrPlugin.DiscoverRadius.Value)
            {
                SetDiscovered(player);
                known = true;
                player.Message(MessageHud.MessageType.Center, "You have found Lyngbakr");
                LyngbakrPlugin.Log.LogInfo("Lyngbakr discovered");
            }
            if (!known)
            {
                return;
            }

            if (_pin == null)
            {
                // The first known tick only adds the pin, styles it through MapIcon and doubles
                // its size; later ticks just move it.
                _pin = Minimap.instance.AddPin(pos, Minimap.PinType.Boss, "", false, false);
                MapIcon.Apply(_pin);
                _pin.m_doubleSize = true;
                return;
            }
            _pin.m_pos = pos;
        }

        /// <summary>Lyngbakr's ZDO as this game knows it, searched for at once if not yet
        /// seen. Null if there is none.</summary>
        internal static ZDO LyngbakrZdo()
        {
            // Unlike ContinueSearch, this finishes the whole search within the call, so commands
            // get an answer at once.
            WorldRunner runner = Instance;
            if (ZDOMan.instance == null)
            {
                return null;
            }
            if (runner != null && runner._zdo != null && ZDOMan.instance.GetZDO(runner._zdo.m_uid) != null)
            {
                return runner._zdo;
            }
            List<ZDO> found = new List<ZDO>();
            int index = 0;
            // Capped at 100000 steps; the empty body is deliberate, because the search call itself
            // advances index and fills found.
            for (int pass = 0; pass < 100000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Lyngbakr", found, ref index); pass++)
            {
            }
            // Takes the first match and caches it on the runner. Extra copies are not resolved
            // here; that only happens in EnsureSpawned.
            ZDO z = found.Count > 0 ? found[0] : null;
            if (runner != null && z != null)
            {
                runner._zdo = z;
            }
            return z;
        }

        private void ContinueSearch()
        {
            if (!_searching)
            {
                // List and index are reset only when a new search begins, so a search interrupted
                // between ticks picks up where it left off.
                _search.Clear();
                _searchIndex = 0;
                _searching = true;
            }
            // False means more ZDOs remain; the next tick continues from _searchIndex.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Lyngbakr", _search, ref _searchIndex))
            {
                return;
            }
            // When a search completes with nothing found, _zdo stays null and the next tick starts
            // a new search from the beginning.
            _searching = false;
            if (_search.Count > 0)
            {
                _zdo = _search[0];
            }
        }

        // Per character AND per world: character data follows the character to every world.
        private static string DiscoveredKeyHere =>
            ZNet.instance == null ? DiscoveredKey : $"{DiscoveredKey}_{ZNet.instance.GetWorldUID()}";

        /// <summary>
        /// Only the key's presence counts; the stored "1" is never read. For a world UID of 42 the
        /// key is "lyngbakr_discovered_42".
        /// </summary>
        internal static bool IsDiscovered(Player p) => p.m_customData.ContainsKey(DiscoveredKeyHere);
        internal static void SetDiscovered(Player p) => p.m_customData[DiscoveredKeyHere] = "1";

        /// <summary>Where Lyngbakr is as this game knows it, whether or not they've been
        /// introduced. Null until the ZDO has been seen.</summary>
        internal Vector3? KnownPosition
        {
            get
            {
                // Null until some search has set _zdo; discovery isn't checked here, so callers
                // must check it themselves.
                if (_zdo == null)
                {
                    return null;
                }
                Motion.Pose(_zdo, out Vector3 p, out _);
                return p;
            }
        }

        private static string Compass(Vector3 d)
        {
            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Atan2(x, z) measures the bearing from +z, turning toward +x, so +z reads as north
            // and +x as east; adding 360 and taking the remainder maps it into 0–360.
            float deg = (Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 360f) % 360f;
            // Rounds to the nearest 45° sector: a bearing of 45° gives index 1, "north-east", and
            // 350° rounds to 8, which wraps to 0, "north".
            return points[Mathf.RoundToInt(deg / 45f) % 8];
        }

        /// <summary>
        /// Tries a run of deck seeds on this game's own screen only - nothing is saved or
        /// sent - and logs every seed's deck. A seed is only kept as a candidate if its
        /// deck holds at least the given shares of Plains and Mistlands and at least one
        /// Yggdrasil root.
        /// </summary>
        private static IEnumerator Scout(Terminal ctx, LyngbakrBody body, int from, int to, float minPlains, float minMist)
        {
            // Every seed's line, kept for the full listing in the output file.
            var lines = new List<string>();
            // The per-seed table, for the summary: candidates are ranked by how firmly they
            // qualify, not by the seed number.
            var hits = new List<(int seed, float plains, float mist, int roots, string line)>();
            ctx.AddString($"Trying deck seeds {from}-{to}; his back will flicker while it runs...");
            // The flag stays set for the whole run, and lyng_scout refuses a second run while it
            // is; the finally block clears it on both normal and early exit, and the body's
            // OnDestroy when the run ends with the body.
            DeckTerrain.Scouting = true;
            try
            {
                for (int seed = from; seed <= to; seed++)
                {
                    // If his body has been replaced, the run stops; the finally block still
                    // restores state, but no summary is written.
                    if (body != LyngbakrBody.Instance)
                    {
                        yield break; // they walked off his back
                    }
                    // The scout seed is set before each rebuild and cleared in finally, so the
                    // last rebuild there returns to the world's own seed.
                    WorldSettings.ScoutSeed = seed;
                    body.RebuildDeck();
                    yield return null; // let the teardown and the new rings load

                    DeckTerrain dt = DeckTerrain.Instance;
                    if (dt == null)
                    {
                        continue; // stepped off his back mid-run
                    }
                    // Run the population pass to completion in one go.
                    var population = new Dictionary<string, int>();
                    IEnumerator it = dt.Populate(dt.Signature, population);
                    // The population pass is drained synchronously here, so its counts are
                    // complete for this seed before the shares are read.
                    while (it.MoveNext()) { }

                    dt.BiomeShare.TryGetValue(Heightmap.Biome.Plains, out float plains);
                    dt.BiomeShare.TryGetValue(Heightmap.Biome.Mistlands, out float mist);
                    // A root is any population entry whose name contains both "yggdrasil" and
                    // "root", ignoring case; the counts of all such entries are summed.
                    int roots = population.Where(kv =>
                            kv.Key.IndexOf("yggdrasil", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            kv.Key.IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0)
                        .Sum(kv => kv.Value);

                    string line = $"seed {seed}: " +
                        string.Join(", ", dt.BiomeShare.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value:F0}%")) +
                        $"; Yggdrasil roots {roots}; " +
                        string.Join(", ", population.Where(kv => kv.Key.IndexOf("yggdrasil", StringComparison.OrdinalIgnoreCase) >= 0).Select(kv => $"{kv.Key} x{kv.Value}"));
                    lines.Add(line);

                    // Thresholds are inclusive: with the default 20, a seed at exactly 20% Plains
                    // and 20% Mistlands with one root qualifies.
                    if (roots > 0 && plains >= minPlains && mist >= minMist)
                    {
                        hits.Add((seed, plains, mist, roots, line));
                    }
                    // Progress is reported every 25 seeds: from 1, after seeds 25, 50, 75 and so
                    // on.
                    if ((seed - from) % 25 == 24)
                    {
                        ctx.AddString($"...seed {seed}, {hits.Count} found so far");
                    }
                }
            }
            finally
            {
                WorldSettings.ScoutSeed = null;
                DeckTerrain.Scouting = false;
                if (body == LyngbakrBody.Instance)
                {
                    body.RebuildDeck(); // back to the world's own seed
                }
            }

            // The most balanced biome mix first (the lower of the two shares, highest first),
            // ties broken by the Yggdrasil roots planted on him.
            var top = hits.OrderByDescending(h => Math.Min(h.plains, h.mist)).ThenByDescending(h => h.roots).Take(10).ToList();
            try
            {
                // Overwritten on each run: ranked candidates first, then a blank line and every
                // seed tried. A write failure is only logged and doesn't stop the console report.
                string path = System.IO.Path.Combine(Paths.BepInExRootPath, "LyngbakrScout.txt");
                System.IO.File.WriteAllLines(path, new[] { $"Deck seeds {from}-{to} (at least {minPlains}% Plains and {minMist}% Mistlands, with a Yggdrasil root):" }
                    .Concat(top.Select(h => h.line))
                    .Concat(new[] { "", "All seeds:" })
                    .Concat(lines));
            }
            catch (Exception e)
            {
                LyngbakrPlugin.Log.LogWarning($"Couldn't write LyngbakrScout.txt: {e.Message}");
            }
            if (top.Count == 0)
            {
                // The suggested next range has the same width: after 1–200 it proposes 201–400.
                ctx.AddString($"No seed in {from}-{to} had at least {minPlains}% Plains, {minMist}% Mistlands and a Yggdrasil root. " +
                    $"Try another range (lyng_scout {to + 1} {to + 1 + (to - from)}).");
            }
            foreach (var hit in top)
            {
                ctx.AddString(hit.line);
                LyngbakrPlugin.Log.LogInfo($"lyng_scout: {hit.line}");
            }
            if (top.Count > 0)
            {
                ctx.AddString($"Use one with: lyng_seed {top[0].seed}");
            }
        }

        /// <summary>
        /// Deletes Lyngbakr's ZDO and every object attached to him, and casts off every boat
        /// moored alongside. Run by the host before uninstalling: Lyngbakr alone is fatal to a
        /// world that's lost the mod, because his main platform is made of hundreds of
        /// pieces, each its own ZDO and its own permanent prefab. Chests go with the
        /// objects: their contents live in ZDO data that any loader might choke on, so
        /// they cannot be emptied from here.
        /// </summary>
        private static int RemoveFromWorld()
        {
            // Pieces are gathered from a ToList snapshot because destroying ZDOs changes the
            // dictionary. The returned count covers only attached objects, not Lyngbakr himself.
            Dictionary<ZDOID, ZDO> byId = ObjectsById.Invoke(ZDOMan.instance);
            List<ZDO> doomed = byId.Values.Where(z => z.GetInt("lyng_attached", 0) == 1).ToList();
            int count = doomed.Count;
            // He is appended to the same destroy list, so he goes through the same
            // owner-then-destroy steps as his pieces.
            ZDO lyng = LyngbakrZdo();
            if (lyng != null)
            {
                doomed.Add(lyng);
            }
            foreach (ZDO z in doomed)
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                z.SetOwner(ZDOMan.GetSessionID());
                if (view != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(z);
                }
            }
            // Boats moored alongside stay in the world, cast off.
            foreach (ZDO z in byId.Values.Where(z => z.GetInt("lyng_moored", 0) == 1).ToList())
            {
                z.Set("lyng_moored", 0);
            }
            // With this key set and no copy left, EnsureSpawned logs instead of spawning when the
            // world next loads.
            ZoneSystem.instance?.SetGlobalKey(RemovedKey);
            if (Instance != null)
            {
                // Stops ServerSync and any other coroutine on the runner, so no sync pass touches
                // the destroyed ZDOs.
                Instance.StopAllCoroutines();
            }
            LyngbakrPlugin.Log.LogInfo($"Lyngbakr removed from the world with {count} objects on his back");
            return count;
        }

        /// <summary>
        /// Shared by pieces and moored boats: the keys name which local position and rotation
        /// values to compare, and "what" only changes the log wording. The list passed in is edited
        /// in place.
        /// </summary>
        private static void RemoveDuplicates(List<ZDO> found, Vector3 near, string posKey = "lyng_lpos",
            string rotKey = "lyng_lrot", string what = "pieces")
        {
            // A piece or boat at the exact same spot, prefab, and orientation as another is a
            // duplicate of it, whatever its ownership or age says.
            (int hash, int x, int y, int z, int rx, int ry, int rz) DupKey(ZDO z)
            {
                // Positions are compared to the centimetre and rotations to the whole degree:
                // local x 1.234 becomes 123, and a yaw of 359.6 rounds to 360, then wraps to 0,
                // matching a yaw of 0.2.
                Vector3 l = z.GetVec3(posKey, Vector3.zero);
                Vector3 r = z.GetVec3(rotKey, Vector3.zero);
                return (z.GetPrefab(), Mathf.RoundToInt(l.x * 100), Mathf.RoundToInt(l.y * 100), Mathf.RoundToInt(l.z * 100),
                    Mathf.RoundToInt(r.x) % 360, Mathf.RoundToInt(r.y) % 360, Mathf.RoundToInt(r.z) % 360);
            }

            // How far the ZDO is from him, in 50 m bands.
            float Band(ZDO z)
            {
                // Floors the horizontal distance to 50 m bands: 120 m gives band 2, 149 m also 2,
                // so small drifts don't change which copy wins.
                Vector3 p = z.GetPosition();
                return Mathf.Floor(new Vector2(p.x - near.x, p.z - near.z).magnitude / 50f);
            }

            var dups = found
                .GroupBy(DupKey)
                .Where(g => g.Count() > 1)
                .ToList();
            // Resolve the name once, not per removed object.
            string Name(int hash)
            {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                return p != null ? p.name : hash.ToString();
            }
            // No group has more than one member, so nothing is destroyed or logged.
            if (dups.Count == 0)
            {
                return;
            }
            int removed = 0;
            var gone = new HashSet<ZDO>();
            foreach (var g in dups)
            {
                // Keep a linked portal first, then the copy nearest him, then the lowest UID -
                // the same total order anywhere, so peers agree.
                ZDO keep = g.OrderByDescending(z => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
                    .ThenBy(Band).ThenBy(z => z.m_uid.UserID).ThenBy(z => z.m_uid.ID).First();
                // Per-group warnings are written only when there are at most 10 groups, so a mass
                // duplication doesn't flood the log; the summary line below is always written.
                if (dups.Count <= 10)
                {
                    LyngbakrPlugin.Log.LogWarning($"{g.Count()} copies of {Name(g.Key.hash)} at one spot on him; keeping {keep.m_uid}");
                }
                foreach (ZDO z in g)
                {
                    if (z == keep)
                    {
                        continue;
                    }
                    // Ownership is taken before each destroy, as elsewhere in this file.
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                    gone.Add(z);
                    removed++;
                }
            }
            // Destroyed copies leave the caller's list, so the counts and lists the caller keeps
            // afterwards hold only survivors.
            found.RemoveAll(gone.Contains);
            LyngbakrPlugin.Log.LogWarning($"Removed {removed} duplicated {what} from Lyngbakr ({dups.Count} kinds)");
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class InitTerminalPatch
        {
            /// <summary>
            /// Set on the first postfix; later runs of InitTerminal return early, so each command
            /// is registered only once.
            /// </summary>
            private static bool _done;

            private static void Postfix()
            {
                if (_done)
                {
                    return;
                }
                _done = true;

                new Terminal.ConsoleCommand("lyngbakr", "- how far away Lyngbakr is, if you've found it", args =>
                {
                    Player player = Player.m_localPlayer;
                    // Checks run in order: no local player, no known position, not yet discovered;
                    // only then is the distance shown.
                    Vector3? pos = Instance?.KnownPosition;
                    if (player == null)
                    {
                        return;
                    }
                    if (pos == null)
                    {
                        args.Context.AddString("Lyngbakr hasn't been seen in this world yet (still searching, or not spawned).");
                        return;
                    }
                    if (!IsDiscovered(player))
                    {
                        args.Context.AddString("You haven't found Lyngbakr yet. It roams the deep ocean, far from shore.");
                        return;
                    }
                    Vector3 d = pos.Value - player.transform.position;
                    // Distance is horizontal only: a difference of (300, 40, 400) reads as 500 m,
                    // with the bearing taken from Compass.
                    args.Context.AddString($"Lyngbakr is {new Vector2(d.x, d.z).magnitude:F0} m to the {Compass(d)} ({pos.Value.x:F0}, {pos.Value.z:F0}).");
                });

                new Terminal.ConsoleCommand("lyngbakr_reveal", "- (cheat) mark Lyngbakr as found for this character, for testing", args =>
                {
                    if (Player.m_localPlayer == null)
                    {
                        return;
                    }
                    SetDiscovered(Player.m_localPlayer);
                    args.Context.AddString("Lyngbakr revealed on your map.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_tp", "- (dev) teleport onto Lyngbakr's back", args =>
                {
                    Player player = Player.m_localPlayer;
                    // Fails when no local player exists or the world holds no Lyngbakr ZDO; the
                    // clock position is used only for the message.
                    ZDO lyng = LyngbakrZdo();
                    if (player == null || lyng == null)
                    {
                        args.Context.AddString("Lyngbakr not found.");
                        return;
                    }
                    Motion.Pose(lyng, out Vector3 at, out _);
                    Patches.TeleportOnto(player, Vector3.up * 40f, Quaternion.identity);
                    args.Context.AddString($"Teleporting to Lyngbakr at ({at.x:F0}, {at.z:F0}).");
                }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_seed", "<number> - (cheat) reshape Lyngbakr's back with a new seed for everyone: new biomes, landforms and scenery (builds and plantings kept)", args =>
                {
                    LyngbakrBody body = LyngbakrBody.Instance;
                    // The ZDO lookup comes first because even printing the current seed needs it;
                    // a loaded body is needed only to reshape.
                    ZDO lyng = LyngbakrZdo();
                    if (lyng == null)
                    {
                        args.Context.AddString("Lyngbakr not found.");
                        return;
                    }
                    if (args.Length < 2 || !int.TryParse(args[1], out int seed))
                    {
                        args.Context.AddString($"Lyngbakr's deck seed: {WorldSettings.DeckSeed(lyng)}");
                        return;
                    }
                    if (body == null)
                    {
                        args.Context.AddString("Go to Lyngbakr first (lyng_tp): the deck must be loaded to reshape it.");
                        return;
                    }
                    // Order matters: the loaded deck is cleared, then the new seed is stored on
                    // his ZDO, then the body rebuilds from it.
                    DeckTerrain.Instance?.ClearForReseed();
                    WorldSettings.SetDeckSeed(lyng, seed);
                    body.RebuildDeck();
                    args.Context.AddString($"Deck reshaped with seed {seed} (player builds and plantings kept).");
                }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_scout", "[from] [to] [plains%] [mistlands%] - try deck seeds on your own screen only (nothing is changed or saved) and list the ones with Plains, Mistlands and a Yggdrasil root", args =>
                {
                    LyngbakrBody body = LyngbakrBody.Instance;
                    if (body == null || DeckTerrain.Instance == null)
                    {
                        args.Context.AddString("Go to Lyngbakr first: the deck must be loaded to try seeds.");
                        return;
                    }
                    if (DeckTerrain.Scouting)
                    {
                        args.Context.AddString("Already scouting.");
                        return;
                    }
                    // Defaults are seeds 1–200 with 20% Plains and 20% Mistlands; a "to" below
                    // "from" is raised to "from", so a single seed is tried.
                    int from = args.Length > 1 && int.TryParse(args[1], out int f) ? f : 1;
                    int to = args.Length > 2 && int.TryParse(args[2], out int t) ? t : from + 199;
                    float minPlains = args.Length > 3 && float.TryParse(args[3], out float p) ? p : 20f;
                    float minMist = args.Length > 4 && float.TryParse(args[4], out float m) ? m : 20f;
                    // Started on the body, not the runner, so the coroutine ends with the body (whose
                    // OnDestroy clears the scout state) and RemoveFromWorld's StopAllCoroutines doesn't
                    // touch it.
                    body.StartCoroutine(Scout(args.Context, body, from, Math.Max(from, to), minPlains, minMist));
                });

                new Terminal.ConsoleCommand("lyng_seamap", "- save Lyngbakr's sea map of this world to BepInEx\\LyngbakrSeaMap.png: where he can swim, each connected sea in its own colour, his route", args =>
                {
                    ZDO lyng = LyngbakrZdo();
                    Vector2? at = null;
                    Vector2? goal = null;
                    if (lyng != null)
                    {
                        Motion.Pose(lyng, out Vector3 pos, out _);
                        at = new Vector2(pos.x, pos.z);
                        // A zero goal vector is treated as "no goal"; without his ZDO, neither
                        // position nor goal is passed.
                        Vector3 g = lyng.GetVec3("lyng_goal", Vector3.zero);
                        if (g != Vector3.zero)
                        {
                            goal = new Vector2(g.x, g.z);
                        }
                    }
                    string path = System.IO.Path.Combine(Paths.BepInExRootPath, "LyngbakrSeaMap.png");
                    try
                    {
                        // Write errors are reported to the console only, not to the log.
                        string summary = OceanMap.WritePng(path, at, goal, 4);
                        args.Context.AddString(summary);
                        args.Context.AddString("Saved " + path);
                        LyngbakrPlugin.Log.LogInfo("lyng_seamap: " + summary);
                    }
                    catch (Exception e)
                    {
                        args.Context.AddString("Couldn't save the sea map: " + e.Message);
                    }
                });

                new Terminal.ConsoleCommand("lyng_portals", "[remove name] - every portal on Lyngbakr your game knows of: where its ZDO is, who owns it, and whether it's loaded and on him. 'remove name' requires server admin permission and deletes ALL portals on him with that name", args =>
                {
                    // "lyng_portals remove my gate" joins every word after "remove" into the tag
                    // "my gate"; a bare "remove" with no name falls through to the listing.
                    string removeTag = args.Length >= 3 && args[1] == "remove" ? string.Join(" ", args.Args.Skip(2)) : null;
                    if (removeTag != null)
                    {
                        args.Context.AddString(PortalRemoval.Request(removeTag));
                        return;
                    }
                    Player player = Player.m_localPlayer;
                    ZDO lyng = LyngbakrZdo();
                    if (player == null || lyng == null || ZNetScene.instance == null)
                    {
                        args.Context.AddString("Lyngbakr not found.");
                        return;
                    }
                    Motion.Pose(lyng, out Vector3 at, out _);
                    Transform root = LyngbakrBody.Instance?.PieceRoot;
                    int portals = 0;
                    // Lists only attached portals; distances are horizontal from his clock
                    // position, and "on him" means the loaded object sits under the body's piece
                    // root.
                    foreach (ZDO z in ObjectsById.Invoke(ZDOMan.instance).Values)
                    {
                        if (z.GetInt("lyng_attached", 0) != 1)
                        {
                            continue;
                        }
                        GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
                        {
                            continue;
                        }
                        portals++;
                        ZNetView view = ZNetScene.instance.FindInstance(z);
                        Vector3 p = z.GetPosition();
                        string line = $"{prefab.name} '{z.GetString("tag", "")}': ZDO {new Vector2(p.x - at.x, p.z - at.z).magnitude:F0} m from his centre, " +
                            "owner " + (z.IsOwner() ? "you" : z.HasOwner() ? z.GetOwner().ToString() : "none") + ", " +
                            (view == null
                                ? "not loaded"
                                : $"loaded, {(view.gameObject.activeSelf ? "active" : "hidden")}, on him {(root != null && view.transform.IsChildOf(root) ? "yes" : "no")}, {Vector3.Distance(view.transform.position, player.transform.position):F0} m from you");
                        args.Context.AddString(line);
                        LyngbakrPlugin.Log.LogInfo("lyng_portals: " + line);
                    }
                    if (portals == 0)
                    {
                        args.Context.AddString("Your game knows of no portal on Lyngbakr.");
                    }

                    Vector3 zdoPos = lyng.GetPosition();
                    Vector3 me = player.transform.position;
                    string summary = $"Lyngbakr by his clock at ({at.x:F0}, {at.z:F0}), his ZDO at ({zdoPos.x:F0}, {zdoPos.z:F0}), " +
                        $"owner {(lyng.IsOwner() ? "you" : lyng.HasOwner() ? lyng.GetOwner().ToString() : "none")}, " +
                        $"route {lyng.GetInt("lyng_route_v", 1)} dist {Motion.Distance(lyng):F0} m; you at ({me.x:F0}, {me.z:F0})";
                    LyngbakrPlugin.Log.LogInfo("lyng_portals: " + summary);

                    // One pass both counts attached pieces and logs unattached portals within 3000
                    // m horizontally of his centre, to help spot portals that fell off him.
                    int pieces = 0;
                    foreach (ZDO z in ObjectsById.Invoke(ZDOMan.instance).Values)
                    {
                        if (z.GetInt("lyng_attached", 0) == 1)
                        {
                            pieces++;
                            continue;
                        }
                        GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
                        {
                            continue;
                        }
                        Vector3 p = z.GetPosition();
                        float dist = new Vector2(p.x - at.x, p.z - at.z).magnitude;
                        if (dist < 3000f)
                        {
                            LyngbakrPlugin.Log.LogInfo($"lyng_portals: unattached {prefab.name} '{z.GetString("tag", "")}' {z.m_uid} at ({p.x:F0}, {p.z:F0}), {dist:F0} m from his centre");
                        }
                    }
                    LyngbakrPlugin.Log.LogInfo($"lyng_portals: your game knows {pieces} pieces on him");
                });

                new Terminal.ConsoleCommand("lyng_remove", "- (cheat, host only) before uninstalling the mod: remove Lyngbakr and everything on his back from this world, for good", args =>
                {
                    // Server check first, so a client never reaches the confirmation prompt.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        args.Context.AddString("Only the host can do this (single player, or the player hosting the world).");
                        return;
                    }
                    if (args.Length < 2 || args[1] != "confirm")
                    {
                        args.Context.AddString("This deletes Lyngbakr, his trees and rocks and everything built on him (chests too). Type: lyng_remove confirm");
                        return;
                    }
                    args.Context.AddString($"Removed Lyngbakr and {RemoveFromWorld()} objects on his back. Save, quit and remove the mod now.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_near", "- what the networked objects within 15 m are, and whether they ride on Lyngbakr (for bug reports)", args =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || ZNetScene.instance == null)
                    {
                        return;
                    }
                    Transform root = LyngbakrBody.Instance?.PieceRoot;
                    // Reads the scene's private instance table, keeps views with a ZDO other than
                    // the player's own, and reports the 8 nearest within 15 m.
                    List<ZNetView> near = SceneInstances.Invoke(ZNetScene.instance).Values
                        .Where(nv => nv != null && nv.GetZDO() != null && nv.gameObject != player.gameObject &&
                                     Vector3.Distance(nv.transform.position, player.transform.position) < 15f)
                        .OrderBy(nv => Vector3.Distance(nv.transform.position, player.transform.position))
                        .Take(8)
                        .ToList();
                    if (near.Count == 0)
                    {
                        args.Context.AddString("Nothing networked within 15 m.");
                        return;
                    }
                    foreach (ZNetView nv in near)
                    {
                        ZDO z = nv.GetZDO();
                        // Counts as physics if any rigidbody on the object or its children,
                        // including inactive ones, isn't kinematic.
                        bool physics = nv.GetComponentsInChildren<Rigidbody>(true).Any(rb => !rb.isKinematic);
                        string line = $"{nv.name} {Vector3.Distance(nv.transform.position, player.transform.position):F1} m: attached {z.GetInt("lyng_attached", 0)}, " +
                            $"his scenery {z.GetInt("lyng_scenery_obj", 0)}, on him {(root != null && nv.transform.IsChildOf(root) ? "yes" : "no")}, " +
                            $"owner {(z.IsOwner() ? "you" : z.HasOwner() ? "other" : "none")}, active {nv.gameObject.activeInHierarchy}" +
                            (physics ? ", physics" : "") +
                            (nv.GetComponent<StaticPhysics>() != null ? ", settles" : "");
                        args.Context.AddString(line);
                        LyngbakrPlugin.Log.LogInfo("lyng_near: " + line);
                    }
                });

                new Terminal.ConsoleCommand("lyng_scenery", "- (cheat) scatter the trees and rocks on Lyngbakr's back again from scratch", args =>
                {
                    DeckTerrain deck = DeckTerrain.Instance;
                    if (deck == null)
                    {
                        args.Context.AddString("Lyngbakr's deck isn't loaded nearby.");
                        return;
                    }
                    deck.RegenerateScenery();
                    args.Context.AddString("Re-scattering the scenery...");
                }, isCheat: true);
            }
        }

        private IEnumerator ServerSync(ZDO lyng)
        {
            while (ZDOMan.instance != null && ZNet.instance != null)
            {
                // Once his ZDO is gone the loop ends for good; only a new session's spawn check
                // starts another.
                if (ZDOMan.instance.GetZDO(lyng.m_uid) == null)
                {
                    LyngbakrPlugin.Log.LogWarning("Lyngbakr's ZDO is gone");
                    yield break;
                }

                // Every 30 s, or at once after RequestScan, the pieces and moored boats are
                // rebuilt from the manager.
                if (Time.time >= _nextScan)
                {
                    _nextScan = Time.time + 30f;
                    var found = new List<ZDO>();
                    var moored = new List<ZDO>();
                    int seen = 0;
                    // The fast path walks the per-sector lists and the portal lists; both must be
                    // readable, otherwise the full dictionary is scanned instead.
                    var sectors = BySector != null ? (BySector.GetValue(ZDOMan.instance) as List<ZDO>[]) : null;
                    var portalLists = PortalObjects != null ? (PortalObjects.GetValue(ZDOMan.instance) as IDictionary) : null;
                    if (sectors != null && portalLists != null)
                    {
                        for (int s = 0; s < sectors.Length; s++)
                        {
                            var bucket = sectors[s];
                            if (bucket != null)
                            {
                                for (int i = 0; i < bucket.Count; i++)
                                {
                                    Classify(bucket[i]);
                                }
                                // Yield every 5000 ZDOs so a big world doesn't stall a frame.
                                if (seen >= 5000)
                                {
                                    seen = 0;
                                    yield return null;
                                    if (ZDOMan.instance == null)
                                    {
                                        yield break;
                                    }
                                }
                            }
                        }
                        // The manager may have gone during the last yield before the portal lists
                        // are read.
                        if (ZDOMan.instance == null)
                        {
                            yield break;
                        }
                        foreach (var list in portalLists.Values.OfType<List<ZDO>>())
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                Classify(list[i]);
                            }
                        }
                        // Last scan's lists are added as candidates too, so a piece the sector
                        // lists missed is kept if it is still attached; the Attached filter and
                        // Distinct below remove stale entries and repeats.
                        found.AddRange(_attached);
                        moored.AddRange(_moored);
                    }
                    else
                    {
                        // Field isn't where expected: fall back to the full scan.
                        var all = ObjectsById.Invoke(ZDOMan.instance).Values.ToList();
                        for (int i = 0; i < all.Count; i++)
                        {
                            Classify(all[i]);
                            if (i % 5000 == 4999)
                            {
                                yield return null;
                            }
                        }
                    }
                    // Manager membership alone lingers on a destroyed piece's ZDO until
                    // GC, and UID equality passes for the shared empty ZDOID.None.
                    found = found.Where(Attached).Distinct().ToList();
                    // Moored boats are filtered the same way: a real UID, the flag still set, no
                    // repeats.
                    moored = moored.Where(z => !z.m_uid.IsNone() && z.GetInt("lyng_moored", 0) == 1).Distinct().ToList();
                    // The duplicate check runs only when the count differs from the last scan, so
                    // an unchanged set of 120 pieces skips the grouping, while 121 triggers it.
                    if (found.Count != _attached.Count)
                    {
                        RemoveDuplicates(found, lyng.GetPosition());
                    }
                    if (moored.Count != _moored.Count)
                    {
                        RemoveDuplicates(moored, lyng.GetPosition(), "lyng_moor_lpos", "lyng_moor_lrot", "boats moored alongside");
                    }
                    // Compared after duplicate removal, so the logged count is what survived.
                    if (found.Count != _attached.Count)
                    {
                        LyngbakrPlugin.Log.LogInfo($"{found.Count} pieces are built on Lyngbakr");
                    }
                    // After duplicates are removed: the log should say what Lyngbakr carries,
                    // not what stood on him a moment ago.
                    if (found.Count != _attached.Count || Time.time >= _nextPortalLog)
                    {
                        _nextPortalLog = Time.time + 120f;
                        LogPortals(lyng, found);
                    }
                    if (moored.Count != _moored.Count)
                    {
                        LyngbakrPlugin.Log.LogInfo($"{moored.Count} boats are moored alongside Lyngbakr");
                    }
                    // The lists are replaced only after the comparisons above, which need the
                    // previous scan's counts.
                    _attached.Clear();
                    _attached.AddRange(found);
                    _moored.Clear();
                    _moored.AddRange(moored);

                    // Captures found, moored and seen from the enclosing pass; a ZDO flagged both
                    // attached and moored counts only as attached.
                    void Classify(ZDO z)
                    {
                        seen++;
                        if (z == null || z.m_uid.IsNone())
                        {
                            return;
                        }
                        if (z.GetInt("lyng_attached", 0) == 1)
                        {
                            found.Add(z);
                        }
                        else if (z.GetInt("lyng_moored", 0) == 1)
                        {
                            moored.Add(z);
                        }
                    }
                }

                // Settings are republished every pass whenever Motion.MayWrite allows, not only at
                // spawn.
                if (Motion.MayWrite(lyng))
                {
                    WorldSettings.Publish(lyng);
                }
                // His clock advances only while players are connected, so an empty server doesn't
                // move him.
                bool overseen = ZNet.instance.GetNrOfPlayers() > 0;
                if (overseen)
                {
                    Motion.Tick(lyng, ref _lastClock);
                }
                else
                {
                    // A new watch shouldn't move at the old one's pace.
                    _lastClock = -1f;
                }
                Motion.Pose(lyng, out Vector3 pos, out Quaternion rot);
                // The pose is handed to PieceOwnership before Assign, which receives the current
                // pieces and the Attached check as a filter; more than 20 changes in one pass are
                // logged.
                PieceOwnership.SetPose(pos, rot);
                int changed = PieceOwnership.Assign(lyng, _attached, Attached);
                if (changed > 20)
                {
                    LyngbakrPlugin.Log.LogInfo($"{changed} of Lyngbakr's pieces changed hands");
                }

                // His ZDO is pushed to peers every pass, whether or not it was corrected below.
                ZDOMan.instance.ForceSendZDO(lyng.m_uid);
                _syncCounter++;
                if (Motion.MayWrite(lyng, pos))
                {
                    Vector3 err = lyng.GetPosition() - pos;
                    // Only an error over 1 m (squared magnitude over 1) rewrites his position and
                    // rotation, so small differences don't cause a write each pass.
                    if (err.sqrMagnitude > 1f)
                    {
                        lyng.SetPosition(pos);
                        lyng.SetRotation(rot);
                        lyng.Set("lyng_sync", _syncCounter); // write-through in case the position equals the network state
                    }
                }
                foreach (ZDO z in _attached)
                {
                    // Each piece is rechecked as still attached and still in the manager, since
                    // the list can be up to 30 s old.
                    if (Attached(z) && ZDOMan.instance.GetZDO(z.m_uid) != null)
                    {
                        PortalSectors.Check(z);
                        if (Motion.MayWrite(z, pos))
                        {
                            Vector3 err = z.GetPosition() - pos;
                            // A piece whose ZDO lies more than 32 m from his centre (squared
                            // magnitude over 1024) has its ZDO position set to the centre itself,
                            // not its spot on the deck; nearer ones are left alone.
                            if (err.sqrMagnitude > 32f * 32f)
                            {
                                z.SetPosition(pos);
                                z.Set("lyng_sync", _syncCounter);
                            }
                        }
                    }
                }

                // Boats moored alongside ride him too, but are reset only when they've
                // drifted to the wrong place.
                foreach (ZDO z in _moored)
                {
                    // Boats destroyed or cast off since the last scan, for example by lyng_remove,
                    // are skipped.
                    if (ZDOMan.instance.GetZDO(z.m_uid) == null || z.GetInt("lyng_moored", 0) != 1)
                    {
                        continue;
                    }
                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    if (nv != null)
                    {
                        // Loaded: reset through the rigidbody, only on the machine that owns
                        // the boat, never while a player is aboard, and only while his body
                        // isn't loaded here.
                        if (LyngbakrBody.Instance == null && z.IsOwner())
                        {
                            var ship = nv.GetComponent<Ship>();
                            var rb = nv.GetComponent<Rigidbody>();
                            if (ship != null && rb != null && !ship.HasPlayerOnboard())
                            {
                                // Wanted spot = his position plus his rotation applied to the
                                // boat's local offset: an offset of (0, 0, 30) with his yaw at 90°
                                // puts the boat 30 m along +x from his centre.
                                Vector3 want = pos + rot * z.GetVec3("lyng_moor_lpos", Vector3.zero);
                                // Only horizontal drift counts; beyond 40 m the rigidbody is moved
                                // there, keeping its height, turned to his rotation times the
                                // local rotation, and its velocity zeroed.
                                if (new Vector2(want.x - rb.position.x, want.z - rb.position.z).magnitude > 40f)
                                {
                                    rb.position = new Vector3(want.x, rb.position.y, want.z);
                                    rb.rotation = rot * Quaternion.Euler(z.GetVec3("lyng_moor_lrot", Vector3.zero));
                                    rb.linearVelocity = Vector3.zero;
                                }
                            }
                        }
                    }
                    else if (!z.HasOwner() || z.IsOwner())
                    {
                        Vector3 want = pos + rot * z.GetVec3("lyng_moor_lpos", Vector3.zero);
                        // The boat keeps its own height, so only horizontal drift over 1 m
                        // triggers a rewrite.
                        want.y = z.GetPosition().y;
                        Vector3 err = z.GetPosition() - want;
                        if (err.sqrMagnitude > 1f)
                        {
                            z.SetPosition(want);
                            z.SetRotation(rot * Quaternion.Euler(z.GetVec3("lyng_moor_lrot", Vector3.zero)));
                            z.Set("lyng_sync", _syncCounter);
                        }
                    }
                }

                // The whole pass, scan included, repeats every 2 s.
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// Result of the last accepted scan: compared against by the next one to detect changes,
        /// used by every sync pass and fed back in as candidates for the fast scan.
        /// </summary>
        private readonly List<ZDO> _attached = new List<ZDO>();
        private readonly List<ZDO> _moored = new List<ZDO>();
    }
}
