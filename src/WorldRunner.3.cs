/*
 * Keeps Lyngbakr in the world and tracks him for the local player. Each frame, Update forgets the
 * cached ZDO on a change of world and, on the server, registers the portal-removal RPC and starts
 * EnsureSpawned once per ZNet instance. Once a second it lets TrackForLocalPlayer find his ZDO,
 * mark discovery and move the map pin. EnsureSpawned finds or spawns his ZDO, publishes world
 * settings and starts ServerSync. ServerSync rescans attached pieces and moored boats every 30 s
 * and, about every two seconds, advances his clock and moves his ZDO, stray pieces and boats after
 * him. Other methods back the console commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    internal partial class WorldRunner : MonoBehaviour
    {
        /// <summary>
        /// Base name of the per-character discovery key; DiscoveredKeyHere appends the world UID to
        /// it.
        /// </summary>
        private const string DiscoveredKey = "lyngbakr_discovered";

        /// <summary>
        /// Set in Awake. The static members and console commands reach the runner through it, and
        /// it is null until a runner exists.
        /// </summary>
        internal static WorldRunner Instance;
        /// <summary>
        /// The ZNet instance the spawn check last ran for. A different instance means a new world
        /// session, so the check runs once per session.
        /// </summary>
        private ZNet _spawnCheckedFor;
        /// <summary>
        /// Countdown in seconds to the next TrackForLocalPlayer call. It starts at 0, so the first
        /// tracking runs on the first frame that has a world.
        /// </summary>
        private float _tick;
        /// <summary>
        /// Cached Lyngbakr ZDO, used by map tracking, KnownPosition and LyngbakrZdo. It is dropped
        /// when ZDOMan no longer holds its id.
        /// </summary>
        private ZDO _zdo;
        /// <summary>
        /// Cursor for the incremental prefab search that ContinueSearch spreads over tracking
        /// ticks; _searching marks a search in progress.
        /// </summary>
        private int _searchIndex;
        private bool _searching;
        private Minimap.PinData _pin;
        /// <summary>
        /// The ZRoutedRpc the handler was registered on, so it is registered once per RPC instance
        /// and again whenever a new instance appears.
        /// </summary>
        private ZRoutedRpc _rpcRegisteredOn;

        /// <summary>
        /// Routed RPC name a client uses to ask the server to remove portals by name.
        /// </summary>
        private const string RpcRemovePortal = "Lyngbakr_RemovePortal";
        /// <summary>
        /// Global key set by RemoveFromWorld. EnsureSpawned won't spawn him again in a world that
        /// has it and no Lyngbakr ZDO.
        /// </summary>
        private const string RemovedKey = "lyngbakr_removed";

        private void Awake() => Instance = this;

        private void Update()
        {
            ZNet zNet = ZNet.instance;
            if (zNet == null || ZDOMan.instance == null)
            {
                // Change of world: forget the old one.
                _zdo = null;
                // _spawnCheckedFor and _rpcRegisteredOn are kept. The next world's ZNet and RPC
                // instances differ from the stored ones, so both setups run again.
                _pin = null;
                _searching = false;
                return;
            }

            // The server removes unseen portals when a client asks.
            if (zNet.IsServer() && ZRoutedRpc.instance != null && _rpcRegisteredOn != ZRoutedRpc.instance)
            {
                _rpcRegisteredOn = ZRoutedRpc.instance;
                // The handler removes every attached portal with that tag, case-insensitively,
                // whether or not anyone can see it, and only logs the count.
                ZRoutedRpc.instance.Register<string>(RpcRemovePortal, (_, tag) =>
                {
                    LyngbakrPlugin.Log.LogInfo(
                        $"A player asked to remove the portal '{tag}' from Lyngbakr: removed {RemovePortals(tag)}");
                });
            }

            // Exactly one: the host, or the only player in a single player game.
            if (zNet.IsServer() && !ReferenceEquals(_spawnCheckedFor, zNet) && ZoneSystem.instance != null
                && ZNetScene.instance != null)
            {
                // Recorded before the coroutine starts, so later frames don't start a second one.
                _spawnCheckedFor = zNet;
                StartCoroutine(EnsureSpawned());
            }

            // Throttles the rest of Update to about once a second.
            _tick -= Time.deltaTime;
            if (_tick > 0f)
                return;

            _tick = 1f;
            // Errors are logged and swallowed, so one bad tick doesn't stop the later ones.
            try
            {
                TrackForLocalPlayer();
            }
            catch (Exception e)
            {
                LyngbakrPlugin.Log.LogError($"Map tracking failed: {e}");
            }
        }

        /// <summary>
        /// Delegate built once by reflection for ZDOMan's private id-to-ZDO dictionary, which holds
        /// every ZDO known on this machine.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        /// <summary>
        /// Reflection access to ZNetScene's private map from each ZDO to its loaded view; lyng_near
        /// reads it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SceneInstances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Server side of portal removal. It returns how many attached portals with the given tag
        /// were destroyed, working over a ToList snapshot of all known ZDOs.
        /// </summary>
        private static int RemovePortals(string tag)
        {
            int count = 0;
            foreach (ZDO z in ObjectsById(ZDOMan.instance).Values.ToList())
            {
                // ZDOs with an unset id, or not marked as attached to his back, are skipped.
                if (z.m_uid.IsNone() || z.GetInt("lyng_attached", 0) != 1)
                    continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
                    continue;
                if (!string.Equals(z.GetString("tag", ""), tag, StringComparison.OrdinalIgnoreCase))
                    continue;

                ZNetView nv = ZNetScene.instance.FindInstance(z);
                // Ownership is taken first. A loaded portal is destroyed through its scene object,
                // an unloaded one by its ZDO.
                z.SetOwner(ZDOMan.GetSessionID());
                if (nv != null)
                    ZNetScene.instance.Destroy(nv.gameObject);
                else
                    ZDOMan.instance.DestroyZDO(z);
                count++;
            }

            return count;
        }

        /// <summary>A client asks the host to remove an unseen portal from his back.</summary>
        internal static void AskServerToRemovePortal(string tag)
        {
            // Does nothing when there is no RPC system or server peer. The client gets no reply;
            // the result appears only in the server's log.
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (ZRoutedRpc.instance != null && server != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRemovePortal, tag);
        }

        /// <summary>
        /// Server-only; Update starts it once per world session.
        /// </summary>
        private IEnumerator EnsureSpawned()
        {
            // Let ZoneSystem generate the spawn area's locations first.
            yield return new WaitForSeconds(5f);

            // Start the clock afresh for this world.
            _lastClock = -1f;

            // Scans all ZDOs for the prefab in steps, one step per frame, until the iterative
            // search reports it has finished. It stops early if the world unloads.
            var found = new List<ZDO>();
            int index = 0;
            while (ZDOMan.instance != null &&
                   !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Lyngbakr", found, ref index))
                yield return null;
            if (ZDOMan.instance == null)
                yield break;

            // A removed world stays empty only while no Lyngbakr ZDO exists. If one is still
            // found, it is used as normal.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(RemovedKey) && found.Count == 0)
            {
                LyngbakrPlugin.Log.LogInfo("Lyngbakr was removed from this world (lyng_remove); he won't rise again");
                yield break;
            }

            ZDO lyng;
            if (found.Count > 0)
            {
                // When several are found, the first is used and the count is logged; the others
                // are left alone.
                lyng = found[0];
                LyngbakrPlugin.Log.LogInfo($"Lyngbakr is at {lyng.GetPosition()}" +
                                           (found.Count > 1 ? $" ({found.Count} found!)" : ""));
            }
            else
            {
                Vector3? spot = FindDeepOcean();
                GameObject prefab = ZNetScene.instance.GetPrefab("Lyngbakr");
                if (spot == null || prefab == null)
                {
                    LyngbakrPlugin.Log.LogError(spot == null
                        ? "Couldn't find deep open ocean to spawn Lyngbakr"
                        : "Lyngbakr prefab missing");
                    yield break;
                }

                // Spawned with a random heading. The new ZNetView's ZDO is the one used from here
                // on.
                lyng = Instantiate(prefab, spot.Value, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f))
                    .GetComponent<ZNetView>().GetZDO();
                LyngbakrPlugin.Log.LogInfo($"Lyngbakr has risen at {spot}");
            }

            // Everyone reads the world's settings from the ZDO, so there's one story everywhere.
            if (Motion.MayWrite(lyng))
                WorldSettings.Publish(lyng);
            // InitRoute and then UpgradeRoute run on every world load, whether he was just spawned
            // or found.
            Motion.InitRoute(lyng);
            Motion.UpgradeRoute(lyng);

            // Hands the ZDO to the long-running host loop, and this coroutine ends.
            StartCoroutine(ServerSync(lyng));
        }

        /// <summary>Logs where Lyngbakr and the portals on him are, and who owns them.</summary>
        private static void LogPortals(ZDO lyng, List<ZDO> found)
        {
            // His clock pose and his ZDO position are both logged, so any gap between them shows.
            Motion.Pose(lyng, out Vector3 dataPose, out _);
            Vector3 zdoPos = lyng.GetPosition();
            LyngbakrPlugin.Log.LogInfo(string.Format(
                "Lyngbakr by his clock at ({0:F0}, {1:F0}), his ZDO at ({2:F0}, {3:F0}), owned by {4}, route {5} dist {6:F0} m",
                dataPose.x, dataPose.z, zdoPos.x, zdoPos.z,
                !lyng.HasOwner() ? "nobody" : (!lyng.IsOwner() ? (ZNet.instance.GetPeer(lyng.GetOwner())?.m_playerName ?? lyng.GetOwner().ToString()) : "the server"),
                lyng.GetInt("lyng_route_v", 1), Motion.Distance(lyng)));
            foreach (ZDO z in found)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
                    continue;

                long owner = z.GetOwner();
                // Owner 0 means nobody. IsOwner means this machine, reported as the server because
                // ServerSync calls this. An owner id not among the current peers is reported as a
                // player who left.
                string who = owner == 0L ? "nobody" : (z.IsOwner() ? "the server" : (ZNet.instance.GetPeer(owner) == null ? $"a player who left ({owner})" : ZNet.instance.GetPeer(owner).m_playerName ?? ""));
                Vector3 pos = z.GetPosition();
                // Linked means the ZDO holds a portal connection to another ZDO.
                bool linked = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;
                LyngbakrPlugin.Log.LogInfo(
                    $"Portal on Lyngbakr: {prefab.name} '{z.GetString("tag", "")}' {(linked ? "linked" : "not linked")}, ZDO at ({pos.x:F0}, {pos.z:F0}), " +
                    $"{new Vector2(pos.x - dataPose.x, pos.z - dataPose.z).magnitude:F0} m from his centre, owned by {who}");
            }
        }

        /// <summary>Still the live ZDO, and still built on his back.</summary>
        private static bool Attached(ZDO z)
            => !z.m_uid.IsNone() && ReferenceEquals(ZDOMan.instance.GetZDO(z.m_uid), z) &&
               z.GetInt("lyng_attached", 0) == 1;

        /// <summary>Don't wait for the next 30 s scan (a portal was just built).</summary>
        internal static void RequestScan()
        {
            // Zeroing _nextScan makes the next ServerSync pass, at most about two seconds away,
            // rescan. With no runner it does nothing.
            if (Instance != null)
                Instance._nextScan = 0f;
        }

        private void TrackForLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            // Without a minimap the pin reference is dropped, so a fresh pin is added once a
            // minimap exists again.
            if (Minimap.instance == null)
            {
                _pin = null;
                return;
            }

            if (player == null)
                return;

            // A cached ZDO that ZDOMan no longer holds is discarded, and the search starts over.
            if (_zdo != null && ZDOMan.instance.GetZDO(_zdo.m_uid) == null)
                _zdo = null;

            if (_zdo == null)
            {
                // The search advances one step per tick, so finding him can take several seconds.
                ContinueSearch();
                if (_zdo == null)
                    return;
            }
            // His clock pose serves both for the discovery distance and for the pin.
            Motion.Pose(_zdo, out Vector3 pos, out _);

            bool discovered = IsDiscovered(player);
            // Discovery is a one-way flag per character and world. The first tick within
            // DiscoverRadius metres of his clock position saves the key and shows the message.
            if (!discovered && Vector3.Distance(player.transform.position, pos) <= LyngbakrPlugin.DiscoverRadius.Value)
            {
                SetDiscovered(player);
                discovered = true;
                player.Message(MessageHud.MessageType.Center, "You have found Lyngbakr");
                LyngbakrPlugin.Log.LogInfo("Lyngbakr discovered");
            }

            if (!discovered)
                return;

            // The pin is created once per minimap and only moved after that.
            if (_pin == null)
            {
                _pin = Minimap.instance.AddPin(pos, Minimap.PinType.Boss, "", false, false);
                MapIcon.Apply(_pin);
                _pin.m_doubleSize = true;
            }
            else
            {
                _pin.m_pos = pos;
            }
        }

        /// <summary>Lyngbakr's ZDO, searched for at once if it isn't known yet.</summary>
        internal static ZDO LyngbakrZdo()
        {
            WorldRunner runner = Instance;
            if (ZDOMan.instance == null)
                return null;

            // The cached ZDO is reused while ZDOMan still holds its id.
            if (runner != null && runner._zdo != null && ZDOMan.instance.GetZDO(runner._zdo.m_uid) != null)
                return runner._zdo;

            var found = new List<ZDO>();
            int index = 0;
            // Unlike ContinueSearch, this finishes the iterative search in one call, capped at
            // 100000 steps, so a console command gets an answer at once. The first match is cached
            // on the runner.
            for (int i = 0; i < 100000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Lyngbakr", found, ref index); i++)
            {
            }

            ZDO z = found.Count > 0 ? found[0] : null;
            if (runner != null && z != null)
                runner._zdo = z;
            return z;
        }

        private void ContinueSearch()
        {
            // A new search resets the list and cursor. An unfinished one resumes where the last
            // tick left off.
            if (!_searching)
            {
                _search.Clear();
                _searchIndex = 0;
                _searching = true;
            }

            // Returns while the scan is unfinished. When it completes, the first match becomes
            // _zdo; an empty result leaves _zdo null, so the next tick starts a new search.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Lyngbakr", _search, ref _searchIndex))
                return;

            _searching = false;
            if (_search.Count > 0)
                _zdo = _search[0];
        }

        private readonly List<ZDO> _search = new List<ZDO>();
        /// <summary>
        /// Attached pieces and moored boats from the last 30 s scan. ServerSync moves them between
        /// scans and compares their counts to spot changes.
        /// </summary>
        private readonly List<ZDO> _attached = new List<ZDO>();
        private readonly List<ZDO> _moored = new List<ZDO>();

        /// <summary>
        /// Stamped into 'lyng_sync' on each ZDO that ServerSync moves, and raised by one per pass.
        /// </summary>
        private int _syncCounter;
        /// <summary>
        /// Time.time of the next full scan; 0 forces one on the next pass.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Clock state passed by ref to Motion.Tick, and reset to -1 by each spawn check.
        /// </summary>
        private float _lastClock = -1f;
        /// <summary>
        /// Time.time after which the portal log is written again even when nothing has changed.
        /// </summary>
        private float _nextPortalLog;

        // A key rather than one field per world, or the file fills up with stale worlds.
        private static string DiscoveredKeyHere => ZNet.instance != null
            ? $"{DiscoveredKey}_{ZNet.instance.GetWorldUID()}"
            : DiscoveredKey;

        /// <summary>
        /// Only the key's presence is checked, not its value. The key includes the current world
        /// UID, for example 'lyngbakr_discovered_12345', so discovery in one world doesn't count in
        /// another.
        /// </summary>
        internal static bool IsDiscovered(Player p)
        {
            // Saved on the character, so it's still there after a relog or a reload.
            return p.m_customData.ContainsKey(DiscoveredKeyHere);
        }

        /// <summary>
        /// Stores '1' under this world's key; calling it again just overwrites the same entry.
        /// </summary>
        internal static void SetDiscovered(Player p)
        {
            p.m_customData[DiscoveredKeyHere] = "1";
        }

        /// <summary>Where Lyngbakr is, once his ZDO has been found.</summary>
        internal Vector3? KnownPosition
        {
            get
            {
                // Null until map tracking or LyngbakrZdo has cached his ZDO; no search is started
                // here.
                if (_zdo == null)
                    return null;
                Motion.Pose(_zdo, out Vector3 p, out _);
                return p;
            }
        }

        /// <summary>
        /// Try a range of deck seeds on this one screen only - nothing is changed or saved - so a build that
        /// looks good on them is the one to use.
        /// </summary>
        private static IEnumerator Scout(Terminal ctx, LyngbakrBody body, int from, int to,
            float minPlains, float minMist)
        {
            // Every seed's line is written to the file, but only seeds that meet all three
            // conditions become hits.
            var lines = new List<string>();
            var hits = new List<(int seed, float plains, float mist, int roots, string line)>();
            ctx.AddString($"Trying deck seeds {from}-{to}; his back will flicker while it runs...");

            // Set before the try, so the finally clears it whether the loop finishes or breaks
            // off.
            DeckTerrain.Scouting = true;
            try
            {
                for (int seed = from; seed <= to; seed++)
                {
                    // Stop if you've left Lyngbakr.
                    if (LyngbakrBody.Instance != body)
                        yield break;

                    // ScoutSeed makes RebuildDeck use this seed without storing it. One frame is
                    // then yielded before the deck is measured.
                    WorldSettings.ScoutSeed = seed;
                    body.RebuildDeck();
                    yield return null;

                    DeckTerrain terrain = DeckTerrain.Instance;
                    // If no deck terrain exists after the rebuild, the seed is skipped and gets no
                    // line.
                    if (terrain == null) continue;

                    var counts = new Dictionary<string, int>();
                    // Populate's locator work is spread over frames; finish it here, since nothing else is running.
                    System.Collections.IEnumerator e = terrain.Populate(terrain.Signature, counts);
                    // Draining the enumerator runs Populate to completion in this frame and fills
                    // counts by object name.
                    while (e.MoveNext()) { }

                    terrain.BiomeShare.TryGetValue(Heightmap.Biome.Plains, out float plains);
                    terrain.BiomeShare.TryGetValue(Heightmap.Biome.Mistlands, out float mist);
                    // Roots are the summed counts of names containing both 'yggdrasil' and 'root',
                    // case-insensitively.
                    int roots = counts.Where(kv => kv.Key.IndexOf("yggdrasil", StringComparison.OrdinalIgnoreCase) >= 0
                                                   && kv.Key.IndexOf("root", StringComparison.OrdinalIgnoreCase) >= 0)
                                      .Sum(kv => kv.Value);

                    // The line lists biome shares largest first, then the root total, then every
                    // yggdrasil-named object with its count.
                    string line = $"seed {seed}: " +
                                  string.Join(", ", terrain.BiomeShare.OrderByDescending(kv => kv.Value)
                                                           .Select(kv => $"{kv.Key} {kv.Value:F0}%")) +
                                  $"; Yggdrasil roots {roots}; " +
                                  string.Join(", ", counts.Where(kv => kv.Key.IndexOf("yggdrasil", StringComparison.OrdinalIgnoreCase) >= 0)
                                                          .Select(kv => $"{kv.Key} x{kv.Value}"));
                    lines.Add(line);

                    // Example with the default minima: Plains 24%, Mistlands 19% and 3 roots is
                    // not a hit, because Mistlands is under 20%.
                    if (roots > 0 && plains >= minPlains && mist >= minMist)
                        hits.Add((seed, plains, mist, roots, line));

                    // Progress is reported every 25 seeds, counted from the start: with from = 1
                    // it reports at seeds 25, 50, 75 and so on.
                    if ((seed - from) % 25 == 24)
                        ctx.AddString($"...seed {seed}, {hits.Count} found so far");
                }
            }
            finally
            {
                // Clearing the scout seed lets RebuildDeck use the stored seed again.
                WorldSettings.ScoutSeed = null;
                DeckTerrain.Scouting = false;
                // Back to the saved seed.
                if (LyngbakrBody.Instance == body)
                    body.RebuildDeck();
            }

            // The balanced ones first: Plains and Mistlands both.
            List<(int seed, float plains, float mist, int roots, string line)> best = hits
                .OrderByDescending(h => Math.Min(h.plains, h.mist))
                .ThenByDescending(h => h.roots)
                .Take(10)
                .ToList();

            // Reached only when the loop runs to the end; leaving him mid-run skips the file and
            // the results. Hits rank by the weaker of their two shares, so 30/22 scores 22 and
            // 25/25 scores 25 and ranks first. Ties go to more roots, and at most ten are kept.
            // The file holds those ten, a blank line, then every seed's line.
            try
            {
                File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "LyngbakrScout.txt"),
                    new[] { $"Deck seeds {from}-{to} (at least {minPlains}% Plains and {minMist}% Mistlands, with a Yggdrasil root):" }
                        .Concat(best.Select(h => h.line))
                        .Concat(new[] { "", "All seeds:" })
                        .Concat(lines));
            }
            catch (Exception e)
            {
                // A write failure is only logged; the console results below are still shown.
                LyngbakrPlugin.Log.LogWarning($"Couldn't write LyngbakrScout.txt: {e.Message}");
            }

            // Suggests the next range of the same width: after 1-200 it proposes 'lyng_scout 201
            // 400'.
            if (best.Count == 0)
                ctx.AddString($"No seed in {from}-{to} had at least {minPlains}% Plains, {minMist}% Mistlands and a Yggdrasil " +
                              $"root. Try another range (lyng_scout {to + 1} {to + 1 + (to - from)}).");

            foreach ((int seed, _, _, _, string line) in best)
            {
                ctx.AddString(line);
                LyngbakrPlugin.Log.LogInfo($"lyng_scout: {line}");
            }

            // best is sorted, so its first entry is the top pick.
            if (best.Count > 0)
                ctx.AddString($"Use one with: lyng_seed {best[0].seed}");
        }

        /// <summary>
        /// For removing the mod: every piece on his back plus his own ZDO, and forget the world ever
        /// spawned him.
        /// </summary>
        private static int RemoveFromWorld()
        {
            // Removes every attached ZDO known on this machine plus his own ZDO, then marks the
            // world so he isn't spawned again. It returns the number of pieces, not counting him.
            Dictionary<ZDOID, ZDO> objects =
                AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID")(ZDOMan.instance);

            List<ZDO> remove = objects.Values.Where(z => z.GetInt("lyng_attached", 0) == 1).ToList();
            int count = remove.Count;

            // Found via LyngbakrZdo, which may search synchronously. He is added after count is
            // taken.
            ZDO lyng = LyngbakrZdo();
            if (lyng != null)
                remove.Add(lyng);

            foreach (ZDO z in remove)
            {
                ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                // Each one is claimed by this session, then destroyed through its loaded object
                // or, if not loaded, by its ZDO.
                z.SetOwner(ZDOMan.GetSessionID());
                if (nv != null)
                    ZNetScene.instance.Destroy(nv.gameObject);
                else
                    ZDOMan.instance.DestroyZDO(z);
            }

            // These follow the deck, which has just been taken away.
            foreach (ZDO z in objects.Values.Where(z => z.GetInt("lyng_moored", 0) == 1).ToList())
                z.Set("lyng_moored", 0);

            // The global key that EnsureSpawned checks. With no Lyngbakr ZDO left, later sessions
            // stop there.
            ZoneSystem.instance?.SetGlobalKey(RemovedKey);
            // Stops this runner's coroutines, including ServerSync, so the loop no longer moves
            // the destroyed ZDOs.
            if (Instance != null)
                Instance.StopAllCoroutines();

            LyngbakrPlugin.Log.LogInfo($"Lyngbakr removed from the world with {count} objects on his back");
            return count;
        }

        /// <summary>
        /// Pieces of the same prefab at the same spot on him are copies of one piece.
        /// Keeps the one with the portal connection, else the one with the lowest id.
        /// </summary>
        private static void RemoveDuplicates(List<ZDO> found)
        {
            // Groups by prefab hash, local position in centimetres and local rotation in whole
            // degrees mod 360. Example: lyng_lpos (1.234, 0.5, -2.0) becomes (123, 50, -200). Only
            // groups with more than one member are kept.
            List<IGrouping<(int, int, int, int, int, int, int), ZDO>> pairs = found
                .GroupBy(z =>
                {
                    Vector3 p = z.GetVec3("lyng_lpos", Vector3.zero);
                    Vector3 r = z.GetVec3("lyng_lrot", Vector3.zero);
                    return (z.GetPrefab(),
                            Mathf.RoundToInt(p.x * 100f), Mathf.RoundToInt(p.y * 100f), Mathf.RoundToInt(p.z * 100f),
                            Mathf.RoundToInt(r.x) % 360, Mathf.RoundToInt(r.y) % 360, Mathf.RoundToInt(r.z) % 360);
                })
                .Where(g => g.Count() > 1)
                .ToList();
            if (pairs.Count == 0)
                return;

            // Gives the prefab name for the log, or the raw hash if no prefab is registered under
            // it.
            string Name(int hash)
            {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                return p != null ? p.name : hash.ToString();
            }

            int removed = 0;
            var remove = new HashSet<ZDO>();
            foreach (IGrouping<(int, int, int, int, int, int, int), ZDO> g in pairs)
            {
                // Picks the keeper: a copy with a portal connection first, then the lowest UserID,
                // then the lowest ID, so the same group yields the same keeper on every scan.
                ZDO keep = g.OrderByDescending(z => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) !=
                                                    ZDOID.None)
                    .ThenBy(z => (long)z.m_uid.UserID)
                    .ThenBy(z => z.m_uid.ID)
                    .First();

                LyngbakrPlugin.Log.LogWarning(
                    $"{g.Count()} copies of {Name(g.Key.Item1)} at one spot on him; keeping {keep.m_uid}");

                foreach (ZDO z in g)
                {
                    if (ReferenceEquals(z, keep))
                        continue;
                    // The other copies are claimed and destroyed by ZDO, and collected so found
                    // can be pruned afterwards.
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                    remove.Add(z);
                    removed++;
                }
            }

            // Drops the destroyed copies from the caller's list, so ServerSync stores only the
            // survivors in _attached.
            found.RemoveAll(z => remove.Contains(z));
            LyngbakrPlugin.Log.LogWarning($"Removed {removed} duplicated pieces from Lyngbakr");
        }

        private static string Compass(Vector3 d)
        {
            string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Atan2(x, z) gives the bearing from north (+z) turning toward east (+x). Adding 360
            // and taking the remainder maps it into 0-360.
            float angle = (Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 360f) % 360f;
            // Rounds to the nearest of eight 45° sectors, and % 8 folds bearings of 337.5° and
            // above back to north. Example: 100° / 45 = 2.2, which rounds to 2, 'east'.
            return names[Mathf.RoundToInt(angle / 45f) % 8];
        }

        /// <summary>
        /// The host's loop: finds what is built and moored on Lyngbakr, moves his ZDO along his clock
        /// and keeps the pieces and boats with him.
        /// </summary>
        private IEnumerator ServerSync(ZDO lyng)
        {
            // Reflection accessor for all known ZDOs, read afresh at each scan.
            AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> objects =
                AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

            // Ends when the world unloads or his ZDO disappears; otherwise each pass waits two
            // seconds at its end.
            while (ZDOMan.instance != null && ZNet.instance != null)
            {
                if (ZDOMan.instance.GetZDO(lyng.m_uid) == null)
                {
                    LyngbakrPlugin.Log.LogWarning("Lyngbakr's ZDO is gone");
                    yield break;
                }

                if (Time.time >= _nextScan)
                {
                    // The next scan is due in 30 s unless RequestScan zeroes it.
                    _nextScan = Time.time + 30f;

                    // A big world holds many ZDOs, so give the rest of the game a chance in between.
                    var allZdos = objects(ZDOMan.instance).Values.ToList();
                    var found = new List<ZDO>();
                    var moored = new List<ZDO>();
                    for (int i = 0; i < allZdos.Count; i++)
                    {
                        // Entries with an unset id are skipped, and a ZDO marked attached is never
                        // also listed as moored.
                        if (!allZdos[i].m_uid.IsNone())
                        {
                            if (allZdos[i].GetInt("lyng_attached", 0) == 1) found.Add(allZdos[i]);
                            else if (allZdos[i].GetInt("lyng_moored", 0) == 1) moored.Add(allZdos[i]);

                            // Yields a frame at entries 4999, 9999 and so on, so a full scan can
                            // span several frames.
                            if (i % 5000 == 4999)
                                yield return null;
                        }
                    }

                    // Because the scan spans frames, entries are checked again. Attached confirms
                    // each is still the live, attached ZDO, moored ones must still carry their
                    // mark, and Distinct drops repeats.
                    found = found.Where(Attached).Distinct().ToList();
                    moored = moored.Where(z => !z.m_uid.IsNone() && z.GetInt("lyng_moored", 0) == 1).Distinct().ToList();

                    // Copies of one piece at one spot on him are dropped.
                    if (found.Count != _attached.Count)
                        RemoveDuplicates(found);

                    // Checked after deduplication, so the log reports the count that remains.
                    if (found.Count != _attached.Count)
                        LyngbakrPlugin.Log.LogInfo($"{found.Count} pieces are built on Lyngbakr");

                    // Once on a change and then every couple of minutes, so a human can say whether the world agrees.
                    if (found.Count != _attached.Count || Time.time >= _nextPortalLog)
                    {
                        // The portal log repeats every 120 s, or sooner when the piece count
                        // changes.
                        _nextPortalLog = Time.time + 120f;
                        LogPortals(lyng, found);
                    }

                    if (moored.Count != _moored.Count)
                        LyngbakrPlugin.Log.LogInfo($"{moored.Count} boats are moored alongside Lyngbakr");

                    // The fresh lists replace the old ones, and the moves below use them until the
                    // next scan.
                    _attached.Clear();
                    _attached.AddRange(found);
                    _moored.Clear();
                    _moored.AddRange(moored);
                }

                // Publish first, so whoever takes him over reads what we wrote.
                if (Motion.MayWrite(lyng))
                    WorldSettings.Publish(lyng);

                // Advances his clock. Pose then gives the position and rotation for this moment,
                // used by every move below.
                Motion.Tick(lyng, ref _lastClock);
                Motion.Pose(lyng, out Vector3 pos, out Quaternion rot);

                // PieceOwnership gets the pose before Assign, which returns how many pieces
                // changed owner; more than 20 in one pass is logged.
                PieceOwnership.SetPose(pos, rot);
                int shifted = PieceOwnership.Assign(lyng, _attached, Attached);
                if (shifted > 20)
                    LyngbakrPlugin.Log.LogInfo($"{shifted} of Lyngbakr's pieces changed hands");

                // His ZDO is force-sent on every pass, whether or not it moved.
                ZDOMan.instance.ForceSendZDO(lyng.m_uid);

                _syncCounter++;

                // His ZDO is rewritten only when MayWrite allows it and it is more than 1 m from
                // his clock position; sqrMagnitude over 1 is the same test.
                if (Motion.MayWrite(lyng, pos))
                {
                    Vector3 offset = lyng.GetPosition() - pos;
                    if (offset.sqrMagnitude > 1f)
                    {
                        lyng.SetPosition(pos);
                        lyng.SetRotation(rot);
                        lyng.Set("lyng_sync", _syncCounter);
                    }
                }

                foreach (ZDO z in _attached)
                {
                    // Pieces that stopped being attached or vanished since the scan are skipped
                    // until the next scan drops them.
                    if (!Attached(z) || ZDOMan.instance.GetZDO(z.m_uid) == null)
                        continue;

                    // The portal check runs for each live attached piece, before the write check.
                    PortalSectors.Check(z);

                    if (!Motion.MayWrite(z, pos))
                        continue;

                    Vector3 off = z.GetPosition() - pos;
                    // A piece's ZDO is moved only when it is more than 32 m from his centre (1024
                    // = 32²), and then onto his centre point without rotation.
                    if (off.sqrMagnitude <= 1024f) continue;
                    z.SetPosition(pos);
                    z.Set("lyng_sync", _syncCounter);
                }

                foreach (ZDO z in _moored)
                {
                    if (ZDOMan.instance.GetZDO(z.m_uid) == null || z.GetInt("lyng_moored", 0) != 1)
                        continue;

                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    // A loaded boat's ZDO is never written here; it only gets the physics
                    // correction below.
                    if (nv != null)
                    {
                        // Loaded here while his body isn't: the owner puts an empty boat that has drifted
                        // far back onto its spot on his back. Boats with someone aboard are left alone.
                        if (LyngbakrBody.Instance == null && z.IsOwner())
                        {
                            var ship = nv.GetComponent<Ship>();
                            var shipBody = nv.GetComponent<Rigidbody>();
                            if (ship != null && shipBody != null && !ship.HasPlayerOnboard())
                            {
                                // The mooring spot in world space is his position plus the stored
                                // local offset turned by his rotation. Example: pos (1000, 30,
                                // 2000), a 90° yaw and offset (0, 0, 10) give (1010, 30, 2000).
                                Vector3 settled = pos + rot * z.GetVec3("lyng_moor_lpos", Vector3.zero);
                                // Only horizontal drift over 40 m counts. The boat keeps its
                                // current height and loses its velocity when put back.
                                if (new Vector2(settled.x - shipBody.position.x, settled.z - shipBody.position.z).magnitude > 40f)
                                {
                                    shipBody.position = new Vector3(settled.x, shipBody.position.y, settled.z);
                                    shipBody.rotation = rot *
                                        Quaternion.Euler(z.GetVec3("lyng_moor_lrot", Vector3.zero));
                                    shipBody.linearVelocity = Vector3.zero;
                                }
                            }
                        }
                        continue;
                    }
                    // An unloaded boat owned by another peer is left to that peer; one that is
                    // unowned or ours is moved here.
                    if (z.HasOwner() && !z.IsOwner()) continue;

                    Vector3 moorPos = pos + rot * z.GetVec3("lyng_moor_lpos", Vector3.zero);
                    // Keep the boat's own height.
                    moorPos.y = z.GetPosition().y;
                    Vector3 off = z.GetPosition() - moorPos;
                    // Boats already within 1 m of the spot aren't rewritten.
                    if (off.sqrMagnitude <= 1f) continue;
                    z.SetPosition(moorPos);
                    z.SetRotation(rot * Quaternion.Euler(z.GetVec3("lyng_moor_lrot", Vector3.zero)));
                    z.Set("lyng_sync", _syncCounter);
                }

                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>A random spot of deep open ocean within the configured distances from the world's centre.</summary>
        private static Vector3? FindDeepOcean()
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null)
                return null;

            float sea = ZoneSystem.instance.m_waterLevel;
            float min = LyngbakrPlugin.MinDistanceFromCenter.Value;
            // Keeps the ring at least 100 m wide: with min 3000 and a configured max of 3050, max
            // becomes 3100.
            float max = Mathf.Max(min + 100f, LyngbakrPlugin.MaxDistanceFromCenter.Value);

            // Up to 5000 random tries; returns null if none passes.
            for (int attempt = 0; attempt < 5000; attempt++)
            {
                // A random direction and distance on the ring around the world origin.
                float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                float dist = UnityEngine.Random.Range(min, max);
                var pos = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);

                if (wg.GetBiome(pos) != Heightmap.Biome.Ocean)
                    continue;

                float depth = wg.GetHeight(pos);
                // The terrain here must be at least 25 m below sea level.
                if (depth > sea - 25f)
                    continue;

                bool clear = true;
                // Twelve probes at 30° steps on a 300 m circle must all lie at least 12 m below
                // sea level.
                for (int i = 0; i < 12 && clear; i++)
                {
                    float a = i * Mathf.PI / 6f;
                    var check = pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 300f;
                    if (wg.GetHeight(check) > sea - 12f)
                        clear = false;
                }

                if (!clear)
                    continue;

                // The logged depth is the water depth below sea level at the chosen spot.
                LyngbakrPlugin.Log.LogInfo($"Spawn spot found after {attempt + 1} tries: depth {sea - depth:F0} m");
                // Placed at sea level plus the prefab's float offset, not at the terrain height.
                return new Vector3(pos.x, sea + LyngbakrPrefab.FloatOffset, pos.z);
            }

            return null;
        }
    }
}
