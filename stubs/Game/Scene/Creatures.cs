// Stand-in for the game: creatures and what moves by itself (Character, BaseAI, AnimalAI,
// MonsterAI, Fish, Raven, Projectile). Characters stand on the highest surface under them and
// ride what carries them; fish swim under the water; a raven lands at a spot and leaves again.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        PlainsMonsters
    }

    public const float StepHeight = 0.6f;

    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_flying;

    protected ZNetView m_nview;
    // what the character stands on, and its pose there, so it is carried along
    protected Transform m_standingOn;
    protected string m_standingOnName = "";
    private Vector3 m_standingLocalPos;
    private Quaternion m_standingLocalRot = Quaternion.identity;

    private static readonly List<Character> s_characters = new List<Character>();

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsPlayer() => this is Player;

    public bool IsBoss() => m_boss;

    public Transform GetStandingOn() => m_standingOn;

    // "ground", "water", or the object's name.
    public string GetStandingOnName() => m_standingOnName;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>
    /// Unlike the game's character, which a rigidbody moves under physics, this stub has no body:
    /// each frame a character that is not flying and is owned or unbound is set straight onto the
    /// surface under it, with no falling or sliding.
    /// </summary>
    protected virtual void LateUpdate()
    {
        if (!m_flying && (m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner()))
        {
            StandOnGround();
        }
    }

    // Follows what it stood on, then stands on the highest surface under it.
    protected void StandOnGround()
    {
        Vector3 p = transform.position;
        if (m_standingOn != null)
        {
            p = m_standingOn.TransformPoint(m_standingLocalPos);
            transform.rotation = m_standingOn.rotation * m_standingLocalRot;
        }
        p.y = GroundProbe.Surface(p, p.y + StepHeight, transform, true, out Transform carrier, out m_standingOnName);
        transform.position = p;
        m_standingOn = carrier;
        if (carrier != null)
        {
            m_standingLocalPos = carrier.InverseTransformPoint(p);
            m_standingLocalRot = Quaternion.Inverse(carrier.rotation) * transform.rotation;
        }
    }
}

public partial class BaseAI : MonoBehaviour
{
    public bool m_randomFly;
    public bool m_serpentMovement;
    public bool m_passiveAggresive;
}

public partial class AnimalAI : BaseAI
{
}

public partial class MonsterAI : BaseAI
{
}

public partial class Fish : MonoBehaviour
{
    public float m_speed = 1.5f;
    public float m_swimRange = 20f;

    private ZNetView m_nview;
    private Vector3 m_home;
    private Vector3 m_goal;
    private float m_goalTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_home = transform.position;
        m_goal = m_home;
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        if (IsOutOfWater())
        {
            // stranded: it drops to the surface under it
            Vector3 at = transform.position;
            at.y = GroundProbe.Surface(at, at.y, transform, true, out _, out _);
            transform.position = at;
            return;
        }
        m_goalTimer -= dt;
        if (m_goalTimer <= 0f || (m_goal - transform.position).sqrMagnitude < 1f)
        {
            m_goalTimer = 10f;
            Vector2 off = Random.insideUnitCircle * m_swimRange;
            m_goal = m_home + new Vector3(off.x, 0f, off.y);
        }
        Vector3 p = Vector3.MoveTowards(transform.position, m_goal, m_speed * dt);
        float water = ZoneSystem.instance.m_waterLevel;
        float bed = WorldGenerator.instance.GetHeight(p.x, p.z);
        p.y = Mathf.Clamp(water - 1.5f, bed + 0.5f, water - 0.2f);
        if (bed <= water - 0.5f)
        {
            transform.position = p; // toward the shore it turns back next time
        }
    }

    public bool IsOutOfWater() => transform.position.y > ZoneSystem.instance.m_waterLevel + 0.1f;
}

// Lands at a spot, stays a while and flies off. Not networked.
public partial class Raven : MonoBehaviour
{
    public float m_stayTime = 60f;

    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 point, bool forceTeleport)
    {
        point.y = GroundProbe.Surface(point, point.y + 3f, transform, true, out _, out _);
        transform.position = point;
        m_timer = 0f;
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer > m_stayTime)
        {
            transform.SetParent(null, true);
            Destroy(gameObject);
        }
    }
}

public partial class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    public float m_gravity = 5f;
    public float m_ttl = 10f;
    public GameObject m_owner;

    private bool m_didHit;
    private GameObject m_hitObject;

    public GameObject GetHitObject() => m_hitObject;

    public void Setup(GameObject owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    private void Update()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 step = m_vel * dt;
        float len = step.magnitude;
        if (len > 0f)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(transform.position, step / len, len))
            {
                if (hit.collider == null || hit.collider.isTrigger ||
                    (m_owner != null && hit.collider.transform.IsChildOf(m_owner.transform)))
                {
                    continue;
                }
                OnHit(FindHitObject(hit.collider), hit.point);
                return;
            }
        }
        transform.position += step;
        Vector3 at = transform.position;
        float ground = WorldGenerator.instance.GetHeight(at.x, at.z);
        if (at.y < ground)
        {
            OnHit(null, new Vector3(at.x, ground, at.z));
        }
    }

    // A collider on a rigidbody hits that moving object as a whole.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject FindHitObject(Collider collider)
    {
        Rigidbody rb = collider.attachedRigidbody;
        return rb != null ? rb.gameObject : collider.gameObject;
    }

    // Sticks in static things; drops off a moving one.
    private void OnHit(GameObject hitObject, Vector3 point)
    {
        m_didHit = true;
        m_hitObject = hitObject;
        transform.position = point;
        if (hitObject != null && hitObject.GetComponent<Rigidbody>() != null)
        {
            Destroy(gameObject);
        }
        else if (hitObject != null)
        {
            transform.SetParent(hitObject.transform, true);
        }
    }
}
