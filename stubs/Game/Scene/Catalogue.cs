// Stand-in for the game: the prefab catalogue ZNetScene builds when it wakes. Plain prefabs (no
// art) under an inactive holder: trees and rocks per biome, wood pieces, a workbench, a fire, a
// guard stone, a portal, a bed, a boat, a fish, a raven, animals and one monster, and the player.
// It also fills the zone system's vegetation table and the zone controller's spawn lists. The
// prefabs are made once a run and kept across worlds, as the game's assets are.
using System.Collections.Generic;
using UnityEngine;
using Biome = Heightmap.Biome;

internal static class PrefabCatalogue
{
    internal const string BedName = "piece_bed01";
    internal const string PlayerName = "Player";
    internal const string PortalName = "portal_wood";

    private static readonly List<string> s_pieces = new List<string>();
    // Made once a run and kept through Engine.Reset, as the game keeps its assets.
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<ZoneSystem.ZoneVegetation> s_vegetation = new List<ZoneSystem.ZoneVegetation>();
    private static GameObject s_zoneCtrl;

    internal static IEnumerable<string> Pieces() => s_pieces;

    internal static void Build(ZNetScene scene)
    {
        if (s_zoneCtrl == null)
        {
            MakeAll();
        }
        scene.m_prefabs.AddRange(s_prefabs);
        ZoneSystem.instance.m_vegetation = new List<ZoneSystem.ZoneVegetation>(s_vegetation);
        ZoneSystem.instance.m_zoneCtrlPrefab = s_zoneCtrl;
    }

