// Stand-in for Valheim (assembly_valheim): ZDOMan, the session's table of ZDOs (create, find, destroy, ownership release, save and load). Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    private const float ReleaseInterval = 2f;
    private static ZDOMan s_instance;
    private static long s_sessionID = NewUID();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;
    private float m_releaseZDOTimer = ReleaseInterval;
    private List<ZPackage> m_saveData;
    public Action<ZDO> m_onZDODestroyed;

    public static ZDOMan instance => s_instance;

    public ZDOMan()
    {
        // A new world session: a new session id, so ZDOIDs of an earlier session (and of a save) are not reused.
        s_instance = this;
        s_sessionID = NewUID();
        ZDOExtraData.Reset();
    }

    internal static long NewUID()
    {
        return System.Random.Shared.NextInt64(2L, int.MaxValue);
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public void ShutDown()
    {
        m_objectsByID.Clear();
        ZDOExtraData.Reset();
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    internal List<ZDO> GetAllZDOs()
    {
        return new List<ZDO>(m_objectsByID.Values);
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id))
        {
            id = new ZDOID(s_sessionID, m_nextUid++);
        }
        ZDO zdo = AddZDO(id, position, prefabHash);
        zdo.SetOwner(s_sessionID);
        return zdo;
    }

    private ZDO AddZDO(ZDOID id, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO();
        zdo.Initialize(id, position, prefabHash);
        m_objectsByID.Add(id, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Single-player world on the server: there are no peers to send a ZDO to or to request one from.
    public void ForceSendZDO(ZDOID id)
    {
    }

    public void RequestZDO(ZDOID id)
    {
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.ContainsKey(zdo.m_uid))
        {
            return;
        }
        m_onZDODestroyed?.Invoke(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
        zdo.Reset();
    }

    // Called by ZNet every frame: as the game's ReleaseNearbyZDOS, this session takes the persistent objects of the
    // active area that have no owner and lets go of those it owns outside the area.
    public void Update(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < ReleaseInterval || ZNet.instance == null)
        {
            return;
        }
        m_releaseZDOTimer = 0f;
        Vector3 reference = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent)
            {
                continue;
            }
            bool active = ZNetScene.InActiveArea(zdo.GetSector(), reference);
            if (zdo.GetOwner() == s_sessionID)
            {
                if (!active)
                {
                    zdo.SetOwner(0L);
                }
            }
            else if (active && ZNet.instance.GetPeer(zdo.GetOwner()) == null)
            {
                zdo.SetOwner(s_sessionID);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_saveData = new List<ZPackage>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent)
            {
                ZPackage pkg = new ZPackage();
                zdo.Serialize(pkg);
                m_saveData.Add(pkg);
            }
        }
    }

    internal void SaveAsync(ZPackage pkg)
    {
        List<ZPackage> data = m_saveData ?? new List<ZPackage>();
        pkg.Write(data.Count);
        foreach (ZPackage zdo in data)
        {
            pkg.Write(zdo);
        }
        m_saveData = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetBeforeLoad()
    {
        m_objectsByID.Clear();
        ZDOExtraData.Reset();
        m_nextUid = 1u;
    }

    // Loaded objects get new ids in this session (as in the game) and no owner until the area release claims them.
    internal void Load(ZPackage pkg)
    {
        ResetBeforeLoad();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = AddZDO(new ZDOID(s_sessionID, m_nextUid++), Vector3.zero, 0);
            zdo.Deserialize(data);
            zdo.Persistent = true;
        }
        m_releaseZDOTimer = ReleaseInterval;
    }
}
