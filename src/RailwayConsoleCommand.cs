/*
 * Registers a console command that acts on the train consist nearest the local player. Execute
 * finds the player, asks TrainRegistry for the nearest consist, then dispatches on the first
 * argument to snapping, throttle setting, stopping, coupling, help or status. Throttle values go
 * through TrainSpeed.TryParseThrottle; forward and reverse accept only non-negative magnitudes and
 * apply the sign themselves. Every outcome goes through Reply, which writes to the mod log and
 * echoes to the terminal when one is supplied.
 */
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using ValheimRailway.Trains;

namespace ValheimRailway
{
    internal sealed class RailwayConsoleCommand : ConsoleCommand
    {
        /// <summary>
        /// Also the command's own name; Execute skips it when the terminal passes it as the first
        /// argument.
        /// </summary>
        private const string CommandName = "vr_train";
        /// <summary>
        /// Throttle used by go, forward and reverse when no value is given; 0.25 is 25% on the
        /// 1=100% scale shown in help.
        /// </summary>
        private const float DefaultDepartureThrottle = 0.25f;

        public override string Name { get { return CommandName; } }
        public override string Help
        {
            get { return "Controls the nearest train: vr_train <status|snap|go [-2..2]|speed -2..2|forward [0..2]|reverse [0..2]|stop|couple|help> (1=100%, 2=200%)"; }
        }

        /// <summary>
        /// Options offered for completion; includes the aliases start and brake, which Execute maps
        /// to go and stop.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return new List<string> { "status", "snap", "go", "start", "speed", "forward", "reverse", "stop", "brake", "couple", "help" };
        }

        /// <summary>
        /// Both overloads route to Execute; the context-less one passes null, so Reply only logs.
        /// </summary>
        public override void Run(string[] args) { Execute(args, null); }
        public override void Run(string[] args, Terminal context) { Execute(args, context); }

        /// <summary>
        /// A local player and a nearby consist are required before any argument is parsed, so every
        /// operation, even help, fails with a warning when either is missing.
        /// </summary>
        private static void Execute(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Reply(context, "vr_train requires a local player.", true);
                return;
            }

            TrainConsist train = TrainRegistry.FindNearest(player.transform.position, null);
            if (train == null)
            {
                Reply(context, "No active rail platform was found.", true);
                return;
            }

