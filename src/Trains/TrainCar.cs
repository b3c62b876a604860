/*
 * Tracks the built pieces mounted on a car and measures the car's coupler extents. Up to 128 child
 * ids are persisted in the car's ZDO under indexed keys, alongside an in-memory set of live links.
 * Most queries reload the id set from the ZDO first, so counts follow network state. Writes need
 * ownership, force-send the ZDO, and roll the in-memory set back when persisting fails. A child
 * whose ZDO cannot be found is requested and timed. The server drops it after 2 s, while a client
 * drops it only on a confirmation from MountedChildAbsenceProtocol. Removal first detaches every
 * child. While it is pending, new pieces are refused and Update repeats the destroy call every 0.5
 * s.
 */
using System.Collections.Generic;
using ValheimRailway.Building;
using UnityEngine;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// A semantic prefab car. All cars share a route tape; DistanceBehindLeader
    /// selects each car's displayed and collidable sample.
    /// </summary>
    public sealed class TrainCar : MonoBehaviour
    {
        /// <summary>
        /// This equals the number of persisted key slots, so the ids a car can store are capped at
        /// this count.
        /// </summary>
        public const int MaximumMountedPieces = 128;
        const string FrontCouplerName = "coupler_front";
        const string RearCouplerName = "coupler_rear";
        const string MountedChildKeyPrefix = "VR_MountedChild";
        const float RemovalRetryInterval = 0.5f;
        const float MissingChildRemovalGracePeriod = 2f;

        [SerializeField, Min(0f)] float _distanceBehindLeader;
        [SerializeField] Transform _constructionOrigin;
        Transform _frontCoupler;
        Transform _rearCoupler;
        /// <summary>
        /// Live links seen in this session. Entries whose objects were destroyed are pruned before
        /// most uses.
        /// </summary>
        readonly HashSet<MountedPieceLink> _mountedPieces = new HashSet<MountedPieceLink>();
        /// <summary>
        /// The persisted child ids, rebuilt from the ZDO on each EnsureMountedChildIdsLoaded call.
        /// </summary>
        readonly HashSet<ZDOID> _mountedChildIds = new HashSet<ZDOID>();
        /// <summary>
        /// Records when each child was first found missing during removal, to time the grace
        /// period.
        /// </summary>
        readonly Dictionary<ZDOID, float> _missingChildRemovalStartedAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Records the same first sighting for capacity reclamation. _capacityParentId holds the
        /// parent id these entries were recorded under, so each Forget call receives the right
        /// pair.
        /// </summary>
        readonly Dictionary<ZDOID, float> _missingChildCapacityStartedAt = new Dictionary<ZDOID, float>();
        ZDOID _capacityParentId = ZDOID.None;
        ZNetView _networkView;
        bool _removalPending;
        float _nextRemovalRetry;

        public float DistanceBehindLeader => _distanceBehindLeader;
        public Transform ConstructionOrigin => _constructionOrigin != null ? _constructionOrigin : transform;
        public int MountedPieceCount
        {
            get
            {
                PruneMountedPieces();
                // Without a valid ZDO the count falls back to the live links only.
                return EnsureMountedChildIdsLoaded() ? _mountedChildIds.Count : _mountedPieces.Count;
            }
        }

        public void ConfigureFollowerDistance(float distance) { _distanceBehindLeader = Mathf.Max(0f, distance); }
        public void ConfigureConstructionOrigin(Transform constructionOrigin) { _constructionOrigin = constructionOrigin; }

        /// <summary>
        /// Resolves the direct front and rear coupler children and measures
        /// their extents along the car's forward axis.
        /// </summary>
        internal bool TryGetCouplerExtents(out float frontExtent, out float rearExtent)
        {
            _frontCoupler = ResolveDirectCoupler(_frontCoupler, FrontCouplerName);
            _rearCoupler = ResolveDirectCoupler(_rearCoupler, RearCouplerName);
            if (_frontCoupler == null || _rearCoupler == null)
            {
                frontExtent = 0f;
                rearExtent = 0f;
                return false;
            }
            // Each extent is measured along the car's forward axis. A front coupler 3 ahead and a
            // rear coupler 2.5 behind give 3 and 2.5. Both must exceed 0.1 to succeed.
            frontExtent = Vector3.Dot(_frontCoupler.position - transform.position, transform.forward);
            rearExtent = -Vector3.Dot(_rearCoupler.position - transform.position, transform.forward);
            return frontExtent > 0.1f && rearExtent > 0.1f;
        }

        public bool CanAcceptMountedPiece()
        {
            PruneMountedPieces();
            if (_removalPending || !EnsureMountedChildIdsLoaded()) return false;
            // Stale slots are reclaimed only when the car is already full.
            ReclaimMissingChildSlotsIfFull();
            return _mountedChildIds.Count < MaximumMountedPieces;
        }

        public bool TryRegisterMountedPiece(MountedPieceLink link)
        {
            PruneMountedPieces();
            if (_removalPending || link == null || !link.TryGetNetworkId(out ZDOID childId) || !EnsureMountedChildIdsLoaded()) return false;
            // An id that is already persisted, such as a piece reloaded from a save, is only
            // relinked. It uses no new slot and triggers no write.
            if (_mountedChildIds.Contains(childId))
            {
                _mountedPieces.Add(link);
                return true;
            }
            ReclaimMissingChildSlotsIfFull();
            if (_mountedChildIds.Count >= MaximumMountedPieces) return false;
            _mountedChildIds.Add(childId);
            // If the write fails, the id is taken back out so memory matches the ZDO.
            if (!PersistMountedChildIds())
            {
                _mountedChildIds.Remove(childId);
                return false;
            }
            _mountedPieces.Add(link);
            return true;
        }
        /// <summary>
        /// Only the live link is dropped. The persisted id stays until RemovePersistedMountedPiece
        /// is called.
        /// </summary>
        public void UnregisterMountedPiece(MountedPieceLink link) { _mountedPieces.Remove(link); }

        internal void SynchronizeMountedPiecePoses()
        {
            foreach (MountedPieceLink link in _mountedPieces)
            {
                // Links that now report another car are skipped.
                if (link != null && link.Car == this) link.ApplyPoseImmediate();
            }
        }

        public bool RemovePersistedMountedPiece(ZDOID childId)
        {
            if (childId.IsNone() || !EnsureMountedChildIdsLoaded()) return false;
            // An id that is not present counts as success, so repeated removals are harmless.
            if (!_mountedChildIds.Contains(childId)) return true;
            if (!EnsureOwnership()) return false;
            _mountedChildIds.Remove(childId);
            if (PersistMountedChildIds()) return true;
            _mountedChildIds.Add(childId);
            return false;
        }

        /// <summary>
        /// Removes a child from a parent that may not be instantiated, by editing the parent ZDO
        /// directly. A missing parent id or parent ZDO counts as nothing left to remove. The method
        /// fails only when ownership cannot be taken.
        /// </summary>
        public static bool RemovePersistedMountedPiece(ZDOID parentId, ZDOID childId)
        {
            if (childId.IsNone()) return false;
            if (parentId.IsNone()) return true;
            GameObject parent = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(parentId) : null;
            TrainCar car = parent != null ? parent.GetComponent<TrainCar>() : null;
            if (car != null) return car.RemovePersistedMountedPiece(childId);
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(parentId) : null;
            if (zdo == null) return true;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            if (!zdo.IsOwner()) return false;
            HashSet<ZDOID> childIds = ReadMountedChildIds(zdo);
            if (childIds.Remove(childId))
            {
                WriteMountedChildIds(zdo, childIds);
                ZDOMan.instance?.ForceSendZDO(parentId);
            }
            return true;
        }

        /// <summary>
        /// Clears the persisted mount of every registered child so the car can
        /// be removed. Returns false while any child could not yet be detached.
        /// </summary>
        public bool DetachMountedPiecesForRemoval()
        {
            PruneMountedPieces();
            if (!EnsureMountedChildIdsLoaded() || !EnsureOwnership()) return false;
            ZDO zdo = GetZdo();
            if (zdo == null) return false;
            // Combines the persisted ids with the ids of live links, so pieces that are linked but
            // not yet persisted are detached too.
            HashSet<ZDOID> childIds = new HashSet<ZDOID>(_mountedChildIds);
            foreach (MountedPieceLink link in _mountedPieces)
            {
                if (link != null && link.TryGetNetworkId(out ZDOID linkedId)) childIds.Add(linkedId);
            }
            List<ZDOID> cleared = new List<ZDOID>();
            bool allDetached = true;
            foreach (ZDOID childId in childIds)
            {
                if (!TryClearMountedChildForRemoval(zdo.m_uid, childId))
                {
                    allDetached = false;
                    continue;
                }
                // Only ids that were actually in the persisted set are recorded, so the rollback
                // below restores exactly those.
                if (_mountedChildIds.Remove(childId)) cleared.Add(childId);
            }
            if (cleared.Count > 0 && !PersistMountedChildIds())
            {
                foreach (ZDOID childId in cleared) _mountedChildIds.Add(childId);
                return false;
            }
            // Any child that is still attached makes this call fail, so a caller can try again
            // later.
            if (!allDetached || _mountedChildIds.Count > 0) return false;
            _mountedPieces.Clear();
            _missingChildRemovalStartedAt.Clear();
            _removalPending = false;
            return true;
        }

        public void RetryRemovalWhenReady()
        {
            // The warning is logged only when removal first becomes pending.
            if (!_removalPending)
                RailwayLog.Warning(
                    $"Removal of {name} is waiting for mounted-child state to become authoritative.");
            _removalPending = true;
            _nextRemovalRetry = Time.time + RemovalRetryInterval;
        }

        void Update()
        {
            // The destroy call is repeated at most every RemovalRetryInterval seconds until the
            // removal goes through.
            if (!_removalPending || Time.time < _nextRemovalRetry || ZNetScene.instance == null) return;
            _nextRemovalRetry = Time.time + RemovalRetryInterval;
            ZNetScene.instance.Destroy(gameObject);
        }

        void OnDestroy()
        {
            _mountedPieces.Clear();
            _mountedChildIds.Clear();
            _missingChildRemovalStartedAt.Clear();
            // Any pending absence confirmations for this car are cancelled so they do not outlive
            // it.
            foreach (ZDOID childId in _missingChildCapacityStartedAt.Keys)
                MountedChildAbsenceProtocol.Forget(_capacityParentId, childId);
            _missingChildCapacityStartedAt.Clear();
            _capacityParentId = ZDOID.None;
            _removalPending = false;
        }

        void PruneMountedPieces() => _mountedPieces.RemoveWhere(link => link == null);
        Transform ResolveDirectCoupler(Transform cached, string childName)
        {
            // A cached coupler is reused only while it is still a direct child. Otherwise it is
            // looked up again by name.
            if (cached != null && cached.parent == transform) return cached;
            Transform coupler = transform.Find(childName);
            return coupler != null && coupler.parent == transform ? coupler : null;
        }

        bool EnsureMountedChildIdsLoaded()
        {
            ZDO zdo = GetZdo();
            if (zdo == null) return false;
            // The set is rebuilt from scratch, so ids removed remotely disappear here as well.
            _mountedChildIds.Clear();
            for (int i = 0; i < MaximumMountedPieces; i++)
            {
                ZDOID childId = PersistentZdoReferences.Get(zdo, MountedChildKey(i));
                if (!childId.IsNone()) _mountedChildIds.Add(childId);
            }
            ForgetObsoleteCapacityChecks(zdo.m_uid);
            return true;
        }

        /// <summary>
        /// Forgets capacity timers for ids that are no longer persisted. If the parent id changed,
        /// it forgets all of them, then rebinds the timers to the current parent.
        /// </summary>
        void ForgetObsoleteCapacityChecks(ZDOID parentId)
        {
            List<ZDOID> stale = null;
            foreach (ZDOID childId in _missingChildCapacityStartedAt.Keys)
            {
                if (_capacityParentId != parentId || !_mountedChildIds.Contains(childId))
                {
                    MountedChildAbsenceProtocol.Forget(_capacityParentId, childId);
                    (stale ?? (stale = new List<ZDOID>())).Add(childId);
                }
            }
            if (stale != null) foreach (ZDOID childId in stale) _missingChildCapacityStartedAt.Remove(childId);
            _capacityParentId = parentId;
        }

        void ReclaimMissingChildSlotsIfFull()
        {
            ZDO zdo = GetZdo();
            // Runs only when every slot is taken and this peer owns the car's ZDO.
            if (_mountedChildIds.Count < MaximumMountedPieces || zdo == null || !zdo.IsOwner() || ZDOMan.instance == null || ZNet.instance == null) return;
            List<ZDOID> reclaimed = null;
            float now = Time.realtimeSinceStartup;
            foreach (ZDOID childId in _mountedChildIds)
            {
                // A child counts as missing only when it has neither a ZDO nor a scene instance.
                bool missing = ZDOMan.instance.GetZDO(childId) == null &&
                    (ZNetScene.instance == null || ZNetScene.instance.FindInstance(childId) == null);
                if (!missing)
                {
                    _missingChildCapacityStartedAt.Remove(childId);
                    MountedChildAbsenceProtocol.Forget(zdo.m_uid, childId);
                    continue;
                }
                // On the first sighting, the time is stamped and the ZDO is requested. For
                // example, a child first missing at t=10 is skipped at t=11 and becomes eligible
                // from t=12.
                if (!_missingChildCapacityStartedAt.TryGetValue(childId, out float firstSeen))
                {
                    firstSeen = now;
                    _missingChildCapacityStartedAt[childId] = now;
                    ZDOMan.instance.RequestZDO(childId);
                }
                if (now - firstSeen < MissingChildRemovalGracePeriod) continue;
                // Clients also need the server's confirmation before giving up a slot.
                if (!ZNet.instance.IsServer())
                {
                    MountedChildAbsenceProtocol.RequestConfirmation(zdo.m_uid, childId);
                    if (!MountedChildAbsenceProtocol.ConsumeConfirmation(zdo.m_uid, childId))
                        continue;
                }
                (reclaimed ?? (reclaimed = new List<ZDOID>())).Add(childId);
            }
            if (reclaimed == null) return;
            foreach (ZDOID childId in reclaimed) _mountedChildIds.Remove(childId);
            // The removals are undone if the smaller set cannot be written.
            if (!PersistMountedChildIds())
            {
                foreach (ZDOID childId in reclaimed) _mountedChildIds.Add(childId);
                return;
            }
            foreach (ZDOID childId in reclaimed)
            {
                _missingChildCapacityStartedAt.Remove(childId);
                MountedChildAbsenceProtocol.Forget(zdo.m_uid, childId);
            }
            RailwayLog.Info($"Recovered {reclaimed.Count} confirmed stale construction slots on {name}.");
        }

        bool PersistMountedChildIds()
        {
            ZDO zdo = GetZdo();
            // Only an existing owner may write. This method never claims ownership itself.
            if (zdo == null || _networkView == null || !_networkView.IsOwner()) return false;
            WriteMountedChildIds(zdo, _mountedChildIds);
            ForgetObsoleteCapacityChecks(zdo.m_uid);
            ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
            return true;
        }

        bool EnsureOwnership()
        {
            if (GetZdo() == null || _networkView == null) return false;
            if (!_networkView.IsOwner()) _networkView.ClaimOwnership();
            return _networkView.IsOwner();
        }

        /// <summary>
        /// Returns true when the child no longer holds a persisted mount to this parent, or never
        /// held one. Returns false while the child still has to wait or its ownership cannot be
        /// gained.
        /// </summary>
        bool TryClearMountedChildForRemoval(ZDOID parentId, ZDOID childId)
        {
            ZDO childZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(childId) : null;
            if (childZdo == null)
            {
                float now = Time.realtimeSinceStartup;
                if (!_missingChildRemovalStartedAt.TryGetValue(childId, out float firstSeen))
                {
                    firstSeen = now;
                    _missingChildRemovalStartedAt[childId] = now;
                    ZDOMan.instance?.RequestZDO(childId);
                }
                // The server trusts its own view once the grace period has passed. A client
                // instead relies on a confirmation and does not check the timer.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    if (now - firstSeen < MissingChildRemovalGracePeriod) return false;
                    _missingChildRemovalStartedAt.Remove(childId);
                    MountedChildAbsenceProtocol.Forget(parentId, childId);
                    RailwayLog.Warning(
                        $"Removal of {name} cleared stale mounted-child reference {childId} " +
                        $"after {MissingChildRemovalGracePeriod:0} seconds without a ZDO.");
                    return true;
                }
                MountedChildAbsenceProtocol.RequestConfirmation(parentId, childId);
                if (!MountedChildAbsenceProtocol.ConsumeConfirmation(parentId, childId)) return false;
                _missingChildRemovalStartedAt.Remove(childId);
                RailwayLog.Warning(
                    $"Removal of {name} cleared server-confirmed stale mounted-child reference {childId}.");
                return true;
            }
            _missingChildRemovalStartedAt.Remove(childId);
            MountedChildAbsenceProtocol.Forget(parentId, childId);
            ZDOID linkedParent = PersistentZdoReferences.Get(childZdo, "VR_ParentCar");
            // A child that is unmounted or mounted on another car counts as already detached.
            if (!childZdo.GetBool("VR_Mounted", false) || linkedParent != parentId) return true;
            GameObject child = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(childId) : null;
            ZNetView childView = child != null ? child.GetComponent<ZNetView>() : null;
            // The scene object's view is used to claim ownership when it is valid. Otherwise the
            // ZDO owner is set directly.
            if (!childZdo.IsOwner())
            {
                if (childView != null && childView.IsValid()) childView.ClaimOwnership();
                else childZdo.SetOwner(ZDOMan.GetSessionID());
            }
            if (!childZdo.IsOwner()) return false;
            MountedPieceLink link = child != null ? child.GetComponent<MountedPieceLink>() : null;
            // The live link is told first. The piece then wears without support, and its persisted
            // mount is cleared and sent.
            link?.HandleParentDestroyed();
            WearNTear wnt = child != null ? child.GetComponent<WearNTear>() : null;
            if (wnt != null) wnt.m_noSupportWear = true;
            MountedPieceLink.ClearPersistedMount(childZdo);
            ZDOMan.instance?.ForceSendZDO(childId);
            return true;
        }

        internal static bool HasPersistedMountedChild(ZDO parentZdo, ZDOID childId)
        {
            if (parentZdo == null || childId.IsNone()) return false;
            for (int i = 0; i < MaximumMountedPieces; i++)
                if (PersistentZdoReferences.Get(parentZdo, MountedChildKey(i)) == childId) return true;
            return false;
        }

        /// <summary>
        /// The ZNetView lookup is cached after the first call. A null result means the view is
        /// missing or no longer valid.
        /// </summary>
        ZDO GetZdo() { if (_networkView is null) _networkView = GetComponent<ZNetView>(); return _networkView != null && _networkView.IsValid() ? _networkView.GetZDO() : null; }

        static HashSet<ZDOID> ReadMountedChildIds(ZDO zdo)
        {
            HashSet<ZDOID> childIds = new HashSet<ZDOID>();
            for (int i = 0; i < MaximumMountedPieces; i++)
            {
                ZDOID childId = PersistentZdoReferences.Get(zdo, MountedChildKey(i));
                if (!childId.IsNone()) childIds.Add(childId);
            }
            return childIds;
        }

        /// <summary>
        /// Compacts the ids into slots 0 upward in enumeration order, skipping None and ignoring
        /// any beyond 128. For example, three ids fill slots 0 to 2, and slots 3 to 127 are
        /// removed.
        /// </summary>
        static void WriteMountedChildIds(ZDO zdo, IEnumerable<ZDOID> childIds)
        {
            int index = 0;
            foreach (ZDOID childId in childIds)
            {
                if (childId.IsNone()) continue;
                if (index >= MaximumMountedPieces) break;
                PersistentZdoReferences.Set(zdo, MountedChildKey(index), childId);
                ++index;
            }
            for (; index < MaximumMountedPieces; ++index)
                PersistentZdoReferences.Remove(zdo, MountedChildKey(index));
        }

        static string MountedChildKey(int index) => MountedChildKeyPrefix + index;
    }
}
