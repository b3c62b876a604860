/*
 * Uses Harmony to hook three game calls so railway components follow a piece's life. After
 * Piece.SetCreator a placed piece is snapped as a consist, fitted as flexible rail, or mounted on
 * a car beneath it. After ZNetScene.CreateObject a mount saved in the object's ZDO is rebuilt.
 * Before ZNetScene.Destroy, cars and mounted pieces may refuse removal, which cancels the destroy
 * and leaves them to retry.
 */
using HarmonyLib;
using UnityEngine;
using ValheimRailway.Rails;
using ValheimRailway.Trains;

namespace ValheimRailway.Building
{
    // Joins placed, loaded and removed pieces to the railway components that handle them.
    [HarmonyPatch]
    internal static class PieceLifecyclePatches
    {
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyPostfix]
        private static void AfterPlaced(Piece __instance)
        {
            // A piece that already has a link is left alone, so the link added at the end is never
            // doubled.
            if (__instance == null || __instance.GetComponent<MountedPieceLink>() != null)
                return;
            TrainConsist consist = __instance.GetComponent<TrainConsist>();
            // Each branch returns, so a piece with a consist is never fitted as rail or mounted on
            // another car.
            if (consist != null)
            {
                consist.SnapAfterPlacement();
                return;
            }

            FlexibleRail flexible = __instance.GetComponent<FlexibleRail>();
            if (flexible != null)
            {
                // On a failed fit the player sees the reason and the piece just placed is
                // destroyed; either call is skipped when there is no local player or scene.
                if (!flexible.TryFitAfterPlacement(out string reason))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Flexible rail was not placed: " + reason);
                    ZNetScene.instance?.Destroy(__instance.gameObject);
                }
                return;
            }

            if (MountedPieceResolver.TryFindSupportingCar(__instance, out TrainCar car) && car.CanAcceptMountedPiece())
                __instance.gameObject.AddComponent<MountedPieceLink>().AttachAtCurrentPose(car);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPostfix]
        private static void AfterLoaded(ZDO zdo, GameObject __result)
        {
            if (__result != null && zdo != null && zdo.GetBool(MountedPieceLink.MountedKey)
                && __result.GetComponent<MountedPieceLink>() == null)
                __result.AddComponent<MountedPieceLink>().Restore(zdo);
        }

        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        [HarmonyPrefix]
        private static bool BeforeDestroyed(GameObject go)
        {
            if (go == null)
                return true;
            TrainCar car = go.GetComponent<TrainCar>();
            if (car != null)
            {
                TrainConsist consist = go.GetComponent<TrainConsist>();
                // The consist is asked first, and if it refuses, mounted pieces are not detached
                // at all. Returning false stops the game's own Destroy, and the car retries later.
                if ((consist != null && !consist.HandleExplicitRemoval()) || !car.DetachMountedPiecesForRemoval())
                {
                    car.RetryRemovalWhenReady();
                    return false;
                }
                return true;
            }

            MountedPieceLink link = go.GetComponent<MountedPieceLink>();
            if (link != null && !link.HandleExplicitRemoval())
            {
                link.RetryExplicitRemovalWhenReady();
                return false;
            }
            return true;
        }
    }
}
