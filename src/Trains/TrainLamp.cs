/*
 * Drives a train lamp's Unity Light and keeps its on/off state in the networked ZDO, so every
 * client shows the same lamp state. Interact claims ownership and writes the toggled value. Update
 * polls the ZDO every 0.2 s of unscaled time and applies what it reads, so toggles made by other
 * players appear locally. ConfigureLight creates or finds the Light under the anchor and sets it
 * up as an exterior spot or an interior point light.
 */
using UnityEngine;

namespace ValheimRailway.Trains
{
    public sealed class TrainLamp : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// HasStateKey marks that the lamp has been toggled at least once, so a ZDO without it
        /// reads as on rather than as the bool default false.
        /// </summary>
        internal const string EnabledStateKey = "VR_TrainLampEnabled";
        internal const string HasStateKey = "VR_TrainLampHasState";

        [SerializeField] private bool _exterior;
        [SerializeField] private Transform _lightAnchor;
        private ZNetView _networkView;
        private Light _light;
        private bool _targetEnabled = true;
        private float _nextNetworkRefresh;
        /// <summary>
        /// Polling uses unscaled time, so changes in time scale do not slow the refresh.
        /// </summary>
        private const float NetworkRefreshInterval = 0.2f;

        internal void Configure(bool exterior, Transform lightAnchor)
        {
            _exterior = exterior;
            _lightAnchor = lightAnchor;
            ConfigureLight();
        }

        public string GetHoverName()
        {
            return _exterior ? "Exterior Train Lamp" : "Interior Train Lamp";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return _targetEnabled ? "[<color=yellow><b>E</b></color>] Turn lamp off" : "[<color=yellow><b>E</b></color>] Turn lamp on";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, and the toggle fails when no light anchor can be found.
            if (hold || !ConfigureLight())
                return false;

            if (_networkView is null)
                _networkView = GetComponent<ZNetView>();
            if (_networkView == null || !_networkView.IsValid())
            {
                if (!(user is null))
                    user.Message(MessageHud.MessageType.Center, "Train lamp network state is not ready.");
                return false;
            }
            // Only the ZDO owner writes the state, so ownership is claimed first and ownership is
            // checked again afterwards.
            if (!_networkView.IsOwner())
                _networkView.ClaimOwnership();
            if (!_networkView.IsOwner())
            {
                if (!(user is null))
                    user.Message(MessageHud.MessageType.Center, "Train lamp is controlled by another player.");
                return false;
            }

            // The new state is applied locally right away instead of waiting for the next poll.
            _targetEnabled = !_targetEnabled;
            var zdo = _networkView.GetZDO();
            zdo.Set(EnabledStateKey, _targetEnabled);
            zdo.Set(HasStateKey, true);
            ApplyEnabledState();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void Awake()
        {
            _networkView = GetComponent<ZNetView>();
            ConfigureLight();
        }

        private void OnEnable()
        {
            RefreshNetworkState();
            ApplyEnabledState();
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextNetworkRefresh)
                return;
            _nextNetworkRefresh = Time.unscaledTime + NetworkRefreshInterval;
            RefreshNetworkState();
            ApplyEnabledState();
        }

        private bool ConfigureLight()
        {
            // `is null` makes the child search run only when no anchor was ever assigned. The
            // later `== null` also rejects an anchor Unity has destroyed.
            if (_lightAnchor is null)
                _lightAnchor = transform.Find("light_anchor");
            if (_lightAnchor == null)
                return false;

            _light = _lightAnchor.GetComponent<Light>() ?? _lightAnchor.gameObject.AddComponent<Light>();
            _light.type = _exterior ? LightType.Spot : LightType.Point;
            _light.shadows = LightShadows.None;
            _light.renderMode = LightRenderMode.Auto;
            _light.range = _exterior ? 12f : 7f;
            _light.intensity = _exterior ? 2.25f : 1.5f;
            if (_exterior)
                _light.spotAngle = 78f;
            _light.color = _exterior
                ? new Color(0.73f, 0.84f, 1f, 1f)
                : new Color(1f, 0.67f, 0.36f, 1f);
            // A reconfigured light keeps the current on/off state instead of the new component's
            // default.
            ApplyEnabledState();
            return true;
        }

        private void RefreshNetworkState()
        {
            if (_networkView is null)
                _networkView = GetComponent<ZNetView>();
            if (_networkView == null || !_networkView.IsValid())
            {
                _targetEnabled = true;
                return;
            }

            var zdo = _networkView.GetZDO();
            // With no HasStateKey the result is true. With HasStateKey set and EnabledStateKey
            // false, the result is false.
            _targetEnabled = !zdo.GetBool(HasStateKey) || zdo.GetBool(EnabledStateKey, true);
        }

        private void ApplyEnabledState()
        {
            if (_light != null)
                _light.enabled = _targetEnabled;
        }
    }
}
