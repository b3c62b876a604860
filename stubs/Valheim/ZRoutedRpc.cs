// Stand-in for Valheim (assembly_valheim): ZRoutedRpc, RPCs routed by peer id (and to a ZDO's ZNetView); delivered on this machine when it is a target. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Packs the sender id, the hashed method name and the rewound parameters into one RoutedRPCData,
/// and delivers it here only for this machine's id or Everybody (0). Data with no target ZDO goes
/// to handlers registered here, and the rest goes to the ZNetView that ZNetScene finds.
/// </summary>
public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
    }

    public static long Everybody = 0L;
    private static ZRoutedRpc s_instance;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    private readonly bool m_server;
    private long m_id;

    public static ZRoutedRpc instance => s_instance;

    public ZRoutedRpc(bool server)
    {
        s_instance = this;
        m_server = server;
    }

    public void SetUID(long uid)
    {
        m_id = uid;
    }

    internal void ShutDown()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = new RpcMethod(f); }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_senderPeerID = m_id;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        // No remote peers: only a call addressed to this machine (or to everybody) arrives anywhere.
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
        }
    }

    private long GetServerPeerID()
    {
        if (m_server)
        {
            return m_id;
        }
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RpcMethod method))
            {
                method.Invoke(data.m_senderPeerID, data.m_parameters);
            }
            return;
        }
        GameObject target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
        ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
        if (view != null)
        {
            view.HandleRoutedRPC(data);
        }
    }
}
