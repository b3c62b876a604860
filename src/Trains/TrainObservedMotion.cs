/*
 * Patches ZSyncTransform.ClientSync so train consists learn the position and rotation targets that
 * the native sync applies on observing clients. The prefix marks the start of a native observer
 * step. The transpiler redirects the single MovePosition call and the single MoveRotation call to
 * wrappers. Each wrapper still performs the move and then reports the target to the body's
 * TrainConsist, which is why the prefix must run before the wrappers within a step.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimRailway.Trains
{
    // Capture the immediate kinematic targets vanilla observer synchronization
    // already selected. These patches add no extrapolation, prediction, easing,
    // or correction. If the target runtime shape does not match, the original
    // native synchronization method is unchanged.
    [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")]
    internal static class TrainObservedMotionPatches
    {
        [HarmonyPrefix]
        private static void BeforeNativeSync(
            Rigidbody ___m_body,
            ZNetView ___m_nview,
            bool ___m_isKinematicBody,
            int ___m_lastUpdateFrame)
        {
            // An observer step starts only when all of these hold: inside a fixed step, a
            // kinematic body, a valid view this client does not own, and a sync that has not
            // already run this frame.
            if (!Time.inFixedTimeStep || !___m_isKinematicBody || ___m_body == null ||
                ___m_nview == null || !___m_nview.IsValid() || ___m_nview.IsOwner() ||
                ___m_lastUpdateFrame == Time.frameCount)
                return;
            ___m_body.GetComponent<TrainConsist>()?.BeginNativeObserverStep();
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CaptureNativeTargets(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var movePosition = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.MovePosition));
            var moveRotation = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.MoveRotation));

            int positions = 0;
            int rotations = 0;
            foreach (var instruction in code)
            {
                if (instruction.Calls(movePosition)) positions++;
                if (instruction.Calls(moveRotation)) rotations++;
            }
            // Any other count of calls makes the rewrite ambiguous, so the instructions are
            // returned unchanged.
            if (positions != 1 || rotations != 1)
            {
                RailwayLog.Warning("Native train observer capture unavailable: expected one MovePosition/MoveRotation call, found " +
                    positions + "/" + rotations + ". Vanilla synchronization retained.");
                return code;
            }

            var capturedPosition = AccessTools.Method(typeof(TrainObservedMotionPatches), nameof(MoveAndCapturePosition));
            var capturedRotation = AccessTools.Method(typeof(TrainObservedMotionPatches), nameof(MoveAndCaptureRotation));
            foreach (var instruction in code)
            {
                if (instruction.Calls(movePosition))
                {
                    // The wrappers are static and take the body as their first argument. That
                    // matches the stack layout of the instance call, but it requires Call instead
                    // of Callvirt.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = capturedPosition;
                }
                else if (instruction.Calls(moveRotation))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = capturedRotation;
                }
            }
            return code;
        }

        /// <summary>
        /// The move always happens. Recording happens only inside a fixed step, where the prefix
        /// could have opened an observer step.
        /// </summary>
        private static void MoveAndCapturePosition(Rigidbody body, Vector3 position)
        {
            body.MovePosition(position);
            if (!Time.inFixedTimeStep) return;
            body.GetComponent<TrainConsist>()?.RecordNativeObserverPosition(body, position);
        }

        private static void MoveAndCaptureRotation(Rigidbody body, Quaternion rotation)
        {
            body.MoveRotation(rotation);
            if (!Time.inFixedTimeStep) return;
            body.GetComponent<TrainConsist>()?.RecordNativeObserverRotation(body, rotation);
        }
    }
}
