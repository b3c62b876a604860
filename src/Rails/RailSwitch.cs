/*
 * Drives a lever piece at a rail junction whose chosen route, 0 (A) or 1 (B), is stored as
 * VR_RailSwitchSelection in its ZDO and shown by the lever angle and two indicators. RefreshState,
 * polled every 0.2 s of unscaled time, keeps the switch's RailRegistry registration in line with
 * whether it is an active, valid, non-ghost network object. It also updates the visuals and
 * notifies the registry when the shown route changes. Players flip it through Interact, then
 * TryRequestSelection with local checks, then RailSwitchService.TryRequest. CanChangeSelection and
 * CommitHostSelection are the server-only safety check and the compare-and-set write.
 * RailSwitchReceiptPolicy holds pure predicates that match received values against saved or
 * expected ones within fixed bounds.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// A stationary selector between two routes at a rail junction.
    /// </summary>
    [UsedImplicitly]
    public sealed class RailSwitch : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Any of these left null is filled by ResolveReferences from a fixed child name.
        /// </summary>
        [SerializeField] private Transform _leverPivot;
        [SerializeField] private Transform _routeAIndicator;
        [SerializeField] private Transform _routeBIndicator;

        private Transform _junction;
        private Transform _interaction;
        private ZNetView _networkView;
        /// <summary>
        /// int.MinValue differs from every value RefreshState computes (-1, 0, 1), so the first
        /// refresh always applies the visuals.
        /// </summary>
        private int _shownSelection = int.MinValue;
        /// <summary>
        /// Shown in the hover text until _statusUntil, which SetStatus sets 6 s ahead.
        /// </summary>
        private string _lastStatus = string.Empty;
        /// <summary>
        /// Tracks whether RailRegistry currently holds this switch, so registering and
        /// unregistering each happen once per change.
        /// </summary>
        private bool _registered;
        private float _nextRefresh;
        private float _nextRequest;
        private float _statusUntil;

        /// <summary>
        /// -1 whenever TryGetNetworkState rejects the piece.
        /// </summary>
        [PublicAPI]
        public int SelectedRoute => TryGetNetworkState(out int selection) ? selection : -1;

        public Vector3 JunctionPosition =>
            _junction != null ? _junction.position : transform.position;

        /// <summary>
        /// Without an interaction_point child, the point is 4.2 along local X and 1 up from the
        /// root.
        /// </summary>
        public Vector3 InteractionPosition => _interaction != null ? _interaction.position
            : transform.TransformPoint(new Vector3(4.2f, 1f, 0f));

        /// <summary>
        /// Missing references are resolved and the visuals refreshed straight away, rather than
        /// waiting for the next poll.
        /// </summary>
        public void Configure(Transform leverPivot, Transform routeAIndicator, Transform routeBIndicator)
        {
            _leverPivot = leverPivot;
            _routeAIndicator = routeAIndicator;
            _routeBIndicator = routeBIndicator;
            ResolveReferences();
            RefreshState();
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            RefreshState();
        }

        private void Start()
        {
            RefreshState();
        }

        /// <summary>
        /// Both teardown paths unregister and reset the flag, so a later OnEnable registers the
        /// switch again.
        /// </summary>
        private void OnDisable()
        {
            RailRegistry.UnregisterSwitch(this);
            _registered = false;
        }

        private void OnDestroy()
        {
            RailRegistry.UnregisterSwitch(this);
            _registered = false;
        }

        private void Update()
        {
            // Uses unscaled time, so polling continues when Time.timeScale is 0.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.2f;
            RefreshState();
        }

        private void ResolveReferences()
        {
            if (_networkView == null) _networkView = GetComponent<ZNetView>();
            if (_junction == null) _junction = transform.Find("snap_junction");
            if (_interaction == null) _interaction = transform.Find("interaction_point");
            if (_leverPivot == null) _leverPivot = transform.Find("lever_pivot");
            if (_routeAIndicator == null) _routeAIndicator = transform.Find("route_a_indicator");
            if (_routeBIndicator == null) _routeBIndicator = transform.Find("route_b_indicator");
        }

        /// <summary>
        /// Returns false for inactive, sceneless, invalid-view or ghost-layer objects, for switches
        /// mounted on or parented to a car (by ZDO keys or a TrainCar ancestor), and for non-unit
        /// scale. An out-of-range stored value also returns false, yet selection then still holds
        /// that raw value, so callers use selection only on true.
        /// </summary>
        public bool TryGetNetworkState(out int selection)
        {
            selection = -1;
            if (_networkView == null) _networkView = GetComponent<ZNetView>();
            if (!isActiveAndEnabled || !gameObject.scene.IsValid() || _networkView == null ||
                !_networkView.IsValid() || gameObject.layer == LayerMask.NameToLayer("ghost")) return false;
            ZDO zdo = _networkView.GetZDO();
            if (zdo.GetBool("VR_Mounted", false) || !zdo.GetZDOID("VR_ParentCar").IsNone() ||
                zdo.GetString("VR_ParentCar_persistentId", string.Empty).Length > 0 ||
                GetComponentInParent<Trains.TrainCar>() != null ||
                !EmptyTrainWorldSnapshot.UnitSavedScale(zdo) || !RailSwitchSafetyMath.HasUnitHierarchyScale(transform)) return false;
            // Defaults to 0, so a switch that was never set reads as Route A.
            selection = zdo.GetInt("VR_RailSwitchSelection", 0);
            return selection is 0 or 1;
        }

        private void RefreshState()
        {
            // This test is looser than TryGetNetworkState: a mounted or scaled switch can be
            // registered yet still report -1.
            bool stationaryNetworkPiece = isActiveAndEnabled && gameObject.scene.IsValid() &&
                                          _networkView != null && _networkView.IsValid() &&
                                          gameObject.layer != LayerMask.NameToLayer("ghost");
            if (stationaryNetworkPiece && !_registered)
            {
                RailRegistry.RegisterSwitch(this);
                _registered = true;
            }
            else if (!stationaryNetworkPiece && _registered)
            {
                RailRegistry.UnregisterSwitch(this);
                _registered = false;
            }

            // -1 counts as its own shown state: the lever tilts to -25° because selection is not
            // 0, and both indicators turn off.
            int selection = TryGetNetworkState(out int persisted) ? persisted : -1;
            if (_shownSelection == selection) return;
            _shownSelection = selection;

            if (_leverPivot != null)
                _leverPivot.localRotation = Quaternion.Euler(0f, 0f, selection == 0 ? 25f : -25f);
            if (_routeAIndicator != null) _routeAIndicator.gameObject.SetActive(selection == 0);
            if (_routeBIndicator != null) _routeBIndicator.gameObject.SetActive(selection == 1);
            // The registry hears only about real changes to the shown route, and only while the
            // switch is registered.
            if (_registered) RailRegistry.NotifySwitchChanged(this);
        }

        public string GetHoverName()
        {
            return "Railway switch";
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!TryGetNetworkState(out int selection))
                return "Railway switch\nNot configured: use a stationary, unmounted switch.";
            // The junction's validation text is shown to the player when the registry cannot
            // resolve the junction.
            if (!RailRegistry.TryGetSwitchJunction(this, out _, out _, out _, out string validation))
                return "Railway switch\nNot configured: " + validation;
            const string Hold = "[<color=yellow><b>E</b></color>]";
            // For example, selection 0 shows "Route A" and offers route B.
            return "Railway switch — Route " + (selection == 0 ? "A" : "B")
                + "\n" + Hold + " Select route " + (selection == 0 ? "B" : "A")
                + "\nHost must have this junction loaded. Busy or uncertain train state stays locked."
                + (Time.unscaledTime < _statusUntil ? "\n" + _lastStatus : string.Empty);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A plain press toggles: 1 - selection maps 0 to 1 and 1 to 0.
            if (hold || !(user is Player player)) return false;
            int selection = SelectedRoute;
            if (selection < 0) return false;
            bool started = TryRequestSelection(player, 1 - selection, out string message);
            user.Message(MessageHud.MessageType.Center, message);
            return started;
        }

        public bool TryRequestSelection(Player caller, int selection, out string message)
        {
            // Reject invalid pieces before side effects; host still repeats both checks.
            if (selection < 0 || selection > 1 || !TryGetNetworkState(out int current))
            {
                message = "The switch is not a ready, stationary network piece.";
                return false;
            }
            // CanUse requires a living player who is not teleporting, within 6 of the interaction
            // point (squared distance 36), with ward access at both the junction and the lever.
            if (caller != Player.m_localPlayer || !CanUse(caller))
            {
                message = "Stand near the lever and check junction and lever ward permissions.";
                return false;
            }
            if (current == selection)
            {
                message = "That route is already selected.";
                return false;
            }
            // A 1 s per-client cooldown. It is set before the service call, so a failed request
            // also waits.
            if (Time.unscaledTime < _nextRequest)
            {
                message = "Please wait before changing the switch again.";
                return false;
            }
            _nextRequest = Time.unscaledTime + 1f;
            bool started = RailSwitchService.TryRequest(this, caller, selection, out message);
            // The service's message is kept for the hover text as well as being returned.
            SetStatus(message);
            return started;
        }

        internal void SetStatus(string message)
        {
            _lastStatus = message ?? string.Empty;
            _statusUntil = Time.unscaledTime + 6f;
        }

        internal bool CanUse(Player caller)
        {
            return caller != null
                && !caller.IsDead()
                && !caller.IsTeleporting()
                && (caller.transform.position - InteractionPosition).sqrMagnitude <= 36f
                && StationCallAccess.HasWardAccess(caller, JunctionPosition)
                && StationCallAccess.HasWardAccess(caller, InteractionPosition);
        }

        /// <summary>
        /// Runs only on the server. It checks in order that the junction resolves, that its area is
        /// loaded, and then asks TrainRegistry whether trains allow the change. A junction failure
        /// prefixes the registry's own reason.
        /// </summary>
        internal bool CanChangeSelection(out string reason)
        {
            reason = string.Empty;
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                reason = "The host must validate this junction.";
                return false;
            }
            if (!TryGetNetworkState(out _) ||
                !RailRegistry.TryGetSwitchJunction(this, out RailSegment main, out RailSegment a,
                    out RailSegment b, out reason))
            {
                reason = "The stationary junction is not ready. " + reason;
                return false;
            }
            if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(JunctionPosition))
            {
                reason = "The host must have the complete junction area loaded.";
                return false;
            }
            return Trains.TrainRegistry.CanChangeLoadedSwitch(
                JunctionPosition, main, a, b, out reason);
        }

        internal bool CommitHostSelection(int expected, int selection, out string reason)
        {
            // Compare-and-set: the stored route is read again and must still equal expected, so a
            // change made after CanChangeSelection ran aborts the write.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !TryGetNetworkState(out int current) ||
                current != expected || selection is < 0 or > 1 || selection == current)
            {
                reason = "Switch state changed while its safety check was running.";
                return false;
            }
            // The host takes ownership before writing, and stops if ownership did not transfer.
            _networkView.ClaimOwnership();
            if (!_networkView.IsOwner())
            {
                reason = "The host could not acquire the switch controller.";
                return false;
            }
            _networkView.GetZDO().Set("VR_RailSwitchSelection", selection);
            // The route is already written at this point, so publication or refresh errors are
            // only logged and the commit still returns true.
            try
            {
                ZDOMan.instance?.ForceSendZDO(_networkView.GetZDO().m_uid);
            }
            catch (Exception exception)
            {
                RailwayLog.Warning("Switch route committed; network publication deferred: " + exception);
            }
            try
            {
                RefreshState();
                RailRegistry.NotifySwitchChanged(this);
            }
            catch (Exception exception)
            {
                RailwayLog.Warning("Switch route committed; visual refresh deferred: " + exception);
            }
            reason = "Switch set to Route " + (selection == 0 ? "A." : "B.");
            return true;
        }
    }

    internal static class RailSwitchReceiptPolicy
    {
        /// <summary>
        /// MaximumAge is in the same time units as the values passed to Fresh; MaximumCars caps the
        /// car count that ExactRequest accepts.
        /// </summary>
        internal const float MaximumAge = 1f;
        internal const int MaximumCars = 256;

        /// <summary>
        /// Example: now 10.0 with requestedAt 9.5 gives an age of 0.5, which passes. A request
        /// stamped after now, or a NaN value, fails.
        /// </summary>
        internal static bool Fresh(float now, float requestedAt)
        {
            return Finite(now) && Finite(requestedAt) && now >= requestedAt && now - requestedAt <= MaximumAge;
        }

        internal static bool ExactRequest(string nonce, string expectedNonce, long world, long expectedWorld, int count, int expectedCount)
        {
            // The nonce must be exactly 32 characters and equal to the expected one, the world ids
            // must match, and the count must be 1–256 and equal to expectedCount.
            return nonce != null && expectedNonce != null && nonce.Length == 32 && nonce == expectedNonce &&
                   world == expectedWorld && count >= 1 && count <= MaximumCars && count == expectedCount;
        }

        internal static bool ExactIdentity(long connectionOwner, long receivedOwner, long savedOwner,
            uint receivedRevision, uint savedRevision, ushort receivedOwnerRevision, ushort savedOwnerRevision,
            int receivedPrefab, int savedPrefab)
        {
            // Owner 0 is refused. The connection, received and saved owners must all agree, along
            // with both revision counters and the prefab.
            return connectionOwner != 0L && connectionOwner == receivedOwner && receivedOwner == savedOwner &&
                   receivedRevision == savedRevision && receivedOwnerRevision == savedOwnerRevision &&
                   receivedPrefab == savedPrefab;
        }

        internal static bool ExactOwnerAndTopology(long connectionOwner, long receivedOwner, long savedOwner,
            ushort receivedOwnerRevision, ushort savedOwnerRevision, int receivedPrefab, int savedPrefab,
            string receivedSignature, string savedSignature)
        {
            // Like ExactIdentity, but the data revision is replaced by a 64-character signature
            // compared ordinally; a null on either side fails.
            return connectionOwner != 0L && connectionOwner == receivedOwner && receivedOwner == savedOwner &&
                   receivedOwnerRevision == savedOwnerRevision && receivedPrefab == savedPrefab &&
                   receivedSignature != null && savedSignature != null && receivedSignature.Length == 64 &&
                   string.Equals(receivedSignature, savedSignature, StringComparison.Ordinal);
        }

        internal static bool SavedStopped(float speed, float throttle)
        {
            // Both magnitudes must be at most 0.001; NaN or infinity fails.
            return Finite(speed) && Finite(throttle) && Math.Abs(speed) <= 0.001f &&
                   Math.Abs(throttle) <= 0.001f;
        }

        internal static bool OwnerlessStopped(float savedSpeed, float savedThrottle, float cachedSpeed, float cachedTarget)
        {
            // The saved and cached readings must both look stopped.
            return SavedStopped(savedSpeed, savedThrottle) && SavedStopped(cachedSpeed, cachedTarget);
        }

        internal static bool OwnerlessPoseMatches(float squaredDistance, float angularError)
        {
            // Negative or non-finite inputs fail, as do values above either bound; the distance is
            // compared squared.
            return Finite(squaredDistance) && Finite(angularError) && squaredDistance >= 0f &&
                   squaredDistance <= 0.00062500004f &&
                   angularError >= 0f && angularError <= 0.1f;
        }

        internal static bool SavedCoupling(float spacing, float squaredSeparation, bool sameOwner)
        {
            // Requires the same owner, spacing in (0, 12], and squared separation in [0, 196].
            return sameOwner && Finite(spacing) && spacing > 0f &&
                   spacing <= 12f &&
                   Finite(squaredSeparation) && squaredSeparation >= 0f &&
                   squaredSeparation <= 196f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
