/*
 * Unit tests for rail and train rules: parsing throttle text and stepping through presets,
 * cleaning station names, and routing a cursor through a three-rail junction in the persistent
 * rail graph, with and without a switch controller. The Junction helper builds a fresh graph for
 * each scenario, so each case runs against its own topology. Parallel test runs are disabled for
 * the whole assembly.
 */
using ValheimRailway.Rails;
using ValheimRailway.Trains;
using Xunit;
using Graph = ValheimRailway.Rails.PersistentRailGraph;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimRailway.Tests
{
    public class RailRulesTests
    {
        [Fact]
        public void ThrottleParsingAndPresets()
        {
            Assert.True(TrainSpeed.TryParseThrottle("-2", out var throttle));
            Assert.Equal(-2f, throttle);
            // A fractional value like 2.5, NaN and non-numeric text are all rejected, while an
            // integer string like -2 parses.
            Assert.False(TrainSpeed.TryParseThrottle("2.5", out _));
            Assert.False(TrainSpeed.TryParseThrottle("NaN", out _));
            Assert.False(TrainSpeed.TryParseThrottle("fast", out _));
            // Presets step upward from the given value and wrap from 2 back to 0.25, and NaN gives
            // 0.5.
            Assert.Equal(0.5f, TrainSpeed.NextPreset(0.25f));
            Assert.Equal(1.5f, TrainSpeed.NextPreset(1f));
            Assert.Equal(0.25f, TrainSpeed.NextPreset(2f));
            Assert.Equal(0.5f, TrainSpeed.NextPreset(float.NaN));
            Assert.Equal(-12f, TrainSpeed.ClampSpeed(-30f, 6f));
        }

        [Fact]
        public void StationNamesAreCleaned()
        {
            // Blank or tag-only names fall back to "Station".
            Assert.Equal("Station", StationNameText.Clean("  "));
            Assert.Equal("Station", StationNameText.Clean("<color=red></color>"));
            // Rich-text tags, tabs and zero-width spaces are removed and the words end up joined
            // by one space.
            Assert.Equal("North Gate", StationNameText.Clean(" North\t\u200B <i>Gate</i> "));
            // Names are cut to 32 characters.
            Assert.Equal(new string('x', 32), StationNameText.Clean(new string('x', 40)));
        }

        /// <summary>
        /// Every test point lies at y = 0.
        /// </summary>
        private static Graph.Point P(double x, double z) { return new Graph.Point(x, 0, z); }

        /// <summary>
        /// Each rail has four points spaced 4/3 apart. The stem ends at the origin, where straight
        /// and curve both begin, so the origin is a three-way junction. A selection places a lever
        /// controller there and passes the index to it, while null leaves the junction without a
        /// switch.
        /// </summary>
        private static Graph Junction(int? selection, out Graph.Rail stem, out Graph.Rail straight, out Graph.Rail curve)
        {
            var graph = new Graph();
            stem = new Graph.Rail("stem", P(0, -4), P(0, -8 / 3.0), P(0, -4 / 3.0), P(0, 0));
            straight = new Graph.Rail("straight", P(0, 0), P(0, 4 / 3.0), P(0, 8 / 3.0), P(0, 4));
            curve = new Graph.Rail("curve", P(0, 0), P(0, 4 / 3.0), P(2, 8 / 3.0), P(2, 4));
            Assert.True(graph.TryAdd(stem, out _));
            Assert.True(graph.TryAdd(straight, out _));
            Assert.True(graph.TryAdd(curve, out _));
            if (selection.HasValue)
                Assert.True(graph.TryAddSwitch(new RailSwitchTopology.Controller("lever", P(0, 0), P(1, 0), selection.Value), out _));
            return graph;
        }

        [Fact]
        public void SwitchSendsTrainsDownTheSelectedBranchOnly()
        {
            var graph = Junction(0, out var stem, out var straight, out var curve);
            // Starting 2 along the stem and moving 4 forward reaches the origin after 2 and ends 2
            // along the straight rail.
            Assert.True(graph.TryAdvance(new Graph.Cursor(stem, 2, false), 4, out var result, out _));
            Assert.Same(straight, result.Rail);
            Assert.Equal(2, result.ForwardDistance, 3);
            // With selection 0, backing 4 from 2 along the unselected curve fails with the
            // insufficient-track reason.
            Assert.False(graph.TryAdvance(new Graph.Cursor(curve, 2, false), -4, out _, out var reason));
            Assert.Equal("Insufficient connected track for the complete train.", reason);

            graph = Junction(1, out stem, out _, out curve);
            Assert.True(graph.TryAdvance(new Graph.Cursor(stem, 2, false), 4, out result, out _));
            Assert.Same(curve, result.Rail);
            // With selection 1, backing 2 from 1 along the curve crosses the origin onto the stem.
            Assert.True(graph.TryAdvance(new Graph.Cursor(curve, 1, false), -2, out result, out _));
            Assert.Same(stem, result.Rail);
        }

        [Fact]
        public void JunctionWithoutLeverIsAmbiguous()
        {
            var graph = Junction(null, out var stem, out _, out _);
            // Without a lever, both advancing and destination search fail at the junction, and
            // each gives its own message.
            Assert.False(graph.TryAdvance(new Graph.Cursor(stem, 2, false), 4, out _, out var reason));
            Assert.Equal("Carriage destination crosses an ambiguous rail.", reason);
            Assert.False(graph.TryFindDestination(new Graph.Cursor(stem, 2, false), "straight", 1, out _, out reason));
            Assert.Equal("Connected rail network has an ambiguous switch.", reason);
        }
    }
}
