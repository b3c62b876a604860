/*
 * Harmony patches on Character that keep the local player moving with a rail platform. While
 * grounded on a platform, the ApplyGroundForce postfix swaps ground-body velocity for the
 * platform's ground velocity, keeps the rider against the surface, holds an idle rider at a
 * platform-local anchor and zeroes collider friction, and records carrier state. The UpdateWalking
 * prefix and postfix use that state over short airborne spans, adding the carrier's velocity while
 * a platform is still found below, and apply any clamp correction computed since the prefix.
 * Friction and collision-mode overrides are undone when support is lost, the rider is destroyed or
 * friction is recomputed.
 */
using HarmonyLib;
using UnityEngine;
using ValheimRailway.Building;

namespace ValheimRailway.Trains
{
    [HarmonyPatch]
    internal static class RailMotionPatches
    {
        /// <summary>
        /// Every layer except layer 2, Unity's built-in Ignore Raycast layer; the probes also skip
        /// trigger colliders.
        /// </summary>
        private const int GroundRaycastMask = ~(1 << 2);

        /// <summary>
        /// References into Character's private fields, resolved by name once when the class
        /// initializes.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> GroundForceTimer =
            AccessTools.FieldRefAccess<Character, float>("m_groundForceTimer");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> LastGroundBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> CharacterBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> CharacterCollider =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Character, bool> CharacterSlipping =
            AccessTools.FieldRefAccess<Character, bool>("m_slipping");
        /// <summary>
        /// Hit buffer shared by both probes; a result that fills all 16 slots is rejected as
        /// possibly incomplete.
        /// </summary>
        private static readonly RaycastHit[] AdjacentGroundHits = new RaycastHit[16];

        /// <summary>
        /// Idle-anchor state: the rider and platform the anchor belongs to and the rider's position
        /// in platform-local space.
        /// </summary>
        private static Player _rider;
        private static RailPlatform _anchorPlatform;
        private static Vector3 _idleLocalAnchor;
        private static bool _hasIdleAnchor;
        /// <summary>
        /// Friction state: the collider material currently altered and the values to put back.
        /// </summary>
        private static Player _frictionRider;
        private static PhysicsMaterial _riderMaterial;
        private static float _originalStaticFriction;
        private static float _originalDynamicFriction;
        private static PhysicsMaterialCombine _originalFrictionCombine;
        /// <summary>
        /// Carrier-tracking state written on grounded frames and read on airborne frames.
        /// </summary>
        private static Player _airRider;
        private static RailPlatform _airPlatform;
        private static Vector3 _previousCarrierVelocity;
        private static Vector3 _airCarrierVelocity;
        private static Vector3 _airVelocityDelta;
        private static Vector3 _previousRiderPosition;
        private static float _lastSupportTime;
        private static bool _airFrameActive;
        private static Vector3 _previousGroundCarrierPosition;
        private static Quaternion _previousGroundCarrierRotation;
        private static Vector3 _groundClampCorrection;
        /// <summary>
        /// The body whose collision mode is overridden and the mode to restore; only one body is
        /// held at a time.
        /// </summary>
        private static Rigidbody _continuousBody;
        private static CollisionDetectionMode _originalCollisionMode;

        [HarmonyPatch(typeof(Character), "UpdateBodyFriction")]
        [HarmonyPrefix]
        private static void RestoreVanillaFrictionBeforeUpdate(Character __instance)
        {
            if (__instance == Player.m_localPlayer && __instance is Player player)
            {
                if (_airPlatform == null || !player.IsOwner() || player.IsAttached() || player.IsDead() ||
                    player.IsSwimming() || player.IsDebugFlying())
                {
                    RestoreContinuousCollision();
                }
            }
            if (__instance == _frictionRider)
                RestoreRiderFriction();
        }

