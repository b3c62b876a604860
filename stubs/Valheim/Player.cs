// Stand-in for Valheim (assembly_valheim): Player. Identity, messages, placing and removing pieces, interacting, sitting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps awake Players in a shared list and the local one in a static. Identity lives in the ZDO as
/// playerID and playerName, set only while the id is still 0. While attached, each physics update
/// and late update moves the player onto the attach point, until movement input or a destroyed
/// attach point detaches it.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview.GetZDO() != null && GetPlayerID() == 0L)
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }

    public long GetPlayerID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;
    }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "";
    }

    public override bool IsDead()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null && zdo.GetBool("dead", false);
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
        if (m_nview == null || !m_nview.IsValid() || this != m_localPlayer)
            return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Moves the player (no loading screen: the world is single-player and already loaded).
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsAttached())
            AttachStop();
        transform.SetPositionAndRotation(pos, rot);
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.rotation = rot;
            m_body.linearVelocity = Vector3.zero;
        }
        m_currentVel = Vector3.zero;
        m_lastGroundTouch = 1000f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null)
            return false;
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece copy = placed.GetComponent<Piece>();
        if (copy != null)
            copy.SetCreator(GetPlayerID());
        PrivateArea area = placed.GetComponent<PrivateArea>();
        if (area != null)
            area.Setup(GetPlayerName());
        return true;
    }

    public bool RemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved)
            return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true))
        {
            Message(MessageHud.MessageType.Center, "Private zone");
            return false;
        }
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view == null)
            return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.Remove();
        }
        else
        {
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null)
            return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>
    /// The collider root, weapon, bed, ship and animation arguments are ignored here; the game uses
    /// them to play the animation, hide hand items and mark the player as in bed.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset)
    {
        if (m_attached)
            return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_body.useGravity = false;
        m_body.linearVelocity = Vector3.zero;
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached)
            return;
        if (m_attachPoint != null)
        {
            Vector3 pos = m_attachPoint.TransformPoint(m_detachOffset);
            transform.position = pos;
            m_body.position = pos;
        }
        m_attached = false;
        m_attachPoint = null;
        m_body.useGravity = true;
        m_lastGroundTouch = 1000f;
    }

    protected override void CustomFixedUpdate(float dt)
    {
        UpdateAttach();
        base.CustomFixedUpdate(dt);
    }

    private void LateUpdate()
    {
        UpdateAttach();
    }

    private void Update()
    {
        if (m_attached && IsOwner() && m_moveDir.sqrMagnitude > 0.01f)
            AttachStop();
    }

    private void UpdateAttach()
    {
        if (!m_attached)
            return;
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        m_body.position = m_attachPoint.position;
        m_body.rotation = m_attachPoint.rotation;
        Rigidbody carrier = m_attachPoint.GetComponentInParent<Rigidbody>();
        m_body.linearVelocity = carrier != null ? carrier.GetPointVelocity(transform.position) : Vector3.zero;
    }
}
