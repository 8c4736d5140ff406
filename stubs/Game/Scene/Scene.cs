// Stand-in for the game: the networked scene (ZNetScene, ZNetView, ZSyncTransform). ZNetScene holds
// the prefab tables and the scene object of each loaded ZDO; each frame the session calls
// UpdateScene, which makes objects for the ZDOs in the local player's active area and unloads the
// rest; a guest's machine has a scene of its own for its area. ZNetView binds a new ZDO, or the
// loaded one the scene hands it, when it wakes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public int m_createPerFrame = 150;

    // Where to load while there is no local player.
    internal static Vector3? s_refPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        PrefabCatalogue.Build(this);
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView held) && ReferenceEquals(held, view))
        {
            m_instances.Remove(zdo);
        }
    }

    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    internal static int ActiveArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;

    private static int ZoneDistance(Vector3 a, Vector3 b)
    {
        Vector2i za = ZoneSystem.GetZone(a), zb = ZoneSystem.GetZone(b);
        return Math.Max(Math.Abs(za.x - zb.x), Math.Abs(za.y - zb.y));
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPos) => ZoneDistance(point, refPos) <= ActiveArea;

    // Inside the loaded area with a zone to spare: the outer ring may miss neighbours yet.
    internal static bool InInnerArea(Vector3 point) => ZoneDistance(point, ReferencePosition()) < ActiveArea;

    internal static Vector3 ReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : s_refPos ?? Vector3.zero;

    internal bool IsAreaReady(Vector3 point)
    {
        if (!InActiveArea(point, ReferencePosition()))
        {
            return false;
        }
        List<ZDO> near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), 1, near);
        return near.All(zdo => FindInstance(zdo) != null || GetPrefab(zdo.GetPrefab()) == null);
    }

    // A guest's scene loads around its own spot, and leaves what the host's scene holds to it.
    internal void UpdateScene(Vector3? guestAt = null, Vector3? hostAt = null)
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        Vector3 refPos = guestAt ?? ReferencePosition();
        bool Here(Vector3 p) => InActiveArea(p, refPos) && (hostAt == null || !InActiveArea(p, hostAt.Value));
        List<ZDO> gone = m_instances.Where(e => e.Value == null || ZDOMan.instance.GetZDO(e.Key.m_uid) != e.Key ||
            !Here(e.Key.GetPosition())).Select(e => e.Key).ToList();
        foreach (ZDO zdo in gone)
        {
            // unloading a parent may already have taken its children along
            m_instances.TryGetValue(zdo, out ZNetView view);
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
            // an unloaded temporary object of ours is gone for good
            if (!zdo.Persistent && zdo.IsOwner() && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        List<ZDO> near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(refPos), ActiveArea, near);
        int made = 0;
        foreach (ZDO zdo in near)
        {
            if (made < m_createPerFrame && !m_instances.ContainsKey(zdo) && Here(zdo.GetPosition()) && CreateObject(zdo))
            {
                made++;
            }
        }
    }

    private bool CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return false;
        }
        ZNetView.s_loadingZDO = zdo;
        GameObject go;
        try
        {
            go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_loadingZDO = null;
        }
        if (go != null && !m_instances.ContainsKey(zdo) && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
        {
            // woke without binding it (no ZNetView on the prefab): nothing can own it here
            Object.Destroy(go);
            return false;
        }
        return go != null;
    }

    public List<ZNetView> LoadedObjects() => m_instances.Values.Where(v => v != null).ToList();
}

public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent;

    private ZDO m_zdo;

    // The loaded ZDO ZNetScene is making this object for.
    internal static ZDO s_loadingZDO;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        if (s_loadingZDO != null)
        {
            m_zdo = s_loadingZDO;
            s_loadingZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    internal void ResetZDO() => m_zdo = null;

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

// Keeps a moving object's ZDO at its pose (owner), or the object at its ZDO's pose (others).
public partial class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.IsOwner())
        {
            if ((zdo.GetPosition() - transform.position).sqrMagnitude > 0.0001f)
            {
                zdo.SetPosition(transform.position);
            }
            if (Quaternion.Angle(zdo.GetRotation(), transform.rotation) > 0.1f)
            {
                zdo.SetRotation(transform.rotation);
            }
        }
        else
        {
            transform.position = zdo.GetPosition();
            transform.rotation = zdo.GetRotation();
        }
    }
}

internal static class GroundProbe
{
    // The highest surface at or below top under p, what a body there moves with, and its name.
    internal static float Surface(Vector3 p, float top, Transform self, bool water, out Transform carrier, out string what)
    {
        carrier = null;
        what = "ground";
        float best = WorldGenerator.instance.GetHeight(p.x, p.z);
        if (water && ZoneSystem.instance.m_waterLevel > best)
        {
            best = ZoneSystem.instance.m_waterLevel;
            what = "water";
        }
        Heightmap hm = Heightmap.FindHeightmap(p);
        // terrain is solid: what has sunk under it is pushed back up onto it
        if (hm != null && hm.GetHeight(p, out float h) && h > best)
        {
            best = h;
            carrier = hm.transform;
            what = hm.name;
        }
        float reach = top - best + 0.01f;
        if (reach <= 0f)
        {
            return best;
        }
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(p.x, top, p.z), Vector3.down, reach))
        {
            Collider c = hit.collider;
            if (c == null || c.isTrigger || (self != null && c.transform.IsChildOf(self)) ||
                !Higher(hit, p, top, best, out float y, out Heightmap onHm))
            {
                continue;
            }
            best = y;
            what = c.name;
            Rigidbody rb = c.attachedRigidbody;
            carrier = rb != null ? rb.transform : onHm != null ? onHm.transform : null;
        }
        return best;
    }

    // The height a ray hit gives the spot p (a heightmap's own where it has one), if above best
    // and not above top.
    internal static bool Higher(RaycastHit hit, Vector3 p, float top, float best, out float y, out Heightmap onHm)
    {
        y = hit.point.y;
        onHm = hit.collider.GetComponent<Heightmap>();
        if (onHm != null && onHm.GetHeight(p, out float hy))
        {
            y = hy;
        }
        return y <= top && y > best;
    }
}