            // args may or may not begin with the command name; for example ["vr_train","go","1"]
            // gives firstIndex 1 and ["go","1"] gives 0, so the operation and its value are always
            // read relative to it.
            int firstIndex = args.Length > 0 && string.Equals(args[0], CommandName, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // No operation defaults to status; lowercasing makes the switch case-insensitive.
            string operation = args.Length > firstIndex ? args[firstIndex].ToLowerInvariant() : "status";
            switch (operation)
            {
                case "snap":
                    // ManualSnapDistance is the search radius; the reply only reports whether
                    // SnapToNearestTrack returned true.
                    Reply(context, train.SnapToNearestTrack(TrainConsist.ManualSnapDistance) ? "Nearest platform snapped to track." : "No track was close enough.");
                    return;
                case "go":
                case "start":
                    // Throttle changes need a track; stop, couple and status do not check this.
                    if (!train.HasTrack) { Reply(context, "Platform is not attached to a rail; use vr_train snap first.", true); return; }
                    float departureThrottle = DefaultDepartureThrottle;
                    // The value is optional: if absent the 0.25 default stays; if present but
                    // unparsable, usage is shown and the throttle is left unchanged.
                    if (args.Length > firstIndex + 1 && !TryReadSignedThrottle(args[firstIndex + 1], out departureThrottle))
                    {
                        Reply(context, "Usage: vr_train go [-2..2] (1=100%, 2=200%)", true); return;
                    }
                    train.SetThrottle(departureThrottle);
                    Reply(context, string.Format("Train departing at throttle {0:0.00}.", departureThrottle));
                    return;
                case "speed":
                    if (!train.HasTrack) { Reply(context, "Platform is not attached to a rail; use vr_train snap first.", true); return; }
                    float signedThrottle;
                    // Unlike go, speed requires the value; a missing or unparsable argument is
                    // rejected.
                    if (args.Length <= firstIndex + 1 || !TryReadSignedThrottle(args[firstIndex + 1], out signedThrottle))
                    {
                        Reply(context, "Usage: vr_train speed <-2..2> (1=100%, 2=200%)", true); return;
                    }
                    train.SetThrottle(signedThrottle);
                    Reply(context, string.Format("Train throttle set to {0:0.00}.", signedThrottle));
                    return;
                case "forward":
                case "reverse":
                    if (!train.HasTrack) { Reply(context, "Platform is not attached to a rail; use vr_train snap first.", true); return; }
                    float magnitude = DefaultDepartureThrottle;
                    // TryReadMagnitude rejects negative values, so direction comes only from the
                    // operation word.
                    if (args.Length > firstIndex + 1 && !TryReadMagnitude(args[firstIndex + 1], out magnitude))
                    {
                        Reply(context, "Usage: vr_train " + operation + " [0..2] (1=100%, 2=200%)", true); return;
                    }
                    // For example reverse 1.5 sets throttle -1.5, and forward with no value sets
                    // 0.25.
                    float directionalThrottle = operation == "reverse" ? -magnitude : magnitude;
                    train.SetThrottle(directionalThrottle);
                    // The reply shows the unsigned magnitude; the word forward or reverse carries
                    // the sign.
                    Reply(context, string.Format("Train departing {0} at throttle {1:0.00}.", operation, magnitude));
                    return;
                case "stop":
                case "brake":
                    train.EmergencyStop();
                    Reply(context, "Train stopped.");
                    return;
                case "couple":
                    // Searches from the consist's own position and excludes it, so other is the
                    // nearest different consist.
                    TrainConsist other = TrainRegistry.FindNearest(train.transform.position, train);
                    if (other == null) { Reply(context, "No second active platform was found.", true); return; }
                    string message;
                    // Coupling is tried with the nearest consist as initiator first, then
                    // reversed; the first failure text is saved because the second call overwrites
                    // message.
                    if (train.TryCouple(other, out message))
                    {
                        Reply(context, message);
                        return;
                    }
                    string firstFailure = message;
                    if (other.TryCouple(train, out message))
                    {
                        Reply(context, message);
                        return;
                    }
                    Reply(context, "Coupling failed in either direction. Nearest-first: " + firstFailure + " Opposite order: " + message, true);
                    return;
                case "help":
                    Reply(context, "vr_train status | snap | go [-2..2] | speed <-2..2> | forward [0..2] | reverse [0..2] | stop | couple. 1=100%, 1.5=150%, 2=200% ultra-fast. Negative throttle moves backward without turning the train. Station-stop rails brake in either direction; command a direction to depart again.");
                    return;
                case "status":
                    // RequestedThrottle is printed as a percentage, e.g. 1.5 shows 150%; the
                    // mounted piece count is the leader car's only, against
                    // TrainCar.MaximumMountedPieces.
                    Reply(context, string.Format("Nearest platform: track={0}, speed={1:0.00} m/s, ", train.HasTrack, train.Speed) + string.Format("requested={0:0}% (200% maximum), ", train.RequestedThrottle * 100f) + string.Format("mounted pieces={0}/{1}.", train.LeaderCar.MountedPieceCount, TrainCar.MaximumMountedPieces));
                    return;
                default:
                    Reply(context, "Unknown train command '" + operation + "'. Use vr_train help.", true);
                    return;
            }
        }

        private static bool TryReadSignedThrottle(string value, out float throttle)
        {
            return TrainSpeed.TryParseThrottle(value, out throttle);
        }

        private static bool TryReadThrottle(string value, out float throttle)
        {
            return TryReadSignedThrottle(value, out throttle);
        }

        /// <summary>
        /// Succeeds only for parsable values of zero or more; for a negative value false is
        /// returned, though magnitude still holds the parsed number.
        /// </summary>
        private static bool TryReadMagnitude(string value, out float magnitude)
        {
            if (!TryReadSignedThrottle(value, out magnitude)) return false;
            return magnitude >= 0f;
        }

        /// <summary>
        /// context is null when Run is called without a terminal, and then the message is only
        /// logged.
        /// </summary>
        private static void Reply(Terminal context, string message, bool warning = false)
        {
            if (warning) RailwayLog.Warning(message); else RailwayLog.Info(message);
            context?.AddString(message);
        }
    }
}
