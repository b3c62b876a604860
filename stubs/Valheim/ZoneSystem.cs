// Stand-in for Valheim (assembly_valheim): ZoneSystem (64 m zones, the loaded area around the player) and Vector2i. Only what the mod, the host and the tests use.
using System;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public bool Equals(Vector2i other) { return this == other; }
    public override bool Equals(object other) { return other is Vector2i v && this == v; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;
    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;

    public static ZoneSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    }

    // Zones are loaded exactly while they are in the active area around the reference position (the local player).
    public bool IsZoneLoaded(Vector3 point)
    {
        return IsZoneLoaded(GetZone(point));
    }

    public bool IsZoneLoaded(Vector2i zoneID)
    {
        return ZNet.instance != null && ZNetScene.InActiveArea(zoneID, ZNet.instance.GetReferencePosition());
    }
}

public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;

    public SimulationDistance(int near, int far)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
    }
}
