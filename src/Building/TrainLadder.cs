using UnityEngine;

namespace ValheimRailway.Building
{
    // A ladder piece carried by a rail car: gives riders the normal of the rung or ramp under their feet.
    public sealed class TrainLadder : MonoBehaviour
    {
        /// <summary>
        /// Casts down from one radius above the feet, over twice the radius, so surfaces up to one
        /// radius below or above count. Only colliders under this ladder count, and only
        /// upward-facing hits return true.
        /// </summary>
        public bool TryGetContactNormal(Collider collider, Vector3 feetPosition, float radius, out Vector3 normal)
        {
            normal = Vector3.zero;
            if (collider == null || !collider.transform.IsChildOf(transform) || radius <= 0f)
                return false;
            RaycastHit hit;
            if (!collider.Raycast(new Ray(feetPosition + Vector3.up * radius, Vector3.down), out hit, radius * 2f))
                return false;
            normal = hit.normal;
            return normal.y > 0f;
        }
    }
}
