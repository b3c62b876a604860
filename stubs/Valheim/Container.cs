// Stand-in for Valheim (assembly_valheim): Container, a chest shown open (m_open) while in use, else closed (m_closed).
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public GameObject m_open;
    public GameObject m_closed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateUseVisual();
    }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("InUse", 0) == 1;
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid() || IsInUse() == inUse)
            return;
        if (!m_nview.IsOwner())
            m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        UpdateUseVisual();
    }

    private void UpdateUseVisual()
    {
        bool open = IsInUse();
        if (m_open != null)
            m_open.SetActive(open);
        if (m_closed != null)
            m_closed.SetActive(!open);
    }

    public string GetHoverText()
    {
        return m_name + "\n[E] " + (IsInUse() ? "Close" : "Open");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    // The inventory window opens and closes with E: the chest is in use while it is open.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player))
            return false;
        SetInUse(!IsInUse());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
