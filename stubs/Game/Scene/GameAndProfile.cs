// Stand-in for the game: the running game (Game), the character's profile (PlayerProfile), the map
// pins (Minimap) and on-screen messages (MessageHud). Game spawns the local player at the point
// FindSpawnPoint picks once the area there has loaded, links portals by tag and now and then lands
// a raven near the player. The profile keeps the character's custom data and, per world, its spawn
// and logout points in a file under the game's folder.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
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

    // Hashes of the portal prefabs (the same set the ZDO manager files portals by).
    public HashSet<int> PortalPrefabHash => ZDOMan.PortalPrefabs;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    public bool IsWaitingForSpawn() => m_waitingForSpawn;

    // Starts waiting for a spawn point: at the start of a session, or after death.
    public void RequestSpawn(bool afterDeath)
    {
        m_respawnAfterDeath = afterDeath;
        m_waitingForSpawn = true;
        m_areaReadyFor = 0f;
    }

    // The local player dies: his data goes to the profile, he is removed and respawns.
    public void KillLocalPlayer()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        m_playerProfile.SavePlayerData(player);
        ZNetScene.s_refPos = player.transform.position;
        Player.m_localPlayer = null;
        ZNetScene.instance.Destroy(player.gameObject);
        RequestSpawn(true);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_waitingForSpawn && m_playerProfile != null)
        {
            if (FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt))
            {
                SpawnPlayer(point);
                if (usedLogoutPoint)
                {
                    m_playerProfile.ClearLoguoutPoint();
                }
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

    // The logout point (unless respawning after death), else the custom spawn point, else the
    // start; true once the area around it has loaded and settled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.GetLogoutPoint();
            usedLogoutPoint = true;
        }
        else if (m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
        }
        else
        {
            point = GetStartPoint();
        }
        ZNetScene.s_refPos = point;
        if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(point))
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
        GameObject go = Instantiate(m_playerPrefab, point + Vector3.up * 0.5f, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        ZNetScene.s_refPos = null;
        if (ZNet.instance != null)
        {
            ZNet.instance.SetReferencePosition(point);
        }
        Terminal.Print($"You wake up at ({point.x:F0}, {point.y:F0}, {point.z:F0}).");
    }

    // The start: dry land nearest the world's centre.
    public Vector3 GetStartPoint()
    {
        if (m_startPoint == null)
        {
            WorldGenerator gen = WorldGenerator.instance;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 found = new Vector3(0f, water, 0f);
            for (float r = 0f; r <= 3000f && gen != null; r += 16f)
            {
                bool done = false;
                int steps = Mathf.Max(1, Mathf.CeilToInt(r * Mathf.PI * 2f / 16f));
                for (int i = 0; i < steps && !done; i++)
                {
                    float a = i * Mathf.PI * 2f / steps;
                    float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
                    float h = gen.GetHeight(x, z);
                    if (h > water + 1f)
                    {
                        found = new Vector3(x, h, z);
                        done = true;
                    }
                }
                if (done)
                {
                    break;
                }
            }
            m_startPoint = found;
        }
        return m_startPoint.Value;
    }

    // Each portal without a live pair is linked to another portal of the same tag that has none.
    private void ConnectPortals()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        List<ZDO> portals = ZDOMan.instance.GetPortals();
        foreach (ZDO a in portals)
        {
            string tag = a.GetString("tag", "");
            ZDO current = ZDOMan.instance.GetZDO(a.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (current != null && current.GetString("tag", "") == tag && tag != "")
            {
                continue;
            }
            ZDO pair = null;
            if (tag != "")
            {
                foreach (ZDO b in portals)
                {
                    if (b != a && b.GetString("tag", "") == tag &&
                        ZDOMan.instance.GetZDO(b.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) == null)
                    {
                        pair = b;
                        break;
                    }
                }
            }
            if (pair != null)
            {
                a.SetConnection(ZDOExtraData.ConnectionType.Portal, pair.m_uid);
                pair.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
            }
            else if (!a.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
            {
                a.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            }
        }
    }

    // A raven lands near a point (one at a time).
    public Raven LandRaven(Vector3 point)
    {
        if (m_raven == null)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Raven") : null;
            if (prefab == null)
            {
                return null;
            }
            m_raven = Instantiate(prefab, point, Quaternion.identity).GetComponent<Raven>();
        }
        m_raven.Spawn(point, false);
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "A raven lands nearby");
        return m_raven;
    }
}

