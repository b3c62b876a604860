using HarmonyLib;
using UnityEngine;
using ValheimRailway;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// A cubic Bezier rail segment defined by its start, end and control anchor transforms.
    /// </summary>
    public sealed class RailSegment : MonoBehaviour
    {
        [SerializeField] private Transform _start;
        [SerializeField] private Transform _startControl;
        [SerializeField] private Transform _endControl;
        [SerializeField] private Transform _end;

        private readonly BezierRail _curve = new BezierRail();
        private ZNetView _networkView;
        /// <summary>
        /// Starts dirty so the first query builds the curve.
        /// </summary>
        private bool _dirty = true;

        public float Length
        {
            get
            {
                RebuildIfNeeded();
                return _curve.Length;
            }
        }

        /// <summary>
        /// True when the directions at both ends of the segment are nearly aligned.
        /// </summary>
        public bool IsApproximatelyStraight
        {
            get
            {
                var inward = -GetOutboundDirection(RailEndpoint.Start);
                var outbound = GetOutboundDirection(RailEndpoint.End);
                // Both vectors point along travel, so 0.999 accepts ends within about 2.6 degrees
                // of each other.
                return Vector3.Dot(inward, outbound) > 0.999f;
            }
        }

        public Vector3 GetEndpointPosition(RailEndpoint endpoint)
        {
            var end = endpoint == RailEndpoint.Start ? _start : _end;
            return end != null ? end.position : transform.position;
        }

        public Vector3 GetOutboundDirection(RailEndpoint endpoint)
        {
            RebuildIfNeeded();
            return endpoint == RailEndpoint.Start
                ? _curve.EvaluateDistance(0f, true).Tangent
                : _curve.EvaluateDistance(_curve.Length, false).Tangent;
        }

        public RailPose Evaluate(float distance, bool reverse)
        {
            RebuildIfNeeded();
            // Reverse distances count from the end: on a 10 m segment, distance 3 reversed samples
            // local distance 7.
            var local = reverse ? _curve.Length - distance : distance;
            return _curve.EvaluateDistance(local, reverse);
        }

        public float FindNearestDistance(Vector3 worldPosition, out float squaredDistance)
        {
            RebuildIfNeeded();
            return _curve.FindNearestDistance(worldPosition, out squaredDistance);
        }

        public bool TryGetNetworkId(out ZDOID id)
        {
            // is null tests only the C# reference; the following != also applies Unity's
            // destroyed-object check.
            if (_networkView is null) _networkView = GetComponent<ZNetView>();
            if (_networkView != null && _networkView.IsValid())
            {
                id = _networkView.GetZDO().m_uid;
                return !id.IsNone();
            }
            id = ZDOID.None;
            return false;
        }

        /// <summary>Programmatic setup of the anchor transforms.</summary>
        public void Configure(
            Transform start,
            Transform startControl,
            Transform endControl,
            Transform end)
        {
            _start = start;
            _startControl = startControl;
            _endControl = endControl;
            _end = end;
            _dirty = true;
            RailRegistry.NotifyGeometryChanged(this);
        }

        private void OnEnable()
        {
            ResolvePrefabAnchors();
            _dirty = true;
            // Start registers again without the scene check.
            if (gameObject.scene.IsValid()) RailRegistry.Register(this);
        }

        private void Start() { RailRegistry.Register(this); }
        private void OnDisable() { RailRegistry.Unregister(this); }
        private void OnValidate() { _dirty = true; }

        private void RebuildIfNeeded()
        {
            if (!_dirty) return;
            var wsStart = _start != null ? _start.position : transform.position;
            // Without an end anchor the segment runs 4 units along the object's forward axis.
            var wsEnd = _end != null ? _end.position : transform.position + transform.forward * 4f;
            // Missing control points sit one third of the chord from their anchor, so a 12 m chord
            // gets 4 m handles; with both on the chord the curve is a straight line.
            var handleLength = Vector3.Distance(wsStart, wsEnd) / 3f;
            var wsStartControl = _startControl != null
                ? _startControl.position
                : wsStart + (_start != null ? _start.forward : (wsEnd - wsStart).normalized)
                    * handleLength;
            var wsEndControl = _endControl != null
                ? _endControl.position
                : wsEnd - (_end != null ? _end.forward : (wsEnd - wsStart).normalized) * handleLength;
            _curve.Rebuild(wsStart, wsStartControl, wsEndControl, wsEnd);
            _dirty = false;
        }

        private void ResolvePrefabAnchors()
        {
            // Find with a plain name searches direct children only.
            if (_start is null) _start = transform.Find("snap_start");
            if (_startControl is null) _startControl = transform.Find("control_start");
            if (_endControl is null) _endControl = transform.Find("control_end");
            if (_end is null) _end = transform.Find("snap_end");
        }
    }
}
