// Stand-in for Valheim (assembly_valheim): ZDO, one network/save object (prefab, pose, owner, revisions, typed values). Only what the mod, the host and the tests use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the id, prefab hash, pose, owner and revisions itself, and keeps all named values in
/// ZDOExtraData under its id, keyed by the string hash of the name. Every setter bumps DataRevision
/// only when the stored value really changes, and SetOwner bumps OwnerRevision the same way. Bools
/// go in the int store as 1 or 0, and a ZDOID goes in as two longs under name_u and name_i.
/// Serialize and Deserialize carry the prefab, pose, persistence and values but not the id, so
/// Deserialize replaces the values under this object's current id.
/// </summary>
public class ZDO
{
    public ZDOID m_uid = ZDOID.None;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position = Vector3.zero;
    private Quaternion m_rotation = Quaternion.identity;

    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Persistent { get; set; }

    internal void Initialize(ZDOID id, Vector3 position, int prefab)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
    }

    internal void Reset()
    {
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_owner = 0L;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        Persistent = false;
        DataRevision = 0u;
        OwnerRevision = 0;
    }

    public bool IsValid()
    {
        return !m_uid.IsNone();
    }

    public void IncreaseDataRevision()
    {
        DataRevision++;
    }

    public long GetOwner() { return m_owner; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
        {
            return;
        }
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() { return m_prefab; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab)
        {
            return;
        }
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public Vector2i GetSector() { return ZoneSystem.GetZone(m_position); }

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos)
        {
            return;
        }
        m_position = pos;
        IncreaseDataRevision();
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot)
        {
            return;
        }
        m_rotation = rot;
        IncreaseDataRevision();
    }

    private void Changed(bool changed)
    {
        if (changed)
        {
            IncreaseDataRevision();
        }
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID id) { Set(GetHashZDOID(name), id); }

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public void Set(int hash, float value) { Changed(ZDOExtraData.Store<float>.Set(m_uid, hash, value)); }
    public void Set(int hash, int value) { Changed(ZDOExtraData.Store<int>.Set(m_uid, hash, value)); }
    public void Set(int hash, long value) { Changed(ZDOExtraData.Store<long>.Set(m_uid, hash, value)); }
    public void Set(int hash, Vector3 value) { Changed(ZDOExtraData.Store<Vector3>.Set(m_uid, hash, value)); }
    public void Set(int hash, Quaternion value) { Changed(ZDOExtraData.Store<Quaternion>.Set(m_uid, hash, value)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value)
    {
        Changed(ZDOExtraData.Store<string>.Set(m_uid, hash, value ?? string.Empty));
    }

    private T Get<T>(int hash, T defaultValue)
    {
        return ZDOExtraData.Store<T>.TryGet(m_uid, hash, out T value) ? value : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetInt(hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public bool GetVec3(string name, out Vector3 value) { return GetVec3(name.GetStableHashCode(), out value); }
    public bool GetVec3(int hash, out Vector3 value) { return ZDOExtraData.Store<Vector3>.TryGet(m_uid, hash, out value); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(hash, defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(GetHashZDOID(name)); }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    private bool Removed(bool removed)
    {
        Changed(removed);
        return removed;
    }

    public bool RemoveFloat(string name) { return RemoveFloat(name.GetStableHashCode()); }
    public bool RemoveFloat(int hash) { return Removed(ZDOExtraData.Store<float>.Remove(m_uid, hash)); }
    public bool RemoveLong(int hash) { return Removed(ZDOExtraData.Store<long>.Remove(m_uid, hash)); }
    public bool RemoveString(int hash) { return Removed(ZDOExtraData.Store<string>.Remove(m_uid, hash)); }
    public bool RemoveVec3(string name) { return RemoveVec3(name.GetStableHashCode()); }
    public bool RemoveVec3(int hash) { return Removed(ZDOExtraData.Store<Vector3>.Remove(m_uid, hash)); }
    public bool RemoveQuaternion(string name) { return RemoveQuaternion(name.GetStableHashCode()); }
    public bool RemoveQuaternion(int hash) { return Removed(ZDOExtraData.Store<Quaternion>.Remove(m_uid, hash)); }
    public void RemoveZDOID(string name) { RemoveZDOID(GetHashZDOID(name)); }

    public void RemoveZDOID(KeyValuePair<int, int> hashPair)
    {
        RemoveLong(hashPair.Key);
        RemoveLong(hashPair.Value);
    }

    // Everything but the id, the owner and the revisions: prefab, pose, persistence and all typed values.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        ZDOExtraData.Serialize(m_uid, pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        ZDOExtraData.Deserialize(m_uid, pkg);
        IncreaseDataRevision();
    }

    public override string ToString()
    {
        return "ZDO:" + m_uid + " prefab:" + m_prefab;
    }
}
