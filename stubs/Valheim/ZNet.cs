// Stand-in for Valheim (assembly_valheim): ZNet, this machine as the server of a single-player world (world name/uid, game time, peers, save and load of the world file). Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private const int WorldFileVersion = 1;
    public static string WorldFilePath;
    private static ZNet s_instance;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private string m_worldName = "RailwayWorld";
    private long m_worldUID;
    private double m_netTime;

    public static ZNet instance => s_instance;

    public ZDOID LocalPlayerCharacterID
    {
        get
        {
            if (Player.m_localPlayer != null)
            {
                ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    return view.GetZDO().m_uid;
                }
            }
            return ZDOID.None;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        if (ZoneSystem.instance == null)
        {
            gameObject.AddComponent<ZoneSystem>();
        }
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(IsServer());
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        m_worldUID = ZDOMan.NewUID() << 16 ^ ZDOMan.NewUID();
        if (!string.IsNullOrEmpty(WorldFilePath))
        {
            m_worldName = Path.GetFileNameWithoutExtension(WorldFilePath);
        }
        if (!string.IsNullOrEmpty(WorldFilePath) && File.Exists(WorldFilePath))
        {
            LoadWorld(WorldFilePath);
            OnWorldSaveLoaded();
        }
    }

    private void OnDestroy()
    {
        if (s_instance != this)
        {
            return;
        }
        m_zdoMan.ShutDown();
        m_routedRpc.ShutDown();
        s_instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
    }

    private void LoadWorld(string path)
    {
        ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
        int version = pkg.ReadInt();
        if (version != WorldFileVersion)
        {
            throw new InvalidDataException("Unknown world file version " + version + " in " + path);
        }
        m_worldName = pkg.ReadString();
        m_worldUID = pkg.ReadLong();
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnWorldSaveLoaded()
    {
    }

    // Saves the world file (world name, uid, game time and every persistent ZDO).
    public void Save()
    {
        m_zdoMan.PrepareSave();
        ZPackage pkg = new ZPackage();
        pkg.Write(WorldFileVersion);
        pkg.Write(m_worldName);
        pkg.Write(m_worldUID);
        pkg.Write(m_netTime);
        m_zdoMan.SaveAsync(pkg);
        if (string.IsNullOrEmpty(WorldFilePath))
        {
            return;
        }
        string directory = Path.GetDirectoryName(Path.GetFullPath(WorldFilePath));
        Directory.CreateDirectory(directory);
        string temporary = WorldFilePath + ".new";
        File.WriteAllBytes(temporary, pkg.GetArray());
        File.Move(temporary, WorldFilePath, true);
    }

    /// <summary>
    /// This stub always returns true, since this machine is the only one. In Valheim it is true
    /// only on a dedicated server or a hosting client.
    /// </summary>
    public bool IsServer()
    {
        return true;
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public long GetWorldUID()
    {
        return m_worldUID;
    }

    public string GetWorldName()
    {
        return m_worldName;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * 1000.0 * 10000.0));
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public List<ZNetPeer> GetConnectedPeers()
    {
        List<ZNetPeer> connected = new List<ZNetPeer>();
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                connected.Add(peer);
            }
        }
        return connected;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc == rpc)
            {
                return peer;
            }
        }
        return null;
    }

    // This machine is the server, so it has no server peer.
    public ZNetPeer GetServerPeer()
    {
        return null;
    }

    /// <summary>
    /// This stub takes the local player's position, or the origin when there is no local player. In
    /// Valheim this returns the position stored through SetReferencePosition.
    /// </summary>
    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        ZoneSystem zones = ZoneSystem.instance;
        return zones != null ? new SimulationDistance(zones.m_activeArea, zones.m_activeDistantArea) : new SimulationDistance(2, 1);
    }

    // A client's position report (reference position and synced player data); only remote peers send it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
        {
            return;
        }
        peer.m_refPos = pkg.ReadVector3();
        peer.m_publicRefPos = pkg.ReadBool();
        peer.m_serverSyncedPlayerData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            peer.m_serverSyncedPlayerData[key] = pkg.ReadString();
        }
    }
}
