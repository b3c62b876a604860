// Stand-in for Valheim (assembly_valheim): ZDOID, the network object id (session user id + counter). Only what the mod, the host and the tests use.
using System;

/// <summary>
/// Equality, hashing and ordering use both the user id and the counter, comparing the user id
/// first; None is 0:0.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);
    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone()
    {
        return m_userID == 0L && m_id == 0u;
    }

    public override string ToString()
    {
        return m_userID + ":" + m_id;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.m_userID == b.m_userID && a.m_id == b.m_id;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public bool Equals(ZDOID other)
    {
        return this == other;
    }

    public override bool Equals(object other)
    {
        return other is ZDOID id && this == id;
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ m_id.GetHashCode();
    }

    public int CompareTo(ZDOID other)
    {
        int user = m_userID.CompareTo(other.m_userID);
        return user != 0 ? user : m_id.CompareTo(other.m_id);
    }
}
