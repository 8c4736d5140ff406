// Stand-in for the game: built and static things (Piece, WearNTear, MineRock5, StaticPhysics, Bed,
// TeleportWorld, Ship). Pieces and rocks need support: a collider on a rigidbody is a moving object
// and holds nothing up; one without, or the world's ground, does. Unsupported parts wear away and
// break. Static objects settle onto the ground. Portals link by tag and send a player to their pair.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_waterPiece;
}

// A piece held up by the ground, static colliders, or pieces held up themselves (losing some).
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    /// <summary>
    /// Every piece loses the same m_supportLoss for each piece it rests on, whatever its material
    /// or direction. The game instead takes its support values from the piece's material and loses
    /// more through sideways links than vertical ones.
    /// </summary>
    public float m_supportLoss = 15f;
    public float m_minSupport = 10f;

    private ZNetView m_nview;
    private Collider[] m_colliders;
    private float m_support = 100f;
    private float m_timer;
    private float m_age;

    private const float Interval = 0.5f;
    private const float Grace = 5f;

    public float GetSupport() => m_support;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_health = m_nview.GetZDO().GetFloat("health", m_health);
        }
    }

    private void Update()
    {
        if (!Due(this, m_nview, ref m_age, ref m_timer, Interval))
        {
            return;
        }
        UpdateSupport();
        if (m_age > Grace && m_support < m_minSupport)
        {
            m_health -= 20f * Interval;
            m_nview.GetZDO().Set("health", m_health);
            if (m_health <= 0f)
            {
                Debug.Log($"{Utils.GetPrefabName(gameObject)} at {transform.position} broke: nothing held it up");
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }

    // True every interval while the owner has it inside the loaded area; age restarts outside.
    internal static bool Due(Component c, ZNetView nview, ref float age, ref float timer, float interval)
    {
        age += Time.deltaTime;
        timer += Time.deltaTime;
        if (!ZNetScene.InInnerArea(c.transform.position))
        {
            age = 0f;
            return false;
        }
        if (timer < interval || nview == null || !nview.IsOwner())
        {
            return false;
        }
        timer = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupColliders()
    {
        List<Collider> mine = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (!c.isTrigger && c.attachedRigidbody == null)
            {
                mine.Add(c);
            }
        }
        m_colliders = mine.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (m_colliders == null)
        {
            SetupColliders();
        }
        float best = 0f;
        foreach (Collider own in m_colliders)
        {
            if (own == null)
            {
                continue;
            }
            Bounds b = own.bounds;
            if (StandsOnStaticGround(b))
            {
                best = 100f;
                break;
            }
            Bounds touch = b;
            touch.Expand(0.1f);
            foreach (Collider other in Physics.OverlapSphere(b.center, b.extents.magnitude + 0.1f))
            {
                // a moving object holds nothing up
                if (other == null || other.isTrigger || other.transform.IsChildOf(transform) || !touch.Intersects(other.bounds) ||
                    other.attachedRigidbody != null)
                {
                    continue;
                }
                WearNTear wnt = other.GetComponentInParent<WearNTear>();
                // only what lies lower or level can hold this piece up
                if (wnt == null || other.bounds.min.y <= b.min.y + 0.05f)
                {
                    best = Mathf.Max(best, wnt == null ? 100f : wnt.m_support - m_supportLoss);
                }
            }
        }
        m_support = best;
    }

    internal static bool StandsOnStaticGround(Bounds b)
    {
        Vector3 c = b.center;
        float ground = WorldGenerator.instance.GetHeight(c.x, c.z);
        Heightmap hm = Heightmap.FindHeightmap(c);
        if (hm != null && hm.GetComponent<Collider>() == null && hm.GetHeight(c, out float h))
        {
            ground = Mathf.Max(ground, h);
        }
        return b.min.y <= ground + 0.3f;
    }
}

// A rock of several parts; each part must touch static ground or another static part.
public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;

    private class HitArea
    {
        public Collider m_collider;
        public Bounds m_bound;
        public float m_health;
    }

    private ZNetView m_nview;
    private readonly List<HitArea> m_hitAreas = new List<HitArea>();
    private bool m_haveSetupBounds;
    private float m_timer;
    private float m_age;

    private const float Interval = 1f;
    private const float Grace = 10f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            float health = zdo != null ? zdo.GetFloat("health" + m_hitAreas.Count, m_health) : m_health;
            m_hitAreas.Add(new HitArea { m_collider = c, m_health = health });
        }
        UpdateMesh();
    }

    private void Update()
    {
        if (WearNTear.Due(this, m_nview, ref m_age, ref m_timer, Interval))
        {
            UpdateSupport();
        }
    }

    public int RemainingParts() => m_hitAreas.Count(a => a.m_health > 0f);

    // A part is held by static ground or colliders, or by a whole part touching it that is held;
    // the rest wear away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (!m_haveSetupBounds)
        {
            m_hitAreas.ForEach(a => a.m_bound = a.m_collider.bounds);
            m_haveSetupBounds = true;
        }
        int n = m_hitAreas.Count;
        bool[] held = new bool[n];
        List<int>[] touching = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            touching[i] = new List<int>();
            HitArea area = m_hitAreas[i];
            if (area.m_health <= 0f)
            {
                continue;
            }
            Bounds b = area.m_bound;
            held[i] = WearNTear.StandsOnStaticGround(b);
            Bounds touch = b;
            touch.Expand(0.2f);
            foreach (Collider other in Physics.OverlapSphere(b.center, b.extents.magnitude + 0.2f))
            {
                if (other == null || other == area.m_collider || other.isTrigger || !touch.Intersects(other.bounds) ||
                    other.attachedRigidbody != null)
                {
                    continue;
                }
                int sibling = m_hitAreas.FindIndex(a => a.m_collider == other);
                if (sibling < 0)
                {
                    held[i] = true;
                }
                else if (m_hitAreas[sibling].m_health > 0f)
                {
                    touching[i].Add(sibling);
                }
            }
        }
        // support passes from held parts to the whole parts they touch
        for (bool spread = true; spread;)
        {
            spread = false;
            for (int i = 0; i < n; i++)
            {
                if (!held[i] && touching[i].Exists(j => held[j]))
                {
                    held[i] = spread = true;
                }
            }
        }
        bool changed = false;
        for (int i = 0; i < n; i++)
        {
            HitArea area = m_hitAreas[i];
            if (area.m_health <= 0f || held[i] || m_age <= Grace)
            {
                continue;
            }
            area.m_health = Mathf.Max(0f, area.m_health - 25f);
            m_nview.GetZDO().Set("health" + i, area.m_health);
            changed = true;
        }
        if (!changed)
        {
            return;
        }
        UpdateMesh();
        if (RemainingParts() == 0)
        {
            Debug.Log($"{Utils.GetPrefabName(gameObject)} at {transform.position} crumbled: nothing held it up");
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMesh()
    {
        foreach (HitArea a in m_hitAreas)
        {
            if (a.m_collider.gameObject != gameObject)
            {
                a.m_collider.gameObject.SetActive(a.m_health > 0f);
            }
        }
    }
}

