// Stand-in for Valheim (assembly_valheim): ZRpc (a peer connection's RPC table; no remote peers in a single-player world), ZNetPeer and the RPC parameter coding. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZRpc
{
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    private bool m_connected;

    /// <summary>
    /// Nothing in this stub sets m_connected, so this is always false. In Valheim it reports
    /// whether the peer's socket is connected.
    /// </summary>
    public bool IsConnected()
    {
        return m_connected;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name.GetStableHashCode()] = new RpcMethod(f); }

    // There is no socket: nothing is sent while the connection is down, as in the game.
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected())
        {
            return;
        }
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v)
                    {
                        pkg.Write(s);
                    }
                    break;
                default: throw new ArgumentException("ZRpc cannot send a parameter of type " + (parameter?.GetType().Name ?? "null"));
            }
        }
    }

    internal static object Deserialize(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(List<string>))
        {
            int count = pkg.ReadInt();
            List<string> list = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(pkg.ReadString());
            }
            return list;
        }
        throw new ArgumentException("ZRpc cannot read a parameter of type " + type.Name);
    }
}

// A registered RPC handler: the first argument is the caller (ZRpc or sender peer id), the rest are read from the package.
internal sealed class RpcMethod
{
    private readonly Delegate m_action;
    private readonly ParameterInfo[] m_parameters;

    internal RpcMethod(Delegate action)
    {
        m_action = action;
        m_parameters = action.GetType().GetMethod("Invoke").GetParameters();
    }

    internal void Invoke(object caller, ZPackage pkg)
    {
        object[] args = new object[m_parameters.Length];
        args[0] = caller;
        for (int i = 1; i < args.Length; i++)
        {
            args[i] = ZRpc.Deserialize(pkg, m_parameters[i].ParameterType);
        }
        try
        {
            m_action.DynamicInvoke(args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;
    public SimulationDistance m_simulationDistance;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    public bool IsReady()
    {
        return m_uid != 0L;
    }
}
