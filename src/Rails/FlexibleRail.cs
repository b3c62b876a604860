/*
 * Builds a closure rail as one cubic Bezier between two open rail endpoints, stores it on the
 * network object, and moves the prefab's child anchors, rail boxes, sleepers and trestles to
 * follow it. A fit picks the anchor endpoint, finds a second open endpoint near the other ghost
 * end, builds and checks the curve, converts it to local space, then claims ownership and writes
 * four points plus a revision. On enable, start and a throttled update, the stored revision is
 * compared with the last one applied, and the authored curve is used whenever stored data is
 * absent or invalid. Loaded-train parts are checked separately against their saved records.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// Generates a continuous rail between two anchors from one persisted or prefab-authored cubic Bezier.
    /// The main type owns prefab validation and replicated persistence; FlexibleRailGeometry and
    /// FlexibleRailCurve are side-effect-free helpers.
    /// </summary>
    public sealed class FlexibleRail : MonoBehaviour
    {
        /// <summary>
        /// Appears in the error logged when the prefab's own child layout fails validation.
        /// </summary>
        public const string PrefabName = "VR_TrackFlexible";
        /// <summary>
        /// Set to true only once a fitted shape has been written; absent or false means the
        /// authored curve is shown.
        /// </summary>
        internal const string HasShapeKey       = "VR_FlexibleRailHasShape";
        internal const string StartKey          = "VR_FlexibleRailStart";
        internal const string StartControlKey   = "VR_FlexibleRailStartControl";
        internal const string EndControlKey     = "VR_FlexibleRailEndControl";
        internal const string EndKey            = "VR_FlexibleRailEnd";
        /// <summary>
        /// Bumped on every fit; each client re-reads the shape only when this differs from the
        /// revision it last applied.
        /// </summary>
        internal const string RevisionKey       = "VR_FlexibleRailRevision";
        /// <summary>
        /// Maximum distance in metres from a ghost endpoint to an open endpoint for that endpoint
        /// to count as the anchor.
        /// </summary>
        private const float AnchoredEndpointDistance = 0.5f;
        /// <summary>
        /// Search radius around the opposite ghost end for the endpoint the closure must reach.
        /// </summary>
        private const float MaximumFreeEndpointAdjustment = 3f;
        /// <summary>
        /// Lets the start end win a near tie when both ghost ends find an anchor.
        /// </summary>
        private const float EndpointChoiceTolerance = 0.025f;
        /// <summary>
        /// Lateral offset of each rail from the curve centreline.
        /// </summary>
        private const float GaugeHalfWidth      = 0.75f;
        private const float RailHeight          = 0.12f;
        /// <summary>
        /// Fixed local height where trestle legs begin, whatever the curve height.
        /// </summary>
        private const float TrestleBaseline     = -1.8f;
        private const float NetworkRefreshInterval = 0.25f;

        private RailSegment _segment;
        private ZNetView _networkView;
        private Transform _start;
        private Transform _startControl;
        private Transform _endControl;
        private Transform _end;
        /// <summary>
        /// Holds a meaningful value only while _authoredCurveCaptured is true.
        /// </summary>
        private FlexibleRailCurve _authoredCurve;
        private bool _authoredCurveCaptured;
        /// <summary>
        /// int.MinValue means nothing has been applied yet; 0 marks the authored default shown
        /// without network state or with an absent revision.
        /// </summary>
        private int _appliedRevision = int.MinValue;
        /// <summary>
        /// Keeps the invalid-shape warning to one per component instance.
        /// </summary>
        private bool _loggedInvalidStoredShape;
        private float _nextNetworkRefresh;

        /// <summary>
        /// Interprets the ghost as a continuation of its first open anchor, fits one closure through the far end and
        /// persists the replicated shape only after both endpoints and signed tangents prove valid.
        /// </summary>
        public bool TryFitAfterPlacement(out string reason)
        {
            // Caches the components and the four anchor children; fails if any is missing.
            if (!ResolveRequiredParts(out reason) || _segment == null)
            {
                return false;
            }

            // Accept a click at either open end: whichever free endpoint is nearest the ghost becomes the
            // anchor, and the other becomes the closure target.
            Vector3 ghostStart = _segment.GetEndpointPosition(RailEndpoint.Start);
            Vector3 ghostEnd = _segment.GetEndpointPosition(RailEndpoint.End);
            // Each ghost end looks for its own nearest open endpoint, excluding this segment
            // itself.
            bool anchorNearStart = RailRegistry.TryFindNearestOpenEndpoint(
                ghostStart, AnchoredEndpointDistance, _segment, null,
                out RailSegment nearStartAnchor, out RailEndpoint nearStartAnchorEnd,
                out float nearStartError);
            bool anchorNearEnd = RailRegistry.TryFindNearestOpenEndpoint(
                ghostEnd, AnchoredEndpointDistance, _segment, null,
                out RailSegment nearEndAnchor, out RailEndpoint nearEndAnchorEnd, out float nearEndError);
            if (!anchorNearStart && !anchorNearEnd)
            {
                reason = $"snap one end within {AnchoredEndpointDistance:0.0} m of an open rail endpoint";
                return false;
            }

            // Example: start error 0.30 m and end error 0.32 m gives 0.30 <= 0.345, so the start
            // is anchored; with start 0.36 m it is not, and the end is anchored. If only one end
            // found an anchor, that end wins.
            bool startIsAnchored = anchorNearStart
                && (!anchorNearEnd || nearStartError <= nearEndError + EndpointChoiceTolerance);
            RailSegment anchorSegment = startIsAnchored ? nearStartAnchor : nearEndAnchor;
            RailEndpoint anchorEndpoint = startIsAnchored ? nearStartAnchorEnd : nearEndAnchorEnd;
            if (anchorSegment == null)
            {
                reason = "the snapped anchor rail is no longer available";
                return false;
            }

            RailSegment otherSegment;
            RailEndpoint otherEndpoint;
            float otherError;
            // Excludes both this segment and the whole anchor segment, so the closure cannot end
            // on either end of the rail it started from.
            if (!RailRegistry.TryFindNearestOpenEndpoint(
                    _segment.GetEndpointPosition(startIsAnchored ? RailEndpoint.End : RailEndpoint.Start),
                    MaximumFreeEndpointAdjustment, _segment, anchorSegment,
                    out otherSegment, out otherEndpoint, out otherError) || otherSegment == null)
            {
                reason = $"put the other open endpoint within {MaximumFreeEndpointAdjustment:0.0} m of the free end";
                return false;
            }

            Vector3 absoluteStart, absoluteStartTangent, absoluteEndTangent, absoluteEnd;
            // TryCreate needs both tangents pointing from Start toward End. The outbound direction
            // at the curve start already points into the gap; the one at the curve end points back
            // across it, so it is negated.
            if (startIsAnchored)
            {
                absoluteStart = anchorSegment.GetEndpointPosition(anchorEndpoint);
                absoluteStartTangent = anchorSegment.GetOutboundDirection(anchorEndpoint);
                absoluteEnd = otherSegment.GetEndpointPosition(otherEndpoint);
                absoluteEndTangent = -otherSegment.GetOutboundDirection(otherEndpoint);
            }
            else
            {
                absoluteStart = otherSegment.GetEndpointPosition(otherEndpoint);
                absoluteStartTangent = otherSegment.GetOutboundDirection(otherEndpoint);
                absoluteEnd = anchorSegment.GetEndpointPosition(anchorEndpoint);
                absoluteEndTangent = -anchorSegment.GetOutboundDirection(anchorEndpoint);
            }
            // The curve is first built and checked in world space, from the real endpoint
            // positions.
            if (!FlexibleRailGeometry.TryCreate(
                    absoluteStart, absoluteStartTangent, absoluteEndTangent, absoluteEnd,
                    out FlexibleRailCurve absoluteCurve, out reason))
            {
                return false;
            }

            // The anchors are positioned through localPosition and the ZDO stores local values, so
            // the points move into this rail's frame.
            FlexibleRailCurve localCurve = new FlexibleRailCurve(
                transform.InverseTransformPoint(absoluteCurve.Start),
                transform.InverseTransformPoint(absoluteCurve.StartControl),
                transform.InverseTransformPoint(absoluteCurve.EndControl),
                transform.InverseTransformPoint(absoluteCurve.End));
            // Validated again in the local frame, because that is what a later read-back
            // validates; chord length and grade can differ there if the transform is rotated or
            // scaled.
            if (!FlexibleRailGeometry.TryValidate(localCurve, out reason))
            {
                return false;
            }

            if (_networkView == null)
            {
                _networkView = GetComponent<ZNetView>();
            }
            if (_networkView == null || !_networkView.IsValid())
            {
                reason = "the closure rail has no valid network state";
                return false;
            }
            // Only the owner may write the ZDO; ownership is claimed and then checked again in
            // case the claim did not take.
            if (!_networkView.IsOwner())
            {
                _networkView.ClaimOwnership();
            }
            if (!_networkView.IsOwner())
            {
                reason = "the closure rail could not claim ownership to persist its shape";
                return false;
            }

            ZDO zdo = _networkView.GetZDO();
            // An absent revision reads as 0, so the first fit stores 1; Math.Max keeps the stored
            // value at least 1.
            int revision = Math.Max(1, zdo.GetInt(RevisionKey, 0) + 1);
            zdo.Set(StartKey, localCurve.Start);
            zdo.Set(StartControlKey, localCurve.StartControl);
            zdo.Set(EndControlKey, localCurve.EndControl);
            zdo.Set(EndKey, localCurve.End);
            zdo.Set(HasShapeKey, true);
            zdo.Set(RevisionKey, revision);
            // Applied locally at once and recorded, so the next poll sees a matching revision and
            // does not rebuild again.
            ApplyCurve(localCurve);
            _appliedRevision = revision;
            reason = string.Empty;
            RailwayLog.Info($"{name} fitted a closure rail: chord={Vector3.Distance(absoluteStart, absoluteEnd):0.00} m, "
                + $"free-end adjustment={otherError:0.00} m.");
            return true;
        }

        /// <summary>
        /// Captures the authored layout before anything can move the anchor children.
        /// </summary>
        private void Awake()
        {
            CaptureAuthoredCurve();
        }

        /// <summary>
        /// Capturing again is a no-op once it has succeeded; re-enabling also picks up any revision
        /// written while the rail was disabled.
        /// </summary>
        private void OnEnable()
        {
            CaptureAuthoredCurve();
            TryApplyPersistedShape();
        }

        private void Start()
        {
            // Apply the persisted shape at Start so the local frame matches the stored curve.
            TryApplyPersistedShape();
        }

        /// <summary>
        /// Polls the ZDO every 0.25 s of unscaled time rather than every frame, so a time scale of
        /// zero does not stop updates.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _nextNetworkRefresh)
            {
                return;
            }
            _nextNetworkRefresh = Time.unscaledTime + NetworkRefreshInterval;
            TryApplyPersistedShape();
        }

        /// <summary>
        /// Looks up the named direct children lazily and keeps them cached. The network view is
        /// fetched here too but is not required for success.
        /// </summary>
        private bool ResolveRequiredParts(out string reason)
        {
            if (_segment == null)
            {
                _segment = GetComponent<RailSegment>();
            }
            if (_networkView == null)
            {
                _networkView = GetComponent<ZNetView>();
            }
            if (_start == null)
            {
                _start = transform.Find("snap_start");
            }
            if (_startControl == null)
            {
                _startControl = transform.Find("control_start");
            }
            if (_endControl == null)
            {
                _endControl = transform.Find("control_end");
            }
            if (_end == null)
            {
                _end = transform.Find("snap_end");
            }

            if (_segment == null || _start == null || _startControl == null || _endControl == null || _end == null)
            {
                reason = "the closure prefab is missing RailSegment or its four direct-child anchors";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        private void CaptureAuthoredCurve()
        {
            // Capture the authored baseline once so placement and persistence fall back to its cubic.
            if (_authoredCurveCaptured || !ResolveRequiredParts(out string prerequisiteFailure))
            {
                return;
            }

            // Reads the child positions as authored in the prefab. The captured flag is set only
            // after validation passes, so an invalid layout stays uncaptured and persisted shapes
            // are then never applied.
            _authoredCurve = new FlexibleRailCurve(
                _start.localPosition,
                _startControl.localPosition,
                _endControl.localPosition,
                _end.localPosition);
            if (!FlexibleRailGeometry.TryValidate(_authoredCurve, out string failure))
            {
                RailwayLog.Error($"{PrefabName} has invalid authored geometry: {failure}.");
                return;
            }
            _authoredCurveCaptured = true;
            ApplyCurve(_authoredCurve);
        }

        private void TryApplyPersistedShape()
        {
            // Nothing is applied until a valid authored curve exists to fall back on.
            if (!ResolveRequiredParts(out string reason) || !_authoredCurveCaptured)
            {
                return;
            }
            if (_networkView == null)
            {
                _networkView = GetComponent<ZNetView>();
            }
            if (_networkView == null || !_networkView.IsValid())
            {
                // Without network state, the authored curve is applied once and marked as revision
                // 0, so later polls skip it.
                if (_appliedRevision == int.MinValue)
                {
                    ApplyCurve(_authoredCurve);
                    _appliedRevision = 0;
                }
                return;
            }

            ZDO zdo = _networkView.GetZDO();
            // A ZDO with no revision reads 0. That matches the 0 set by the offline default, so
            // the authored curve already shown is not rebuilt.
            int revision = zdo.GetInt(RevisionKey, 0);
            if (revision == _appliedRevision)
            {
                return;
            }
            if (!zdo.GetBool(HasShapeKey, false))
            {
                // Absent or explicitly false shape state is the authored default, not invalid persistence.
                ApplyCurve(_authoredCurve);
                // The revision is recorded even for the default, so the next poll does nothing
                // until a fit bumps it.
                _appliedRevision = revision;
                return;
            }

            // All four points must be present; a partial write counts as invalid.
            if (!zdo.GetVec3(StartKey, out Vector3 storedStart)
                || !zdo.GetVec3(StartControlKey, out Vector3 storedStartControl)
                || !zdo.GetVec3(EndControlKey, out Vector3 storedEndControl)
                || !zdo.GetVec3(EndKey, out Vector3 storedEnd))
            {
                ApplyStoredShapeFallback(revision, "one or more control points are absent");
                return;
            }

            // Stored points are already in the rail's local frame, so they are used unchanged.
            FlexibleRailCurve curve = new FlexibleRailCurve(
                storedStart, storedStartControl, storedEndControl, storedEnd);
            if (!FlexibleRailGeometry.TryValidate(curve, out string invalidReason))
            {
                // Fall back to the authored shape rather than sampling a corrupt ZDO.
                ApplyStoredShapeFallback(revision, invalidReason);
                return;
            }
            ApplyCurve(curve);
            _appliedRevision = revision;
        }

        /// <summary>
        /// Records the revision, so the same bad data is not re-read on every poll until a newer
        /// fit replaces it.
        /// </summary>
        private void ApplyStoredShapeFallback(int revision, string reason)
        {
            ApplyCurve(_authoredCurve);
            _appliedRevision = revision;
            if (_loggedInvalidStoredShape)
            {
                return;
            }
            _loggedInvalidStoredShape = true;
            RailwayLog.Warning($"{name} ignored an invalid stored flexible-rail shape: {reason}.");
        }

        private void ApplyCurve(FlexibleRailCurve curve)
        {
            if (!ResolveRequiredParts(out string reason) || _segment == null)
            {
                return;
            }

            // Every shape change, authored, persisted or freshly fitted, goes through here, so
            // anchors, segment and visuals stay in step.
            _start.localPosition = curve.Start;
            _startControl.localPosition = curve.StartControl;
            _endControl.localPosition = curve.EndControl;
            _end.localPosition = curve.End;

            // Both endpoints face along the curve: the start along its first handle, the end along its last.
            Vector3 tangentToStartControl = curve.StartControl - curve.Start;
            Vector3 tangentToEnd = curve.End - curve.EndControl;
            _start.localRotation = SafeLookRotation(tangentToStartControl);
            // Each control handle takes the rotation of the endpoint beside it.
            _startControl.localRotation = _start.localRotation;
            _endControl.localRotation = SafeLookRotation(tangentToEnd);
            _end.localRotation = _endControl.localRotation;
            // Handed to the segment only after all positions and rotations are final.
            _segment.Configure(_start, _startControl, _endControl, _end);

            RebuildRailAndSleeperVisuals(curve);
            RebuildTrestleGeometry(curve);
        }

        private void RebuildRailAndSleeperVisuals(FlexibleRailCurve curve)
        {
            // Each rail piece spans one slice of the curve; sleepers are spread evenly along it.
            List<Transform> leftRails = FindDirectChildren("rail_left");
            List<Transform> rightRails = FindDirectChildren("rail_right");
            // Rails are paired by sibling order, and any unmatched extra rail on one side is left
            // untouched.
            int segmentCount = Math.Min(leftRails.Count, rightRails.Count);
            for (int index = 0; index < segmentCount; index++)
            {
                // Example with 4 pairs: piece 1 spans t 0.25 to 0.5. Its centre is the midpoint of
                // that slice's chord, and its heading is the tangent at t 0.375.
                float start = index / (float)segmentCount;
                float end = (index + 1f) / segmentCount;
                float metricMidpoint = (start + end) * 0.5f;
                Vector3 queryStart = curve.EvaluatePosition(start);
                Vector3 queryEnd = curve.EvaluatePosition(end);
                Vector3 center = (queryStart + queryEnd) * 0.5f;
                Quaternion rotation = SafeLookRotation(curve.EvaluateTangent(metricMidpoint));
                Vector3 lateral = rotation * Vector3.right;
                Vector3 vertical = rotation * Vector3.up;
                // Each piece is stretched 4% past its chord, so neighbouring pieces overlap at
                // their joints.
                float length = Vector3.Distance(queryStart, queryEnd) * 1.04f;
                // Offsets follow the tangent frame's own right and up, so the rails tilt with the
                // curve on a grade.
                SetBox(leftRails[index], center - lateral * GaugeHalfWidth + vertical * RailHeight, rotation, length);
                SetBox(rightRails[index], center + lateral * GaugeHalfWidth + vertical * RailHeight, rotation, length);
            }

            List<Transform> sleepers = FindDirectChildrenWithPrefix("visual_sleeper_");
            for (int index = 0; index < sleepers.Count; index++)
            {
                // Sleepers sit at the centres of equal parameter slices, e.g. with 8 sleepers at t
                // 0.0625, 0.1875 and so on. That spacing is in curve parameter, not arc length.
                float fraction = (index + 0.5f) / sleepers.Count;
                Quaternion rotation = SafeLookRotation(curve.EvaluateTangent(fraction));
                sleepers[index].localPosition = curve.EvaluatePosition(fraction) + (rotation * Vector3.up) * 0.02f;
                sleepers[index].localRotation = rotation;
            }
        }

        private void RebuildTrestleGeometry(FlexibleRailCurve curve)
        {
            // Ordinal ordering sorts index strings as text, so "10" comes before "2"; trestle
            // order along the curve follows that text order.
            SortedDictionary<string, TrestleParts> groupedParts = new SortedDictionary<string, TrestleParts>(StringComparer.Ordinal);
            foreach (Transform child in transform)
            {
                if (!child.name.StartsWith("visual_trestle_", StringComparison.Ordinal))
                {
                    continue;
                }
                int indexStart = "visual_trestle_".Length;
                // Names follow visual_trestle_<index>_<part>; a name without a second underscore
                // or with an empty index is skipped.
                int indexEnd = child.name.IndexOf('_', indexStart);
                if (indexEnd <= indexStart)
                {
                    continue;
                }
                string index = child.name.Substring(indexStart, indexEnd - indexStart);
                // The group is created before the suffix is checked, so a child with an
                // unrecognised suffix still adds a trestle slot to the spacing.
                if (!groupedParts.TryGetValue(index, out TrestleParts parts))
                {
                    parts = new TrestleParts();
                    groupedParts.Add(index, parts);
                }
                switch (child.name.Substring(indexEnd + 1))
                {
                    case "crossbeam": parts.Crossbeam = child; break;
                    case "leg_left": parts.LeftLeg = child; break;
                    case "leg_right": parts.RightLeg = child; break;
                    case "brace_left_to_right": parts.LeftToRightBrace = child; break;
                    case "brace_right_to_left": parts.RightToLeftBrace = child; break;
                }
            }

            int trestleIndex = 0;
            foreach (KeyValuePair<string, TrestleParts> entry in groupedParts)
            {
                // Same centred spacing as the sleepers, one slot per index group.
                float fraction = (trestleIndex + 0.5f) / groupedParts.Count;
                Vector3 queryPoint = curve.EvaluatePosition(fraction);
                // Only the horizontal heading is used, so trestles stay upright on grades; a
                // vertical tangent falls back to local forward.
                Vector3 horizontalTangent = Vector3.ProjectOnPlane(curve.EvaluateTangent(fraction), Vector3.up).normalized;
                if (horizontalTangent.sqrMagnitude < 0.0001f)
                {
                    horizontalTangent = Vector3.forward;
                }
                Quaternion frame = Quaternion.LookRotation(horizontalTangent, Vector3.up);
                Vector3 lateral = frame * Vector3.right;
                // The crossbeam sits one rail height below the curve point, and the leg tops sit
                // 0.82 m to each side and 0.09 m lower.
                Vector3 rail = queryPoint + Vector3.down * RailHeight;
                Vector3 leftGround = rail - lateral * 0.82f + Vector3.down * 0.09f;
                Vector3 rightGround = rail + lateral * 0.82f + Vector3.down * 0.09f;
                // Leg bases drop to the fixed baseline, so legs lengthen as the curve rises.
                Vector3 leftBase = new Vector3(leftGround.x, TrestleBaseline, leftGround.z);
                Vector3 rightBase = new Vector3(rightGround.x, TrestleBaseline, rightGround.z);
                TrestleParts parts = entry.Value;
                if (parts.Crossbeam != null)
                {
                    parts.Crossbeam.localPosition = rail;
                    parts.Crossbeam.localRotation = frame;
                }
                SetBeamBetween(parts.LeftLeg, leftBase, leftGround, 0.14f);
                SetBeamBetween(parts.RightLeg, rightBase, rightGround, 0.14f);
                // Braces cross diagonally from one base, raised 0.18 m, to the opposite leg top,
                // lowered 0.08 m.
                SetBeamBetween(parts.LeftToRightBrace, leftBase + Vector3.up * 0.18f, rightGround + Vector3.down * 0.08f, 0.08f);
                SetBeamBetween(parts.RightToLeftBrace, rightBase + Vector3.up * 0.18f, leftGround + Vector3.down * 0.08f, 0.08f);
                ++trestleIndex;
            }
        }

        /// <summary>
        /// Matches exact names only; sorting by sibling index gives a stable order for pairing left
        /// and right rails.
        /// </summary>
        private List<Transform> FindDirectChildren(string exactName)
        {
            List<Transform> children = new List<Transform>();
            foreach (Transform child in transform)
            {
                if (string.Equals(child.name, exactName, StringComparison.Ordinal))
                {
                    children.Add(child);
                }
            }
            children.Sort(CompareSiblingIndex);
            return children;
        }

        private List<Transform> FindDirectChildrenWithPrefix(string prefix)
        {
            List<Transform> children = new List<Transform>();
            foreach (Transform child in transform)
            {
                if (child.name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    children.Add(child);
                }
            }
            children.Sort(CompareSiblingIndex);
            return children;
        }

        private static int CompareSiblingIndex(Transform left, Transform right)
        {
            return left.GetSiblingIndex().CompareTo(right.GetSiblingIndex());
        }

        /// <summary>
        /// Only the z scale changes, so the authored cross-section in x and y is kept.
        /// </summary>
        private static void SetBox(Transform part, Vector3 localPosition, Quaternion localRotation, float length)
        {
            part.localPosition = localPosition;
            part.localRotation = localRotation;
            Vector3 scale = part.localScale;
            scale.z = length;
            part.localScale = scale;
        }

        /// <summary>
        /// Missing parts are skipped. A span shorter than 0.01 m hides the beam, and any other span
        /// shows it again.
        /// </summary>
        private static void SetBeamBetween(Transform beam, Vector3 start, Vector3 end, float thickness)
        {
            if (beam == null)
            {
                return;
            }
            Vector3 delta = end - start;
            if (delta.sqrMagnitude < 0.0001f)
            {
                beam.gameObject.SetActive(false);
                return;
            }
            beam.gameObject.SetActive(true);
            beam.localPosition = (start + end) * 0.5f;
            // Turns local up onto the span; the y scale becomes the span length and x and z the
            // thickness.
            beam.localRotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
            beam.localScale = new Vector3(thickness, delta.magnitude, thickness);
        }

        /// <summary>
        /// A near-zero tangent gives identity. Within about 11.5 degrees of vertical, forward
        /// replaces up as the up hint, because LookRotation with a parallel up vector is
        /// degenerate.
        /// </summary>
        private static Quaternion SafeLookRotation(Vector3 tangent)
        {
            if (tangent.sqrMagnitude < 0.0001f)
            {
                return Quaternion.identity;
            }
            Vector3 forward = tangent.normalized;
            Vector3 upwards = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(forward, upwards);
        }

        /// <summary>
        /// Any slot may stay null when a group lacks that part; the crossbeam is null-checked and
        /// SetBeamBetween ignores null.
        /// </summary>
        private sealed class TrestleParts
        {
            internal Transform Crossbeam;
            internal Transform LeftLeg;
            internal Transform RightLeg;
            internal Transform LeftToRightBrace;
            internal Transform RightToLeftBrace;
        }
    }

    /// <summary>
    /// Limits and construction rules shared by fitting and by reading stored shapes.
    /// </summary>
    internal static class FlexibleRailGeometry
    {
        internal const float MinimumChordLength = 1.5f;
        internal const float MaximumChordLength = 7f;
        internal const float MaximumGradeDegrees = 30f;
        internal const float MaximumEndpointAngleDegrees = 70f;
        /// <summary>
        /// The sampled curve may be at most 1.75 times its chord, e.g. 7 m for a 4 m gap.
        /// </summary>
        internal const float MaximumLengthRatio = 1.75f;
        private const int ValidationSamples = 32;
        /// <summary>
        /// Each handle is 0.38 of the chord, e.g. 1.9 m handles for a 5 m gap.
        /// </summary>
        private const float HandleLengthRatio = 0.38f;
        /// <summary>
        /// Every sampled tangent must lie within about 81 degrees of the chord direction.
        /// </summary>
        private const float MinimumForwardProgressDot = 0.15f;

        internal static bool TryCreate(
            Vector3 start,
            Vector3 startTangent,
            Vector3 endTangent,
            Vector3 end,
            out FlexibleRailCurve curve,
            out string reason)
        {
            curve = default(FlexibleRailCurve);
            if (!IsFinite(start) || !IsFinite(startTangent) || !IsFinite(endTangent) || !IsFinite(end))
            {
                reason = "an endpoint or tangent is not finite";
                return false;
            }

            Vector3 chord = end - start;
            float chordLength = chord.magnitude;
            if (chordLength < MinimumChordLength || chordLength > MaximumChordLength)
            {
                reason = $"the gap must be {MinimumChordLength:0.0}-{MaximumChordLength:0.0} m long";
                return false;
            }
            float horizontalLength = new Vector2(chord.x, chord.z).magnitude;
            // Grade is rise over horizontal run. Example: 2 m rise over 4 m gives 26.6 degrees and
            // passes; 3 m over 4 m gives 36.9 degrees and fails.
            if (Mathf.Atan2(Mathf.Abs(chord.y), horizontalLength) * Mathf.Rad2Deg > MaximumGradeDegrees)
            {
                reason = $"the gap grade exceeds {MaximumGradeDegrees:0} degrees";
                return false;
            }
            if (startTangent.sqrMagnitude < 0.0001f || endTangent.sqrMagnitude < 0.0001f)
            {
                reason = "an endpoint tangent has no direction";
                return false;
            }

            Vector3 forward = chord / chordLength;
            startTangent.Normalize();
            endTangent.Normalize();
            // cos 70 degrees is about 0.342; a tangent whose dot with the chord falls below this
            // is rejected.
            float minimumAngleDot = Mathf.Cos(MaximumEndpointAngleDegrees * Mathf.Deg2Rad);
            if (Vector3.Dot(startTangent, forward) < minimumAngleDot
                || Vector3.Dot(endTangent, forward) < minimumAngleDot)
            {
                reason = $"an endpoint turns more than {MaximumEndpointAngleDegrees:0} degrees into the gap";
                return false;
            }

            float handleLength = chordLength * HandleLengthRatio;
            curve = new FlexibleRailCurve(
                start,
                start + startTangent * handleLength,
                end - endTangent * handleLength,
                end);
            // Catches what the endpoint checks cannot see, such as a curve that folds back or runs
            // too long between them.
            if (!TryValidate(curve, out reason))
            {
                curve = default(FlexibleRailCurve);
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks any four points, so it also guards shapes read back from the ZDO and the prefab's
        /// authored layout.
        /// </summary>
        internal static bool TryValidate(FlexibleRailCurve curve, out string reason)
        {
            if (!IsFinite(curve.Start) || !IsFinite(curve.StartControl)
                || !IsFinite(curve.EndControl) || !IsFinite(curve.End))
            {
                reason = "a stored control point is not finite";
                return false;
            }

            Vector3 chord = curve.End - curve.Start;
            float chordLength = chord.magnitude;
            if (chordLength < MinimumChordLength || chordLength > MaximumChordLength)
            {
                reason = "the stored chord length is outside the safe range";
                return false;
            }
            float horizontalLength = new Vector2(chord.x, chord.z).magnitude;
            if (Mathf.Atan2(Mathf.Abs(chord.y), horizontalLength) * Mathf.Rad2Deg > MaximumGradeDegrees)
            {
                reason = "the stored grade is outside the safe range";
                return false;
            }
            Vector3 forward = chord / chordLength;
            Vector3 previous = curve.Start;
            float length = 0f;
            // Samples 33 points, t = 0 to 1 inclusive.
            for (int sample = 0; sample <= ValidationSamples; ++sample)
            {
                float fraction = sample / (float)ValidationSamples;
                Vector3 point = curve.EvaluatePosition(fraction);
                Vector3 tangent = curve.EvaluateTangent(fraction);
                // A zero or backward-leaning tangent anywhere marks a loop or cusp.
                if (!IsFinite(point) || !IsFinite(tangent) || tangent.sqrMagnitude < 0.0001f
                    || Vector3.Dot(tangent.normalized, forward) < MinimumForwardProgressDot)
                {
                    reason = "the generated curve folds back on itself";
                    return false;
                }
                if (sample > 0)
                {
                    // Sums a 32-piece polyline as the length estimate.
                    length += Vector3.Distance(previous, point);
                }
                previous = point;
            }
            if (length > chordLength * MaximumLengthRatio)
            {
                reason = "the generated curve is too long for its endpoint gap";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Immutable cubic Bezier; t runs from 0 at Start to 1 at End and is not proportional to arc
    /// length.
    /// </summary>
    internal readonly struct FlexibleRailCurve
    {
        internal FlexibleRailCurve(Vector3 start, Vector3 startControl, Vector3 endControl, Vector3 end)
        {
            Start = start;
            StartControl = startControl;
            EndControl = endControl;
            End = end;
        }

        internal Vector3 Start { get; }

        internal Vector3 StartControl { get; }

        internal Vector3 EndControl { get; }

        internal Vector3 End { get; }

        /// <summary>
        /// Bernstein form of the cubic: t = 0 returns Start exactly, t = 1 returns End.
        /// </summary>
        internal Vector3 EvaluatePosition(float fraction)
        {
            float inverse = 1f - fraction;
            return inverse * inverse * inverse * Start
                + 3f * inverse * inverse * fraction * StartControl
                + 3f * inverse * fraction * fraction * EndControl
                + fraction * fraction * fraction * End;
        }

        /// <summary>
        /// Derivative of the cubic; at t = 0 it equals three times the first handle, and at t = 1
        /// three times the last.
        /// </summary>
        internal Vector3 EvaluateTangent(float fraction)
        {
            float inverse = 1f - fraction;
            return 3f * inverse * inverse * (StartControl - Start)
                + 6f * inverse * fraction * (EndControl - StartControl)
                + 3f * fraction * fraction * (End - EndControl);
        }
    }

    /// <summary>
    /// Checks that a loaded train object still matches its snapshot record before a summon,
    /// returning the first reason it fails.
    /// </summary>
    internal static class LoadedTrainSummon
    {
        internal static bool Validate(
            EmptyTrainWorldSnapshot.Record record,
            GameObject obj,
            out string reason)
        {
            ZNetView view = obj.GetComponent<ZNetView>();
            // The view must hold the same ZDO instance as the record, the object must be active
            // with unit scale and a valid animation hierarchy, and its transform pose must match
            // the saved one.
            if (view == null || !view.IsValid() || !ReferenceEquals(view.GetZDO(), record.Zdo)
                || !obj.activeInHierarchy || !RailSwitchSafetyMath.HasUnitHierarchyScale(obj.transform)
                || !AnimatedFurnitureBounds.HasSafeAnimationHierarchy(obj)
                || !ValheimRailway.Trains.TrainConsist.OwnerlessPoseMatchesSaved(
                    obj.transform.position, obj.transform.rotation, record.Zdo))
            {
                reason = "A loaded train part is still synchronizing. Wait for it to settle.";
                return false;
            }
            Rigidbody body = obj.GetComponent<Rigidbody>();
            // A part with a rigidbody must also be kinematic, detecting collisions, and posed as
            // saved.
            if (body != null && (!body.isKinematic || !body.detectCollisions
                || !ValheimRailway.Trains.TrainConsist.OwnerlessPoseMatchesSaved(
                    body.position, body.rotation, record.Zdo)))
            {
                reason = "A loaded train part has an unsettled physics pose.";
                return false;
            }

            if (record.IsCar)
            {
                Trains.TrainConsist consist = obj.GetComponent<Trains.TrainConsist>();
                // The mounted track is found through the segment id stored on the car's ZDO and
                // must be registered.
                if (consist == null || !consist.CanSummonLoaded(record.Zdo)
                    || !RailRegistry.TryGetByNetworkId(record.Zdo.GetZDOID("VR_RailSegment"), out RailSegment mountedTrack)
                    || mountedTrack == null)
                {
                    reason = "The loaded train must be stopped with its current track loaded.";
                    return false;
                }
            }
            else if (record.IsMounted)
            {
                var link = obj.GetComponent<Building.MountedPieceLink>();
                bool reattached = false;
                if (link != null && link.Car != null && link.isActiveAndEnabled
                    && (link.LocalPosition - record.Zdo.GetVec3("VR_LocalPosition", new Vector3(float.NaN, 0, 0))).sqrMagnitude <= 0.000001f
                    && EmptyTrainWorldSnapshot.Finite(link.LocalPosition)
                    && EmptyTrainWorldSnapshot.Finite(link.LocalRotation)
                    && Quaternion.Angle(link.LocalRotation, record.Zdo.GetQuaternion(
                        "VR_LocalRotation", Quaternion.identity)) <= 0.01f)
                {
                    ZDOID? carId = link.Car.GetComponent<ZNetView>()?.GetZDO()?.m_uid;
                    // carId is null when the linked car has no view or ZDO, and then the check
                    // fails.
                    reattached = carId.HasValue && carId.Value == record.Zdo.GetZDOID("VR_ParentCar");
                }
                if (!reattached)
                {
                    reason = "A loaded train part has not reattached to its carriage yet.";
                    return false;
                }
            }

            // Trigger zones are not solid; only this part's own solid colliders must fit its saved bounds.
            Bounds expected = record.WorldBounds;
            // Expand adds 0.04 to the total size, 0.02 m per face.
            expected.Expand(0.04f);
            // Inactive colliders are included, so a solid collider that is disabled or inactive
            // causes failure instead of being missed.
            foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true))
            {
                // Only colliders whose nearest ZNetView is this part count; a collider fails if it
                // is off, or if its world bounds' min or max lies outside the expanded saved
                // bounds.
                if (!collider.isTrigger
                    && collider.GetComponentInParent<ZNetView>() == view
                    && !AnimatedFurnitureBounds.IsInactiveContainerVariant(obj, collider)
                    && (!collider.enabled || !collider.gameObject.activeInHierarchy
                        || !expected.Contains(collider.bounds.min) || !expected.Contains(collider.bounds.max)))
                {
                    reason = "A train part's actual collision shape differs from its safe saved bounds.";
                    return false;
                }
            }
            reason = string.Empty;
            return true;
        }
    }
}
