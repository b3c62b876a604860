/*
 * Holds the static set of loaded, networked train consists and answers every cross-train query
 * from it. Register admits only consists in a valid scene, off the ghost layer and with a valid
 * ZNetView; Unregister and HandleExplicitRemoval take them out. Lookups scan the whole set:
 * nearest train, the leader holding a follower, auto-coupling after placement, and whether a
 * switch may change under loaded trains. Methods that call back into consists while looping
 * iterate a copy of the set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// Owns train consist membership.
    /// </summary>
    internal static class TrainRegistry
    {
        private static readonly HashSet<TrainConsist> Consists = new();

        public static void Register(TrainConsist consist)
        {
            // Rejects destroyed consists, objects outside a valid scene such as prefabs, placement
            // ghosts and invalid network views. The HashSet ignores duplicate registrations.
            if (!consist || !consist.gameObject.scene.IsValid()) return;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            if (ghostLayer >= 0 && consist.gameObject.layer == ghostLayer) return;
            ZNetView networkView = consist.GetComponent<ZNetView>();
            if (networkView == null || !networkView.IsValid()) return;
            Consists.Add(consist);
        }

        public static void Unregister(TrainConsist consist)
        {
            Consists.Remove(consist);
        }

        internal static List<TrainConsist> CopyLoadedConsists()
        {
            // A copy, so callers can change membership while they loop.
            return new List<TrainConsist>(Consists);
        }

        /// <summary>
        /// Returns the first active consist that lists car as a follower. HashSet order is
        /// unspecified, so with several claimants any one may win. Otherwise car is its own leader.
        /// </summary>
        internal static TrainConsist FindDisplayLeader(TrainConsist car)
        {
            foreach (TrainConsist candidate in Consists)
            {
                if (candidate && candidate.isActiveAndEnabled && candidate.HasFollower(car))
                {
                    return candidate;
                }
            }

            return car;
        }

        /// <summary>
        /// A null or destroyed consist counts as removed. Every other consist must drop it; the
        /// first refusal aborts, and drops already done stay done. Only after the removed consist
        /// releases its own followers is it unregistered.
        /// </summary>
        public static bool HandleExplicitRemoval(TrainConsist removed)
        {
            if (!removed) return true;
            // Iterates a copy so that changes to the set during these calls do not break
            // enumeration.
            foreach (TrainConsist candidate in new List<TrainConsist>(Consists))
            {
                if (candidate && candidate != removed && !candidate.RemoveFollowerForExplicitRemoval(removed))
                {
                    return false;
                }
            }

            if (!removed.ReleaseFollowersForExplicitRemoval()) return false;
            Unregister(removed);
            return true;
        }

        /// <summary>
        /// Squared distances avoid square roots. The strict comparison keeps the first candidate
        /// found on ties. There is no distance cap, and disabled followers are skipped.
        /// </summary>
        public static TrainConsist FindNearest(Vector3 position, TrainConsist exclude = null)
        {
            TrainConsist nearest = null;
            float nearestDistance = float.PositiveInfinity;
            foreach (TrainConsist candidate in Consists)
            {
                if (!candidate || candidate == exclude || !candidate.isActiveAndEnabled) continue;
                float distance = (candidate.transform.position - position).sqrMagnitude;
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = candidate;
            }
            return nearest;
        }

        /// <summary>
        /// Couples a newly placed vehicle only when exactly one leader/follower pairing among
        /// active consists within 12 m passes CanAutoCouple. Both orientations are tested per
        /// neighbour, so one neighbour that accepts either order already counts as two pairs and is
        /// refused as ambiguous.
        /// </summary>
        internal static bool TryAutoCouplePlaced(TrainConsist placed, out string reason)
        {
            if (!placed || !placed.HasLocalNetworkAuthority)
            {
                reason = "the placed vehicle is not locally authoritative";
                return false;
            }

            TrainConsist compatibleLeader = null;
            TrainConsist compatibleFollower = null;
            int compatiblePairCount = 0;
            void RecordIfCompatible(TrainConsist leader, TrainConsist follower)
            {
                if (!leader.CanAutoCouple(follower, out _)) return;
                // Only the first compatible pair is kept; later ones just raise the count.
                if (++compatiblePairCount == 1)
                {
                    compatibleLeader = leader;
                    compatibleFollower = follower;
                }
            }

            int nearbyCount = 0;
            const float nearbyDistance = 12f;
            foreach (TrainConsist candidate in new List<TrainConsist>(Consists))
            {
                if (!candidate || candidate == placed || !candidate.isActiveAndEnabled) continue;
                // The limit is 12 m, compared as 144 squared.
                if ((candidate.transform.position - placed.transform.position).sqrMagnitude > nearbyDistance * nearbyDistance) continue;
                nearbyCount++;
                RecordIfCompatible(candidate, placed);
                RecordIfCompatible(placed, candidate);
            }

            // The reason tells apart an empty neighbourhood from neighbours that are present but
            // not compatible.
            if (compatiblePairCount == 0 || !compatibleLeader || !compatibleFollower)
            {
                reason = nearbyCount == 0
                    ? "no nearby carriage has a coupler in range"
                    : "nearby carriages require manual coupling from a control stand";
                return false;
            }
            if (compatiblePairCount > 1)
            {
                reason = "more than one nearby coupling is valid; use a control stand to choose";
                return false;
            }
            // The final outcome, and its reason, come from TryAutoCouple.
            return compatibleLeader.TryAutoCouple(compatibleFollower, out reason);
        }

        /// <summary>
        /// Allows a junction flip only if no loaded car objects. Ownerless cars block only when
        /// their footprint touches the junction margin. Remotely owned cars block within 108 units
        /// of the junction. Locally owned cars decide through CanChangeSwitch. The first blocking
        /// car's reason is returned.
        /// </summary>
        internal static bool CanChangeLoadedSwitch(
            Vector3 junction,
            Rails.RailSegment stem,
            Rails.RailSegment routeA,
            Rails.RailSegment routeB,
            out string reason)
        {
            if (!stem || !routeA || !routeB)
            {
                reason = "The junction rails are not ready.";
                return false;
            }

            foreach (TrainConsist car in Consists)
            {
                // activeInHierarchy still includes coupled followers whose component is disabled,
                // so they are checked too.
                if (!car || !car.gameObject.activeInHierarchy) continue;
                if (!car.HasLocalNetworkAuthority)
                {
                    ZNetView networkView = car.GetComponent<ZNetView>();
                    // An owner id of 0 means the ZDO currently has no owner.
                    if (networkView != null && networkView.IsValid() && networkView.GetZDO().GetOwner() == 0L)
                    {
                        // An ownerless car blocks the flip only while its
                        // footprint still touches the junction margin.
                        if (!car.TryGetOwnerlessSwitchFootprint(out Bounds footprint, out reason))
                        {
                            // A car whose footprint cannot be computed blocks the flip with its
                            // own reason.
                            return false;
                        }
                        if (!Rails.RailSwitchSafetyMath.Touches(
                                junction,
                                footprint,
                                Rails.RailSwitchSafetyMath.ApproachMargin(0f, 2f)))
                        {
                            continue;
                        }

                        reason = "Junction busy: a stopped ownerless car has not cleared it.";
                        return false;
                    }

                    // A remotely owned car anywhere near the junction blocks the flip.
                    if ((car.transform.position - junction).sqrMagnitude <= 108f * 108f)
                    {
                        reason = "A nearby train is remotely owned; let it clear the junction first.";
                        return false;
                    }
                    continue;
                }

                if (!car.CanChangeSwitch(junction, stem, routeA, routeB, out reason)) return false;
            }
            // Reached only when every car allowed the flip.
            reason = string.Empty;
            return true;
        }
    }
}
