using UnityEngine;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// Decides whether a furniture object's animated parts can be carried, and whether a hidden
    /// container collider can be ignored.
    /// </summary>
    internal static class AnimatedFurnitureBounds
    {
        /// <summary>
        /// Any legacy Animation component rejects the object. A hierarchy with no Animator passes.
        /// </summary>
        internal static bool HasSafeAnimationHierarchy(GameObject root)
        {
            if (root.GetComponentsInChildren<Animation>(true).Length > 0)
                return false;

            var animators = root.GetComponentsInChildren<Animator>(true);
            if (animators.Length == 0)
                return true;

            // Only the internal animations of standard chests are accepted. Every
            // animator must sit below the root, and every collider under it must be
            // a trigger.
            var container = root.GetComponent<Container>();
            // The exact type check rejects subclasses of Container. More than 8 animators also
            // rejects the object.
            if (container == null || container.GetType() != typeof(Container) || animators.Length > 8)
                return false;
            foreach (var animator in animators)
            {
                if (animator.transform == root.transform || !animator.transform.IsChildOf(root.transform))
                    return false;
                foreach (var collider in animator.GetComponentsInChildren<Collider>(true))
                    if (!collider.isTrigger)
                        return false;
            }
            return true;
        }

        // Detects an enabled collider that lies under the inactive open or closed
        // variant of a standard container.
        internal static bool IsInactiveContainerVariant(GameObject root, Collider collider)
        {
            // Only a collider that is enabled but hidden by an inactive ancestor can qualify. An
            // active collider is never reported.
            if (!collider.enabled || collider.gameObject.activeInHierarchy)
                return false;
            var container = root.GetComponent<Container>();
            if (container == null || container.GetType() != typeof(Container))
                return false;

            bool InInactiveVariant(GameObject variant)
            {
                // The variant must be inactive itself, must sit strictly below the root, and must
                // be or contain the collider.
                return variant != null && !variant.activeSelf && variant.transform != root.transform &&
                    variant.transform.IsChildOf(root.transform) &&
                    (collider.transform == variant.transform || collider.transform.IsChildOf(variant.transform));
            }

            return InInactiveVariant(container.m_open) || InInactiveVariant(container.m_closed);
        }
    }
}
