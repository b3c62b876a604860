// Stand-in for Valheim (assembly_valheim): ZDOExtraData, the typed value store of every ZDO (values keyed by ZDOID and name hash). Only what the mod, the host and the tests use.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps one static dictionary per value type, mapping a ZDOID to a name hash and then to a value.
/// Set returns false when an equal value is already stored, and Remove drops an object's entry once
/// its last value goes. Serialize writes each type as a count followed by hash and value pairs, in
/// a fixed order from float to byte array. Deserialize clears the object's values first and must
/// read that same order.
/// </summary>
public static class ZDOExtraData
{
    public enum Type
    {
        Long = 4,
        String = 5
    }

    internal static class Store<T>
    {
        internal static readonly Dictionary<ZDOID, Dictionary<int, T>> Values = new Dictionary<ZDOID, Dictionary<int, T>>();

        internal static bool TryGet(ZDOID id, int hash, out T value)
        {
            value = default(T);
            return Values.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out value);
        }

        internal static bool Set(ZDOID id, int hash, T value)
        {
            if (!Values.TryGetValue(id, out Dictionary<int, T> values))
            {
                Values[id] = values = new Dictionary<int, T>();
            }
            if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
            {
                return false;
            }
            values[hash] = value;
            return true;
        }

        internal static bool Remove(ZDOID id, int hash)
        {
            if (!Values.TryGetValue(id, out Dictionary<int, T> values) || !values.Remove(hash))
            {
                return false;
            }
            if (values.Count == 0)
            {
                Values.Remove(id);
            }
            return true;
        }

        internal static void Write(ZDOID id, ZPackage pkg, System.Action<ZPackage, T> write)
        {
            if (!Values.TryGetValue(id, out Dictionary<int, T> values))
            {
                pkg.Write(0);
                return;
            }
            pkg.Write(values.Count);
            foreach (KeyValuePair<int, T> pair in values)
            {
                pkg.Write(pair.Key);
                write(pkg, pair.Value);
            }
        }

        internal static void Read(ZDOID id, ZPackage pkg, System.Func<ZPackage, T> read)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                int hash = pkg.ReadInt();
                Set(id, hash, read(pkg));
            }
        }

        internal static void Collect(int hash, List<ZDOID> result)
        {
            foreach (KeyValuePair<ZDOID, Dictionary<int, T>> pair in Values)
            {
                if (pair.Value.ContainsKey(hash))
                {
                    result.Add(pair.Key);
                }
            }
        }
    }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        List<ZDOID> result = new List<ZDOID>();
        switch (type)
        {
            case Type.Long: Store<long>.Collect(hash, result); break;
            case Type.String: Store<string>.Collect(hash, result); break;
        }
        return result;
    }

    internal static void Serialize(ZDOID id, ZPackage pkg)
    {
        Store<float>.Write(id, pkg, (p, v) => p.Write(v));
        Store<Vector3>.Write(id, pkg, (p, v) => p.Write(v));
        Store<Quaternion>.Write(id, pkg, (p, v) => p.Write(v));
        Store<int>.Write(id, pkg, (p, v) => p.Write(v));
        Store<long>.Write(id, pkg, (p, v) => p.Write(v));
        Store<string>.Write(id, pkg, (p, v) => p.Write(v));
        Store<byte[]>.Write(id, pkg, (p, v) => p.Write(v));
    }

    internal static void Deserialize(ZDOID id, ZPackage pkg)
    {
        Release(id);
        Store<float>.Read(id, pkg, p => p.ReadSingle());
        Store<Vector3>.Read(id, pkg, p => p.ReadVector3());
        Store<Quaternion>.Read(id, pkg, p => p.ReadQuaternion());
        Store<int>.Read(id, pkg, p => p.ReadInt());
        Store<long>.Read(id, pkg, p => p.ReadLong());
        Store<string>.Read(id, pkg, p => p.ReadString());
        Store<byte[]>.Read(id, pkg, p => p.ReadByteArray());
    }

    public static void Release(ZDOID id)
    {
        Store<float>.Values.Remove(id);
        Store<Vector3>.Values.Remove(id);
        Store<Quaternion>.Values.Remove(id);
        Store<int>.Values.Remove(id);
        Store<long>.Values.Remove(id);
        Store<string>.Values.Remove(id);
        Store<byte[]>.Values.Remove(id);
    }

    public static void Reset()
    {
        Store<float>.Values.Clear();
        Store<Vector3>.Values.Clear();
        Store<Quaternion>.Values.Clear();
        Store<int>.Values.Clear();
        Store<long>.Values.Clear();
        Store<string>.Values.Clear();
        Store<byte[]>.Values.Clear();
    }
}
