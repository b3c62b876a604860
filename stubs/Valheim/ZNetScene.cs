// Stand-in for Valheim (assembly_valheim): ZNetScene, the registered prefabs and the live objects of ZDOs (made when their zone enters the active area around the player, unloaded when it leaves). Only what the mod, the host and the tests use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps prefabs keyed by the stable hash of their names, and a map from each ZDO to the ZNetView
/// that shows it. Every Update makes objects for valid ZDOs in the square of zones around ZNet's
/// reference position, and destroys those outside it except the local player's. CreateObject hands
/// the ZDO to the new copy through ZNetView.m_initZDO, and views that woke before the scene are
/// taken from s_beforeScene in Awake. A copy that does not take its ZDO is destroyed, and that ZDO
/// is kept in m_unwoken so it is not tried again.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_unwoken = new HashSet<ZDO>();

    public static ZNetScene instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        VanillaPrefabs.AddTo(m_prefabs);
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
        }
        // Objects that woke before the scene existed (made after ZNet) are its instances too.
        foreach (ZNetView view in ZNetView.s_beforeScene)
        {
            if (view != null && view.IsValid())
            {
                AddInstance(view.GetZDO(), view);
            }
        }
        ZNetView.s_beforeScene.Clear();
    }

    private void OnDestroy()
    {
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.m_onZDODestroyed -= OnZDODestroyed;
        }
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public IEnumerable<ZNetView> GetInstances()
    {
        return new List<ZNetView>(m_instances.Values);
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, nview))
        {
            m_instances.Remove(zdo);
        }
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    // Removes the object and, when this machine owns it, its ZDO for good.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    private void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
    }

    public static bool InActiveArea(Vector2i zone, Vector3 refPoint)
    {
        return InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    }

    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return zone.x >= refCenterZone.x - area && zone.x <= refCenterZone.x + area
            && zone.y >= refCenterZone.y - area && zone.y <= refCenterZone.y + area;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return InActiveArea(ZoneSystem.GetZone(point), refPoint);
    }

    // The zone is loaded and every object of its ZDOs exists.
    public bool IsAreaReady(Vector3 point)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(zone) || ZDOMan.instance == null)
        {
            return false;
        }
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.GetSector() == zone && GetPrefab(zdo.GetPrefab()) != null && FindInstance(zdo) == null)
            {
                return false;
            }
        }
        return true;
    }

    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        Vector2i center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.IsValid() && !m_unwoken.Contains(zdo) && InActiveArea(zdo.GetSector(), center) && FindInstance(zdo) == null && CreateObject(zdo) == null
                && zdo.GetPrefab() != 0 && GetPrefab(zdo.GetPrefab()) == null)
            {
                // As the server in the game: a ZDO whose prefab does not exist is removed.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        GameObject localPlayer = Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZNetView view = pair.Value;
            if (view == null)
            {
                m_instances.Remove(pair.Key);
            }
            else if (!InActiveArea(pair.Key.GetSector(), center) && view.gameObject != localPlayer)
            {
                ZDO zdo = pair.Key;
                view.ResetZDO();
                m_instances.Remove(zdo);
                Object.Destroy(view.gameObject);
                if (!zdo.Persistent && zdo.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
        }
    }

    // Makes the object of a ZDO at the ZDO's pose; its ZNetView binds that ZDO in Awake.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject result = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        if (ZNetView.m_initZDO != null)
        {
            // The copy did not wake (inactive prefab or no ZNetView): it stays without a ZDO and is not tried again.
            ZNetView.m_initZDO = null;
            m_unwoken.Add(zdo);
            Object.Destroy(result);
            result = null;
        }
        return result;
    }
}