    private static void MakeAll()
    {
        GameObject holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        Engine.KeepAsAsset(holder);

        GameObject Make(string name, bool persistent = true)
        {
            GameObject go = Child(holder, name, Vector3.zero);
            go.AddComponent<ZNetView>().m_persistent = persistent;
            s_prefabs.Add(go);
            return go;
        }

        // scenery the zones grow: trees, rocks, loose things
        GameObject Scenery(string name, Biome biome, float min, float max)
        {
            GameObject go = Make(name);
            s_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = go, m_biome = biome, m_min = min, m_max = max });
            return go;
        }
        // Trees here carry only a net view and a capsule collider, with no health or felling
        // component such as the game's trees have, so nothing can chop them down.
        void Tree(string name, Biome biome, float min, float max, float radius = 0.4f, float height = 12f) =>
            Capsule(Scenery(name, biome, min, max), radius, height);
        Tree("Beech1", Biome.Meadows, 6f, 14f);
        Tree("Oak1", Biome.Meadows, 1f, 4f, 0.8f, 14f);
        Tree("FirTree", Biome.BlackForest | Biome.Mountain, 8f, 16f);
        Tree("Pinetree_01", Biome.BlackForest, 4f, 10f, 0.5f, 16f);
        Tree("SwampTree1", Biome.Swamp, 4f, 10f, 0.6f, 10f);
        Tree("Birch1", Biome.Plains, 1f, 4f, 0.3f, 10f);
        Tree("YggaShoot1", Biome.Mistlands, 3f, 8f, 0.5f, 14f);
        Tree("YggdrasilRoot", Biome.Mistlands, 0.5f, 2f, 2.5f, 20f);
        Box(Scenery("rock1", Biome.Meadows | Biome.BlackForest | Biome.Plains, 1f, 4f), new Vector3(0f, 0.75f, 0f), new Vector3(2f, 1.5f, 2f));
        Box(Scenery("rock3_mountain", Biome.Mountain, 2f, 6f), new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f));
        Box(Scenery("cliff_mistlands1", Biome.Mistlands, 1f, 3f), new Vector3(0f, 2.5f, 0f), new Vector3(6f, 5f, 6f));
        // a rock of several parts that must hold each other up
        GameObject rock = Scenery("rock4_coast", Biome.Meadows | Biome.BlackForest | Biome.Plains | Biome.Swamp, 0.5f, 2f);
        rock.AddComponent<MineRock5>();
        Box(Child(rock, "part0", new Vector3(0f, 0.75f, 0f)), Vector3.zero, new Vector3(2f, 1.5f, 2f));
        Box(Child(rock, "part1", new Vector3(2f, 0.75f, 0f)), Vector3.zero, new Vector3(2f, 1.5f, 2f));
        Box(Child(rock, "part2", new Vector3(1f, 2.2f, 0f)), Vector3.zero, new Vector3(2f, 1.4f, 2f));
        Box(Child(rock, "part3", new Vector3(1f, 3.5f, 0f)), Vector3.zero, new Vector3(1.2f, 1.2f, 1.2f));
        Scenery("Pickable_Stone", Biome.Meadows | Biome.BlackForest | Biome.Plains, 2f, 6f).AddComponent<StaticPhysics>();
        Scenery("Pickable_Branch", Biome.Meadows | Biome.BlackForest | Biome.Swamp, 2f, 6f).AddComponent<StaticPhysics>();

        // pieces
        GameObject Piece(string name, Vector3 center, Vector3 size)
        {
            GameObject go = Make(name);
            go.AddComponent<Piece>().m_name = name;
            go.AddComponent<WearNTear>();
            Box(go, center, size);
            s_pieces.Add(name);
            return go;
        }
        Piece("wood_floor", new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f));
        Piece("wood_wall", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f));
        Piece("wood_pole", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f));
        Area(Piece("piece_workbench", new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1f)), "PlayerBase",
            EffectArea.Type.PlayerBase, Vector3.zero, 20f, Vector3.zero);
        GameObject fire = Piece("fire_pit", new Vector3(0f, 0.15f, 0f), new Vector3(1.5f, 0.3f, 1.5f));
        Area(fire, "Burning", EffectArea.Type.Burning | EffectArea.Type.Fire, new Vector3(0f, 0.5f, 0f), 0f, new Vector3(1f, 1f, 1f));
        Area(fire, "Heat", EffectArea.Type.Heat | EffectArea.Type.PlayerBase, Vector3.zero, 8f, Vector3.zero);
        Area(Piece("guard_stone", new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f)), "NoMonsters",
            EffectArea.Type.NoMonsters | EffectArea.Type.PlayerBase, Vector3.zero, 12f, Vector3.zero);
        Piece(PortalName, new Vector3(0f, 1.75f, 0f), new Vector3(3f, 3.5f, 0.5f)).AddComponent<TeleportWorld>().m_exitDistance = 1.5f;
        ZDOMan.PortalPrefabs.Add(PortalName.GetStableHashCode());
        GameObject bed = Piece(BedName, new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 2f));
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 0f)).transform;

        // the boat: a rigidbody with a deck to stand on
        GameObject boat = Make("Karve");
        boat.AddComponent<ZSyncTransform>();
        Piece hull = boat.AddComponent<Piece>();
        hull.m_name = "Karve";
        hull.m_waterPiece = true;
        boat.AddComponent<Rigidbody>().isKinematic = false;
        boat.AddComponent<Ship>();
        Box(boat, new Vector3(0f, 0.25f, 0f), new Vector3(2.5f, 0.5f, 8f));

        // creatures
        GameObject Creature<TAI>(string name, Character.Faction faction, float height) where TAI : BaseAI
        {
            GameObject go = Make(name);
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<Rigidbody>().isKinematic = false;
            go.AddComponent<Character>().m_faction = faction;
            go.AddComponent<TAI>();
            Capsule(go, 0.4f, height);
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
        GameObject fish = Make("Fish1");
        fish.AddComponent<ZSyncTransform>();
        fish.AddComponent<Fish>();

        // the raven: local, not networked
        GameObject raven = Child(holder, "Raven", Vector3.zero);
        raven.AddComponent<Raven>();
        s_prefabs.Add(raven);

        // the player: a temporary networked object
        GameObject player = Make(PlayerName, false);
        player.AddComponent<ZSyncTransform>();
        player.AddComponent<Player>();

        // the zone controller and its spawn lists
        s_zoneCtrl = Child(holder, "_ZoneCtrl", Vector3.zero);
        SpawnSystem spawner = s_zoneCtrl.AddComponent<SpawnSystem>();
        SpawnSystemList animals = s_zoneCtrl.AddComponent<SpawnSystemList>();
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
        SpawnSystemList monsters = s_zoneCtrl.AddComponent<SpawnSystemList>();
        SpawnSystem.SpawnData dwarves = Spawn(greydwarf, Biome.BlackForest | Biome.Meadows, 3, 1, 3, day: false);
        dwarves.m_huntPlayer = true;
        monsters.m_spawners.Add(dwarves);
        spawner.m_spawnLists.Add(animals);
        spawner.m_spawnLists.Add(monsters);
    }

    private static SpawnSystem.SpawnData Spawn(GameObject prefab, Biome biome, int maxSpawned, int groupMin, int groupMax,
        bool day = true, bool night = true) => new SpawnSystem.SpawnData
    {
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

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    private static void Capsule(GameObject go, float radius, float height)
    {
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.center = new Vector3(0f, height / 2f, 0f);
        c.radius = radius;
        c.height = height;
        c.direction = 1;
    }

    // An effect area on a child: a trigger sphere (radius) or box (size).
    private static void Area(GameObject piece, string name, EffectArea.Type type, Vector3 center, float radius, Vector3 size)
    {
        GameObject go = Child(piece, name, center);
        if (radius > 0f)
        {
            SphereCollider s = go.AddComponent<SphereCollider>();
            s.radius = radius;
            s.isTrigger = true;
        }
        else
        {
            Box(go, Vector3.zero, size).isTrigger = true;
        }
        go.AddComponent<EffectArea>().m_type = type;
    }
}
