/*
 * Tests whether a box placed at a proposed pose would intersect one given obstacle, to decide
 * whether a summoned train can arrive there. IsBlocking sizes a shared hidden trigger BoxCollider
 * from GetProbe to the bounds, enables it only for the query, and disables it again in a finally
 * block. Reset destroys that probe and clears the shared overlap buffer, after which GetProbe
 * builds a new one on demand.
 */
using UnityEngine;

namespace ValheimRailway.Rails
{
    // Pure physical query; it does not change the proposed pose or routing state.
    internal static class SummonArrivalClearance
    {
        // Convex obstacles are tested with an exact penetration query; other
        // colliders fall back to a conservative bounded box overlap.
        private static readonly Collider[] ConcaveOverlaps = new Collider[256];
        /// <summary>
        /// Created lazily and reused by every call; kept inactive and disabled between queries.
        /// </summary>
        private static BoxCollider _probe;
        /// <summary>
        /// Penetration up to this depth counts as touching, not blocking.
        /// </summary>
        internal const float ContactTolerance = 0.0001f;

        /// <summary>
        /// Returns true when the obstacle blocks. penetration is the depth from the exact query, or
        /// positive infinity when overlap is assumed. Disabled, inactive and trigger colliders, and
        /// the probe itself, never block.
        /// </summary>
        internal static bool IsBlocking(Bounds localBounds, Vector3 position,
            Quaternion rotation, Collider obstacle, out float penetration)
        {
            penetration = 0f;
            if (obstacle == null || !obstacle.enabled || !obstacle.gameObject.activeInHierarchy
                || obstacle.isTrigger || obstacle == _probe)
                return false;
            // Unusable bounds or an unusable pose are reported as blocking with infinite
            // penetration rather than as clear.
            if (!EmptyTrainWorldSnapshot.Finite(localBounds.center)
                || !EmptyTrainWorldSnapshot.Finite(localBounds.size)
                || !EmptyTrainWorldSnapshot.Finite(position)
                || !EmptyTrainWorldSnapshot.Finite(rotation)
                || localBounds.size.x <= 0f || localBounds.size.y <= 0f
                || localBounds.size.z <= 0f)
            {
                penetration = float.PositiveInfinity;
                return true;
            }
            BoxCollider probe = GetProbe();
            probe.center = localBounds.center;
            probe.size = localBounds.size;
            try
            {
                probe.enabled = true;
                probe.gameObject.SetActive(true);
                Vector3 direction;
                float depth;
                // Positions and rotations are passed explicitly, so the probe's own transform does
                // not matter.
                if (Physics.ComputePenetration(probe, position, rotation, obstacle,
                    obstacle.transform.position, obstacle.transform.rotation,
                    out direction, out depth))
                {
                    if (!PersistentRailGraph.Finite(depth))
                    {
                        penetration = float.PositiveInfinity;
                        return true;
                    }
                    penetration = depth;
                    return depth > ContactTolerance;
                }
                // Primitives and convex meshes are answered by the query above.
                // Concave meshes and heightfields fall through to the
                // conservative box overlap below.
                MeshCollider mesh = obstacle as MeshCollider;
                // For these shapes, a false result from ComputePenetration is trusted to mean no
                // overlap.
                if (obstacle is BoxCollider || obstacle is SphereCollider
                    || obstacle is CapsuleCollider
                    || (mesh != null && mesh.convex))
                    return false;
                // Overlaps the world box (centre rotated into place, extents as half-size) on all
                // layers, ignoring triggers, then checks whether the obstacle is among the hits.
                // This reports overlap but no depth.
                int count = Physics.OverlapBoxNonAlloc(position + rotation * localBounds.center,
                    localBounds.extents, ConcaveOverlaps, rotation, ~0, QueryTriggerInteraction.Ignore);
                try
                {
                    if (count >= ConcaveOverlaps.Length)
                    {
                        penetration = float.PositiveInfinity;
                        return true; // never admit a truncated list as clear
                    }
                    for (int i = 0; i < count; ++i)
                        if (ConcaveOverlaps[i] == obstacle)
                        {
                            penetration = float.PositiveInfinity;
                            return true;
                        }
                    return false;
                }
                finally
                {
                    // Clearing the used slots drops references to scene colliders from the static
                    // buffer.
                    System.Array.Clear(ConcaveOverlaps, 0, count);
                }
            }
            finally
            {
                // Return the probe to its inactive state.
                probe.enabled = false;
                probe.gameObject.SetActive(false);
            }
        }

        private static BoxCollider GetProbe()
        {
            if (_probe != null)
                return _probe;
            // Hidden and not saved with the scene. Because it is a trigger, the trigger-ignoring
            // overlap query never reports it.
            var go = new GameObject("VR_SummonArrival_QueryOnly")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            go.SetActive(false);
            _probe = go.AddComponent<BoxCollider>();
            _probe.isTrigger = true;
            _probe.enabled = false;
            return _probe;
        }

        /// <summary>
        /// Destroys the probe object and empties the buffer; the next query builds a fresh probe.
        /// </summary>
        internal static void Reset()
        {
            if (_probe != null)
                Object.Destroy(_probe.gameObject);
            _probe = null;
            System.Array.Clear(ConcaveOverlaps, 0, ConcaveOverlaps.Length);
        }
    }
}
