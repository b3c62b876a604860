// Stand-in for Valheim (assembly_valheim): PrivateArea, the guard stone (ward) and its permitted players in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid())
            m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public void Setup(string name)
    {
        if (!m_nview.IsValid())
            return;
        m_nview.GetZDO().Set("creatorName", name);
        SetEnabled(true);
    }

    public bool IsEnabled()
    {
        return m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);
    }

    private void SetEnabled(bool enabled)
    {
        if (m_nview.IsOwner())
            m_nview.GetZDO().Set("enabled", enabled);
    }

    public bool IsPermitted(long playerID)
    {
        foreach (KeyValuePair<long, string> permitted in GetPermittedPlayers())
        {
            if (permitted.Key == playerID)
                return true;
        }
        return false;
    }

    private List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
        int count = m_nview.GetZDO().GetInt("permitted", 0);
        for (int i = 0; i < count; i++)
        {
            long id = m_nview.GetZDO().GetLong("pu_id" + i, 0L);
            if (id != 0L)
                list.Add(new KeyValuePair<long, string>(id, m_nview.GetZDO().GetString("pu_name" + i, "")));
        }
        return list;
    }

    private void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
    {
        m_nview.GetZDO().Set("permitted", users.Count);
        for (int i = 0; i < users.Count; i++)
        {
            m_nview.GetZDO().Set("pu_id" + i, users[i].Key);
            m_nview.GetZDO().Set("pu_name" + i, users[i].Value);
        }
    }

    public bool HaveLocalAccess()
    {
        return m_piece == null || m_piece.IsCreator()
            || (Player.m_localPlayer != null && IsPermitted(Player.m_localPlayer.GetPlayerID()));
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        return d.x * d.x + d.z * d.z < (m_radius + radius) * (m_radius + radius);
    }

    /// <summary>
    /// In this stub the flash argument is ignored. In Valheim, when a check with flash set is
    /// denied, the blocking wards flash their shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess())
                return false;
        }
        return true;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        if (!m_nview.IsValid())
            return "";
        string owner = m_nview.GetZDO().GetString("creatorName", "");
        string text = m_name + " (" + (IsEnabled() ? "Active" : "Inactive") + ")\nOwner: " + owner;
        foreach (KeyValuePair<long, string> permitted in GetPermittedPlayers())
            text += "\nPermitted: " + permitted.Value;
        if (m_piece != null && m_piece.IsCreator())
            return text + "\n[E] " + (IsEnabled() ? "Deactivate" : "Activate");
        return text + (IsEnabled() ? "" : "\n[E] " + (Player.m_localPlayer != null && IsPermitted(Player.m_localPlayer.GetPlayerID()) ? "Remove me" : "Add me"));
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null || !m_nview.IsValid())
            return false;
        if (!m_nview.IsOwner())
            m_nview.ClaimOwnership();
        if (m_piece != null && m_piece.GetCreator() == player.GetPlayerID())
        {
            if (!alt)
                SetEnabled(!IsEnabled());
            return true;
        }
        if (IsEnabled())
        {
            player.Message(MessageHud.MessageType.Center, m_name + " is active");
            return false;
        }
        List<KeyValuePair<long, string>> users = GetPermittedPlayers();
        int index = users.FindIndex(user => user.Key == player.GetPlayerID());
        if (index >= 0)
            users.RemoveAt(index);
        else
            users.Add(new KeyValuePair<long, string>(player.GetPlayerID(), player.GetPlayerName()));
        SetPermittedPlayers(users);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
