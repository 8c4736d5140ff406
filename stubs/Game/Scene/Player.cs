// Stand-in for the game: the player (Player). The local player stands on the highest surface
// under him and rides what carries him, teleports (waiting at the target until the area there has
// loaded), looks at what is in front of him and places pieces as the hammer does: a ray test finds
// the spot, the ghost takes the chosen turn, and the piece is made there.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Character
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    // building: the chosen turn in steps, how far ahead pieces go
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public float m_placeDistance = 2.5f;
    public float m_maxPlaceDistance = 8f;

    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;

    private Piece m_buildPiece;
    private GameObject m_placementGhost;
    private bool m_placementValid;
    private string m_placementStatus = "";

    private GameObject m_hovering;

    public bool IsTeleporting() => m_teleporting;

    public GameObject GetHoverObject() => m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
        }
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>
    /// Only the teleport wait and the hover object are updated here; the game's Update also handles
    /// input, building and much more.
    /// </summary>
    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        UpdateTeleport(Time.deltaTime);
        FindHoverObject(out m_hovering, out _);
    }

    protected override void LateUpdate()
    {
        if (this == m_localPlayer && !m_teleporting)
        {
            StandOnGround();
        }
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    public static bool IsPlayerInRange(Vector3 point, float range) =>
        GetAllCharacters().Any(p => p is Player && Vector3.Distance(p.transform.position, point) < range);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
        {
            return false;
        }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // He waits at the target while the area there loads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_standingOn = null;
        bool loaded = !m_distantTeleport || ZNetScene.instance.IsAreaReady(m_teleportTargetPos);
        if (m_teleportTimer >= 0.25f && (loaded || m_teleportTimer > 10f))
        {
            m_teleporting = false;
            StandOnGround();
        }
    }

    private Vector3 EyePoint() => transform.position + Vector3.up * 1.6f;

    // The first thing ahead; a collider on a rigidbody is that moving object as a whole.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        Vector3 dir = transform.forward;
        dir.y -= 0.3f;
        float bestDist = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(EyePoint(), dir.normalized, 5f))
        {
            Collider c = hit.collider;
            if (c == null || c.isTrigger || c.transform.IsChildOf(transform) || hit.distance >= bestDist)
            {
                continue;
            }
            bestDist = hit.distance;
            Rigidbody rb = c.attachedRigidbody;
            hover = rb != null ? rb.gameObject : c.gameObject;
        }
        hoverCreature = hover != null ? hover.GetComponentInParent<Character>() : null;
    }

    // Down onto the spot ahead: the highest surface wins; a collider on a rigidbody moves and
    // can't be built on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        piece = null;
        heightmap = null;
        waterSurface = null;
        normal = Vector3.up;
        Vector3 ahead = transform.forward;
        ahead.y = 0f;
        ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        Vector3 spot = transform.position + ahead * m_placeDistance;
        float top = EyePoint().y;
        float best = WorldGenerator.instance.GetHeight(spot.x, spot.z);
        float waterLevel = ZoneSystem.instance.m_waterLevel;
        if (water && waterLevel > best)
        {
            best = waterLevel;
        }
        Heightmap hm = Heightmap.FindHeightmap(spot);
        if (hm != null && hm.GetHeight(spot, out float h) && h <= top && h > best)
        {
            best = h;
            heightmap = hm;
        }
        bool moving = false;
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(spot.x, top, spot.z), Vector3.down, top - best + 0.01f))
        {
            Collider c = hit.collider;
            if (c == null || c.isTrigger || c.transform.IsChildOf(transform) ||
                (m_placementGhost != null && c.transform.IsChildOf(m_placementGhost.transform)) ||
                !GroundProbe.Higher(hit, spot, top, best, out float y, out Heightmap onHm))
            {
                continue;
            }
            best = y;
            Rigidbody rb = c.attachedRigidbody;
            moving = rb != null;
            heightmap = onHm;
            piece = c.GetComponentInParent<Piece>();
            normal = hit.normal;
        }
        point = new Vector3(spot.x, best, spot.z);
        m_placementStatus = moving ? "that moves"
            : !water && waterLevel > best + 0.5f ? "under water"
            : top - best > m_maxPlaceDistance ? "too far down" : "";
        return m_placementStatus == "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            if (m_placementGhost != null)
            {
                Destroy(m_placementGhost);
                m_placementGhost = null;
            }
            return;
        }
        if (m_placementGhost == null)
        {
            // The ghost here is an empty object that only holds the spot and the turn; in the game
            // it is a copy of the chosen piece.
            m_placementGhost = new GameObject("PlacementGhost");
        }
        m_placementValid = PieceRayTest(out Vector3 point, out _, out _, out _, out _, m_buildPiece.m_waterPiece);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
    }

    // As the hammer does; null (with the reason) when refused.
    public GameObject Build(GameObject prefab, out string refused)
    {
        refused = null;
        m_buildPiece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (m_buildPiece == null)
        {
            refused = "that is not a piece you can build";
            return null;
        }
        try
        {
            UpdatePlacementGhost(false);
            if (!m_placementValid)
            {
                refused = "can't build there (" + m_placementStatus + ")";
                return null;
            }
            return Instantiate(prefab, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        }
        finally
        {
            m_buildPiece = null;
            UpdatePlacementGhost(false);
        }
    }
}
