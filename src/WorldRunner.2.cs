/*
 * Registers the mod's console commands once, from a Harmony postfix on Terminal.InitTerminal. Each
 * command is a lambda that reads shared state from the rest of WorldRunner: the cached Lyngbakr
 * ZDO (through LyngbakrZdo or Instance.KnownPosition), the per-character discovery flag, and the
 * loaded LyngbakrBody and DeckTerrain singletons. The player-facing command reports his distance
 * and direction. The others inspect or change world data: reshaping the deck with a new seed,
 * scouting seeds in a coroutine, saving a sea map, listing or deleting portals on his back, and
 * removing him from the world. Commands built with isCheat pass that flag; the rest, including
 * portal removal by name, do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    /// <summary>Console commands. Cheat ones are hidden from normal players unless cheats are on.</summary>
    internal partial class WorldRunner
    {
        /// <summary>
        /// The postfix runs each time Terminal.InitTerminal finishes, and all the commands below
        /// are created from it.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class InitTerminalPatch
        {
            /// <summary>
            /// Static, so it outlives any one terminal. It is set on the first postfix and never
            /// cleared, so later InitTerminal calls don't construct the commands a second time.
            /// </summary>
            private static bool _done;

            private static void Postfix()
            {
                if (_done) return;
                _done = true;

                // Prints nothing when there is no local player. The checks run in order. With no
                // known position, his ZDO hasn't been found on this machine yet. With a position
                // but no discovery flag, the player only gets a hint. Otherwise the command shows
                // his distance and compass direction.
                new Terminal.ConsoleCommand("lyngbakr", "- how far away Lyngbakr is, if you've found it",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        // KnownPosition reads only the runner's cached ZDO and never starts a
                        // search. It stays null until the once-a-second map tracking has found
                        // him, and it is his clock pose, not the ZDO's stored position.
                        Vector3? pos = Instance?.KnownPosition;
                        if (p == null) return;
                        if (pos == null)
                            args.Context.AddString("Lyngbakr hasn't been seen in this world yet (still searching, or not spawned).");
                        else if (!IsDiscovered(p))
                            args.Context.AddString("You haven't found Lyngbakr yet. It roams the deep ocean, far from shore.");
                        else
                        {
                            Vector3 d = pos.Value - p.transform.position;
                            // Distance is measured on the ground plane only, so height is ignored.
                            // Example: d = (300, -20, 400) gives 500 m, and Compass turns that
                            // bearing of about 36.9° east of north into 'north-east'.
                            args.Context.AddString($"Lyngbakr is {new Vector2(d.x, d.z).magnitude:F0} m to the {Compass(d)} ({pos.Value.x:F0}, {pos.Value.z:F0}).");
                        }
                    });

                new Terminal.ConsoleCommand("lyngbakr_reveal", "- (cheat) mark Lyngbakr as found for this character, for testing",
                    args =>
                    {
                        if (Player.m_localPlayer == null) return;
                        // Writes this world's discovery key into the character's custom data. The
                        // map pin then appears on the next tracking tick once his ZDO is known,
                        // because pins are only created there.
                        SetDiscovered(Player.m_localPlayer);
                        args.Context.AddString("Lyngbakr revealed on your map.");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_tp", "- (dev) teleport onto Lyngbakr's back",
                    args =>
                    {
                        Player p = Player.m_localPlayer;
                        // May run a blocking search through all ZDOs if the runner hasn't cached
                        // him yet.
                        ZDO lyng = LyngbakrZdo();
                        if (p == null || lyng == null)
                        {
                            args.Context.AddString("Lyngbakr not found.");
                            return;
                        }

                        // 40 m above his centre, so the landing is above whatever stands there.
                        Motion.Pose(lyng, out Vector3 pos, out Quaternion rot);
                        Patches.TeleportOnto(p, Vector3.up * 40f, Quaternion.identity);
                        // The coordinates shown come from his clock pose via Motion.Pose, which
                        // can differ from where his ZDO currently sits.
                        args.Context.AddString($"Teleporting to Lyngbakr at ({pos.x:F0}, {pos.z:F0}).");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_seed", "<number> - (cheat) reshape Lyngbakr's back with a new seed " +
                    "for everyone: new biomes, landforms and scenery (builds and plantings kept)",
                    args =>
                    {
                        // The body is fetched first but is only needed for the reshape. Reading
                        // the current seed works from anywhere in the world.
                        LyngbakrBody body = LyngbakrBody.Instance;
                        ZDO lyng = LyngbakrZdo();
                        if (lyng == null)
                        {
                            args.Context.AddString("Lyngbakr not found.");
                            return;
                        }

                        // With no argument or a non-integer one, such as 'lyng_seed' or 'lyng_seed
                        // abc', the command only prints the seed stored for the deck.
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

                        // Clears the deck terrain, stores the new seed on his ZDO, then rebuilds,
                        // so the rebuild runs after the new seed is stored. The ?. skips the
                        // clearing step when no deck terrain is loaded.
                        DeckTerrain.Instance?.ClearForReseed();
                        WorldSettings.SetDeckSeed(lyng, seed);
                        body.RebuildDeck();
                        args.Context.AddString($"Deck reshaped with seed {seed} (player builds and plantings kept).");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_scout",
                    "[from] [to] [plains%] [mistlands%] - try deck seeds on your own screen only (nothing is " +
                    "changed or saved) and list the ones with Plains, Mistlands and a Yggdrasil root",
                    args =>
                    {
                        LyngbakrBody body = LyngbakrBody.Instance;
                        if (body == null || DeckTerrain.Instance == null)
                        {
                            args.Context.AddString("Go to Lyngbakr first: the deck must be loaded to try seeds.");
                            return;
                        }

                        // A static flag that Scout sets and clears itself, so a second run can't
                        // overlap one that is still changing the deck.
                        if (DeckTerrain.Scouting)
                        {
                            args.Context.AddString("Already scouting.");
                            return;
                        }

                        // Defaults are seeds 1 to 200 with at least 20% Plains and 20% Mistlands.
                        // Given only a start, the range covers 200 seeds, so 'lyng_scout 50' tries
                        // 50-249. A value that fails to parse falls back to its default.
                        int from = args.Length > 1 && int.TryParse(args[1], out int f) ? f : 1;
                        int to = args.Length > 2 && int.TryParse(args[2], out int t) ? t : from + 199;
                        float plains = args.Length > 3 && float.TryParse(args[3], out float p) ? p : 20f;
                        float mist = args.Length > 4 && float.TryParse(args[4], out float m) ? m : 20f;

                        // Runs as a coroutine on the body. Math.Max keeps the range non-empty, so
                        // 'lyng_scout 50 10' tries only seed 50.
                        body.StartCoroutine(Scout(args.Context, body, from, Math.Max(from, to), plains, mist));
                    });

                new Terminal.ConsoleCommand("lyng_seamap",
                    "- save Lyngbakr's sea map of this world to BepInEx\\LyngbakrSeaMap.png: where he " +
                    "can swim, each connected sea in its own colour, his route",
                    args =>
                    {
                        ZDO lyng = LyngbakrZdo();
                        // Both stay null when he isn't found, and the map is then written without
                        // his position or route goal.
                        Vector2? pos = null;
                        Vector2? goal = null;
                        if (lyng != null)
                        {
                            Motion.Pose(lyng, out Vector3 p, out _);
                            pos = new Vector2(p.x, p.z);
                            Vector3 g = lyng.GetVec3("lyng_goal", Vector3.zero);
                            // A stored goal of exactly Vector3.zero is treated as no goal.
                            if (g != Vector3.zero) goal = new Vector2(g.x, g.z);
                        }

                        string path = Path.Combine(Paths.BepInExRootPath, "LyngbakrSeaMap.png");
                        try
                        {
                            // WritePng returns a text summary, which is shown and logged. Any
                            // exception while building or writing the file is caught below and
                            // only reported in the console.
                            string result = OceanMap.WritePng(path, pos, goal, 4);
                            args.Context.AddString(result);
                            args.Context.AddString($"Saved {path}");
                            LyngbakrPlugin.Log.LogInfo($"lyng_seamap: {result}");
                        }
                        catch (Exception e)
                        {
                            args.Context.AddString($"Couldn't save the sea map: {e.Message}");
                        }
                    });

                new Terminal.ConsoleCommand("lyng_portals",
                    "[remove name] - every portal on Lyngbakr your game knows of: where its ZDO is, who " +
                    "owns it, and whether it's loaded and on him. 'remove name' deletes the portals on him " +
                    "with that name that you can't see",
                    args =>
                    {
                        // The name is every word after 'remove', joined with single spaces, so
                        // 'lyng_portals remove my gate' targets 'my gate'. With no word after
                        // 'remove' the command only lists.
                        string removeTag = args.Length >= 3 && args[1] == "remove"
                            ? string.Join(" ", args.Args.Skip(2))
                            : null;
                        int removed = 0;

                        Player p = Player.m_localPlayer;
                        ZDO lyngZdo = LyngbakrZdo();
                        if (p == null || lyngZdo == null || ZNetScene.instance == null)
                        {
                            args.Context.AddString("Lyngbakr not found.");
                            return;
                        }

                        // Distances below are measured from his clock pose, not from his ZDO's
                        // stored position.
                        Motion.Pose(lyngZdo, out Vector3 dataPos, out _);
                        // Null when his body isn't loaded here. Then no portal counts as on him,
                        // so every matching portal is eligible for removal.
                        Transform pieceRoot = LyngbakrBody.Instance?.PieceRoot;
                        // Reads ZDOMan's private ZDO dictionary by reflection. It holds only the
                        // ZDOs this machine knows of, so both passes cover only what this game has
                        // received.
                        var bodyPieces = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID")(ZDOMan.instance).Values;
                        int found = 0;
                        foreach (ZDO z in bodyPieces)
                        {
                            // Only ZDOs marked as attached to his back whose prefab has a
                            // TeleportWorld component count as portals here.
                            if (z.GetInt("lyng_attached", 0) != 1) continue;
                            GameObject prefab2 = ZNetScene.instance.GetPrefab(z.GetPrefab());
                            if (prefab2 == null || prefab2.GetComponent<TeleportWorld>() == null) continue;
                            found++;
                            ZNetView nv2 = ZNetScene.instance.FindInstance(z);
                            Vector3 pos = z.GetPosition();
                            // Each line gives the ZDO's horizontal distance from his clock centre
                            // and its owner. If the portal is loaded, it also says whether it is
                            // active, whether it sits under his piece root, and how far it is from
                            // you.
                            string line = $"{prefab2.name} '{z.GetString("tag", "")}': ZDO {new Vector2(pos.x - dataPos.x, pos.z - dataPos.z).magnitude:F0} m from his centre, " +
                                          $"owner {(z.IsOwner() ? "you" : (z.HasOwner() ? z.GetOwner().ToString() : "none"))}, " +
                                          (nv2 == null
                                              ? $"not loaded"
                                              : $"loaded, {(nv2.gameObject.activeSelf ? "active" : "hidden")}, on him {(pieceRoot != null && nv2.transform.IsChildOf(pieceRoot) ? "yes" : "no")}, {Vector3.Distance(nv2.transform.position, p.transform.position):F0} m from you");
                            args.Context.AddString(line);
                            LyngbakrPlugin.Log.LogInfo($"lyng_portals: {line}");

                            // A portal counts as seen only when it is loaded, active in the
                            // hierarchy and parented under his piece root. Only portals that fail
                            // this test can be removed.
                            bool onHim = nv2 != null && nv2.gameObject.activeInHierarchy &&
                                         pieceRoot != null && nv2.transform.IsChildOf(pieceRoot);
                            if (removeTag != null && !onHim &&
                                string.Equals(z.GetString("tag", ""), removeTag, StringComparison.OrdinalIgnoreCase))
                            {
                                // Ownership is taken first. A loaded portal is destroyed through
                                // its scene object; otherwise its ZDO is destroyed directly.
                                z.SetOwner(ZDOMan.GetSessionID());
                                if (nv2 != null)
                                    ZNetScene.instance.Destroy(nv2.gameObject);
                                else
                                    ZDOMan.instance.DestroyZDO(z);
                                removed++;
                                LyngbakrPlugin.Log.LogInfo($"lyng_portals: removed the unseen portal '{removeTag}'");
                            }
                        }
                        if (found == 0)
                            args.Context.AddString("Your game knows of no portal on Lyngbakr.");

                        // This summary goes to the log only. It puts his clock pose next to his
                        // ZDO position, owner and route values.
                        Vector3 dp = lyngZdo.GetPosition();
                        string summary =
                            $"Lyngbakr by his clock at ({dataPos.x:F0}, {dataPos.z:F0}), his ZDO at ({dp.x:F0}, {dp.z:F0}), " +
                            $"owner {(lyngZdo.IsOwner() ? "you" : (lyngZdo.HasOwner() ? lyngZdo.GetOwner().ToString() : "none"))}, " +
                            $"route {lyngZdo.GetInt("lyng_route_v", 1)} dist {Motion.Distance(lyngZdo):F0} m; " +
                            $"you at ({p.transform.position.x:F0}, {p.transform.position.z:F0})";
                        LyngbakrPlugin.Log.LogInfo($"lyng_portals: {summary}");

                        int seen = 0;
                        // Second pass: counts the attached ZDOs and logs portals that are not
                        // attached but lie within 3000 m of his clock centre, measured
                        // horizontally.
                        foreach (ZDO z in bodyPieces)
                        {
                            if (z.GetInt("lyng_attached", 0) == 1)
                            {
                                seen++;
                                continue;
                            }
                            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                            if (prefab == null || prefab.GetComponent<TeleportWorld>() == null) continue;
                            Vector3 pos = z.GetPosition();
                            float dist = new Vector2(pos.x - dataPos.x, pos.z - dataPos.z).magnitude;
                            if (dist >= 3000f) continue;
                            LyngbakrPlugin.Log.LogInfo($"lyng_portals: unattached {prefab.name} '{z.GetString("tag", "")}' {z.m_uid} at ({pos.x:F0}, {pos.z:F0}), {dist:F0} m from his centre");
                        }
                        LyngbakrPlugin.Log.LogInfo($"lyng_portals: your game knows {seen} pieces on him");

                        // A client that removed nothing itself asks the server instead. The server
                        // removes every attached portal with that name, whatever anyone can see.
                        // Clearing removeTag afterwards suppresses the local result message.
                        if (removeTag != null && removed == 0 && ZNet.instance != null &&
                            !ZNet.instance.IsServer())
                        {
                            WorldRunner.AskServerToRemovePortal(removeTag);
                            args.Context.AddString($"Asked the server to remove every portal named '{removeTag}' on Lyngbakr. Build a new one with that name and it will connect.");
                            removeTag = null;
                        }
                        if (removeTag != null)
                            args.Context.AddString(removed > 0
                                ? $"Removed {removed} unseen portal(s) named '{removeTag}'. A new portal with that name will connect now."
                                : $"No unseen portal named '{removeTag}' on him (portals you can see are left alone).");
                    });

                new Terminal.ConsoleCommand("lyng_remove", "- (cheat, host only) before uninstalling the " +
                    "mod: remove Lyngbakr and everything on his back from this world, for good",
                    args =>
                    {
                        // Refused on clients. On the host the command also needs the exact word
                        // 'confirm' as its first argument.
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

                        // The count covers the pieces on his back and excludes his own ZDO, which
                        // RemoveFromWorld deletes as well.
                        args.Context.AddString($"Removed Lyngbakr and {RemoveFromWorld()} objects on his back. Save, quit and remove the mod now.");
                    }, isCheat: true);

                new Terminal.ConsoleCommand("lyng_near",
                    "- what the networked objects within 15 m are, and whether they ride on Lyngbakr (for bug reports)",
                    args =>
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null || ZNetScene.instance == null)
                            return;

                        // Null when his body isn't loaded, and every line then reads 'on him no'.
                        Transform root = LyngbakrBody.Instance?.PieceRoot;
                        // SceneInstances exposes ZNetScene's loaded views. This keeps those with a
                        // ZDO that are not the player and lie within 15 m, sorted nearest first,
                        // with at most eight kept.
                        List<ZNetView> near = SceneInstances(ZNetScene.instance).Values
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
                            // 'physics' means some rigidbody, including ones in inactive children,
                            // is not kinematic. 'settles' marks a StaticPhysics component.
                            bool physics = nv.GetComponentsInChildren<Rigidbody>(true).Any(rb => !rb.isKinematic);
                            string line =
                                $"{nv.name} {Vector3.Distance(nv.transform.position, player.transform.position):F1} m: " +
                                $"attached {z.GetInt("lyng_attached", 0)}, " +
                                $"his scenery {z.GetInt("lyng_scenery_obj", 0)}, " +
                                $"on him {(root != null && nv.transform.IsChildOf(root) ? "yes" : "no")}, " +
                                $"owner {(z.IsOwner() ? "you" : (z.HasOwner() ? "other" : "none"))}, " +
                                $"active {nv.gameObject.activeInHierarchy}" +
                                (physics ? ", physics" : "") +
                                (nv.GetComponent<StaticPhysics>() != null ? ", settles" : "");
                            args.Context.AddString(line);
                            LyngbakrPlugin.Log.LogInfo($"lyng_near: {line}");
                        }
                    });

                new Terminal.ConsoleCommand("lyng_scenery",
                    "- (cheat) scatter the trees and rocks on Lyngbakr's back again from scratch",
                    args =>
                    {
                        DeckTerrain terrain = DeckTerrain.Instance;
                        if (terrain == null)
                        {
                            args.Context.AddString("Lyngbakr's deck isn't loaded nearby.");
                            return;
                        }

                        // Only starts the regeneration, so the message says the scatter is in
                        // progress, not finished.
                        terrain.RegenerateScenery();
                        args.Context.AddString("Re-scattering the scenery...");
                    }, isCheat: true);
            }
        }
    }
}
