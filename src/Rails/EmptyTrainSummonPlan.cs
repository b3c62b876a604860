/*
 * Plans and validates moving a stopped chain of up to two carriages, with their mounted pieces,
 * from their saved rail positions to a station's stop point. TryCreate checks the survey, station,
 * caller and pending calls in turn. It then finds the leader's destination cursor and walks the
 * follower chain, placing each car farther back by the summed saved spacing and each mounted piece
 * relative to its car's construction origin. Every placement goes through AddMove, which keeps
 * Moves, SourceBounds and DestinationBounds index-aligned. After the walk it checks source
 * loading, builds per-carriage occupancy envelopes and tests destination clearance; IsStillValid
 * repeats these checks later against the same plan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimRailway.Trains;

namespace ValheimRailway.Rails
{
    // Immutable destination proof for repositioning an unoccupied chain.
    // The saved destination rail is authoritative for persistent/cold carriages;
    // live colliders add a safety check when the host already streams the station.
    internal sealed class EmptyTrainSummonPlan
    {
        /// <summary>
        /// Chain-walk limit: a third distinct carriage makes seen.Count reach 3, which exceeds this
        /// value and rejects the plan.
        /// </summary>
        private const int MaximumCars = 2;
        internal readonly EmptyTrainWorldSnapshot World;
        internal readonly RailStop Station;
        internal readonly Player Caller;
        internal readonly EmptyTrainWorldSnapshot.Record StationRecord;
        internal readonly long CallerPeer;
        /// <summary>
        /// Set by ValidateSourceLoading: true when every moved object has a live instance, false
        /// when none do; mixed states never produce a plan.
        /// </summary>
        internal bool LoadedSource { get; private set; }
        /// <summary>
        /// Incremented once per carriage in the chain walk; mounted pieces are not counted.
        /// </summary>
        internal int CarCount { get; private set; }
        /// <summary>
        /// Filled in walk order: each carriage's move, then the moves of that carriage's mounted
        /// pieces.
        /// </summary>
        internal readonly List<Move> Moves = new List<Move>();
        /// <summary>
        /// AddMove appends to this list and DestinationBounds together with Moves, so index i of
        /// all three refers to the same record; ValidateDestination relies on that pairing.
        /// </summary>
        internal readonly List<Bounds> SourceBounds = new List<Bounds>();
        internal readonly List<Bounds> DestinationBounds = new List<Bounds>();
        /// <summary>
        /// Holds one padded envelope per carriage, in carriage order, built after the walk by
        /// BuildOccupancyBounds.
        /// </summary>
        internal readonly List<Bounds> SourceOccupancyBounds = new List<Bounds>();
        internal readonly List<Bounds> DestinationOccupancyBounds = new List<Bounds>();
        /// <summary>
        /// Only carriages whose slot roster had a provably absent child or a duplicate entry get an
        /// entry here; the value lists the mounted records that passed every check, in slot order.
        /// </summary>
        internal readonly Dictionary<ZDOID, List<EmptyTrainWorldSnapshot.Record>> RepairedChildRosters
            = new Dictionary<ZDOID, List<EmptyTrainWorldSnapshot.Record>>();
        /// <summary>
        /// Reused hit buffer for OverlapBoxNonAlloc; a query that fills all 256 slots is rejected
        /// because further colliders may have been left out.
        /// </summary>
        private readonly Collider[] _overlaps = new Collider[256];

        private EmptyTrainSummonPlan(EmptyTrainWorldSnapshot world, RailStop station, Player caller,
            EmptyTrainWorldSnapshot.Record stationRecord, long callerPeer)
        {
            World = world; Station = station; Caller = caller; StationRecord = stationRecord;
            CallerPeer = callerPeer;
        }

        /// <summary>
        /// Runs the checks in order and returns false with a player-facing reason at the first
        /// failure; plan stays null unless every check passes. Cheap station and caller checks come
        /// before the chain walk, and the walk comes before the loading, occupancy and clearance
        /// passes that need the complete Moves list.
        /// </summary>
        internal static bool TryCreate(EmptyTrainWorldSnapshot world, RailStop station, Player caller,
            long callerPeer, EmptyTrainWorldSnapshot.Record leader, out EmptyTrainSummonPlan plan, out string reason)
        {
            plan = null;
            // Resolved up front so the condition chain below can test a null station without
            // dereferencing it.
            ZNetView stationZ = station != null ? station.GetComponent<ZNetView>() : null;
            // Each branch of this chain only sets reason; any branch but the final else falls
            // through to the return false at the end of the method.
            if (!world.Complete) reason = "The host's railway survey is not complete.";
            else if (station == null || stationZ == null || !stationZ.IsValid())
                reason = "The destination station unloaded during the check. Stay near its sign and retry.";
            else if (!world.Records.TryGetValue(stationZ.GetZDO().m_uid, out EmptyTrainWorldSnapshot.Record destination)
                || !destination.IsRail) reason = "The destination station rail is missing from the host's railway survey.";
            else if (destination.Identity.Length == 0)
                reason = "The destination station has no saved identity. The host must initialize it before summoning.";
            else if (!StationCallAccess.CanUseStation(caller, station))
                reason = "Caller moved out of sign range, died or lost ward access during the check.";
            else
            {
                ZNetView callerZ = caller.GetComponent<ZNetView>();
                // The caller's network object must still be owned by the peer that made the
                // request.
                if (callerZ == null || !callerZ.IsValid() || callerZ.GetZDO().GetOwner() != callerPeer)
                {
                    reason = "The caller's network ownership changed during the check. Retry after it synchronizes.";
                }
                else if (destination.Zdo.GetLong("VR_StationDispatchExpires", 0L) > ZNet.instance.GetTime().Ticks)
                {
                    reason = "This station already has a pending normal train call.";
                }
                else
                {
                    // Scans every car in the snapshot. A match by persistent id or by ZDOID means
                    // a train is already heading here. A car whose first follower is the leader
                    // means the leader is not the head of its own chain.
                    foreach (EmptyTrainWorldSnapshot.Record train in world.Cars)
                    {
                        if (train.Zdo.GetString("VR_CalledStation_persistentId", string.Empty) == destination.Identity
                            || train.Zdo.GetZDOID("VR_CalledStation") == destination.Id)
                        {
                            reason = "A train is already coming to this station.";
                            return false;
                        }
                        if (!world.TryResolve(train.Zdo, "VR_Follower0", out EmptyTrainWorldSnapshot.Record followerEntry,
                            out bool followerUnresolved))
                        {
                            reason = "A persisted carriage reference is unresolved.";
                            return false;
                        }
                        if (ReferenceEquals(followerEntry, leader))
                        {
                            reason = "That platform belongs to another train.";
                            return false;
                        }
                    }
                    // The leader's saved cursor must be valid and agree with its saved world pose
                    // before a destination is searched from it.
                    if (!TryCursor(world, leader, out PersistentRailGraph.Cursor cursor, out reason)) return false;
                    if (!world.Graph.TryGetRail(destination.Id.ToString(), out PersistentRailGraph.Rail stationRail))
                    { reason = "Station rail is not present in the persistent graph."; return false; }
                    RailSegment stationSegment = station.GetComponent<RailSegment>();
                    if (stationSegment == null)
                    { reason = "Station rail component is unavailable."; return false; }
                    // The stop distance comes from the live segment, so live and persistent
                    // lengths must agree within 0.02 for it to mean the same point on the graph
                    // rail; for example, 10.00 against 10.03 is rejected.
                    float stopDistance = station.GetStopDistance(stationSegment, false);
                    if (Math.Abs(stationSegment.Length - stationRail.Length) > 0.02)
                    { reason = "Loaded and persistent station geometry disagree."; return false; }
                    if (!world.Graph.TryFindDestination(cursor, stationRail.Id, stopDistance,
                        out PersistentRailGraph.Cursor leaderDestination, out reason))
                        return false;

                    EmptyTrainSummonPlan result = new EmptyTrainSummonPlan(world, station, caller, destination, callerPeer);
                    // seen catches cycles within the chain; claimedMounted spans all carriages and
                    // catches a mounted piece listed by two of them.
                    HashSet<ZDOID> seen = new HashSet<ZDOID>();
                    HashSet<ZDOID> claimedMounted = new HashSet<ZDOID>();
                    EmptyTrainWorldSnapshot.Record current = leader;
                    // Summed spacing from the leader; each car's destination is the leader's
                    // destination advanced by -traveled. With a 6 m gap, the follower lands 6 m
                    // behind the leader's stop point.
                    double traveled = 0d;
                    while (current != null)
                    {
                        if (!current.IsCar || !seen.Add(current.Id) || seen.Count > MaximumCars)
                        {
                            reason = "Carriage chain is cyclic, invalid or exceeds the summon safety limit.";
                            return false;
                        }
                        if (!TrySourceRecord(current, out reason)
                            || !TryCursor(world, current, out PersistentRailGraph.Cursor sourceCursor, out reason))
                            return false;
                        // Checked for every car, not just the leader, so each source position is
                        // proved connected to the station rail.
                        if (!world.Graph.HasProvedConnection(sourceCursor, stationRail.Id))
                        {
                            reason = "A follower is not on the same proved connected railway.";
                            return false;
                        }
                        if (!world.Graph.TryAdvance(leaderDestination, -traveled, out PersistentRailGraph.Cursor carDestination, out reason))
                        { return false; }
                        carDestination.Rail.Evaluate(carDestination.ForwardDistance, carDestination.Reverse,
                            out PersistentRailGraph.Point carPoint, out PersistentRailGraph.Point carForward);
                        Vector3 carPosition = EmptyTrainWorldSnapshot.Vector(carPoint);
                        Vector3 carTangent = EmptyTrainWorldSnapshot.Vector(carForward);
                        // A unit tangent is expected; a shorter one would make LookRotation
                        // unreliable, so the plan is refused.
                        if (carTangent.sqrMagnitude < 0.99f)
                        { reason = "Destination has a degenerate rail tangent."; return false; }
                        Quaternion carRotation = Quaternion.LookRotation(carTangent, Vector3.up);
                        EmptyTrainWorldSnapshot.Record destinationRail = null;
                        // Maps the graph rail id string back to its snapshot record by comparing
                        // ZDOID strings; the record is needed for its saved identity.
                        foreach (EmptyTrainWorldSnapshot.Record candidate in world.Records.Values)
                        {
                            if (candidate.IsRail && candidate.Id.ToString() == carDestination.Rail.Id)
                            {
                                destinationRail = candidate;
                                break;
                            }
                        }
                        if (destinationRail == null || destinationRail.Identity.Length == 0)
                        { reason = "Destination rail has no durable saved identity."; return false; }
                        // Only carriage moves carry a cursor and destination rail; mounted-piece
                        // moves carry their carriage id instead.
                        result.AddMove(new Move(current, carPosition, carRotation, carDestination, destinationRail));
                        result.CarCount++;
                        TrainCar prefabTrain = current.Prefab.GetComponent<TrainCar>();
                        // The pose composition below combines only offsets and rotations, so a
                        // construction origin with non-unit scale would not be represented and is
                        // refused.
                        if (!prefabTrain.ConstructionOrigin.lossyScale.Equals(Vector3.one))
                        { reason = "Scaled carriage build origins are not supported by empty summoning."; return false; }
                        // Construction origin expressed in the prefab's own frame; saved local
                        // poses of mounted pieces are relative to this origin.
                        Vector3 constructionLocal = current.Prefab.transform
                            .InverseTransformPoint(prefabTrain.ConstructionOrigin.position);
                        Quaternion constructionLocalRotation = Quaternion.Inverse(current.Prefab.transform.rotation)
                            * prefabTrain.ConstructionOrigin.rotation;
                        HashSet<ZDOID> carParts = new HashSet<ZDOID>();
                        List<EmptyTrainWorldSnapshot.Record> validMounted = new List<EmptyTrainWorldSnapshot.Record>();
                        bool abandonedChild = false;
                        for (int slot = 0; slot < TrainCar.MaximumMountedPieces; slot++)
                        {
                            string key = "VR_MountedChild" + slot.ToString();
                            // When resolution fails, the slot is kept only if the reference is
                            // proved absent; it is then dropped and the carriage's roster is
                            // marked for repair.
                            if (!world.TryResolve(current.Zdo, key, out EmptyTrainWorldSnapshot.Record mounted, out bool childUnresolved))
                            {
                                // An unresolved foreign host cannot be proved absent. Never relocate around it.
                                if (!world.IsAbsentMountedChild(current.Zdo, key))
                                { reason = "A mounted piece has an unresolved or conflicting durable reference."; return false; }
                                abandonedChild = true;
                                continue;
                            }
                            // A resolved lookup that reports an unresolved child leaves the slot
                            // skipped without marking the roster for repair.
                            if (childUnresolved) continue;
                            // The piece must be a plain mounted record whose VR_ParentCar resolves
                            // to this same carriage record.
                            if (mounted == null || !mounted.IsMounted || mounted.IsCar || mounted.IsRail || mounted.IsWard
                                || !world.TryResolve(mounted.Zdo, "VR_ParentCar", out EmptyTrainWorldSnapshot.Record parent,
                                    out bool parentUnresolved) || !ReferenceEquals(parent, current))
                            { reason = "A mounted piece has an unsupported type or mismatched parent link."; return false; }
                            // A piece listed twice in one carriage's slots is kept once; the extra
                            // slot is treated as abandoned so the roster is rewritten.
                            if (!carParts.Add(mounted.Id)) { abandonedChild = true; continue; }
                            if (!claimedMounted.Add(mounted.Id))
                            {
                                reason = "A mounted piece is claimed by multiple carriages.";
                                return false;
                            }
                            if (!TrySourceRecord(mounted, out reason)) return false;
                            validMounted.Add(mounted);
                            // NaN defaults make a missing key fail the Finite checks; sqrMagnitude
                            // above 1024 means more than 32 m from the construction origin.
                            Vector3 localPosition = mounted.Zdo.GetVec3("VR_LocalPosition",
                                new Vector3(float.NaN, 0f, 0f));
                            Quaternion localRotation = mounted.Zdo.GetQuaternion(
                                "VR_LocalRotation",
                                new Quaternion(float.NaN, 0f, 0f, 0f));
                            if (!EmptyTrainWorldSnapshot.Finite(localPosition)
                                || !EmptyTrainWorldSnapshot.Finite(localRotation)
                                || localPosition.sqrMagnitude > 1024f)
                            { reason = "Mounted piece has invalid or excessive saved local geometry."; return false; }
                            // Build pose is the construction origin composed with the saved local
                            // pose. Applied to the source car pose, it must reproduce the saved
                            // world pose within 0.1 m and 0.5 degrees, which shows the same
                            // composition will place the piece correctly at the destination.
                            Vector3 buildLocal = constructionLocal
                                + constructionLocalRotation * localPosition;
                            Quaternion buildLocalRotation = constructionLocalRotation
                                * localRotation;
                            Vector3 sourceBuildPosition = current.Position + current.Rotation * buildLocal;
                            Quaternion sourceBuildRotation = current.Rotation * buildLocalRotation;
                            if (Vector3.Distance(sourceBuildPosition, mounted.Position) > 0.1f
                                || Quaternion.Angle(sourceBuildRotation, mounted.Rotation) > 0.5f)
                            { reason = "Mounted-piece saved world and local poses disagree; load the train once first."; return false; }
                            // The same build pose applied to the carriage's destination pose gives
                            // the piece's arrival pose.
                            result.AddMove(new Move(mounted,
                                carPosition + carRotation * buildLocal,
                                carRotation * buildLocalRotation,
                                carId: current.Id));
                        }
                        // Reverse check: any mounted record in the snapshot whose parent is this
                        // carriage must also appear in its slot roster, so no part is left behind.
                        foreach (EmptyTrainWorldSnapshot.Record mounted in world.Mounted)
                        {
                            if (!world.TryResolve(mounted.Zdo, "VR_ParentCar", out EmptyTrainWorldSnapshot.Record parent,
                                out bool parentUnresolved))
                            {
                                reason = "A mounted parent reference is unresolved.";
                                return false;
                            }
                            if (ReferenceEquals(parent, current) && !carParts.Contains(mounted.Id))
                            {
                                reason = "A mounted piece is absent from the train's child registry.";
                                return false;
                            }
                        }
                        // validMounted excludes abandoned slots and duplicates, giving the roster
                        // to write back.
                        if (abandonedChild) result.RepairedChildRosters.Add(current.Id, validMounted);
                        if (!world.TryResolve(current.Zdo, "VR_Follower0", out EmptyTrainWorldSnapshot.Record next,
                            out bool nextUnresolved))
                        { reason = "A carriage is missing from the persisted train chain."; return false; }
                        // A resolved lookup that reports the follower unresolved ends the walk, so
                        // the current carriage is the tail.
                        if (nextUnresolved) break;
                        // The spacing must be finite and between 0.5 and 12 m; a missing value
                        // defaults to NaN and is rejected.
                        float gap = current.Zdo.GetFloat("VR_Follower0Spacing", float.NaN);
                        if (!PersistentRailGraph.Finite(gap) || gap < 0.5f || gap > 12f)
                        { reason = "Carriage spacing is not safely persisted."; return false; }
                        traveled += gap;
                        current = next;
                    }
                    // This order matters: loading state needs every move, occupancy envelopes need
                    // every move's bounds, and the clearance test runs last.
                    if (!result.ValidateSourceLoading(out reason)) return false;
                    result.BuildOccupancyBounds();
                    if (!result.ValidateDestination(out reason)) return false;
                    plan = result;
                    reason = string.Empty;
                    return true;
                }
            }
            return false;
        }

        private void AddMove(Move move)
        {
            Moves.Add(move);
            SourceBounds.Add(move.Record.WorldBounds);
            // Arrival bounds are the record's local bounds placed at the planned position and
            // rotation.
            DestinationBounds.Add(EmptyTrainWorldSnapshot.TransformBounds(
                move.Record.LocalBounds, move.Position, move.Rotation));
        }

        private bool ValidateSourceLoading(out string reason)
        {
            // Counts moved records that have live instances: none loaded means a cold move, all
            // loaded means a live move, anything else fails.
            int loaded = 0;
            foreach (Move move in Moves)
                if (ZNetScene.instance.FindInstance(move.Record.Id) != null) loaded++;
            if (loaded != 0 && loaded != Moves.Count)
            {
                reason = "The train is partly loaded. Wait until every carriage and attached part has loaded or unloaded.";
                return false;
            }
            LoadedSource = loaded > 0;
            reason = string.Empty;
            return true;
        }

        private void BuildOccupancyBounds()
        {
            // Carriage parts may extend outside the chassis, so each carriage's
            // occupancy envelope encloses all of its mounted parts plus a vertical margin.
            foreach (Move carMove in Moves)
            {
                // Carriage moves act as anchors; each one's CarId equals its own id, so the inner
                // loop also includes the carriage itself, which adds nothing new.
                if (!carMove.Record.IsCar) continue;
                Bounds source = carMove.Record.WorldBounds;
                Bounds destination = EmptyTrainWorldSnapshot.TransformBounds(
                    carMove.Record.LocalBounds, carMove.Position, carMove.Rotation);
                foreach (Move member in Moves)
                {
                    if (member.CarId != carMove.Record.Id) continue;
                    source.Encapsulate(member.Record.WorldBounds);
                    destination.Encapsulate(EmptyTrainWorldSnapshot.TransformBounds(
                        member.Record.LocalBounds, member.Position, member.Rotation));
                }
                // Adds a point 3 m above the top of each envelope, extending it upward.
                source.Encapsulate(new Vector3(source.center.x, source.max.y + 3f, source.center.z));
                destination.Encapsulate(new Vector3(destination.center.x, destination.max.y + 3f, destination.center.z));
                // The source envelope is padded more than the destination (1 against 0.5).
                source.Expand(1f);
                destination.Expand(0.5f);
                SourceOccupancyBounds.Add(source);
                DestinationOccupancyBounds.Add(destination);
            }
        }

        /// <summary>
        /// Passes the per-carriage envelopes to the peer snapshot's loaded or cold relocation
        /// check, according to LoadedSource.
        /// </summary>
        internal bool CheckPlayerClearance(EmptyTrainSummonEvidence.Snapshot peers, out string reason)
        {
            // A mixed loading state is rejected at validation.
            return LoadedSource
                ? peers.CanRelocateLoaded(SourceOccupancyBounds, DestinationOccupancyBounds, out reason)
                : peers.CanRelocate(SourceOccupancyBounds, DestinationOccupancyBounds, out reason);
        }

        /// <summary>
        /// Builds a graph cursor from the car's saved rail reference, distance and reverse flag,
        /// then checks that cursor against the car's saved world pose.
        /// </summary>
        internal static bool TryCursor(EmptyTrainWorldSnapshot world, EmptyTrainWorldSnapshot.Record record,
            out PersistentRailGraph.Cursor cursor, out string reason)
        {
            cursor = default;
            if (!record.IsCar || !record.Zdo.GetBool("VR_HasTrainState", false)
                || !world.TryResolve(record.Zdo, "VR_RailSegment", out EmptyTrainWorldSnapshot.Record rail, out bool railUnresolved) || rail == null || !rail.IsRail
                || !world.Graph.TryGetRail(rail.Id.ToString(), out PersistentRailGraph.Rail graphRail))
            { reason = "Train has no complete saved rail cursor."; return false; }
            // A missing distance defaults to NaN.
            float reported = record.Zdo.GetFloat("VR_RailDistance", float.NaN);
            bool reverse = record.Zdo.GetBool("VR_RailReverse", false);
            // A reversed distance is measured from the rail's far end, so it is converted to a
            // forward distance; on a 20 m rail, 5 reversed becomes 15 forward.
            cursor = new PersistentRailGraph.Cursor(graphRail,
                reverse ? graphRail.Length - reported : reported, reverse);
            if (!cursor.IsValid) { reason = "Train has an invalid saved rail distance."; return false; }
            graphRail.Evaluate(cursor.ForwardDistance, reverse, out PersistentRailGraph.Point point,
                out PersistentRailGraph.Point forward);
            // The evaluated point must lie within 0.1 m of the saved position, and the facing dot
            // product must be at least 0.999, about 2.6 degrees.
            if (Vector3.Distance(record.Position, EmptyTrainWorldSnapshot.Vector(point)) > 0.1f
                || Vector3.Dot(record.Rotation * Vector3.forward, EmptyTrainWorldSnapshot.Vector(forward)) < 0.999f)
            { reason = "Train's saved rail and world poses disagree; load the train once first."; return false; }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Per-record source checks shared by TryCreate and IsStillValid: known bounds, unchanged
        /// pose and identity, ownership, live-instance validation, settled doors and, for
        /// carriages, a full stop.
        /// </summary>
        internal static bool TrySourceRecord(EmptyTrainWorldSnapshot.Record record, out string reason)
        {
            long owner = record.Zdo.GetOwner();
            if (!record.BoundsKnown)
            {
                reason = "A train part has an unsupported animated or scaled collision shape; safe arrival bounds are unknown.";
                return false;
            }
            if (!record.Unchanged || record.Identity.Length == 0 || ZNetScene.instance == null)
            { reason = "Train identity or saved pose changed during the check. Try again."; return false; }
            // Owner 0 or this session is accepted; any other owner means another peer controls the
            // object.
            if (owner != 0 && owner != ZDOMan.GetSessionID())
            { reason = "Another player's game controls this train. Have them stop it and leave its area before summoning."; return false; }
            GameObject liveTrain = ZNetScene.instance.FindInstance(record.Id);
            // Extra checks run only when a live instance exists; cold records rely on their saved
            // data.
            if (liveTrain != null && !LoadedTrainSummon.Validate(record, liveTrain, out reason)) return false;
            if (liveTrain != null && record.Prefab.GetComponent<TrainDoor>() != null
                && !SummonDoorArrivalGeometry.IsSettledAtSavedPose(liveTrain, record.Zdo))
            { reason = "A train door is still opening or closing. Wait for it to settle and retry."; return false; }
            if (record.IsCar)
            {
                // Speed and throttle default to NaN, so a missing value fails; both must be within
                // 0.01 of zero, and no called-station reference may be set.
                float speed = record.Zdo.GetFloat("VR_RailSpeed", float.NaN);
                float throttle = record.Zdo.GetFloat("VR_RequestedThrottle", float.NaN);
                if (!PersistentRailGraph.Finite(speed) || !PersistentRailGraph.Finite(throttle)
                    || Math.Abs(speed) > 0.01 || Math.Abs(throttle) > 0.01
                    || !record.Zdo.GetZDOID("VR_CalledStation").IsNone()
                    || record.Zdo.GetString("VR_CalledStation_persistentId", string.Empty).Length > 0)
                { reason = "Only stopped trains without an active call can be summoned."; return false; }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Re-checks a finished plan just before it is applied: world snapshot, caller access and
        /// ownership, every source record, unchanged loading state, then destination clearance.
        /// </summary>
        internal bool IsStillValid(out string reason)
        {
            if (!World.IsStillValid(out reason) || !StationCallAccess.CanUseStation(Caller, Station)
                || Caller.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() != CallerPeer)
            { reason = "Caller, station or persistent world changed before the summon."; return false; }
            foreach (Move move in Moves)
            {
                if (!TrySourceRecord(move.Record, out reason)) return false;
                // The live or cold state of each record must still match the state used when the
                // plan was made.
                if ((ZNetScene.instance.FindInstance(move.Record.Id) != null) != LoadedSource)
                {
                    reason = "Train streaming changed before arrival. Try again.";
                    return false;
                }
            }
            return ValidateDestination(out reason);
        }

        /// <summary>
        /// First checks destination bounds pairwise between parts of different carriages; parts of
        /// the same carriage may overlap each other. Then tests every part against loaded zones and
        /// the physics scene.
        /// </summary>
        internal bool ValidateDestination(out string reason)
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null || Station == null)
            { reason = "Destination world geometry is unavailable."; return false; }
            for (int i = 0; i < Moves.Count; i++)
                for (int j = i + 1; j < Moves.Count; j++)
                    if (Moves[i].CarId != Moves[j].CarId)
                    {
                        Bounds a = DestinationBounds[i];
                        Bounds b = DestinationBounds[j];
                        // Per-axis intersection lengths: all three must be positive for boxes to
                        // overlap. If a.max.x is 5 and b.min.x is 4.5, the x overlap is 0.5.
                        Vector3 overlap = Vector3.Min(a.max, b.max) - Vector3.Max(a.min, b.min);
                        if (overlap.x > 0.0001f && overlap.y > 0.0001f && overlap.z > 0.0001f)
                        {
                            reason = "The destination would overlap builds on different carriages.";
                            return false;
                        }
                    }
            for (int moveIndex = 0; moveIndex < Moves.Count; moveIndex++)
            {
                Move move = Moves[moveIndex];
                Bounds transformed = DestinationBounds[moveIndex];
                Bounds localArrivalBounds = move.Record.LocalBounds;
                // Doors are tested with bounds for their saved door state rather than the prefab's
                // own bounds.
                if (move.Record.Prefab.GetComponent<TrainDoor>() != null && !SummonDoorArrivalGeometry.TryGetLocalBounds(
                    move.Record.Prefab, move.Record.Zdo, out localArrivalBounds))
                { reason = "A train door's saved arrival geometry is unsupported."; return false; }
                // Every corner of the arrival box must lie in a loaded zone, or colliders there
                // would be missed.
                foreach (Vector3 corner in EmptyTrainWorldSnapshot.Corners(transformed))
                    if (!ZoneSystem.instance.IsZoneLoaded(corner))
                    {
                        reason = "The host must have the complete destination area loaded for safe instant arrival.";
                        return false;
                    }
                // Axis-aligned query over all layers with triggers ignored; the finer IsBlocking
                // test below decides on actual blocking.
                int hits = Physics.OverlapBoxNonAlloc(transformed.center, transformed.extents, _overlaps,
                    Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                if (hits >= _overlaps.Length) { reason = "Destination clearance exceeds the safety query budget."; return false; }
                for (int hit = 0; hit < hits; hit++)
                {
                    Collider other = _overlaps[hit];
                    if (other == null || !other.enabled || other.isTrigger) continue;
                    ZNetView hitView = other.GetComponentInParent<ZNetView>();
                    // With a live source, the train's own colliders can fall inside its arrival
                    // box, so hits on any moved record are skipped.
                    if (LoadedSource && hitView != null && hitView.IsValid()
                        && Moves.Exists(candidate => candidate.Record.Id == hitView.GetZDO().m_uid))
                        continue;
                    if (!SummonArrivalClearance.IsBlocking(localArrivalBounds, move.Position, move.Rotation,
                        other, out float penetration)) continue;
                    // Strips the clone suffix so the message shows the prefab name.
                    string obstaclePrefab = hitView != null
                        ? hitView.gameObject.name.Replace("(Clone)", string.Empty) : other.name;
                    RailwayLog.Info("Summon obstruction station=" + Station.StationName + " part="
                        + move.Record.Prefab.name + " "
                        + $"partPosition={move.Position} obstacle={obstaclePrefab}/{other.name} "
                        + $"obstaclePosition={other.transform.position} penetration={penetration:F4}");
                    reason = Station.StationName + " arrival blocked: " + move.Record.Prefab.name
                        + " would hit " + obstaclePrefab + ". Clear that space.";
                    return false;
                }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// One planned relocation. CarId defaults to the record's own id, so a carriage's move
        /// carries its own id and a mounted piece's move carries its carriage's id; occupancy
        /// envelopes and the pairwise overlap test group moves by it.
        /// </summary>
        internal sealed class Move
        {
            internal readonly EmptyTrainWorldSnapshot.Record Record;
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;
            /// <summary>
            /// Set only for carriage moves, together with Rail, the destination rail record.
            /// </summary>
            internal readonly PersistentRailGraph.Cursor? Cursor;
            internal readonly EmptyTrainWorldSnapshot.Record Rail;
            internal readonly ZDOID CarId;

            internal Move(EmptyTrainWorldSnapshot.Record record, Vector3 position, Quaternion rotation,
                PersistentRailGraph.Cursor? cursor = null, EmptyTrainWorldSnapshot.Record rail = null,
                ZDOID carId = default)
            {
                Record = record; Position = position; Rotation = rotation;
                Cursor = cursor; Rail = rail; CarId = carId.IsNone() ? record.Id : carId;
            }
        }
    }
}
