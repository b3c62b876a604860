/*
 * Drives the railway mod end to end by feeding text commands to a GameHost and checking its
 * replies, object positions and ZDO data. HostTest supplies the shared pieces: Do runs lines and
 * joins the replies, Line lays rails, Get and Host[n] reach the object listed as #n, and Number
 * reads that # back from the list. In the layouts counted here, each placed object takes the next
 * number, so asserts follow the test's own placement count. Tests that save replace the default
 * host with hosts on a unique temporary .world file and reload from it.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimRailway.Building;
using ValheimRailway.Example;
using ValheimRailway.Rails;
using ValheimRailway.Trains;
using Xunit;

namespace ValheimRailway.Tests
{
    // Each job runs through the host as a player would.
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own host. A
        /// test that disposes Host must store a new one here, because Dispose below disposes
        /// whatever this field holds.
        /// </summary>
        protected GameHost Host = new GameHost();

        /// <summary>
        /// Runs the lines in order and joins their replies with no separator, so a Contains check
        /// can match a message from any of them, for example one that arrives in the reply to a
        /// wait that follows a use.
        /// </summary>
        protected string Do(params string[] lines)
        {
            return string.Concat(lines.Select(line => Host.Execute(line)));
        }

        /// <summary>
        /// Host[number] is the object listed as #number; tests that expect an object to be gone
        /// check Host[number] itself rather than calling this.
        /// </summary>
        protected T Get<T>(int number) where T : Component
        {
            return Host[number].GetComponent<T>();
        }

        /// <summary>
        /// Lays count straight rails along z at x 0, 4 m apart from z0: Line(3, 24) places them at
        /// 24, 28 and 32, the spacing at which J2 shows neighbours joining. Every call passes a
        /// whole z0, so the interpolated float carries no decimal separator whatever the culture.
        /// </summary>
        protected string Line(int count, float z0 = 0f, string prefab = "VR_TrackStraight")
        {
            return string.Join("\n", Enumerable.Range(0, count).Select(i => Do($"place {prefab} 0 0 {z0 + 4 * i}")));
        }

        /// <summary>
        /// Takes the number of the first list entry whose text after "#n " starts with the given
        /// string. Adding a position, as J18 does, picks one of several objects of the same prefab.
        /// With no match the group is empty and int.Parse throws.
        /// </summary>
        protected int Number(string listed)
        {
            return int.Parse(System.Text.RegularExpressions.Regex.Match(Do("list"), "#(\\d+) " + System.Text.RegularExpressions.Regex.Escape(listed)).Groups[1].Value);
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    public class TrackAndTrainTests : HostTest
    {
        [Fact]
        public void J1_PluginStartsWithPatchesPiecesAndCommand()
        {
            // The three services must be attached to the scene object, and every listed piece must
            // be a registered prefab carrying a Piece component.
            Assert.NotNull(ZNetScene.instance.GetComponent<RailSwitchService>());
            Assert.NotNull(ZNetScene.instance.GetComponent<EmptyTrainSummonService>());
            Assert.NotNull(ZNetScene.instance.GetComponent<EmptyTrainOwnerRelease>());
            foreach (string piece in new[] { "VR_TrackStraight", "VR_TrackStation", "VR_TrackFlexible", "VR_RailSwitch", "VR_RailPlatform",
                "VR_TrainControlStand", "VR_TrainDestinationDisplay", "VR_TrainDoor", "VR_TrainLampInterior", "VR_TrainLampExterior", "VR_TrainLadder" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>());
            Assert.Contains("[console] No active rail platform was found.", Do("console vr_train"));
            // The startup log is caught from a second host created while Console.Out writes into a
            // StringWriter, and output is restored before asserting on it.
            Host.Dispose();
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            new GameHost().Dispose();
            Console.SetOut(console);
            // Host was disposed above, so a fresh host goes back into the field for Dispose.
            Host = new GameHost();
            Assert.Contains("[Info   :Valheim Railway] Loaded Valheim Railway 0.7.5", log.ToString());
        }

        [Fact]
        public void J2_PlacedRailsJoinIntoOneLine()
        {
            // Objects #1 to #3 at z 0, 4 and 8: the first rail's End meets the station's Start,
            // and the last rail's Start meets the station's End.
            Do("place VR_TrackStraight 0 0 0", "place VR_TrackStation 0 0 4", "place VR_TrackStraight 0 0 8");
            RailSegment first = Get<RailSegment>(1), station = Get<RailSegment>(2), last = Get<RailSegment>(3);
            Assert.True(RailRegistry.TryFindContinuation(first, RailEndpoint.End, out RailSegment next, out RailEndpoint entering));
            Assert.Same(station, next);
            Assert.Equal(RailEndpoint.Start, entering);
            Assert.True(RailRegistry.TryFindContinuation(last, RailEndpoint.Start, out next, out entering));
            Assert.Same(station, next);
            Assert.Equal(RailEndpoint.End, entering);
            // The outer ends, the last rail's End and the first rail's Start, have no neighbour
            // and stay open.
            Assert.False(RailRegistry.TryFindContinuation(last, RailEndpoint.End, out _, out _));
            Assert.True(RailRegistry.IsEndpointOpen(first, RailEndpoint.Start, null));
            Assert.False(RailRegistry.IsEndpointOpen(first, RailEndpoint.End, null));
        }

        [Fact]
        public void J3_FlexibleRailClosesAGapOrIsRefused()
        {
            // #1 starts at the origin and #2 stands at (1, 0, 10) with 10 as fifth argument,
            // leaving an offset gap between them.
            Do("place VR_TrackStraight 0 0 0", "place VR_TrackStraight 1 0 10 10");
            Assert.Contains("#3 VR_TrackFlexible", Do("place VR_TrackFlexible 0 0 4"));
            ZDO zdo = Get<ZNetView>(3).GetZDO();
            Assert.True(zdo.GetBool(FlexibleRail.HasShapeKey));
            // The flexible rail is reshaped so that its End lands within 1 cm of #2's placed
            // position, and #1's End continues into it.
            Assert.True(Vector3.Distance(new Vector3(1, 0, 10), Get<RailSegment>(3).GetEndpointPosition(RailEndpoint.End)) < 0.01f);
            Assert.True(RailRegistry.TryFindContinuation(Get<RailSegment>(1), RailEndpoint.End, out RailSegment next, out _));
            Assert.Same(Get<RailSegment>(3), next);
            // At (30, 0, 30) no open endpoint lies within 0.5 m, so placement is refused. Both the
            // reply and the list are searched for an entry at x 30 to show that no object was left
            // behind.
            string refused = Do("place VR_TrackFlexible 30 0 30");
            Assert.Contains("[message] Flexible rail was not placed: snap one end within 0.5 m of an open rail endpoint", refused);
            Assert.DoesNotContain("VR_TrackFlexible (30", refused + Do("list"));
        }

        [Fact]
        public void J4_PlacedPlatformSnapsAndCouples()
        {
            // Rails #1 to #4 cover z 0 to 12, and the first platform (#5) is placed 0.5 m off the
            // line and must be pulled back to x 0.
            Line(4);
            Assert.Contains("[message] Rail vehicle snapped to track.", Do("place VR_RailPlatform 0.5 0.3 10"));
            Assert.Equal(0f, Host[5].transform.position.x, 3);
            // #6 goes down 5 m behind #5 and couples to it as its follower.
            Assert.Contains("[message] Rail vehicle snapped to track and coupled.", Do("place VR_RailPlatform 0 0.3 5"));
            Assert.True(Get<TrainConsist>(5).HasFollower(Get<TrainConsist>(6)));
            // The refusal may come in the reply to the wait, so both replies are searched
            // together.
            Assert.Contains("[message] Rail vehicle was not placed on track", Do("place VR_RailPlatform 40 0.3 40", "wait 1.6"));
        }

        [Fact]
        public void J5_TrainCommandRepliesAndUsageErrors()
        {
            // Platform #1 stands at z 30 with no rail under it, so driving is refused until rails
            // at z 24, 28 and 32 are laid and snap is run.
            Do("place VR_RailPlatform 0 0.3 30");
            Assert.Contains("Platform is not attached to a rail; use vr_train snap first.", Do("console vr_train go"));
            Line(3, 24);
            Assert.Contains("[console] Nearest platform snapped to track.", Do("console vr_train snap"));
            Assert.Contains("speed=0.00 m/s, requested=0% (200% maximum), mounted pieces=0/128.", Do("console vr_train status"));
            // start and reverse with no value use throttle 0.25. go accepts -2 to 2 and forward
            // accepts 0 to 2, so the values 3 and -1 below give usage text.
            Assert.Contains("[console] Train departing at throttle 0.25.", Do("console vr_train start"));
            Assert.Contains("[console] Train departing at throttle -1.50.", Do("console vr_train go -1.5"));
            Assert.Contains("[console] Train throttle set to 2.00.", Do("console vr_train speed 2"));
            Assert.Contains("[console] Train departing forward at throttle 0.50.", Do("console vr_train forward 0.5"));
            Assert.Contains("[console] Train departing reverse at throttle 0.25.", Do("console vr_train reverse"));
            Assert.Contains("[console] Train stopped.", Do("console vr_train brake"));
            Assert.Contains("[console] No second active platform was found.", Do("console vr_train couple"));
            Assert.Contains("[console] vr_train status | snap", Do("console vr_train help"));
            Assert.Contains("[console] vr_train - Controls the nearest train: vr_train <status|", Do("console help"));
            Assert.Contains("Usage: vr_train go [-2..2]", Do("console vr_train go 3"));
            Assert.Contains("Usage: vr_train speed <-2..2>", Do("console vr_train speed"));
            Assert.Contains("Usage: vr_train forward [0..2]", Do("console vr_train forward -1"));
            Assert.Contains("Unknown train command 'fly'. Use vr_train help.", Do("console vr_train fly"));
        }

        [Fact]
        public void J6_TrainsRunOverJointsAndStopAtStationsAndTrackEnd()
        {
            // Rails #1 to #6 cover z 0 to 20, with station #7 at 24 and rail #8 at 28. Leader #9
            // at z 7 and follower #10 at z 2 start 5 m apart.
            Line(6);
            Do("place VR_TrackStation 0 0 24", "place VR_TrackStraight 0 0 28", "place VR_RailPlatform 0 0.3 7", "place VR_RailPlatform 0 0.3 2");
            TrainConsist leader = Get<TrainConsist>(9), follower = Get<TrainConsist>(10);
            Do("console vr_train go 1", "wait 4");
            // Throttle 1 reaches 6 m/s within 4 s, and the coupled follower holds the 5 m gap.
            Assert.Equal(6f, leader.Speed, 1);
            Assert.Equal(5f, Vector3.Distance(leader.transform.position, follower.transform.position), 1);
            Do("wait 4");
            // The train halts at the station, with the leader at z 26, 2 m past the station at 24.
            Assert.Equal(0f, leader.Speed, 3);
            Assert.Equal(26f, Host[9].transform.position.z, 2);
            // Started again, the train leaves the station and stops at the end of the last rail,
            // beyond z 29.
            Do("console vr_train go 1", "wait 3");
            Assert.Equal(0f, leader.Speed, 3);
            Assert.True(Host[9].transform.position.z > 29f);
            // Reversing gives negative speed without turning the car round: its yaw stays 0, and
            // the follower stays at lower z.
            Do("console vr_train reverse 1", "wait 1");
            Assert.True(leader.Speed < 0f);
            Assert.Equal(0f, Host[9].transform.eulerAngles.y, 1);
            Assert.True(Host[10].transform.position.z < Host[9].transform.position.z);
        }

        [Fact]
        public void J15_PlayerOnAMovingCarIsCarried()
        {
            // Rails #1 to #8 cover z 0 to 28. Ladder #10 goes 1 m behind car #9, and the player
            // stands on the car at z 7.
            Line(8);
            Do("place VR_RailPlatform 0 0.3 6", "place VR_TrainLadder 0.6 0.5 5", "player 0 0.6 7", "wait 0.5");
            Player player = Host.LocalPlayer;
            Assert.NotNull(Get<MountedPieceLink>(10).Car);
            Do("console vr_train go 1", "wait 3");
            // carried is how far the car moved from z 6; the player must have moved the same
            // distance and kept a height of 0.5.
            float carried = Host[9].transform.position.z - 6f;
            Assert.True(carried > 5f);
            Assert.Equal(7f + carried, player.transform.position.z, 1);
            Assert.Equal(0.5f, player.transform.position.y, 1);
            // The player is put on the ladder at its current z, and InvariantCulture keeps a dot
            // as the decimal separator in the command text.
            Do("console vr_train stop", "wait 2", "player 0.6 1.2 " + (Host[10].transform.position.z).ToString(System.Globalization.CultureInfo.InvariantCulture), "wait 0.5");
            Assert.True(player.GetLastGroundCollider().transform.IsChildOf(Host[10].transform));
            // ladderZ is the player's offset along z from the ladder, which must not change while
            // the train reverses.
            float ladderZ = Host[10].transform.position.z - player.transform.position.z;
            Do("console vr_train reverse 1", "wait 2");
            Assert.True(player.GetLastGroundCollider().transform.IsChildOf(Host[10].transform));
            Assert.Equal(ladderZ, Host[10].transform.position.z - player.transform.position.z, 1);
        }
    }
}

namespace ValheimRailway.Tests
{
    public class MountedPieceTests : HostTest
    {
        [Fact]
        public void J14_PieceMountsRidesAndSurvivesReload()
        {
            // A unique temporary world file means that save and reload see only what this test
            // wrote.
            string world = Path.Combine(Path.GetTempPath(), "vr-j14-" + Guid.NewGuid().ToString("N") + ".world");
            Host.Dispose();
            Host = new GameHost(world);
            Line(5);
            // Rails #1 to #5, with car #6 at z 6 and control stand #7 mounted 1 m ahead of it. The
            // car is driven and stopped, and the stand must still be 1 m ahead.
            Do("place VR_RailPlatform 0 0.3 6", "place VR_TrainControlStand 0 0.5 7", "console vr_train go 1", "wait 1.5", "console vr_train stop", "wait 2");
            float carZ = Host[6].transform.position.z;
            Assert.Equal(carZ + 1f, Host[7].transform.position.z, 2);
            Do("save");
            Host.Dispose();
            Host = new GameHost(world);
            // After reload the list shows the stand at the car's new z plus 1, to two decimals,
            // and its link points to car #6 again.
            Assert.Contains($"#7 VR_TrainControlStand (0.00, 0.50, {carZ + 1f:0.00})", Do("list"));
            Assert.Same(Get<TrainCar>(6), Get<MountedPieceLink>(7).Car);
            File.Delete(world);
        }

        [Fact]
        public void J16_RemovingACarDetachesItsPieces()
        {
            Line(3);
            // Rails #1 to #3, with car #4 at z 6 and control stand #5 mounted on it.
            Do("place VR_RailPlatform 0 0.3 6", "place VR_TrainControlStand 0 0.5 7");
            Assert.NotNull(Get<MountedPieceLink>(5).Car);
            // Removing the car must leave the stand in place, with its mounted flag cleared in the
            // ZDO and no car linked.
            Do("remove #4", "wait 0.1");
            Assert.Null(Host[4]);
            Assert.NotNull(Host[5]);
            Assert.False(Get<ZNetView>(5).GetZDO().GetBool(MountedPieceLink.MountedKey));
            Assert.Null(Get<MountedPieceLink>(5).Car);
        }
    }
}

namespace ValheimRailway.Tests
{
    public class StationAndSwitchTests : HostTest
    {
        [Fact]
        public void J7_SwitchFlipsRouteAndTrainsFollowIt()
        {
            // Rails #1 to #3 run along z at x 0. #5 sits at (0.69, 0, 3.94), 4 m from the origin
            // at 10° off the z axis (4 × sin 10° ≈ 0.69, 4 × cos 10° ≈ 3.94), the same 10 given as
            // #4's fifth argument. Switch #6 sits at the joint, and the player stands 4 m to the
            // side.
            Do("place VR_TrackStraight 0 0 -8", "place VR_TrackStraight 0 0 -4", "place VR_TrackStraight 0 0 0",
                "place VR_TrackStraight 0 0 0 10", "place VR_TrackStraight 0.69 0 3.94 10", "place VR_RailSwitch 0 0 0", "player 4 0 0");
            Assert.Contains("Railway switch — Route A", Do("hover #6"));
            // Car #7 starts on the branch at x 1 and reverses through the joint onto the line at x
            // 0.
            Do("place VR_RailPlatform 1 0.3 5", "console vr_train reverse 1", "wait 4");
            Assert.Equal(0f, Host[7].transform.position.x, 1);
            // Throwing the switch is refused while the car stands where the reverse run left it.
            // After the car drives off forward, the switch can be set to Route B.
            Assert.Contains("[message] The junction cannot change now. Junction busy", Do("use #6", "wait 2"));
            Do("console vr_train go 1", "wait 4");
            Assert.Contains("[message] Switch set to Route B.", Do("use #6", "wait 1"));
            Assert.Contains("Route B", Do("hover #6"));
            // Route B shows route_b_indicator and hides route_a_indicator.
            Assert.True(Host[6].transform.Find("route_b_indicator").gameObject.activeSelf);
            Assert.False(Host[6].transform.Find("route_a_indicator").gameObject.activeSelf);
            // The car runs back to the end of the main line at z -8. With Route B set, it then
            // runs forward onto the branch, past x 1.
            Do("console vr_train reverse 1", "wait 6");
            Assert.Equal(-8f, Host[7].transform.position.z, 1);
            Do("console vr_train go 1", "wait 6");
            Assert.True(Host[7].transform.position.x > 1f);
            // Switch #8 is placed with no rails near (20, 0, 20), and its hover reports that it is
            // not configured.
            Do("place VR_RailSwitch 20 0 20");
            Assert.Contains("Not configured: Snap this switch to three joined endpoints", Do("hover #8"));
        }

        [Fact]
        public void J8_StationCallsRenamesAndRefusesFarCallers()
        {
            // Rails #1 and #2 lie at z 0 and 4 and #3 to #5 at z 12 to 20, with station #6 at z 8
            // between them and car #7 at z 20.
            Line(2);
            Line(3, 12);
            Do("place VR_TrackStation 0 0 8", "place VR_RailPlatform 0 0.3 20", "player 20 0 10");
            // At (20, 0, 10) the player is too far from the sign. At (3.5, 0, 10) the call goes
            // through, and the car records the station.
            Assert.Contains("[message] Stand near the station sign and check ward permissions.", Do("use #6"));
            Do("player 3.5 0 10");
            Assert.Contains("[message] Train called to Station.", Do("use #6", "wait 1"));
            Assert.Same(Get<RailStop>(6), Get<TrainConsist>(7).CalledStation);
            Do("wait 8");
            // The called car stops at z 10, 2 m past the station at z 8, as in J6 (station at 24,
            // stop at 26).
            Assert.Equal(10f, Host[7].transform.position.z, 2);
            Assert.Equal(0f, Get<TrainConsist>(7).Speed, 3);
            // Shift-use opens the name prompt. The <b> tags are stripped from the entered name,
            // and the hover text begins with it.
            Assert.Contains("[text] Station name: Station", Do("use #6 shift"));
            Assert.Contains("[message] Station named: Central Halt", Do("text <b>Central</b> Halt", "wait 0.5"));
            Assert.StartsWith("Central Halt: Central Halt\n", Do("hover #6"));
        }

        [Fact]
        public void J9_EmptyTrainSummonLoadedUnloadedAndRefused()
        {
            // Station #1 stands at z 0 with no rails, so the summon finds no train.
            Do("place VR_TrackStation 0 0 0", "player 3.5 0 2");
            Assert.Contains("[message] No eligible stopped empty train was found on the connected saved railway.", Do("use #1 ctrl", "wait 10"));
            // Rails #2 to #4 lie at z 4, 8 and 12, with car #5 at z 9. With the player standing by
            // the car at (1.1, 0.6, 7), the summon is refused.
            Line(3, 4);
            Do("place VR_RailPlatform 0 0.3 9", "player 1.1 0.6 7", "wait 1");
            Assert.Contains("[message] Someone is aboard or too close to the train.", Do("use #1 ctrl", "wait 10"));
            // Chest #6 at z 2 stands where the car would stop, so arrival is blocked until the
            // chest is removed; the car then stops at z 2.
            Do("player 3.5 0 2", "place piece_chest_wood 0 0.2 2");
            Assert.Contains("[message] Station arrival blocked: VR_RailPlatform would hit piece_chest_wood.", Do("use #1 ctrl", "wait 10"));
            Assert.Contains("[message] Empty train summoned to Station.", Do("remove #6", "use #1 ctrl", "wait 2"));
            Assert.Equal(2f, Host[5].transform.position.z, 2);

            Host.Dispose();
            Host = new GameHost();
            // In the second case the car is placed near the player at z 330, on the last of 85
            // rails running from z 4 to 340.
            Do("player 3.5 0 330", "place VR_TrackStation 0 0 0");
            Line(85, 4);
            Do("place VR_RailPlatform 0 0.3 330");
            // The car's and the station's numbers are read from the list instead of counted.
            int train = Number("VR_RailPlatform");
            // With the ZoneSystem stub's 64 m zones and active area 2, z 2 is in zone 0 and z 330
            // is in zone floor(362 / 64) = 5, more than two zones away. The car's object is
            // therefore unloaded and Host[train] is null, yet the summon still brings the car to z
            // 2.
            Do("player 3.5 0 2", "wait 1");
            Assert.Null(Host[train]);
            Assert.Contains("[message] Empty train summoned to Station.", Do($"use #{Number("VR_TrackStation")} ctrl", "wait 3"));
            Assert.Equal(2f, Host[train].transform.position.z, 2);
        }

        [Fact]
        public void J18_GuardStonesRefuseOtherPlayersButNotTheirCreator()
        {
            // Runs twice, each time on a fresh host: first with the guard stone placed with no
            // owner argument, then with " by 42". Only the second run must refuse the station, the
            // switch and the control stand.
            foreach (string placer in new[] { "", " by 42" })
            {
                Host.Dispose();
                Host = new GameHost();
                // Rails #1 and #2, station #3 at the origin, branch rail #4, switch #5, car #6 at
                // z -6 with stand #7, and guard stone #8 at (6, 0, -2).
                Do("place VR_TrackStraight 0 0 -8", "place VR_TrackStraight 0 0 -4", "place VR_TrackStation 0 0 0", "place VR_TrackStraight 0 0 0 10",
                    "place VR_RailSwitch 0 0 0", "place VR_RailPlatform 0 0.3 -6", "place VR_TrainControlStand 0 0.5 -5", "place guard_stone 6 0 -2 0" + placer);
                string used = Do("player 3.5 0 1", "use #3", "use #5", "player 0 0.6 -6.5", "use #7");
                bool refused = placer.Length > 0;
                Assert.Equal(refused, used.Contains("[message] Stand near the station sign and check ward permissions."));
                Assert.Equal(refused, used.Contains("[message] Stand near the lever and check junction and lever ward permissions."));
                Assert.Equal(refused, used.Contains("[message] Stand near the train controls and check ward permissions."));
            }
            // After the loop the " by 42" stone still stands. The station at z 36, beyond rails at
            // z 4 to 32, is picked by Number with its position because station #3 also exists, and
            // an empty-train summon there succeeds.
            Line(8, 4);
            Do("place VR_TrackStation 0 0 36", "place VR_TrackStraight 0 0 40", "place VR_TrackStraight 0 0 44", "place VR_RailPlatform 0 0.3 46", "player 3.5 0 37");
            Assert.Contains("[message] Empty train summoned to Station.", Do($"use #{Number("VR_TrackStation (0.00, 0.00, 36.00)")} ctrl", "wait 2"));
        }
    }
}

namespace ValheimRailway.Tests
{
    public class TrainFittingTests : HostTest
    {
        [Fact]
        public void J10_ControlStandDrivesStopsAndCouples()
        {
            // Rails #1 to #5 lie at z 0 to 16, with car #6 at z 4 and car #7 at z 16. Control
            // stand #8 is mounted on #7, with the player aboard.
            Line(5);
            Do("place VR_RailPlatform 0 0.3 4", "place VR_RailPlatform 0 0.3 16", "place VR_TrainControlStand 0 0.5 17", "player 0 0.6 16");
            TrainConsist train = Get<TrainConsist>(7);
            // Six alt-uses step the speed preset through 50, 75, 100, 150 and 200, wrapping back
            // to 25. The regex takes the percentage from either message form.
            string presets = string.Concat(Enumerable.Range(0, 6).Select(i => Do("use #8 alt", "wait 1")));
            Assert.Equal(new[] { "50%", "75%", "100%", "150%", "200%", "25%" },
                System.Text.RegularExpressions.Regex.Matches(presets, @"Train speed (?:changed to|selected:) (\d+)% speed").Select(m => m.Groups[1].Value + "%"));
            Assert.Contains("[message] Train set to forward at 25% speed.", Do("use #8", "wait 1"));
            // 25% gives 1.5 m/s, a quarter of the 6 m/s that J6 reaches at throttle 1.
            Assert.Equal(1.5f, train.Speed, 2);
            Assert.Contains("[message] Train set to reverse at 25% speed.", Do("use #8 shift", "wait 2"));
            Assert.Equal(-1.5f, train.Speed, 2);
            // The ctrl-use stops the train after 4.6 s more of reversing, and ctrl-shift-use then
            // couples car #6 as its follower.
            Assert.Contains("[message] Train stopped.", Do("wait 4.6", "use #8 ctrl", "wait 3"));
            Assert.Equal(0f, train.Speed, 3);
            Assert.Contains("[message] Coupled VR_RailPlatform(Clone) at ", Do("use #8 ctrl shift", "wait 1"));
            Assert.True(train.HasFollower(Get<TrainConsist>(6)));
            // Stand #9, mounted on #6, which is now a follower, will not drive the train.
            Do("place VR_TrainControlStand 0 0.5 5", "player 0 0.6 4");
            Assert.Contains("operate the lead vehicle's controls", Do("use #9"));
        }

        [Fact]
        public void J11_DestinationDisplayShowsTrainState()
        {
            Line(2);
            Line(3, 12);
            // Rails lie at z 0, 4 and 12 to 20, with station #6 at z 8 and car #7 at z 18. Display
            // #8 is mounted on the car, while display #9 stands off the rails at (10, 0, 10).
            Do("place VR_TrackStation 0 0 8", "place VR_RailPlatform 0 0.3 18", "place VR_TrainDestinationDisplay 0 0.5 19", "place VR_TrainDestinationDisplay 10 0 10");
            Assert.Contains("text display_text: DESTINATION\nNOT SET\n\nSTOPPED", Do("look #8"));
            Assert.Contains("text display_text: DESTINATION\nNOT CONNECTED\n\nMount on a train", Do("look #9"));
            // Moving with no destination shows MANUAL TRAVEL. Once the station is renamed and
            // calls the train, the display shows the new name and CALL INBOUND.
            Assert.Contains("text display_text: DESTINATION\nNOT SET\n\nMANUAL TRAVEL", Do("console vr_train reverse 0.5", "wait 1", "look #8"));
            Do("console vr_train go 1", "wait 3", "player 3.5 0 10", "use #6 shift", "text North Gate", "wait 1");
            Assert.Contains("text display_text: DESTINATION\nNorth Gate\n\nCALL INBOUND", Do("use #6", "wait 0.5", "look #8"));
        }

        [Fact]
        public void J12_TrainDoorOpensClosesAndKeepsItsState()
        {
            string world = Path.Combine(Path.GetTempPath(), "vr-j12-" + Guid.NewGuid().ToString("N") + ".world");
            Host.Dispose();
            Host = new GameHost(world);
            Line(3);
            // Rails #1 to #3, with car #4 at z 6 and door #5 mounted at (1, 0.5, 5). Each use
            // toggles door_leaf between yaw 95 and 0, and the open state saved last must come back
            // after reload.
            Do("place VR_RailPlatform 0 0.3 6", "place VR_TrainDoor 1 0.5 5", "player 1 0.6 5.5");
            Assert.Contains("door_leaf (0.22, 0.50, 5.00) rot (0, 95, 0)", Do("use #5", "wait 2", "look #5"));
            Assert.Contains("door_leaf (0.22, 0.50, 5.00) rot (0, 0, 0)", Do("use #5", "wait 2", "look #5"));
            Do("use #5", "wait 2", "save");
            Host.Dispose();
            Host = new GameHost(world);
            Assert.Contains("door_leaf (0.22, 0.50, 5.00) rot (0, 95, 0)", Do("wait 2", "look #5"));
            File.Delete(world);
        }

        [Fact]
        public void J13_LampsSwitchOffAndOn()
        {
            Line(3);
            // Interior lamp #5 is a Point light and exterior lamp #6 a Spot light. Both start on,
            // and each use toggles only its own light.
            Do("place VR_RailPlatform 0 0.3 6", "place VR_TrainLampInterior -0.5 0.5 5", "place VR_TrainLampExterior 0.5 0.5 7", "player 0 0.6 6");
            Assert.Contains("light light_anchor: Point on", Do("look #5"));
            Assert.Contains("light light_anchor: Spot on", Do("look #6"));
            Assert.Contains("light light_anchor: Point off", Do("use #5", "wait 0.5", "look #5"));
            Assert.Contains("light light_anchor: Spot off", Do("use #6", "wait 0.5", "look #6"));
            Assert.Contains("light light_anchor: Point on", Do("use #5", "wait 0.5", "look #5"));
        }
    }
}

namespace ValheimRailway.Tests
{
    public class PersistenceTests : HostTest
    {
        [Fact]
        public void J17_ReferencesSurviveSaveReloadAndLegacyMigration()
        {
            string world = Path.Combine(Path.GetTempPath(), "vr-j17-" + Guid.NewGuid().ToString("N") + ".world");
            // The migration file is written beside the plugin assembly, where the reload below
            // reads it. The finally block deletes it, together with the world, even when an assert
            // fails.
            string migration = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "railway-reference-migration.tsv");
            Host.Dispose();
            Host = new GameHost(world);
            // Rails #1 to #6, with car #7 at z 10 coupled ahead of car #8 at z 5, and stand #9 and
            // lamp #10 mounted on #7.
            Line(6);
            Do("place VR_RailPlatform 0 0.3 10", "place VR_RailPlatform 0 0.3 5", "place VR_TrainControlStand 0 0.5 11",
                "place VR_TrainLampInterior 0.5 0.5 9", "wait 1");
            string before = Do("list");
            Do("save");
            Host.Dispose();
            Host = new GameHost(world);
            // The list after reload must match the one taken before save exactly, and the coupling
            // and both mounts must come back.
            Assert.Equal(before, Do("wait 1", "list"));
            Assert.True(Get<TrainConsist>(7).HasFollower(Get<TrainConsist>(8)));
            Assert.Same(Get<TrainCar>(7), Get<MountedPieceLink>(9).Car);
            Assert.Same(Get<TrainCar>(7), Get<MountedPieceLink>(10).Car);
            Do("console vr_train go 1", "wait 1.5", "console vr_train stop", "wait 2");
            // After the drive, the 5 m gap and the stand's 1 m lead over the car (z 11 against z
            // 10) must be kept.
            float moved = Host[7].transform.position.z - 10f;
            Assert.True(moved > 2f);
            Assert.Equal(5f, Host[7].transform.position.z - Host[8].transform.position.z, 2);
            Assert.Equal(moved, Host[9].transform.position.z - 11f, 2);

            // The car's ZDO gets a group and a label, and the stand's parent points at ZDOID
            // 4242:7, which no object has. Its persistent-id string is removed, so that ZDOID is
            // the stand's only parent reference.
            ZDO car = Get<ZNetView>(7).GetZDO(), stand = Get<ZNetView>(9).GetZDO();
            car.Set("architect_group", "yard");
            car.Set("architect_label", "lead");
            stand.Set(MountedPieceLink.ParentKey, new ZDOID(4242L, 7u));
            stand.RemoveString(StringExtensionMethods.GetStableHashCode(MountedPieceLink.ParentKey + "_persistentId"));
            // Under a header holding the world's uid, one tab-separated line maps the world name
            // and the old id 4242:7 to the group and label set on the car.
            File.WriteAllText(migration, $"# worldId={ZNet.instance.GetWorldUID()};\n{ZNet.instance.GetWorldName()}\t4242:7\tyard\tlead\n");
            Do("save");
            Host.Dispose();
            try
            {
                Host = new GameHost(world);
                Do("wait 1");
                // The reload links the stand to car #7 again and rewrites its parent key to the
                // car's current ZDOID.
                Assert.Same(Get<TrainCar>(7), Get<MountedPieceLink>(9).Car);
                Assert.Equal(Get<ZNetView>(7).GetZDO().m_uid, Get<ZNetView>(9).GetZDO().GetZDOID(MountedPieceLink.ParentKey));
            }
            finally
            {
                File.Delete(migration);
                File.Delete(world);
            }
        }
    }
}
