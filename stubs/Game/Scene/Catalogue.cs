// Stand-in for the game: the prefab catalogue ZNetScene builds when it wakes. Plain prefabs (no
// art) under an inactive holder: trees and rocks per biome, wood pieces, a workbench, a fire, a
// guard stone, a portal, a bed, a boat, a fish, a raven, animals and one monster, and the player.
// It also fills the zone system's vegetation table and the zone controller's spawn lists.
using System.Collections.Generic;
using UnityEngine;
using Biome = Heightmap.Biome;

internal static class PrefabCatalogue
{
    internal const string BedName = "piece_bed01";
    internal const string PlayerName = "Player";
    internal const string PortalName = "portal_wood";

    private static readonly List<string> s_pieces = new List<string>();

    internal static IEnumerable<string> Pieces() => s_pieces;

    internal static void Build(ZNetScene scene)
    {
        s_pieces.Clear();
        GameObject holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        List<GameObject> all = scene.m_prefabs;
        ZoneSystem zs = ZoneSystem.instance;
        List<ZoneSystem.ZoneVegetation> veg = zs != null ? zs.m_vegetation : new List<ZoneSystem.ZoneVegetation>();
        veg.Clear();

        // trees: a trunk to bump into
        void Tree(string name, Biome biome, float min, float max, float radius = 0.4f, float height = 12f)
        {
            GameObject go = Make(holder, name, true);
            Capsule(go, new Vector3(0f, height / 2f, 0f), radius, height);
            all.Add(go);
            veg.Add(Veg(go, biome, min, max));
        }
        Tree("Beech1", Biome.Meadows, 6f, 14f);
        Tree("Oak1", Biome.Meadows, 1f, 4f, 0.8f, 14f);
        Tree("FirTree", Biome.BlackForest | Biome.Mountain, 8f, 16f);
        Tree("Pinetree_01", Biome.BlackForest, 4f, 10f, 0.5f, 16f);
        Tree("SwampTree1", Biome.Swamp, 4f, 10f, 0.6f, 10f);
        Tree("Birch1", Biome.Plains, 1f, 4f, 0.3f, 10f);
        Tree("YggaShoot1", Biome.Mistlands, 3f, 8f, 0.5f, 14f);
        Tree("YggdrasilRoot", Biome.Mistlands, 0.5f, 2f, 2.5f, 20f);

        // rocks: plain blocks, and one of several parts that must hold each other up
        void Rock(string name, Biome biome, float min, float max, Vector3 size)
        {
            GameObject go = Make(holder, name, true);
            Box(go, new Vector3(0f, size.y / 2f, 0f), size);
            all.Add(go);
            veg.Add(Veg(go, biome, min, max));
        }
        Rock("rock1", Biome.Meadows | Biome.BlackForest | Biome.Plains, 1f, 4f, new Vector3(2f, 1.5f, 2f));
        Rock("rock3_mountain", Biome.Mountain, 2f, 6f, new Vector3(4f, 3f, 4f));
        Rock("cliff_mistlands1", Biome.Mistlands, 1f, 3f, new Vector3(6f, 5f, 6f));
        {
            GameObject go = Make(holder, "rock4_coast", true);
            go.AddComponent<MineRock5>();
            Part(go, "part0", new Vector3(0f, 0.75f, 0f), new Vector3(2f, 1.5f, 2f));
            Part(go, "part1", new Vector3(2f, 0.75f, 0f), new Vector3(2f, 1.5f, 2f));
            Part(go, "part2", new Vector3(1f, 2.2f, 0f), new Vector3(2f, 1.4f, 2f));
            Part(go, "part3", new Vector3(1f, 3.5f, 0f), new Vector3(1.2f, 1.2f, 1.2f));
            all.Add(go);
            veg.Add(Veg(go, Biome.Meadows | Biome.BlackForest | Biome.Plains | Biome.Swamp, 0.5f, 2f));
        }

        // loose things that settle onto the ground
        void Loose(string name, Biome biome, float min, float max)
        {
            GameObject go = Make(holder, name, true);
            go.AddComponent<StaticPhysics>();
            all.Add(go);
            veg.Add(Veg(go, biome, min, max));
        }
        Loose("Pickable_Stone", Biome.Meadows | Biome.BlackForest | Biome.Plains, 2f, 6f);
        Loose("Pickable_Branch", Biome.Meadows | Biome.BlackForest | Biome.Swamp, 2f, 6f);

        // pieces
        GameObject Piece(string name, Vector3 center, Vector3 size)
        {
            GameObject go = Make(holder, name, true);
            go.AddComponent<Piece>().m_name = name;
            go.AddComponent<WearNTear>();
            Box(go, center, size);
            all.Add(go);
            s_pieces.Add(name);
            return go;
        }
        Piece("wood_floor", new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f));
        Piece("wood_wall", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f));
        Piece("wood_pole", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f));
        Area(Piece("piece_workbench", new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1f)), "PlayerBase",
            EffectArea.Type.PlayerBase, Vector3.zero, 20f, Vector3.zero);
        {
            GameObject fire = Piece("fire_pit", new Vector3(0f, 0.15f, 0f), new Vector3(1.5f, 0.3f, 1.5f));
            Area(fire, "Burning", EffectArea.Type.Burning | EffectArea.Type.Fire, new Vector3(0f, 0.5f, 0f), 0f, new Vector3(1f, 1f, 1f));
            Area(fire, "Heat", EffectArea.Type.Heat | EffectArea.Type.PlayerBase, Vector3.zero, 8f, Vector3.zero);
        }
        Area(Piece("guard_stone", new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f)), "NoMonsters",
            EffectArea.Type.NoMonsters | EffectArea.Type.PlayerBase, Vector3.zero, 12f, Vector3.zero);
        {
            GameObject portal = Piece(PortalName, new Vector3(0f, 1.75f, 0f), new Vector3(3f, 3.5f, 0.5f));
            portal.AddComponent<TeleportWorld>().m_exitDistance = 1.5f;
            ZDOMan.PortalPrefabs.Add(PortalName.GetStableHashCode());
        }
        {
            GameObject bed = Piece(BedName, new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 2f));
            Transform spot = new GameObject("spawnpoint").transform;
            spot.SetParent(bed.transform, false);
            spot.localPosition = new Vector3(0f, 0.5f, 0f);
            bed.AddComponent<Bed>().m_spawnPoint = spot;
        }

        // the boat: a rigidbody with a deck to stand on
        {
            GameObject go = Make(holder, "Karve", true);
            go.AddComponent<ZSyncTransform>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "Karve";
            piece.m_waterPiece = true;
            go.AddComponent<Rigidbody>().isKinematic = false;
            go.AddComponent<Ship>();
            Box(go, new Vector3(0f, 0.25f, 0f), new Vector3(2.5f, 0.5f, 8f));
            all.Add(go);
        }

        // creatures
        GameObject Creature<TAI>(string name, Character.Faction faction, float height) where TAI : BaseAI
        {
            GameObject go = Make(holder, name, true);
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<Rigidbody>().isKinematic = false;
            Character ch = go.AddComponent<Character>();
            ch.m_name = name;
            ch.m_faction = faction;
            go.AddComponent<TAI>();
            Capsule(go, new Vector3(0f, height / 2f, 0f), 0.4f, height);
            all.Add(go);
            return go;
        }
        GameObject boar = Creature<AnimalAI>("Boar", Character.Faction.AnimalsVeg, 0.8f);
        GameObject deer = Creature<AnimalAI>("Deer", Character.Faction.AnimalsVeg, 1.4f);
        GameObject neck = Creature<AnimalAI>("Neck", Character.Faction.AnimalsVeg, 0.6f);
        GameObject hare = Creature<AnimalAI>("Hare", Character.Faction.AnimalsVeg, 0.4f);
        GameObject lox = Creature<MonsterAI>("Lox", Character.Faction.PlainsMonsters, 3f);
        lox.GetComponent<MonsterAI>().m_passiveAggresive = true;
        GameObject greydwarf = Creature<MonsterAI>("Greydwarf", Character.Faction.ForestMonsters, 1.6f);
        GameObject seagal = Creature<AnimalAI>("Seagal", Character.Faction.AnimalsVeg, 0.3f);
        seagal.GetComponent<Character>().m_flying = true;
        seagal.GetComponent<AnimalAI>().m_randomFly = true;
        GameObject fish = Make(holder, "Fish1", true);
        fish.AddComponent<ZSyncTransform>();
        fish.AddComponent<Fish>();
        all.Add(fish);

        // the raven: local, not networked
        {
            GameObject go = new GameObject("Raven");
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<Raven>();
            all.Add(go);
        }

        // the player: a temporary networked object
        {
            GameObject go = Make(holder, PlayerName, false);
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<Player>();
            all.Add(go);
        }

        // the zone controller and its spawn lists
        if (zs != null)
        {
            if (zs.m_zoneCtrlPrefab == null)
            {
                zs.m_zoneCtrlPrefab = new GameObject("_ZoneCtrl");
                zs.m_zoneCtrlPrefab.transform.SetParent(holder.transform, false);
            }
            SpawnSystem spawner = zs.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() ?? zs.m_zoneCtrlPrefab.AddComponent<SpawnSystem>();
            spawner.m_spawnLists.Clear();
            SpawnSystemList animals = zs.m_zoneCtrlPrefab.AddComponent<SpawnSystemList>();
            animals.m_spawners.Add(Spawn(boar, Biome.Meadows, 3, 1, 3));
            animals.m_spawners.Add(Spawn(deer, Biome.Meadows | Biome.BlackForest, 2, 1, 2, night: false));
            SpawnSystem.SpawnData necks = Spawn(neck, Biome.Meadows | Biome.Swamp, 2, 1, 2);
            necks.m_maxAltitude = 4f;
            animals.m_spawners.Add(necks);
            animals.m_spawners.Add(Spawn(hare, Biome.Mistlands | Biome.Plains, 2, 1, 1));
            SpawnSystem.SpawnData loxen = Spawn(lox, Biome.Plains, 2, 1, 2);
            loxen.m_spawnChance = 30f;
            animals.m_spawners.Add(loxen);
            SpawnSystem.SpawnData fishes = Spawn(fish, Biome.Ocean | Biome.Meadows | Biome.Swamp, 3, 1, 3);
            fishes.m_minOceanDepth = 2f;
            fishes.m_maxOceanDepth = 40f;
            animals.m_spawners.Add(fishes);
            SpawnSystem.SpawnData gulls = Spawn(seagal, Biome.Ocean | Biome.Meadows, 2, 1, 2);
            gulls.m_requiredEnvironments.Add("Clear");
            animals.m_spawners.Add(gulls);
            SpawnSystemList monsters = zs.m_zoneCtrlPrefab.AddComponent<SpawnSystemList>();
            SpawnSystem.SpawnData dwarves = Spawn(greydwarf, Biome.BlackForest | Biome.Meadows, 3, 1, 3, day: false);
            dwarves.m_huntPlayer = true;
            monsters.m_spawners.Add(dwarves);
            spawner.m_spawnLists.Add(animals);
            spawner.m_spawnLists.Add(monsters);
        }
    }

    private static GameObject Make(GameObject holder, string name, bool persistent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        return go;
    }

    private static ZoneSystem.ZoneVegetation Veg(GameObject prefab, Biome biome, float min, float max) => new ZoneSystem.ZoneVegetation
    {
        m_name = prefab.name,
        m_prefab = prefab,
        m_enable = true,
        m_biome = biome,
        m_min = min,
        m_max = max,
        m_minAltitude = 0.5f
    };

    private static SpawnSystem.SpawnData Spawn(GameObject prefab, Biome biome, int maxSpawned, int groupMin, int groupMax,
        bool day = true, bool night = true) => new SpawnSystem.SpawnData
    {
        m_name = prefab.name,
        m_prefab = prefab,
        m_biome = biome,
        m_maxSpawned = maxSpawned,
        m_groupSizeMin = groupMin,
        m_groupSizeMax = groupMax,
        m_spawnAtDay = day,
        m_spawnAtNight = night,
        m_spawnInterval = 90f,
        m_spawnChance = 50f
    };

    private static void Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static void Capsule(GameObject go, Vector3 center, float radius, float height)
    {
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.center = center;
        c.radius = radius;
        c.height = height;
        c.direction = 1;
    }

    private static void Part(GameObject rock, string name, Vector3 center, Vector3 size)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(rock.transform, false);
        part.transform.localPosition = center;
        BoxCollider box = part.AddComponent<BoxCollider>();
        box.size = size;
    }

    // An effect area on a child: a trigger sphere (radius) or box (size).
    private static void Area(GameObject piece, string name, EffectArea.Type type, Vector3 center, float radius, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(piece.transform, false);
        go.transform.localPosition = center;
        if (radius > 0f)
        {
            SphereCollider s = go.AddComponent<SphereCollider>();
            s.radius = radius;
            s.isTrigger = true;
        }
        else
        {
            BoxCollider b = go.AddComponent<BoxCollider>();
            b.size = size;
            b.isTrigger = true;
        }
        go.AddComponent<EffectArea>().m_type = type;
    }
}
