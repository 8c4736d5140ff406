// Stand-in for the game: the creature spawner (SpawnSystem, SpawnSystemList). The zone controller
// prefab carries the spawn lists; the session runs one spawner that now and then tries each entry
// at a random spot around the local player, judged by IsSpawnPointGood.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public partial class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 60f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 30f;
        public float m_spawnRadiusMin = 40f;
        public float m_spawnRadiusMax = 80f;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_maxTilt = 35f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_huntPlayer;
        public bool m_insidePlayerBase;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>
    /// Each timer lives only in memory and counts frame time, so it starts again from zero in every
    /// session; the game instead keeps each entry's last spawn time in the zone's saved data.
    /// </summary>
    private readonly Dictionary<SpawnData, float> m_timers = new Dictionary<SpawnData, float>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !ZNet.instance.IsServer())
        {
            return;
        }
        foreach (SpawnData spawn in m_spawnLists.SelectMany(list => list.m_spawners))
        {
            if (!spawn.m_enabled || spawn.m_prefab == null)
            {
                continue;
            }
            m_timers[spawn] = m_timers.GetValueOrDefault(spawn) + Time.deltaTime;
            if (m_timers[spawn] >= spawn.m_spawnInterval)
            {
                m_timers[spawn] = 0f;
                TrySpawn(spawn, player.transform.position);
            }
        }
    }

    private void TrySpawn(SpawnData spawn, Vector3 around)
    {
        float range = spawn.m_spawnRadiusMax * 1.5f;
        bool allowed = Random.Range(0f, 100f) <= spawn.m_spawnChance &&
            (string.IsNullOrEmpty(spawn.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey)) &&
            (spawn.m_requiredEnvironments.Count == 0 || EnvMan.instance.IsEnvironment(spawn.m_requiredEnvironments)) &&
            (spawn.m_spawnAtDay || !EnvMan.IsDay()) && (spawn.m_spawnAtNight || !EnvMan.IsNight()) &&
            Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == spawn.m_prefab.name &&
                Vector3.Distance(c.transform.position, around) < range) < spawn.m_maxSpawned;
        if (!allowed)
        {
            return;
        }
        Vector2 dir = Random.insideUnitCircle.normalized;
        Vector3 point = around + new Vector3(dir.x, 0f, dir.y) * Random.Range(spawn.m_spawnRadiusMin, spawn.m_spawnRadiusMax);
        ZoneSystem.instance.GetGroundData(ref point, out Vector3 normal, out Heightmap.Biome biome, out _, out _);
        if ((spawn.m_biome & biome) == 0 || normal.y < Mathf.Cos(spawn.m_maxTilt * Mathf.Deg2Rad) || !IsSpawnPointGood(spawn, ref point))
        {
            return;
        }
        int count = Random.Range(spawn.m_groupSizeMin, spawn.m_groupSizeMax + 1);
        for (int i = 0; i < count; i++)
        {
            Vector2 off = i > 0 ? Random.insideUnitCircle * spawn.m_groupRadius : Vector2.zero;
            Vector3 p = point + new Vector3(off.x, 0f, off.y);
            if (i == 0 || IsSpawnPointGood(spawn, ref p))
            {
                // The stub never reads m_huntPlayer, so creatures come out without it; in the game
                // a spawn with m_huntPlayer set has hunting switched on through its BaseAI.
                Object.Instantiate(spawn.m_prefab, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }
    }

    // Sets spawnPoint's height to where the creature would appear.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        float water = ZoneSystem.instance.m_waterLevel;
        float ground = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        float depth = water - ground;
        if (spawn.m_minOceanDepth != spawn.m_maxOceanDepth && spawn.m_maxOceanDepth > 0f)
        {
            if (depth < spawn.m_minOceanDepth || depth > spawn.m_maxOceanDepth)
            {
                return false;
            }
            spawnPoint.y = water - Mathf.Min(1.5f, depth * 0.5f);
        }
        else if (depth > 0f)
        {
            return false;
        }
        else
        {
            spawnPoint.y = ground;
        }
        Character ch = spawn.m_prefab != null ? spawn.m_prefab.GetComponent<Character>() : null;
        bool monster = ch != null && ch.m_faction != Character.Faction.AnimalsVeg;
        return -depth >= spawn.m_minAltitude && -depth <= spawn.m_maxAltitude && !Player.IsPlayerInRange(spawnPoint, spawn.m_spawnDistance) &&
            !(monster && (EffectArea.IsPointInsideNoMonsterArea(spawnPoint) != null || EffectArea.IsPointCloseToNoMonsterArea(spawnPoint) != null)) &&
            (spawn.m_insidePlayerBase || EffectArea.IsPointInsideArea(spawnPoint, EffectArea.Type.PlayerBase) == null);
    }
}
