/*
 * Keeps a placed building piece riding on a train car by storing its pose relative to the car's
 * construction origin, saving that link in the piece's ZDO, and rebuilding its world pose from the
 * car every frame. Attach (owner only) or Restore (from saved ZDO data) sets the link. Restore
 * then polls TryResolveCar every half second until the car instance exists. Detach,
 * HandleExplicitRemoval and OnDestroy undo it. While mounted, FixedUpdate moves a kinematic
 * Rigidbody from the car's pose, and ApplyPose covers the no-body case and keeps the render frame
 * in step. Chair and bed attach points are swapped for proxies parented to the construction
 * origin, and MountedPieceResolver raycasts downward to find the car under a piece.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ValheimRailway.Trains;

namespace ValheimRailway.Building;

/// <summary>
/// Ordinary placed Hammer piece that belongs to one authoritative train and
/// follows it locally during every graphics and physics frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class MountedPieceLink : MonoBehaviour
{
    /// <summary>
    /// Seconds between repeated destroy attempts while an explicit removal waits; Update uses it to
    /// pace ZNetScene.Destroy calls.
    /// </summary>
    private const float RemovalRetryInterval = 0.5f;
    /// <summary>
    /// ZDO keys written by PersistLink and erased by ClearPersistedMount; ParentKey goes through
    /// PersistentZdoReferences instead of a direct ZDO set.
    /// </summary>
    public const string MountedKey = "VR_Mounted";
    public const string ParentKey = "VR_ParentCar";
    public const string LocalPositionKey = "VR_LocalPosition";
    public const string LocalRotationKey = "VR_LocalRotation";
    /// <summary>
    /// Null until Attach or TryResolveCar succeeds; most per-frame work is skipped while it is
    /// null.
    /// </summary>
    private TrainCar _car;

    /// <summary>
    /// The mounted car, or null until the mount can be restored.
    /// </summary>
    public TrainCar Car => _car;
    /// <summary>
    /// Mounted position relative to the car's construction anchor.
    /// </summary>
    public Vector3 LocalPosition => _localPosition;
    /// <summary>
    /// Mounted rotation relative to the car's construction anchor.
    /// </summary>
    public Quaternion LocalRotation => _localRotation;

    /// <summary>
    /// Transform that renders the mounted piece.
    /// Falls back to the real transform when the frame is unavailable.
    /// </summary>
    internal Transform VisualFrame =>
        _renderFrame != null && _renderFrame.IsValid && _renderFrame.HasRenderers
            ? _renderFrame.Root
            : transform;

    private ZNetView _networkView;
    private ZSyncTransform _syncTransform;
    /// <summary>
    /// Can be set while _car is still null, because Restore reads it before the car instance is
    /// loaded; OnDisable keeps the moving body unless both are empty.
    /// </summary>
    private ZDOID _parentId = ZDOID.None;
    private Vector3 _localPosition;
    private Quaternion _localRotation = Quaternion.identity;
    /// <summary>
    /// Pose relative to the car's own transform rather than its construction origin, computed in
    /// SetUpMovingBody so FixedUpdate can compose it directly with the car body pose.
    /// </summary>
    private Quaternion _carLocalRotation = Quaternion.identity;
    // Vanilla attach points are redirected to proxies parented to the car's
    // construction origin while the piece is mounted.
    private Chair _chair;
    private Transform _originalChairAttachPoint;
    private Transform _chairAttachProxy;
    private Bed _bed;
    private Transform _originalBedAttachPoint;
    private Transform _bedAttachProxy;
    private Rigidbody _movingBody;
    private MountedRenderFrame _renderFrame;
    /// <summary>
    /// Latches after the render frame constructor throws, so Update stops retrying every frame;
    /// Attach and TryResolveCar clear it to give a new car another attempt.
    /// </summary>
    private bool _renderFrameUnavailable;
    private Rigidbody _carBody;
    private TrainConsist _consist;
    private Vector3 _carLocalPosition;
    /// <summary>
    /// Starts at zero, so the first Update after losing the car tries to resolve it immediately.
    /// </summary>
    private float _nextResolveTime;
    private float _nextPositionStamp;
    private bool _explicitRemovalPending;
    private float _nextRemovalRetry;
    /// <summary>
    /// Guards the saved originals: without it, a second suppress would store the already-false
    /// values and Restore would leave sync turned off.
    /// </summary>
    private bool _networkTransformSyncSuppressed;
    private bool _restoreSyncPosition;
    private bool _restoreSyncRotation;
    private bool _beforeRenderSubscribed;

    private void Awake()
    {
        _networkView = GetComponent<ZNetView>();
        _syncTransform = GetComponent<ZSyncTransform>();
    }

    private void OnEnable()
    {
        SetUpRenderFrame();
        // OnEnable can run more than once, and the flag stops ApplyPose from being subscribed
        // twice and run twice per rendered frame.
        if (_beforeRenderSubscribed)
        {
            return;
        }

        // Rewrites the pose once more just before rendering, after any other script has moved the
        // car in LateUpdate.
        Application.onBeforeRender += ApplyPose;
        _beforeRenderSubscribed = true;
    }

    private void OnDisable()
    {
        UnsubscribeBeforeRender();
        TearDownRenderFrame();
        // Only a fully unmounted piece drops its body here. A mounted or still-resolving piece
        // keeps it so re-enabling needs no rebuild.
        if (_car == null && _parentId.IsNone())
        {
            TearDownMovingBody(true);
        }
    }

    /// <summary>
    /// Mounts this already placed piece to an already placed
    /// train car. Call only from the owner.
    /// </summary>
    public bool Attach(TrainCar car, Vector3 localPosition, Quaternion localRotation)
    {
        // Looked up again instead of relying on the value cached in Awake.
        _networkView = GetComponent<ZNetView>();
        ZNetView carView = car != null ? car.GetComponent<ZNetView>() : null;
        // Both views must be valid, and only the piece's owner may mount it, because the link is
        // written into the piece's ZDO.
        if (car == null || _networkView == null || !_networkView.IsValid() ||
            !_networkView.IsOwner() || carView == null || !carView.IsValid())
        {
            return false;
        }

        ZDOID carId = carView.GetZDO().m_uid;
        // The new car registers the piece before the old car releases it, so a refusal leaves the
        // existing mount untouched.
        if (!car.TryRegisterMountedPiece(this))
        {
            return false;
        }

        // Moving to a different car removes the saved record and registration from the old one;
        // re-attaching to the same car skips this.
        if (_car != null && _car != car)
        {
            if (TryGetNetworkId(out ZDOID previousId))
            {
                _car.RemovePersistedMountedPiece(previousId);
            }

            _car.UnregisterMountedPiece(this);
        }

        // The render frame and proxies were built against the previous origin, so they are torn
        // down before the new pose fields are written.
        TearDownRenderFrame();
        _renderFrameUnavailable = false;
        TearDownChairAttachmentProxy();
        _car = car;
        _parentId = carId;
        _localPosition = localPosition;
        _localRotation = localRotation;
        // Order matters: PersistLink stamps the world pose, SetUpMovingBody needs _car and the
        // local pose, ApplyPoseImmediate then places the body, proxies copy the posed attach
        // points, and SetUpRenderFrame returns early unless a body exists.
        SuppressIndependentNetworkTransformSync();
        PersistLink();
        SetUpMovingBody();
        ApplyPoseImmediate();
        SetUpChairAttachmentProxy();
        SetUpRenderFrame();
        return true;
    }

    public bool AttachAtCurrentPose(TrainCar car)
    {
        // Converts the current world pose into construction-origin space so mounting does not move
        // the piece; with the origin at (10,0,0) and no rotation, a piece at (12,1,0) gets local
        // (2,1,0).
        Transform origin = car.ConstructionOrigin;
        return Attach(
            car,
            origin.InverseTransformPoint(transform.position),
            Quaternion.Inverse(origin.rotation) * transform.rotation);
    }

    /// <summary>
    /// Restores a persisted mount from an owned ZDO.
    /// </summary>
    public void Restore(ZDO zdo)
    {
        _networkView = GetComponent<ZNetView>();
        // The saved local pose falls back to the piece's current local transform when the keys are
        // absent.
        _parentId = PersistentZdoReferences.Get(zdo, ParentKey);
        _localPosition = zdo.GetVec3(LocalPositionKey, transform.localPosition);
        _localRotation = zdo.GetQuaternion(LocalRotationKey, transform.localRotation);
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null)
        {
            // Turned off while mounted; Detach turns it back on.
            wear.m_noSupportWear = false;
        }

        SuppressIndependentNetworkTransformSync();
        // If the car is not loaded yet, _car stays null and Update keeps retrying.
        TryResolveCar();
    }

    /// <summary>
    /// Removes the local mount without destroying the piece.
    /// </summary>
    public void Detach()
    {
        // Captured before teardown so the piece stays where it was last seen instead of jumping.
        Vector3 worldPosition = transform.position;
        Quaternion worldRotation = transform.rotation;
        if (_car != null)
        {
            _car.UnregisterMountedPiece(this);
        }

        TearDownRenderFrame();
        TearDownChairAttachmentProxy();
        // Without destroyingLink the body is removed one frame later, so it can still exist below.
        TearDownMovingBody();
        _car = null;
        _parentId = ZDOID.None;
        transform.SetPositionAndRotation(worldPosition, worldRotation);
        // Keeps the lingering body in line with the transform so interpolation does not pull the
        // piece back.
        if (_movingBody != null)
        {
            _movingBody.position = worldPosition;
            _movingBody.rotation = worldRotation;
        }

        RestoreIndependentNetworkTransformSync();
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_noSupportWear = true;
        }

        // Only the owner writes: the mount keys are cleared and the world pose is stored so the
        // piece reloads in place.
        ZDO zdo = GetOwnedZdo();
        if (zdo != null)
        {
            ClearPersistedMount(zdo);
            zdo.SetPosition(worldPosition);
            zdo.SetRotation(worldRotation);
        }
    }

    /// <summary>
    /// Detaches the piece when its parent car is destroyed.
    /// </summary>
    public void HandleParentDestroyed()
    {
        Detach();
    }

    /// <summary>
    /// Removes the saved consist record of this mounted piece after the player
    /// has destroyed this owned structure.
    /// </summary>
    public bool HandleExplicitRemoval()
    {
        // Prefers the in-memory parent and falls back to the saved ZDO reference when the car was
        // never resolved.
        ZDOID carId = _parentId;
        ZDO zdo = GetZdo();
        if (zdo == null || _networkView == null)
        {
            return false;
        }

        if (!_networkView.IsOwner())
        {
            _networkView.ClaimOwnership();
        }

        // Rechecked because a claim does not always make this peer the owner at once; the caller
        // then gets false.
        if (!_networkView.IsOwner())
        {
            return false;
        }

        if (carId.IsNone())
        {
            carId = PersistentZdoReferences.Get(zdo, ParentKey);
        }

        // Fails when the car-side record cannot be removed, leaving the local link and pending
        // state unchanged.
        if (!TryGetNetworkId(out ZDOID pieceId) ||
            !TrainCar.RemovePersistedMountedPiece(carId, pieceId))
        {
            return false;
        }

        if (_car != null)
        {
            _car.UnregisterMountedPiece(this);
        }

        TearDownRenderFrame();
        TearDownChairAttachmentProxy();
        TearDownMovingBody();
        _car = null;
        _parentId = ZDOID.None;
        // Success ends any retry loop started by RetryExplicitRemovalWhenReady.
        _explicitRemovalPending = false;
        return true;
    }

    public void RetryExplicitRemovalWhenReady()
    {
        // The warning is logged only on the first call of a pending series, not on every retry.
        if (!_explicitRemovalPending)
        {
            RailwayLog.Warning($"Removal of {name} is waiting for its parent slot to become authoritative.");
        }

        _explicitRemovalPending = true;
        _nextRemovalRetry = Time.time + RemovalRetryInterval;
    }

    public bool TryGetNetworkId(out ZDOID id)
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
        {
            id = ZDOID.None;
            return false;
        }

        id = zdo.m_uid;
        // Also false when the ZDO exists but carries a None id.
        return !id.IsNone();
    }

    /// <summary>
    /// Static so a ZDO can be cleared without a live link component.
    /// </summary>
    public static void ClearPersistedMount(ZDO zdo)
    {
        zdo.Set(MountedKey, false);
        PersistentZdoReferences.Remove(zdo, ParentKey);
        zdo.RemoveVec3(LocalPositionKey);
        zdo.RemoveQuaternion(LocalRotationKey);
    }

    private void Update()
    {
        // Setting up the frame can fail while the body is missing or the origin is inactive, so it
        // is retried each Update while mounted.
        if (_car != null && _renderFrame == null)
        {
            SetUpRenderFrame();
        }

        // Original attach points are restored first, so the proxy setup below reads them as they
        // are.
        RestoreChairAttachPointIfProxyWasDestroyed();
        if (_car != null &&
            ((_chair != null && _chairAttachProxy == null) ||
             (_bed != null && _bedAttachProxy == null)))
        {
            SetUpChairAttachmentProxy();
        }

        ApplyPose();
        // While an explicit removal is pending, destruction is requested again every 0.5 s; the
        // early return skips car resolution on that frame.
        if (_explicitRemovalPending && Time.time >= _nextRemovalRetry && ZNetScene.instance != null)
        {
            _nextRemovalRetry = Time.time + RemovalRetryInterval;
            ZNetScene.instance.Destroy(gameObject);
            return;
        }

        // Polls for the parent car at most twice a second while unresolved.
        if (_car == null && Time.time >= _nextResolveTime)
        {
            _nextResolveTime = Time.time + 0.5f;
            TryResolveCar();
        }
    }

    private void FixedUpdate()
    {
        // With no body to drive, the transform is written directly instead.
        if (_movingBody == null || _car == null)
        {
            ApplyPose();
            return;
        }

        Vector3 carPosition = _carBody != null ? _carBody.position : _car.transform.position;
        Quaternion carRotation = _carBody != null ? _carBody.rotation : _car.transform.rotation;
        // When a consist exists, its scheduled physics pose supplies the car position and
        // rotation.
        if (_consist != null)
        {
            _consist.TryGetScheduledPhysicsPose(out carPosition, out carRotation);
        }

        // Composes the car pose with the car-relative offset; a car at the origin turned 90° about
        // Y and an offset of (1,0,0) gives (0,0,-1).
        _movingBody.MovePosition(carPosition + carRotation * _carLocalPosition);
        _movingBody.MoveRotation(carRotation * _carLocalRotation);
    }

    private void LateUpdate()
    {
        // Pose and appearance are synchronized after other Update work; the ZDO pose is then
        // stamped at most every 0.5 s while mounted.
        ApplyPose();
        _renderFrame?.SynchronizeAppearance();
        if (_car != null && Time.time >= _nextPositionStamp)
        {
            _nextPositionStamp = Time.time + 0.5f;
            StampWorldPosition();
        }
    }

    private void OnDestroy()
    {
        // Uses immediate body destruction, because the deferred coroutine cannot run on a
        // destroyed component.
        UnsubscribeBeforeRender();
        TearDownRenderFrame();
        TearDownChairAttachmentProxy();
        TearDownMovingBody(true);
        RestoreIndependentNetworkTransformSync();
        if (_car != null)
        {
            _car.UnregisterMountedPiece(this);
        }

    }

    /// <summary>
    /// Synchronizes the render frame and, when no moving body carries the
    /// piece, writes its pose relative to the car.
    /// </summary>
    private void ApplyPose()
    {
        _renderFrame?.SynchronizePose();
        // When a body exists, FixedUpdate moves it and interpolation smooths the visual, so
        // writing the transform here would fight it.
        if (_car == null || _movingBody != null)
        {
            return;
        }

        ApplyPoseImmediate();
    }

    /// <summary>
    /// Writes the physics/local pose immediately. Required during consist
    /// construction and mount transfer.
    /// </summary>
    internal void ApplyPoseImmediate()
    {
        if (_car == null)
        {
            return;
        }

        // With the origin at (5,0,0) and identity rotation, a local position of (0,1,2) becomes
        // (5,1,2).
        Transform origin = _car.ConstructionOrigin;
        Vector3 position = origin.TransformPoint(_localPosition);
        Quaternion rotation = origin.rotation * _localRotation;
        // Interpolation is paused so the body's previous interpolation target
        // does not override the newly written pose.
        if (_movingBody != null)
        {
            // Restored afterwards so later FixedUpdate moves are still interpolated.
            RigidbodyInterpolation previousInterpolation = _movingBody.interpolation;
            _movingBody.interpolation = RigidbodyInterpolation.None;
            _movingBody.position = position;
            _movingBody.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            _movingBody.interpolation = previousInterpolation;
            return;
        }

        transform.SetPositionAndRotation(position, rotation);
    }

    private void SetUpMovingBody()
    {
        if (_car == null)
        {
            return;
        }

        // Cached for FixedUpdate; either may be null, and FixedUpdate then uses the car transform.
        _consist = _car.GetComponent<TrainConsist>();
        _carBody = _car.GetComponent<Rigidbody>();

        Transform origin = _car.ConstructionOrigin;
        // Re-expresses the origin-relative pose in the car transform's space by going through
        // world space.
        _carLocalPosition = _car.transform.InverseTransformPoint(
            origin.TransformPoint(_localPosition));
        _carLocalRotation = Quaternion.Inverse(_car.transform.rotation) *
                            origin.rotation * _localRotation;

        if (_movingBody == null)
        {
            // A Rigidbody that was not added here is left untouched.
            if (GetComponent<Rigidbody>() != null)
            {
                // The body stays null in that case, so ApplyPose writes the transform every frame
                // and no render frame is created.
                return;
            }

            _movingBody = gameObject.AddComponent<Rigidbody>();
        }

        // Kinematic and gravity-free so only MovePosition and MoveRotation in FixedUpdate move it.
        _movingBody.isKinematic = true;
        _movingBody.useGravity = false;
        _movingBody.interpolation = RigidbodyInterpolation.Interpolate;
        _movingBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }

    private void TearDownMovingBody(bool destroyingLink = false)
    {
        if (_movingBody != null)
        {
            // Never remove a body from a collider callback. A reconnected link
            // reconfigures the same body before Unity reaches the deferred check.
            _movingBody.interpolation = RigidbodyInterpolation.None;
            // True from OnDestroy and from OnDisable on an unmounted piece; otherwise removal
            // waits a frame.
            if (destroyingLink)
            {
                Destroy(_movingBody);
                _movingBody = null;
            }
            else
            {
                // Deferred so a re-attach during the same frame can reuse this body.
                StartCoroutine(RemoveBodyIfStillDetached(_movingBody));
            }
        }

        _carBody = null;
        _consist = null;
    }

    private IEnumerator RemoveBodyIfStillDetached(Rigidbody ownedBody)
    {
        yield return null;
        // Destroys the body only if no car was attached in the meantime and it is still this
        // link's body.
        if (_car == null && _movingBody == ownedBody)
        {
            if (ownedBody != null)
            {
                Destroy(ownedBody);
            }

            _movingBody = null;
        }
    }

    private void TryResolveCar()
    {
        ZDO zdo = GetZdo();
        if (zdo != null)
        {
            // The saved reference overrides the in-memory id on every attempt.
            _parentId = PersistentZdoReferences.Get(zdo, ParentKey);
        }

        if (_parentId.IsNone() || ZNetScene.instance == null)
        {
            return;
        }

        GameObject carObject = ZNetScene.instance.FindInstance(_parentId);
        TrainCar car = carObject != null ? carObject.GetComponent<TrainCar>() : null;
        // On failure _car stays null and Update tries again later.
        if (car == null || !car.TryRegisterMountedPiece(this))
        {
            return;
        }

        _car = car;
        SetUpMovingBody();
        ApplyPoseImmediate();
        SetUpChairAttachmentProxy();
        // Cleared so a frame that failed for an earlier car gets another attempt.
        _renderFrameUnavailable = false;
        SetUpRenderFrame();
    }

    private void SetUpRenderFrame()
    {
        // Skipped without a body, with an inactive origin, while disabled, or when no graphics
        // device exists, as on a headless server.
        if (_car == null || _movingBody == null || _renderFrame != null ||
            _renderFrameUnavailable ||
            !_car.ConstructionOrigin.gameObject.activeInHierarchy ||
            !isActiveAndEnabled || SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }

        try
        {
            _renderFrame = new MountedRenderFrame(
                transform,
                _car.ConstructionOrigin,
                _localPosition,
                _localRotation,
                HandleRenderFrameDestroyed);
        }
        catch (Exception ex)
        {
            // The render frame is optional and must never prevent mounting.
            _renderFrameUnavailable = true;
            RailwayLog.Warning($"Mounted render frame unavailable for {name}; original rendering retained: {ex.Message}");
        }
    }

    private void TearDownRenderFrame()
    {
        MountedRenderFrame frame = _renderFrame;
        // Cleared before Dispose, so a destroyed callback raised while disposing finds no current
        // frame to match.
        _renderFrame = null;
        if (frame == null)
        {
            return;
        }

        frame.Dispose();
    }

    private void HandleRenderFrameDestroyed(MountedRenderFrame frame)
    {
        // Ignores callbacks from frames that have already been replaced.
        if (_renderFrame == frame)
        {
            _renderFrame = null;
        }
    }

    private void PersistLink()
    {
        ZDO zdo = GetOwnedZdo();
        if (zdo == null || _parentId.IsNone())
        {
            return;
        }

        zdo.Set(MountedKey, true);
        PersistentZdoReferences.Set(zdo, ParentKey, _parentId);
        zdo.Set(LocalPositionKey, _localPosition);
        zdo.Set(LocalRotationKey, _localRotation);
        // Also writes the current world pose, so the ZDO position matches the mount from the
        // start.
        StampWorldPosition();
    }

    private void StampWorldPosition()
    {
        ZDO zdo = GetOwnedZdo();
        if (zdo == null)
        {
            return;
        }

        // The body pose is preferred because, with interpolation on, the transform can lag behind
        // it.
        zdo.SetPosition(_movingBody != null ? _movingBody.position : transform.position);
        zdo.SetRotation(_movingBody != null ? _movingBody.rotation : transform.rotation);
    }

    private ZDO GetOwnedZdo()
    {
        ZDO zdo = GetZdo();
        return zdo != null && _networkView != null && _networkView.IsOwner() ? zdo : null;
    }

    private ZDO GetZdo()
    {
        // "is null" only catches a never-assigned field; a destroyed component is caught by the ==
        // check below.
        if (_networkView is null)
        {
            _networkView = GetComponent<ZNetView>();
        }

        return _networkView != null && _networkView.IsValid() ? _networkView.GetZDO() : null;
    }

    private void SuppressIndependentNetworkTransformSync()
    {
        if (_syncTransform is null)
        {
            _syncTransform = GetComponent<ZSyncTransform>();
        }

        if (_syncTransform == null || _networkTransformSyncSuppressed)
        {
            return;
        }

        // Remembers the prefab's flags so RestoreIndependentNetworkTransformSync can put them back
        // rather than forcing them on.
        _restoreSyncPosition = _syncTransform.m_syncPosition;
        _restoreSyncRotation = _syncTransform.m_syncRotation;
        _syncTransform.m_syncPosition = false;
        _syncTransform.m_syncRotation = false;
        _networkTransformSyncSuppressed = true;
    }

    private void RestoreIndependentNetworkTransformSync()
    {
        if (_syncTransform == null || !_networkTransformSyncSuppressed)
        {
            return;
        }

        _syncTransform.m_syncPosition = _restoreSyncPosition;
        _syncTransform.m_syncRotation = _restoreSyncRotation;
        _networkTransformSyncSuppressed = false;
    }

    private void SetUpChairAttachmentProxy()
    {
        // The bed proxy is set up first, so the chair's early returns below never block it.
        SetUpBedAttachmentProxy();

        if (_car == null || _chairAttachProxy != null)
        {
            return;
        }

        // Searched once, including inactive children, and then cached.
        if (_chair is null)
        {
            _chair = GetComponentInChildren<Chair>(true);
        }

        if (_chair == null)
        {
            return;
        }

        // When m_attachPoint is null, which happens once a proxy assigned to it is destroyed, the
        // saved original is used.
        Transform originalAttachPoint = _chair.m_attachPoint != null
            ? _chair.m_attachPoint
            : _originalChairAttachPoint;
        if (originalAttachPoint == null)
        {
            return;
        }

        _originalChairAttachPoint = originalAttachPoint;
        GameObject proxyObject = new GameObject(
            "VR_MountedChairAttach_" + _networkView.GetZDO().m_uid);
        MountedChairAttachProxyLifetime lifetime =
            proxyObject.AddComponent<MountedChairAttachProxyLifetime>();
        lifetime.Initialize(this);
        _chairAttachProxy = proxyObject.transform;
        _chairAttachProxy.SetPositionAndRotation(
            originalAttachPoint.position, originalAttachPoint.rotation);
        // Keeps its world pose while reparenting, so it starts at the real attach point and then
        // follows the origin.
        _chairAttachProxy.SetParent(_car.ConstructionOrigin, true);
        _chair.m_attachPoint = _chairAttachProxy;
    }

    private void TearDownChairAttachmentProxy()
    {
        // Restored only while the spawn point is empty or still the proxy; a value assigned by
        // other code is left alone.
        if (_bed != null && _originalBedAttachPoint != null &&
            (_bed.m_spawnPoint == null || _bed.m_spawnPoint == _bedAttachProxy))
        {
            _bed.m_spawnPoint = _originalBedAttachPoint;
        }

        if (_bedAttachProxy != null)
        {
            Destroy(_bedAttachProxy.gameObject);
        }

        _bedAttachProxy = null;
        _originalBedAttachPoint = null;

        if (_chair != null && _originalChairAttachPoint != null &&
            (_chair.m_attachPoint == null || _chair.m_attachPoint == _chairAttachProxy))
        {
            _chair.m_attachPoint = _originalChairAttachPoint;
        }

        if (_chairAttachProxy != null)
        {
            Destroy(_chairAttachProxy.gameObject);
        }

        _chairAttachProxy = null;
        _originalChairAttachPoint = null;
    }

    /// <summary>
    /// When TearDownChairAttachmentProxy destroys a proxy it clears the fields first, so the
    /// deferred callback matches neither proxy and does nothing.
    /// </summary>
    internal void HandleChairAttachProxyDestroyed(Transform destroyedProxy)
    {
        if (_bedAttachProxy == destroyedProxy)
        {
            if (_bed != null && _originalBedAttachPoint != null &&
                _bed.m_spawnPoint == destroyedProxy)
            {
                _bed.m_spawnPoint = _originalBedAttachPoint;
            }

            _bedAttachProxy = null;
            RestoreChairAttachPointIfProxyWasDestroyed();
            return;
        }

        if (_chairAttachProxy != destroyedProxy)
        {
            return;
        }

        if (_chair != null && _originalChairAttachPoint != null &&
            _chair.m_attachPoint == destroyedProxy)
        {
            _chair.m_attachPoint = _originalChairAttachPoint;
        }

        _chairAttachProxy = null;
        RestoreChairAttachPointIfProxyWasDestroyed();
    }

    /// <summary>
    /// Refills only empty slots whose proxy is gone, leaving any live proxy in place.
    /// </summary>
    private void RestoreChairAttachPointIfProxyWasDestroyed()
    {
        if (_bed != null && _originalBedAttachPoint != null &&
            _bedAttachProxy == null && _bed.m_spawnPoint == null)
        {
            _bed.m_spawnPoint = _originalBedAttachPoint;
        }

        if (_chair == null || _originalChairAttachPoint == null || _chairAttachProxy != null)
        {
            return;
        }

        if (_chair.m_attachPoint == null)
        {
            _chair.m_attachPoint = _originalChairAttachPoint;
        }
    }

    private void UnsubscribeBeforeRender()
    {
        if (!_beforeRenderSubscribed)
        {
            return;
        }

        Application.onBeforeRender -= ApplyPose;
        _beforeRenderSubscribed = false;
    }

    private void SetUpBedAttachmentProxy()
    {
        if (_car == null || _bedAttachProxy != null)
        {
            return;
        }

        if (_bed is null)
        {
            _bed = GetComponentInChildren<Bed>(true);
        }

        if (_bed == null)
        {
            return;
        }

        // Falls back to the saved original when the spawn point is null.
        Transform originalAttachPoint = _bed.m_spawnPoint != null
            ? _bed.m_spawnPoint
            : _originalBedAttachPoint;
        if (originalAttachPoint == null)
        {
            return;
        }

        _originalBedAttachPoint = originalAttachPoint;
        GameObject proxyObject = new GameObject(
            "VR_MountedBedAttach_" + _networkView.GetZDO().m_uid);
        MountedChairAttachProxyLifetime lifetime =
            proxyObject.AddComponent<MountedChairAttachProxyLifetime>();
        lifetime.Initialize(this);
        _bedAttachProxy = proxyObject.transform;
        _bedAttachProxy.SetPositionAndRotation(
            originalAttachPoint.position, originalAttachPoint.rotation);
        // Parented to the construction origin so the spawn point moves with the car.
        _bedAttachProxy.SetParent(_car.ConstructionOrigin, true);
        _bed.m_spawnPoint = _bedAttachProxy;
    }
}

/// <summary>
/// Notifies the owning mounted piece when a chair or bed attach proxy is
/// destroyed, so the original attach point can be restored.
/// </summary>
internal sealed class MountedChairAttachProxyLifetime : MonoBehaviour
{
    private MountedPieceLink _owner;

    internal void Initialize(MountedPieceLink owner)
    {
        _owner = owner;
    }

    private void OnDestroy()
    {
        // Cleared first so the owner is notified at most once.
        MountedPieceLink owner = _owner;
        _owner = null;
        if (owner != null)
        {
            owner.HandleChairAttachProxyDestroyed(transform);
        }
    }
}

/// <summary>
/// Finds the car under a piece by raycasting down and taking the nearest platform or mounted piece.
/// </summary>
internal static class MountedPieceResolver
{
    /// <summary>
    /// Maximum downward search distance for the support raycast.
    /// </summary>
    private const float MaximumSupportSearch = 12f;

    public static bool TryFindSupportingCar(Piece piece, out TrainCar car)
    {
        car = null;
        // Starts a quarter unit above the piece so a surface level with its base is still hit.
        Vector3 origin = piece.transform.position + Vector3.up * 0.25f;
        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down,
            MaximumSupportSearch, ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first.
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            // The piece's own colliders are skipped so it cannot support itself.
            if (hit.collider == null || hit.collider.transform.IsChildOf(piece.transform))
            {
                continue;
            }

            // The nearest platform decides the result, even when its Car is null, and no farther
            // hit is checked.
            RailPlatform platform = hit.collider.GetComponentInParent<RailPlatform>();
            if (platform != null)
            {
                car = platform.Car;
                return car != null;
            }

            // A piece resting on another mounted piece joins the same car; a mounted piece whose
            // car is unresolved is passed over.
            MountedPieceLink mounted =
                hit.collider.GetComponentInParent<MountedPieceLink>();
            if (mounted?.Car != null)
            {
                car = mounted.Car;
                return true;
            }
        }

        return false;
    }
}
