// Test helper: boots the stand-in game with the mod loaded as the example host does, in a fresh
// folder, and reads the log and the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lyngbakr.Tests
{
    internal static class World
    {
        internal static readonly List<string> Log = new List<string>();
        /// <summary>Every line of the run, over all worlds.</summary>
        internal static readonly List<string> Seen = new List<string>();
        internal static string Dir;

        static World()
        {
            BepInEx.Logging.Logger.Listeners.Add(new CallbackLogListener(line => { Log.Add(line); Seen.Add(line); }));
        }

        /// <summary>A new world in a new folder, the mod loaded, cheats on unless asked not to.</summary>
        internal static void Start(int seed = 42, bool cheats = true)
        {
            Dir = Path.Combine(Path.GetTempPath(), "lyngbakr-tests", Guid.NewGuid().ToString("N"));
            Load(seed);
            if (cheats)
            {
                Run("devcommands");
            }
        }

        /// <summary>Saves and quits, then starts the same world again from its save.</summary>
        internal static void Restart()
        {
            StandInGame.Quit();
            Load(0);
        }

        /// <summary>Boots the game in this folder and starts that world, the mod loaded again.</summary>
        internal static void Load(int seed, string world = "Test")
        {
            // each load applies the plugin's patches again, as a fresh game would once
            new Harmony(LyngbakrPlugin.Guid).UnpatchAll(LyngbakrPlugin.Guid);
            Log.Clear();
            // the engine's random is seeded from the clock; each world runs the same way every time
            UnityEngine.Random.InitState(seed);
            StandInGame.Boot(Dir);
            BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(LyngbakrPlugin).Assembly);
            StandInGame.StartWorld(world, seed);
        }

        internal static List<string> Run(string line) => StandInGame.Run(line);

        internal static void Wait(float seconds) => StandInGame.Step(seconds);

        /// <summary>His ZDO, once he has risen.</summary>
        internal static ZDO Him()
        {
            Assert.True(StandInGame.StepUntil(() => WorldRunner.LyngbakrZdo() != null, 60f), "Lyngbakr never rose");
            return WorldRunner.LyngbakrZdo();
        }

        internal static Vector3 Pose(ZDO him)
        {
            Motion.Pose(him, out Vector3 pos, out _);
            return pos;
        }

        /// <summary>Teleports the local player onto his back and waits until the deck is there.</summary>
        internal static LyngbakrBody OnHisBack()
        {
            Him();
            Run("lyng_tp");
            Assert.True(StandInGame.StepUntil(() => DeckTerrain.Instance != null &&
                LyngbakrBody.Instance.NearFootprint(Player.m_localPlayer.transform.position), 30f), "not on his back");
            return LyngbakrBody.Instance;
        }

        internal static List<ZDO> Zdos(Func<ZDO, bool> which) =>
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID")(ZDOMan.instance).Values.Where(which).ToList();

        internal static bool Logged(string part) => Log.Any(l => l.Contains(part));
    }
}
