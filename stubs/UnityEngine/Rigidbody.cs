// Stand-in for UnityEngine (Unity engine): Rigidbody and its enums; moved by the physics step of EngineLoop. Only what the mod, the host and the tests use.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
    }

    public sealed class Rigidbody : Component
    {
        [NonSerialized] internal Vector3 m_Velocity;
        [NonSerialized] internal Vector3 m_AngularVelocity;
        [NonSerialized] private Vector3 m_PendingVelocity;
        [NonSerialized] private Vector3 m_PendingAngular;
        [NonSerialized] private bool m_HasTargetPosition;
        [NonSerialized] private bool m_HasTargetRotation;
        [NonSerialized] private Vector3 m_TargetPosition;
        [NonSerialized] private Quaternion m_TargetRotation;
        private bool m_CenterOfMassSet;
        private Vector3 m_CenterOfMass;

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public bool detectCollisions { get; set; } = true;

        public float mass { get; set; } = 1f;

        public float linearDamping { get; set; }

        public float angularDamping { get; set; } = 0.05f;

        public float maxAngularVelocity { get; set; } = 50f;

        /// <summary>
        /// Only stored here: nothing in this class reads it, so the transform is never smoothed
        /// between physics steps as Unity does for Interpolate.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }

        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public RigidbodyConstraints constraints { get; set; }

        /// <summary>
        /// Reads and writes go straight to the transform, so a new value shows at once; in Unity,
        /// setting Rigidbody.position moves the body and the transform follows only after the next
        /// physics step.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // Kinematic bodies report the movement of their last physics step (as Unity does for MovePosition); setting is ignored for them.
        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set
            {
                if (!isKinematic)
                    m_Velocity = value;
            }
        }

        // Unless set, the centre of the attached colliders weighted by their volume.
        public Vector3 centerOfMass
        {
            get
            {
                if (m_CenterOfMassSet)
                    return m_CenterOfMass;
                Vector3 sum = Vector3.zero;
                float weight = 0f;
                foreach (Collider collider in EngineLoop.s_Colliders)
                {
                    if (!collider.IsLive || collider.isTrigger || !ReferenceEquals(collider.attachedRigidbody, this))
                        continue;
                    Bounds b = collider.bounds;
                    float w = Mathf.Max(1e-6f, b.size.x * b.size.y * b.size.z);
                    sum += b.center * w;
                    weight += w;
                }
                return weight > 0f ? transform.InverseTransformPoint(sum / weight) : Vector3.zero;
            }
            set
            {
                m_CenterOfMass = value;
                m_CenterOfMassSet = true;
            }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void MovePosition(Vector3 position)
        {
            m_TargetPosition = position;
            m_HasTargetPosition = true;
        }

        public void MoveRotation(Quaternion rot)
        {
            m_TargetRotation = rot;
            m_HasTargetRotation = true;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
                m_PendingVelocity += VelocityChange(force, mode);
        }

        private Vector3 VelocityChange(Vector3 value, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force:
                    return value * (Time.fixedDeltaTime / m);
                case ForceMode.Acceleration:
                    return value * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return value / m;
                default:
                    return value;
            }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        internal bool IsSimulated => !m_Destroyed && gameObject.activeInHierarchy;

        /// <summary>
        /// Integrate applies no contact or collision response of its own. It only applies queued
        /// velocity changes, gravity, damping, constraints and the angular-speed cap, then moves
        /// the transform. Unity's solver would also push the body out of the colliders it touches.
        /// </summary>
        internal void Integrate(float dt)
        {
            Transform t = transform;
            Vector3 from = t.position;
            Quaternion fromRotation = t.rotation;
            if (isKinematic)
            {
                Vector3 to = m_HasTargetPosition ? m_TargetPosition : from;
                Quaternion toRotation = m_HasTargetRotation ? m_TargetRotation : fromRotation;
                m_Velocity = (to - from) / dt;
                m_AngularVelocity = AngularVelocity(fromRotation, toRotation, dt);
                if (m_HasTargetPosition || m_HasTargetRotation)
                    t.SetPositionAndRotation(to, toRotation);
            }
            else
            {
                if (m_HasTargetPosition)
                    t.position = m_TargetPosition;
                if (m_HasTargetRotation)
                    t.rotation = m_TargetRotation;
                m_Velocity += m_PendingVelocity;
                m_AngularVelocity += m_PendingAngular;
                if (useGravity)
                    m_Velocity += Physics.gravity * dt;
                m_Velocity *= Mathf.Max(0f, 1f - linearDamping * dt);
                m_AngularVelocity *= Mathf.Max(0f, 1f - angularDamping * dt);
                RigidbodyConstraints c = constraints;
                m_Velocity = Freeze(m_Velocity, c, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
                m_AngularVelocity = Freeze(m_AngularVelocity, c, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY, RigidbodyConstraints.FreezeRotationZ);
                if (m_AngularVelocity.magnitude > maxAngularVelocity)
                    m_AngularVelocity = m_AngularVelocity.normalized * maxAngularVelocity;
                t.position += m_Velocity * dt;
                float speed = m_AngularVelocity.magnitude;
                if (speed > 1e-6f)
                    t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, m_AngularVelocity / speed) * t.rotation;
            }
            m_PendingVelocity = m_PendingAngular = Vector3.zero;
            m_HasTargetPosition = m_HasTargetRotation = false;
        }

        private static Vector3 Freeze(Vector3 v, RigidbodyConstraints c, RigidbodyConstraints x, RigidbodyConstraints y, RigidbodyConstraints z) =>
            new Vector3((c & x) != 0 ? 0f : v.x, (c & y) != 0 ? 0f : v.y, (c & z) != 0 ? 0f : v.z);

        private static Vector3 AngularVelocity(Quaternion from, Quaternion to, float dt)
        {
            Quaternion q = to * Quaternion.Inverse(from);
            if (q.w < 0f)
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            float sine = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            if (sine < 1e-7f)
                return Vector3.zero;
            float angle = 2f * Mathf.Atan2(sine, q.w);
            return new Vector3(q.x, q.y, q.z) * (angle / sine / dt);
        }
    }
}
