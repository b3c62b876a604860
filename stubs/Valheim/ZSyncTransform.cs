// Stand-in for Valheim (assembly_valheim): ZSyncTransform, the owner writes the object's pose into its ZDO and the others follow it. Only what the mod, the host and the tests use.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The owner writes its pose into the ZDO in each LateUpdate, and others copy it back at most once
/// a frame: in FixedUpdate with a Rigidbody (MovePosition if kinematic), otherwise in Update. A
/// view with no ZDO at Awake disables the component.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_isKinematicBody;
    private int m_lastUpdateFrame = -1;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lastUpdateFrame = -1;
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        m_isKinematicBody = m_body != null && m_body.isKinematic;
    }

    private void FixedUpdate()
    {
        if (m_body != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            ClientSync(Time.fixedDeltaTime);
        }
    }

    private void Update()
    {
        if (m_body == null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            ClientSync(Time.deltaTime);
        }
    }

    private void LateUpdate()
    {
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            OwnerSync();
        }
    }

    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition)
        {
            zdo.SetPosition(m_body != null ? m_body.position : transform.position);
        }
        if (m_syncRotation)
        {
            zdo.SetRotation(m_body != null ? m_body.rotation : transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClientSync(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.IsOwner())
        {
            return;
        }
        int frame = Time.frameCount;
        if (m_lastUpdateFrame == frame)
        {
            return;
        }
        m_lastUpdateFrame = frame;
        if (m_isKinematicBody)
        {
            if (m_syncPosition)
            {
                m_body.MovePosition(zdo.GetPosition());
            }
            if (m_syncRotation)
            {
                m_body.MoveRotation(zdo.GetRotation());
            }
        }
        else
        {
            if (m_syncPosition)
            {
                transform.position = zdo.GetPosition();
            }
            if (m_syncRotation)
            {
                transform.rotation = zdo.GetRotation();
            }
        }
    }
}
