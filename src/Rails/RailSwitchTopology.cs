/*
 * Decides how a train leaving one rail end continues onto another, records which world objects a
 * railway survey depended on, and cleans up station names. RailSwitchTopology.Resolve first looks
 * for a single switch lever near the departing end. If one is found, TryJunction rebuilds the
 * three-ended junction around it and the lever's selection routes the stem to one exit. Otherwise
 * the lone aligned neighbouring end is used, but only if the link is mutual. StableWorldMembership
 * is filled with TryAdd; a Validator from BeginValidation must then see every stored entry again,
 * unchanged, through TryMatch before Complete succeeds.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ValheimRailway.Rails
{
    // Rule for one multi-track connection point.  The approach is the end that
    // faces both others; the saved selection picks which of the two exits
    // continues it.  The exits are ordered by their side relative to the
    // switch's right axis.
    internal static class RailSwitchTopology
    {
        internal const string SelectionKey = "VR_RailSwitchSelection";
        internal const string JunctionAnchorName = "snap_junction";
        /// <summary>
        /// Distance within which ends count as coincident. It is also the default snap for
        /// TryJunction and Resolve, which both reject a snap that is not finite or lies outside (0,
        /// 2].
        /// </summary>
        internal const double SnapDistance = 0.35f;
        /// <summary>
        /// Lower bound on the negated dot product of two Outward directions, so two ends match only
        /// when they point within about 18 degrees of exactly opposite.
        /// </summary>
        internal const double MinimumAlignment = 0.95f;
        /// <summary>
        /// Smallest allowed gap between the two exits' projections on the switch's Right axis, in
        /// the same units as Position.
        /// </summary>
        internal const double MinimumBranchSeparation = 0.05;

        /// <summary>
        /// Connected fills the out endpoint; DeadEnd means the train stops there; Invalid means the
        /// local layout can't be trusted, and reason says why.
        /// </summary>
        internal enum Outcome { Connected, DeadEnd, Invalid }

        /// <summary>
        /// One end of a rail: End tells which of the rail's two ends it is, Outward is the unit
        /// direction at that end, and LookAhead is the point TryJunction projects to tell switch
        /// exits apart by side.
        /// </summary>
        internal readonly struct Endpoint
        {
            internal readonly string RailId;
            internal readonly bool End;
            internal readonly PersistentRailGraph.Point Position;
            internal readonly PersistentRailGraph.Point Outward;
            internal readonly PersistentRailGraph.Point LookAhead;
            internal Endpoint(string railId, bool end,
                PersistentRailGraph.Point position,
                PersistentRailGraph.Point outward,
                PersistentRailGraph.Point lookAhead)
            { RailId = railId; End = end; Position = position; Outward = outward; LookAhead = lookAhead; }
            /// <summary>
            /// Identity by rail and end only; position and direction are ignored, so endpoints
            /// rebuilt from the same rail still compare equal.
            /// </summary>
            internal bool Same(Endpoint other) { return RailId == other.RailId && End == other.End; }
            /// <summary>
            /// Outward must be unit length within 0.01 because Aligned compares raw dot products
            /// against MinimumAlignment.
            /// </summary>
            internal bool Valid
            {
                get
                {
                    return !String.IsNullOrEmpty(RailId) && Position.IsFinite
                        && LookAhead.IsFinite && Outward.IsFinite
                        && Math.Abs(Outward.Length - 1.0) < 0.01;
                }
            }
        }

        /// <summary>
        /// A switch lever: Junction is where its three ends meet, Right is the unit axis that
        /// orders the exits, and Selection picks RouteA (0) or RouteB (1).
        /// </summary>
        internal readonly struct Controller
        {
            internal readonly string Id;
            internal readonly PersistentRailGraph.Point Junction;
            internal readonly PersistentRailGraph.Point Right;
            internal readonly int Selection;
            internal Controller(string id, PersistentRailGraph.Point junction,
                PersistentRailGraph.Point right, int selection)
            { Id = id; Junction = junction; Right = right; Selection = selection; }
            internal bool Valid
            {
                get
                {
                    return !String.IsNullOrEmpty(Id) && Junction.IsFinite && Right.IsFinite
                        && Math.Abs(Right.Length - 1.0) < 0.01 && (Selection == 0 || Selection == 1);
                }
            }
        }

        internal readonly struct Junction
        {
            /// <summary>
            /// Stem is the approach; RouteA is the exit with the smaller projection on Right,
            /// RouteB the one with the larger.
            /// </summary>
            internal readonly Endpoint Stem, RouteA, RouteB;
            internal Junction(Endpoint stem, Endpoint routeA, Endpoint routeB)
            { Stem = stem; RouteA = routeA; RouteB = routeB; }
        }

        /// <summary>
        /// Builds the junction for a lever from all nearby ends, returning false with a user-facing
        /// reason unless there is exactly one approach and two distinguishable exits.
        /// </summary>
        internal static bool TryJunction(Controller control,
            IReadOnlyList<Endpoint> endpoints, out Junction junction,
            out string reason, double snap = SnapDistance)
        {
            junction = default(Junction);
            if (!control.Valid || !ValidSnap(snap))
            {
                reason = "Invalid switch position, rotation or saved route selection.";
                return false;
            }
            var matches = new List<Endpoint>(3);
            foreach (Endpoint endpoint in endpoints)
            {
                // Ends farther than snap from the lever are ignored; only those near it must be
                // well-formed.
                if ((endpoint.Position - control.Junction).Length > snap) continue;
                // A fourth nearby end, or any malformed one, makes the junction ambiguous.
                if (!endpoint.Valid || matches.Count == 3)
                {
                    reason = "Switch needs exactly three valid coincident rail endpoints.";
                    return false;
                }
                // Each new end must come from a rail not already matched and lie within snap of
                // every earlier match, not just of the lever. Example with snap 0.35: two ends 0.3
                // on either side of the lever are 0.6 apart and are rejected.
                foreach (Endpoint other in matches)
                {
                    if (other.RailId != endpoint.RailId
                        && (other.Position - endpoint.Position).Length <= snap) continue;
                    reason = "Switch endpoints overlap ambiguously or are not snapped together.";
                    return false;
                }
                matches.Add(endpoint);
            }
            if (matches.Count != 3)
            {
                reason = "Snap this switch to three joined endpoints: one approach and two exits.";
                return false;
            }
            int stemIndex = -1;
            // The stem is the end whose Outward opposes both others. Testing all three rotations
            // and refusing a second hit keeps the choice unique.
            for (var i = 0; i < 3; i++)
            {
                if (Aligned(matches[i], matches[(i + 1) % 3])
                    && Aligned(matches[i], matches[(i + 2) % 3]))
                {
                    if (stemIndex >= 0)
                    {
                        reason = "Switch approach is not unique.";
                        return false;
                    }
                    stemIndex = i;
                }
            }
            if (stemIndex < 0)
            {
                reason = "Switch exits must both face the same opposing approach.";
                return false;
            }
            // The exits keep their rotation order here and are re-sorted by side below.
            Endpoint routeA = matches[(stemIndex + 1) % 3];
            Endpoint routeB = matches[(stemIndex + 2) % 3];
            // Signed distance of each exit's LookAhead from the lever along Right. Example: sideA
            // -1.2 and sideB 0.8 differ by 2.0, so A has the smaller value and becomes RouteA. A
            // gap under MinimumBranchSeparation fails because either exit could then fall on
            // either side.
            double sideA = PersistentRailGraph.Point.Dot(
                routeA.LookAhead - control.Junction, control.Right);
            double sideB = PersistentRailGraph.Point.Dot(
                routeB.LookAhead - control.Junction, control.Right);
            if (!PersistentRailGraph.Finite(sideA) || !PersistentRailGraph.Finite(sideB)
                || Math.Abs(sideA - sideB) < MinimumBranchSeparation)
            {
                reason = "Switch exits are indistinguishable; curve one branch away or rotate the lever.";
                return false;
            }
            junction = sideA < sideB
                ? new Junction(matches[stemIndex], routeA, routeB)
                : new Junction(matches[stemIndex], routeB, routeA);
            reason = String.Empty;
            return true;
        }

        /// <summary>
        /// Finds what a train leaving departing connects to. A lever near the junction overrides
        /// plain geometry; without one, exactly one mutually aligned neighbour must exist.
        /// </summary>
        internal static Outcome Resolve(Endpoint departing,
            IReadOnlyList<Endpoint> endpoints, IReadOnlyList<Controller> controllers,
            out Endpoint next, out string reason, double snap = SnapDistance)
        {
            next = default(Endpoint);
            // The caps of 128 endpoints and 32 controllers bound the nested loops below, which
            // compare every controller with every endpoint.
            if (!departing.Valid || !ValidSnap(snap) || endpoints.Count > 128 || controllers.Count > 32)
            {
                reason = "Invalid or excessive local railway topology.";
                return Outcome.Invalid;
            }
            Controller? attached = null;
            foreach (Controller control in controllers)
            {
                if (!control.Junction.IsFinite)
                {
                    reason = "Invalid nearby switch position.";
                    return Outcome.Invalid;
                }
                // A lever counts for this junction if it sits at the departing end itself or at
                // any end that could join it, so a lever snapped to the far side of a small gap
                // still applies.
                bool relevant = (control.Junction - departing.Position).Length <= snap;
                if (!relevant)
                {
                    foreach (Endpoint endpoint in endpoints)
                    {
                        if (Eligible(departing, endpoint, snap)
                            && (control.Junction - endpoint.Position).Length <= snap)
                        {
                            relevant = true;
                            break;
                        }
                    }
                }
                if (!relevant) continue;
                // Two levers for one departure would give conflicting selections, so the layout is
                // rejected instead of one being picked.
                if (attached != null)
                {
                    reason = "Multiple switch levers control the same junction; remove the duplicate.";
                    return Outcome.Invalid;
                }
                attached = control;
            }
            if (attached != null)
            {
                Junction junction;
                // A lever that cannot form a valid junction makes the whole move Invalid, and
                // TryJunction's reason is passed through.
                if (!TryJunction(attached.Value, endpoints, out junction, out reason, snap))
                    return Outcome.Invalid;
                Endpoint selected = attached.Value.Selection == 0 ? junction.RouteA : junction.RouteB;
                // The stem leads to the selected exit, and the selected exit leads back to the
                // stem. The unselected exit is a dead end rather than an error.
                if (departing.Same(junction.Stem))
                {
                    next = selected;
                    return Outcome.Connected;
                }
                if (departing.Same(selected))
                {
                    next = junction.Stem;
                    return Outcome.Connected;
                }
                if (departing.Same(junction.RouteA) || departing.Same(junction.RouteB))
                {
                    reason = "This switch branch is not selected.";
                    return Outcome.DeadEnd;
                }
                reason = "Rail is outside the selected switch junction.";
                return Outcome.Invalid;
            }
            // Every endpoint must be valid here, including ones far from the departing end.
            int candidates = 0;
            foreach (Endpoint endpoint in endpoints)
            {
                if (!endpoint.Valid)
                {
                    reason = "Malformed local rail endpoint.";
                    return Outcome.Invalid;
                }
                // next keeps the last eligible end and is used only when exactly one was counted.
                if (!Eligible(departing, endpoint, snap)) continue;
                next = endpoint;
                ++candidates;
            }
            if (candidates > 1)
            {
                reason = "Uncontrolled ambiguous rail junction; install one switch lever.";
                return Outcome.Invalid;
            }
            // No neighbour means a normal end of track, so the result is DeadEnd with an empty
            // reason.
            if (candidates == 0)
            {
                reason = String.Empty;
                return Outcome.DeadEnd;
            }
            // Eligible is symmetric, so when departing is in the list it is one of these matches.
            // Any further match means a third end also fits next, so the link is not one-to-one.
            int reciprocal = 0;
            foreach (Endpoint endpoint in endpoints)
                if (Eligible(next, endpoint, snap)) ++reciprocal;
            if (reciprocal != 1)
            {
                reason = "Rail continuation is not uniquely reciprocal.";
                return Outcome.Invalid;
            }
            reason = String.Empty;
            return Outcome.Connected;
        }

        /// <summary>
        /// Two ends can join only across different rails, within snap of each other and facing
        /// opposite ways.
        /// </summary>
        private static bool Eligible(Endpoint a, Endpoint b, double snap)
        {
            return a.RailId != b.RailId && (a.Position - b.Position).Length <= snap && Aligned(a, b);
        }

        private static bool Aligned(Endpoint a, Endpoint b)
        {
            return -PersistentRailGraph.Point.Dot(a.Outward, b.Outward) >= MinimumAlignment;
        }

        private static bool ValidSnap(double snap)
        {
            return PersistentRailGraph.Finite(snap) && snap > 0.0 && snap <= 2.0;
        }
    }

    // Snapshot of relevant world objects that can later be checked for changes.
    internal sealed class StableWorldMembership<TKey, TObject> where TObject : class
    {
        /// <summary>
        /// Captured state of one stored object. Relevant is false for entries kept only because
        /// they carry a durable identity.
        /// </summary>
        internal readonly struct Entry
        {
            internal readonly TKey Id;
            internal readonly TObject Object;
            internal readonly int PrefabHash;
            internal readonly bool Mounted;
            internal readonly bool StaticRelevant;
            internal readonly string Identity;
            internal bool Relevant { get { return Mounted || StaticRelevant; } }
            internal Entry(TKey id, TObject obj, int prefabHash, bool mounted, string identity, bool staticRelevant)
                { Id = id; Object = obj; PrefabHash = prefabHash; Mounted = mounted; Identity = identity; StaticRelevant = staticRelevant; }
            /// <summary>
            /// Object is compared by reference, so a different instance with equal data counts as a
            /// change; Identity is compared ordinally.
            /// </summary>
            internal bool Matches(TObject obj, int prefabHash, bool mounted, string identity, bool staticRelevant)
            {
                return ReferenceEquals(Object, obj) && PrefabHash == prefabHash
                    && Mounted == mounted && StaticRelevant == staticRelevant
                    && String.Equals(Identity, identity, StringComparison.Ordinal);
            }
        }

        private readonly Dictionary<TKey, Entry> _entries = new Dictionary<TKey, Entry>();
        private readonly HashSet<string> _identities = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Entry> _ordered = new List<Entry>();
        /// <summary>
        /// Null when the constructor was told keys are unique; otherwise it records every ID passed
        /// to TryAdd, relevant or not.
        /// </summary>
        private readonly HashSet<TKey> _seenIds;
        /// <summary>
        /// Entries in the order they were added, alongside _entries, which serves lookups by ID.
        /// </summary>
        internal IReadOnlyList<Entry> Entries { get { return _ordered; } }
        internal int Count { get { return _entries.Count; } }
        internal bool ContainsIdentity(string identity) { return _identities.Contains(identity); }

        internal StableWorldMembership(bool inputHasUniqueKeys = false)
        {
            // Inputs with one entry per key need no duplicate-ID tracking.
            if (!inputHasUniqueKeys) _seenIds = new HashSet<TKey>();
        }

        /// <summary>
        /// Records one world object during the first pass. Objects that are not mounted, not
        /// static-relevant and have no identity are checked and counted for duplicates but not
        /// stored, so the Validator later expects them to stay that way.
        /// </summary>
        internal bool TryAdd(TKey id, TObject obj, int prefabHash, bool mounted,
            string identity, bool staticRelevant, bool prefabKnown, out string reason)
        {
            if (!Valid(obj, identity, prefabKnown, out reason)) return false;
            if (_seenIds != null && !_seenIds.Add(id))
            {
                reason = "Duplicate persistent object ID in the world index.";
                return false;
            }
            // Non-empty identities must be unique across the whole pass; an empty identity is
            // exempt.
            if (identity.Length > 0 && !_identities.Add(identity))
            {
                reason = "Duplicate durable identity in the persistent world.";
                return false;
            }
            if (!mounted && !staticRelevant && identity.Length == 0) return true;
            if (_entries.ContainsKey(id))
            {
                reason = "Duplicate persistent object ID in the world index.";
                return false;
            }
            var entry = new Entry(id, obj, prefabHash, mounted, identity, staticRelevant);
            _entries.Add(id, entry);
            _ordered.Add(entry);
            return true;
        }

        /// <summary>
        /// Starts the second pass after all TryAdd calls. The Validator reads this instance's live
        /// _entries dictionary rather than a copy.
        /// </summary>
        internal Validator BeginValidation() { return new Validator(this); }

        /// <summary>
        /// Shared by both passes, so an object rejected in one is rejected in the other. Null
        /// objects, null identities or ones longer than 128 characters, and unknown prefabs all
        /// fail.
        /// </summary>
        private static bool Valid(TObject obj, string identity, bool prefabKnown, out string reason)
        {
            if (obj == null || identity == null || identity.Length > 128)
            {
                reason = "Invalid persistent object or durable identity in the world index.";
                return false;
            }
            if (!prefabKnown)
            {
                reason = "A persistent prefab is missing; ward coverage cannot be proved.";
                return false;
            }
            reason = String.Empty;
            return true;
        }

        /// <summary>
        /// Second pass: call TryMatch for every current object, then Complete. Each stored entry
        /// must be matched exactly once and unchanged, and no unstored object may have become
        /// relevant.
        /// </summary>
        internal sealed class Validator
        {
            private readonly StableWorldMembership<TKey, TObject> _source;
            /// <summary>
            /// Duplicate IDs are tracked only if the source tracked them, so both passes apply the
            /// same rule.
            /// </summary>
            private readonly HashSet<TKey> _seenIds;
            private readonly HashSet<TKey> _matched = new HashSet<TKey>();

            internal Validator(StableWorldMembership<TKey, TObject> source)
            {
                _source = source;
                if (source._seenIds != null) _seenIds = new HashSet<TKey>();
            }

            internal bool TryMatch(TKey id, TObject obj, int prefabHash, bool mounted,
                string identity, bool staticRelevant, bool prefabKnown, out string reason)
            {
                if (!StableWorldMembership<TKey, TObject>.Valid(obj, identity, prefabKnown, out reason)) return false;
                if (_seenIds != null && !_seenIds.Add(id))
                {
                    reason = "Duplicate persistent object ID in the world index.";
                    return false;
                }
                Entry captured;
                if (!_source._entries.TryGetValue(id, out captured))
                {
                    // An unstored object passes only if it is still irrelevant. One that became
                    // mounted or static-relevant, or gained an identity, means the snapshot is out
                    // of date.
                    if (mounted || staticRelevant || identity.Length > 0)
                    {
                        reason = "Relevant world membership changed during the railway survey.";
                        return false;
                    }
                    return true;
                }
                // _matched rejects a second report of the same ID even when duplicate tracking is
                // off.
                if (!_matched.Add(id) || !captured.Matches(obj, prefabHash, mounted, identity, staticRelevant))
                {
                    reason = "Relevant world object identity or membership changed during the railway survey.";
                    return false;
                }
                return true;
            }

            internal bool Complete(out string reason)
            {
                // Each matched ID exists in _entries, so equal counts mean every stored entry was
                // seen. A shortfall means something relevant vanished.
                if (_matched.Count != _source._entries.Count)
                {
                    reason = "A relevant world object disappeared during the railway survey.";
                    return false;
                }
                reason = String.Empty;
                return true;
            }
        }
    }

    // Strips rich-text markup, control and surrogate characters from a station
    // name and bounds its length.
    internal static class StationNameText
    {
        internal const int MaximumLength = 32;
        internal const string DefaultName = "Station";

        /// <summary>
        /// Returns at most 32 characters and is never empty. Example: "  Big
        /// &lt;b&gt;Hall&lt;/b&gt;  " becomes "Big Hall"; a name made only of tags becomes
        /// "Station".
        /// </summary>
        internal static string Clean(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return DefaultName;
            var result = new StringBuilder(MaximumLength);
            bool tag = false;
            bool pendingSpace = false;
            // At most 256 input characters are scanned, whatever their fate, so very long input
            // costs bounded work.
            for (var i = 0; i < value.Length && i < 256 && result.Length < MaximumLength; ++i)
            {
                char c = value[i];
                // Everything from '<' to the next '>' is dropped, and an unclosed '<' hides the
                // rest of the input.
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (tag) continue;
                // A run of whitespace becomes one pending space, written only before a later kept
                // character. Leading whitespace is dropped, and trailing whitespace never reaches
                // the result.
                if (Char.IsWhiteSpace(c)) { pendingSpace = result.Length > 0; continue; }
                if (Char.IsControl(c) || Char.IsSurrogate(c)
                    || Char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
                {
                    continue;
                }
                // With only one slot left, a pending space would fill it and leave no room for the
                // character, so the name ends here.
                if (pendingSpace && result.Length >= MaximumLength - 1) break;
                if (pendingSpace) result.Append(' ');
                pendingSpace = false;
                result.Append(c);
            }
            string cleaned = result.ToString().Trim();
            return cleaned.Length == 0 ? DefaultName : cleaned;
        }
    }
}