// Something lying loose: it falls onto what is under it and is pushed up out of the ground.
public partial class StaticPhysics : MonoBehaviour
{
    private ZNetView m_nview;
    private float m_timer;
    private float m_age;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (WearNTear.Due(this, m_nview, ref m_age, ref m_timer, 1f))
        {
            CheckFall();
            PushUp();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckFall()
    {
        Vector3 p = transform.position;
        float ground = GroundProbe.Surface(p, p.y + 0.05f, transform, false, out _, out _);
        if (p.y > ground + 0.05f)
        {
            SetY(ground);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PushUp()
    {
        Vector3 p = transform.position;
        // the ground or terrain, whatever lies on it
        float ground = GroundProbe.Surface(p, float.NegativeInfinity, transform, false, out _, out _);
        if (p.y < ground - 0.05f)
        {
            SetY(ground);
        }
    }

    private void SetY(float y)
    {
        Vector3 p = transform.position;
        p.y = y;
        transform.position = p;
        m_nview.GetZDO()?.SetPosition(p);
    }
}

public partial class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;

    public Vector3 GetSpawnPoint() => m_spawnPoint.position;
}

// A portal, linked by its tag to another (see Game).
public partial class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview.GetZDO()?.GetString("tag", "") ?? "";

    public void SetText(string tag) => m_nview.GetZDO()?.Set("tag", tag);

    /// <summary>
    /// Only the portal link is checked before the player is sent. The game also refuses a player
    /// who carries items that may not pass through a portal, and this stub never does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = m_nview.GetZDO() != null
            ? ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
            : null;
        if (target == null)
        {
            player.Message(MessageHud.MessageType.Center, "This portal leads nowhere");
            return;
        }
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

// A boat: it floats on the water and drifts with what speed it has.
public partial class Ship : MonoBehaviour
{
    public float m_floatHeight = 0.3f;

    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    /// <summary>
    /// On each physics step the owner runs, the hull is set straight to the higher of the water
    /// level and the terrain height, plus m_floatHeight, and its speed fades by about a fifth each
    /// second. The game floats its ships with buoyancy forces on the waves instead, so a boat here
    /// never tips, sinks or rides a swell.
    /// </summary>
    private void FixedUpdate()
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.deltaTime;
        Vector3 p = m_body.position + m_body.linearVelocity * dt;
        p.y = Mathf.Max(ZoneSystem.instance.m_waterLevel, WorldGenerator.instance.GetHeight(p.x, p.z)) + m_floatHeight;
        m_body.position = p;
        m_body.linearVelocity *= Mathf.Clamp01(1f - 0.2f * dt);
    }

    public bool HasPlayerOnboard() =>
        Character.GetAllCharacters().Any(p => p is Player && p.GetStandingOn() != null && p.GetStandingOn().IsChildOf(transform));
}
