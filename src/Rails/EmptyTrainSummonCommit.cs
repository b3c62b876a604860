/*
 * Applies a prepared empty-train summon plan to the saved world objects of a train, and undoes the
 * writes if anything fails partway through. TryCommit re-checks the plan, the player evidence and
 * the ward snapshot before it writes anything. It then takes one Backup per move, checks and
 * claims ownership, and writes position, rotation, rail placement and mounted-child references in
 * plan order. For a source train that is already loaded, it also refreshes the live consists. If
 * an exception is thrown after ownership is captured, the backups are restored in reverse order.
 * If that restore itself throws, the static DisabledAfterFailure flag refuses every later call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRailway.Rails
{
    internal static class EmptyTrainSummonCommit
    {
        /// <summary>
        /// This is set only when a rollback throws. Nothing here clears it, so once it is true
        /// every later TryCommit returns false at its first check.
        /// </summary>
        internal static bool DisabledAfterFailure { get; private set; }

        internal static bool TryCommit(EmptyTrainSummonPlan plan, EmptyTrainSummonEvidence.Snapshot peers, PersistentSummonWardAccess.WardSnapshot wards, out string reason, Action<int> afterWriteForTest = null)
        {
            if (DisabledAfterFailure) { reason = "Instant summons are disabled after a previous recovery failure."; return false; }
            // The checks short-circuit from left to right, so reason holds the message of the
            // first one that fails. None of them writes to a ZDO.
            if (!plan.IsStillValid(out reason) || !peers.IsStillValid(out reason) || !wards.IsStillValid(out reason) ||
                !plan.CheckPlayerClearance(peers, out reason) || !wards.CanUseBounds(plan.SourceBounds, out reason) || !wards.CanUseBounds(plan.DestinationBounds, out reason)) return false;
            // Backups are taken before any ZDO is touched, so each one holds the values from
            // before the summon. Child slots are captured only for records listed in
            // RepairedChildRosters, which are the same records whose slots are rewritten later.
            List<Backup> backups = new List<Backup>(plan.Moves.Count);
            foreach (EmptyTrainSummonPlan.Move move in plan.Moves)
                backups.Add(new Backup(move, plan.RepairedChildRosters.ContainsKey(move.Record.Id)));
            // Until every owner has been checked, nothing has been written. The catch block
            // therefore restores backups only once this flag is true.
            bool ownershipCaptured = false;
            try
            {
                foreach (EmptyTrainSummonPlan.Move move in plan.Moves)
                {
                    long liveOwner = move.Record.Zdo.GetOwner();
                    // An owner of 0 (unowned) or this session's id is accepted. Any other owner
                    // aborts the commit before the first write.
                    if (liveOwner != 0L && liveOwner != ZDOMan.GetSessionID())
                        throw new InvalidOperationException("Source ownership changed before commit.");
                }
                ownershipCaptured = true;
                foreach (EmptyTrainSummonPlan.Move move in plan.Moves)
                {
                    // Unowned objects are claimed by this session before writing. Objects this
                    // session already owns are left as they are.
                    if (move.Record.Zdo.GetOwner() == 0L) move.Record.Zdo.SetOwner(ZDOMan.GetSessionID());
                }
                int write = 0;
                foreach (EmptyTrainSummonPlan.Move move in plan.Moves)
                {
                    ZDO zdo = move.Record.Zdo;
                    zdo.SetPosition(move.Position); zdo.SetRotation(move.Rotation);
                    // Only moves that carry a rail cursor get rail fields. Moves without one
                    // receive just the new position and rotation.
                    if (move.Cursor.HasValue)
                    {
                        PersistentRailGraph.Cursor c = move.Cursor.Value;
                        // A cursor without a planned rail throws here. Earlier moves may already
                        // have been written, so this lands in the rollback path.
                        EmptyTrainWorldSnapshot.Record rail = move.Rail ?? throw new InvalidOperationException("Destination rail was not planned.");
                        zdo.Set("VR_RailSegment", rail.Id); zdo.Set("VR_RailSegment_persistentId", rail.Identity); zdo.Set("VR_RailDistance", (float)c.TravelDistance);
                        // Speed and requested throttle are reset to zero, so the train is written
                        // as stationary.
                        zdo.Set("VR_RailReverse", c.Reverse); zdo.Set("VR_RailSpeed", 0f); zdo.Set("VR_RequestedThrottle", 0f);
                        // The epoch goes up by one on each summon. Checked arithmetic makes an
                        // overflow throw, which triggers a rollback instead of wrapping around.
                        zdo.Set("VR_SummonEpoch", checked(zdo.GetLong("VR_SummonEpoch", 0L) + 1));
                    }
                    if (plan.RepairedChildRosters.TryGetValue(move.Record.Id, out List<EmptyTrainWorldSnapshot.Record> repairedChildren))
                    {
                        // Every slot up to MaximumMountedPieces is rewritten, so no child from the
                        // old roster survives. For example, with 3 repaired children and a maximum
                        // of 8, slots 0–2 get the child id and persistent identity, and slots 3–7
                        // are removed.
                        for (int i = 0; i < Trains.TrainCar.MaximumMountedPieces; i++)
                        {
                            string key = "VR_MountedChild" + i;
                            if (i < repairedChildren.Count)
                            {
                                zdo.Set(key, repairedChildren[i].Id);
                                zdo.Set(key + "_persistentId", repairedChildren[i].Identity);
                            }
                            else PersistentZdoReferences.Remove(zdo, key);
                        }
                    }
                    // The counter starts at 1, so the test hook sees 1 after the first move, 2
                    // after the second, and so on. This lets a test fail after a chosen write.
                    afterWriteForTest?.Invoke(++write);
                }
                // A loaded source already has scene instances. ApplySummonedSavedState reapplies
                // the written state to each car's consist, and SyncTransforms pushes the moved
                // transforms into physics. The test hook receives -1 to mark this phase.
                if (plan.LoadedSource)
                {
                    foreach (EmptyTrainSummonPlan.Move move in plan.Moves)
                    {
                        if (move.Record.IsCar)
                            ZNetScene.instance.FindInstance(move.Record.Id)
                                .GetComponent<Trains.TrainConsist>().ApplySummonedSavedState();
                    }
                    Physics.SyncTransforms();
                    afterWriteForTest?.Invoke(-1);
                }
            }
            catch (Exception e)
            {
                // If the exception came before ownership capture, nothing was written, so only the
                // warning below is logged.
                if (ownershipCaptured)
                {
                    try
                    {
                        // Backups are restored in reverse order of the moves.
                        for (int i = backups.Count - 1; i >= 0; i--) backups[i].Restore();
                        // For a loaded source, the live consists are refreshed again so they match
                        // the restored saved poses.
                        if (plan.LoadedSource)
                        {
                            foreach (EmptyTrainSummonPlan.Move move in plan.Moves)
                            {
                                if (move.Record.IsCar)
                                    ZNetScene.instance.FindInstance(move.Record.Id)
                                        .GetComponent<Trains.TrainConsist>().ApplySummonedSavedState();
                            }
                            Physics.SyncTransforms();
                        }
                        // Each restored ZDO is force-sent so peers receive the restored state.
                        foreach (Backup backup in backups) ZDOMan.instance.ForceSendZDO(backup.Zdo.m_uid);
                    }
                    catch (Exception rollback)
                    {
                        // A failed rollback leaves the world partly written. Setting the flag
                        // stops any further summons in this process.
                        RailwayLog.Error("EMPTY TRAIN SUMMON rollback failed. Further instant calls disabled. " + rollback);
                        DisabledAfterFailure = true;
                        reason = "Instant summon encountered a recovery failure. Stop the session and restore its backup before continuing.";
                        return false;
                    }
                }
                RailwayLog.Warning("Empty train summon was rolled back: " + e.Message); reason = "Train summon was cancelled and its original saved poses restored."; return false;
            }
            // By this point the writes are complete, so a failure while notifying still returns
            // true. The message tells the caller not to repeat the summon.
            try { foreach (EmptyTrainSummonPlan.Move move in plan.Moves) ZDOMan.instance.ForceSendZDO(move.Record.Id); }
            catch (Exception e) { RailwayLog.Warning("Empty train summon committed, but force-send notification failed: " + e.Message); reason = "Empty train arrived, but immediate network notification was delayed. Do not repeat the call."; return true; }
            reason = "Empty train summoned to " + plan.Station.StationName + "."; return true;
        }

        /// <summary>
        /// Holds the values that TryCommit may change on one ZDO: pose, owner, rail fields, and the
        /// mounted-child slots when the roster is being repaired.
        /// </summary>
        private sealed class Backup
        {
            internal readonly ZDO Zdo;
            private readonly Vector3 _position; private readonly Quaternion _rotation; private readonly long _owner; private readonly bool _car;
            private readonly ZDOID _rail; private readonly string _railIdentity; private readonly float _distance; private readonly float _speed; private readonly float _throttle; private readonly bool _reverse; private readonly long _summonEpoch;
            private readonly ZDOID[] _childIds; private readonly string[] _childIdentities;
            internal Backup(EmptyTrainSummonPlan.Move move, bool repairRoster)
            {
                // _car mirrors move.Cursor.HasValue, the same condition TryCommit uses before
                // writing rail fields. Restore therefore reverts rail fields only where they may
                // have changed.
                Zdo = move.Record.Zdo; _position = Zdo.GetPosition(); _rotation = Zdo.GetRotation(); _owner = Zdo.GetOwner(); _car = move.Cursor.HasValue;
                // A missing persistent id reads as an empty string. Restore then removes the key
                // instead of storing an empty value.
                _rail = Zdo.GetZDOID("VR_RailSegment"); _railIdentity = Zdo.GetString("VR_RailSegment_persistentId", string.Empty);
                _distance = Zdo.GetFloat("VR_RailDistance", 0); _reverse = Zdo.GetBool("VR_RailReverse", false); _speed = Zdo.GetFloat("VR_RailSpeed", 0); _throttle = Zdo.GetFloat("VR_RequestedThrottle", 0); _summonEpoch = Zdo.GetLong("VR_SummonEpoch", 0L);
                if (repairRoster)
                {
                    _childIds = new ZDOID[Trains.TrainCar.MaximumMountedPieces]; _childIdentities = new string[_childIds.Length];
                    for (int i = 0; i < _childIds.Length; i++) { _childIds[i] = Zdo.GetZDOID("VR_MountedChild" + i); _childIdentities[i] = Zdo.GetString("VR_MountedChild" + i + "_persistentId", string.Empty); }
                }
            }
            internal void Restore()
            {
                // Restore writes under this session's ownership, then gives back the owner
                // recorded at backup time on its last line, which may be 0.
                Zdo.SetOwner(ZDOMan.GetSessionID()); Zdo.SetPosition(_position); Zdo.SetRotation(_rotation);
                if (_car)
                {
                    Zdo.Set("VR_RailSegment", _rail);
                    if (_railIdentity.Length == 0) Zdo.RemoveString("VR_RailSegment_persistentId".GetStableHashCode());
                    else Zdo.Set("VR_RailSegment_persistentId", _railIdentity);
                    Zdo.Set("VR_RailDistance", _distance);
                    Zdo.Set("VR_RailReverse", _reverse); Zdo.Set("VR_RailSpeed", _speed); Zdo.Set("VR_RequestedThrottle", _throttle); Zdo.Set("VR_SummonEpoch", _summonEpoch);
                }
                if (_childIds != null && _childIdentities != null)
                {
                    for (int i = 0; i < _childIds.Length; i++)
                    {
                        string key = "VR_MountedChild" + i;
                        // Each slot is cleared first and then re-set only for an id that is not
                        // none or an identity that is not empty. A slot that was absent before the
                        // summon ends up absent again.
                        PersistentZdoReferences.Remove(Zdo, key);
                        if (!_childIds[i].IsNone()) Zdo.Set(key, _childIds[i]);
                        if (_childIdentities[i].Length > 0) Zdo.Set(key + "_persistentId", _childIdentities[i]);
                    }
                }
                Zdo.SetOwner(_owner);
            }
        }
    }
}
