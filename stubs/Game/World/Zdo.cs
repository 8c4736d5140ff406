// Stand-in for the game: the networked object record (ZDO), its id (ZDOID), data keys (ZDOVars)
// and connection kinds (ZDOExtraData). Data is stored by the stable hash of its name, so a value
// set by name reads back by hash and the other way round.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public bool IsNone() => UserID == 0L && ID == 0u;
    public override string ToString() => $"{UserID}:{ID}";
}

public static partial class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public partial class ZDOExtraData
{
    public enum ConnectionType
    {
        /// <summary>
        /// Only the portal link is defined in this stub, unlike the game, whose connection kinds
        /// include others besides Portal.
        /// </summary>
        Portal = 1
    }
}

// Equality is by reference (the scene keys its instance table by ZDO).
public partial class ZDO
{
    public ZDOID m_uid = ZDOID.None;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    // The manager filing this ZDO, and its slot in m_objectsBySector.
    internal ZDOMan m_man;
    internal int m_sectorSlot = -1;

    /// <summary>
    /// In this stub each ZDO keeps its values in its own dictionaries, unlike the game, which keeps
    /// them in shared ZDOExtraData tables keyed by the ZDO's id.
    /// </summary>
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, Vector3> m_vec3s = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool Persistent { get; set; } = true;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position != pos) InternalSetPosition(pos);
    }

    // Stores the position and moves the ZDO from its old sector list to the new one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_man != null) m_man.Refile(this);
    }

    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.SectorToIndex(ZoneSystem.ClampToGrid(ZoneSystem.GetZone(m_position)));

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        if (m_man != null) m_man.RefilePortal(this);
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => m_owner = uid;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
    }

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3s.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;

    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }
    public void Set(int hash, Vector3 value) { m_vec3s[hash] = value; }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
}
