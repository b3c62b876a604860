/*
 * Turns E presses on a stand into train commands and, on the side with network authority, applies
 * them. Interact maps the key and its modifiers to a ControlInputAction and finds the stand's
 * consist: the mounted car first, otherwise the nearest train within 3 m. It refuses coupled
 * followers and hands the action, with the selected throttle, to RequestControl.
 * ExecuteOwnerAction and the public Try* methods act on the train directly, and each first passes
 * TryResolveOperationalConsist, which needs local network authority. _selectedThrottle is the
 * shared state: speed presses step it, and each owner action overwrites it with the requester's
 * value.
 */
using System;
using UnityEngine;
using ValheimRailway.Building;
using ValheimRailway.Rails;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// A control stand that sends forward/reverse/speed/stop/couple commands to
    /// its train. Each command carries the selected speed so the owner of the
    /// lead vehicle can apply it as a complete snapshot.
    /// </summary>
    public sealed class TrainControlStand : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Starting selection, equal to the low end of the inspector range.
        /// </summary>
        private const float DefaultThrottle = 0.25f;
        // Unlinked stands only bind to a train within this distance.
        private const float FallbackRange = 3f;
        /// <summary>
        /// Throttle or speed magnitudes at or below this count as having no direction.
        /// </summary>
        private const float DirectionEpsilon = 0.01f;

        /// <summary>
        /// The range applies only to inspector edits; code may store other values, which
        /// SelectedThrottle normalizes on read.
        /// </summary>
        [SerializeField, Range(0.25f, 2f)]
        private float _selectedThrottle = DefaultThrottle;
        /// <summary>
        /// Every command and message reads this normalized value rather than the raw field.
        /// </summary>
        public float SelectedThrottle => TrainSpeed.Selection(_selectedThrottle);

        public string GetHoverName()
        {
            return "Train Control Stand";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // The speed label is rebuilt on each hover, so it reflects the latest selection.
            return "[<color=yellow><b>E</b></color>] Forward\n[<color=yellow><b>Shift + E</b></color>] Reverse\n[<color=yellow><b>Alt + E</b></color>] Change speed (" + FormatSelectedSpeed() + ")\n[<color=yellow><b>Ctrl + E</b></color>] Stop\n[<color=yellow><b>Ctrl + Shift + E</b></color>] Couple carriage";
        }

        /// <summary>
        /// Held presses and non-player users do nothing. The alt flag is the alternate use, which
        /// the hover text labels Shift + E.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user is not Player player) return false;

            // The Ctrl state is read before the Alt state because Ctrl takes precedence in
            // ResolveInputAction.
            ControlInputAction action = ResolveInputAction(
                alt,
                IsModifierHeld(KeyCode.LeftControl, KeyCode.RightControl),
                IsModifierHeld(KeyCode.LeftAlt, KeyCode.RightAlt));
            // A missing consist is reported here, before any action is sent, including a speed
            // change.
            TrainConsist consist = ResolveConsist();
            if (consist == null)
            {
                player.Message(MessageHud.MessageType.Center, "No rail cart or platform is connected to this control stand.");
                return false;
            }
            // The leader is the authority for coupled trains. Asking a
            // follower for speed would look successful while never affecting the
            // locomotive ZDO, so make the operating location unmistakable.
            if (!consist.isActiveAndEnabled || TrainRegistry.FindDisplayLeader(consist) != consist)
            {
                player.Message(MessageHud.MessageType.Center, "This is a coupled follower; operate the lead vehicle's controls.");
                return false;
            }

            // The step is applied locally before the request, so the snapshot sent to the owner
            // already carries the new speed.
            if (action is ControlInputAction.ChangeSpeed)
            {
                _selectedThrottle = NextSpeedStep(SelectedThrottle);
            }

            // The returned message is shown whether the request was accepted or refused.
            bool accepted = consist.RequestControl(player, this, action, SelectedThrottle, out string message);
            player.Message(MessageHud.MessageType.Center, message);
            return accepted;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Defaults to forward.
        /// </summary>
        public bool TryOperate(out string message)
        {
            return TryOperate(false, out message);
        }

        public bool TryOperate(bool reverse, out string message)
        {
            if (!TryResolveOperationalConsist(out TrainConsist consist, out message)) return false;
            // An off-track train first tries to snap within ManualSnapDistance. If that fails, the
            // throttle stays unchanged.
            if (!consist.HasTrack && !consist.SnapToNearestTrack(TrainConsist.ManualSnapDistance))
            {
                message = "Train is not close enough to a rail.";
                return false;
            }

            // Reverse negates the selection. A selection of 0.5 becomes -0.5.
            consist.SetThrottle(reverse ? -SelectedThrottle : SelectedThrottle);
            message = reverse
                ? "Train set to reverse at " + FormatSelectedSpeed() + "."
                : "Train set to forward at " + FormatSelectedSpeed() + ".";
            return true;
        }

        public bool TryStop(out string message)
        {
            if (!TryResolveOperationalConsist(out TrainConsist consist, out message)) return false;
            consist.EmergencyStop();
            message = "Train stopped.";
            return true;
        }

        public bool TryCouple(out string message)
        {
            if (!TryResolveOperationalConsist(out TrainConsist consist, out message)) return false;
            // FindNearest applies no distance limit, so the other car may be any active consist,
            // however far away.
            TrainConsist other = TrainRegistry.FindNearest(consist.transform.position, consist);
            if (other == null)
            {
                message = "No second active rail cart or platform was found.";
                return false;
            }

            // Try both orientations so the order of the two bodies does not
            // determine whether a placed pair can become a trainset.
            if (consist.TryAutoCouple(other, out message)) return true;
            // The second attempt overwrites message, so the first reason is kept for the combined
            // error.
            string firstAttempt = message;
            if (other.TryAutoCouple(consist, out message)) return true;
            message = "Coupling failed in either direction. This car first: " + firstAttempt + " Other car first: " + message;
            return false;
        }

        public bool TryChangeSpeed(out string message)
        {
            if (!TryResolveOperationalConsist(out TrainConsist consist, out message)) return false;
            // Steps the raw field, while Interact steps the normalized SelectedThrottle.
            _selectedThrottle = NextSpeedStep(_selectedThrottle);
            return ApplySelectedSpeed(consist, out message);
        }

        /// <summary>
        /// Changes magnitude only and keeps the current direction. Example: requested throttle 0
        /// and speed -1.2 give direction -1, so the throttle becomes the negated selection. A train
        /// that is standing with no request only records the selection, and the method still
        /// returns true.
        /// </summary>
        private bool ApplySelectedSpeed(TrainConsist consist, out string message)
        {
            float currentTarget = consist.RequestedThrottle;
            float direction = Mathf.Abs(currentTarget) > DirectionEpsilon
                ? Mathf.Sign(currentTarget)
                : Mathf.Abs(consist.Speed) > DirectionEpsilon ? Mathf.Sign(consist.Speed) : 0f;
            if (direction != 0f)
            {
                consist.SetThrottle(direction * SelectedThrottle);
                message = "Train speed changed to " + FormatSelectedSpeed() + ".";
            }
            else
            {
                message = "Train speed selected: " + FormatSelectedSpeed() + ".";
            }

            return true;
        }

        /// <summary>
        /// Runs the requested action locally, but only where this stand's consist passes the
        /// authority checks. The incoming throttle is normalized and stored first, so each branch
        /// below formats and applies the requester's speed.
        /// </summary>
        internal bool ExecuteOwnerAction(ControlInputAction action, float selectedThrottle, out string message)
        {
            if (!TryResolveOperationalConsist(out TrainConsist consist, out message)) return false;

            // An E press is a complete request snapshot; the owner applies it
            // with the speed the requesting player selected.
            _selectedThrottle = TrainSpeed.Selection(selectedThrottle);
            // Each branch resolves the consist again through its own checks. The default arm
            // handles both Forward and Reverse.
            return action switch
            {
                ControlInputAction.Stop => TryStop(out message),
                ControlInputAction.Couple => TryCouple(out message),
                ControlInputAction.ChangeSpeed => ApplySelectedSpeed(consist, out message),
                _ => TryOperate(action == ControlInputAction.Reverse, out message)
            };
        }

        /// <summary>
        /// Checks run in order: a consist exists, it is enabled (not a follower), and it is locally
        /// owned. On success message is empty.
        /// </summary>
        private bool TryResolveOperationalConsist(out TrainConsist consist, out string message)
        {
            consist = ResolveConsist();
            if (consist == null)
            {
                message = "No rail cart or platform is connected to this control stand.";
                return false;
            }
            // A disabled consist is a coupled follower; the lead vehicle
            // keeps control while it is coupled.
            if (!consist.isActiveAndEnabled)
            {
                message = "This control stand is on a coupled follower; operate the lead vehicle instead.";
                return false;
            }
            // Only the current owner mutates the train so host and clients
            // cannot each run private train physics.
            if (!consist.HasLocalNetworkAuthority)
            {
                message = "Use E on the controls to send this command to the train's owner.";
                return false;
            }

            message = string.Empty;
            return true;
        }

        private string FormatSelectedSpeed()
        {
            // Example: 0.25 gives "25% speed" and 1.5 gives "150% speed - ultra-fast".
            return string.Format("{0}% speed", Mathf.RoundToInt(SelectedThrottle * 100f)) + (SelectedThrottle > 1f ? " - ultra-fast" : string.Empty);
        }

        private static float NextSpeedStep(float current) => TrainSpeed.NextPreset(current);

        private static bool IsModifierHeld(KeyCode left, KeyCode right)
        {
            // Either the left or the right key counts.
            return ZInput.GetKey(left) || ZInput.GetKey(right);
        }

        internal enum ControlInputAction
        {
            Forward,
            Reverse,
            ChangeSpeed,
            Stop,
            Couple
        }

        /// <summary>
        /// Ctrl wins over every other modifier: with the alternate use it means Couple, otherwise
        /// Stop. Alt means ChangeSpeed even with the alternate use. Without modifiers, the
        /// alternate use means Reverse and a plain use means Forward.
        /// </summary>
        private static ControlInputAction ResolveInputAction(
            bool alternateUse,
            bool controlHeld,
            bool speedModifierHeld)
        {
            // Ctrl is the stopping/coupling modifier and Alt selects speed;
            // otherwise the alternate use drives in reverse.
            if (controlHeld)
            {
                return alternateUse ? ControlInputAction.Couple : ControlInputAction.Stop;
            }
            if (speedModifierHeld)
            {
                return ControlInputAction.ChangeSpeed;
            }

            return alternateUse ? ControlInputAction.Reverse : ControlInputAction.Forward;
        }

        /// <summary>
        /// Returns null rather than searching nearby when a link exists but has no car. An unlinked
        /// stand binds to the nearest active consist only if its pivot is within FallbackRange.
        /// </summary>
        internal TrainConsist ResolveConsist()
        {
            // A link-mounted stand always belongs to its mounted car, so use
            // that link before any proximity lookup.
            MountedPieceLink link = GetComponent<MountedPieceLink>();
            if (link != null)
            {
                return link.Car != null ? link.Car.GetComponent<TrainConsist>() : null;
            }

            TrainConsist nearest = TrainRegistry.FindNearest(transform.position);
            // A Unity null check covers destroyed consists. Distance is measured between transform
            // positions.
            if (!nearest || Vector3.Distance(transform.position, nearest.transform.position) > FallbackRange) return null;
            return nearest;
        }
    }
}
