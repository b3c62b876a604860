// Stand-in for Valheim (assembly_valheim): Piece, a buildable piece and its creator (ZDO key "creator").
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
            m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner() || GetCreator() != 0L)
            return;
        m_creator = uid;
        m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : m_creator;
    }

    public bool IsCreator()
    {
        return Player.m_localPlayer != null && GetCreator() != 0L && GetCreator() == Player.m_localPlayer.GetPlayerID();
    }
}
