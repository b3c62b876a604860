/*
 * Plans and authorises a train's trip to a station. StationCallRoute.TryFind walks the rail graph
 * from the train's segment through a forward and a backward Trace, always advancing the one that
 * has travelled less. It keeps the shortest path that reaches the stop ahead of the cursor. The
 * caller's remainingSteps budget is shared across calls and reduced by the work spent.
 * StationCallAccess identifies the requesting player and checks their distance to the call button
 * and their ward permissions.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimRailway.Rails
{
    // Bounded two-way search from the train's position to a stop's segment.
    // Segment graphs can be cyclic, so both traces remember visited
    // segment/direction states and stop at a distance and step limit.
    internal sealed class StationCallRoute
    {
        internal const float MaximumDistance = 4096f;
        internal const int MaximumSteps = 2048;
        internal const int MaximumRequestSteps = 8192;
        internal readonly List<RailSegment> Segments;
        /// <summary>
        /// True when the route was found by the backward trace, that is, against the train's
        /// facing.
        /// </summary>
        internal readonly bool Reverse;
        /// <summary>
        /// Travel length from the train's position to the stop along Segments.
        /// </summary>
        internal readonly float Distance;

        private StationCallRoute(List<RailSegment> segments, bool reverse, float distance)
            { Segments = segments; Reverse = reverse; Distance = distance; }

        /// <summary>
        /// Expected travel time plus 15% and 30 seconds, clamped to 30..50000. Example: 460 at
        /// speed 10 gives 460 / 10 * 1.15 + 30 = 82.9 seconds. A non-finite or tiny speed is
        /// treated as 0.1.
        /// </summary>
        internal float GetTravelTimeoutSeconds(float cruisingSpeed)
        {
            if (float.IsNaN(cruisingSpeed) || float.IsInfinity(cruisingSpeed)) cruisingSpeed = 0.1f;
            return Mathf.Clamp(Distance / Mathf.Max(cruisingSpeed, 0.1f) * 1.15f + 30, 30f, 50000f);
        }

        /// <summary>
        /// Returns false with route null when the inputs are unusable, the stop has no RailSegment,
        /// or neither trace reaches it within the limits.
        /// </summary>
        internal static bool TryFind(RailSegment start, float distance, bool facingReverse,
            RailStop destination, ref int remainingSteps, out StationCallRoute route)
        {
            route = null;
            if (start == null || destination == null || !destination.isActiveAndEnabled || float.IsNaN(distance) || float.IsInfinity(distance)) return false;
            RailSegment target = destination.GetComponent<RailSegment>();
            if (target == null) return false;
            // At most MaximumSteps per call, drawn from the caller's shared remainingSteps.
            // Example: 8192 remaining allows 2048 steps; if 300 are used, 7892 remain for later
            // calls.
            int total = Mathf.Min(MaximumSteps, Mathf.Max(0, remainingSteps));
            int budget = total;
            var forward = new Trace(start, distance, facingReverse, false);
            var back = new Trace(start, distance, facingReverse, true);
            while (budget > 0 && (!forward.Done || !back.Done))
            {
                // Always spend work on the trace with the lower travelled distance,
                // so a short cycle in one direction cannot use up the whole budget.
                Trace next = forward.Done ? back : back.Done ? forward
                    : forward.Travelled <= back.Travelled ? forward : back;
                // A found distance is never less than the travelled distance of the trace that
                // found it, and the chosen trace has the smallest travelled distance. Once that
                // exceeds the best route, nothing shorter can appear.
                if (route != null && next.Travelled > route.Distance) break;
                --budget;
                StationCallRoute found = next.Advance(target, destination);
                if (found != null && (route == null || found.Distance < route.Distance)) route = found;
            }
            remainingSteps -= total - budget;
            return route != null;
        }

        private sealed class Trace
        {
            /// <summary>
            /// Keys are the segment instance ID shifted left one bit, with the direction in the low
            /// bit, so the same segment may be visited once in each direction. Example: ID 5
            /// travelled in reverse gives 11.
            /// </summary>
            private readonly HashSet<long> _visited = new HashSet<long>();
            private readonly List<RailSegment> _path = new List<RailSegment>();
            private readonly bool _backwards;
            private RailSegment _segment;
            private bool _reverse;
            /// <summary>
            /// Position along _segment. The forward trace has Length - _cursor left to run on it,
            /// and the backward trace has _cursor.
            /// </summary>
            private float _cursor;
            internal float Travelled { get; private set; }
            internal bool Done { get; private set; }

            internal Trace(RailSegment start, float distance, bool reverse, bool backwards)
            {
                _segment = start;
                _reverse = reverse;
                _backwards = backwards;
                _cursor = Mathf.Clamp(distance, 0, start.Length);
            }

            /// <summary>
            /// Performs one step: checks the current segment for the stop, adds its remaining
            /// length, then moves to the continuation. It returns a route only when the stop lies
            /// ahead of the cursor on this segment.
            /// </summary>
            internal StationCallRoute Advance(RailSegment target, RailStop destination)
            {
                if (_segment == null || !_segment.isActiveAndEnabled || Travelled > MaximumDistance)
                {
                    Done = true;
                    return null;
                }
                long signedId = ((long)_segment.GetInstanceID() << 1) | (_reverse ? 1L : 0L);
                // Returning to a segment in the same direction means a cycle, so this trace ends.
                if (!_visited.Add(signedId)) { Done = true; return null; }
                _path.Add(_segment);

                if (_segment == target)
                {
                    // Signed distance from the cursor to the stop in this trace's direction,
                    // negated for the backward trace. Example: cursor 3 and stop at 10 give 7
                    // forward and -7 backward, so only the forward trace reports it. Up to 0.01 of
                    // slack behind the cursor is allowed.
                    float local = (destination.GetStopDistance(_segment, _reverse) - _cursor) * (_backwards ? -1f : 1f);
                    if (local >= -0.01f && Travelled + local <= MaximumDistance)
                    {
                        Done = true;
                        return new StationCallRoute(_path, _backwards, Travelled + Mathf.Max(0f, local));
                    }
                }
                Travelled += _backwards ? _cursor : _segment.Length - _cursor;
                if (Travelled > MaximumDistance) { Done = true; return null; }

                // The trace leaves through End when moving with the segment and through Start when
                // moving against it; the backward trace flips this.
                RailEndpoint endpoint = (_backwards ? !_reverse : _reverse) ? RailEndpoint.Start : RailEndpoint.End;
                RailSegment next; RailEndpoint side;
                if (!RailRegistry.TryFindContinuation(_segment, endpoint, out next, out side, 0.35f) || next == null)
                {
                    Done = true;
                    return null;
                }
                _segment = next;
                // On the forward trace, entering at End means moving against the next segment; on
                // the backward trace, entering at Start does. The cursor is placed at the entry
                // end, so the next step adds the whole segment length.
                _reverse = _backwards ? side == RailEndpoint.Start : side == RailEndpoint.End;
                _cursor = _backwards ? next.Length : 0f;
                return null;
            }
        }
    }

    // Server-side checks for a station call: the caller is found by the owner of
    // its network object, not Player.m_localPlayer, and ward access is tested
    // directly against the known protected areas.
    internal static class StationCallAccess
    {
        /// <summary>
        /// Reads PrivateArea's static m_allAreas list by reflection. If the field can't be found,
        /// HasWardAccess denies access.
        /// </summary>
        private static readonly FieldInfo AreasField =
            AccessTools.Field(typeof(PrivateArea), "m_allAreas");

        /// <summary>
        /// Returns the first player whose network object is owned by peerId, or null for peer 0 or
        /// when no player matches.
        /// </summary>
        internal static Player FindCaller(long peerId)
        {
            if (peerId == 0)
                return null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                    continue;
                ZNetView view = player.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetOwner() == peerId)
                    return player;
            }
            return null;
        }

        /// <summary>
        /// Requires a living player within 6 units of the call button (36 is 6 squared) and ward
        /// access at the station itself, not at the button.
        /// </summary>
        internal static bool CanUseStation(Player player, RailStop station)
        {
            return player != null && !player.IsDead()
                && (player.transform.position - station.CallButtonPosition).sqrMagnitude
                    <= 36f
                && HasWardAccess(player, station.transform.position);
        }

        /// <summary>
        /// Positions outside every enabled ward are open. Inside one or more, the player must be
        /// the creator of, or on the permitted list of, at least one covering ward.
        /// </summary>
        internal static bool HasWardAccess(Player player, Vector3 position)
        {
            var areas = AreasField?.GetValue(null) as List<PrivateArea>;
            if (areas == null)
                return false;
            long playerId = player.GetPlayerID();
            if (playerId == 0)
                return false;
            bool covered = false;
            bool allowed = false;
            foreach (PrivateArea area in areas)
            {
                if (area == null)
                    continue;
                ZNetView view = area.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    continue;
                ZDO zdo = view.GetZDO();
                if (!zdo.GetBool("enabled", false))
                    continue;
                // Coverage is a horizontal circle: height is ignored, and a point exactly on the
                // radius is outside.
                Vector3 offset = position - area.transform.position;
                if (offset.x * offset.x + offset.z * offset.z >= area.m_radius * area.m_radius)
                    continue;
                covered = true;
                var ownedPiece = area.GetComponent<Piece>();
                if (ownedPiece != null && ownedPiece.GetCreator() == playerId)
                {
                    allowed = true;
                    continue;
                }

                // Permitted players are stored under numbered keys pu_id0, pu_id1 and so on. The
                // unsigned cast also catches negative counts.
                int permitted = zdo.GetInt("permitted", 0);
                if ((uint)permitted > 1024u)
                    return false; // reject a corrupt permitted count
                for (int p = 0; p < permitted; ++p)
                {
                    if (zdo.GetLong("pu_id" + p) == playerId)
                    {
                        allowed = true;
                        break;
                    }
                }
            }
            return !covered || allowed;
        }
    }
}