        [HarmonyPatch(typeof(Character), "OnDestroy")]
        [HarmonyPrefix]
        private static void ReleaseRiderBeforeDestroy(Character __instance)
        {
            if (__instance == _frictionRider)
                RestoreRiderFriction();
            if (__instance == _rider)
                ClearAnchor();
            if (__instance == _airRider)
                ClearAirSupport();
            if (__instance == Player.m_localPlayer)
                RestoreContinuousCollision();
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        private static void PrepareAirborneRailMotion(Character __instance, float dt)
        {
            if (__instance != Player.m_localPlayer || !(__instance is Player player))
                return;

            _airFrameActive = false;
            _groundClampCorrection = Vector3.zero;
            if (!player.IsOwner() || player.IsAttached() || player.IsDead() || player.IsDebugFlying() ||
                player.IsSwimming() || GroundForceTimer(player) > 0f)
            {
                ClearAirSupport();
                RestoreContinuousCollision();
                return;
            }
            // Grounded frames are handled in ApplyGroundForce; carrier state is left untouched
            // here.
            if (player.IsOnGround())
                return;

            Rigidbody body = CharacterBody(player);
            Vector3 carrierVelocity;
            // Air support needs the same rider and platform, support within the last 4 s, under 3
            // m of movement since the last frame (sqrMagnitude 9), a platform still below, and a
            // carrier velocity change RailRiderMotionPolicy accepts; any failure ends it.
            if (body == null || body.isKinematic || _airRider != player || _airPlatform == null ||
                Time.fixedTime - _lastSupportTime > 4f ||
                (body.position - _previousRiderPosition).sqrMagnitude > 9f ||
                !HasAirborneSupportBelow(_airPlatform, player, body.position) ||
                !_airPlatform.TryGetGroundVelocity(body.position, out carrierVelocity) ||
                !RailRiderMotionPolicy.CanFollowCarrierChange(_previousCarrierVelocity, carrierVelocity, dt))
            {
                ClearAirSupport();
                RestoreContinuousCollision();
                return;
            }

            // Last frame's carrier velocity is added to walking velocity in ApplyGroundForce,
            // while this frame's change is added to the body in the postfix; e.g. 4 m/s then 5 m/s
            // gives 4 in vel.x/z and +1 on the body.
            _airCarrierVelocity = _previousCarrierVelocity;
            _airVelocityDelta = carrierVelocity - _previousCarrierVelocity;
            _previousCarrierVelocity = carrierVelocity;
            _previousRiderPosition = body.position;
            _airFrameActive = true;
            UseContinuousCollision(body);
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPostfix]
        private static void FinishAirborneRailMotion(Character __instance)
        {
            if (__instance != Player.m_localPlayer || !(__instance is Player player))
                return;

            Rigidbody body = CharacterBody(player);
            if (body != null && !body.isKinematic && player.IsOwner() && !player.IsAttached() &&
                player.IsOnGround() && !CharacterSlipping(player) && GroundForceTimer(player) <= 0f &&
                _groundClampCorrection.sqrMagnitude > 0f)
            {
                body.AddForce(_groundClampCorrection, ForceMode.VelocityChange);
            }
            _groundClampCorrection = Vector3.zero;

            if (_airFrameActive && body != null && !body.isKinematic && player.IsOwner() && !player.IsAttached())
                body.linearVelocity += _airVelocityDelta;
            _airFrameActive = false;
        }

        [HarmonyPatch(typeof(Character), "ApplyGroundForce")]
        [HarmonyPostfix]
        private static void StabilizeRailwayRider(Character __instance, ref Vector3 vel, Vector3 targetVel)
        {
            if (__instance != Player.m_localPlayer || !(__instance is Player player))
                return;

            // Airborne with support: carry the horizontal carrier velocity and drop grounded-only
            // state.
            if (_airFrameActive && !player.IsOnGround())
            {
                vel.x += _airCarrierVelocity.x;
                vel.z += _airCarrierVelocity.z;
                ClearAnchor();
                RestoreRiderFriction();
                return;
            }

            // Any state that vanilla movement handles alone ends anchoring and friction changes;
            // air support is kept only when the player is off the ground while owned and free, so
            // a jump keeps its carrier.
            if (!player.IsOwner() || !player.IsOnGround() || player.IsAttached() || player.IsDead() ||
                player.IsDebugFlying() || player.IsSwimming() || GroundForceTimer(player) > 0f)
            {
                ClearAnchor();
                RestoreRiderFriction();
                if (player.IsOnGround() || player.IsAttached() || player.IsDebugFlying() || player.IsDead() ||
                    player.IsSwimming() || !player.IsOwner())
                {
                    ClearAirSupport();
                }
                return;
            }

            RailPlatform platform = RailPlatform.ResolveGroundPlatform(player.GetLastGroundCollider());
            Rigidbody body = CharacterBody(player);
            if (platform == null || body == null)
            {
                ClearAnchor();
                ClearAirSupport();
                RestoreRiderFriction();
                return;
            }

            Vector3 supportNormal;
            float supportGap;
            // Rechecks with a short ray that the nearest surface under the feet belongs to this
            // platform.
            if (!StillStandingOnPlatform(platform, player, body.position, out supportNormal, out supportGap))
            {
                ClearAnchor();
                ClearAirSupport();
                RestoreRiderFriction();
                return;
            }

            Vector3 carrierVelocity;
            if (!platform.TryGetGroundVelocity(body.position, out carrierVelocity))
            {
                ClearAnchor();
                ClearAirSupport();
                RestoreRiderFriction();
                return;
            }

            Vector3 carrierPosition;
            Quaternion carrierRotation;
            platform.GetPhysicsPose(out carrierPosition, out carrierRotation);
            Vector3 previousCarrierVelocity = _previousCarrierVelocity;
            float sinceSupport = Time.fixedTime - _lastSupportTime;
            // Support is continuous when the same rider and platform were supported within 1.5
            // fixed steps and the platform moved at most 0.75 m and turned at most 15° since; only
            // then is a clamp correction computed.
            bool continuousSupport = _airRider == player && _airPlatform == platform &&
                sinceSupport > 0f && sinceSupport <= Time.fixedDeltaTime * 1.5f &&
                (carrierPosition - _previousGroundCarrierPosition).sqrMagnitude <= 0.5625f &&
                Quaternion.Angle(carrierRotation, _previousGroundCarrierRotation) <= 15f;

            _previousGroundCarrierPosition = carrierPosition;
            _previousGroundCarrierRotation = carrierRotation;
            _airRider = player;
            _airPlatform = platform;
            _previousCarrierVelocity = carrierVelocity;
            _previousRiderPosition = body.position;
            _lastSupportTime = Time.fixedTime;
            UseContinuousCollision(body);

            // Removes the horizontal velocity vanilla took from the ground rigidbody at the
            // player's position, so the carrier velocity added below is not counted twice.
            Rigidbody groundBody = LastGroundBody(player);
            if (groundBody != null)
            {
                Vector3 groundPointVelocity = groundBody.GetPointVelocity(player.transform.position);
                groundPointVelocity.y = 0f;
                vel -= groundPointVelocity;
            }

            // Makes vel tangent to the support: the vertical part is solved so vel·normal is 0; on
            // surfaces with normal.y of 0.25 or less the target vertical speed is kept instead.
            vel.y = supportNormal.y > 0.25f
                ? -(supportNormal.x * vel.x + supportNormal.z * vel.z) / supportNormal.y
                : targetVel.y;
            vel += carrierVelocity;
            vel += GetIdleCorrection(player, platform, body.position, targetVel, supportNormal);

            // Pushes into the surface at 0.25 m/s plus enough to close the gap within the settle
            // window, capped at 2.5; e.g. a 0.05 m gap, flat normal and 0.02 s step give window
            // 0.04 and push 0.25+1.25=1.5.
            float verticalGap = Mathf.Max(0f, supportGap) * supportNormal.y;
            float settleWindow = Mathf.Max(0.04f, Time.fixedDeltaTime * 2f);
            vel -= supportNormal * Mathf.Clamp(0.25f + verticalGap / settleWindow, 0.25f, 2.5f);

            if (continuousSupport && !CharacterSlipping(player))
            {
                _groundClampCorrection = RailRiderMotionPolicy.GroundedCarrierClampCorrection(
                    vel - body.linearVelocity, previousCarrierVelocity, carrierVelocity, Time.fixedDeltaTime);
            }

            // Friction is zeroed on every grounded frame, so the rider's motion comes from vel
            // rather than contact friction.
            UseRailwayRelativeFriction(player);
        }

        /// <summary>
        /// Snapshots the material's original values the first time it is seen, restoring any
        /// previously changed material first, so only one material is altered at a time.
        /// </summary>
        private static void UseRailwayRelativeFriction(Player player)
        {
            CapsuleCollider collider = CharacterCollider(player);
            if (collider == null)
                return;

            PhysicsMaterial material = collider.material;
            if (_riderMaterial != material || _frictionRider != player)
            {
                RestoreRiderFriction();
                _frictionRider = player;
                _riderMaterial = material;
                _originalStaticFriction = material.staticFriction;
                _originalDynamicFriction = material.dynamicFriction;
                _originalFrictionCombine = material.frictionCombine;
            }

            material.staticFriction = 0f;
            material.dynamicFriction = 0f;
            material.frictionCombine = PhysicsMaterialCombine.Minimum;
        }

        /// <summary>
        /// Only clears the fields when no material is held, so it can be called every frame.
        /// </summary>
        private static void RestoreRiderFriction()
        {
            if (_riderMaterial != null)
            {
                _riderMaterial.staticFriction = _originalStaticFriction;
                _riderMaterial.dynamicFriction = _originalDynamicFriction;
                _riderMaterial.frictionCombine = _originalFrictionCombine;
            }
            _riderMaterial = null;
            _frictionRider = null;
        }

        /// <summary>
        /// Casts 0.7 m down from 0.35 m above the feet, ignoring the player's own colliders, and
        /// takes the closest hit; supportGap is that distance minus 0.35, negative when the surface
        /// is above the feet. Fails if that surface has normal.y of 0.25 or less or belongs to
        /// another platform.
        /// </summary>
        private static bool StillStandingOnPlatform(RailPlatform platform, Player player, Vector3 feetPosition,
            out Vector3 supportNormal, out float supportGap)
        {
            supportNormal = Vector3.zero;
            supportGap = 0f;
            int hitCount = Physics.RaycastNonAlloc(new Ray(feetPosition + Vector3.up * 0.35f, Vector3.down),
                AdjacentGroundHits, 0.7f, GroundRaycastMask, QueryTriggerInteraction.Ignore);
            if (hitCount == AdjacentGroundHits.Length)
                return false;

            Collider nearestCollider = null;
            float nearestDistance = float.PositiveInfinity;
            Vector3 nearestNormal = Vector3.zero;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = AdjacentGroundHits[index];
                if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == player ||
                    hit.distance >= nearestDistance)
                {
                    continue;
                }
                nearestCollider = hit.collider;
                nearestDistance = hit.distance;
                nearestNormal = hit.normal;
            }

