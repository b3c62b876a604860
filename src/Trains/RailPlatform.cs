/*
 * Gives a rider standing on a moving train car a ground to follow. A collider is resolved to a
 * RailPlatform, which reports the car's physics pose and the velocity of any world point on it.
 * That velocity comes from the consist's motion when it supplies one. Otherwise it comes from two
 * pose samples taken on consecutive fixed-time steps, cached so that every query within one step
 * shares a single sample. RailRiderMotionPolicy holds stateless checks that limit how a rider's
 * velocity may follow the carrier. RouteTape records poses by travelled distance and interpolates
 * between them along a bounded stretch of path.
 */
using System.Collections.Generic;
using ValheimRailway.Building;
using UnityEngine;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// Rigid ground platform owned by a live TrainCar. Supplies the carrier
    /// pose and the ground velocity at a world point for riders.
    /// </summary>
    public sealed class RailPlatform : MonoBehaviour
    {
        TrainCar _car;
        TrainConsist _consist;
        Rigidbody _body;
        /// <summary>
        /// The previous and current fixed-step poses. TryGetGroundVelocity maps a point from the
        /// current pose back into the previous pose to measure how far that point moved.
        /// </summary>
        Vector3 _observedPreviousPosition;
        Quaternion _observedPreviousRotation;
        Vector3 _observedPosition;
        Quaternion _observedRotation;
        /// <summary>
        /// Starts as NaN, so the first sample yields a NaN deltaTime. That fails the deltaTime &gt;
        /// 0 test and leaves the velocity invalid until a second step has been sampled.
        /// </summary>
        float _observedTime = float.NaN;
        float _observedDeltaTime;
        bool _observedVelocityValid;

        public TrainCar Car => _car != null ? _car : _car = GetComponent<TrainCar>();

        /// <summary>
        /// Resolves the platform under an enabled, non-trigger collider: either
        /// the carrier's own rigidbody or, for built pieces, the car of their
        /// mounted-piece link. Other colliders yield no platform.
        /// </summary>
        internal static RailPlatform ResolveGroundPlatform(Collider collider)
        {
            // Triggers and disabled colliders never count as ground.
            if (collider == null || !collider.enabled || collider.isTrigger) return null;
            Rigidbody body = collider.attachedRigidbody;
            RailPlatform platform = body != null ? body.GetComponent<RailPlatform>() : null;
            if (platform != null) return platform;
            // Colliders without a platform rigidbody, such as built pieces, reach their car
            // through the nearest MountedPieceLink above them in the hierarchy.
            MountedPieceLink link = collider.GetComponentInParent<MountedPieceLink>();
            return link != null && link.Car != null ? link.Car.GetComponent<RailPlatform>() : null;
        }

        internal void GetPhysicsPose(out Vector3 position, out Quaternion rotation)
        {
            // The rigidbody pose is preferred. The transform is used only when no rigidbody is
            // found.
            if (_body is null) _body = GetComponent<Rigidbody>();
            position = _body != null ? _body.position : transform.position;
            rotation = _body != null ? _body.rotation : transform.rotation;
        }

        internal bool TryGetGroundVelocity(Vector3 worldPoint, out Vector3 velocity)
        {
            // Sampling comes first so the pose history keeps advancing even on steps where the
            // consist answers instead.
            SampleObservedPose();
            if (_consist is null) _consist = GetComponent<TrainConsist>();
            if (_consist != null && _consist.TryGetAuthoritativeMotionVelocity(worldPoint, out velocity))
                return true;
            if (_observedVelocityValid)
            {
                // This is a rigid-body estimate. For example, if the car moved 0.2 m along x in a
                // 0.02 s step without turning, previousPoint is worldPoint minus 0.2 m, so the
                // velocity is (10, 0, 0). When the car rotates, points farther from its origin get
                // larger speeds.
                Vector3 local = Quaternion.Inverse(_observedRotation) * (worldPoint - _observedPosition);
                Vector3 previousPoint = _observedPreviousPosition + _observedPreviousRotation * local;
                velocity = (worldPoint - previousPoint) / _observedDeltaTime;
                // Estimates above 24 m/s or with non-finite parts are discarded and reported as no
                // velocity.
                if (IsFinite(velocity) && velocity.sqrMagnitude <= 24f * 24f) return true;
            }
            velocity = Vector3.zero;
            return false;
        }

        void SampleObservedPose()
        {
            float time = Time.fixedTime;
            // A second call in the same fixed step changes nothing, so the previous pose is not
            // overwritten by the current one.
            if (time == _observedTime) return;
            GetPhysicsPose(out Vector3 position, out Quaternion rotation);
            float deltaTime = time - _observedTime;
            _observedPreviousPosition = _observedPosition;
            _observedPreviousRotation = _observedRotation;
            _observedDeltaTime = deltaTime;
            // The pair counts as valid only when the gap is positive and no longer than max(0.1, 2
            // × fixedDeltaTime), and when the car moved at most 0.75 m and turned at most 15°. A
            // teleport or a skipped step therefore yields no estimate instead of a huge velocity.
            _observedVelocityValid = deltaTime > 0f && deltaTime <= Mathf.Max(0.1f, Time.fixedDeltaTime * 2f) && IsFinite(position) && IsFinite(_observedPosition) && Vector3.Distance(position, _observedPosition) <= 0.75f && Quaternion.Angle(rotation, _observedRotation) <= 15f;
            _observedPosition = position;
            _observedRotation = rotation;
            _observedTime = time;
        }

        static bool IsFinite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    internal static class RailRiderMotionPolicy
    {
        const float MaximumRelativeVelocity = 20f;
        const float MaximumFixedStep = 0.1f;

        /// <summary>
        /// Returns zero unless all inputs are finite, the step lies in (0, 0.1] s, both carrier
        /// vectors are within 64, and the requested change exceeds 20. Otherwise clamp(requested,
        /// 20) plus the result equals the carrier change plus the relative part clamped to 20. For
        /// example, with requested (30,0,0), previous carrier zero and next carrier (15,0,0), the
        /// result is 15 + 15 - 20 = 10. A clamped request of 20 therefore becomes 30.
        /// </summary>
        internal static Vector3 GroundedCarrierClampCorrection(Vector3 requestedVelocityChange, Vector3 previousCarrier, Vector3 nextCarrier, float deltaTime)
        {
            if (!(deltaTime > 0f) || deltaTime > MaximumFixedStep || !IsFinite(requestedVelocityChange) || !IsFinite(previousCarrier) || !IsFinite(nextCarrier) || previousCarrier.sqrMagnitude > 64f * 64f || nextCarrier.sqrMagnitude > 64f * 64f || requestedVelocityChange.sqrMagnitude <= MaximumRelativeVelocity * MaximumRelativeVelocity) return Vector3.zero;
            Vector3 carrierVelocity = nextCarrier - previousCarrier;
            Vector3 relativeVelocity = requestedVelocityChange - carrierVelocity;
            return carrierVelocity + Vector3.ClampMagnitude(relativeVelocity, MaximumRelativeVelocity) - Vector3.ClampMagnitude(requestedVelocityChange, MaximumRelativeVelocity);
        }

        internal static bool CanFollowCarrierChange(Vector3 previous, Vector3 next, float deltaTime)
        {
            // Rejects steps outside (0, 0.1] s, non-finite vectors and carrier vectors with a
            // magnitude above 24.
            if (!(deltaTime > 0f) || deltaTime > MaximumFixedStep || !IsFinite(previous) || !IsFinite(next) || previous.sqrMagnitude > 24f * 24f || next.sqrMagnitude > 24f * 24f) return false;
            // The allowed change scales with the step but never drops below 1. A 0.02 s step
            // allows 1, and a 0.1 s step allows 5.
            float maximum = Mathf.Max(1f, 50f * deltaTime);
            return (next - previous).sqrMagnitude <= maximum * maximum;
        }

        static bool IsFinite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// A path of poses keyed by cumulative distance travelled by the head. Callers read earlier
    /// points on the path by asking for a distance below HeadDistance.
    /// </summary>
    internal sealed class RouteTape
    {
        readonly struct RouteSample
        {
            public RouteSample(double distance, Vector3 position, Quaternion rotation) { Distance = distance; Position = position; Rotation = rotation; }
            public double Distance { get; }
            public Vector3 Position { get; }
            public Quaternion Rotation { get; }
        }

        /// <summary>
        /// Sample distances rise strictly from first to last, and the last sample always sits at
        /// _distance.
        /// </summary>
        readonly LinkedList<RouteSample> _samples = new LinkedList<RouteSample>();
        readonly float _retainedDistance;
        double _distance;
        /// <summary>
        /// At least 10 units of path are kept, whatever value is requested.
        /// </summary>
        public RouteTape(float retainedDistance) { _retainedDistance = Mathf.Max(10f, retainedDistance); }
        public double HeadDistance => _distance;
        public void Reset(Vector3 position, Quaternion rotation)
        {
            _samples.Clear();
            _distance = 0d;
            _samples.AddLast(new RouteSample(_distance, position, rotation));
        }
        public void Seed(Vector3 tailPosition, Quaternion tailRotation, Vector3 headPosition, Quaternion headRotation)
        {
            Reset(tailPosition, tailRotation);
            Append(headPosition, headRotation);
        }
        public void Append(Vector3 position, Quaternion rotation)
        {
            // On an empty tape, the first appended pose becomes the tape's origin at distance 0.
            if (_samples.Last == null) { Reset(position, rotation); return; }
            float step = Vector3.Distance(_samples.Last.Value.Position, position);
            // Moves shorter than 0.01 are dropped, so near-duplicate poses neither add samples nor
            // grow the distance.
            if (step < 0.01f) return;
            _distance += step;
            _samples.AddLast(new RouteSample(_distance, position, rotation));
            // The oldest sample is removed only while the next one is still behind the cutoff.
            // This keeps one sample at or before the cutoff for interpolation. For example, with
            // retained 10, head 25 and samples at 0, 8, 14, 16, the samples at 0 and 8 go, and 14
            // stays.
            double cutoff = _distance - _retainedDistance;
            while (_samples.First?.Next != null && _samples.First.Next.Value.Distance < cutoff) _samples.RemoveFirst();
        }
        public bool TrySample(double distance, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            // Distances outside the retained span return false with an identity rotation.
            if (_samples.First == null || distance < _samples.First.Value.Distance || distance > _distance) return false;
            LinkedListNode<RouteSample> node = _samples.First;
            while (node?.Next != null && node.Next.Value.Distance < distance) node = node.Next;
            // This branch is reached only when the tape holds a single sample.
            if (node?.Next == null) { position = _samples.Last.Value.Position; rotation = _samples.Last.Value.Rotation; return true; }
            RouteSample a = node.Value;
            RouteSample b = node.Next.Value;
            double step = b.Distance - a.Distance;
            // For example, with samples at 4 and 6, a distance of 5 gives t = 0.5. Near-coincident
            // samples use t = 0 to avoid dividing by almost zero.
            float t = step <= 0.0001d ? 0f : (float)((distance - a.Distance) / step);
            position = Vector3.Lerp(a.Position, b.Position, t);
            rotation = Quaternion.Slerp(a.Rotation, b.Rotation, t);
            return true;
        }
    }
}
