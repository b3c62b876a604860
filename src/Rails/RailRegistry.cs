using System.Collections.Generic;
using UnityEngine;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// Static index of registered rail segments and switches. Spatial lookups go through 1-unit
    /// cells that rebuild lazily, so a change reaches queries only after it sets the matching dirty
    /// flag.
    /// </summary>
    public static class RailRegistry
    {
        private const float DefaultSnapDistance = 0.35f;
        /// <summary>
        /// Minimum dot product between one outbound direction and the reversed other. 0.95 allows
        /// roughly 18 degrees of bend at a joint.
        /// </summary>
        private const float MinimumContinuationAlignment = 0.95f;
        /// <summary>
        /// Endpoint and switch cells share this size, so both indexes are probed with the same cell
        /// coordinates.
        /// </summary>
        private const float EndpointCellSize = 1f;
        /// <summary>
        /// Geometry is captured once, when the index is built. Moving a segment has no effect on
        /// queries until NotifyGeometryChanged marks the index dirty.
        /// </summary>
        private readonly struct IndexedEndpoint
        {
            internal readonly RailSegment Segment;
            internal readonly RailEndpoint Endpoint;
            internal readonly RailSwitchTopology.Endpoint Geometry;
            internal IndexedEndpoint(RailSegment segment, RailEndpoint endpoint)
            {
                Segment = segment;
                Endpoint = endpoint;
                Geometry = Describe(segment, endpoint);
            }
        }
        private static readonly HashSet<RailSegment> Segments = new HashSet<RailSegment>();
        private static readonly Dictionary<ZDOID, RailSegment> NetworkSegments =
            new Dictionary<ZDOID, RailSegment>();
        private static readonly Dictionary<Vector3Int, List<IndexedEndpoint>> EndpointCells =
            new Dictionary<Vector3Int, List<IndexedEndpoint>>();
        /// <summary>
        /// Keyed by the ZDOID's string form, which is the same text Describe stores as RailId, so
        /// Find can map a topology endpoint back to its segment. It is filled only during endpoint
        /// rebuilds.
        /// </summary>
        private static readonly Dictionary<string,RailSegment> GeometrySegments=new Dictionary<string,RailSegment>();
        private static readonly HashSet<RailSwitch> Switches = new HashSet<RailSwitch>();
        private static readonly Dictionary<Vector3Int, List<RailSwitch>> SwitchCells =
            new Dictionary<Vector3Int, List<RailSwitch>>();
        /// <summary>
        /// Both flags start dirty so the first query builds the indexes.
        /// </summary>
        private static bool _endpointsDirty = true;
        private static bool _switchesDirty = true;
        /// <summary>
        /// Set when any registered switch has a non-finite position. While it is set, every local
        /// collection fails, not only those near that switch.
        /// </summary>
        private static bool _invalidSwitchPosition;

        internal static void RegisterSwitch(RailSwitch control)
        {
            // NameToLayer returns -1 when the layer is missing, hence the ghost >= 0 guard.
            // Objects on the ghost layer, objects outside a valid scene, and switches without a
            // valid network view are never indexed.
            var ghost = LayerMask.NameToLayer("ghost");
            var view = control == null ? null : control.GetComponent<ZNetView>();
            if (control == null || !control.gameObject.scene.IsValid()
                || (ghost >= 0 && control.gameObject.layer == ghost) || view == null || !view.IsValid())
                return;
            // Only a real insertion dirties the index, so registering the same switch again
            // changes nothing.
            if (Switches.Add(control)) _switchesDirty = true;
        }

        internal static void UnregisterSwitch(RailSwitch control)
        {
            if (Switches.Remove(control)) _switchesDirty = true;
        }

        /// <summary>
        /// Changes to switches that are not registered are ignored.
        /// </summary>
        internal static void NotifySwitchChanged(RailSwitch control)
        {
            if (Switches.Contains(control))
                _switchesDirty = true;
        }

        /// <summary>
        /// Returns a copy so callers can iterate while switches register or unregister.
        /// </summary>
        internal static RailSwitch[] GetSwitchesSnapshot() { var switches=new RailSwitch[Switches.Count];Switches.CopyTo(switches);return switches; }

        internal static bool TryGetSwitchController(RailSwitch control, out RailSwitchTopology.Controller state)
        {
            state = default(RailSwitchTopology.Controller);
            if (control == null) return false;
            var view = control.GetComponent<ZNetView>();
            var junction = control.transform.Find("snap_junction");
            // The network view, the snap_junction child and the network path state are all
            // required. If any is missing, the method returns false with a default controller.
            if (view == null || !view.IsValid() || junction == null || !control.TryGetNetworkState(out var path))
                return false;
            // The controller is keyed by the ZDO uid string and oriented by the switch's right
            // axis. It sits at the junction snap point, not at the switch origin.
            state = new RailSwitchTopology.Controller(
                view.GetZDO().m_uid.ToString(),
                Point(junction.position),
                Point(control.transform.right),
                path);
            return state.Valid;
        }

        internal static bool TryGetSwitchJunction(
            RailSwitch control, out RailSegment stem,
            out RailSegment routeA, out RailSegment routeB,
            out string reason)
        {
            stem = routeA = routeB = null;
            if (!TryGetSwitchController(control, out var state))
            {
                reason = "Switch is missing valid network state or its junction snap point.";
                return false;
            }
            // Collecting also rebuilds the indexes, which fills GeometrySegments before Find runs
            // below.
            if (!CollectLocal(Vector(state.Junction), DefaultSnapDistance, out var endpoints,
                out var controls))
            {
                reason = "Invalid or excessive nearby railway topology.";
                return false;
            }
            if (!RailSwitchTopology.TryJunction(state, endpoints, out var junction, out reason, DefaultSnapDistance))
                return false;
            // A junction is accepted only once its stem resolves to Connected. Any other outcome
            // returns false with the resolver's reason.
            if (RailSwitchTopology.Resolve(junction.Stem, endpoints, controls, out _, out reason, DefaultSnapDistance)
                != RailSwitchTopology.Outcome.Connected)
                return false;
            // Fails if any of the three rail ids has no live segment in the index.
            return Find(junction.Stem, out stem) && Find(junction.RouteA, out routeA)
                && Find(junction.RouteB, out routeB);
        }
        public static void Register(RailSegment segment)
        {
            var ghost = LayerMask.NameToLayer("ghost");
            // Segments without a network id are skipped, so they never appear in any lookup.
            if (segment == null || !segment.gameObject.scene.IsValid()
                || (ghost >= 0 && segment.gameObject.layer == ghost)
                || !segment.TryGetNetworkId(out var id)) return;
            if (Segments.Add(segment))
                _endpointsDirty = true;
            // This runs whether or not the segment was newly added, so the latest registration for
            // an id wins.
            NetworkSegments[id] = segment;
        }

        public static void Unregister(RailSegment segment)
        {
            if (Segments.Remove(segment))
                _endpointsDirty = true;
            // The fast path removes the mapping only while it still points at this segment. A
            // segment registered later under the same id keeps its entry.
            if (segment != null && segment.TryGetNetworkId(out var id)
                && NetworkSegments.TryGetValue(id, out var existing) && existing == segment)
                NetworkSegments.Remove(id);
            else
            {
                // If the id cannot be read or maps to another segment, the map is scanned for an
                // entry pointing at this segment. Only the first match is removed.
                var key = ZDOID.None;
                foreach (var pair in NetworkSegments)
                    if (pair.Value == segment)
                    {
                        key = pair.Key;
                        break;
                    }
                if (!key.IsNone())
                    NetworkSegments.Remove(key);
            }
        }

        public static bool TryGetByNetworkId(ZDOID id, out RailSegment segment)
        {
            // The null check also rejects destroyed Unity objects still held in the map.
            if (!id.IsNone() && NetworkSegments.TryGetValue(id, out segment) && segment != null)
                return true;
            segment = null;
            return false;
        }

        internal static void NotifyGeometryChanged(RailSegment segment)
        {
            if (Segments.Contains(segment))
                _endpointsDirty = true;
        }

        /// <summary>
        /// Flooring keeps negative coordinates consistent: x = -0.2 falls in cell -1 and x = 0.2 in
        /// cell 0.
        /// </summary>
        private static Vector3Int EndpointCell(Vector3 position)
        {
            return new Vector3Int(
                Mathf.FloorToInt(position.x / EndpointCellSize),
                Mathf.FloorToInt(position.y / EndpointCellSize),
                Mathf.FloorToInt(position.z / EndpointCellSize));
        }

        private static void RebuildEndpointIndexIfNeeded()
        {
            if (!_endpointsDirty) return;
            EndpointCells.Clear();
            GeometrySegments.Clear();
            foreach (var segment in Segments)
            {
                // A segment without a network id gets no endpoints and no geometry entry.
                if (segment == null || !segment.TryGetNetworkId(out var id)) continue;
                GeometrySegments[id.ToString()] = segment;
                AddEndpoint(segment, RailEndpoint.Start);
                AddEndpoint(segment, RailEndpoint.End);
            }
            _endpointsDirty = false;
        }

        /// <summary>
        /// The next rebuild starts from a cleared index, so entries added here outside a rebuild
        /// last only until then.
        /// </summary>
        internal static void AddEndpoint(RailSegment segment, RailEndpoint endpoint)
        {
            var cell = EndpointCell(segment.GetEndpointPosition(endpoint));
            if (!EndpointCells.TryGetValue(cell, out var endpoints))
                EndpointCells[cell] = endpoints = new List<IndexedEndpoint>();
            endpoints.Add(new IndexedEndpoint(segment, endpoint));
        }

        private static PersistentRailGraph.Point Point(Vector3 point)
        {
            return new PersistentRailGraph.Point(point.x, point.y, point.z);
        }
        private static Vector3 Vector(PersistentRailGraph.Point point)
        {
            return new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        }
        private static bool Find(RailSwitchTopology.Endpoint endpoint, out RailSegment segment)
        {
            if (GeometrySegments.TryGetValue(endpoint.RailId, out segment) && segment != null)
                return true;
            segment = null;
            return false;
        }
        /// <summary>
        /// Builds the topology view of one endpoint from the snap_start, control_start, control_end
        /// and snap_end children. If any of them is missing, the midpoint and tangent are NaN.
        /// </summary>
        private static RailSwitchTopology.Endpoint Describe(RailSegment segment, RailEndpoint endpoint)
        {
            segment.TryGetNetworkId(out var id);
            var t = segment.transform;
            var begin = t.Find("snap_start");
            var beginControl = t.Find("control_start");
            var endControl = t.Find("control_end");
            var end = t.Find("snap_end");
            // This is the cubic Bézier at t = 0.5: the weights 1/8, 3/8, 3/8 and 1/8 give the
            // curve's midpoint.
            var bezier = begin != null && beginControl != null && endControl != null && end != null
                ? Point(begin.position) * (1d / 8)
                  + Point(beginControl.position) * (3d / 8)
                  + Point(endControl.position) * (3d / 8)
                  + Point(end.position) * (1d / 8)
                : new PersistentRailGraph.Point(double.NaN, double.NaN, double.NaN);
            // Both tangents point away from the segment: at End it is the end minus its control
            // point, and at Start the start minus its control point.
            var tangent = endpoint == RailEndpoint.End
                ? (begin != null && beginControl != null && endControl != null && end != null
                    ? (Point(end.position) - Point(endControl.position)).Normalized
                    : new PersistentRailGraph.Point(double.NaN, double.NaN, double.NaN))
                : (begin != null && beginControl != null && endControl != null && end != null
                    ? (Point(begin.position) - Point(beginControl.position)).Normalized
                    : new PersistentRailGraph.Point(double.NaN, double.NaN, double.NaN));
            return new RailSwitchTopology.Endpoint(
                id.ToString(),
                endpoint == RailEndpoint.End,
                Point(segment.GetEndpointPosition(endpoint)),
                tangent,
                bezier);
        }
        private static void RebuildSwitchIndexIfNeeded()
        {
            if (!_switchesDirty) return;
            SwitchCells.Clear();
            _invalidSwitchPosition = false;
            foreach (var control in Switches)
            {
                if (control == null) continue;
                var junction = control.transform.Find("snap_junction");
                // Without a snap_junction child the switch origin is indexed instead, which
                // matches the distance check in CollectLocal.
                var position = junction != null
                    ? junction.position : control.transform.position;
                var point = Point(position);
                // A non-finite switch is left out of the cells, but the flag makes every local
                // query fail.
                if (!point.IsFinite)
                {
                    _invalidSwitchPosition = true;
                    continue;
                }
                var cell = EndpointCell(position);
                if (!SwitchCells.TryGetValue(cell, out var controls))
                    SwitchCells[cell] = controls = new List<RailSwitch>();
                controls.Add(control);
            }
            _switchesDirty = false;
        }

        private static bool CollectLocal(
            Vector3 origin,
            float snapDistance,
            out List<RailSwitchTopology.Endpoint> endpoints,
            out List<RailSwitchTopology.Controller> controls)
        {
            endpoints = new List<RailSwitchTopology.Endpoint>();
            controls = new List<RailSwitchTopology.Controller>();
            var originPoint = Point(origin);
            // The snap distance must lie in (0, 2]. At the upper limit the search spans 9 cells
            // per axis.
            if (!originPoint.IsFinite || float.IsNaN(snapDistance)
                || float.IsInfinity(snapDistance) || snapDistance <= 0f || snapDistance > 2f)
                return false;
            // The out lists are already non-null, so callers get empty lists when the query fails.
            RebuildEndpointIndexIfNeeded();
            RebuildSwitchIndexIfNeeded();
            if (_invalidSwitchPosition) return false;
            // The search covers twice the snap distance. The default 0.35 gives a 0.7 radius,
            // which spans at most 3 cells per axis.
            var searchDistance = snapDistance * 2f;
            var extent = Vector3.one * searchDistance;
            var minimum = EndpointCell(origin - extent);
            var maximum = EndpointCell(origin + extent);
            for (var x = minimum.x; x <= maximum.x; x++)
            for (var y = minimum.y; y <= maximum.y; y++)
            for (var z = minimum.z; z <= maximum.z; z++)
            {
                var cell = new Vector3Int(x, y, z);
                if (EndpointCells.TryGetValue(cell, out var indexed))
                    foreach (var candidate in indexed)
                    {
                        // The cells form a box, so this keeps only endpoints inside the spherical
                        // radius.
                        var candidateOrigin = candidate.Geometry.Position - Point(origin);
                        if (candidateOrigin.Length <= searchDistance)
                        {
                            endpoints.Add(candidate.Geometry);
                            // More than 128 endpoints or 32 switches nearby counts as excessive
                            // topology and fails the whole query.
                            if (endpoints.Count > 128) return false;
                        }
                    }
                if (SwitchCells.TryGetValue(cell, out var localSwitches))
                {
                    foreach (var control in localSwitches)
                    {
                        if (control == null) continue;
                        var switchJunction = control.transform.Find("snap_junction");
                        var switchPosition = switchJunction != null
                            ? switchJunction.position : control.transform.position;
                        if (Vector3.Distance(origin, switchPosition) > searchDistance) continue;
                        // A switch without usable state is still added, as an "invalid" controller
                        // with path -1 at its position, so it takes part in resolution instead of
                        // being dropped.
                        if (!TryGetSwitchController(control, out var state))
                            state = new RailSwitchTopology.Controller(
                                "invalid", Point(switchPosition), default(PersistentRailGraph.Point), -1);
                        controls.Add(state);
                        if (controls.Count > 32) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Scans every segment linearly rather than using the cell index.
        /// </summary>
        public static bool TryFindNearest(
            Vector3 worldPosition,
            Vector3 desiredForward,
            float maximumDistance,
            out RailSegment segment,
            out float distance,
            out bool reverse)
        {
            segment = null;
            distance = 0f;
            reverse = false;
            // Starting at the squared maximum accepts only candidates within maximumDistance. A
            // later candidate at exactly the best distance replaces the earlier one.
            var bestSquared = maximumDistance * maximumDistance;

            foreach (var candidate in Segments)
            {
                if (candidate == null) continue;
                var candidateDistance = candidate.FindNearestDistance(
                    worldPosition,
                    out var candidateSquared);
                if (candidateSquared > bestSquared) continue;
                var pose = candidate.Evaluate(candidateDistance, false);
                bestSquared = candidateSquared;
                segment = candidate;
                // When the desired forward opposes the tangent, the distance is measured from the
                // far end. On a 10-unit segment, a nearest point at 3 becomes 7.
                reverse = Vector3.Dot(desiredForward, pose.Tangent) < 0f;
                distance = reverse
                    ? candidate.Length - candidateDistance
                    : candidateDistance;
            }
            return segment != null;
        }

        /// <summary>
        /// Finds the nearest unoccupied endpoint near an arbitrary world position.
        /// Ambiguous equally distant endpoints are rejected.
        /// </summary>
        internal static bool TryFindNearestOpenEndpoint(
            Vector3 worldPosition,
            float maximumDistance,
            RailSegment excludedPrimary,
            RailSegment excludedSecondary,
            out RailSegment segment,
            out RailEndpoint endpoint,
            out float distance)
        {
            RailSegment bestSegment = null;
            RailEndpoint bestEndpoint = RailEndpoint.Start;
            var bestDistance = float.PositiveInfinity;
            var ambiguous = false;

            void Score(RailSegment candidate, RailEndpoint candidateEndpoint)
            {
                var candidateDistance = Vector3.Distance(
                    worldPosition,
                    candidate.GetEndpointPosition(candidateEndpoint));
                if (candidateDistance > maximumDistance
                    || !IsEndpointOpen(candidate, candidateEndpoint, excludedPrimary))
                    return;
                // Only a candidate more than 0.025 closer replaces the best and clears a tie, and
                // one within 0.025 of the best makes the result ambiguous. With a best of 0.50, a
                // candidate at 0.51 ties and one at 0.47 replaces it.
                if (candidateDistance < bestDistance - 0.025f)
                {
                    bestSegment = candidate;
                    bestEndpoint = candidateEndpoint;
                    bestDistance = candidateDistance;
                    ambiguous = false;
                }
                else if (Mathf.Abs(candidateDistance - bestDistance) <= 0.025f)
                {
                    ambiguous = true;
                }
            }

            foreach (var candidate in Segments)
            {
                if (candidate == null || candidate == excludedPrimary || candidate == excludedSecondary)
                    continue;
                // Both ends of one segment compete, so a position equally far from both of its
                // ends is ambiguous.
                Score(candidate, RailEndpoint.Start);
                Score(candidate, RailEndpoint.End);
            }

            if (ambiguous)
            {
                segment = null;
                endpoint = RailEndpoint.Start;
                distance = float.PositiveInfinity;
                return false;
            }
            segment = bestSegment;
            endpoint = bestEndpoint;
            distance = bestDistance;
            return bestSegment != null;
        }

        /// <summary>
        /// An endpoint is closed when another segment's endpoint lies within snap distance and
        /// points back against it. Nearby endpoints at an angle leave it open. Switches are not
        /// considered.
        /// </summary>
        internal static bool IsEndpointOpen(RailSegment segment, RailEndpoint endpoint, RailSegment ignored)
        {
            var origin = segment.GetEndpointPosition(endpoint);
            var outbound = segment.GetOutboundDirection(endpoint);

            bool IsConnected(RailSegment candidate, RailEndpoint candidateEndpoint)
            {
                if (Vector3.Distance(origin, candidate.GetEndpointPosition(candidateEndpoint))
                    > DefaultSnapDistance)
                    return false;
                var candidateOutbound = candidate.GetOutboundDirection(candidateEndpoint);
                // The outbound directions of joined ends are opposite, so one is negated before
                // the dot test.
                return Vector3.Dot(outbound, -candidateOutbound) >= MinimumContinuationAlignment;
            }

            foreach (var candidate in Segments)
            {
                if (candidate == null || candidate == segment || candidate == ignored) continue;
                if (IsConnected(candidate, RailEndpoint.Start) || IsConnected(candidate, RailEndpoint.End))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Advances across the matching endpoint at the departing end; unresolved topology is rejected.
        /// </summary>
        public static bool TryFindContinuation(
            RailSegment current,
            RailEndpoint departingEndpoint,
            out RailSegment next,
            out RailEndpoint enteringEndpoint,
            float snapDistance = DefaultSnapDistance)
        {
            next = null;
            enteringEndpoint = RailEndpoint.Start;
            // The continuation is rejected if CollectLocal fails, whether from a bad snap
            // distance, too many neighbours or any invalid switch.
            if (current == null || !CollectLocal(
                    current.GetEndpointPosition(departingEndpoint), snapDistance,
                    out var endpoints, out var controls))
                return false;
            var d = Describe(current, departingEndpoint);
            // Every outcome other than Connected rejects the continuation, and the resolver's
            // reason is discarded.
            if (RailSwitchTopology.Resolve(d, endpoints, controls, out var match, out _, snapDistance)
                != RailSwitchTopology.Outcome.Connected
                || !Find(match, out next)) return false;
            // The match's End flag says which end of the next segment is entered.
            enteringEndpoint = match.End ? RailEndpoint.End : RailEndpoint.Start;
            return true;
        }
    }
}
