// Stand-in for the game: the running game (Game), the character's profile (PlayerProfile), the map
// pins (Minimap) and on-screen messages (MessageHud). Game spawns the local player at the point
// FindSpawnPoint picks once the area there has loaded, links portals by tag and now and then lands
// a raven near the player. The profile keeps the character's custom data and, per world, its spawn
// and logout points in a file under the game's folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    public float m_ravenInterval = 300f;

    private PlayerProfile m_playerProfile;
    private bool m_respawnAfterDeath;
    private bool m_waitingForSpawn;
    private float m_areaReadyFor;
    private Vector3? m_startPoint;
    private float m_portalTimer;
    private float m_ravenTimer;
    private Raven m_raven;

    public HashSet<int> PortalPrefabHash => ZDOMan.PortalPrefabs;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    internal void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    internal void RequestSpawn(bool afterDeath)
    {
        m_respawnAfterDeath = afterDeath;
        m_waitingForSpawn = true;
        m_areaReadyFor = 0f;
    }

    internal void KillLocalPlayer()
    {
        Player player = Player.m_localPlayer;
        m_playerProfile.SavePlayerData(player);
        ZNetScene.s_refPos = player.transform.position;
        Player.m_localPlayer = null;
        ZNetScene.instance.Destroy(player.gameObject);
        RequestSpawn(true);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_waitingForSpawn && FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt))
        {
            SpawnPlayer(point);
            if (usedLogoutPoint)
            {
                m_playerProfile.ClearLoguoutPoint();
            }
        }
        if (ZNet.instance != null && ZNet.instance.IsServer() && (m_portalTimer += dt) >= 1f)
        {
            m_portalTimer = 0f;
            ConnectPortals();
        }
        if (Player.m_localPlayer != null && (m_ravenTimer += dt) >= m_ravenInterval)
        {
            m_ravenTimer = 0f;
            LandRaven(Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 4f);
        }
    }

    // True once the area around the point has loaded and settled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = !m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint();
        if (usedLogoutPoint)
        {
            point = m_playerProfile.GetLogoutPoint();
        }
        else
        {
            point = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : GetStartPoint();
        }
        ZNetScene.s_refPos = point;
        if (!ZNetScene.instance.IsAreaReady(point))
        {
            m_areaReadyFor = 0f;
            return false;
        }
        // what has just loaded gets a moment to take its place
        m_areaReadyFor += dt;
        return m_areaReadyFor >= 0.5f;
    }

    private void SpawnPlayer(Vector3 point)
    {
        m_waitingForSpawn = false;
        m_respawnAfterDeath = false;
        Player player = Instantiate(m_playerPrefab, point + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        ZNetScene.s_refPos = null;
        ZNet.instance.SetReferencePosition(point);
        Terminal.Print($"You wake up at ({point.x:F0}, {point.y:F0}, {point.z:F0}).");
    }

    // The start: dry land nearest the world's centre.
    private Vector3 GetStartPoint()
    {
        float water = ZoneSystem.instance.m_waterLevel;
        for (float r = 0f; m_startPoint == null && r <= 3000f; r += 16f)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(r * Mathf.PI * 2f / 16f));
            for (int i = 0; i < steps && m_startPoint == null; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
                float h = WorldGenerator.instance.GetHeight(x, z);
                if (h > water + 1f)
                {
                    m_startPoint = new Vector3(x, h, z);
                }
            }
        }
        m_startPoint ??= new Vector3(0f, water, 0f);
        return m_startPoint.Value;
    }

    // A portal without a live pair of its tag is linked to a free one of its tag, or unlinked.
    private void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortals();
        ZDO Pair(ZDO z) => ZDOMan.instance.GetZDO(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        foreach (ZDO a in portals)
        {
            string tag = a.GetString("tag", "");
            if (tag != "" && Pair(a)?.GetString("tag", "") == tag)
            {
                continue;
            }
            ZDO pair = tag == "" ? null : portals.Find(b => b != a && b.GetString("tag", "") == tag && Pair(b) == null);
            a.SetConnection(ZDOExtraData.ConnectionType.Portal, pair != null ? pair.m_uid : ZDOID.None);
            pair?.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        }
    }

    public Raven LandRaven(Vector3 point)
    {
        if (m_raven == null)
        {
            m_raven = Instantiate(ZNetScene.instance.GetPrefab("Raven"), point, Quaternion.identity).GetComponent<Raven>();
        }
        m_raven.Spawn(point, false);
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "A raven lands nearby");
        return m_raven;
    }
}

