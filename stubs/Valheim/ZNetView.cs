// Stand-in for Valheim (assembly_valheim): ZNetView, a GameObject's link to its ZDO and its per-object RPCs. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    internal static readonly List<ZNetView> s_beforeScene = new List<ZNetView>();
    public bool m_persistent;
    private ZDO m_zdo;
    private Dictionary<int, RpcMethod> m_functions;
    private int m_functionsOwner;

    // A clone never shares its original's handler table, however its fields were copied.
    private Dictionary<int, RpcMethod> Functions
    {
        get
        {
            if (m_functions == null || m_functionsOwner != GetInstanceID())
            {
                m_functions = new Dictionary<int, RpcMethod>();
                m_functionsOwner = GetInstanceID();
            }
            return m_functions;
        }
    }

    // Bind the ZDO that ZNetScene is creating this object for, or make a new ZDO for a freshly placed object.
    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            int prefab = GetPrefabName().GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.Persistent = m_persistent;
            m_zdo.SetPrefab(prefab);
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
        else
        {
            s_beforeScene.Add(this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public string GetPrefabName()
    {
        return ZNetScene.GetPrefabName(gameObject);
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Register(string name, Action<long> f) { Functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T>(string name, Action<long, T> f) { Functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Functions[name.GetStableHashCode()] = new RpcMethod(f); }

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid())
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
        }
    }

    // To one peer, or to everybody with ZRoutedRpc.Everybody.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid())
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
        }
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (Functions.TryGetValue(rpcData.m_methodHash, out RpcMethod method))
        {
            method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
        }
    }
}
