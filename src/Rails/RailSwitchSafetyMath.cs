using System;
using UnityEngine;

namespace ValheimRailway.Rails
{
    internal static class RailSwitchSafetyMath
    {
        internal const float MaximumRemoteReceiptAge = 1f;
        internal const float RemoteClearance = 96f;
        internal const float MaximumTrainSpeed = 12f;

        internal static bool HasUnitHierarchyScale(Transform node)
        {
            if (node == null)
                return false;
            // If a malformed or absurdly deep chain stops cooperating, fail closed
            // rather than allowing a simulated track to diverge.
            for (int depth = 0; node != null; node = node.parent, ++depth)
            {
                // Scale must equal one exactly, with no tolerance.
                if (depth >= 64 || !node.localScale.Equals(Vector3.one))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Acceleration is floored at 0.1, so zero or negative values cannot divide by zero. For
        /// example, speed 12 and acceleration 2 give 2 + 24 + 36 = 62.
        /// </summary>
        internal static float ApproachMargin(float speed, float acceleration)
        {
            // A fixed gap, twice the current speed and the braking distance
            // from the current speed to a stop.
            return 2f + speed * 2f
                   + speed * speed / (2f * Math.Max(0.1f, acceleration));
        }

        internal static bool Touches(Vector3 junction, Bounds bounds, float margin)
        {
            float x = Math.Max(0f, Math.Max(bounds.min.x - junction.x, junction.x - bounds.max.x));
            float z = Math.Max(0f, Math.Max(bounds.min.z - junction.z, junction.z - bounds.max.z));
            // Vertical distance gets 8 units of slack above and below the box, so height
            // differences within that band count as zero.
            float y = Math.Max(0f,
                Math.Max(bounds.min.y - junction.y - 8f,
                    junction.y - bounds.max.y - 8f));
            return x * x + z * z + y * y <= margin * margin;
        }
    }
}
