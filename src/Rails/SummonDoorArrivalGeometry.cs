/*
 * Checks that a saved train-door record and a door prefab or loaded door match one exact, static
 * layout, then either works out the solid leaf's bounds or confirms the loaded door sits at its
 * saved pose. Both entry points first pass through TryShape, which reads the leaf's saved rotation
 * through TrainDoor and finds the single solid box collider. Bounds come from pushing that box's
 * corners through the leaf and collider transforms, while the settle check compares the live leaf
 * rotation with the saved one using SameRotation.
 */
using UnityEngine;
using ValheimRailway.Trains;

namespace ValheimRailway.Rails
{
    internal static class SummonDoorArrivalGeometry
    {
        private static readonly int DoorPrefab = "VR_TrainDoor".GetStableHashCode();
        /// <summary>
        /// Limit on the chord distance between two unit quaternions; SameRotation compares its
        /// square against the squared sum.
        /// </summary>
        private const float RotationChordTolerance = 1e-6f;
        private const float BoundsPadding = 1e-5f;

        /// <summary>
        /// The bounds are in the leaf parent's space and use the saved leaf rotation, not the
        /// leaf's current one. For example, with the unit box's corners at ±0.5 and the door
        /// closed, the collider spans x from -0.78 to 0.78, y from 0.05 to 1.87 and z from -0.05 to
        /// 0.05.
        /// </summary>
        internal static bool TryGetLocalBounds(GameObject prefab, ZDO snapshot, out Bounds bounds)
        {
            bounds = default(Bounds);
            Transform leaf; BoxCollider box; Quaternion localRotation;
            if (!TryShape(prefab, snapshot, out leaf, out box, out localRotation)) return false;
            Matrix4x4 parentLeaf = Matrix4x4.TRS(leaf.localPosition, localRotation, leaf.localScale);
            Matrix4x4 leafCollider = Matrix4x4.TRS(box.transform.localPosition, box.transform.localRotation, box.transform.localScale);
            Matrix4x4 snapshotToLeaf = parentLeaf * leafCollider;
            bool seed = false;
            foreach (Vector3 corner in EmptyTrainWorldSnapshot.Corners(new Bounds(box.center, box.size)))
            {
                Vector3 point = snapshotToLeaf.MultiplyPoint3x4(corner);
                if (!EmptyTrainWorldSnapshot.Finite(point)) return false;
                // The first corner seeds the bounds, so the default zero-sized bounds at the
                // origin is never merged in.
                if (!seed) { bounds = new Bounds(point, Vector3.zero); seed = true; }
                else bounds.Encapsulate(point);
            }
            // Expand grows the size by this amount, so each face moves out by BoundsPadding.
            bounds.Expand(BoundsPadding * 2f);
            // False when no corners were produced.
            return seed;
        }

        internal static bool IsSettledAtSavedPose(GameObject loaded, ZDO snapshot)
        {
            Transform leaf; Quaternion saved; BoxCollider box;
            if (!TryShape(loaded, snapshot, out leaf, out box, out saved) || !loaded.activeInHierarchy) return false;
            ZNetView view = loaded.GetComponent<ZNetView>();
            // Reference equality means the instance must be bound to this same record object, not
            // merely one with equal contents.
            return view != null && view.IsValid() && ReferenceEquals(view.GetZDO(), snapshot) && SameRotation(leaf.localRotation, saved);
        }

        private static bool TryShape(GameObject root, ZDO snapshot, out Transform leaf, out BoxCollider box,
            out Quaternion saved)
        {
            leaf = null; box = null; saved = Quaternion.identity;
            // Any Animator or Animation, even on an inactive child, rejects the door, because the
            // layout must not be able to move by itself.
            if (root == null || snapshot == null || snapshot.GetPrefab() != DoorPrefab ||
                !EmptyTrainWorldSnapshot.UnitSavedScale(snapshot) || !root.transform.localScale.Equals(Vector3.one) ||
                root.GetComponent<Door>() != null || root.GetComponentsInChildren<Animator>(true).Length != 0 ||
                root.GetComponentsInChildren<Animation>(true).Length != 0) return false;
            TrainDoor component = root.GetComponent<TrainDoor>();
            Transform parsedLeaf;
            if (component == null || !component.TryGetSavedLeafPose(snapshot, out parsedLeaf, out saved)) return false;
            if (parsedLeaf == null || !EmptyTrainWorldSnapshot.Finite(saved)) return false;
            leaf = parsedLeaf;
            // Vector3.Equals compares components exactly, unlike the tolerant == operator, so
            // these values must match bit for bit.
            if (!leaf.gameObject.activeSelf || !leaf.localPosition.Equals(new Vector3(-0.78f, 0f, 0f)) ||
                !leaf.localScale.Equals(Vector3.one)) return false;
            // Every rigidbody must sit on the root and be kinematic.
            foreach (Rigidbody rigidbody in root.GetComponentsInChildren<Rigidbody>(true))
                if (rigidbody.transform != root.transform || !rigidbody.isKinematic) return false;
            int solidColliders = 0;
            // Trigger colliders are ignored, and every solid collider must be this one exact leaf
            // box.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                solidColliders++;
                BoxCollider candidate = collider as BoxCollider;
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeSelf ||
                    candidate.transform.parent != leaf || candidate.name != "solid_door_leaf" ||
                    !candidate.transform.localPosition.Equals(new Vector3(0.78f, 0.96f, 0f)) ||
                    !candidate.transform.localScale.Equals(new Vector3(1.56f, 1.82f, 0.1f)) ||
                    !SameRotation(candidate.transform.localRotation, Quaternion.identity) ||
                    !candidate.center.Equals(Vector3.zero) || !candidate.size.Equals(Vector3.one)) return false;
                box = candidate;
            }
            Quaternion expected = Quaternion.Euler(0f, snapshot.GetBool("VR_TrainDoorOpen") ? 95f : 0f, 0f);
            // The saved rotation must be exactly closed (0°) or open (95° about Y), as the
            // record's open flag says.
            return solidColliders == 1 && SameRotation(saved, expected);
        }

        private static bool SameRotation(Quaternion left, Quaternion right)
        {
            if (!EmptyTrainWorldSnapshot.Finite(left) || !EmptyTrainWorldSnapshot.Finite(right)) return false;
            // Because q and -q describe the same rotation, right is flipped when needed so that
            // the nearer of the two is compared.
            float sign = Quaternion.Dot(left, right) < 0f ? -1f : 1f;
            float x = left.x - sign * right.x; float y = left.y - sign * right.y;
            float z = left.z - sign * right.z; float w = left.w - sign * right.w;
            return x * x + y * y + z * z + w * w <= RotationChordTolerance * RotationChordTolerance;
        }
    }
}
