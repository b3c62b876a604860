// Stand-in for Valheim (assembly_valheim): Chair, a seat the player attaches to at m_attachPoint.
using UnityEngine;

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";

    public string GetHoverText()
    {
        return m_name + "\n[E] Sit";
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null || m_attachPoint == null || player.IsAttached())
            return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance)
            return false;
        player.AttachStart(m_attachPoint, gameObject, false, false, false, m_attachAnimation, m_detachOffset);
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
