// Stand-in for Valheim (assembly_valheim): Character. Ground contact, friction and walking as the game runs them each fixed step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float GroundProbeLift = 0.35f;
    private const float GroundContactGap = 0.05f;
    private static readonly RaycastHit[] s_groundHits = new RaycastHit[32];

    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_acceleration = 1f;
    public float m_airControl = 0.1f;
    public float m_maxSlope = 50f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Vector3 m_moveDir;
    protected Vector3 m_currentVel;
    protected bool m_groundContact;
    protected Vector3 m_groundContactNormal;
    protected Collider m_lowestContactCollider;
    protected Collider m_lastGroundCollider;
    protected Rigidbody m_lastGroundBody;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    protected float m_lastGroundTouch = 1000f;
    protected float m_groundForceTimer;
    protected bool m_slipping;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy()
    {
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || m_body == null)
            return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    protected virtual void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsOwner())
            return;
        if (!IsAttached())
        {
            FindGroundContact();
            UpdateGroundContact(dt);
        }
        UpdateMotion(dt);
    }

    // Stands in for the collision callbacks (OnCollisionStay) that report the lowest contact under the feet;
    // also resolves the feet out of the ground as the physics engine would. Flat terrain lies at y = 0.
    private void FindGroundContact()
    {
        Vector3 feet = m_body.position;
        Vector3 origin = feet + Vector3.up * GroundProbeLift;
        int count = Physics.RaycastNonAlloc(new Ray(origin, Vector3.down), s_groundHits,
            GroundProbeLift + GroundContactGap, ~(1 << 2), QueryTriggerInteraction.Ignore);
        Collider best = null;
        RaycastHit bestHit = default(RaycastHit);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = s_groundHits[i];
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || (best != null && hit.distance >= bestHit.distance))
                continue;
            best = hit.collider;
            bestHit = hit;
        }
        Vector3 point;
        Vector3 normal;
        if (best != null)
        {
            point = bestHit.point;
            normal = bestHit.normal;
        }
        else if (feet.y <= GroundContactGap)
        {
            point = new Vector3(feet.x, 0f, feet.z);
            normal = Vector3.up;
        }
        else
        {
            return;
        }
        m_groundContact = true;
        m_lowestContactCollider = best;
        m_groundContactNormal = normal;
        Vector3 velocity = m_body.linearVelocity;
        Vector3 groundVelocity = best != null && best.attachedRigidbody != null
            ? best.attachedRigidbody.GetPointVelocity(point) : Vector3.zero;
        float into = Vector3.Dot(velocity - groundVelocity, normal);
        if (into < 0f)
            m_body.linearVelocity = velocity - normal * into;
        if (feet.y < point.y)
        {
            feet.y = point.y;
            m_body.position = feet;
            transform.position = feet;
        }
    }

    private void UpdateGroundContact(float dt)
    {
        if (!m_groundContact)
            return;
        m_lastGroundCollider = m_lowestContactCollider;
        m_lastGroundNormal = m_groundContactNormal;
        m_lastGroundBody = m_lastGroundCollider != null ? m_lastGroundCollider.attachedRigidbody : null;
        m_lastGroundTouch = 0f;
        m_slipping = Vector3.Angle(m_lastGroundNormal, Vector3.up) > m_maxSlope;
        m_groundContact = false;
    }

    private void UpdateMotion(float dt)
    {
        UpdateBodyFriction();
        if (IsDead() || IsAttached())
            return;
        if (IsDebugFlying())
        {
            m_body.linearVelocity = m_moveDir * m_runSpeed;
            m_body.useGravity = false;
            return;
        }
        m_body.useGravity = true;
        UpdateWalking(dt);
        m_lastGroundTouch += dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBodyFriction()
    {
        PhysicsMaterial material = m_collider != null ? m_collider.material : null;
        if (material == null)
            return;
        material.frictionCombine = PhysicsMaterialCombine.Multiply;
        float friction = IsDead() ? 1f : IsSwimming() ? 0.2f : !IsOnGround() || m_slipping ? 0f
            : m_moveDir.magnitude < 0.1f ? 0.8f : 0.4f;
        material.staticFriction = friction;
        material.dynamicFriction = friction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        if (m_groundForceTimer > 0f)
            m_groundForceTimer -= dt;
        Vector3 wanted = m_moveDir * m_speed;
        wanted.y = 0f;
        Vector3 change = wanted - m_currentVel;
        float step = 40f * m_acceleration * dt;
        m_currentVel = change.magnitude <= step ? wanted : m_currentVel + change.normalized * step;

        Vector3 vel = m_body.linearVelocity;
        Vector3 targetVel = m_currentVel;
        if (IsOnGround() && !m_slipping)
            targetVel = Vector3.ProjectOnPlane(m_currentVel, m_lastGroundNormal).normalized * m_currentVel.magnitude;
        else
            targetVel.y = vel.y;
        ApplyGroundForce(ref vel, targetVel);
        m_body.linearVelocity = vel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        Vector3 groundVelocity = Vector3.zero;
        if (IsOnGround() && m_lastGroundBody != null)
        {
            groundVelocity = m_lastGroundBody.GetPointVelocity(transform.position);
            groundVelocity.y = 0f;
        }
        Vector3 target = targetVel + groundVelocity;
        if (IsOnGround() && !m_slipping && m_groundForceTimer <= 0f)
        {
            vel = target;
            return;
        }
        float control = IsOnGround() ? 0.5f : m_airControl;
        vel.x += (target.x - vel.x) * control;
        vel.z += (target.z - vel.z) * control;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public bool IsOnGround()
    {
        return m_lastGroundTouch < 0.2f;
    }

    public Collider GetLastGroundCollider()
    {
        return m_lastGroundCollider;
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius : 0.5f;
    }

    /// <summary>
    /// Always false in this stub, so UpdateBodyFriction never picks the 0.2 swimming friction. The
    /// game's Character can report swimming while in water.
    /// </summary>
    public bool IsSwimming()
    {
        return false;
    }

    public virtual bool IsDead()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool IsDebugFlying()
    {
        return false;
    }
}
