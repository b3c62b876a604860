// Stand-in for Valheim (assembly_valheim): WearNTear, a piece's health and support; hammer removal destroys it.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        if (!m_nview.IsOwner())
            m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
    }
}
