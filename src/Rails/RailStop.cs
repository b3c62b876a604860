/*
 * Runs a station sign that players use to call a stopped train to it, to rename the station, or to
 * pass a Ctrl request to the empty-train summon service, and it tells rails where on a segment a
 * train should stop. A call goes from Interact to TryCallTrain. The station's owner runs
 * TryDispatch directly; any other peer sends CallRpc, and the owner's OnCallRequest runs
 * TryDispatch and answers through ReplyRpc. TryDispatch reserves the chosen train in the station
 * ZDO with a short expiry. The result comes back through CompleteDispatch and OnDispatchReply, or
 * Update settles it after the wait window. EnsureRpcRegistered must succeed before any of these
 * RPCs can be received.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using ValheimRailway.Trains;

namespace ValheimRailway.Rails
{
    [UsedImplicitly]
    public sealed class RailStop : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Tolerance in TryGetCrossing: a move that starts exactly on the stop point does not count
        /// as crossing it again, while a move that ends on it does.
        /// </summary>
        private const float CrossingEpsilon = 0.0001f;
        /// <summary>
        /// Local X position that MoveVisualMarkerOutsidePlatform writes onto each named marker
        /// child; Y and Z keep their values.
        /// </summary>
        private const float StopMarkerLateralOffset = 3.65f;
        /// <summary>
        /// Each RPC name must match on the sending and receiving peers, because EnsureRpcRegistered
        /// binds its handler under the same string.
        /// </summary>
        private const string CallRpc = "VR_CallStation_v1";
        private const string ReplyRpc = "VR_CallStationReply_v1";
        private const string DispatchReplyRpc = "VR_CallDispatchReply_v1";
        private const string RenameRpc = "VR_RenameStation_v1";
        /// <summary>
        /// Public so other code can read names straight from a station ZDO; OnRenameRequest is the
        /// only place here that writes it.
        /// </summary>
        public const string StationNameKey = "VR_StationName";
        /// <summary>
        /// TryDispatch stops after this many loaded trains have been looked at, and trains that
        /// were skipped still count.
        /// </summary>
        private const int MaximumCandidates = 32;
        /// <summary>
        /// Owner-side record of the dispatch in flight; None means nothing is pending. It goes with
        /// _pendingCaller and _pendingUntil, and ClearPendingDispatch resets all three together.
        /// </summary>
        private ZDOID _pendingTrainId = ZDOID.None;
        /// <summary>
        /// These keys live on the station ZDO rather than in fields, so whichever peer owns the
        /// station later still sees the reservation, its caller and its expiry.
        /// </summary>
        private const string DispatchTrainKey = "VR_StationDispatchTrain";
        private const string DispatchCallerKey = "VR_StationDispatchCaller";
        private const string DispatchExpiryKey = "VR_StationDispatchExpires";
        private ZNetView _networkView;
        private bool _rpcRegistered;
        /// <summary>
        /// _nextCallTime throttles dispatch attempts on the owner to one per 2 s; _nextRenameTime
        /// limits renames to one per 1 s.
        /// </summary>
        private float _nextCallTime;
        private float _nextRenameTime;
        private long _pendingCaller;
        private float _pendingUntil;
        /// <summary>
        /// Set only on a non-owner client that is waiting for ReplyRpc. 0 means it is not waiting;
        /// otherwise the value is the Time.time at which Update gives up.
        /// </summary>
        private float _localRequestDeadline;

        [SerializeField] private Transform _stopPoint;
        /// <summary>
        /// Used by GetStopDistance only when no stop_point transform is found: 0.5 on a 20 m
        /// segment puts the stop at 10 m.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _fallbackNormalizedDistance = 0.5f;

        /// <summary>
        /// Falls back to the station root when the board child is missing.
        /// </summary>
        public Vector3 CallButtonPosition => transform.Find("visual_station_stop_board")?.position ?? transform.position;

        public string StationName
        {
            // Fetches the view lazily because this getter can run before Start. When the view is
            // not valid it passes null, so GetStationName sees no ZDO.
            get
            {
                if (_networkView == null) _networkView = GetComponent<ZNetView>();
                return GetStationName(_networkView != null && _networkView.IsValid() ? _networkView.GetZDO() : null);
            }
        }

        public static string GetStationName(ZDO station)
        {
            // "Station" is the default when the key was never set; the result always goes through
            // StationNameText.Clean.
            return StationNameText.Clean(station?.GetString(StationNameKey, "Station"));
        }

        public string GetHoverName()
        {
            return StationName;
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // The Ctrl + E line is added under the same ReleaseEnabled check that gates the Ctrl
            // branch in Interact, so the hint and the action agree.
            const string Hold = "[<color=yellow><b>Ctrl + E</b></color>]";
            return StationName
                + "\n[<color=yellow><b>E</b></color>] Call a stopped train here"
                + "\n[<color=yellow><b>Shift + E</b></color>] Name station"
                + "\nE: connected, loaded rails (up to 4,096 m; bounded search)."
                + (EmptyTrainSummonService.ReleaseEnabled ? "\n" + Hold + " Summon an EMPTY stopped train\nHost must have arrival area loaded; everyone must stand clear." : string.Empty);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold interactions and non-player users are ignored. The order matters: alt (Shift)
            // renames first, then Ctrl summons, then a plain E calls a train.
            if (hold || !(user is Player player)) return false;
            if (alt)
            {
                // Only the local player can open the rename prompt; the entered text comes back
                // through SetText.
                if (player != Player.m_localPlayer || !StationCallAccess.CanUseStation(player, this) || TextInput.instance == null) return false;
                TextInput.instance.RequestText(this, "Station name", StationNameText.MaximumLength);
                return true;
            }
            // Ctrl is read from ZInput at the moment of interaction, and either Ctrl key counts.
            if (EmptyTrainSummonService.ReleaseEnabled && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)))
            {
                bool started = TrySummonEmptyTrain(player, out string summonMessage);
                user.Message(MessageHud.MessageType.Center, summonMessage);
                return started;
            }
            bool success = TryCallTrain(player, out string message);
            user.Message(MessageHud.MessageType.Center, message);
            return success;
        }

        public string GetText()
        {
            return StationName;
        }

        public bool TrySummonEmptyTrain(Player caller, out string message)
        {
            return EmptyTrainSummonService.TryRequest(this, caller, out message);
        }

        /// <summary>
        /// TextInput callback for the rename prompt. The local player's own view must be valid and
        /// owned so its ZDO owner id can identify the requester. The owner applies the name
        /// directly; anyone else sends RenameRpc to the owner.
        /// </summary>
        public void SetText(string text)
        {
            EnsureRpcRegistered();
            Player player = Player.m_localPlayer;
            ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
            if (!StationCallAccess.CanUseStation(player, this) || _networkView == null || !_networkView.IsValid() || playerView == null || !playerView.IsValid() || !playerView.IsOwner()) return;
            string cleaned = StationNameText.Clean(text);
            // Passes the player ZDO's owner id as the sender, the same kind of peer id that
            // OnRenameRequest receives when it is called through the RPC.
            if (_networkView.IsOwner()) OnRenameRequest(playerView.GetZDO().GetOwner(), cleaned);
            else _networkView.InvokeRPC(RenameRpc, cleaned);
        }

        private void OnRenameRequest(long sender, string requestedName)
        {
            // Runs only on the station owner and repeats every check, because the name may come
            // from another peer. It rejects null or names over 128 characters, calls within 1 s of
            // the last rename, and senders whose player fails CanUseStation.
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner() || requestedName == null || requestedName.Length > 128 || Time.time < _nextRenameTime || !StationCallAccess.CanUseStation(StationCallAccess.FindCaller(sender), this)) return;
            _nextRenameTime = Time.time + 1f;
            string cleaned = StationNameText.Clean(requestedName);
            _networkView.GetZDO().Set(StationNameKey, cleaned);
            // Pushes the renamed ZDO to peers straight away.
            ZDOMan.instance?.ForceSendZDO(_networkView.GetZDO().m_uid);
            // The confirmation uses ReplyRpc, so the requester's OnCallReply shows it and also
            // clears any call deadline.
            _networkView.InvokeRPC(sender, ReplyRpc, "Station named: " + cleaned);
        }

        public bool TryCallTrain(Player caller, out string message)
        {
            EnsureRpcRegistered();
            // All checks here are local; the owner checks access again in TryDispatch.
            if (_networkView == null || !_networkView.IsValid() || caller != Player.m_localPlayer || !StationCallAccess.CanUseStation(caller, this))
            {
                message = "Stand near the station sign and check ward permissions.";
                return false;
            }
            ZNetView callerView = caller.GetComponent<ZNetView>();
            if (callerView == null || !callerView.IsValid() || !callerView.IsOwner())
            {
                message = "Player network ownership is not ready.";
                return false;
            }
            // An owner id of 0 means no peer owns the station ZDO. The caller claims it so it can
            // dispatch locally, and asks for a retry if the claim has not taken effect.
            if (_networkView.GetZDO().GetOwner() == 0L)
            {
                _networkView.ClaimOwnership();
                if (!_networkView.IsOwner())
                {
                    message = "Station network ownership is not ready. Try again.";
                    return false;
                }
            }
            // On the owner no RPC is needed; the caller's player ZDO owner id serves as the caller
            // id.
            if (_networkView.IsOwner())
            {
                return TryDispatch(callerView.GetZDO().GetOwner(), out message);
            }
            // Each client allows one outstanding remote request per station until a reply arrives
            // or the 8 s deadline passes.
            if (_localRequestDeadline > Time.time)
            {
                message = "Waiting for the station to answer the previous request...";
                return false;
            }
            _localRequestDeadline = Time.time + 8f;
            _networkView.InvokeRPC(CallRpc);
            message = "Requesting a train from this station...";
            // True here only means the request was sent; the owner's reply reports the outcome.
            return true;
        }

        private void EnsureRpcRegistered()
        {
            if (_networkView == null) _networkView = GetComponent<ZNetView>();
            // Registers once, and only after the view is valid. TryCallTrain, SetText and
            // CompleteDispatch also call this, so registration still happens if the view was not
            // valid during Start.
            if (_rpcRegistered || _networkView == null || !_networkView.IsValid()) return;
            _networkView.Register(CallRpc, OnCallRequest);
            _networkView.Register<string>(ReplyRpc, OnCallReply);
            _networkView.Register<long, ZDOID, int>(DispatchReplyRpc, OnDispatchReply);
            _networkView.Register<string>(RenameRpc, OnRenameRequest);
            _rpcRegistered = true;
        }

        private void Start()
        {
            EnsureRpcRegistered();
        }

        private void Update()
        {
            // Client-side timeout: with no reply after 8 s, the message is shown once and the
            // deadline is reset.
            if (_localRequestDeadline > 0f && Time.time >= _localRequestDeadline)
            {
                _localRequestDeadline = 0f;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "The station did not answer. Please try the call again.");
            }
            // Owner-side fallback when no OnDispatchReply arrived within the 5 s window. It counts
            // as accepted if the train's ZDO has a VR_CalledStation reference pointing at this
            // station.
            if (_pendingTrainId.IsNone() || Time.time <= _pendingUntil || _networkView == null || !_networkView.IsValid() || !_networkView.IsOwner()) return;
            // Copied first because ClearPendingDispatch zeroes _pendingCaller.
            long callerId = _pendingCaller;
            ZDO train = ZDOMan.instance?.GetZDO(_pendingTrainId);
            bool accepted = train != null && PersistentZdoReferences.Get(train, "VR_CalledStation") == _networkView.GetZDO().m_uid;
            ClearPendingDispatch(accepted);
            string message = accepted
                ? "Train called to " + StationName + ". Onboard controls can cancel the call."
                : "The train did not confirm the call. No arrival is confirmed; please try again.";
            _networkView.InvokeRPC(callerId, ReplyRpc, message);
        }

        private void OnCallRequest(long sender)
        {
            // Non-owners drop the request silently; the requester then gets the timeout message
            // from Update.
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner()) return;
            TryDispatch(sender, out string message);
            _networkView.InvokeRPC(sender, ReplyRpc, message);
        }

        private void OnCallReply(long sender, string message)
        {
            // Only replies sent by the current station owner are accepted, so other peers cannot
            // clear the deadline.
            if (_networkView == null || !_networkView.IsValid() || sender != _networkView.GetZDO().GetOwner()) return;
            _localRequestDeadline = 0f;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        }

        private bool TryDispatch(long callerId, out string message)
        {
            // Access is checked again on the owner, against the player found for the peer id.
            Player caller = StationCallAccess.FindCaller(callerId);
            if (!StationCallAccess.CanUseStation(caller, this))
            {
                message = "Stand near the station sign and check ward permissions.";
                return false;
            }
            // Blocks a new call within 2 s of the last attempt, and while an in-memory dispatch is
            // still inside its 5 s window.
            if (Time.time < _nextCallTime || (!_pendingTrainId.IsNone() && Time.time < _pendingUntil))
            {
                message = "Please wait a moment before calling again.";
                return false;
            }
            // Set before the search, so attempts that fail still start the cooldown.
            _nextCallTime = Time.time + 2f;
            List<TrainConsist> trains = TrainRegistry.CopyLoadedConsists();
            trains.RemoveAll(train => train == null || !train.isActiveAndEnabled);
            ZDO stationZdo = _networkView.GetZDO();
            // The persisted reservation blocks a new call while the reserved train still points
            // back at this station, or while its expiry, in network-time ticks, has not passed.
            ZDOID existingTrain = PersistentZdoReferences.Get(stationZdo, DispatchTrainKey);
            if (!existingTrain.IsNone())
            {
                ZDO reserved = ZDOMan.instance?.GetZDO(existingTrain);
                if ((reserved != null && PersistentZdoReferences.Get(reserved, "VR_CalledStation") == stationZdo.m_uid) ||
                    stationZdo.GetLong(DispatchExpiryKey, 0L) > NetworkTimeTicks())
                {
                    message = "A train is already coming to this station, or its request is pending.";
                    return false;
                }
            }
            // Any loaded train that is already called to or stopped at this station ends the
            // request before the route search.
            foreach (TrainConsist train in trains)
            {
                if (train.IsCalledToStation(this)) { message = "A train is already coming to this station."; return false; }
                if (train.IsStoppedAtStation(this)) { message = "A stopped train is already at this station."; return false; }
            }
            // Sorted nearest first by straight-line distance, so if the candidate cap or step
            // budget cuts the search short, the closest trains have already been tried. Route
            // length still picks the winner.
            trains.Sort((a, b) => (a.transform.position - transform.position).sqrMagnitude.CompareTo((b.transform.position - transform.position).sqrMagnitude));
            // Shared step budget. Each train may spend at most StationCallRoute.MaximumSteps or
            // whatever is left, and only the steps it used are subtracted. For example, a train
            // given 300 steps that returns with 120 left costs 180.
            int remainingRegistryBudget = StationCallRoute.MaximumRequestSteps;
            TrainConsist best = null;
            float bestDistance = float.PositiveInfinity;
            int examinedCandidates = 0;
            bool routeLimitReached = false;
            foreach (TrainConsist train in trains)
            {
                // The counter increments before the test, so the 33rd train breaks the loop. That
                // also makes examinedCandidates exceed the cap, which selects the limit message
                // later.
                if (++examinedCandidates > MaximumCandidates || remainingRegistryBudget <= 0) break;
                if (!train.IsAvailableForStationCall || !StationCallAccess.HasWardAccess(caller, train.transform.position)) continue;
                int localRailBudget = Mathf.Min(StationCallRoute.MaximumSteps, remainingRegistryBudget);
                int initialLocalRailBudget = localRailBudget;
                bool foundLocalRoute = train.TryGetStationCallRoute(this, ref localRailBudget, out StationCallRoute route);
                remainingRegistryBudget -= initialLocalRailBudget - localRailBudget;
                // A train that used up its whole allowance sets routeLimitReached, which changes
                // the failure message if no train is found.
                routeLimitReached |= localRailBudget <= 0;
                if (!foundLocalRoute || route == null) continue;
                // A route of 0.15 or less means a train is effectively already at the stop, so the
                // call ends instead of dispatching.
                if (route.Distance <= 0.15f) { message = "A stopped train is already at this station."; return false; }
                if (route.Distance < bestDistance)
                {
                    best = train;
                    bestDistance = route.Distance;
                }
            }
            if (best == null)
            {
                message = routeLimitReached || remainingRegistryBudget <= 0 || examinedCandidates > MaximumCandidates
                    ? "Station search reached its safety limit. Only loaded, connected routes up to 4,096 m are supported."
                    : "No available stopped train on a loaded, connected route up to 4,096 m. Check gaps and wards. For an EMPTY train in unloaded areas, use Ctrl + E.";
                return false;
            }
            // The out parameter writes straight into _pendingTrainId.
            if (!best.TryGetStationNetworkId(out _pendingTrainId))
            {
                message = "Train network ownership is not ready.";
                return false;
            }
            // Pending state is recorded in memory for Update and OnDispatchReply, and in the ZDO
            // for later owners. The expiry is 5 s ahead in ticks (5 × 10,000,000).
            _pendingCaller = callerId;
            _pendingUntil = Time.time + 5f;
            PersistentZdoReferences.Set(stationZdo, DispatchTrainKey, _pendingTrainId);
            stationZdo.Set(DispatchCallerKey, callerId);
            long expiresAt = NetworkTimeTicks() + TimeSpan.TicksPerSecond * 5L;
            stationZdo.Set(DispatchExpiryKey, expiresAt);
            // willSettle only selects the wording of the message; a refusal clears the reservation
            // at once.
            bool accepted = best.RequestStationCall(this, callerId, expiresAt, out bool willSettle);
            if (!accepted) ClearPendingDispatch(false);
            message = !accepted
                ? "Train could not accept the call. It may be busy, protected, or its route is not loaded."
                : willSettle
                    ? "Train accepted the call to " + StationName + ". Arrival is pending."
                    : "Request sent to the train. Waiting for it to confirm...";
            return accepted;
        }

        private static long NetworkTimeTicks()
        {
            // Without ZNet this returns long.MaxValue, so the expiry test in TryDispatch (stored
            // expiry > now) cannot pass.
            return ZNet.instance ? ZNet.instance.GetTime().Ticks : long.MaxValue;
        }

        /// <summary>
        /// Called from the train side to report its decision. It is sent without a target peer, and
        /// OnDispatchReply acts on it only on the station owner.
        /// </summary>
        internal void CompleteDispatch(long callerId, ZDOID trainId, bool accepted)
        {
            EnsureRpcRegistered();
            if (_networkView == null || !_networkView.IsValid()) return;
            _networkView.InvokeRPC(DispatchReplyRpc, callerId, trainId, accepted ? 1 : 0);
        }

        private void OnDispatchReply(long sender, long callerId, ZDOID trainId, int accepted)
        {
            // Acts only when caller, train and the 5 s window match the pending dispatch, and the
            // sender must own the train's ZDO, so late or unrelated replies are ignored.
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner() || callerId != _pendingCaller || trainId != _pendingTrainId || Time.time > _pendingUntil) return;
            ZDO train = ZDOMan.instance?.GetZDO(trainId);
            if (train == null || train.GetOwner() != sender) return;
            ClearPendingDispatch(accepted == 1);
            string message = accepted == 1
                ? "Train called to " + StationName + ". Onboard controls can cancel the call."
                : "Train could not accept the call. It may be busy, protected, or its route is not loaded.";
            _networkView.InvokeRPC(callerId, ReplyRpc, message);
        }

        /// <summary>
        /// The in-memory fields are cleared on every peer. On the owner, expiry and caller are
        /// zeroed, and the train reservation is kept only for an accepted call, so TryDispatch
        /// keeps blocking while that train still references this station.
        /// </summary>
        private void ClearPendingDispatch(bool keepReservation)
        {
            _pendingTrainId = ZDOID.None;
            _pendingCaller = 0L;
            _pendingUntil = 0f;
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner()) return;
            ZDO station = _networkView.GetZDO();
            station.Set(DispatchExpiryKey, 0L);
            station.Set(DispatchCallerKey, 0L);
            if (!keepReservation) PersistentZdoReferences.Remove(station, DispatchTrainKey);
        }

        /// <summary>
        /// Returns the stop position as a distance from the segment start, mirrored when reverse.
        /// For example, on a 20 m segment with the nearest point at 6 m, the result is 6, or 14 in
        /// reverse.
        /// </summary>
        public float GetStopDistance(RailSegment segment, bool reverse)
        {
            ResolveStopPoint();
            float length = segment.Length;
            float distance = length * Mathf.Clamp01(_fallbackNormalizedDistance);
            if (_stopPoint != null) distance = segment.FindNearestDistance(_stopPoint.position, out _);
            distance = Mathf.Clamp(distance, 0f, length);
            return reverse ? length - distance : distance;
        }

        /// <summary>
        /// True when moving travelDistance from fromDistance reaches the stop. Example: stop at 10,
        /// from 8, travel 3 reaches 11, and 8.0001 &lt; 10 with 11.0001 ≥ 10 gives true. From 10,
        /// 10.0001 &lt; 10 fails, so the same stop does not fire twice.
        /// </summary>
        public bool TryGetCrossing(RailSegment segment, bool reverse, float fromDistance, float travelDistance, out float stopDistance)
        {
            stopDistance = GetStopDistance(segment, reverse);
            // Near-zero moves never cross, but stopDistance is already filled in for the caller.
            if (Mathf.Abs(travelDistance) <= CrossingEpsilon) return false;

            float from = Mathf.Clamp(fromDistance, 0f, segment.Length);
            // Both ends are clamped to the segment, so an overshoot past the end still counts as
            // reaching a stop at the end.
            float to = Mathf.Clamp(from + travelDistance, 0f, segment.Length);
            if (travelDistance > 0f)
                return from + CrossingEpsilon < stopDistance && to + CrossingEpsilon >= stopDistance;

            // Mirror of the forward test for negative travel.
            return from - CrossingEpsilon > stopDistance && to - CrossingEpsilon <= stopDistance;
        }

        public void Configure(Transform stopPoint, float fallbackNormalizedDistance = 0.5f)
        {
            _stopPoint = stopPoint;
            _fallbackNormalizedDistance = Mathf.Clamp01(fallbackNormalizedDistance);
        }

        /// <summary>
        /// Missing children are skipped; each found child keeps its Y and Z.
        /// </summary>
        private void OnEnable()
        {
            ResolveStopPoint();
            MoveVisualMarkerOutsidePlatform("visual_station_stop_post");
            MoveVisualMarkerOutsidePlatform("visual_station_stop_board");
            MoveVisualMarkerOutsidePlatform("visual_station_stop_lamp");
            MoveVisualMarkerOutsidePlatform("station_call_hitbox");
        }

        private void MoveVisualMarkerOutsidePlatform(string childName)
        {
            Transform marker = transform.Find(childName);
            if (marker == null) return;
            Vector3 position = marker.localPosition;
            position.x = StopMarkerLateralOffset;
            marker.localPosition = position;
        }

        private void ResolveStopPoint()
        {
            // The stop_point child is looked up only while no stop point is set, so a transform
            // passed to Configure wins.
            if (_stopPoint == null) _stopPoint = transform.Find("stop_point");
        }
    }
}