            supportNormal = nearestNormal;
            supportGap = nearestDistance - 0.35f;
            if (nearestNormal.y <= 0.25f || RailPlatform.ResolveGroundPlatform(nearestCollider) != platform)
                return false;

            // On a ladder of the same platform, the ladder's contact normal replaces the ray
            // normal.
            Collider groundCollider = player.GetLastGroundCollider();
            TrainLadder ladder = groundCollider != null ? groundCollider.GetComponentInParent<TrainLadder>() : null;
            Vector3 ladderNormal;
            if (ladder != null && RailPlatform.ResolveGroundPlatform(groundCollider) == platform &&
                ladder.TryGetContactNormal(groundCollider, feetPosition, player.GetRadius(), out ladderNormal))
            {
                supportNormal = ladderNormal;
            }
            return true;
        }

        /// <summary>
        /// Returns a velocity that holds a standing rider at a fixed platform-local point; any
        /// walking input releases the anchor.
        /// </summary>
        private static Vector3 GetIdleCorrection(Player player, RailPlatform platform, Vector3 worldPosition,
            Vector3 walkingVelocity, Vector3 normal)
        {
            if (walkingVelocity.sqrMagnitude > 0.0001f)
            {
                ClearAnchor();
                return Vector3.zero;
            }

            Vector3 platformPosition;
            Quaternion platformRotation;
            platform.GetPhysicsPose(out platformPosition, out platformRotation);
            // The first idle frame on a platform only records the anchor and returns zero.
            if (!_hasIdleAnchor || _rider != player || _anchorPlatform != platform)
            {
                _rider = player;
                _anchorPlatform = platform;
                _idleLocalAnchor = Quaternion.Inverse(platformRotation) * (worldPosition - platformPosition);
                _hasIdleAnchor = true;
                return Vector3.zero;
            }

            // Drift is the anchor's current world position minus the rider; beyond 0.75 m the
            // anchor is dropped instead of pulled back, otherwise it is flattened onto the
            // surface, scaled by 10 and capped at 2 m/s, e.g. 0.1 m gives 1 m/s.
            Vector3 drift = platformPosition + platformRotation * _idleLocalAnchor - worldPosition;
            if (drift.sqrMagnitude > 0.5625f)
            {
                ClearAnchor();
                return Vector3.zero;
            }

            drift = Vector3.ProjectOnPlane(drift, normal);
            return Vector3.ClampMagnitude(drift * 10f, 2f);
        }

