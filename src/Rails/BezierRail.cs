/*
 * Models one cubic Bezier rail segment so callers can move along it by distance instead of by
 * curve parameter. Rebuild stores the four control points and fills a table of sampled positions
 * and running distances. EvaluateDistance and FindNearestDistance both read that table, so Rebuild
 * must run first and again whenever the points change. EvaluateDistance maps a distance to a
 * parameter by binary search and returns a pose. FindNearestDistance goes the other way,
 * projecting a world point onto the sampled polyline to get a distance.
 */
using UnityEngine;

namespace ValheimRailway.Rails
{
    internal sealed class BezierRail
    {
        /// <summary>
        /// The curve is cut into 256 chords, so both tables hold 257 entries: index 0 is p0 and
        /// index 256 is p3.
        /// </summary>
        private const int Samples = 256;
        private readonly float[] _sampleDistances = new float[Samples + 1];
        private readonly Vector3[] _samplePositions = new Vector3[Samples + 1];
        private Vector3 _p0;
        private Vector3 _p1;
        private Vector3 _p2;
        private Vector3 _p3;

        /// <summary>
        /// This is the summed chord length of the sampled polyline, not an exact arc integral, and
        /// it stays 0 until Rebuild runs.
        /// </summary>
        public float Length { get; private set; }

        public void Rebuild(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            _p0 = p0; _p1 = p1; _p2 = p2; _p3 = p3;
            Length = 0f;
            _samplePositions[0] = p0;
            _sampleDistances[0] = 0f;
            for (int i = 1; i <= Samples; i++)
            {
                float t = i / (float)Samples;
                Vector3 point = EvaluatePosition(t);
                Length += Vector3.Distance(_samplePositions[i - 1], point);
                _samplePositions[i] = point;
                _sampleDistances[i] = Length;
            }
        }

        /// <summary>
        /// The distance is clamped, so out-of-range values give the end poses. With reverse the
        /// tangent is negated, so the pose faces back toward distance zero.
        /// </summary>
        public RailPose EvaluateDistance(float distance, bool reverse)
        {
            float clamped = Mathf.Clamp(distance, 0f, Length);
            float t = DistanceToParameter(clamped);
            Vector3 position = EvaluatePosition(t);
            Vector3 tangent = EvaluateTangent(t);
            if (reverse) tangent = -tangent;
            // The derivative vanishes at an end where a control point equals its neighbour, for
            // example p1 == p0 at t = 0. LookRotation needs a nonzero direction, so a world axis
            // is used instead.
            if (tangent.sqrMagnitude < 0.0001f)
                tangent = reverse ? Vector3.back : Vector3.forward;
            var rotation = Quaternion.LookRotation(tangent.normalized, Vector3.up);
            return new RailPose(position, rotation, tangent.normalized);
        }

        public float FindNearestDistance(Vector3 worldPosition, out float squaredDistance)
        {
            float best = 0f;
            squaredDistance = float.PositiveInfinity;
            for (int i = 0; i < Samples; i++)
            {
                Vector3 a = _samplePositions[i];
                Vector3 ab = _samplePositions[i + 1] - a;
                float denom = ab.sqrMagnitude;
                // The point is projected onto each chord and u is clamped to that chord. A
                // zero-length chord uses its start point.
                float u = denom <= Mathf.Epsilon ? 0f : Mathf.Clamp01(Vector3.Dot(worldPosition - a, ab) / denom);
                Vector3 point = a + ab * u;
                float candidateSq = (worldPosition - point).sqrMagnitude;
                // Only a strictly smaller distance replaces the best, so on a tie the earlier
                // chord wins. The result is interpolated between the chord's table distances by u.
                if (!(candidateSq >= squaredDistance))
                {
                    squaredDistance = candidateSq;
                    best = Mathf.Lerp(_sampleDistances[i], _sampleDistances[i + 1], u);
                }
            }
            return best;
        }

        private float DistanceToParameter(float distance)
        {
            if (Length <= Mathf.Epsilon) return 0f;
            int low = 0;
            int high = Samples;
            // The search ends with _sampleDistances[low] < distance <= _sampleDistances[high]. For
            // example, with samples 10 and 11 at 5.0 and 5.4, a distance of 5.1 gives u = 0.25 and
            // t = 10.25/256.
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (_sampleDistances[middle] < distance) low = middle; else high = middle;
            }
            float span = _sampleDistances[high] - _sampleDistances[low];
            float u = span <= Mathf.Epsilon ? 0f : (distance - _sampleDistances[low]) / span;
            return Mathf.Lerp(low / (float)Samples, high / (float)Samples, u);
        }

        private Vector3 EvaluatePosition(float t)
        {
            float u = 1f - t;
            return u * u * u * _p0 + 3f * u * u * t * _p1 + 3f * u * t * t * _p2 + t * t * t * _p3;
        }

        private Vector3 EvaluateTangent(float t)
        {
            float u = 1f - t;
            return 3f * u * u * (_p1 - _p0) + 6f * u * t * (_p2 - _p1) + 3f * t * t * (_p3 - _p2);
        }
    }
}
