using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    // Nothing spawns on the deck by itself, so a version of the biome's own spawn tables runs up here instead. New
    // herds arrive periodically on open ground, and any untamed deck animal that loads away from the body is removed.
    internal static class DeckAnimals
    {
        internal const string KeyDeckAnimal = "lyng_deck_animal";

        private const float Interval = 20f;
        private const int MaxOnDeck = 8;
        private const float MinPlayerDistance = 20f;
        private static float _timer = Interval;

        // Read straight off the game's own tables, not written here a second time. Passive animals, bosses put to one side.
        private static List<SpawnSystem.SpawnData> _peaceful;
        private static List<SpawnSystem.SpawnData> Peaceful()
        {
            if (_peaceful != null) return _peaceful;

            GameObject ctrl = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneCtrlPrefab : null;
            SpawnSystem sys = ctrl != null ? ctrl.GetComponent<SpawnSystem>() : null;
            if (sys == null) return null;

            _peaceful = sys.m_spawnLists.SelectMany(l => l.m_spawners).Where(s => s.m_enabled && s.m_prefab != null && IsPeaceful(s)).ToList();

            LyngbakrPlugin.Log.LogInfo("Peaceful animals for his back: " + (_peaceful.Count == 0 ? "none" : string.Join(", ",
                _peaceful.Select(s => $"{s.m_prefab.name} ({s.m_biome})").Distinct())));
            return _peaceful;
        }

        private static bool IsPeaceful(SpawnSystem.SpawnData s)
        {
            Character ch = s.m_prefab.GetComponent<Character>();
            BaseAI ai = s.m_prefab.GetComponent<BaseAI>();
            if (ch == null || ai == null || ch.IsBoss() || ch.m_flying || ai.m_randomFly || ai.m_serpentMovement) return false;
            // Spawns that need open water beneath them are left out.
            if (s.m_minOceanDepth != s.m_maxOceanDepth && s.m_minOceanDepth > 0f) return false;
            // Spawns that hunt the player are left out.
            if (s.m_huntPlayer) return false;
            return ai is AnimalAI || ch.m_faction == Character.Faction.AnimalsVeg || ai.m_passiveAggresive;
        }

        internal static void Tick(LyngbakrBody body)
        {
            if ((_timer -= 1f) > 0f) return;
            _timer = Interval;

            DeckTerrain deck = DeckTerrain.Instance;
            List<SpawnSystem.SpawnData> animals = Peaceful();
            if (deck == null || animals == null || animals.Count == 0 || ZNetScene.instance == null) return;

            try { TrySpawn(body, deck, animals); }
            catch (Exception e) { LyngbakrPlugin.Log.LogError($"Deck animal spawn failed: {e}"); }
        }

        private static void TrySpawn(LyngbakrBody body, DeckTerrain deck, List<SpawnSystem.SpawnData> animals)
        {
            List<Character> existing = Character.GetAllCharacters()
                .Where(ch => ch != null && !ch.IsPlayer()
                    && ch.GetComponent<ZNetView>()?.GetZDO() is ZDO zdo && zdo.GetBool(KeyDeckAnimal, false)
                    && body.NearFootprint(ch.transform.position))
                .ToList();
            if (existing.Count >= MaxOnDeck) return;

            if (!deck.RandomGroundPoint(out Vector3 point, out Vector3 normal)) return;
            Heightmap.Biome biome = deck.BiomeAt(point);

            List<SpawnSystem.SpawnData> fits = animals.Where(s => (s.m_biome & biome) != 0 && Allowed(s, point, normal)).ToList();
            if (fits.Count == 0) return;

            SpawnSystem.SpawnData spawn = fits[UnityEngine.Random.Range(0, fits.Count)];
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance) return;

            // "Max spawned" in the tables counts over a whole meadow, not a box this small — here that's one player's worth.
            if (existing.Count(ch => Utils.GetPrefabName(ch.gameObject) == spawn.m_prefab.name) >= Mathf.Max(1, spawn.m_maxSpawned)) return;

            int  count    = Mathf.Clamp(UnityEngine.Random.Range(spawn.m_groupSizeMin, spawn.m_groupSizeMax + 1), 1, MaxOnDeck - existing.Count);
            for (int i = 0; i < count; ++i)
            {
                Vector3 p = point;
                if (i > 0)
                {
                    Vector2 off = UnityEngine.Random.insideUnitCircle * spawn.m_groupRadius;
                    if (!deck.GroundAt(point + new Vector3(off.x, 0f, off.y), out p, out _)) continue;
                }

                GameObject go = UnityEngine.Object.Instantiate(spawn.m_prefab, p + Vector3.up * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                go.GetComponent<ZNetView>()?.GetZDO()?.Set(KeyDeckAnimal, true);
            }
            LyngbakrPlugin.Log.LogInfo($"{count} {spawn.m_prefab.name} wandered onto his back ({biome})");
        }

        // Global key, environment, time of day, slope, player distance and player base, as the spawn tables ask.
        private static bool Allowed(SpawnSystem.SpawnData s, Vector3 p, Vector3 normal)
        {
            if (!string.IsNullOrEmpty(s.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(s.m_requiredGlobalKey)) return false;
            if (s.m_requiredEnvironments.Count > 0 && !EnvMan.instance.IsEnvironment(s.m_requiredEnvironments)) return false;
            if (!s.m_spawnAtDay && EnvMan.IsDay()) return false;
            if (!s.m_spawnAtNight && EnvMan.IsNight()) return false;
            if (normal.y < Mathf.Cos(Mathf.Deg2Rad * s.m_maxTilt)) return false;
            if (Player.IsPlayerInRange(p, MinPlayerDistance)) return false;
            if (!s.m_insidePlayerBase && EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase)) return false;
            return true;
        }

        // A deck animal that loads away from the body's footprint is removed; tamed ones are kept.
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class Stragglers
        {
            private static void Postfix(ZNetView __instance)
            {
                ZDO zdo = __instance.GetZDO();
                if (zdo is null || !zdo.GetBool(KeyDeckAnimal, false) || !zdo.IsOwner() || zdo.GetBool(ZDOVars.s_tamed, false)) return;

                LyngbakrBody body = LyngbakrBody.Instance;
                if (body == null || body.PieceRoot == null || body.NearFootprint(__instance.transform.position)) return;

                __instance.Destroy();
            }
        }
    }
}