public partial class PlayerProfile
{
    private class WorldData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
    }

    // The file: custom data and, per world uid, the points as (x, y, z).
    private class Saved
    {
        public Dictionary<string, string> Custom { get; set; }
        public Dictionary<long, float[]> Spawn { get; set; }
        public Dictionary<long, float[]> Logout { get; set; }
    }

    private readonly string m_filename;
    private Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Dictionary<long, WorldData> m_worldData = new Dictionary<long, WorldData>();

    public PlayerProfile(string filename)
    {
        m_filename = filename;
    }

    private WorldData World() => WorldFor(ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);

    private WorldData WorldFor(long uid) => m_worldData.TryGetValue(uid, out WorldData w) ? w : m_worldData[uid] = new WorldData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCustomSpawnPoint(Vector3 point)
    {
        World().m_haveCustomSpawnPoint = true;
        World().m_spawnPoint = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCustomSpawnPoint() => World().m_spawnPoint;

    public bool HaveCustomSpawnPoint() => World().m_haveCustomSpawnPoint;

    public void ClearCustomSpawnPoint() => World().m_haveCustomSpawnPoint = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLogoutPoint(Vector3 point)
    {
        World().m_haveLogoutPoint = true;
        World().m_logoutPoint = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetLogoutPoint() => World().m_logoutPoint;

    public bool HaveLogoutPoint() => World().m_haveLogoutPoint;

    public void ClearLoguoutPoint() => World().m_haveLogoutPoint = false;

    public void SavePlayerData(Player player) => m_customData = new Dictionary<string, string>(player.m_customData);

    public void LoadPlayerData(Player player) => player.m_customData = new Dictionary<string, string>(m_customData);

    public void Save()
    {
        if (Player.m_localPlayer != null)
        {
            SavePlayerData(Player.m_localPlayer);
        }
        Saved saved = new Saved
        {
            Custom = m_customData,
            Spawn = m_worldData.Where(e => e.Value.m_haveCustomSpawnPoint).ToDictionary(e => e.Key, e => Floats(e.Value.m_spawnPoint)),
            Logout = m_worldData.Where(e => e.Value.m_haveLogoutPoint).ToDictionary(e => e.Key, e => Floats(e.Value.m_logoutPoint))
        };
        Directory.CreateDirectory(Path.GetDirectoryName(m_filename));
        File.WriteAllText(m_filename, JsonSerializer.Serialize(saved));
    }

    public static PlayerProfile Load(string gameDir, string playerName)
    {
        PlayerProfile profile = new PlayerProfile(Path.Combine(gameDir, "characters", playerName + ".character"));
        if (!File.Exists(profile.m_filename))
        {
            return profile;
        }
        Saved saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(profile.m_filename));
        profile.m_customData = saved.Custom;
        foreach (KeyValuePair<long, float[]> e in saved.Spawn)
        {
            profile.WorldFor(e.Key).m_haveCustomSpawnPoint = true;
            profile.WorldFor(e.Key).m_spawnPoint = new Vector3(e.Value[0], e.Value[1], e.Value[2]);
        }
        foreach (KeyValuePair<long, float[]> e in saved.Logout)
        {
            profile.WorldFor(e.Key).m_haveLogoutPoint = true;
            profile.WorldFor(e.Key).m_logoutPoint = new Vector3(e.Value[0], e.Value[1], e.Value[2]);
        }
        return profile;
    }

    private static float[] Floats(Vector3 v) => new[] { v.x, v.y, v.z };
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType
    {
        /// <summary>
        /// Only Boss is defined in this stub, while the game's enum has many more pin kinds, so
        /// other kinds can't be named here.
        /// </summary>
        Boss
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public bool m_doubleSize;
        public Vector3 m_pos;
    }

    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    /// <summary>
    /// save and isChecked are ignored in this stub, and the pin's icon and double size stay unset.
    /// In the game, save decides whether the pin is kept with the map, and isChecked draws the pin
    /// crossed out.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "" };
        m_pins.Add(pin);
        return pin;
    }

    public List<PinData> GetPins() => m_pins;
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() => instance = this;

    // Nothing is drawn here: the message goes to the console.
    public void ShowMessage(MessageType type, string text)
    {
        Terminal.Print(type == MessageType.Center ? "** " + text + " **" : "* " + text);
    }
}