        private static void ClearAnchor()
        {
            _rider = null;
            _anchorPlatform = null;
            _hasIdleAnchor = false;
        }

        /// <summary>
        /// Same closest-hit test as StillStandingOnPlatform but with a 12.2 m ray from 0.2 m above
        /// the feet, so a rider up to about 12 m above the platform still counts as supported.
        /// </summary>
        private static bool HasAirborneSupportBelow(RailPlatform platform, Player player, Vector3 feet)
        {
            int hitCount = Physics.RaycastNonAlloc(new Ray(feet + Vector3.up * 0.2f, Vector3.down),
                AdjacentGroundHits, 12.2f, GroundRaycastMask, QueryTriggerInteraction.Ignore);
            if (hitCount == AdjacentGroundHits.Length)
                return false;

            Collider nearestCollider = null;
            float nearestDistance = float.PositiveInfinity;
            float nearestNormalY = 0f;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = AdjacentGroundHits[index];
                if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == player ||
                    hit.distance >= nearestDistance)
                {
                    continue;
                }
                nearestCollider = hit.collider;
                nearestDistance = hit.distance;
                nearestNormalY = hit.normal.y;
            }

            return nearestNormalY > 0.25f && RailPlatform.ResolveGroundPlatform(nearestCollider) == platform;
        }

        /// <summary>
        /// Ends carrier tracking and any pending clamp correction.
        /// </summary>
        private static void ClearAirSupport()
        {
            _groundClampCorrection = Vector3.zero;
            _airRider = null;
            _airPlatform = null;
            _airFrameActive = false;
            RestoreContinuousCollision();
        }

        /// <summary>
        /// Switches the body to ContinuousDynamic and saves its mode; a different body restores the
        /// first, and kinematic bodies are left unchanged.
        /// </summary>
        private static void UseContinuousCollision(Rigidbody body)
        {
            if (_continuousBody == body)
                return;

            RestoreContinuousCollision();
            if (body.isKinematic)
                return;

            _continuousBody = body;
            _originalCollisionMode = body.collisionDetectionMode;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        /// <summary>
        /// Puts the saved mode back on the overridden body, if one is held.
        /// </summary>
        private static void RestoreContinuousCollision()
        {
            if (_continuousBody != null)
                _continuousBody.collisionDetectionMode = _originalCollisionMode;
            _continuousBody = null;
        }
    }
}
