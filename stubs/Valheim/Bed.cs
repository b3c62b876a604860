// Stand-in for Valheim (assembly_valheim): Bed, an owned spawn point (ZDO keys "owner", "ownerName") to sleep on.
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner", 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";
    }

    public string GetHoverText()
    {
        if (GetOwner() == 0L)
            return "Bed (Unclaimed)\n[E] Claim";
        return "Bed (" + GetOwnerName() + ")" + (IsMine() ? "\n[E] Sleep" : "");
    }

    public string GetHoverName()
    {
        return "Bed";
    }

    private bool IsMine()
    {
        return Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        Player player = human as Player;
        if (repeat || player == null || m_nview == null || !m_nview.IsValid())
            return false;
        if (GetOwner() == 0L)
        {
            if (!m_nview.IsOwner())
                m_nview.ClaimOwnership();
            m_nview.GetZDO().Set("owner", player.GetPlayerID());
            m_nview.GetZDO().Set("ownerName", player.GetPlayerName());
            human.Message(MessageHud.MessageType.Center, "Spawn point set");
            return true;
        }
        if (GetOwner() != player.GetPlayerID())
        {
            human.Message(MessageHud.MessageType.Center, "This bed belongs to " + GetOwnerName());
            return false;
        }
        if (m_spawnPoint != null && !player.IsAttached())
            player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
