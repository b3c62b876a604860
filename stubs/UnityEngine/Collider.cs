// Stand-in for UnityEngine (Unity engine): Collider, Box/Sphere/Capsule/MeshCollider, PhysicsMaterial. Only what the mod, the host and the tests use.
using System;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;

        public float staticFriction { get; set; } = 0.6f;

        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public class Collider : Component
    {
        private PhysicsMaterial m_Material;
        [NonSerialized] private bool m_MaterialIsInstance;

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public PhysicsMaterial sharedMaterial
        {
            get => m_Material;
            set
            {
                m_Material = value;
                m_MaterialIsInstance = false;
            }
        }

        // As in Unity: the first read gives this collider its own copy of the shared material.
        public PhysicsMaterial material
        {
            get
            {
                if (!m_MaterialIsInstance)
                {
                    m_Material = m_Material == null ? new PhysicsMaterial("Default (Instance)") : Instantiate(m_Material);
                    if (m_Material.name.EndsWith("(Clone)"))
                        m_Material.name = m_Material.name.Substring(0, m_Material.name.Length - 7) + " (Instance)";
                    m_MaterialIsInstance = true;
                }
                return m_Material;
            }
            set => sharedMaterial = value;
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; !(t is null); t = t.m_Parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (!(body is null))
                        return body;
                }
                return null;
            }
        }

        // World-space box around the shape; empty when the collider is disabled or inactive, as in Unity.
        public Bounds bounds => IsLive && TryGetShape(out PhysicsShape shape) ? shape.Bounds : new Bounds(Vector3.zero, Vector3.zero);

        internal bool IsLive => !m_Destroyed && enabled && m_GameObject.activeInHierarchy;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive || !TryGetShape(out PhysicsShape shape) || ray.direction.sqrMagnitude < 1e-12f)
                return false;
            Vector3 direction = ray.direction.normalized;
            if (!shape.Raycast(ray.origin, direction, maxDistance, out float distance, out Vector3 normal))
                return false;
            hitInfo = new RaycastHit(ray.origin + direction * distance, normal, distance, this);
            return true;
        }

        internal bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            return TryGetShape(t.position, t.rotation, out shape);
        }

        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal virtual bool IsConvex => true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = PhysicsShape.Box(position, rotation, transform.lossyScale, center, size);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 c = position + rotation * Vector3.Scale(s, center);
            shape = PhysicsShape.Capsule(c, c, radius * scale, rotation);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axial = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float radial = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            float r = radius * radial;
            float half = Mathf.Max(0f, height * axial * 0.5f - r);
            Vector3 c = position + rotation * Vector3.Scale(transform.lossyScale, center);
            Vector3 d = rotation * axis * half;
            shape = PhysicsShape.Capsule(c - d, c + d, r, rotation);
            return true;
        }
    }

    // Answered from the mesh's bounds as an oriented box.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override bool IsConvex => convex;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            if (sharedMesh == null)
                return false;
            // Unlike Unity, which tests a non-convex mesh against its triangles, every mesh here
            // is solid across its whole local bounds box, so rays stop at the box faces even where
            // the mesh is hollow.
            Bounds local = sharedMesh.bounds;
            shape = PhysicsShape.Box(position, rotation, transform.lossyScale, local.center, local.size);
            return true;
        }
    }
}
