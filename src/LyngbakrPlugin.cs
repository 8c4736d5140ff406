/*
 * The BepInEx plugin: binds the config, applies every Harmony patch in this assembly and puts the
 * WorldRunner on a GameObject that survives scene loads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    [BepInPlugin(Guid, "Lyngbakr", "1.0.0")]
    public class LyngbakrPlugin : BaseUnityPlugin
    {
        internal const string Guid = "lyngbakr";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> MinDistanceFromCenter;
        internal static ConfigEntry<float> MaxDistanceFromCenter;
        internal static ConfigEntry<float> DiscoverRadius;
        internal static ConfigEntry<float> Speed;

        private void Awake()
        {
            Log = Logger;
            MinDistanceFromCenter = Config.Bind("Spawn", "MinDistanceFromCenter", 2500f,
                "Nearest he rises to the world's centre, in metres");
            MaxDistanceFromCenter = Config.Bind("Spawn", "MaxDistanceFromCenter", 7500f,
                "Farthest he rises from the world's centre, in metres (the world's radius is 10000)");
            DiscoverRadius = Config.Bind("Discovery", "DiscoverRadius", 300f,
                "How near a player must come to find him, in metres");
            Speed = Config.Bind("Motion", "Speed", 2f, "His swimming speed, in metres a second");

            new Harmony(Guid).PatchAll(typeof(LyngbakrPlugin).Assembly);

            GameObject runner = new GameObject("LyngbakrRunner");
            DontDestroyOnLoad(runner);
            runner.AddComponent<WorldRunner>();
            Log.LogInfo("Lyngbakr is loaded");
        }
    }
}
