/*
 * Simulates a rail vehicle as a cursor made of a segment, a distance along it and a direction
 * flag. On the peer that owns the network view, FixedUpdate advances the cursor every fixed step
 * and writes the cursor, speed and throttle into the ZDO, so other peers and later loads can
 * restore it. A leader may hold one coupled follower, recorded both in a runtime car list and as a
 * saved ZDO reference. Followers that have their own consist move their own cursor through
 * AdvanceAsFollower; other cars are placed by sampling a tape of leader poses. Station calls,
 * control-stand requests and summons arrive through RPCs or registry calls, and each passes
 * owner-side checks before the target speed changes. Junction checks build collider footprints for
 * the car, its mounted pieces and its follower, and each physics step is cached so point
 * velocities and scheduled observer poses can be queried.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimRailway.Building;
using ValheimRailway.Rails;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// Execution order -100 makes Unity run this component's callbacks, FixedUpdate included,
    /// before scripts left at the default order 0. Within one fixed step the leader's cursor and
    /// pose are therefore advanced before those scripts observe them.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class TrainConsist : MonoBehaviour
    {
        /// <summary>
        /// Search radius that SynchronizeRailCursorFromLeader uses when it derives a rail cursor
        /// from a pose. A pose farther than this from every rail leaves the cursor unchanged.
        /// </summary>
        private const float FollowerCursorSnapDistance = 0.75f;
        /// <summary>
        /// Speed below which a consist counts as stopped for IsMoving, station availability and
        /// summon checks. It is also the smallest centre distance accepted when a follower's
        /// spacing is restored.
        /// </summary>
        private const float MovementEpsilon = 0.01f;
        /// <summary>
        /// Minimum dot product of the two cars' forward vectors for coupling. A value of 0.98
        /// admits a heading difference of roughly 11.5 degrees.
        /// </summary>
        private const float MinimumForwardAlignment = 0.98f;
        /// <summary>
        /// Maximum sideways distance between the follower's centre and the leader's forward axis
        /// when coupling. The same tolerance is passed to RailRegistry.TryFindContinuation when the
        /// cursor crosses segment ends.
        /// </summary>
        private const float MaximumLateralCouplingOffset = 0.35f;
        /// <summary>
        /// Upper bound on centre spacing, both for coupling and for restoring a saved follower
        /// spacing. AutomaticCouplingSearchDistance reuses this value.
        /// </summary>
        private const float MaximumCouplingDistance = 12f;
        /// <summary>
        /// Tolerances around the nominal coupler length, frontExtent + rearExtent. With extents of
        /// 2 and 2 the centre spacing must lie between 4 − 0.55 = 3.45 and 4 + 1 = 5.
        /// </summary>
        private const float CouplerCompressionAllowance = 0.55f;
        private const float CouplerGapAllowance = 1f;
        /// <summary>
        /// After placement the snap is retried every 0.1 s until 1.5 s have passed, which gives
        /// roughly sixteen attempts while network ownership settles. The interval constant is also
        /// reused as the control-command cooldown, the minimum accepted acceleration and the
        /// minimum footprint padding.
        /// </summary>
        private const float PlacementSnapRetryDuration = 1.5f;
        private const float PlacementSnapRetryInterval = 0.1f;

        /// <summary>
        /// Search radius for the snap after placement and for re-snapping a follower after its
        /// leader is removed.
        /// </summary>
        public const float PlacementSnapDistance = 4f;

        public const float ManualSnapDistance = 6f;

        /// <summary>
        /// Equal to MaximumCouplingDistance, so a candidate found at the edge of the automatic
        /// search can still pass the spacing check in TryValidateCoupling.
        /// </summary>
        internal const float AutomaticCouplingSearchDistance = MaximumCouplingDistance;

        /// <summary>
        /// Keys into this train's ZDO. HasStateKey marks that a rail cursor has been saved; when it
        /// is absent, readers keep the local placement. References to the segment, follower,
        /// station call, parent car and mounted children are read alongside a companion key formed
        /// by appending PersistentIdSuffix.
        /// </summary>
        private const string HasStateKey = "VR_HasTrainState";
        private const string SegmentKey = "VR_RailSegment";
        private const string DistanceKey = "VR_RailDistance";
        private const string ReverseKey = "VR_RailReverse";
        private const string SpeedKey = "VR_RailSpeed";
        private const string RequestedThrottleKey = "VR_RequestedThrottle";
        private const string FollowerKey = "VR_Follower0";
        private const string FollowerSpacingKey = "VR_Follower0Spacing";
        private const string StationCallKey = "VR_CalledStation";
        private const string StationCallNameKey = "VR_CalledStationName";
        /// <summary>
        /// RPC registered on this train's view. The station owner invokes it to dispatch the train
        /// to a stop.
        /// </summary>
        private const string StationDispatchRpc = "VR_StationDispatch_v1";
        private const string PersistentIdSuffix = "_persistentId";
        /// <summary>
        /// Key holding a car's persisted identity string. It is compared with recorded follower
        /// identities and with the identity stored next to a switch reference.
        /// </summary>
        private const string PersistentIdKey = "VR_PersistentId";
        private const string MountedKey = "VR_Mounted";
        private const string ParentCarKey = "VR_ParentCar";
        private const string MountedChildKeyPrefix = "VR_MountedChild";
        /// <summary>
        /// Segment budget passed by reference into StationCallRoute.TryFind to bound the route
        /// search.
        /// </summary>
        private const int MaximumRouteSearchSegments = 2048;
        /// <summary>
        /// Furthest a call's expiry may lie in the future, in ZNet time ticks. At 100 nanoseconds
        /// per DateTime tick this is six seconds.
        /// </summary>
        private const long MaximumCallDurationTicks = 60000000L;

        /// <summary>
        /// Top speed in rail-distance units per second. Speeds and targets are clamped to it, and
        /// station calls run at half of it.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        private float _maximumSpeed = 6f;

        /// <summary>
        /// Amount _speed may move towards _targetSpeed per second.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        private float _acceleration = 2f;

        /// <summary>
        /// Segment the cursor is on. Null means the train is off track, and FixedUpdate will not
        /// move it.
        /// </summary>
        [SerializeField]
        private RailSegment _segment;

        /// <summary>
        /// Whether the cursor runs against the segment's own direction. TryAdvance uses it to pick
        /// the exit endpoint, and it is passed to Evaluate.
        /// </summary>
        [SerializeField]
        private bool _reverseOnSegment;

        /// <summary>
        /// Distance along the segment. Placement, restore and TryAdvance keep it between 0 and
        /// segment.Length.
        /// </summary>
        [SerializeField]
        private float _distanceOnSegment;

        /// <summary>
        /// Runtime follower cars. Coupling allows at most one, and destroyed entries are pruned
        /// before each use.
        /// </summary>
        [SerializeField]
        private System.Collections.Generic.List<TrainCar> _cars = new System.Collections.Generic.List<TrainCar>();

        /// <summary>
        /// Signed speed the train accelerates towards; its sign selects the direction along the
        /// cursor.
        /// </summary>
        [SerializeField]
        private float _targetSpeed;

        private ZNetView _networkView;
        private Rigidbody _body;
        /// <summary>
        /// TrainCar on this object, cached here and re-fetched lazily by LeaderCar.
        /// </summary>
        private TrainCar _leaderCar;
        /// <summary>
        /// Network id of a saved segment that has not yet been matched to a loaded RailSegment.
        /// ResolvePendingRailCursor consumes it.
        /// </summary>
        private ZDOID _pendingSegmentId = ZDOID.None;
        /// <summary>
        /// Follower id recorded at coupling or loaded from the ZDO. PersistState writes it, and
        /// ResolvePendingState keeps trying to restore it while no runtime follower exists.
        /// </summary>
        private ZDOID _pendingFollowerId = ZDOID.None;
        /// <summary>
        /// Centre spacing saved with the follower. Zero means a restore must derive the spacing
        /// from the cars' positions.
        /// </summary>
        private float _pendingFollowerSpacing;
        /// <summary>
        /// Set once the ZDO cursor has been copied into the fields. It is cleared to force a reload
        /// after an ownership change or a summon.
        /// </summary>
        private bool _persistedStateLoaded;
        /// <summary>
        /// Leader poses appended on every moved step. Followers without their own consist are
        /// placed by sampling it at HeadDistance minus their distance behind the leader.
        /// </summary>
        private readonly RouteTape _routeTape = new RouteTape(160f);
        /// <summary>
        /// True while a post-placement snap is still being retried from Update.
        /// </summary>
        private bool _placementSnapPending;
        /// <summary>
        /// Records whether ownership was ever held during the retries, so only the peer that owned
        /// the vehicle shows the failure message.
        /// </summary>
        private bool _placementSawLocalAuthority;
        /// <summary>
        /// Current signed speed of the locally simulated cursor.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Time before which unforced PersistState calls are skipped; each write moves it 0.25 s
        /// ahead.
        /// </summary>
        private float _nextStateWrite;
        private float _nextPlacementSnapAttempt;
        private float _placementSnapDeadline;

        /// <summary>
        /// Last simulated pose step: the previous and current pose, the step length and the
        /// fixedTime of the sample. It is used to derive the velocity of any point on the car.
        /// </summary>
        private Vector3 _motionPreviousPosition;
        private Quaternion _motionPreviousRotation = Quaternion.identity;
        private Vector3 _motionCurrentPosition;
        private Quaternion _motionCurrentRotation = Quaternion.identity;
        private float _motionDeltaTime;
        /// <summary>
        /// NaN never equals Time.fixedTime, so no sample counts as current until one has been
        /// cached.
        /// </summary>
        private float _motionSampleFixedTime = float.NaN;
        private bool _motionVelocityValid;
        /// <summary>
        /// Fixed times at which the native network view last scheduled a position or a rotation for
        /// this body on a non-owner. NaN means nothing was recorded for the step.
        /// </summary>
        private float _nativePositionTick = float.NaN;
        private float _nativeRotationTick = float.NaN;

        // Station requests are valid only on the concrete train replica owned by
        // this process. Reaching the chosen station or losing the route ends the
        // request.
        private RailStop _calledStation;
        /// <summary>
        /// Route the called train must follow segment by segment. It is non-null exactly while a
        /// call is active.
        /// </summary>
        private StationCallRoute _stationCallRoute;
        /// <summary>
        /// Index into _stationCallRoute.Segments of the segment the cursor is currently on.
        /// </summary>
        private int _stationCallRouteIndex;
        /// <summary>
        /// Time.time after which an unfinished call is abandoned and the train is stopped.
        /// </summary>
        private float _stationCallDeadline;
        /// <summary>
        /// Prevents the station RPC from being registered twice on the same view.
        /// </summary>
        private bool _stationRpcRegistered;
        /// <summary>
        /// Set on the first authoritative fixed step. It lets FixedUpdate detect a call saved by a
        /// previous owner exactly once per period of authority.
        /// </summary>
        private bool _stationAuthorityObserved;
        internal const string SummonEpochKey = "VR_SummonEpoch";
        /// <summary>
        /// Last summon epoch read from the ZDO. A different stored value makes
        /// RefreshSummonCursorIfNeeded reload the cursor.
        /// </summary>
        private long _observedSummonEpoch;

        private const string ControlRequestRpc = "VR_TrainControl_v1";
        private const string ControlReplyRpc = "VR_TrainControlReply_v1";
        /// <summary>
        /// Prevents the control RPCs from being registered twice.
        /// </summary>
        private bool _controlRpcRegistered;
        /// <summary>
        /// Unscaled time before which control actions other than Stop are refused.
        /// </summary>
        private float _nextControlRequestTime;

        /// <summary>
        /// Non-owners report the owner-published speed and the owner reports its own simulated
        /// speed; both are clamped to the maximum.
        /// </summary>
        public float Speed
        {
            get
            {
                // A player may command an unloaded/remotely owned train. Between
                // owner simulation packets, follow the owner-published target
                // speed rather than waiting for the next transform snapshot.
                if (_networkView != null && _networkView.IsValid() && !_networkView.IsOwner())
                {
                    return TrainSpeed.ClampSpeed(
                        _networkView.GetZDO().GetFloat(SpeedKey, 0f),
                        _maximumSpeed);
                }

                return TrainSpeed.ClampSpeed(_speed, _maximumSpeed);
            }
        }

        /// <summary>
        /// For the owner, the throttle is the target speed as a fraction of the maximum before
        /// ClampThrottle: a target of 3 with a maximum of 6 gives 0.5. Non-owners read the
        /// published value.
        /// </summary>
        public float RequestedThrottle
        {
            get
            {
                if (_networkView != null && _networkView.IsValid() && !_networkView.IsOwner())
                {
                    return TrainSpeed.ClampThrottle(
                        _networkView.GetZDO().GetFloat(RequestedThrottleKey, 0f));
                }

                // An owner may observe movement from traction, gravity or another
                // consist force. Its requested control remains a train-advance fraction.
                if (!TrainSpeed.IsFinite(_maximumSpeed) || _maximumSpeed <= 0f)
                {
                    return 0f;
                }

                return TrainSpeed.ClampThrottle(_targetSpeed / _maximumSpeed);
            }
        }

        /// <summary>
        /// Reads only local fields, so on a non-owner it reflects the replica's own values rather
        /// than the published speed.
        /// </summary>
        public bool IsMoving => Mathf.Abs(_speed) > MovementEpsilon ||
            Mathf.Abs(_targetSpeed) > MovementEpsilon;

        public bool HasTrack => _segment != null;

        public bool IsStationCallActive => _stationCallRoute != null;

        public RailStop CalledStation => _calledStation;

        /// <summary>
        /// During an active call the live station object supplies the name. Otherwise the saved
        /// name is reported while the ZDO still holds either form of the station reference, with
        /// "Station" used when no name is stored.
        /// </summary>
        public string StationDestinationName
        {
            get
            {
                if (_calledStation != null && IsStationCallActive)
                {
                    return _calledStation.StationName;
                }

                if (_networkView == null || !_networkView.IsValid())
                {
                    return string.Empty;
                }

                var zdo = _networkView.GetZDO();
                var hasDestination =
                    !zdo.GetZDOID(StationCallKey).IsNone() ||
                    zdo.GetString(StationCallKey + PersistentIdSuffix, string.Empty).Length != 0;
                return hasDestination
                    ? StationNameText.Clean(zdo.GetString(StationCallNameKey, "Station"))
                    : string.Empty;
            }
        }

        /// <summary>
        /// True only for an enabled, locally stopped train with no active or saved call whose
        /// published speed and throttle are also near zero. The replicated values catch a train
        /// that another peer is still driving.
        /// </summary>
        internal bool IsAvailableForStationCall
        {
            get
            {
                if (!isActiveAndEnabled || IsMoving || IsStationCallActive ||
                    _networkView == null || !_networkView.IsValid())
                {
                    return false;
                }

                var zdo = _networkView.GetZDO();
                if (Mathf.Abs(zdo.GetFloat(SpeedKey, 0f)) > MovementEpsilon ||
                    Mathf.Abs(zdo.GetFloat(RequestedThrottleKey, 0f)) > MovementEpsilon)
                {
                    return false;
                }

                // Any saved call reference, including one left by a previous owner, makes the
                // train unavailable.
                var callId = PersistentZdoReferences.Get(zdo, StationCallKey);
                return callId.IsNone();
            }
        }

        /// <summary>
        /// Matches either the live call or the saved reference, so a replica that is not simulating
        /// the call can still answer for a station.
        /// </summary>
        internal bool IsCalledToStation(RailStop station)
        {
            if (_calledStation == station && IsStationCallActive)
            {
                return true;
            }

            var stationView = station.GetComponent<ZNetView>();
            return stationView != null && stationView.IsValid() && _networkView != null &&
                _networkView.IsValid() &&
                PersistentZdoReferences.Get(_networkView.GetZDO(), StationCallKey) == stationView.GetZDO().m_uid;
        }

        /// <summary>
        /// True when the train is stopped and idle, and its cursor is on the station's own segment
        /// within 0.15 of the stop distance for the current direction.
        /// </summary>
        internal bool IsStoppedAtStation(RailStop station)
        {
            if (!IsAvailableForStationCall)
            {
                return false;
            }

            return TryGetStationCallCursor(out var segment, out var distance, out var reverse) &&
                segment.GetComponent<RailStop>() == station &&
                Mathf.Abs(distance - station.GetStopDistance(segment, reverse)) <= 0.15f;
        }

        /// <summary>
        /// Starts a fresh budget of MaximumRouteSearchSegments and reduces the route to a direction
        /// and a distance. When no route exists it reports false, reverse false and distance 0.
        /// </summary>
        public bool TryGetStationCallRoute(RailStop station, out bool reverse, out float distance)
        {
            var budget = MaximumRouteSearchSegments;
            var route = default(StationCallRoute);
            var found = TryGetStationCallRoute(station, ref budget, out route);
            reverse = route != null && route.Reverse;
            distance = route != null ? route.Distance : 0f;
            return found;
        }

        /// <summary>
        /// Budgeted form; a caller searching several stations can share one budget across the
        /// calls.
        /// </summary>
        internal bool TryGetStationCallRoute(RailStop station, ref int budget, out StationCallRoute route)
        {
            route = null;
            RailSegment segment;
            float distance;
            bool reverse;
            return TryGetStationCallCursor(out segment, out distance, out reverse) &&
                StationCallRoute.TryFind(segment, distance, reverse, station, ref budget, out route);
        }

        /// <summary>
        /// Returns false when the segment is missing or inactive, or when the distance is not
        /// finite or lies outside 0..Length.
        /// </summary>
        private bool TryGetStationCallCursor(out RailSegment segment, out float distance, out bool reverse)
        {
            // A newly loaded replica may be inspected before its Start sees
            // that the owner subsequently cleared a station. Prefer the
            // owner-persisted cursor when it exists; only an unstarted,
            // never-simulated local instance keeps its optimistic placement.
            segment = _segment;
            distance = _distanceOnSegment;
            reverse = _reverseOnSegment;
            if (_networkView != null && _networkView.IsValid() &&
                _networkView.GetZDO().GetBool(HasStateKey, false))
            {
                var zdo = _networkView.GetZDO();
                RailRegistry.TryGetByNetworkId(
                    PersistentZdoReferences.Get(zdo, SegmentKey),
                    out segment);
                // Defaulting to NaN makes a saved state without a distance fail the finite check
                // instead of looking like distance 0.
                distance = zdo.GetFloat(DistanceKey, float.NaN);
                reverse = zdo.GetBool(ReverseKey, false);
            }

            return segment != null && segment.isActiveAndEnabled &&
                TrainSpeed.IsFinite(distance) && distance >= 0f &&
                distance <= segment.Length;
        }

        /// <summary>
        /// Returns false while this train has no valid network view.
        /// </summary>
        internal bool TryGetStationNetworkId(out ZDOID id)
        {
            id = GetNetworkId();
            return !id.IsNone();
        }

        /// <summary>
        /// Registration needs a valid view, so Start and every FixedUpdate retry it until it
        /// succeeds.
        /// </summary>
        private void EnsureStationRpcRegistered()
        {
            if (_stationRpcRegistered || _networkView == null || !_networkView.IsValid())
            {
                return;
            }

            _networkView.Register<ZDOID, long, long>(
                StationDispatchRpc,
                OnStationDispatch);
            _stationRpcRegistered = true;
        }

        /// <summary>
        /// Runs on the station owner. It returns false when the request is refused here. It returns
        /// true with confirmed set when this peer owns the train and accepted the call. It returns
        /// true with confirmed false when the request was forwarded to a remote train owner, whose
        /// verdict reaches the station through CompleteDispatch.
        /// </summary>
        internal bool RequestStationCall(RailStop station, long callerId, long expires, out bool confirmed)
        {
            confirmed = false;
            EnsureStationRpcRegistered();
            var stationView = station.GetComponent<ZNetView>();
            if (_networkView == null || !_networkView.IsValid() ||
                stationView == null || !stationView.IsValid() || !stationView.IsOwner())
            {
                return false;
            }

            if (_networkView.GetZDO().GetOwner() == 0L)
            {
                // An idle train may have no owner. The requester claims it only
                // after every ownership-independent gate has passed; the final
                // verdict then belongs to the new train owner.
                var caller = StationCallAccess.FindCaller(callerId);
                // Without ZNet the time is long.MaxValue, so every expiry counts as already passed
                // and the call is refused.
                var now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : long.MaxValue;
                // The expiry must lie between now and now plus six seconds.
                if (expires < now || expires - now > MaximumCallDurationTicks ||
                    !StationCallAccess.CanUseStation(caller, station) ||
                    !StationCallAccess.HasWardAccess(caller, transform.position) ||
                    !IsAvailableForStationCall)
                {
                    return false;
                }

                var searchBudget = MaximumRouteSearchSegments;
                StationCallRoute route;
                // A route of 0.15 or less counts as already at the station and is refused.
                if (!TryGetStationCallRoute(station, ref searchBudget, out route) ||
                    route == null || route.Distance <= 0.15f)
                {
                    return false;
                }

                // Before the train is claimed, a coupled follower must be loaded and either
                // ownerless or owned here, and the caller needs ward access at its position.
                var followerId = PersistentZdoReferences.Get(_networkView.GetZDO(), FollowerKey);
                if (!followerId.IsNone())
                {
                    var followerObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(followerId) : null;
                    var followerView = followerObject != null ? followerObject.GetComponent<ZNetView>() : null;
                    if (followerView == null || !followerView.IsValid() ||
                        (!followerView.IsOwner() && followerView.GetZDO().GetOwner() != 0L) ||
                        !StationCallAccess.HasWardAccess(caller, followerObject.transform.position))
                    {
                        return false;
                    }
                }

                // ClaimOwnership may not take effect at once; without ownership the request ends
                // here.
                _networkView.ClaimOwnership();
                if (!_networkView.IsOwner())
                {
                    return false;
                }
                // Dropping the local cursor makes RestoreState reload the cursor the last owner
                // saved, instead of keeping a stale local placement.
                if (_networkView.GetZDO().GetBool(HasStateKey, false))
                {
                    _persistedStateLoaded = false;
                    _segment = null;
                }
                RestoreState();
            }

            if (_networkView.IsOwner())
            {
                confirmed = TryAcceptStationDispatch(
                    stationView.GetZDO().GetOwner(),
                    stationView.GetZDO().m_uid,
                    callerId,
                    expires);
                return confirmed;
            }

            // Forwarded to the train owner. Its OnStationDispatch sees this peer as the sender,
            // which must be the station's owner.
            _networkView.InvokeRPC(
                StationDispatchRpc,
                stationView.GetZDO().m_uid,
                callerId,
                expires);
            return true;
        }

        /// <summary>
        /// RPC entry point on the train owner. The outcome is reported through the station, not
        /// returned to the caller.
        /// </summary>
        private void OnStationDispatch(long sender, ZDOID stationId, long callerId, long expires)
        {
            TryAcceptStationDispatch(sender, stationId, callerId, expires);
        }

        private bool TryAcceptStationDispatch(
            long sender,
            ZDOID stationId,
            long callerId,
            long expires)
        {
            if (!HasLocalNetworkAuthority || ZNetScene.instance == null)
            {
                return false;
            }

            var stationObject = ZNetScene.instance.FindInstance(stationId);
            var station = stationObject != null ? stationObject.GetComponent<RailStop>() : null;
            var stationView = station != null ? station.GetComponent<ZNetView>() : null;
            // The sender must currently own the station, so only that peer can dispatch trains to
            // it.
            if (station == null || stationView == null || !stationView.IsValid() ||
                stationView.GetZDO().GetOwner() != sender)
            {
                return false;
            }

            // ZNet.GetTime is a whole-world tick value and is the deterministic
            // expiry authority available to both client and server.
            var now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : long.MaxValue;
            var caller = StationCallAccess.FindCaller(callerId);
            // The conditions are evaluated left to right, so TryBeginStationCall, which changes
            // state, runs only after every expiry and permission check has passed.
            var accepted = expires >= now &&
                expires - now <= MaximumCallDurationTicks &&
                StationCallAccess.CanUseStation(caller, station) &&
                StationCallAccess.HasWardAccess(caller, transform.position) &&
                TryBeginStationCall(station);

            // Complete the requesting client's dialog whether or not the call
            // was accepted.
            station.CompleteDispatch(callerId, GetNetworkId(), accepted);
            return accepted;
        }

        // Manual and station communication converge here only after ownership
        // is established. The route is searched forward from the train's
        // actual rail location; an unreachable station is refused.
        internal bool TryBeginStationCall(RailStop station)
        {
            // Shared final step for manual and dispatched calls. Every refusal returns false
            // before any call state is set.
            var stationView = station != null ? station.GetComponent<ZNetView>() : null;
            if (!HasLocalNetworkAuthority || !IsAvailableForStationCall ||
                station == null || stationView == null || !stationView.IsValid())
            {
                return false;
            }

            // The cursor is checked before state is reloaded, so an unplaced train is refused
            // without side effects.
            if (!TryGetStationCallCursor(out var segment, out var distance, out var reverse))
            {
                return false;
            }

            if (_networkView.GetZDO().GetBool(HasStateKey, false))
            {
                _persistedStateLoaded = false;
                _segment = null;
            }
            // RestoreState can change the cursor and the speeds, so authority and availability are
            // checked again afterwards.
            RestoreState();
            if (!HasLocalNetworkAuthority || !IsAvailableForStationCall)
            {
                return false;
            }

            var searchBudget = MaximumRouteSearchSegments;
            StationCallRoute route;
            if (!TryGetStationCallRoute(station, ref searchBudget, out route) ||
                route == null || route.Distance <= 0.15f)
            {
                return false;
            }

            _calledStation = station;
            _stationCallRoute = route;
            _stationCallRouteIndex = 0;
            // The deadline is the route's travel timeout at half the maximum speed, which matches
            // the speed set on the next line.
            _stationCallDeadline = Time.time + route.GetTravelTimeoutSeconds(_maximumSpeed * 0.5f);
            // Route.Reverse picks the sign: with a maximum of 6, a reverse route gives a target of
            // −3.
            _targetSpeed = (route.Reverse ? -1f : 1f) * _maximumSpeed * 0.5f;
            // Both the station reference and its display name are saved, so other peers and later
            // owners can see the call.
            PersistentZdoReferences.Set(_networkView.GetZDO(), StationCallKey, stationView.GetZDO().m_uid);
            _networkView.GetZDO().Set(StationCallNameKey, station.StationName);
            PersistState(true);
            LogStationCall("accepted", $"routeMetres={route.Distance:0.00} reverse={route.Reverse}");
            return true;
        }

        /// <summary>
        /// Logs nothing when no call is active, so ending an already-cleared call writes no log
        /// line.
        /// </summary>
        private void LogStationCall(string outcome, string reason)
        {
            if (!IsStationCallActive)
            {
                return;
            }

            var stationView = _calledStation != null ? _calledStation.GetComponent<ZNetView>() : null;
            var destination = stationView != null && stationView.IsValid()
                ? stationView.GetZDO().m_uid
                : ZDOID.None;
            var prefab = _networkView != null && _networkView.IsValid() ? _networkView.GetZDO().GetPrefab() : 0;
            var stationName = _calledStation != null ? _calledStation.StationName : "unloaded";
            RailwayLog.Info(
                $"Station call {outcome}: train={GetNetworkId()} prefab={prefab} object={name} " +
                $"destination={destination} name={stationName} reason={reason}");
        }

        /// <summary>
        /// The runtime call is always cleared. Only the owner erases the saved reference and name;
        /// a non-owner leaves the ZDO to the owner.
        /// </summary>
        private void ClearStationCall(string reason = "cancelled")
        {
            LogStationCall("ended", reason);
            _calledStation = null;
            _stationCallRoute = null;
            _stationCallRouteIndex = 0;
            if (HasLocalNetworkAuthority)
            {
                PersistentZdoReferences.Remove(_networkView.GetZDO(), StationCallKey);
                _networkView.GetZDO().Set(StationCallNameKey, string.Empty);
            }
        }

        /// <summary>
        /// For a pure translation, a previous position of (0,0,0), a current position of (0,0,0.1)
        /// and a step of 0.02 give (0,0,5) for every point. When the car also rotates, points away
        /// from its centre gain the extra sideways motion of the turn.
        /// </summary>
        internal bool TryGetAuthoritativeMotionVelocity(Vector3 worldPoint, out Vector3 velocity)
        {
            if (!_motionVelocityValid || !CanSimulate())
            {
                velocity = Vector3.zero;
                return false;
            }

            // Remove the latest physics delta from a world point, then rotate
            // it into the previous physics frame. A turntable or cornering
            // train has angular as well as linear motion at its couplers.
            var localPoint = Quaternion.Inverse(_motionCurrentRotation) *
                (worldPoint - _motionCurrentPosition);
            var previousWorldPoint = _motionPreviousPosition +
                _motionPreviousRotation * localPoint;
            // _motionDeltaTime is never zero here: CacheMotionVelocity rejects tiny steps and
            // ClearMotionVelocity uses at least 0.0001.
            velocity = (worldPoint - previousWorldPoint) / _motionDeltaTime;
            return IsFinite(velocity);
        }

        // Native ZNetView may smooth reliable ZDO packets into physics-frame
        // targets. Capture those target steps instead of the current rigidbody
        // snapshot; otherwise a remote client can approximate an owner's
        // ordinary MovePosition update as a sudden large velocity.
        internal bool TryGetScheduledPhysicsPose(out Vector3 position, out Quaternion rotation)
        {
            // An owner with a sample cached in this fixed step returns that sample. Otherwise the
            // current body pose is used, overridden by any target the native view scheduled in
            // this step on a non-owner. Only those two cases return true.
            if (_motionVelocityValid && _motionSampleFixedTime == Time.fixedTime && CanSimulate())
            {
                position = _motionCurrentPosition;
                rotation = _motionCurrentRotation;
                return true;
            }

            position = _body != null ? _body.position : transform.position;
            rotation = _body != null ? _body.rotation : transform.rotation;
            return TryGetNativeObserverTarget(ref position, ref rotation);
        }

        /// <summary>
        /// ReferenceEquals tests for a real C# null, so the view is fetched only when the field was
        /// never assigned, not when it holds a destroyed Unity object.
        /// </summary>
        internal bool HasLocalNetworkAuthority
        {
            get
            {
                if (ReferenceEquals(_networkView, null))
                {
                    _networkView = GetComponent<ZNetView>();
                }

                return _networkView != null && _networkView.IsValid() && _networkView.IsOwner();
            }
        }

        public TrainCar LeaderCar
        {
            get
            {
                if (_leaderCar == null)
                {
                    _leaderCar = GetComponent<TrainCar>();
                }
                return _leaderCar;
            }
        }

        // A follower matches by its network id or by its persisted identity.
        internal bool HasFollower(TrainConsist follower)
        {
            // Matching is decided by TrainDisplayIdentity.Matches from the recorded identity
            // string and from whether the saved raw id equals the follower's current id. An
            // invalid view, the train itself or a follower without a network id never matches.
            if (follower == null || follower == this || _networkView == null || !_networkView.IsValid())
            {
                return false;
            }

            var followerId = follower.GetNetworkId();
            if (followerId.IsNone())
            {
                return false;
            }

            var zdo = _networkView.GetZDO();
            var recordedIdName = zdo.GetString(
                FollowerKey + PersistentIdSuffix,
                string.Empty);
            var followerIdentity = follower._networkView.GetZDO()
                .GetString(PersistentIdKey, string.Empty);
            return TrainDisplayIdentity.Matches(recordedIdName, followerIdentity,
                zdo.GetZDOID(FollowerKey) == followerId);
        }

        /// <summary>
        /// Caches the components. Without a Rigidbody the component disables itself, so Update and
        /// FixedUpdate stop running.
        /// </summary>
        private void Awake()
        {
            _networkView = GetComponent<ZNetView>();
            _leaderCar = GetComponent<TrainCar>();
            _body = GetComponent<Rigidbody>();
            if (_body == null)
            {
                RailwayLog.Error("Rail platform " + name + " has no prefab Rigidbody; movement is disabled.");
                enabled = false;
            }
        }

        private void OnEnable()
        {
            // An object outside a valid scene, such as a prefab asset, is not registered.
            if (gameObject.scene.IsValid())
            {
                TrainRegistry.Register(this);
            }
        }

        private void OnDisable()
        {
            // Makes the check for a saved call run again when the train is re-enabled.
            _stationAuthorityObserved = false;
            if (IsStationCallActive)
            {
                // A call is a transient state on the concrete simulating
                // replica. Do not leave a disabled/unloaded train waiting at
                // its destination with a stale target speed or station link.
                _speed = 0f;
                _targetSpeed = 0f;
                ClearStationCall("train disabled or unloaded");
                PersistState(true);
            }
            TrainRegistry.Unregister(this);
        }

        /// <summary>
        /// Registration repeats here because OnEnable may have run before the object was in a valid
        /// scene.
        /// </summary>
        private void Start()
        {
            TrainRegistry.Register(this);
            RestoreState();
            EnsureStationRpcRegistered();
            EnsureControlRpcRegistered();
        }

        /// <summary>
        /// Update only drives the placement-snap retries, at most once per retry interval.
        /// </summary>
        private void Update()
        {
            if (!_placementSnapPending || Time.time < _nextPlacementSnapAttempt)
            {
                return;
            }

            TryCompletePlacementSnap();
        }

        /// <summary>
        /// Ownership is claimed first so a player can command a remote train; the command is
        /// ignored if the claim has not yet taken effect. A throttle of 0.5 with a maximum of 6
        /// gives a target of 3 after ClampThrottle. A manual throttle always ends a station call.
        /// </summary>
        public void SetThrottle(float normalizedThrottle)
        {
            ClaimOwnership();
            if (!CanSimulate())
            {
                return;
            }

            ClearStationCall("manual throttle command");
            _targetSpeed = TrainSpeed.ClampSpeed(
                TrainSpeed.ClampThrottle(normalizedThrottle) * _maximumSpeed,
                _maximumSpeed);
            if (_networkView != null && _networkView.IsValid() && _networkView.IsOwner())
            {
                // Publishes the new throttle at once instead of waiting for the next rate-limited
                // PersistState.
                _networkView.GetZDO().Set(RequestedThrottleKey, RequestedThrottle);
            }
        }

        /// <summary>
        /// Zeroes speed and target, places followers at the stopped pose immediately and saves
        /// state at once. It is used after coupling, when a call fails and when a follower is
        /// released.
        /// </summary>
        public void EmergencyStop()
        {
            ClaimOwnership();
            if (!CanSimulate())
            {
                return;
            }

            ClearStationCall("emergency stop");
            _targetSpeed = 0f;
            _speed = 0f;
            ClearMotionVelocity();
            PositionFollowers(0f, immediate: true);
            PersistState(force: true);
        }

        internal bool HandleExplicitRemoval()
        {
            return TrainRegistry.HandleExplicitRemoval(this);
        }

        /// <summary>
        /// Returns true when the given car is not linked in runtime or saved state, or once it has
        /// been unlinked. Returns false only when this leader cannot take ownership to erase the
        /// saved reference; runtime state is then left unchanged.
        /// </summary>
        internal bool RemoveFollowerForExplicitRemoval(TrainConsist removedFollower)
        {
            if (removedFollower == null || removedFollower == this)
            {
                return true;
            }

            var removedCar = removedFollower.LeaderCar;
            var removedId = removedFollower.GetNetworkId();
            var removedRuntime = _cars.Exists(car => car == removedCar);
            var removedPersisted = !removedId.IsNone() &&
                (_pendingFollowerId == removedId || GetPersistedFollowerId() == removedId);
            if (!removedRuntime && !removedPersisted)
            {
                return true;
            }

            if (!ClearPersistedFollower())
            {
                return false;
            }

            _cars.RemoveAll(car => car == null || car == removedCar);
            _pendingFollowerId = ZDOID.None;
            _pendingFollowerSpacing = 0f;
            return true;
        }

        /// <summary>
        /// Followers are collected before the link is cleared and resumed only afterwards, so each
        /// one is re-enabled and re-snapped once the leader no longer references it. Returns false
        /// without changes if the saved reference cannot be erased.
        /// </summary>
        internal bool ReleaseFollowersForExplicitRemoval()
        {
            PruneMissingCars();

            var displacedFollowers = new System.Collections.Generic.HashSet<TrainConsist>();
            foreach (var car in _cars)
            {
                var follower = car != null ? car.GetComponent<TrainConsist>() : null;
                if (follower != null && follower != this)
                {
                    displacedFollowers.Add(follower);
                }
            }

            if (!_pendingFollowerId.IsNone() && ZNetScene.instance != null)
            {
                var pendingObject = ZNetScene.instance.FindInstance(_pendingFollowerId);
                var pendingFollower = pendingObject != null ? pendingObject.GetComponent<TrainConsist>() : null;
                if (pendingFollower != null && pendingFollower != this)
                {
                    displacedFollowers.Add(pendingFollower);
                }
            }

            if (!ClearPersistedFollower())
            {
                return false;
            }

            _cars.Clear();
            _pendingFollowerId = ZDOID.None;
            _pendingFollowerSpacing = 0f;

            foreach (var follower in displacedFollowers)
            {
                follower.ResumeAfterLeaderRemoval();
            }

            return true;
        }

        /// <summary>
        /// Claims ownership itself and logs the reason as a warning when the snap fails.
        /// </summary>
        public bool SnapToNearestTrack(float maximumDistance)
        {
            string reason;
            if (TrySnapToNearestTrack(maximumDistance, claimOwnership: true, out reason))
            {
                return true;
            }

            RailwayLog.Warning(name + " could not snap to track: " + reason);
            return false;
        }

        /// <summary>
        /// Prefab objects outside a valid scene are skipped.
        /// </summary>
        internal void SnapAfterPlacement()
        {
            if (!gameObject.scene.IsValid())
            {
                return;
            }

            // Network ownership may not be ready right after placement, so
            // keep retrying the snap for a short while.
            _placementSnapPending = true;
            _placementSawLocalAuthority = false;
            _nextPlacementSnapAttempt = Time.time;
            _placementSnapDeadline = Time.time + PlacementSnapRetryDuration;
            TryCompletePlacementSnap();
        }

        /// <summary>
        /// Without ownership the attempt waits and retries until the deadline, then gives up
        /// silently. An owner that fails to snap also retries until the deadline, then logs and
        /// shows the reason. A successful snap is followed by an automatic coupling attempt.
        /// </summary>
        private void TryCompletePlacementSnap()
        {
            if (ReferenceEquals(_networkView, null))
            {
                _networkView = GetComponent<ZNetView>();
            }

            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner())
            {
                if (Time.time >= _placementSnapDeadline)
                {
                    _placementSnapPending = false;
                    return;
                }

                _nextPlacementSnapAttempt = Time.time + PlacementSnapRetryInterval;
                return;
            }

            _placementSawLocalAuthority = true;
            // Registering here, once authority exists, puts this train in the registry before the
            // auto-couple search runs.
            TrainRegistry.Register(this);
            string reason;
            if (TrySnapToNearestTrack(PlacementSnapDistance, claimOwnership: false, out reason))
            {
                _placementSnapPending = false;
                string couplingReason;
                var coupled = TrainRegistry.TryAutoCouplePlaced(this, out couplingReason);
                RailwayLog.Info(coupled
                    ? name + " snapped to track and auto-coupled: " + couplingReason
                    : name + " snapped to track; auto-coupling was not applied: " + couplingReason);
                Player.m_localPlayer?.Message(
                    MessageHud.MessageType.Center,
                    coupled
                        ? "Rail vehicle snapped to track and coupled."
                        : "Rail vehicle snapped to track.");
                return;
            }

            if (Time.time < _placementSnapDeadline)
            {
                _nextPlacementSnapAttempt = Time.time + PlacementSnapRetryInterval;
                return;
            }

            _placementSnapPending = false;
            RailwayLog.Warning(name + " could not snap after placement: " + reason);
            if (_placementSawLocalAuthority)
            {
                Player.m_localPlayer?.Message(
                    MessageHud.MessageType.Center,
                    "Rail vehicle was not placed on track: " + reason);
            }
        }

        /// <summary>
        /// These checks run before ownership is touched, so an invalid distance or a coupled leader
        /// never claims the train. The placement path passes claimOwnership false and requires
        /// authority to be held already.
        /// </summary>
        private bool TrySnapToNearestTrack(float maximumDistance, bool claimOwnership, out string reason)
        {
            if (float.IsNaN(maximumDistance) || float.IsInfinity(maximumDistance) || maximumDistance <= 0f)
            {
                reason = "Snap distance must be a positive finite number.";
                return false;
            }

            // Moving a coupled leader alone would separate it from its follower's saved cursor.
            if (HasCoupledFollowerReference())
            {
                reason = "A lead vehicle cannot be repositioned while it has a coupled follower.";
                return false;
            }

            if (claimOwnership)
            {
                ClaimOwnership();
            }

            if (!CanSimulate() || (!claimOwnership && !HasLocalNetworkAuthority))
            {
                reason = "Local network ownership is not ready.";
                return false;
            }

            RailSegment nearest;
            float distance;
            bool reverse;
            // Searches near the current position and heading; the registry returns the matched
            // distance and direction.
            if (!RailRegistry.TryFindNearest(
                    transform.position,
                    transform.forward,
                    maximumDistance,
                    out nearest,
                    out distance,
                    out reverse) || nearest == null)
            {
                reason = "no rail is within " + maximumDistance.ToString("0.0") + " m";
                return false;
            }

            ApplyTrackPlacement(nearest, distance, reverse);
            reason = "Snapped to track.";
            return true;
        }

        public void PlaceOnTrack(RailSegment segment, float distance, bool reverse)
        {
            if (segment == null)
            {
                RailwayLog.Warning(name + " cannot be positioned on a null rail segment.");
                return;
            }

            // A lead vehicle with a coupled follower cannot be repositioned.
            if (HasCoupledFollowerReference())
            {
                RailwayLog.Warning(name + " cannot be manually repositioned while it leads a coupled car; remove the follower first.");
                return;
            }

            // Explicit player repositioning may intentionally move its loaded
            // train.
            ClaimOwnership();
            if (!CanSimulate())
            {
                return;
            }

            ApplyTrackPlacement(segment, distance, reverse);
        }

        /// <summary>
        /// Used by both placement and snapping. It clamps the distance, teleports the body,
        /// re-seeds the tape, moves followers immediately and saves at once. Clearing the pending
        /// segment stops ResolvePendingRailCursor from replacing this placement with an older saved
        /// one.
        /// </summary>
        private void ApplyTrackPlacement(RailSegment segment, float distance, bool reverse)
        {
            _segment = segment;
            _distanceOnSegment = Mathf.Clamp(distance, 0f, segment.Length);
            _reverseOnSegment = reverse;
            _pendingSegmentId = ZDOID.None;

            var pose = segment.Evaluate(_distanceOnSegment, reverse);
            SetPoseImmediate(pose.Position, pose.Rotation);
            SeedRouteTapeFromLoadedFollowerOrReset(pose);
            PositionFollowers(0f, immediate: true);
            PersistState(force: true);
        }


        /// <summary>
        /// Manual coupling claims both cars; automatic coupling relies on ownership that is already
        /// held.
        /// </summary>
        public bool TryCouple(TrainConsist follower, out string reason)
        {
            return TryCouple(follower, claimOwnership: true, out reason);
        }

        internal bool CanAutoCouple(TrainConsist follower, out string reason)
        {
            ZNetView followerView;
            TrainCar followerCar;
            float spacing;
            return TryValidateCoupling(follower, out followerView, out followerCar, out spacing, out reason);
        }

        internal bool TryAutoCouple(TrainConsist follower, out string reason)
        {
            return TryCouple(follower, claimOwnership: false, out reason);
        }

        private bool TryCouple(TrainConsist follower, bool claimOwnership, out string reason)
        {
            // Explicit commands claim both cars; automatic coupling after
            // placement does not.
            if (claimOwnership && follower != null && follower != this)
            {
                ClaimOwnership();
                follower.ClaimOwnership();
            }

            ZNetView followerView;
            TrainCar followerCar;
            float spacing;
            if (!TryValidateCoupling(follower, out followerView, out followerCar, out spacing, out reason))
            {
                return false;
            }

            followerCar.ConfigureFollowerDistance(spacing);
            _cars.Add(followerCar);

            // Seed the route tape so the follower keeps its current headway.
            _routeTape.Seed(follower.transform.position, follower.transform.rotation,
                transform.position, transform.rotation);

            // The follower is stopped and saved before it is disabled, so its own FixedUpdate
            // stops while its cursor stays saved for AdvanceAsFollower and for restore.
            follower.EmergencyStop();
            follower.enabled = false;
            // Setting the pending id makes the forced PersistState write the follower and its
            // spacing into this leader's ZDO.
            _pendingFollowerId = followerView.GetZDO().m_uid;
            _pendingFollowerSpacing = spacing;
            PersistState(true);

            reason = "Coupled " + follower.name + " at " + spacing.ToString("0.0") + " m.";
            return true;
        }

        // Pure in-game validation. Uncertain/loading state stops the command
        // before either train is modified.
        private bool TryValidateCoupling(
            TrainConsist follower,
            out ZNetView followerView,
            out TrainCar followerCar,
            out float spacing,
            out string reason)
        {
            // Checks run in this order: a different car, valid views, authority over both, a
            // follower that leads no car, both cars stopped, a leader without a follower, straight
            // track, geometry and finally spacing. The first failure sets the reason.
            followerView = null;
            followerCar = null;
            spacing = 0f;

            PruneMissingCars();
            if (follower == null || follower == this)
            {
                reason = "A different platform is required.";
                return false;
            }

            if (ReferenceEquals(_networkView, null))
            {
                _networkView = GetComponent<ZNetView>();
            }
            if (ReferenceEquals(follower._networkView, null))
            {
                follower._networkView = follower.GetComponent<ZNetView>();
            }
            if (_networkView == null || !_networkView.IsValid() ||
                follower._networkView == null || !follower._networkView.IsValid())
            {
                reason = "Both cars require valid network state before coupling.";
                return false;
            }
            if (!HasLocalNetworkAuthority || !follower.HasLocalNetworkAuthority)
            {
                reason = "Both cars must be locally authoritative before coupling.";
                return false;
            }
            followerView = follower._networkView;

            // A follower must not already lead another car.
            follower.PruneMissingCars();
            // A follower that already leads a car, whether runtime, pending or saved, would form a
            // chain.
            if (follower._cars.Count > 0 || !follower._pendingFollowerId.IsNone() ||
                !follower.GetPersistedFollowerId().IsNone())
            {
                reason = "The follower is already leading another coupled platform.";
                return false;
            }

            if (IsMoving || follower.IsMoving)
            {
                reason = "Both cars must be stopped.";
                return false;
            }

            // The current network implementation deliberately supports one
            // visible follower car to keep player-facing identities clear.
            if (_cars.Count >= 1 || !_pendingFollowerId.IsNone() ||
                !GetPersistedFollowerId().IsNone())
            {
                reason = "The prototype currently supports one follower car, and the leader already has one recorded.";
                return false;
            }

            if (_segment == null || follower._segment == null ||
                !_segment.IsApproximatelyStraight || !follower._segment.IsApproximatelyStraight)
            {
                reason = "Live coupling currently requires both cars to be on straight track.";
                return false;
            }

            // The longitudinal offset is the follower's offset projected on the leader's forward
            // axis, and the lateral vector is what remains. With the leader at the origin facing
            // +z and the follower at (0.2,0,−4.5), the longitudinal offset is −4.5, the lateral
            // offset 0.2 and the requested spacing 4.5.
            var forwardAlignment = Vector3.Dot(transform.forward, follower.transform.forward);
            var followerOffset = follower.transform.position - transform.position;
            var longitudinalOffset = Vector3.Dot(followerOffset, transform.forward);
            var lateralVector = followerOffset - transform.forward * longitudinalOffset;
            var lateralMagnitude = lateralVector.magnitude;

            if (forwardAlignment < MinimumForwardAlignment)
            {
                reason = "The follower must face the same direction as the leader.";
                return false;
            }

            // A zero or positive offset means the follower is level with or ahead of the leader.
            if (longitudinalOffset >= 0f)
            {
                reason = "The follower must be behind the leader.";
                return false;
            }

            if (lateralMagnitude > MaximumLateralCouplingOffset)
            {
                reason = "The couplers are laterally misaligned by " +
                    lateralMagnitude.ToString("0.00") + " m.";
                return false;
            }

            // The coupler extents define the nominal centre spacing.
            var leaderCar = LeaderCar;
            followerCar = follower.LeaderCar;
            float _;
            float frontExtent;
            float rearExtent;
            // The leader supplies its front extent and the follower its rear extent; the other
            // values are discarded.
            if (!leaderCar.TryGetCouplerExtents(out _, out frontExtent) ||
                !followerCar.TryGetCouplerExtents(out rearExtent, out _))
            {
                followerCar = null;
                reason = "Both cars require direct coupler_front and coupler_rear anchors.";
                return false;
            }

            var nominalCouplerLength = frontExtent + rearExtent;
            var requestedSpacing = -longitudinalOffset;
            spacing = requestedSpacing;

            // Allow only a small compression and gap tolerance around the
            // nominal coupler length.
            if (requestedSpacing > MaximumCouplingDistance)
            {
                reason = "Cars must be within " + MaximumCouplingDistance.ToString("0") + " metres.";
                return false;
            }

            // In the example with 2 and 2 extents, a spacing of 4.5 falls between 3.45 and 5 and
            // is accepted.
            var minimumSpacing = nominalCouplerLength - CouplerCompressionAllowance;
            if (requestedSpacing < minimumSpacing)
            {
                reason = "The cars overlap; their centres need at least " + minimumSpacing.ToString("0.00") + " m of separation.";
                return false;
            }

            var maximumSpacing = nominalCouplerLength + CouplerGapAllowance;
            if (requestedSpacing > maximumSpacing)
            {
                reason = "The couplers are too far apart; centre spacing must be within " +
                    maximumSpacing.ToString("0.00") + " m.";
                return false;
            }

            reason = "Cars are safe to couple.";
            return true;
        }

        /// <summary>
        /// Order matters. A summon is resolved first so no later step uses a replaced cursor, then
        /// pending ids are resolved and RPCs registered. Authority, the call deadline, a saved call
        /// and track presence are all checked before any motion.
        /// </summary>
        private void FixedUpdate()
        {
            RefreshSummonCursorIfNeeded();
            ResolvePendingState();
            EnsureStationRpcRegistered();
            EnsureControlRpcRegistered();

            if (!CanSimulate())
            {
                // Non-owners drop the cached velocity and re-arm the saved-call check for when
                // authority returns.
                _motionVelocityValid = false;
                _stationAuthorityObserved = false;
                if (IsStationCallActive)
                {
                    // Ownership can move away while a train is still finishing
                    // a call. Do not let a no-longer-owning replica continue
                    // applying its last route-speed target.
                    _speed = 0f;
                    _targetSpeed = 0f;
                    ClearStationCall("network authority lost");
                }
                return;
            }
            if (IsStationCallActive && (_calledStation == null || !_calledStation.isActiveAndEnabled ||
                Time.time > _stationCallDeadline))
            {
                ClearStationCall(_calledStation == null || !_calledStation.isActiveAndEnabled
                    ? "destination disabled or unloaded"
                    : "travel deadline expired");
                // One explicit owner stop at the current edge, rather than an
                // unbounded polling loop or an accidental path restart.
                EmergencyStop();
                return;
            }

            // A station call saved by a previous owner is not resumed; the
            // train stops instead.
            if (!_stationAuthorityObserved && HasLocalNetworkAuthority)
            {
                _stationAuthorityObserved = true;
                // A saved reference with no runtime call belongs to another owner or an earlier
                // load, so the train is stopped instead of resuming it.
                if (!IsStationCallActive && !_networkView.GetZDO().GetZDOID(StationCallKey).IsNone())
                {
                    EmergencyStop();
                    return;
                }
            }

            if (_segment == null)
            {
                // A train that loses its rail while moving is stopped and its call ended; an idle
                // one only clears its velocity.
                if (Mathf.Abs(_speed) > 0.001f || Mathf.Abs(_targetSpeed) > 0.001f)
                {
                    ClearStationCall("current rail unavailable");
                    EmergencyStop();
                }
                ClearMotionVelocity();
                return;
            }
            // Re-clamping every step keeps values written by other paths within plus or minus the
            // maximum.
            _targetSpeed = TrainSpeed.ClampSpeed(_targetSpeed, _maximumSpeed);
            _speed = TrainSpeed.ClampSpeed(_speed, _maximumSpeed);

            // With speed 0, target 3, acceleration 2 and a step of 0.02, the speed becomes 0.04
            // this step and reaches 3 after 1.5 s.
            _speed = Mathf.MoveTowards(_speed, _targetSpeed, _acceleration * Time.fixedDeltaTime);
            // Below 0.001 the train counts as stationary: its velocity is cleared and state is
            // saved at the normal rate, without moving.
            if (Mathf.Abs(_speed) < 0.001f)
            {
                ClearMotionVelocity();
                PersistState(force: false);
                return;
            }

            // Station stops apply only to the leader's own movement. The pose is moved and
            // appended to the tape before followers are placed, because tape-sampled followers
            // read from it.
            var result = TryAdvance(_speed * Time.fixedDeltaTime, true, out var pose, out var travelledDistance);
            MovePose(pose.Position, pose.Rotation);
            _routeTape.Append(pose.Position, pose.Rotation);
            float commonTravelledDistance;
            // A result other than Moved places the followers immediately, since the leader has
            // stopped.
            if (!PositionFollowersExact(travelledDistance, result != AdvanceResult.Moved,
                out commonTravelledDistance))
            {
                // A coupled car could not advance as far as the leader. Move
                // the leader back to the distance the whole consist accepted.
                var restoredDistance = travelledDistance - commonTravelledDistance;
                RailPose restoredPose;
                float ignored;
                TryAdvance(-restoredDistance, false, out restoredPose, out ignored);
                MovePose(restoredPose.Position, restoredPose.Rotation);
                _routeTape.Append(restoredPose.Position, restoredPose.Rotation);
                _targetSpeed = 0f;
                _speed = 0f;
                ClearStationCall("coupled car could not advance");
                ClearMotionVelocity();
                PositionFollowers(0f, immediate: true);
                PersistState(force: true);
                RailwayLog.Warning(name + " stopped because a coupled car reached the end of track.");
                return;
            }
            if (result != AdvanceResult.Moved)
            {
                _targetSpeed = 0f;
                _speed = 0f;
                ClearStationCall(result == AdvanceResult.StationStop
                    ? "arrived at destination"
                    : "route endpoint missing or changed");
                ClearMotionVelocity();
                PersistState(force: true);
                if (result == AdvanceResult.StationStop)
                {
                    RailwayLog.Info(name + " stopped at a station rail.");
                }
                return;
            }

            PersistState(force: false);
        }

        /// <summary>
        /// Walks the cursor up to |distance| in the signed direction, changing the cursor fields in
        /// place and crossing segment ends through registry continuations. It returns StationStop
        /// at a stop crossing and EndOfTrack at a missing continuation or a route divergence;
        /// otherwise it returns Moved. travelledDistance is signed and equals the distance actually
        /// covered.
        /// </summary>
        private AdvanceResult TryAdvance(float distance, bool respectStationStops, out RailPose pose, out float travelledDistance)
        {
            pose = default(RailPose);
            travelledDistance = 0f;

            if (_segment == null)
            {
                return AdvanceResult.EndOfTrack;
            }

            // Unity NaN never compares as a stop condition, and a remote client
            // can turn an infinite ZDO value into a huge finite distance. Hold a
            // bounded cursor pose rather than walking the whole registry.
            if (float.IsNaN(distance) || float.IsInfinity(distance))
            {
                pose = _segment.Evaluate(_distanceOnSegment, _reverseOnSegment);
                return AdvanceResult.EndOfTrack;
            }
            // Zero counts as forward; the loop then does not run, and the current pose is returned
            // as Moved.
            var direction = distance < 0f ? -1f : 1f;
            var remaining = Mathf.Abs(distance);
            var totalTravelled = 0f;

            while (_segment != null && remaining > 0f)
            {
                float stopDistance;
                var station = respectStationStops
                    ? _segment.GetComponent<RailStop>()
                    : null;
                // Without a call, every stop segment halts the train; with a call, only the called
                // station's segment does.
                if (station != null &&
                    (!IsStationCallActive || station == _calledStation) &&
                    station.TryGetCrossing(_segment, _reverseOnSegment, _distanceOnSegment, direction * remaining, out stopDistance))
                {
                    // Adds the travel up to the stop point: moving from 2 to a stop at 5 adds 3.
                    totalTravelled += Mathf.Abs(stopDistance - _distanceOnSegment);
                    _distanceOnSegment = stopDistance;
                    pose = _segment.Evaluate(_distanceOnSegment, _reverseOnSegment);
                    travelledDistance = direction * totalTravelled;
                    return AdvanceResult.StationStop;
                }

                // Distance left to the end being approached: up to Length when moving forward,
                // down to 0 when moving backward.
                var distanceToEdge = direction > 0f
                    ? _segment.Length - _distanceOnSegment
                    : _distanceOnSegment;

                // The step fits on this segment: with 0.1 remaining and 3 to the edge, the cursor
                // simply moves 0.1.
                if (remaining <= distanceToEdge)
                {
                    _distanceOnSegment += direction * remaining;
                    totalTravelled += remaining;
                    pose = _segment.Evaluate(_distanceOnSegment, _reverseOnSegment);
                    travelledDistance = direction * totalTravelled;
                    return AdvanceResult.Moved;
                }

                remaining -= distanceToEdge;
                totalTravelled += distanceToEdge;
                // Otherwise the cursor is parked on the edge before a continuation is looked up.
                _distanceOnSegment = direction > 0f ? _segment.Length : 0f;

                // The exit endpoint depends on both the travel direction and the reverse flag:
                // forward travel on a reversed cursor leaves through Start.
                var exit = direction > 0f
                    ? (_reverseOnSegment ? RailEndpoint.Start : RailEndpoint.End)
                    : (_reverseOnSegment ? RailEndpoint.End : RailEndpoint.Start);

                RailSegment nextSegment;
                RailEndpoint entrySide;
                if (!RailRegistry.TryFindContinuation(_segment, exit, out nextSegment, out entrySide, MaximumLateralCouplingOffset) ||
                    nextSegment == null)
                {
                    pose = _segment.Evaluate(_distanceOnSegment, _reverseOnSegment);
                    travelledDistance = direction * totalTravelled;
                    return AdvanceResult.EndOfTrack;
                }
                // A called train must follow its computed route exactly.
                if (respectStationStops && _stationCallRoute != null)
                {
                    var nextRouteIndex = _stationCallRouteIndex + 1;
                    if (nextRouteIndex >= _stationCallRoute.Segments.Count ||
                        _stationCallRoute.Segments[_stationCallRouteIndex] != _segment ||
                        _stationCallRoute.Segments[nextRouteIndex] != nextSegment)
                    {
                        pose = _segment.Evaluate(_distanceOnSegment, _reverseOnSegment);
                        travelledDistance = direction * totalTravelled;
                        return AdvanceResult.EndOfTrack;
                    }
                    _stationCallRouteIndex = nextRouteIndex;
                }
                _segment = nextSegment;
                // Forward travel enters the next segment at distance 0, reversed when the entry
                // side is End. Backward travel enters at Length, reversed when the entry side is
                // Start.
                if (direction > 0f)
                {
                    _reverseOnSegment = (entrySide == RailEndpoint.End);
                    _distanceOnSegment = 0f;
                }
                else
                {
                    _reverseOnSegment = (entrySide == RailEndpoint.Start);
                    _distanceOnSegment = nextSegment.Length;
                }
            }

            if (_segment == null)
            {
                travelledDistance = direction * totalTravelled;
                return AdvanceResult.EndOfTrack;
            }

            pose = _segment.Evaluate(_distanceOnSegment, _reverseOnSegment);
            travelledDistance = direction * totalTravelled;
            return AdvanceResult.Moved;
        }

        /// <summary>
        /// Convenience form that discards the common travelled distance.
        /// </summary>
        private void PositionFollowers(float travelledDistance = 0f, bool immediate = false)
        {
            float commonTravelledDistance;
            PositionFollowersExact(travelledDistance, immediate, out commonTravelledDistance);
        }

        // Return the common advance the whole consist actually accepted. A
        // follower may stop short of the leader; the caller then moves the
        // leader back so the link does not drift apart.
        private bool PositionFollowersExact(
            float travelledDistance,
            bool immediate,
            out float commonTravelledDistance)
        {
            // Cars with their own consist move their own cursors and can shorten the common
            // distance; tape-sampled cars never shorten it. Returns false when any follower
            // accepted less than requested.
            PruneMissingCars();
            commonTravelledDistance = travelledDistance;
            var exact = true;
            foreach (var car in _cars)
            {
                if (car == null || car.transform == transform)
                {
                    continue;
                }

                var followerConsist = car.GetComponent<TrainConsist>();
                if (followerConsist != null && followerConsist != this)
                {
                    var acceptedTravelledDistance = followerConsist.AdvanceAsFollower(
                        travelledDistance, immediate);
                    // The 0.0001 tolerance ignores rounding: a request of 0.1 with 0.09995
                    // accepted still counts as exact.
                    if (Mathf.Abs(acceptedTravelledDistance) + 0.0001f <
                        Mathf.Abs(commonTravelledDistance))
                    {
                        commonTravelledDistance = acceptedTravelledDistance;
                        exact = false;
                    }
                    continue;
                }

                // A car whose tape sample is missing keeps its current pose.
                var headDistance = _routeTape.HeadDistance - car.DistanceBehindLeader;
                Vector3 samplePosition;
                Quaternion sampleRotation;
                if (!_routeTape.TrySample(headDistance, out samplePosition, out sampleRotation))
                {
                    // A missing sample leaves the car where it is.
                    continue;
                }

                var followerBody = car.GetComponent<Rigidbody>();
                // Smooth moves go through the follower's Rigidbody; immediate placement, or a car
                // without a body, is teleported.
                if (followerBody != null && !immediate)
                {
                    followerBody.MovePosition(samplePosition);
                    followerBody.MoveRotation(sampleRotation);
                }
                else
                {
                    car.transform.SetPositionAndRotation(samplePosition, sampleRotation);
                }
            }
            return exact;
        }

        // A coupled car with its own consist advances its own rail cursor by
        // the leader's travelled distance, persists that state and reports
        // how far it actually moved.
        private float AdvanceAsFollower(float travelledDistance, bool immediate)
        {
            // A summon may have replaced this follower's cursor since the last step, so the cursor
            // is reloaded before it advances.
            RefreshSummonCursorIfNeeded();

            // Without a cursor, or for a negligible step, nothing moves and 0 is returned. For any
            // real movement the leader then counts this as a shortfall and steps back.
            if (_segment == null || Mathf.Abs(travelledDistance) <= 1e-06f)
            {
                PersistState(immediate);
                return 0f;
            }

            RailPose pose;
            float acceptedTravelledDistance;
            // Station stops are ignored, so only the leader decides where a station halts the
            // consist.
            var result = TryAdvance(travelledDistance, false, out pose, out acceptedTravelledDistance);
            if (immediate || result != AdvanceResult.Moved || _body == null)
            {
                SetPoseImmediate(pose.Position, pose.Rotation);
            }
            else
            {
                MovePose(pose.Position, pose.Rotation);
            }
            // Speeds stay zero because a disabled follower is only ever moved by its leader.
            _speed = 0f;
            _targetSpeed = 0f;
            PersistState(immediate || result != AdvanceResult.Moved);
            return acceptedTravelledDistance;
        }

        // The route tape follows the moving leader. Seed it from the first
        // loaded follower car, or reset it to the head pose when there is none.
        private void SeedRouteTapeFromLoadedFollowerOrReset(RailPose headPose)
        {
            // Only the first live follower seeds the tape, which matches the limit of one
            // follower.
            PruneMissingCars();
            foreach (var car in _cars)
            {
                if (car == null || car.transform == transform)
                {
                    continue;
                }
                _routeTape.Seed(car.transform.position, car.transform.rotation,
                    headPose.Position, headPose.Rotation);
                return;
            }

            _routeTape.Reset(headPose.Position, headPose.Rotation);
        }

        /// <summary>
        /// Rate-limited like PersistState unless forced. It adopts the nearest rail within 0.75 of
        /// the given pose as this car's cursor, claims ownership and stops the car. A pose with no
        /// rail nearby is ignored.
        /// </summary>
        private void SynchronizeRailCursorFromLeader(Vector3 position, Quaternion rotation, bool force)
        {
            if (!force && Time.time < _nextStateWrite)
            {
                return;
            }

            RailSegment nearest;
            float distance;
            bool reverse;
            if (!RailRegistry.TryFindNearest(
                    position,
                    rotation * Vector3.forward,
                    FollowerCursorSnapDistance,
                    out nearest,
                    out distance,
                    out reverse) || nearest == null)
            {
                return;
            }

            ClaimOwnership();
            _segment = nearest;
            _distanceOnSegment = Mathf.Clamp(distance, 0f, nearest.Length);
            _reverseOnSegment = reverse;
            _pendingSegmentId = ZDOID.None;
            _speed = 0f;
            _targetSpeed = 0f;
            PersistState(force);
        }

        /// <summary>
        /// True when there is no valid network view, as for an object that is not networked yet, or
        /// when this peer owns the object.
        /// </summary>
        private bool CanSimulate()
        {
            return _networkView == null || !_networkView.IsValid() || _networkView.IsOwner();
        }

        private void ClaimOwnership()
        {
            if (_networkView != null && _networkView.IsValid() && !_networkView.IsOwner())
            {
                _networkView.ClaimOwnership();
            }

            // A command may arrive from a new owner in the same fixed update
            // as some other client's summon. Resolve the edge before using
            // the target that the command replaces.
            RefreshSummonCursorIfNeeded();
        }

        // The leader was removed. Re-enable the remaining platform, stop it
        // and snap it to the nearest available rail.
        private void ResumeAfterLeaderRemoval()
        {
            // Ownership is claimed first so that EmergencyStop and the snap can act. The component
            // is re-enabled because coupling disabled it.
            ClaimOwnership();
            enabled = true;
            EmergencyStop();
            SnapToNearestTrack(PlacementSnapDistance);
        }

        /// <summary>
        /// Erases both forms of the follower reference and the saved spacing, then asks ZDOMan to
        /// send the ZDO right away. Returns false without changes if ownership cannot be taken.
        /// </summary>
        private bool ClearPersistedFollower()
        {
            ClaimOwnership();
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner())
            {
                return false;
            }

            var zdo = _networkView.GetZDO();
            PersistentZdoReferences.Remove(zdo, FollowerKey);
            zdo.RemoveFloat(FollowerSpacingKey);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            return true;
        }

        private ZDOID GetPersistedFollowerId()
        {
            if (_networkView == null || !_networkView.IsValid())
            {
                return ZDOID.None;
            }
            return PersistentZdoReferences.Get(_networkView.GetZDO(), FollowerKey);
        }

        private ZDOID GetNetworkId()
        {
            if (_networkView == null || !_networkView.IsValid())
            {
                return ZDOID.None;
            }
            return _networkView.GetZDO().m_uid;
        }

        /// <summary>
        /// Interpolation is switched off while the body is teleported and then restored, so the
        /// body pose and the transform agree at once. The cached velocity becomes zero and mounted
        /// pieces are moved with the car.
        /// </summary>
        private void SetPoseImmediate(Vector3 position, Quaternion rotation)
        {
            if (_body != null)
            {
                var interpolation = _body.interpolation;
                _body.interpolation = RigidbodyInterpolation.None;
                _body.position = position;
                _body.rotation = rotation;
                transform.SetPositionAndRotation(position, rotation);
                _body.interpolation = interpolation;
            }
            else
            {
                transform.SetPositionAndRotation(position, rotation);
            }

            ClearMotionVelocity();
            LeaderCar.SynchronizeMountedPiecePoses();
        }

        /// <summary>
        /// The step from the current pose is cached before the move is scheduled, so velocity
        /// queries describe this step. With a body the move happens in the physics step; without
        /// one the transform moves directly.
        /// </summary>
        private void MovePose(Vector3 position, Quaternion rotation)
        {
            if (_body != null)
            {
                CacheMotionVelocity(
                    _body.position,
                    _body.rotation,
                    position,
                    rotation,
                    Time.fixedDeltaTime);
                _body.MovePosition(position);
                _body.MoveRotation(rotation);
            }
            else
            {
                CacheMotionVelocity(
                    transform.position,
                    transform.rotation,
                    position,
                    rotation,
                    Time.fixedDeltaTime);
                transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// A step no longer than float epsilon, or any non-finite pose, produces a zero-velocity
        /// sample instead.
        /// </summary>
        private void CacheMotionVelocity(
            Vector3 previousPosition,
            Quaternion previousRotation,
            Vector3 position,
            Quaternion rotation,
            float deltaTime)
        {
            if (deltaTime <= Mathf.Epsilon ||
                !IsFinite(previousPosition) || !IsFinite(position) ||
                !IsFinite(previousRotation) || !IsFinite(rotation))
            {
                ClearMotionVelocity();
                return;
            }

            _motionPreviousPosition = previousPosition;
            _motionPreviousRotation = previousRotation;
            _motionCurrentPosition = position;
            _motionCurrentRotation = rotation;
            _motionDeltaTime = deltaTime;
            _motionSampleFixedTime = Time.fixedTime;
            _motionVelocityValid = true;
        }

        /// <summary>
        /// Records a zero-velocity sample at the current pose. The sample stays valid, so velocity
        /// queries return zero instead of failing.
        /// </summary>
        private void ClearMotionVelocity()
        {
            var position = _body != null ? _body.position : transform.position;
            var rotation = _body != null ? _body.rotation : transform.rotation;
            _motionPreviousPosition = position;
            _motionPreviousRotation = rotation;
            _motionCurrentPosition = position;
            _motionCurrentRotation = rotation;
            _motionDeltaTime = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
            _motionSampleFixedTime = Time.fixedTime;
            _motionVelocityValid = true;
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static bool IsFinite(Quaternion value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z) &&
                !float.IsNaN(value.w) && !float.IsInfinity(value.w);
        }

        /// <summary>
        /// Writes the cursor, speed, throttle, station name and any resolvable segment and follower
        /// references into the owner's ZDO, at most every 0.25 s unless forced. The timer advances
        /// on non-owners too, although they write nothing.
        /// </summary>
        private void PersistState(bool force)
        {
            if (!force && Time.time < _nextStateWrite)
            {
                return;
            }

            _nextStateWrite = Time.time + 0.25f;
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner())
            {
                return;
            }

            var zdo = _networkView.GetZDO();
            zdo.Set(HasStateKey, true);
            zdo.Set(DistanceKey, _distanceOnSegment);
            zdo.Set(ReverseKey, _reverseOnSegment);
            if (_calledStation != null && IsStationCallActive)
            {
                zdo.Set(StationCallNameKey, _calledStation.StationName);
            }
            zdo.Set(SpeedKey, TrainSpeed.ClampSpeed(_speed, _maximumSpeed));
            zdo.Set(RequestedThrottleKey, RequestedThrottle);

            ZDOID segmentId;
            // A segment without a network id leaves the previously saved segment reference in
            // place.
            if (_segment != null && _segment.TryGetNetworkId(out segmentId))
            {
                PersistentZdoReferences.Set(zdo, SegmentKey, segmentId);
            }

            // The follower reference is only written here, never erased; ClearPersistedFollower
            // erases it.
            if (!_pendingFollowerId.IsNone())
            {
                PersistentZdoReferences.Set(zdo, FollowerKey, _pendingFollowerId);
                if (_pendingFollowerSpacing > 0f)
                {
                    zdo.Set(FollowerSpacingKey, _pendingFollowerSpacing);
                }
            }
        }

        /// <summary>
        /// Handles a pending summon, reloads the saved cursor if needed, then resolves pending
        /// segment and follower ids. An invalid view stops after the summon check.
        /// </summary>
        private void RestoreState()
        {
            RefreshSummonCursorIfNeeded();

            // Mutators still call CanSimulate before Rigidbody pose/speed
            // changes, so resolving an id-only reference cannot cause a
            // passive client to move.
            if (!LoadPersistedStateIfNeeded())
            {
                return;
            }
            ResolvePendingState();
        }

        /// <summary>
        /// Returns false only for an invalid view. With no saved state it returns true but leaves
        /// the flag clear, so a state saved later is loaded on a later call. Loaded references stay
        /// raw ids until ResolvePendingState resolves them.
        /// </summary>
        private bool LoadPersistedStateIfNeeded()
        {
            if (_persistedStateLoaded)
            {
                return true;
            }
            if (_networkView == null || !_networkView.IsValid())
            {
                return false;
            }

            var zdo = _networkView.GetZDO();
            if (!zdo.GetBool(HasStateKey, false))
            {
                return true;
            }

            _persistedStateLoaded = true;
            _pendingSegmentId = PersistentZdoReferences.Get(zdo, SegmentKey);
            _pendingFollowerId = PersistentZdoReferences.Get(zdo, FollowerKey);
            _pendingFollowerSpacing = zdo.GetFloat(FollowerSpacingKey, 0f);
            _distanceOnSegment = zdo.GetFloat(DistanceKey, 0f);
            _reverseOnSegment = zdo.GetBool(ReverseKey, false);
            // A restored train starts stopped.
            _speed = 0f;
            _targetSpeed = 0f;
            return true;
        }

        /// <summary>
        /// Owner only. Pending ids are refreshed from the ZDO whenever no runtime segment or
        /// follower exists; then the segment is resolved and a loaded follower reattached. Since
        /// this runs every FixedUpdate, reattachment is retried until the follower loads.
        /// </summary>
        private void ResolvePendingState()
        {
            if (!CanSimulate())
            {
                return;
            }

            PruneMissingCars();

            if (_networkView != null && _networkView.IsValid())
            {
                var zdo = _networkView.GetZDO();

                if (_segment == null)
                {
                    _pendingSegmentId = PersistentZdoReferences.Get(zdo, SegmentKey);
                }

                if (_cars.Count == 0)
                {
                    _pendingFollowerId = PersistentZdoReferences.Get(zdo, FollowerKey);
                }
            }

            ResolvePendingRailCursor();

            if (_cars.Count == 0 && !_pendingFollowerId.IsNone() && ZNetScene.instance != null)
            {
                var followerObject = ZNetScene.instance.FindInstance(_pendingFollowerId);
                var follower = followerObject != null ? followerObject.GetComponent<TrainConsist>() : null;
                if (follower != null && follower != this)
                {
                    TryRestoreFollower(follower);
                }
            }
        }

        /// <summary>
        /// Only a train without a segment adopts the pending one. The pose is set immediately and
        /// the tape reset, since no earlier poses exist.
        /// </summary>
        private void ResolvePendingRailCursor()
        {
            if (!CanSimulate())
            {
                return;
            }

            RailSegment restored;
            if (_segment == null && !_pendingSegmentId.IsNone() &&
                RailRegistry.TryGetByNetworkId(_pendingSegmentId, out restored) && restored != null)
            {
                _segment = restored;
                _distanceOnSegment = Mathf.Clamp(_distanceOnSegment, 0f, restored.Length);
                var pose = restored.Evaluate(_distanceOnSegment, _reverseOnSegment);
                SetPoseImmediate(pose.Position, pose.Rotation);
                _routeTape.Reset(pose.Position, pose.Rotation);
                _pendingSegmentId = ZDOID.None;
            }
        }

        /// <summary>
        /// Restores a coupling from saved state without the coupling checks. It needs only a
        /// follower that can be owned here, with a resolvable cursor, and a spacing within range.
        /// Any failure returns false and keeps the saved reference for a later try.
        /// </summary>
        private bool TryRestoreFollower(TrainConsist follower)
        {
            follower.ClaimOwnership();
            if (!follower.CanSimulate())
            {
                return false;
            }

            if (!follower.LoadPersistedStateIfNeeded())
            {
                return false;
            }
            follower.ResolvePendingRailCursor();

            // Never move through an unresolved cursor, and never discard the
            // persisted destination.
            if (follower._segment == null)
            {
                return false;
            }

            var followerCar = follower.LeaderCar;
            var restoredSpacing = _pendingFollowerSpacing;
            if (restoredSpacing <= 0f)
            {
                // With no saved spacing, the current centre distance is used: cars 4.5 apart are
                // restored at 4.5.
                restoredSpacing = Vector3.Distance(transform.position, follower.transform.position);

                // Fall back to the coupler extents when the cars' centres
                // coincide.
                float _;
                float leaderFront;
                float followerRear;
                if (restoredSpacing <= MovementEpsilon &&
                    LeaderCar.TryGetCouplerExtents(out _, out leaderFront) &&
                    followerCar.TryGetCouplerExtents(out followerRear, out _))
                {
                    restoredSpacing = leaderFront + followerRear;
                }
            }
            // Spacings of 0.01 or less, or above 12, are refused, and the follower stays pending.
            if (restoredSpacing <= MovementEpsilon ||
                restoredSpacing > MaximumCouplingDistance)
            {
                return false;
            }

            followerCar.ConfigureFollowerDistance(restoredSpacing);
            _cars.Add(followerCar);
            _pendingFollowerSpacing = restoredSpacing;
            _routeTape.Seed(follower.transform.position, follower.transform.rotation,
                transform.position, transform.rotation);

            // Settle at the current rail cursor.
            follower.EmergencyStop();
            follower.enabled = false;
            PersistState(true);
            return true;
        }

        /// <summary>
        /// Counts runtime, pending and saved followers, so a coupling that is still loading also
        /// blocks repositioning.
        /// </summary>
        private bool HasCoupledFollowerReference()
        {
            PruneMissingCars();
            return _cars.Count > 0 || !_pendingFollowerId.IsNone() ||
                !GetPersistedFollowerId().IsNone();
        }

        private void PruneMissingCars()
        {
            _cars.RemoveAll(car => car == null);
        }

        // A summon changes the persisted cursor and bumps the epoch. Reload
        // the cursor before the next command or fixed update uses it.
        private void RefreshSummonCursorIfNeeded()
        {
            // Only the owner reacts; a non-owner keeps its old epoch until it owns the train.
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner())
            {
                return;
            }
            var epoch = _networkView.GetZDO().GetLong(SummonEpochKey, 0L);
            if (epoch == _observedSummonEpoch)
            {
                return;
            }

            // The cursor, the pending segment and the speeds are dropped and the saved cursor
            // reloaded, so the next step starts stopped at the summoned location.
            _observedSummonEpoch = epoch;
            _segment = null;
            _persistedStateLoaded = false;
            _pendingSegmentId = ZDOID.None;
            _speed = 0f;
            _targetSpeed = 0f;
            ClearMotionVelocity();
            LoadPersistedStateIfNeeded();
            ResolvePendingRailCursor();
        }

        // A loaded train may be summoned only while it is stopped, idle and
        // at its saved pose.
        internal bool CanSummonLoaded(ZDO zdo)
        {
            // Requires an active, kinematic, collision-enabled body and no snap or call in
            // progress. Both speeds must be finite and near zero, and both the body and the
            // transform must match the saved pose.
            return gameObject.activeInHierarchy && _body != null && _body.isKinematic &&
                _body.detectCollisions && !_placementSnapPending && !IsStationCallActive &&
                TrainSpeed.IsFinite(_speed) && TrainSpeed.IsFinite(_targetSpeed) &&
                Mathf.Abs(_speed) <= MovementEpsilon &&
                Mathf.Abs(_targetSpeed) <= MovementEpsilon &&
                OwnerlessPoseMatchesSaved(_body.position, _body.rotation, zdo) &&
                OwnerlessPoseMatchesSaved(transform.position, transform.rotation, zdo);
        }

        // Copy exactly the saved rail cursor and pose of a summoned train.
        internal void ApplySummonedSavedState()
        {
            // Both failures throw before any field is changed. The segment is looked up by its raw
            // saved id only.
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                throw new InvalidOperationException("Summoned train lost its view.");
            }
            var zdo = view.GetZDO();
            RailSegment segment;
            if (!RailRegistry.TryGetByNetworkId(zdo.GetZDOID(SegmentKey), out segment) || segment == null)
            {
                throw new InvalidOperationException("Summoned train's loaded rail is unavailable.");
            }
            _segment = segment;
            _distanceOnSegment = zdo.GetFloat(DistanceKey, 0f);
            _reverseOnSegment = zdo.GetBool(ReverseKey, false);
            _speed = 0f;
            _targetSpeed = 0f;
            _pendingSegmentId = ZDOID.None;
            _persistedStateLoaded = true;
            // Storing the current epoch keeps RefreshSummonCursorIfNeeded from reloading the
            // cursor just applied. Clearing the native ticks stops a target recorded earlier in
            // this step from overriding the new pose.
            _observedSummonEpoch = zdo.GetLong(SummonEpochKey, 0L);
            _nativePositionTick = float.NaN;
            _nativeRotationTick = float.NaN;
            SetPoseImmediate(zdo.GetPosition(), zdo.GetRotation());
            _routeTape.Reset(zdo.GetPosition(), zdo.GetRotation());
        }

        // Collider footprint of this train and its mounted pieces, used by
        // junction safety checks.
        internal bool TryGetSwitchFootprint(out Bounds bounds, out float approach, out string reason)
            => TryGetSwitchFootprintCore(false, out bounds, out approach, out reason);

        /// <summary>
        /// For a loaded train that nobody owns, it requires a frozen, kinematic, collision-ready
        /// body, no call, a saved stopped state and a pose matching the saved one. The footprint is
        /// then computed with nested rigidbodies rejected.
        /// </summary>
        internal bool TryGetOwnerlessSwitchFootprint(out Bounds bounds, out string reason)
        {
            bounds = default(Bounds);
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != 0L ||
                _body == null || GetComponent<Rigidbody>() != _body || !_body.isKinematic ||
                !_body.detectCollisions || _placementSnapPending || _stationCallRoute != null)
            {
                reason = "A loaded ownerless train is not a frozen, collision-ready car.";
                return false;
            }
            var zdo = view.GetZDO();
            if (!zdo.GetBool(HasStateKey, false) || HasSwitchReference(zdo, StationCallKey) ||
                !RailSwitchReceiptPolicy.OwnerlessStopped(
                    zdo.GetFloat(SpeedKey, float.NaN), zdo.GetFloat(RequestedThrottleKey, float.NaN),
                    _speed, _targetSpeed) ||
                !OwnerlessPoseMatchesSaved(_body.position, _body.rotation, zdo) ||
                !OwnerlessPoseMatchesSaved(transform.position, transform.rotation, zdo))
            {
                reason = "A loaded ownerless train's stopped state or actual/saved pose is uncertain.";
                return false;
            }
            float ignored;
            return TryGetSwitchFootprintCore(true, out bounds, out ignored, out reason);
        }

        /// <summary>
        /// Requires finite live and saved values; RailSwitchReceiptPolicy then judges the squared
        /// distance and the angle between the two poses.
        /// </summary>
        internal static bool OwnerlessPoseMatchesSaved(Vector3 position, Quaternion rotation, ZDO zdo)
            => EmptyTrainWorldSnapshot.Finite(position) && EmptyTrainWorldSnapshot.Finite(rotation) &&
                EmptyTrainWorldSnapshot.Finite(zdo.GetPosition()) && EmptyTrainWorldSnapshot.Finite(zdo.GetRotation()) &&
                RailSwitchReceiptPolicy.OwnerlessPoseMatches(
                    (position - zdo.GetPosition()).sqrMagnitude,
                    Quaternion.Angle(rotation, zdo.GetRotation()));

        /// <summary>
        /// Checks ownership (no owner, or owned here, depending on the mode), a finite pose,
        /// acceleration of at least 0.1 and a maximum speed in (0, 6]. It then checks speed,
        /// mounting, parenting and unit scale, and finally gathers bounds for the car and every
        /// saved mounted piece.
        /// </summary>
        private bool TryGetSwitchFootprintCore(
            bool ownerless, out Bounds bounds, out float approach, out string reason)
        {
            bounds = default(Bounds);
            approach = 0f;
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || (ownerless ? view.GetZDO().GetOwner() != 0L : !view.IsOwner()) ||
                !gameObject.activeInHierarchy || _body == null ||
                !EmptyTrainWorldSnapshot.Finite(_body.position) || !EmptyTrainWorldSnapshot.Finite(_body.rotation) ||
                !TrainSpeed.IsFinite(_speed) || !TrainSpeed.IsFinite(_targetSpeed) || !TrainSpeed.IsFinite(_acceleration) || _acceleration < PlacementSnapRetryInterval || !TrainSpeed.IsFinite(_maximumSpeed) || _maximumSpeed <= 0f || _maximumSpeed > 6f)
            {
                reason = "A train's current owner, physics pose or speed contract is not ready.";
                return false;
            }
            var zdo = view.GetZDO();
            // The larger of actual and target speed sets the approach margin: a speed of 2 with a
            // target of 4 uses 4.
            var absoluteSpeed = Mathf.Max(Mathf.Abs(_speed), Mathf.Abs(_targetSpeed));
            if (absoluteSpeed > 12.001f || zdo.GetBool(MountedKey, false) ||
                HasSwitchReference(zdo, ParentCarKey) ||
                !EmptyTrainWorldSnapshot.UnitSavedScale(zdo) ||
                !RailSwitchSafetyMath.HasUnitHierarchyScale(transform))
            {
                reason = "A train has unsupported speed or scale; its junction clearance is unknown.";
                return false;
            }
            approach = RailSwitchSafetyMath.ApproachMargin(absoluteSpeed, _acceleration);
            bool any;
            // A car with no enabled owned collider, so that found is false, fails here.
            if (!TryObjectBounds(gameObject, out bounds, out any, ownerless) || !any)
            {
                reason = "A train's actual collider footprint is unavailable.";
                return false;
            }
            // Pad the footprint by the distance travelled in about one
            // physics step at the current speed.
            bounds.Expand(Mathf.Max(PlacementSnapRetryInterval,
                absoluteSpeed * Mathf.Max(Time.fixedDeltaTime, 0.02f)) * 2f);
            // Every mounted piece must be loaded, linked to this car and have
            // valid collider bounds.
            for (var i = 0; i < TrainCar.MaximumMountedPieces; i++)
            {
                ZDO child;
                bool empty;
                // A slot that cannot be resolved fails the whole footprint; an empty slot is
                // skipped.
                if (!TryResolveSwitchReference(zdo, MountedChildKeyPrefix + i, out child, out empty))
                {
                    reason = "A carriage's saved mounted-piece list is not fully loaded.";
                    return false;
                }
                if (empty)
                {
                    continue;
                }
                var obj = ZNetScene.instance.FindInstance(child.m_uid);
                var link = obj != null ? obj.GetComponent<MountedPieceLink>() : null;
                var childView = obj != null ? obj.GetComponent<ZNetView>() : null;
                ZDO parent;
                bool parentEmpty;
                // The piece must be loaded and linked to this car, its view must hold the same
                // ZDO, and its saved parent must resolve back to this car.
                if (obj == null || link == null || link.Car != LeaderCar ||
                    childView == null || !childView.IsValid() || childView.GetZDO() != child ||
                    !child.GetBool(MountedKey, false) ||
                    !TryResolveSwitchReference(child, ParentCarKey, out parent, out parentEmpty) ||
                    parentEmpty || parent == null || parent.m_uid != zdo.m_uid)
                {
                    reason = "A mounted train part is missing or has an uncertain parent.";
                    return false;
                }
                Bounds childBounds;
                bool childFound;
                if (!TryObjectBounds(obj, out childBounds, out childFound, ownerless))
                {
                    reason = "A mounted train part has invalid or unavailable solid collider bounds.";
                    return false;
                }
                // A piece with no owned colliders adds nothing to the bounds.
                if (childFound)
                {
                    bounds.Encapsulate(childBounds);
                }
            }
            // A squared size above 1,000,000 means a bounding-box diagonal longer than 1000.
            if (!EmptyTrainWorldSnapshot.Finite(bounds.center) || !EmptyTrainWorldSnapshot.Finite(bounds.size) ||
                bounds.size.sqrMagnitude > 1000000f)
            {
                reason = "The train's complete mounted footprint exceeds the safety budget.";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Refuses unless this peer owns the train and neither an active nor a saved call reserves
        /// the junction's rails. The train's padded footprint must not touch the junction, and each
        /// follower's bounds are tested against it with this train's approach margin.
        /// </summary>
        internal bool CanChangeSwitch(Vector3 junction, RailSegment stem, RailSegment routeA,
            RailSegment routeB, out string reason)
        {
            if (!HasLocalNetworkAuthority)
            {
                reason = "A nearby train is controlled by another player; wait until it is clear.";
                return false;
            }
            if (_stationCallRoute != null)
            {
                foreach (var seg in _stationCallRoute.Segments)
                {
                    if (seg == stem || seg == routeA || seg == routeB)
                    {
                        reason = "A called train has reserved this junction. Cancel or finish its call first.";
                        return false;
                    }
                }
            }
            else if (_networkView != null && _networkView.IsValid() &&
                HasSwitchReference(_networkView.GetZDO(), StationCallKey))
            {
                reason = "A train's saved station call is not fully restored yet.";
                return false;
            }
            Bounds bounds;
            float approach;
            if (!TryGetSwitchFootprint(out bounds, out approach, out reason))
            {
                return false;
            }
            if (RailSwitchSafetyMath.Touches(junction, bounds, approach))
            {
                reason = "Junction busy: a train or carriage is on or approaching it.";
                return false;
            }
            if (!CheckFollowerClosure(out reason))
            {
                return false;
            }
            foreach (var car in _cars)
            {
                TrainConsist follower = car != null ? car.GetComponent<TrainConsist>() : null;
                Bounds followerBounds;
                float followerApproach;
                if (follower == null || !follower.TryGetSwitchFootprint(out followerBounds, out followerApproach, out reason))
                {
                    reason = "A coupled carriage is not ready for a safe switch change. " + reason;
                    return false;
                }
                if (RailSwitchSafetyMath.Touches(junction, followerBounds, approach))
                {
                    reason = "Junction busy: a coupled carriage has not cleared it.";
                    return false;
                }
            }
            reason = string.Empty;
            return true;
        }

        // A called train whose route uses one of the junction rails cannot
        // attest its footprint.
        internal bool CanAttestSwitchFootprint(
            HashSet<ZDOID> junctionRails, out Bounds bounds, out string reason)
        {
            // Requires this train's footprint and a consistent follower reference before the route
            // is checked.
            float approach;
            if (!TryGetSwitchFootprint(out bounds, out approach, out reason) || !CheckFollowerClosure(out reason))
            {
                return false;
            }
            var view = GetComponent<ZNetView>();
            if (_stationCallRoute != null)
            {
                foreach (var segment in _stationCallRoute.Segments)
                {
                    var segmentView = segment != null
                        ? segment.GetComponent<ZNetView>() : null;
                    // A route segment that is missing or not networked is treated like a reserved
                    // junction rail.
                    if (segmentView == null || !segmentView.IsValid() ||
                        junctionRails.Contains(segmentView.GetZDO().m_uid))
                    {
                        reason = "A remotely owned called train reserves this junction, or its route is uncertain.";
                        return false;
                    }
                }
            }
            else if (view != null && view.IsValid() && HasSwitchReference(view.GetZDO(), StationCallKey))
            {
                reason = "A remotely owned train has an unrestored station call.";
                return false;
            }
            return true;
        }

        // The saved follower reference must match the loaded, locally owned
        // coupled car, or be empty with no pending coupling.
        private bool CheckFollowerClosure(out string reason)
        {
            var view = GetComponent<ZNetView>();
            ZDO zdo;
            bool empty;
            if (view == null || !view.IsValid() || !TryResolveSwitchReference(
                    view.GetZDO(), FollowerKey, out zdo, out empty))
            {
                reason = "A coupled-car reference is unresolved.";
                return false;
            }
            if (empty)
            {
                // A saved reference that is cleared while a runtime or pending follower exists
                // means a coupling change has not been saved yet.
                if (_cars.Count != 0 || !_pendingFollowerId.IsNone())
                {
                    reason = "A coupling change has not finished synchronizing.";
                    return false;
                }
            }
            else
            {
                // A saved reference requires exactly one loaded runtime car, owned here, whose ZDO
                // is the referenced one.
                if (_cars.Count != 1 || _cars[0] == null)
                {
                    reason = "A coupled carriage is still loading.";
                    return false;
                }
                var followerView = _cars[0].GetComponent<ZNetView>();
                if (followerView == null || !followerView.IsValid() || !followerView.IsOwner() ||
                    followerView.GetZDO() != zdo)
                {
                    reason = "The coupled carriage's identity or ownership is uncertain.";
                    return false;
                }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// True when either the raw id or its persisted-identity companion is present.
        /// </summary>
        internal static bool HasSwitchReference(ZDO zdo, string key)
        {
            return !zdo.GetZDOID(key).IsNone() ||
                zdo.GetString(key + PersistentIdSuffix, string.Empty).Length != 0;
        }

        // Empty=true: intentionally clear id. A stored identity with no id is
        // uncertain and therefore cannot authorize a carriage-switch removal.
        internal static bool TryResolveSwitchReference(ZDO zdo, string key, out ZDO result, out bool empty)
        {
            // Both keys empty gives true with empty set. A companion without an id, a missing
            // ZDOMan or a companion over 128 characters gives false. Otherwise the ZDO must be
            // loaded and, when a companion exists, must carry the same persisted identity.
            var zdoId = zdo.GetZDOID(key);
            var persistedId = zdo.GetString(key + PersistentIdSuffix, string.Empty);
            empty = zdoId.IsNone() && persistedId.Length == 0;
            result = null;
            if (empty)
            {
                return true;
            }
            if (zdoId.IsNone() || ZDOMan.instance == null || persistedId.Length > 128)
            {
                return false;
            }
            result = ZDOMan.instance.GetZDO(zdoId);
            return result != null && (persistedId.Length == 0 ||
                result.GetString(PersistentIdKey, string.Empty) == persistedId);
        }

        // Conservative movement footprint of the solid colliders owned by
        // this object. A nested rigidbody (when rejected) or non-finite
        // collider bounds fail closed.
        private static bool TryObjectBounds(GameObject obj, out Bounds bounds, out bool found,
            bool rejectNestedBodies = false)
        {
            // Gathers world bounds of the solid colliders whose nearest parent network view is
            // this object.
            bounds = default(Bounds);
            found = false;
            var hasOwnedCollider = false;
            var trainBody = rejectNestedBodies ? obj.GetComponent<Rigidbody>() : null;
            // Inactive children are included, so disabled colliders still count as owned.
            foreach (var c in obj.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders under a nested networked object are skipped; those count
                // toward that object's own footprint.
                if (c == null
                    || c.isTrigger
                    || c.GetComponentInParent<ZNetView>()?.gameObject != obj)
                {
                    continue;
                }

                hasOwnedCollider = true;
                // Owned but disabled colliders count as owned without adding any bounds.
                if (!c.enabled || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (rejectNestedBodies &&
                    c.attachedRigidbody != null && c.attachedRigidbody != trainBody)
                {
                    return false;
                }

                var childBounds = c.bounds;
                if (!EmptyTrainWorldSnapshot.Finite(childBounds.center) ||
                    !EmptyTrainWorldSnapshot.Finite(childBounds.size))
                {
                    return false;
                }

                if (!found)
                {
                    bounds = childBounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(childBounds);
                }
            }
            // Returns true with found false when the object owns no solid collider. An object
            // whose owned colliders are all disabled or inactive returns false.
            return found || !hasOwnedCollider;
        }

        private void EnsureControlRpcRegistered()
        {
            if (ReferenceEquals(_networkView, null))
            {
                _networkView = GetComponent<ZNetView>();
            }
            if (_controlRpcRegistered || _networkView == null || !_networkView.IsValid())
            {
                return;
            }
            _networkView.Register<ZDOID, int, float>(ControlRequestRpc, OnControlRequest);
            _networkView.Register<string>(ControlReplyRpc, OnControlReply);
            _controlRpcRegistered = true;
        }

        /// <summary>
        /// Validates the local player, both views, the distance and ward access. When this peer
        /// owns the train it acts directly; otherwise it sends the request to the owner and returns
        /// true with a waiting message.
        /// </summary>
        internal bool RequestControl(Player caller, TrainControlStand stand,
            TrainControlStand.ControlInputAction action, float selectedThrottle, out string message)
        {
            EnsureControlRpcRegistered();
            var callerView = caller != null ? caller.GetComponent<ZNetView>() : null;
            var standView = stand != null ? stand.GetComponent<ZNetView>() : null;
            if (caller == null || caller != Player.m_localPlayer || callerView == null ||
                !callerView.IsValid() || !callerView.IsOwner() || _networkView == null ||
                !_networkView.IsValid() || standView == null || !standView.IsValid() ||
                !CanUseControl(caller, stand))
            {
                message = "Stand near the train controls and check ward permissions.";
                return false;
            }
            if (_networkView.IsOwner())
            {
                return TryAcceptControl(callerView.GetZDO().GetOwner(), standView.GetZDO().m_uid,
                    (int)action, selectedThrottle, out message);
            }
            _networkView.InvokeRPC(ControlRequestRpc, standView.GetZDO().m_uid, (int)action, selectedThrottle);
            message = "Train control requested...";
            return true;
        }

        private void OnControlRequest(long sender, ZDOID standId, int action, float selectedThrottle)
        {
            if (!HasLocalNetworkAuthority)
            {
                // Only the current train owner handles control requests.
                return;
            }
            string message;
            TryAcceptControl(sender, standId, action, selectedThrottle, out message);
            // The reply always goes back to the requester, carrying the result or refusal message.
            _networkView.InvokeRPC(sender, ControlReplyRpc, message);
        }

        private void OnControlReply(long sender, string message)
        {
            // Replies are shown only when they come from the current train owner and are at most
            // 256 characters long.
            if (_networkView == null || !_networkView.IsValid() || sender != _networkView.GetZDO().GetOwner() ||
                message == null || message.Length > 256)
            {
                return;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        }

        private bool TryAcceptControl(long sender, ZDOID standId, int actionValue,
            float selectedThrottle, out string message)
        {
            message = "Train control is not available.";
            if (!HasLocalNetworkAuthority || !isActiveAndEnabled || ZNetScene.instance == null)
            {
                return false;
            }
            // Action values must be 0 to 4, and the throttle must be finite and between 0.25 and
            // TrainSpeed.MaximumThrottle.
            if (actionValue < 0 || actionValue > 4 || !TrainSpeed.IsFinite(selectedThrottle) ||
                selectedThrottle < 0.25f || selectedThrottle > TrainSpeed.MaximumThrottle)
            {
                return false;
            }
            var standObject = ZNetScene.instance.FindInstance(standId);
            var stand = standObject != null ? standObject.GetComponent<TrainControlStand>() : null;
            var caller = StationCallAccess.FindCaller(sender);
            if (stand == null || caller == null || !CanUseControl(caller, stand))
            {
                message = "Stand near the train controls and check ward permissions.";
                return false;
            }
            // The stand must resolve to this consist, and this consist must be the registry's
            // display leader, so a stand on a follower cannot drive the train.
            if (stand.ResolveConsist() != this || TrainRegistry.FindDisplayLeader(this) != this)
            {
                message = "Operate controls mounted on this train's lead vehicle.";
                return false;
            }
            var action = (TrainControlStand.ControlInputAction)actionValue;
            if (action == TrainControlStand.ControlInputAction.Couple)
            {
                var other = TrainRegistry.FindNearest(transform.position, this);
                if (other != null && !StationCallAccess.HasWardAccess(caller, other.transform.position))
                {
                    message = "You do not have ward access to the other carriage.";
                    return false;
                }
            }
            // Stop is never rate-limited; other actions are refused within 0.1 unscaled seconds of
            // the previous accepted request.
            if (action != TrainControlStand.ControlInputAction.Stop &&
                Time.unscaledTime < _nextControlRequestTime)
            {
                message = "Please wait a moment before changing train controls again.";
                return false;
            }
            // The window starts before the action runs, so a failed action also starts it.
            _nextControlRequestTime = Time.unscaledTime + PlacementSnapRetryInterval;
            // The cursor is refreshed before the stand acts on it.
            RestoreState();
            return stand.ExecuteOwnerAction(action, selectedThrottle, out message);
        }

        /// <summary>
        /// The caller must be alive, within 6 of the stand (a squared distance of 36), and have
        /// ward access at both the stand and the train.
        /// </summary>
        private bool CanUseControl(Player caller, TrainControlStand stand)
        {
            return !caller.IsDead() &&
                (caller.transform.position - stand.transform.position).sqrMagnitude <= 6f * 6f &&
                StationCallAccess.HasWardAccess(caller, stand.transform.position) &&
                StationCallAccess.HasWardAccess(caller, transform.position);
        }

        // One native FixedUpdate is both the Rigidbody sweep's direct MonoBehaviour
        // input and the ZNetView.SyncPosition candidate. Keep that producer-generated
        // pose scoped by native fixedTime; transform-only follower maintenance after
        // FixedUpdate must not replace it with a locally rewritten pose.
        internal void BeginNativeObserverStep()
        {
            // Clearing both ticks at the start of a native step means only values recorded during
            // that step are used.
            _nativePositionTick = float.NaN;
            _nativeRotationTick = float.NaN;
        }

        // ZNetView.FixedUpdate calls RB.MovePosition/MoveRotation before its send check.
        // Capture only those exact values; never reconstruct the target from the
        // current transform.
        internal void RecordNativeObserverPosition(Rigidbody body, Vector3 position)
        {
            // Only non-owner replicas record, only inside a fixed step, only for this train's own
            // body and only finite values.
            if (!CanRecordNativeObserver(body) || !IsFinite(position))
            {
                return;
            }
            _nativeScheduledPosition = position;
            _nativePositionTick = Time.fixedTime;
        }

        internal void RecordNativeObserverRotation(Rigidbody body, Quaternion rotation)
        {
            if (!CanRecordNativeObserver(body) || !IsFinite(rotation))
            {
                return;
            }
            _nativeScheduledRotation = rotation;
            _nativeRotationTick = Time.fixedTime;
        }

        private bool CanRecordNativeObserver(Rigidbody body)
        {
            return Time.inFixedTimeStep && _body == body && _networkView != null &&
                _networkView.IsValid() && !_networkView.IsOwner();
        }

        private bool TryGetNativeObserverTarget(ref Vector3 position, ref Quaternion rotation)
        {
            if (!Time.inFixedTimeStep || _networkView == null || !_networkView.IsValid() || _networkView.IsOwner())
            {
                return false;
            }
            // Position and rotation are matched separately, so only one of them may be overridden.
            var positionTick = _nativePositionTick == Time.fixedTime;
            var rotationTick = _nativeRotationTick == Time.fixedTime;
            if (positionTick) position = _nativeScheduledPosition;
            if (rotationTick) rotation = _nativeScheduledRotation;
            return positionTick || rotationTick;
        }

        /// <summary>
        /// Last scheduled target values; each is valid only in the step named by its matching tick.
        /// </summary>
        private Vector3 _nativeScheduledPosition;
        private Quaternion _nativeScheduledRotation;

        /// <summary>
        /// Outcome of TryAdvance. Moved covers the whole distance and StationStop halts at a stop
        /// crossing. EndOfTrack covers a missing continuation, a route divergence, a missing
        /// segment or a non-finite distance.
        /// </summary>
        private enum AdvanceResult
        {
            Moved,
            StationStop,
            EndOfTrack
        }
    }
}
