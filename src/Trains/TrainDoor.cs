/*
 * Synchronizes a train door's open flag through its ZDO and animates the door leaf to match.
 * Interact claims ownership, flips the stored flag and starts the swing. Every instance re-reads
 * the flag every 0.1 s into _targetOpen, and Update turns the leaf toward that pose each frame.
 * The closed rotation is captured once, by Configure or on the first successful leaf lookup, and
 * is serialized with the component. All open poses are built on top of it, including the one
 * TryGetSavedLeafPose derives from a snapshot.
 */
using UnityEngine;
using ValheimRailway.Building;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// Applies a train door's synchronized open/closed state by rotating its
    /// door leaf child.
    /// </summary>
    public sealed class TrainDoor : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Yaw added to the closed pose when open. At 260 degrees per second a full swing takes
        /// about 0.37 s.
        /// </summary>
        private const float OpenAngle = 95f;
        private const float DegreesPerSecond = 260f;
        internal const string OpenStateKey = "VR_TrainDoorOpen";
        private const float NetworkRefreshInterval = 0.1f;

        [SerializeField] private Transform _doorLeaf;
        [SerializeField] private Quaternion _closedLocalRotation = Quaternion.identity;
        /// <summary>
        /// Serialized so a copy made while the door is open keeps the real closed pose instead of
        /// recapturing a rotated leaf.
        /// </summary>
        [SerializeField] private bool _closedRotationCaptured;
        private ZNetView _networkView;
        private bool _targetOpen;
        private float _nextNetworkRefresh;

        internal void Configure(Transform doorLeaf)
        {
            _doorLeaf = doorLeaf;
            // Capture the closed pose here so a later door lookup does not
            // overwrite it.
            _closedLocalRotation = doorLeaf.localRotation;
            _closedRotationCaptured = true;
            // Snaps straight to the current target instead of swinging.
            ApplyTargetPose(true);
        }

        internal bool TryGetSavedLeafPose(ZDO snapshot, out Transform leaf, out Quaternion rotation)
        {
            leaf = _doorLeaf;
            rotation = Quaternion.identity;
            // A pose is derived only when a snapshot exists, the closed pose was captured, and the
            // leaf is the direct child named door_leaf.
            if (snapshot is null
                || !_closedRotationCaptured
                || !leaf
                || leaf.parent != transform
                || leaf != transform.Find("door_leaf"))
            {
                return false;
            }

            // The saved open state is applied on top of the captured closed pose.
            rotation = _closedLocalRotation * Quaternion.Euler(0f, snapshot.GetBool(OpenStateKey) ? OpenAngle : 0f, 0f);
            return true;
        }

        public string GetHoverName()
        {
            return "Train Door";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return _targetOpen
                ? "[<color=yellow><b>E</b></color>] Close train door"
                : "[<color=yellow><b>E</b></color>] Open train door";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !TryResolveDoor()) return false;
            // This managed-null check refetches only a never-assigned view; the next line rejects
            // a destroyed or invalid one.
            if (_networkView is null) _networkView = GetComponent<ZNetView>();
            if (!_networkView || !_networkView.IsValid())
            {
                if (user is not null) user.Message(MessageHud.MessageType.Center, "Train door network state is not ready.");
                return false;
            }
            if (!_networkView.IsOwner())
            {
                // Ownership is checked again after the claim, and the press is refused if the door
                // still belongs to someone else.
                _networkView.ClaimOwnership();
            }

            // Only the owner writes the synchronized state; every instance
            // reads it back.
            if (!_networkView.IsOwner())
            {
                if (user is not null) user.Message(MessageHud.MessageType.Center, "Train door is controlled by another player.");
                return false;
            }

            // Toggles from the stored ZDO value rather than the polled field, so a poll that has
            // not caught up cannot invert the result.
            _targetOpen = !_networkView.GetZDO().GetBool(OpenStateKey);
            _networkView.GetZDO().Set(OpenStateKey, _targetOpen);
            // Animates the swing rather than snapping.
            ApplyTargetPose(false);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void Awake()
        {
            _networkView = GetComponent<ZNetView>();
            TryResolveDoor();
        }

        private void OnEnable()
        {
            // Reads the stored state and snaps to it, so a door enabled while open appears open
            // without swinging.
            RefreshNetworkState();
            ApplyTargetPose(true);
        }

        private void Update()
        {
            if (Time.unscaledTime >= _nextNetworkRefresh)
            {
                _nextNetworkRefresh = Time.unscaledTime + NetworkRefreshInterval;
                RefreshNetworkState();
            }

            // Runs every frame. RotateTowards stops exactly at the target, so a settled door stays
            // put.
            ApplyTargetPose(false);
        }

        private bool TryResolveDoor()
        {
            // Only a never-assigned leaf is looked up again; a destroyed leaf fails the next
            // check.
            if (_doorLeaf is null) _doorLeaf = transform.Find("door_leaf");
            if (!_doorLeaf) return false;

            if (!_closedRotationCaptured)
            {
                _closedLocalRotation = _doorLeaf.localRotation;
                _closedRotationCaptured = true;
            }
            return true;
        }

        private void RefreshNetworkState()
        {
            if (_networkView is null) _networkView = GetComponent<ZNetView>();
            if (!_networkView || !_networkView.IsValid()) return;
            // Without a valid view, _targetOpen keeps its last value.
            _targetOpen = _networkView.GetZDO().GetBool(OpenStateKey);
        }

        private void ApplyTargetPose(bool immediate)
        {
            if (!TryResolveDoor()) return;
            Quaternion target = _closedLocalRotation
                                * Quaternion.Euler(0f, _targetOpen ? OpenAngle : 0f, 0f);
            _doorLeaf.localRotation = immediate
                ? target
                : Quaternion.RotateTowards(
                    _doorLeaf.localRotation,
                    target,
                    DegreesPerSecond * Time.deltaTime);
        }
    }
}
