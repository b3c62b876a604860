/*
 * Builds a host-side, validated picture of every persistent world object that matters for
 * summoning an empty train: rail segments, train cars, wards, rail switches, and anything flagged
 * as mounted. CaptureCore is a coroutine that checks the whole object dictionary in one budgeted
 * pass. It then turns each relevant entry into a Record across several frames, feeding rails and
 * switches into Graph. At the end it re-proves that nothing moved, re-registered or changed type.
 * The Harmony patches at the bottom bump a shared static counter whenever an object's prefab,
 * mounted flag or persistent identity changes. ValidateSnapshot compares that counter with the
 * copy taken when capture started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using ValheimRailway.Trains;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// Holds one capture's results: Records keyed by object id, Identities keyed by persistent id,
    /// and the Cars, Wards and Mounted subsets. One Record can sit in several subsets, for example
    /// a car that is also flagged mounted.
    /// </summary>
    internal sealed class EmptyTrainWorldSnapshot
    {
        /// <summary>
        /// The world cap is checked before every full index pass; the relevant cap bounds Records
        /// in Inspect, so at most 32768 records are ever added.
        /// </summary>
        private const int MaximumWorldRecords = 2000000, MaximumRelevantRecords = 32768;
        /// <summary>
        /// 0.05 seconds is the 50 ms limit for one synchronous walk of the whole object dictionary;
        /// it is checked every 128 entries and once more after the walk.
        /// </summary>
        private const double MaximumIndexPassSeconds = 0.05;
        /// <summary>
        /// Reads the manager's private id-to-object dictionary by reflection; if the field is not
        /// found this is null and every capture fails at its first check.
        /// </summary>
        private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        /// <summary>
        /// Hashes of the same keys that other methods read by string, so the int-keyed getters and
        /// the string-keyed getters see the same values.
        /// </summary>
        private static readonly int MountedMembershipHash = "VR_Mounted".GetStableHashCode(), PersistentIdentityHash = "VR_PersistentId".GetStableHashCode();
        /// <summary>
        /// Process-wide counter raised by the Harmony trackers; a snapshot copies it when capture
        /// starts, and any difference at validation rejects the snapshot.
        /// </summary>
        private static long _prefabMutationVersion;
        internal readonly PersistentRailGraph Graph = new PersistentRailGraph();
        internal readonly Dictionary<ZDOID, Record> Records = new Dictionary<ZDOID, Record>();
        internal readonly Dictionary<string, Record> Identities = new Dictionary<string, Record>(StringComparer.Ordinal);
        internal readonly List<Record> Cars = new List<Record>(), Wards = new List<Record>(), Mounted = new List<Record>();
        /// <summary>
        /// Prefab lookups per hash, including null results, so an unregistered hash is looked up in
        /// the scene only once per snapshot.
        /// </summary>
        private readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();
        /// <summary>
        /// Per-hash result of IsRelevantPrefab; only hashes whose prefab was found are stored here.
        /// </summary>
        private readonly Dictionary<int, bool> _staticRelevantPrefabs = new Dictionary<int, bool>();
        /// <summary>
        /// Every persistent id seen by Inspect, used to reject a second object carrying the same
        /// id.
        /// </summary>
        private readonly HashSet<string> _allIdentities = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Empty means no failure; each early exit from the capture coroutine sets it to a
        /// user-facing reason first.
        /// </summary>
        internal string Failure { get; private set; } = string.Empty;
        /// <summary>
        /// The diagnostics below describe the most recent capture or validation pass, whether it
        /// succeeded or not.
        /// </summary>
        internal string LastIndexPassPhase { get; private set; } = string.Empty;
        internal bool Complete { get; private set; }
        internal int LastIndexPassInspected { get; private set; }
        internal double LastIndexPassMilliseconds { get; private set; }
        internal int LastIndexWorldCount { get; private set; }
        /// <summary>
        /// Set at the start of capture; Inspect reads it to decide whether Records compute
        /// switch-topology signatures.
        /// </summary>
        private bool _capturedForSwitch;
        private ZDOMan _manager;
        /// <summary>
        /// The live dictionary itself, not a copy; validation checks that the manager still exposes
        /// this same instance.
        /// </summary>
        private Dictionary<ZDOID, ZDO> _world;
        private long _capturedPrefabMutationVersion;
        /// <summary>
        /// Keys come from a dictionary, so the membership index is told they are unique.
        /// </summary>
        private readonly StableWorldMembership<ZDOID, ZDO> _membership = new StableWorldMembership<ZDOID, ZDO>(inputHasUniqueKeys: true);

        /// <summary>
        /// True only after a complete capture, when the car names a persistent id under key +
        /// "_persistentId" that no world object carries, and its ZDOID link is either none or
        /// points at no live object. Example: an id of "abc" with no holder and a stale ZDOID gives
        /// true; the same id with a live ZDOID gives false.
        /// </summary>
        internal bool IsAbsentMountedChild(ZDO car, string key)
        {
            string expected = car.GetString(key + "_persistentId", string.Empty);
            ZDOID state = car.GetZDOID(key);
            return Complete && _world != null && expected.Length > 0 && !_membership.ContainsIdentity(expected) && (state.IsNone() || !_world.ContainsKey(state));
        }

        internal IEnumerator Capture() { return CaptureCore(false); }
        internal IEnumerator CaptureForSwitch() { return CaptureCore(true); }

        /// <summary>
        /// Runs over several frames. Membership index, then per-entry inspection with yields, then
        /// full revalidation, and in switch mode a refresh of moving records followed by one more
        /// validation.
        /// </summary>
        private IEnumerator CaptureCore(bool forSwitch)
        {
            // Must be set before Inspect runs, because Record construction uses it to decide
            // whether to compute signatures.
            _capturedForSwitch = forSwitch;
            // Only the server holds the complete persistent index, so clients and a missing or
            // unreadable dictionary fail here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null || !(ObjectsField?.GetValue(ZDOMan.instance) is Dictionary<ZDOID, ZDO> world)) { Failure = "The host's complete persistent world index is unavailable."; yield break; }
            // The manager, dictionary and counter value taken here are what ValidateSnapshot later
            // compares against.
            _manager = ZDOMan.instance; _world = world; _capturedPrefabMutationVersion = _prefabMutationVersion;
            // The membership pass never yields, so the set of relevant entries is fixed from one
            // consistent read of the world.
            if (!CaptureMembership(out string membershipReason)) { Failure = membershipReason; yield break; }
            // started bounds the whole loop at 15 seconds; slice measures the current frame's
            // share, at most about 4 ms.
            float started = Time.realtimeSinceStartup, slice = started; int processed = 0;
            foreach (StableWorldMembership<ZDOID, ZDO>.Entry entry in _membership.Entries)
            {
                if (!entry.Relevant) { continue; }
                // Because the loop yields, each entry is re-proved before use. The manager must be
                // the same, the id must still map to the same ZDO instance whose uid matches, its
                // prefab must be known, and its prefab, mounted flag, identity and relevance must
                // match what the membership pass recorded.
                if (ZDOMan.instance == null || ZDOMan.instance != _manager || ZNetScene.instance == null || ZDOMan.instance.GetZDO(entry.Id) != entry.Object || entry.Object.m_uid != entry.Id || !TryMembership(entry.Object, out int membershipHash, out bool mounted, out string identity, out bool staticRelevant, out bool known) || !known || !entry.Matches(entry.Object, membershipHash, mounted, identity, staticRelevant)) { Failure = "Relevant world membership changed during the railway survey. Try again."; yield break; }
                // Inspect sets Failure itself before returning false.
                if (!Inspect(entry.Object)) { yield break; }
                // Yields after every 64 inspected entries or once 4 ms of the frame are used,
                // whichever comes first.
                if (++processed % 64 == 0 || Time.realtimeSinceStartup - slice >= .004f)
                {
                    if (Time.realtimeSinceStartup - started > 15f) { Failure = "World is too busy to prove an empty train safely. Try again."; yield break; }
                    yield return null; slice = Time.realtimeSinceStartup;
                }
            }
            // Only a defensive check: every path that sets Failure inside the loop has already
            // left the coroutine.
            if (Failure.Length > 0) { yield break; }
            // Entries inspected early may have changed while later frames ran, so the whole
            // snapshot is validated again before it can be trusted.
            if (!(forSwitch ? IsStillValidForSwitch(out string invalid) : IsStillValid(out invalid))) { Failure = invalid; yield break; }
            if (forSwitch)
            {
                List<Record> refreshed = new List<Record>(Cars.Count + Mounted.Count);
                // Only cars and mounted pieces that are not rails, wards or switches are
                // refreshed. Their pose and revision are re-read, while the captured signature is
                // kept.
                foreach (Record record in Records.Values) if (record.SwitchMotionEligible) refreshed.Add(record.RefreshSwitchMotion());
                foreach (Record record in refreshed)
                {
                    // Replaces the stale Record everywhere it is looked up by id or identity, so
                    // later users see the refreshed pose.
                    Records[record.Id] = record;
                    if (record.Identity.Length > 0) { Identities[record.Identity] = record; }
                }
                // Cars and Mounted hold Record references, so they are rebuilt from Records. Wards
                // needs no rebuild because ward records are never motion-eligible and never
                // replaced.
                for (int index = 0; index < Cars.Count; index++) Cars[index] = Records[Cars[index].Id];
                for (int index = 0; index < Mounted.Count; index++) Mounted[index] = Records[Mounted[index].Id];
                // Confirms that the refresh did not pick up a topology change made between the
                // earlier validation and the refresh.
                if (!IsStillValidForSwitch(out invalid)) { Failure = invalid; yield break; }
            }
            // Set only when every step above passed; IsAbsentMountedChild answers false until
            // then.
            Complete = true;
        }

        /// <summary>
        /// Always returns true; the outcome is in the out values. known is false only for a nonzero
        /// prefab hash with no registered prefab. Hash 0 counts as known and not statically
        /// relevant.
        /// </summary>
        private bool TryMembership(ZDO zdo, out int hash, out bool mounted, out string identity, out bool staticRelevant, out bool known)
        {
            hash = zdo.GetPrefab();
            mounted = zdo.GetBool(MountedMembershipHash, false);
            identity = zdo.GetString(PersistentIdentityHash, string.Empty);
            // Cached hashes always had a registered prefab, so they count as known.
            if (_staticRelevantPrefabs.TryGetValue(hash, out staticRelevant)) { known = true; return true; }
            // Caches null results as well, so a missing prefab is looked up in the scene only
            // once.
            if (!_prefabs.TryGetValue(hash, out GameObject prefab)) _prefabs[hash] = prefab = ZNetScene.instance.GetPrefab(hash);
            known = hash == 0 || prefab != null;
            staticRelevant = false;
            if (prefab == null) { return true; }
            _staticRelevantPrefabs[hash] = staticRelevant = IsRelevantPrefab(prefab);
            return true;
        }

        /// <summary>
        /// Walks the whole dictionary without yielding, so the membership index reflects one
        /// instant. A modification during enumeration surfaces as InvalidOperationException and is
        /// reported as a retryable failure.
        /// </summary>
        private bool CaptureMembership(out string reason)
        {
            if (_world == null || _world.Count > MaximumWorldRecords) { reason = "World snapshot exceeds the empty-summon safety budget."; return false; }
            Stopwatch pass = Stopwatch.StartNew(); int processed = 0; LastIndexPassPhase = "capture"; LastIndexWorldCount = _world.Count;
            try
            {
                foreach (KeyValuePair<ZDOID, ZDO> entry in _world)
                {
                    // (++processed & 127) == 0 is true at 128, 256, and so on, so the clock is
                    // read once per 128 entries.
                    if ((++processed & 127) == 0 && pass.Elapsed.TotalSeconds > MaximumIndexPassSeconds) { reason = "The complete railway index exceeds its single-frame safety budget. Try again."; return false; }
                    // An entry whose stored uid differs from its key means the index cannot be
                    // trusted for identity checks.
                    if (entry.Value == null || entry.Value.m_uid != entry.Key) { reason = "Persistent object-index identity is inconsistent."; return false; }
                    TryMembership(entry.Value, out int hash, out bool mounted, out string identity, out bool staticRelevant, out bool known);
                    // The membership index decides rejections and supplies the reason.
                    if (!_membership.TryAdd(entry.Key, entry.Value, hash, mounted, identity, staticRelevant, known, out reason)) return false;
                }
            }
            catch (InvalidOperationException)
            {
                reason = "World objects changed inside the atomic railway index read. Try again.";
                return false;
            }
            finally { LastIndexPassInspected = processed; LastIndexPassMilliseconds = pass.Elapsed.TotalMilliseconds; }
            // The in-loop check can miss up to 127 trailing entries, so the total time is checked
            // once more.
            if (pass.Elapsed.TotalSeconds > MaximumIndexPassSeconds) { reason = "The complete railway index exceeds its single-frame safety budget. Try again."; return false; }
            reason = string.Empty; return true;
        }

        /// <summary>
        /// The same walk as CaptureMembership, but every entry is matched against the captured
        /// index. The final verdict comes from the validator's Complete call after the walk.
        /// </summary>
        private bool ValidateMembership(out string reason)
        {
            if (_world == null || _world.Count > MaximumWorldRecords) { reason = "World snapshot exceeds the empty-summon safety budget."; return false; }
            StableWorldMembership<ZDOID, ZDO>.Validator validation = _membership.BeginValidation();
            Stopwatch pass = Stopwatch.StartNew(); int processed = 0; LastIndexPassPhase = "validation"; LastIndexWorldCount = _world.Count;
            try
            {
                foreach (KeyValuePair<ZDOID, ZDO> entry in _world)
                {
                    if ((++processed & 127) == 0 && pass.Elapsed.TotalSeconds > MaximumIndexPassSeconds) { reason = "The complete railway index exceeds its single-frame safety budget. Try again."; return false; }
                    if (entry.Value == null || entry.Value.m_uid != entry.Key) { reason = "Persistent object-index identity is inconsistent."; return false; }
                    TryMembership(entry.Value, out int hash, out bool mounted, out string identity, out bool staticRelevant, out bool known);
                    if (!validation.TryMatch(entry.Key, entry.Value, hash, mounted, identity, staticRelevant, known, out reason)) return false;
                }
            }
            catch (InvalidOperationException)
            {
                reason = "World objects changed inside the atomic railway index read. Try again.";
                return false;
            }
            finally { LastIndexPassInspected = processed; LastIndexPassMilliseconds = pass.Elapsed.TotalMilliseconds; }
            if (pass.Elapsed.TotalSeconds > MaximumIndexPassSeconds) { reason = "The complete railway index exceeds its single-frame safety budget. Try again."; return false; }
            return validation.Complete(out reason);
        }

        /// <summary>
        /// Turns one relevant membership entry into a Record and, for switches and rails, into
        /// graph data. Returns false with Failure set on the first rule it breaks.
        /// </summary>
        private bool Inspect(ZDO zdo)
        {
            string identity = zdo.GetString("VR_PersistentId", string.Empty);
            // An identity longer than 128 characters, or one already seen in this snapshot, fails.
            // Example: two objects both carrying "abc" fail on the second.
            if (identity.Length > 0 && (identity.Length > 128 || !_allIdentities.Add(identity))) { Failure = "Duplicate or invalid durable identity in the persistent world."; return false; }
            int hash = zdo.GetPrefab();
            if (!_prefabs.TryGetValue(hash, out GameObject prefab)) _prefabs[hash] = prefab = ZNetScene.instance.GetPrefab(hash);
            // A nonzero hash with no prefab fails, because an unknown type could be a ward. Hash 0
            // is skipped.
            if (prefab == null) { if (hash != 0) { Failure = "A persistent prefab is missing; ward coverage cannot be proved."; return false; } return true; }
            if (!_staticRelevantPrefabs.TryGetValue(hash, out bool relevant)) _staticRelevantPrefabs[hash] = relevant = IsRelevantPrefab(prefab);
            // Objects of other types are recorded only when they carry the mounted flag.
            if (!relevant && !zdo.GetBool("VR_Mounted", false)) { return true; }
            // Checked before adding, so Records never exceeds MaximumRelevantRecords.
            if (Records.Count >= MaximumRelevantRecords) { Failure = "Railway snapshot exceeds its object safety budget."; return false; }
            Record record = new Record(zdo, prefab, _capturedForSwitch);
            // Rejects non-finite positions, rotations that are not unit quaternions, prefabs whose
            // root scale is not exactly one, and any saved per-object scale other than unset or
            // one.
            if (!Finite(record.Position) || !Finite(record.Rotation) || !prefab.transform.lossyScale.Equals(Vector3.one) || !UnitSavedScale(zdo)) { Failure = "Non-finite or scaled railway/ward data cannot be safely summoned."; return false; }
            Records.Add(record.Id, record);
            if (record.Identity.Length > 0)
            {
                if (record.Identity.Length > 128 || Identities.ContainsKey(record.Identity)) { Failure = "Duplicate or invalid persistent railway identity."; return false; }
                Identities.Add(record.Identity, record);
            }
            if (record.IsCar) Cars.Add(record);
            // In switch mode the capture fails once a 257th car is recorded.
            if (_capturedForSwitch && Cars.Count > 256) { Failure = "Switch snapshot exceeds its train safety budget."; return false; }
            if (record.IsWard) Wards.Add(record);
            if (record.IsMounted) Mounted.Add(record);
            if (record.IsSwitch)
            {
                // Switch geometry comes from the prefab's junction child. A switch must not be
                // mounted, and must not link to a parent car by ZDOID or by persistent id.
                Transform anchor = prefab.transform.Find("snap_junction");
                if (record.IsMounted || anchor == null || !zdo.GetZDOID("VR_ParentCar").IsNone() || zdo.GetString("VR_ParentCar_persistentId", string.Empty).Length > 0) { Failure = "A railway switch is mounted on a train or has no junction anchor."; return false; }
                // The anchor is taken into prefab-root space and then placed by the saved pose.
                // The controller's direction is the switch's local right axis, and its selection
                // defaults to 0 when unset.
                Vector3 localAnchor = prefab.transform.InverseTransformPoint(anchor.position);
                RailSwitchTopology.Controller controller = new RailSwitchTopology.Controller(record.Id.ToString(), Point(record.Position + record.Rotation * localAnchor), Point(record.Rotation * Vector3.right), zdo.GetInt("VR_RailSwitchSelection", 0));
                if (!Graph.TryAddSwitch(controller, out string reason)) { Failure = reason; return false; }
            }
            if (!record.IsRail) return true;
            // Either a malformed rail or a rejection by the graph fails the capture with that
            // reason.
            if (!TryRail(record, out PersistentRailGraph.Rail rail, out string railReason) || !Graph.TryAdd(rail, out railReason)) { Failure = railReason; return false; }
            return true;
        }

        internal bool IsStillValid(out string reason) { return ValidateSnapshot(false, out reason); }
        /// <summary>
        /// Switch validation needs the signatures that only a switch-mode capture computes.
        /// </summary>
        internal bool IsStillValidForSwitch(out string reason)
        {
            if (!_capturedForSwitch) { reason = "A switch-specific world observation was not captured."; return false; }
            return ValidateSnapshot(true, out reason);
        }

        /// <summary>
        /// The order is: same server, manager and dictionary instance; then a full membership
        /// re-walk; then every Record; then the type-change counter.
        /// </summary>
        private bool ValidateSnapshot(bool forSwitch, out string reason)
        {
            // Compares the reflected field value by reference, so a replaced dictionary counts as
            // a changed world.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || _manager == null || ZDOMan.instance != _manager || ZNetScene.instance == null || _world == null || ObjectsField?.GetValue(_manager) != _world) { reason = "World changed while the summon was being planned."; return false; }
            if (!ValidateMembership(out reason)) return false;
            // In switch mode, motion-eligible records may have moved and only need an unchanged
            // topology signature. Every other record must keep its revision, owner, prefab and
            // pose.
            foreach (Record record in Records.Values) if (!(forSwitch && record.SwitchMotionEligible ? record.SwitchTopologyUnchanged : record.Unchanged)) { reason = "Rail, switch, train, mounted piece or ward state changed. Try the call again."; return false; }
            if (_capturedPrefabMutationVersion != _prefabMutationVersion) { reason = "Persistent prefab types changed while the summon was being planned."; return false; }
            reason = string.Empty; return true;
        }
        /// <summary>
        /// Hashes the linkage and local placement that define a train's structure, while leaving
        /// out world position and data revision, so a car moving along the track keeps the same
        /// signature. SHA-256 gives 32 bytes, written as 64 hex characters without dashes.
        /// </summary>
        internal static string ComputeSwitchTopologySignature(ZDO zdo, bool isCar, bool isMounted)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // A leading tag string, so any change in the fields written here also changes
                // every hash.
                writer.Write("VR-switch-topology-v1");
                writer.Write(zdo.GetPrefab()); writer.Write(zdo.m_uid.UserID); writer.Write(zdo.m_uid.ID);
                writer.Write(zdo.GetString("VR_PersistentId", string.Empty));
                writer.Write(isCar); writer.Write(isMounted); writer.Write(zdo.GetBool("VR_Mounted", false));
                WriteSwitchReference(writer, zdo, "VR_ParentCar");
                Vector3 localPosition = zdo.GetVec3("VR_LocalPosition", Vector3.zero);
                writer.Write(localPosition.x); writer.Write(localPosition.y); writer.Write(localPosition.z);
                Quaternion localRotation = zdo.GetQuaternion("VR_LocalRotation", Quaternion.identity);
                writer.Write(localRotation.x); writer.Write(localRotation.y); writer.Write(localRotation.z); writer.Write(localRotation.w);
                // Cars also hash their train-state flag, follower link and spacing, called-station
                // link, and every mounted-child slot up to TrainCar.MaximumMountedPieces.
                if (isCar)
                {
                    writer.Write(zdo.GetBool("VR_HasTrainState", false));
                    WriteSwitchReference(writer, zdo, "VR_Follower0");
                    writer.Write(zdo.GetFloat("VR_Follower0Spacing", 0f));
                    WriteSwitchReference(writer, zdo, "VR_CalledStation");
                    for (int index = 0; index < TrainCar.MaximumMountedPieces; index++) WriteSwitchReference(writer, zdo, "VR_MountedChild" + index);
                }
                // Flushes buffered bytes into the stream before ToArray reads them.
                writer.Flush();
                using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", string.Empty); }
            }
        }
        /// <summary>
        /// Writes both ZDOID parts and the paired persistent id, so a change to either form of the
        /// link alters the signature.
        /// </summary>
        private static void WriteSwitchReference(BinaryWriter writer, ZDO zdo, string key)
        {
            ZDOID id = zdo.GetZDOID(key);
            writer.Write(id.UserID); writer.Write(id.ID); writer.Write(zdo.GetString(key + "_persistentId", string.Empty));
        }
        /// <summary>
        /// Resolves a link by persistent id. With no id and no ZDOID it returns true with empty
        /// set. With no id but a ZDOID, or with an id no Record holds, it returns false. A ZDOID
        /// naming a different live object also fails. A stale ZDOID that no longer exists is
        /// ignored.
        /// </summary>
        internal bool TryResolve(ZDO source, string key, out Record record, out bool empty)
        {
            record = null; string expected = source.GetString(key + "_persistentId", string.Empty); ZDOID state = source.GetZDOID(key); empty = expected.Length == 0 && state.IsNone(); if (empty) return true;
            if (expected.Length == 0 || !Identities.TryGetValue(expected, out Record resolved)) return false;
            if (!state.IsNone() && state != resolved.Id && _world != null && _world.ContainsKey(state)) return false;
            record = resolved; return true;
        }
        /// <summary>
        /// Builds the four curve points in the order start, start control, end control, end.
        /// Flexible rails with a saved shape use the stored points. Other rails use the authored
        /// anchor children. Both are placed in the world by the record's pose.
        /// </summary>
        private static bool TryRail(Record record, out PersistentRailGraph.Rail rail, out string reason)
        {
            rail = null; Transform prefabRoot = record.Prefab.transform; Vector3[] local = new Vector3[4];
            string[] endpointNames = { "snap_start", "control_start", "control_end", "snap_end" };
            string[] shapeKeys = { "VR_FlexibleRailStart", "VR_FlexibleRailStartControl", "VR_FlexibleRailEndControl", "VR_FlexibleRailEnd" };
            bool flexible = record.Prefab.GetComponent<FlexibleRail>() != null && record.Zdo.GetBool("VR_FlexibleRailHasShape", false);
            for (int index = 0; index < 4; index++)
            {
                // A missing saved point defaults to NaN, so the Finite check below rejects it.
                if (flexible) local[index] = record.Zdo.GetVec3(shapeKeys[index], new Vector3(float.NaN, float.NaN, float.NaN));
                else { Transform point = prefabRoot.Find(endpointNames[index]); if (point == null) { reason = "Rail prefab is missing authored curve anchors."; return false; } local[index] = prefabRoot.InverseTransformPoint(point.position); }
                local[index] = record.Position + record.Rotation * local[index]; if (!Finite(local[index])) { reason = "Saved flexible rail geometry is invalid."; return false; }
            }
            rail = new PersistentRailGraph.Rail(record.Id.ToString(), Point(local[0]), Point(local[1]), Point(local[2]), Point(local[3])); reason = string.Empty; return true;
        }
        internal static PersistentRailGraph.Point Point(Vector3 p) { return new PersistentRailGraph.Point(p.x, p.y, p.z); }
        /// <summary>
        /// Narrows to float, so values beyond float precision are rounded.
        /// </summary>
        internal static Vector3 Vector(PersistentRailGraph.Point p) { return new Vector3((float)p.X, (float)p.Y, (float)p.Z); }
        /// <summary>
        /// A zero saved scale counts as unset. Otherwise the scale must be exactly one and the
        /// scalar exactly 1. Example: (1,1,1) with scalar 1 passes, while (2,2,2) or scalar 1.5
        /// fails.
        /// </summary>
        internal static bool UnitSavedScale(ZDO zdo)
        {
            Vector3 scale = zdo.GetVec3("scale", Vector3.zero); float scalar = zdo.GetFloat("scaleScalar", 1f); return Finite(scale) && scalar == 1f && (scale == Vector3.zero || scale.Equals(Vector3.one));
        }
        internal static bool Finite(Vector3 p) { return PersistentRailGraph.Finite(p.x) && PersistentRailGraph.Finite(p.y) && PersistentRailGraph.Finite(p.z); }
        /// <summary>
        /// Also requires the squared norm within 0.001 of one; an all-zero quaternion fails.
        /// </summary>
        internal static bool Finite(Quaternion q) { return PersistentRailGraph.Finite(q.x) && PersistentRailGraph.Finite(q.y) && PersistentRailGraph.Finite(q.z) && PersistentRailGraph.Finite(q.w) && Math.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1f) <= .001f; }
        /// <summary>
        /// The axis-aligned box around the eight rotated corners, so the world box can be larger
        /// than the local one.
        /// </summary>
        internal static Bounds TransformBounds(Bounds local, Vector3 position, Quaternion rotation) { Bounds world = new Bounds(position + rotation * local.center, Vector3.zero); foreach (Vector3 corner in Corners(local)) world.Encapsulate(position + rotation * corner); return world; }
        /// <summary>
        /// Yields the eight corners as center plus extents with every sign combination.
        /// </summary>
        internal static IEnumerable<Vector3> Corners(Bounds bounds)
        {
            for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
                yield return bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z));
        }
        /// <summary>
        /// Combines every non-trigger collider into one box in prefab-root space. It gives up on a
        /// scaled root, an animation hierarchy AnimatedFurnitureBounds does not accept, a Door
        /// component, an unsupported or mesh-less collider, or a sphere or capsule under
        /// non-uniform scale.
        /// </summary>
        private static bool TryGetLocalBounds(GameObject prefab, out Bounds bounds)
        {
            bounds = default(Bounds);
            Vector3 scale = prefab.transform.lossyScale;
            if (!scale.Equals(Vector3.one) || !AnimatedFurnitureBounds.HasSafeAnimationHierarchy(prefab) || prefab.GetComponent<Door>() != null) return false;
            bool any = false;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                Bounds local;
                if (collider is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (collider is SphereCollider sphere)
                {
                    if (!UniformScale(collider.transform.lossyScale)) return false;
                    local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                }
                else if (collider is CapsuleCollider capsule)
                {
                    if (!UniformScale(collider.transform.lossyScale)) return false;
                    // The capsule's own axis takes the larger of height and diameter. Example:
                    // radius 0.5, height 3, direction 1 gives size (1,3,1).
                    Vector3 size = Vector3.one * capsule.radius * 2f; size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]);
                    local = new Bounds(capsule.center, size);
                }
                else if (collider is MeshCollider mesh && mesh.sharedMesh != null) local = mesh.sharedMesh.bounds;
                else return false;
                foreach (Vector3 corner in Corners(local))
                {
                    // Moves each corner from collider space through world space into prefab-root
                    // space, so child transforms are included.
                    Vector3 trainPoint = prefab.transform.InverseTransformPoint(collider.transform.TransformPoint(corner));
                    if (!Finite(trainPoint)) return false;
                    if (!any) { bounds = new Bounds(trainPoint, Vector3.zero); any = true; } else bounds.Encapsulate(trainPoint);
                }
            }
            // A train door's leaf must stand upright, with its up axis within a dot product of
            // 0.9999 of the root's. The box is widened to a horizontal square around the leaf
            // position whose half-width is the farthest horizontal corner distance, covering every
            // swing angle.
            if (any && prefab.GetComponent<TrainDoor>() != null)
            {
                Transform leaf = prefab.transform.Find("door_leaf");
                if (leaf == null || Vector3.Dot(prefab.transform.up, leaf.up) < 0.9999f) return false;
                Vector3 center = prefab.transform.InverseTransformPoint(leaf.position);
                float radius = 0f;
                foreach (Vector3 corner in Corners(bounds)) { Vector3 sweep = corner - center; radius = Mathf.Max(radius, Mathf.Sqrt(sweep.x * sweep.x + sweep.z * sweep.z)); }
                bounds.Encapsulate(new Vector3(center.x - radius, bounds.min.y, center.z - radius));
                bounds.Encapsulate(new Vector3(center.x + radius, bounds.max.y, center.z + radius));
            }
            // Rejects a box whose squared size is 10000 or more, that is a diagonal of 100 units
            // or more.
            return any && bounds.size.sqrMagnitude < 10000f;
        }
        /// <summary>
        /// Compares absolute values, so mirrored axes still count as uniform.
        /// </summary>
        private static bool UniformScale(Vector3 scale) { return Finite(scale) && Math.Abs(scale.x) == Math.Abs(scale.y) && Math.Abs(scale.x) == Math.Abs(scale.z); }
        private static bool IsRelevantPrefab(GameObject prefab) { return prefab.GetComponent<RailSegment>() != null || prefab.GetComponent<TrainCar>() != null || prefab.GetComponent<PrivateArea>() != null || prefab.GetComponent<RailSwitch>() != null; }
        /// <summary>
        /// Used by the trackers. Mounted or identified objects always count, hash 0 never does, and
        /// a missing scene or an unregistered prefab counts as relevant.
        /// </summary>
        private static bool SafetyRelevantMembership(ZDO zdo)
        {
            if (zdo.GetBool(MountedMembershipHash, false) || zdo.GetString(PersistentIdentityHash, string.Empty).Length > 0) return true;
            int prefab = zdo.GetPrefab();
            if (prefab == 0) return false;
            if (ZNetScene.instance == null) return true;
            GameObject registered = ZNetScene.instance.GetPrefab(prefab);
            return registered == null || IsRelevantPrefab(registered);
        }
        /// <summary>
        /// Immutable view of one object as captured; refreshing makes a new Record rather than
        /// changing this one.
        /// </summary>
        internal sealed class Record
        {
            internal readonly ZDO Zdo; internal readonly ZDOID Id; internal readonly string Identity; internal readonly uint Revision; internal readonly ushort OwnerRevision; internal readonly long Owner; internal readonly Vector3 Position; internal readonly Quaternion Rotation;
            internal readonly GameObject Prefab; internal readonly bool IsCar, IsRail, IsWard, IsMounted, IsSwitch; internal readonly Bounds LocalBounds; internal readonly bool BoundsKnown; internal readonly string SwitchTopologySignature;
            /// <summary>
            /// Cars and mounted pieces that are not also rails, wards or switches.
            /// </summary>
            internal bool SwitchMotionEligible { get { return (IsCar || IsMounted) && !IsRail && !IsWard && !IsSwitch; } }
            internal Record(ZDO zdo, GameObject prefab, bool captureSwitchTopology = false)
            {
                Zdo = zdo; Id = zdo.m_uid; Prefab = prefab; Identity = zdo.GetString("VR_PersistentId", string.Empty); Revision = zdo.DataRevision; OwnerRevision = zdo.OwnerRevision; Owner = zdo.GetOwner(); Position = zdo.GetPosition(); Rotation = zdo.GetRotation();
                IsCar = prefab.GetComponent<TrainCar>() != null; IsRail = prefab.GetComponent<RailSegment>() != null; IsWard = prefab.GetComponent<PrivateArea>() != null; IsSwitch = prefab.GetComponent<RailSwitch>() != null; IsMounted = zdo.GetBool("VR_Mounted", false);
                BoundsKnown = TryGetLocalBounds(prefab, out LocalBounds);
                // Signatures exist only in switch-mode captures and only for motion-eligible
                // records; all others keep an empty string.
                SwitchTopologySignature = captureSwitchTopology && SwitchMotionEligible ? ComputeSwitchTopologySignature(zdo, IsCar, IsMounted) : string.Empty;
            }
            /// <summary>
            /// Keeps classification, bounds and signature, and re-reads revision, owner and pose
            /// from the same ZDO.
            /// </summary>
            private Record(Record previous)
            {
                Zdo = previous.Zdo; Id = previous.Id; Prefab = previous.Prefab; Identity = previous.Identity; Revision = Zdo.DataRevision; OwnerRevision = Zdo.OwnerRevision; Owner = Zdo.GetOwner(); Position = Zdo.GetPosition(); Rotation = Zdo.GetRotation();
                IsCar = previous.IsCar; IsRail = previous.IsRail; IsWard = previous.IsWard; IsSwitch = previous.IsSwitch; IsMounted = previous.IsMounted; LocalBounds = previous.LocalBounds; BoundsKnown = previous.BoundsKnown; SwitchTopologySignature = previous.SwitchTopologySignature;
            }
            internal bool Unchanged
            {
                get
                {
                    // The tolerances are position within 1e-4 units (squared under 1e-8) and
                    // rotation under 0.001 degrees. The prefab check compares against the hash of
                    // the captured prefab's name.
                    return ZDOMan.instance != null && ZDOMan.instance.GetZDO(Id) == Zdo && Zdo.DataRevision == Revision && Zdo.OwnerRevision == OwnerRevision && Zdo.GetOwner() == Owner && Zdo.GetPrefab() == Prefab.name.GetStableHashCode() && (Zdo.GetPosition() - Position).sqrMagnitude < 1e-8f && Quaternion.Angle(Zdo.GetRotation(), Rotation) < 0.001f && UnitSavedScale(Zdo);
                }
            }
            internal bool SwitchTopologyUnchanged
            {
                get
                {
                    // Skips revision and pose equality, only requiring a finite, unscaled pose.
                    // Mounted pieces must also have a finite saved local pose. Then the signature
                    // is recomputed and must equal the captured 64-character one.
                    return SwitchMotionEligible && SwitchTopologySignature.Length == 64 && ZDOMan.instance != null && ZDOMan.instance.GetZDO(Id) == Zdo && Zdo.OwnerRevision == OwnerRevision && Zdo.GetOwner() == Owner && Zdo.GetPrefab() == Prefab.name.GetStableHashCode() && Finite(Zdo.GetPosition()) && Finite(Zdo.GetRotation()) && UnitSavedScale(Zdo) && (!IsMounted || (Finite(Zdo.GetVec3("VR_LocalPosition", new Vector3(float.NaN, float.NaN, float.NaN))) && Finite(Zdo.GetQuaternion("VR_LocalRotation", new Quaternion(float.NaN, float.NaN, float.NaN, float.NaN))))) && string.Equals(SwitchTopologySignature, ComputeSwitchTopologySignature(Zdo, IsCar, IsMounted), StringComparison.Ordinal);
                }
            }
            internal Record RefreshSwitchMotion() { return new Record(this); }
            /// <summary>
            /// Uses the captured pose, so it reflects the state at capture or at the last refresh.
            /// </summary>
            internal Bounds WorldBounds { get { return TransformBounds(LocalBounds, Position, Rotation); } }
        }

        /// <summary>
        /// The prefix stores the prefab and relevance before the change; the postfix bumps the
        /// counter when the prefab changed and the object counted as relevant before or after.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "SetPrefab")]
        private static class PrefabMutationTracker { private static void Prefix(ZDO __instance, out Membership __state) { __state = new Membership(__instance); } private static void Postfix(ZDO __instance, Membership __state) { if (__instance.GetPrefab() != __state.Prefab && (__state.Relevant || SafetyRelevantMembership(__instance))) _prefabMutationVersion++; } private readonly struct Membership { internal readonly int Prefab; internal readonly bool Relevant; internal Membership(ZDO zdo) { Prefab = zdo.GetPrefab(); Relevant = SafetyRelevantMembership(zdo); } } }
        /// <summary>
        /// __0 is the key hash; the counter is bumped when the mounted flag flips on any object.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "Set", new System.Type[] { typeof(int), typeof(bool) })]
        private static class MountedMembershipTracker { private static readonly int MountedHash = "VR_Mounted".GetStableHashCode(); private static void Prefix(ZDO __instance, int __0, out bool __state) { __state = __0 == MountedHash && __instance.GetBool(__0, false); } private static void Postfix(ZDO __instance, int __0, bool __state) { if (__0 == MountedHash && __instance.GetBool(__0, false) != __state) _prefabMutationVersion++; } }
        /// <summary>
        /// Covers data received over the network. A change to the prefab, the mounted flag or the
        /// identity on an object relevant before or after bumps the counter.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "Deserialize", new System.Type[] { typeof(ZPackage) })]
        private static class ReceivedMembershipTracker { private static void Prefix(ZDO __instance, out Membership __state) { __state = new Membership(__instance); } private static void Postfix(ZDO __instance, Membership __state) { if (__instance.GetPrefab() != __state.Prefab || __instance.GetBool("VR_Mounted", false) != __state.Mounted || __instance.GetString("VR_PersistentId", string.Empty) != __state.Identity) if (__state.Relevant || SafetyRelevantMembership(__instance)) _prefabMutationVersion++; } private readonly struct Membership { internal readonly int Prefab; internal readonly bool Mounted, Relevant; internal readonly string Identity; internal Membership(ZDO zdo) { Prefab = zdo.GetPrefab(); Mounted = zdo.GetBool("VR_Mounted", false); Identity = zdo.GetString("VR_PersistentId", string.Empty); Relevant = SafetyRelevantMembership(zdo); } } }
        /// <summary>
        /// Bumps the counter whenever the persistent id string on any object changes.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "Set", new System.Type[] { typeof(int), typeof(string) })]
        private static class IdentityMutationTracker { private static readonly int IdentityHash = "VR_PersistentId".GetStableHashCode(); private static void Prefix(ZDO __instance, int __0, out string __state) { __state = __0 == IdentityHash ? __instance.GetString(__0, string.Empty) : string.Empty; } private static void Postfix(ZDO __instance, int __0, string __state) { if (__0 == IdentityHash && __instance.GetString(__0, string.Empty) != __state) _prefabMutationVersion++; } }
    }
}