// The character: custom data, and per world the custom spawn point and the logout point.
public partial class PlayerProfile
{
    private class WorldData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
    }

    private readonly string m_filename;
    private string m_playerName;
    private long m_playerID;
    private readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Dictionary<long, WorldData> m_worldData = new Dictionary<long, WorldData>();

    public PlayerProfile(string filename, string playerName)
    {
        m_filename = filename;
        m_playerName = playerName;
        m_playerID = NewID();
    }

    public static string GetPath(string gameDir, string playerName) =>
        Path.Combine(gameDir, "characters", playerName + ".character");

    private static long NewID()
    {
        long v = System.BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        return v == 0L ? 1L : v;
    }

    private WorldData World()
    {
        long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        if (!m_worldData.TryGetValue(uid, out WorldData w))
        {
            m_worldData[uid] = w = new WorldData();
        }
        return w;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCustomSpawnPoint(Vector3 point)
    {
        WorldData w = World();
        w.m_haveCustomSpawnPoint = true;
        w.m_spawnPoint = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCustomSpawnPoint() => World().m_spawnPoint;

    public bool HaveCustomSpawnPoint() => World().m_haveCustomSpawnPoint;

    public void ClearCustomSpawnPoint() => World().m_haveCustomSpawnPoint = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLogoutPoint(Vector3 point)
    {
        WorldData w = World();
        w.m_haveLogoutPoint = true;
        w.m_logoutPoint = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetLogoutPoint() => World().m_logoutPoint;

    public bool HaveLogoutPoint() => World().m_haveLogoutPoint;

    public void ClearLoguoutPoint() => World().m_haveLogoutPoint = false;

    // Player <-> profile: the character's own data.
    public void SavePlayerData(Player player)
    {
        m_customData.Clear();
        foreach (KeyValuePair<string, string> e in player.m_customData)
        {
            m_customData[e.Key] = e.Value;
        }
    }

    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_playerName;
        player.m_playerID = m_playerID;
        player.m_customData.Clear();
        foreach (KeyValuePair<string, string> e in m_customData)
        {
            player.m_customData[e.Key] = e.Value;
        }
    }

    // ---- file: one record a line, tab separated ----------------------------------------------

    public void Save()
    {
        if (Player.m_localPlayer != null)
        {
            SavePlayerData(Player.m_localPlayer);
        }
        StringBuilder sb = new StringBuilder();
        sb.Append("name\t").Append(Escape(m_playerName)).Append('\n');
        sb.Append("id\t").Append(m_playerID.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (KeyValuePair<string, string> e in m_customData)
        {
            sb.Append("custom\t").Append(Escape(e.Key)).Append('\t').Append(Escape(e.Value)).Append('\n');
        }
        foreach (KeyValuePair<long, WorldData> e in m_worldData)
        {
            string uid = e.Key.ToString(CultureInfo.InvariantCulture);
            if (e.Value.m_haveCustomSpawnPoint)
            {
                sb.Append("spawn\t").Append(uid).Append('\t').Append(Vec(e.Value.m_spawnPoint)).Append('\n');
            }
            if (e.Value.m_haveLogoutPoint)
            {
                sb.Append("logout\t").Append(uid).Append('\t').Append(Vec(e.Value.m_logoutPoint)).Append('\n');
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(m_filename));
        File.WriteAllText(m_filename + ".new", sb.ToString());
        File.Move(m_filename + ".new", m_filename, true);
    }

    // The saved profile, or a new one when there is none.
    public static PlayerProfile Load(string gameDir, string playerName)
    {
        string path = GetPath(gameDir, playerName);
        PlayerProfile profile = new PlayerProfile(path, playerName);
        if (!File.Exists(path))
        {
            return profile;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            string[] f = line.Split('\t');
            switch (f[0])
            {
                case "name" when f.Length >= 2:
                    profile.m_playerName = Unescape(f[1]);
                    break;
                case "id" when f.Length >= 2:
                    profile.m_playerID = long.Parse(f[1], CultureInfo.InvariantCulture);
                    break;
                case "custom" when f.Length >= 3:
                    profile.m_customData[Unescape(f[1])] = Unescape(f[2]);
                    break;
                case "spawn" when f.Length >= 5:
                    WorldData s = profile.WorldFor(long.Parse(f[1], CultureInfo.InvariantCulture));
                    s.m_haveCustomSpawnPoint = true;
                    s.m_spawnPoint = ParseVec(f, 2);
                    break;
                case "logout" when f.Length >= 5:
                    WorldData l = profile.WorldFor(long.Parse(f[1], CultureInfo.InvariantCulture));
                    l.m_haveLogoutPoint = true;
                    l.m_logoutPoint = ParseVec(f, 2);
                    break;
            }
        }
        return profile;
    }

    private WorldData WorldFor(long uid)
    {
        if (!m_worldData.TryGetValue(uid, out WorldData w))
        {
            m_worldData[uid] = w = new WorldData();
        }
        return w;
    }

    private static string Vec(Vector3 v) =>
        v.x.ToString("R", CultureInfo.InvariantCulture) + "\t" + v.y.ToString("R", CultureInfo.InvariantCulture) + "\t" +
        v.z.ToString("R", CultureInfo.InvariantCulture);

    private static Vector3 ParseVec(string[] f, int at) => new Vector3(
        float.Parse(f[at], CultureInfo.InvariantCulture), float.Parse(f[at + 1], CultureInfo.InvariantCulture),
        float.Parse(f[at + 2], CultureInfo.InvariantCulture));

    private static string Escape(string s) =>
        (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

    private static string Unescape(string s)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public Vector3 m_pos;
        public long m_ownerID;
    }

    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData
        {
            m_pos = pos,
            m_type = type,
            m_name = name ?? "",
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID
        };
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

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Nothing is drawn here: the message goes to the console.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = amount > 1 ? $"{text} x{amount}" : text;
        Terminal.Print(type == MessageType.Center ? "** " + shown + " **" : "* " + shown);
    }
}
