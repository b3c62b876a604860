/*
 * Gates changes to a two-way rail junction so they are decided only on the host. A local lever use
 * either runs the check on the host directly or sends the lever's ZDOID and the wanted selection
 * to the host. The host checks the caller, a per-caller cooldown and a single-flight lock, then
 * starts a coroutine. That coroutine captures a persistent world snapshot, checks saved cars and
 * mounted parts against the junction, and asks each remote car owner, under a fresh nonce, for its
 * current footprint. The instance fields hold the in-flight lever, nonce, pending proofs and
 * collected cars, and the guarded coroutine's finally block resets them. A final revalidation of
 * lever revisions, caller, wards and footprints must pass before the selection is committed, and
 * the outcome goes back to the caller as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimRailway.Building;
using ValheimRailway.Trains;

namespace ValheimRailway.Rails
{
    /// <summary>
    /// Authenticates a switch request and synchronously rechecks every relevant
    /// active and persistent train before its one shared selection is changed.
    /// </summary>
    internal sealed class RailSwitchService : MonoBehaviour
    {
        /// <summary>
        /// Clients invoke the request RPC on the host and receive the reply RPC. The host invokes
        /// the proof-request RPC on each remote car owner and receives the proof-reply RPC.
        /// RegisterConnections installs each handler on the side that receives it.
        /// </summary>
        private const string RequestRpc = "VR_SwitchRequest_v1";
        private const string ReplyRpc = "VR_SwitchReply_v1";
        private const string ProofRequestRpc = "VR_SwitchOwnerProof_v1";
        private const string ProofReplyRpc = "VR_SwitchOwnerReply_v1";
        /// <summary>
        /// Caps both the number of cars ValidateCars will examine and the car count an owner
        /// accepts in a proof request, so the two sides agree on the same bound.
        /// </summary>
        private const int MaximumRemoteCars = 256;
        /// <summary>
        /// Set in Awake so the static TryRequest and Reply can reach the live component. Null while
        /// no component exists.
        /// </summary>
        private static RailSwitchService _instance;
        /// <summary>
        /// Links that already carry this service's handlers, so each connection is registered once.
        /// Disconnected links are pruned on every registration pass.
        /// </summary>
        private readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
        /// <summary>
        /// Maps caller UID to the unscaled time before which that caller's next request is refused.
        /// </summary>
        private readonly Dictionary<long, float> _cooldowns = new Dictionary<long, float>();
        /// <summary>
        /// One pending proof per remote owner's connection. ValidateCars creates them, Execute
        /// sends to them, OnOwnerReply fills them, and the finally block clears them.
        /// </summary>
        private readonly Dictionary<ZRpc, OwnerProof> _proofs = new Dictionary<ZRpc, OwnerProof>();
        /// <summary>
        /// Saved-only cars and mounted parts accepted from the snapshot. ValidateFinalFootprints
        /// requires each to stay unloaded and unchanged until commit.
        /// </summary>
        private readonly List<EmptyTrainWorldSnapshot.Record> _strictUnloaded =
            new List<EmptyTrainWorldSnapshot.Record>();
        /// <summary>
        /// Loaded consists this machine has authority over. Their live footprint is rechecked
        /// against the three junction segments just before commit.
        /// </summary>
        private readonly List<TrainConsist> _localCars = new List<TrainConsist>();
        /// <summary>
        /// Loaded ownerless cars, with the component identities captured at first check, for
        /// revalidation before commit.
        /// </summary>
        private readonly List<OwnerlessCarProof> _ownerlessCars = new List<OwnerlessCarProof>();
        /// <summary>
        /// Unscaled times gating the next connection-registration pass and the next proof reply
        /// this client will answer.
        /// </summary>
        private float _nextRegistration, _nextProofReply;
        /// <summary>
        /// Single-flight flag. Set by TryBegin and cleared only in ExecuteGuarded's finally, so at
        /// most one switch check runs at a time.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Identifies the current proof round. Replies must echo it exactly, and it is reset to
        /// empty when the round ends.
        /// </summary>
        private string _nonce = string.Empty;
        private long _world;
        /// <summary>
        /// Real-time stamp taken when proof requests go out. It bounds the wait loop, and freshness
        /// is checked on each reply and again in ValidateProofs.
        /// </summary>
        private float _proofSentAt;
        /// <summary>
        /// Host-side lever that Reply writes status text to while a check is running.
        /// </summary>
        private RailSwitch _activeSwitch;
        /// <summary>
        /// Client-side lever remembered by TryRequest. OnWireReply writes the host's answer to it
        /// once, then forgets it.
        /// </summary>
        private RailSwitch _localRequestedSwitch;

        /// <summary>Network-authenticates the live caller and that identity's complete player/ZDO/owner cohort.</summary>
        private static CallerContext ResolveCaller(long callerId)
        {
            // Runs only on the host. A client's copy of this service can never authenticate a
            // caller.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return null;
            // The host's own UID has no peer and maps to the local player. Any other UID must be a
            // ready, connected peer.
            ZNetPeer peer = callerId == ZNet.GetUID() ? null : ZNet.instance.GetPeer(callerId);
            if (callerId != ZNet.GetUID() && (peer == null || !Ready(peer))) return null;
            Player player = peer == null ? Player.m_localPlayer
                : ZNetScene.instance.FindInstance(peer.m_characterID)?.GetComponent<Player>();
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            // The character's ZDO must currently be owned by the calling UID. A player object
            // found through another peer's character ID is therefore refused.
            if (player == null || view == null || !view.IsValid() || view.GetZDO().GetOwner() != callerId) return null;
            CallerContext context = new CallerContext(callerId, player, peer);
            // Round-trips through CallerContext.Resolve so the captured context is proven to
            // resolve to this same player before it is trusted across later frames.
            return context.Resolve() == player ? context : null;
        }

        private void Awake() { _instance = this; }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            // Dropping pending proofs here means a destroyed service leaves no proof entries
            // behind.
            _proofs.Clear();
        }

        private void Update()
        {
            // Polls at most every 0.5 seconds of unscaled time, so newly connected peers get
            // handlers within about half a second.
            if (ZNet.instance == null || Time.unscaledTime < _nextRegistration) return;
            _nextRegistration = Time.unscaledTime + 0.5f;
            RegisterConnections();
        }

        /// <summary>Installs bounded switch DTOs on new peer and server-peer links.</summary>
        private void RegisterConnections()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            // Removes null and disconnected links first, so a reconnected peer's new link is not
            // mistaken for an already registered one.
            _registered.RemoveWhere(rpc => rpc == null || !rpc.IsConnected());
            if (net.IsServer())
            {
                // With more than 64 peers no new host handlers are installed on this pass. Links
                // registered earlier keep working.
                if (net.GetPeers().Count > 64) return;
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer?.m_rpc != null && peer.m_rpc.IsConnected() && _registered.Add(peer.m_rpc))
                    {
                        // HashSet.Add returns false for a link seen before, so handlers are
                        // installed only on links not yet in the set.
                        peer.m_rpc.Register<ZDOID, int>(RequestRpc, OnWireRequest);
                        peer.m_rpc.Register<ZPackage>(ProofReplyRpc, OnOwnerReply);
                    }
            }
            else
            {
                // Clients only need the two host-sent RPCs: the text reply and the owner proof
                // request.
                ZNetPeer server = net.GetServerPeer();
                if (server?.m_rpc != null && server.m_rpc.IsConnected() && _registered.Add(server.m_rpc))
                {
                    server.m_rpc.Register<string>(ReplyRpc, OnWireReply);
                    server.m_rpc.Register<ZPackage>(ProofRequestRpc, OnOwnerRequest);
                }
            }
        }

        /// <summary>Starts a request from the proximity-validated local junction interaction.</summary>
        internal static bool TryRequest(RailSwitch lever, Player caller, int selection, out string reason)
        {
            // A true result means the request was accepted by the host locally or handed to the
            // host. The outcome text arrives later through Reply or OnWireReply.
            RailSwitchService service = _instance;
            var callerView = caller != null ? caller.GetComponent<ZNetView>() : null;
            var leverView = lever != null ? lever.GetComponent<ZNetView>() : null;
            // Only the local player, through a view it owns, may start a request, and the lever
            // must pass its own CanUse check for that player.
            if (service == null || !service.isActiveAndEnabled || ZNet.instance == null || caller != Player.m_localPlayer
                || callerView == null || !callerView.IsValid() || !callerView.IsOwner()
                || leverView == null || !leverView.IsValid() || !lever.CanUse(caller))
            {
                reason = "The player, lever or host connection is not ready."; return false;
            }
            // Registers first so the reply handler is installed on the host link before the
            // request can be answered.
            service.RegisterConnections();
            // Remembered before sending so the host's reply can update this lever's status.
            service._localRequestedSwitch = lever;
            if (ZNet.instance.IsServer())
            {
                // On the host there is no wire hop: the host's own UID is the caller, and a
                // refusal is logged as well as returned.
                bool accepted = service.TryBegin(ZNet.GetUID(), leverView.GetZDO().m_uid, selection, out reason);
                if (!accepted) RailwayLog.Info("Rail switch request refused: " + reason);
                return accepted;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server?.m_rpc == null || !server.IsReady() || !server.m_rpc.IsConnected())
            { reason = "The host connection is not ready."; return false; }
            // Sends only the lever ZDOID and selection. The host derives the caller from the
            // connection, not from the payload.
            server.m_rpc.Invoke(RequestRpc, leverView.GetZDO().m_uid, selection);
            // Returning true here only means the request was sent. A refusal from TryBegin, or the
            // later check result, comes back through OnWireReply.
            reason = "Asking the host to check this junction. The host must have the area loaded.";
            return true;
        }

        /// <summary>
        /// Host-side entry for client requests. The caller identity comes from the peer that owns
        /// this connection.
        /// </summary>
        private void OnWireRequest(ZRpc connection, ZDOID id, int selection)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZNetPeer peer = FindPeer(connection);
            if (peer == null || !Ready(peer)) return;
            string reason;
            // Only immediate refusals are answered here. An accepted request is answered later by
            // the coroutine through Reply.
            if (!TryBegin(peer.m_uid, id, selection, out reason)) connection.Invoke(ReplyRpc, reason);
        }

        /// <summary>Validates request identity, cooldown and single-flight lock without changing state.</summary>
        private bool TryBegin(long callerId, ZDOID id, int selection, out string reason)
        {
            reason = string.Empty;
            // A selection must be 0 or 1. Any other index is refused before any state is touched.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null
                || selection < 0 || selection > 1)
            { reason = "The host cannot validate that switch request."; return false; }
            // Refused while another check is running, so the shared proof, nonce and footprint
            // fields hold only one run's data.
            if (_busy) { reason = "The host is already checking a switch; please wait."; return false; }
            float cooldown;
            // Refused until the caller's previous accepted request is more than 2 seconds old.
            if (_cooldowns.TryGetValue(callerId, out cooldown) && Time.unscaledTime < cooldown)
            { reason = "Please wait before requesting another switch change."; return false; }
            GameObject instance = ZNetScene.instance.FindInstance(id);
            RailSwitch lever = instance != null ? instance.GetComponent<RailSwitch>() : null;
            CallerContext context = ResolveCaller(callerId);
            // Resolve yields null when the caller cannot be authenticated, and lever.CanUse then
            // fails for the null player.
            Player player = context?.Resolve();
            if (lever == null || !lever.CanUse(player)) { reason = "The host must have you and the lever loaded, with valid proximity and ward access."; return false; }
            int oldSelection;
            // Refuses a request to set the selection it already has. CanChangeSelection's own
            // reason is prefixed with the generic message.
            if (!lever.TryGetNetworkState(out oldSelection) || oldSelection == selection || !lever.CanChangeSelection(out reason))
            { reason = "The junction cannot change now. " + reason; return false; }
            // Once 128 callers are tracked, the whole table is dropped rather than evicting one
            // entry, which also ends every cooldown still pending.
            if (_cooldowns.Count >= 128) _cooldowns.Clear();
            // The cooldown is written only for accepted requests, so a refused attempt does not
            // delay the next one.
            _cooldowns[callerId] = Time.unscaledTime + 2f;
            // The lock and active lever are set before the coroutine starts. The coroutine's
            // finally block is what releases them.
            _busy = true;
            _activeSwitch = lever;
            StartCoroutine(ExecuteGuarded(context, lever, oldSelection, selection));
            reason = "Checking junction clearance, coupled carriages and current train owners...";
            return true;
        }

        private IEnumerator ExecuteGuarded(CallerContext caller, RailSwitch lever, int oldSelection, int selection)
        {
            // StartCoroutine runs synchronously up to the first yield. This frame delay lets
            // TryBegin return and send its acceptance before any snapshot work begins.
            yield return null;
            IEnumerator routine = Execute(caller, lever, oldSelection, selection);
            try
            {
                // The inner routine is stepped by hand because C# forbids yield return inside a
                // try block that has a catch clause. MoveNext is therefore guarded, and the yield
                // happens outside the catch.
                while (true)
                {
                    bool more;
                    object yielded = null;
                    try { more = routine.MoveNext(); if (more) yielded = routine.Current; }
                    catch (Exception exception)
                    {
                        RailwayLog.Warning("Switch safety operation stopped: " + exception);
                        // An exception ends the run with a reply and no retry. The finally block
                        // still releases the lock.
                        Reply(caller.Owner, "The switch operation could not finish. Check its displayed route before another request; no automatic retry was made.");
                        break;
                    }
                    if (!more) break;
                    yield return yielded;
                }
            }
            finally
            {
                (routine as IDisposable)?.Dispose();
                _busy = false;
                _proofs.Clear();
                _strictUnloaded.Clear();
                _localCars.Clear();
                _ownerlessCars.Clear();
                _nonce = string.Empty;
                _activeSwitch = null;
            }
        }

        /// <summary>Captures consistent persistent state, asks current car/mount owners, then commits or refuses.</summary>
        private IEnumerator Execute(CallerContext callerContext, RailSwitch lever, int oldSelection, int selection)
        {
            long caller = callerContext.Owner;
            ZNetView view = lever.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) yield break;
            ZDO zdo = view.GetZDO();
            // Data and owner revisions of the lever's ZDO are captured now. The final check
            // refuses if either moved during the waits.
            uint revision = zdo.DataRevision;
            ushort ownerRevision = zdo.OwnerRevision;
            EmptyTrainWorldSnapshot world = new EmptyTrainWorldSnapshot();
            // The snapshot capture can span several frames. Its yields are passed through, and its
            // iterator is disposed afterward.
            IEnumerator capture = world.CaptureForSwitch();
            while (capture.MoveNext()) yield return capture.Current;
            (capture as IDisposable)?.Dispose();
            string reason;
            if (!world.Complete) { Reply(caller, world.Failure); yield break; }
            // ValidateCars also fills the proof, local, ownerless and strict-unloaded lists used
            // in the later steps.
            if (!world.IsStillValidForSwitch(out reason) || !ValidateCars(world, lever, out reason)) { Reply(caller, reason); yield break; }
            List<ZDO> wardZdos = new List<ZDO>();
            foreach (EmptyTrainWorldSnapshot.Record ward in world.Wards) wardZdos.Add(ward.Zdo);
            PersistentSummonWardAccess.WardSnapshot wardSnapshot;
            // Ward access is captured from the snapshot's ward ZDOs. Each ward's radius is read
            // from its prefab's PrivateArea, or is null when the ward has no snapshot record.
            if (!PersistentSummonWardAccess.TryCapture(callerContext.PlayerId, wardZdos,
                zward =>
                {
                    EmptyTrainWorldSnapshot.Record record;
                    if (!world.Records.TryGetValue(zward.m_uid, out record)) return null;
                    return record.Prefab.GetComponent<PrivateArea>()?.m_radius;
                },
                out wardSnapshot, out reason)
                || !wardSnapshot.CanUsePoint(lever.JunctionPosition, out reason)
                || !wardSnapshot.CanUsePoint(lever.InteractionPosition, out reason))
            { Reply(caller, reason); yield break; }
            ValheimRailway.Rails.RailSegment stem, routeA, routeB;
            // The lever must resolve to a stem and two route segments. Any missing segment ends
            // the run with the registry's reason.
            if (!RailRegistry.TryGetSwitchJunction(lever, out stem, out routeA, out routeB, out reason)
                || stem == null || routeA == null || routeB == null)
            { Reply(caller, reason); yield break; }

            RailSegment[] children = { stem, routeA, routeB };
            // Re-registers so newly connected owners have the proof-reply handler before any
            // request is sent.
            RegisterConnections();
            // The "N" format yields 32 hex digits with no dashes. OnOwnerRequest relies on that
            // exact length.
            _nonce = Guid.NewGuid().ToString("N");
            _world = ZNet.instance.GetWorldUID();
            _proofSentAt = Time.realtimeSinceStartup;
            foreach (OwnerProof proof in _proofs.Values)
            {
                // Request layout: nonce, world UID, the three junction segment IDs, the car count,
                // then one ID and topology signature per expected car. OnOwnerRequest reads fields
                // in this order.
                ZPackage request = new ZPackage();
                request.Write(_nonce); request.Write(_world);
                foreach (var child in children) request.Write(child.GetComponent<ZNetView>().GetZDO().m_uid);
                request.Write(proof.Expected.Count);
                foreach (KeyValuePair<ZDOID, EmptyTrainWorldSnapshot.Record> want in proof.Expected)
                { request.Write(want.Key); request.Write(want.Value.SwitchTopologySignature); }
                proof.Peer.m_rpc.Invoke(ProofRequestRpc, request);
            }
            // Waits frame by frame until each owner has replied or failed, or until MaximumAge
            // real-time seconds pass. With no remote owners the wait is skipped.
            while (_proofs.Count > 0 && !ProofsComplete()
                && Time.realtimeSinceStartup - _proofSentAt < RailSwitchReceiptPolicy.MaximumAge) yield return null;
            // A missing, late or failed proof refuses the commit. ValidateProofs also refuses when
            // any reported box touches the junction.
            if (!ValidateProofs(lever.JunctionPosition, out reason)) { Reply(caller, reason); yield break; }

            Player callerNow = callerContext.Resolve();
            // After the waits, everything is rechecked against the state captured at the start:
            // same ZDO and revisions, caller still resolvable and in range, snapshot still valid,
            // wards, and all collected footprints.
            if (lever == null || view == null || !view.IsValid() || view.GetZDO() != zdo
                || zdo.DataRevision != revision || zdo.OwnerRevision != ownerRevision || !lever.CanUse(callerNow)
                || !world.IsStillValidForSwitch(out reason) || !lever.CanChangeSelection(out reason)
                || !wardSnapshot.CanUsePoint(lever.JunctionPosition, out reason)
                || !wardSnapshot.CanUsePoint(lever.InteractionPosition, out reason)
                || !ValidateFinalFootprints(lever, stem, routeA, routeB, out reason))
            { Reply(caller, "Junction, caller, train or ownership state changed during the check. " + reason); yield break; }
            // The commit receives the old selection, so it can detect a change made since TryBegin
            // read it. Its reason text is what the caller sees.
            lever.CommitHostSelection(oldSelection, selection, out reason);
            Reply(caller, reason);
        }

        /// <summary>Checks the complete snapshot before doing any network proof I/O.</summary>
        private bool ValidateCars(EmptyTrainWorldSnapshot world, RailSwitch lever, out string reason)
        {
            // Works only from the captured snapshot plus loaded instances and sends no network
            // traffic. It sorts each car into one of four clearance paths, filling the lists that
            // later steps recheck.
            reason = string.Empty;
            if (world.Cars.Count > MaximumRemoteCars) { reason = "The switch car-safety budget was exceeded."; return false; }
            var partsByCar = new Dictionary<ZDOID, List<EmptyTrainWorldSnapshot.Record>>();
            var nextCar = new Dictionary<ZDOID, ZDOID>();
            var cars = new HashSet<ZDOID>();
            // Every car starts with an empty part list, so a car with no mounted pieces still
            // passes the closure count check with zero.
            foreach (var car in world.Cars) partsByCar[car.Id] = new List<EmptyTrainWorldSnapshot.Record>();
            foreach (var car in world.Cars)
            {
                EmptyTrainWorldSnapshot.Record follower;
                bool missing;
                // A follower reference must resolve. When present, it must be another car, and the
                // cars set makes each car a follower at most once across the snapshot.
                if (!world.TryResolve(car.Zdo, "VR_Follower0", out follower, out missing)
                    || !missing && (follower == null || !follower.IsCar || follower.Id == car.Id || !cars.Add(follower.Id)))
                { reason = "A saved coupled-train relationship is missing, duplicate or self-referential."; return false; }
                if (!missing)
                {
                    // Saved spacing, the squared distance between the two cars and whether they
                    // share an owner are judged together by the receipt policy.
                    if (!RailSwitchReceiptPolicy.SavedCoupling(
                        car.Zdo.GetFloat("VR_Follower0Spacing", float.NaN),
                        (follower.Position - car.Position).sqrMagnitude, follower.Owner == car.Owner))
                    { reason = "A coupled train has inconsistent ownership, saved spacing or car positions."; return false; }
                    nextCar.Add(car.Id, follower.Id);
                }
            }
            // A follower that itself has a follower is refused. For example, A→B plus B→C fails
            // because B is a key, so only single-link pairs pass.
            foreach (KeyValuePair<ZDOID, ZDOID> link in nextCar)
                if (nextCar.ContainsKey(link.Value)) { reason = "A saved train has an unsupported coupling chain or cycle."; return false; }
            foreach (var part in world.Mounted)
            {
                EmptyTrainWorldSnapshot.Record parentCar; bool missing; List<EmptyTrainWorldSnapshot.Record> parts;
                // The bitwise | evaluates both sides, and here a missing parent is a failure,
                // unlike an absent follower. Each part is then filed under its parent car.
                if (!world.TryResolve(part.Zdo, "VR_ParentCar", out parentCar, out missing) | missing
                    || parentCar == null || !parentCar.IsCar || !partsByCar.TryGetValue(parentCar.Id, out parts))
                { reason = "A saved mounted train part has an unresolved parent; junction clearance is uncertain."; return false; }
                parts.Add(part);
            }
            foreach (var car in world.Cars)
            {
                var mounted = new HashSet<ZDOID>();
                // Scans every child slot from 0 to MaximumMountedPieces−1. A filled slot must
                // resolve to a mounted record not already listed for this car.
                for (int i = 0; i < TrainCar.MaximumMountedPieces; i++)
                {
                    EmptyTrainWorldSnapshot.Record child; bool missing;
                    if (!world.TryResolve(car.Zdo, "VR_MountedChild" + i, out child, out missing)
                        || !missing && (child == null || !child.IsMounted || !mounted.Add(child.Id)))
                    { reason = "A carriage's saved child inventory is unresolved or duplicated."; return false; }
                }
                // A car's child slots and the parts naming it as parent must match exactly. For
                // example, three slots against two parent links fail on count, and equal counts
                // with a different ID fail on the membership loop.
                if (mounted.Count != partsByCar[car.Id].Count)
                { reason = "A carriage's mounted-piece closure is incomplete."; return false; }
                foreach (EmptyTrainWorldSnapshot.Record part in partsByCar[car.Id])
                    if (!mounted.Contains(part.Id))
                    { reason = "A carriage is missing a mounted-piece reference."; return false; }
                GameObject instance = ZNetScene.instance.FindInstance(car.Id);
                TrainConsist loadedConsist = instance != null ? instance.GetComponent<TrainConsist>() : null;
                // A car owned by another UID needs a remote proof. A loaded local-authority car
                // uses its live footprint, a loaded ownerless car uses a captured proof, and
                // anything else must clear on saved data alone.
                if (car.Owner != 0L && car.Owner != ZNet.GetUID())
                {
                    ZNetPeer owner = ZNet.instance.GetPeer(car.Owner);
                    if (owner == null || !Ready(owner))
                    { reason = "A train owner is disconnected or still loading; the switch remains locked."; return false; }
                    OwnerProof proof;
                    // Cars from the same owner share one OwnerProof keyed by that owner's link, so
                    // one request covers them all.
                    if (!_proofs.TryGetValue(owner.m_rpc, out proof)) _proofs[owner.m_rpc] = proof = new OwnerProof(owner);
                    proof.Expected.Add(car.Id, car);
                }
                else if (loadedConsist != null && loadedConsist.HasLocalNetworkAuthority)
                {
                    Bounds footprint; float approach;
                    // The consist supplies its own footprint and approach margin, and a failure
                    // there passes its reason through.
                    if (!loadedConsist.TryGetSwitchFootprint(out footprint, out approach, out reason)) return false;
                    if (RailSwitchSafetyMath.Touches(lever.JunctionPosition, footprint, approach))
                    { reason = "Junction busy: a train or mounted part has not cleared it."; return false; }
                    _localCars.Add(loadedConsist);
                }
                else if (instance != null && loadedConsist != null && car.Owner == 0L)
                {
                    if (!SavedCarPoseMatchesCursor(world, car, out reason)) return false;
                    OwnerlessCarProof localProof = new OwnerlessCarProof(car, loadedConsist);
                    foreach (EmptyTrainWorldSnapshot.Record saved in partsByCar[car.Id])
                    {
                        GameObject mountedInstance = ZNetScene.instance.FindInstance(saved.Id);
                        if (mountedInstance == null)
                        { reason = "A loaded ownerless train has a partially loaded mounted footprint."; return false; }
                        localProof.Children.Add(new OwnerlessPartProof(saved, mountedInstance));
                    }
                    if (!ValidateOwnerlessFootprint(localProof, lever.JunctionPosition, out reason)) return false;
                    _ownerlessCars.Add(localProof);
                }
                else
                {
                    // A loaded car that fits neither loaded path is refused, because its saved box
                    // may not match where it actually is.
                    if (instance != null)
                    { reason = "A loaded train's local authority or controller is not ready; saved-only clearance cannot replace its actual footprint."; return false; }
                    float speed = car.Zdo.GetFloat("VR_RailSpeed", float.NaN);
                    float throttle = car.Zdo.GetFloat("VR_RequestedThrottle", float.NaN);
                    // Saved-only clearance needs known bounds, a stopped saved speed and throttle,
                    // and no called station. Without all three the car could still move.
                    if (!car.BoundsKnown || !RailSwitchReceiptPolicy.SavedStopped(speed, throttle)
                        || TrainConsist.HasSwitchReference(car.Zdo, "VR_CalledStation"))
                    {
                        reason = "An unloaded train's motion, coupling or footprint is uncertain.";
                        LogUnloadedCarRefusal(car, reason);
                        return false;
                    }
                    if (!SavedCarPoseMatchesCursor(world, car, out reason))
                    {
                        LogUnloadedCarRefusal(car, reason);
                        return false;
                    }
                    // The footprint starts as the car's saved bounds and grows to encapsulate each
                    // mounted part's saved bounds.
                    Bounds footprint = car.WorldBounds;
                    _strictUnloaded.Add(car);
                    TrainCar template = car.Prefab.GetComponent<TrainCar>();
                    if (template == null || !RailSwitchSafetyMath.HasUnitHierarchyScale(template.ConstructionOrigin))
                    { reason = "An unloaded carriage's construction origin is unknown or scaled."; return false; }
                    // The construction origin is expressed in the car prefab's space once per car
                    // and reused for each of its parts.
                    Vector3 carOriginLocal = car.Prefab.transform.InverseTransformPoint(template.ConstructionOrigin.position);
                    Quaternion carOriginToPrefab = Quaternion.Inverse(car.Prefab.transform.rotation) * template.ConstructionOrigin.rotation;
                    foreach (EmptyTrainWorldSnapshot.Record part in partsByCar[car.Id])
                    {
                        // A loaded part under a saved-only car is refused, since its live pose
                        // could differ from the saved one.
                        if (ZNetScene.instance.FindInstance(part.Id) != null)
                        { reason = "A saved-only train has a loaded mounted part; wait until its complete actual footprint is ready."; return false; }
                        if (!part.BoundsKnown) { reason = "An unloaded mounted part has unknown collision bounds."; return false; }
                        Vector3 local = part.Zdo.GetVec3("VR_LocalPosition", new Vector3(float.NaN, 0f, 0f));
                        Quaternion localRotation = part.Zdo.GetQuaternion("VR_LocalRotation", new Quaternion(float.NaN, 0f, 0f, 0f));
                        // Expected world pose = saved car pose × origin offset in the prefab × the
                        // part's saved local pose. Saved world position must lie within 0.1 and
                        // rotation within 0.5°, and offsets beyond 32 units (1024 = 32²) are
                        // refused.
                        Vector3 expectedPosition = car.Position + car.Rotation * (carOriginLocal + carOriginToPrefab * local);
                        Quaternion expectedRotation = car.Rotation * carOriginToPrefab * localRotation;
                        if (!EmptyTrainWorldSnapshot.Finite(local) || !EmptyTrainWorldSnapshot.Finite(localRotation)
                            || local.sqrMagnitude > 1024f
                            || Vector3.Distance(expectedPosition, part.Position) > 0.1f
                            || Quaternion.Angle(expectedRotation, part.Rotation) > 0.5f)
                        { reason = "An unloaded mounted part's saved local/world poses disagree. Load that train once first."; return false; }
                        footprint.Encapsulate(part.WorldBounds);
                        _strictUnloaded.Add(part);
                    }
                    // Only fully cross-checked saved cars reach this test, which uses the larger
                    // remote clearance margin.
                    if (RailSwitchSafetyMath.Touches(lever.JunctionPosition, footprint, RailSwitchSafetyMath.RemoteClearance))
                    { reason = "A nearby train is unloaded; the host must load it before changing this junction."; return false; }
                }
            }
            return true;
        }

        /// <summary>Logs the exact saved facts behind an unloaded-car safety refusal without changing switch behavior.</summary>
        private static void LogUnloadedCarRefusal(EmptyTrainWorldSnapshot.Record car, string reason)
        {
            // Logging only. The caller still receives the generic refusal reason.
            RailwayLog.Info($"Rail switch unloaded-car refusal: {reason} id={car.Id} prefab={car.Prefab.name} "
                + $"owner={car.Owner} position={car.Position.ToString("F3")} boundsKnown={car.BoundsKnown} "
                + $"boundsCenter={car.WorldBounds.center.ToString("F3")} boundsSize={car.WorldBounds.size.ToString("F3")} "
                + $"speed={car.Zdo.GetFloat("VR_RailSpeed", float.NaN):R} "
                + $"throttle={car.Zdo.GetFloat("VR_RequestedThrottle", float.NaN):R} "
                + $"hasTrainState={car.Zdo.GetBool("VR_HasTrainState", false)} "
                + $"rail={car.Zdo.GetZDOID("VR_RailSegment")} "
                + $"distance={car.Zdo.GetFloat("VR_RailDistance", float.NaN):R} "
                + $"reverse={car.Zdo.GetBool("VR_RailReverse", false)} "
                + $"follower={car.Zdo.GetZDOID("VR_Follower0")} "
                + $"calledStation={car.Zdo.GetZDOID("VR_CalledStation")}");
        }

        /// <summary>Verifies an unloaded saved body still matches its exact saved track cursor before its box is trusted.</summary>
        private static bool SavedCarPoseMatchesCursor(
            EmptyTrainWorldSnapshot world, EmptyTrainWorldSnapshot.Record car, out string reason)
        {
            // Needs a saved train state and a rail segment that resolves in both the snapshot and
            // the persistent rail graph.
            EmptyTrainWorldSnapshot.Record segmentRecord;
            PersistentRailGraph.Rail rail;
            bool missing;
            if (!car.Zdo.GetBool("VR_HasTrainState", false)
                || !world.TryResolve(car.Zdo, "VR_RailSegment", out segmentRecord, out missing)
                || segmentRecord == null || !segmentRecord.IsRail
                || !world.Graph.TryGetRail(segmentRecord.Id.ToString(), out rail))
            { reason = "An unloaded car has no complete saved rail cursor."; return false; }
            float distance = car.Zdo.GetFloat("VR_RailDistance", float.NaN);
            bool reverse = car.Zdo.GetBool("VR_RailReverse", false);
            // A reversed car stores its distance from the far end. With length 20 and distance 5
            // reversed, the cursor starts at 5 from the far end and the rail is evaluated at
            // forward distance 15.
            var cursor = new PersistentRailGraph.Cursor(
                rail, reverse ? rail.Length - distance : distance, reverse);
            if (!cursor.IsValid)
            { reason = "An unloaded car has an invalid saved rail distance."; return false; }
            PersistentRailGraph.Point center, tangent;
            rail.Evaluate(cursor.ForwardDistance, reverse, out center, out tangent);
            // Position must be within 0.1 of the rail point, and heading must have a dot product
            // of at least 0.999 with the tangent, roughly 2.6°.
            if (Vector3.Distance(car.Position, EmptyTrainWorldSnapshot.Vector(center)) > 0.1f
                || Vector3.Dot(car.Rotation * Vector3.forward, EmptyTrainWorldSnapshot.Vector(tangent)) < 0.999f)
            {
                reason = "An unloaded car's saved rail/world poses disagree. Load that train once first.";
                return false;
            }
            reason = string.Empty; return true;
        }

        /// <summary>Revalidates unloaded saved snapshots and already loaded trains after await boundaries.</summary>
        private bool ValidateFinalFootprints(RailSwitch lever, RailSegment stem, RailSegment routeA, RailSegment routeB, out string reason)
        {
            // Called once, after all waits. Each list was filled by ValidateCars from the same
            // snapshot.
            if (ZNetScene.instance == null) { reason = "The network scene is no longer ready to verify switch clearance."; return false; }
            foreach (var record in _strictUnloaded)
            {
                // A saved-only record that has since loaded is refused, because its live pose
                // could differ from the proven saved one.
                if (ZNetScene.instance.FindInstance(record.Id) != null)
                { reason = "A saved-only train or mounted part loaded during the switch check; request a fresh actual-footprint check."; return false; }
                if (!record.Unchanged) { reason = "An unloaded train or mounted part changed after its saved stopped-clearance proof."; return false; }
            }
            foreach (var local in _localCars)
            {
                // Unity's overloaded null test is true for a destroyed consist, so a car that
                // unloaded during the check is caught here.
                if (local == null) { reason = "A previously loaded carriage unloaded during the switch check."; return false; }
                // Local consists recheck their live footprint against the junction and its three
                // segments.
                if (!local.CanChangeSwitch(lever.JunctionPosition, stem, routeA, routeB, out reason)) return false;
            }
            foreach (OwnerlessCarProof proof in _ownerlessCars)
                if (!ValidateOwnerlessFootprint(proof, lever.JunctionPosition, out reason)) return false;
            reason = string.Empty;
            return true;
        }

        /// <summary>Revalidates the exact loaded-body and mounted-piece identities supporting an ownerless local proof.</summary>
        private static bool ValidateOwnerlessFootprint(OwnerlessCarProof proof, Vector3 junction, out string reason)
        {
            // Used both during ValidateCars and again before commit. It proves the same loaded
            // objects still back the saved ownerless record.
            reason = string.Empty;
            EmptyTrainWorldSnapshot.Record car = proof.Car;
            TrainConsist consist = proof.Consist;
            // The car must still be ownerless and unchanged, still found under the same ID, and
            // its consist, body, view and ZDO must be the same objects captured at first check.
            if (ZNetScene.instance == null || consist == null || proof.Body == null || proof.View == null || !proof.View.IsValid()
                || car.Owner != 0L || !car.Unchanged
                || ZNetScene.instance.FindInstance(car.Id) != consist.gameObject
                || consist.GetComponent<TrainConsist>() != consist || consist.GetComponent<Rigidbody>() != proof.Body
                || consist.GetComponent<ZNetView>() != proof.View || proof.View.GetZDO() != car.Zdo)
            { reason = "A loaded ownerless train changed identity, ownership, body or saved state."; return false; }
            Bounds footprint;
            if (!consist.TryGetOwnerlessSwitchFootprint(out footprint, out reason)) return false;
            // Part poses are recomputed from the leader car's live construction origin, which must
            // have unit scale throughout its hierarchy.
            var originTransform = consist.LeaderCar.ConstructionOrigin;
            if (originTransform == null || !RailSwitchSafetyMath.HasUnitHierarchyScale(originTransform))
            { reason = "A loaded ownerless train's construction frame is unavailable or scaled."; return false; }
            foreach (OwnerlessPartProof part in proof.Children)
            {
                EmptyTrainWorldSnapshot.Record saved = part.Record;
                GameObject obj = part.Object;
                ZNetView view = obj != null ? obj.GetComponent<ZNetView>() : null;
                MountedPieceLink link = obj != null ? obj.GetComponent<MountedPieceLink>() : null;
                // Each part must keep the captured object, view, body and link, stay ownerless and
                // unchanged, link to the leader car, and sit at its saved pose.
                if (saved.Owner != 0L || !saved.Unchanged || obj == null || !obj.activeInHierarchy
                    || ZNetScene.instance.FindInstance(saved.Id) != obj || view == null || !view.IsValid()
                    || view != part.View || view.GetZDO() != saved.Zdo || obj.GetComponent<Rigidbody>() != part.Body
                    || link == null || link != part.Link || link.Car != consist.LeaderCar
                    || !TrainConsist.OwnerlessPoseMatchesSaved(obj.transform.position, obj.transform.rotation, saved.Zdo))
                { reason = "A loaded ownerless mounted part changed identity, ownership, parent or actual/saved pose."; return false; }
                Vector3 local = saved.Zdo.GetVec3("VR_LocalPosition", new Vector3(float.NaN, 0f, 0f));
                Quaternion localRotation = saved.Zdo.GetQuaternion("VR_LocalRotation", new Quaternion(float.NaN, 0f, 0f, 0f));
                // The saved local offset, passed through the live origin, must land on the saved
                // pose. A physics body, if present, must be kinematic and agree too.
                if (!EmptyTrainWorldSnapshot.Finite(local) || !EmptyTrainWorldSnapshot.Finite(localRotation)
                    || local.sqrMagnitude > 1024f
                    || !TrainConsist.OwnerlessPoseMatchesSaved(
                        originTransform.TransformPoint(local),
                        originTransform.rotation * localRotation, saved.Zdo)
                    || (part.Body != null && (!part.Body.isKinematic || !TrainConsist.OwnerlessPoseMatchesSaved(part.Body.position, part.Body.rotation, saved.Zdo))))
                { reason = "A loaded ownerless mounted part's local, body and saved poses disagree."; return false; }
            }
            // The ownerless footprint is tested with an approach margin built from speed 0 and a
            // second argument of 2.
            if (RailSwitchSafetyMath.Touches(junction, footprint,
                RailSwitchSafetyMath.ApproachMargin(0f, 2f)))
            { reason = "Junction busy: a stopped ownerless carriage or mounted part has not cleared it."; return false; }
            return true;
        }

        /// <summary>Checks one remote owner's independently recomputed exact local clearance boxes.</summary>
        private void OnOwnerRequest(ZRpc connection, ZPackage package)
        {
            // Client side. It answers only the host link, at most once per 0.25 seconds. Any
            // malformed or unprovable request is dropped without a reply, so the host times out.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            if (ZNet.instance.GetServerPeer()?.m_rpc != connection || Time.unscaledTime < _nextProofReply) return;
            _nextProofReply = Time.unscaledTime + 0.25f;
            try
            {
                // Oversized packages are ignored before any field is read.
                if (package.Size() > 65536) return;
                string nonce = package.ReadString();
                long world = package.ReadLong();
                HashSet<ZDOID> children = new HashSet<ZDOID>();
                // Exactly three distinct, non-empty junction segment IDs must follow the world
                // UID.
                for (int i = 0; i < 3; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    if (id.IsNone() || !children.Add(id)) return;
                }
                int count = package.ReadInt();
                // The nonce must be 32 characters, the world must match this client's, and the
                // count must be 1 to 256.
                if (nonce.Length != 32 || world != ZNet.instance.GetWorldUID()
                    || count < 1 || count > MaximumRemoteCars) return;
                HashSet<ZDOID> requested = new HashSet<ZDOID>();
                ZPackage reply = new ZPackage();
                // The header echoes the nonce, world and count, so the host can match this reply
                // to its round.
                reply.Write(nonce); reply.Write(world); reply.Write(count);
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    string topology = package.ReadString();
                    GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                    var view = instance != null ? instance.GetComponent<ZNetView>() : null;
                    var consist = instance != null ? instance.GetComponent<TrainConsist>() : null;
                    Bounds footprint;
                    ZDO zdo;
                    string signature, failure;
                    // A duplicate ID, a car this client does not own, or a consist that cannot
                    // attest its footprint ends the whole reply, not just that car.
                    if (!requested.Add(id) || view == null || !view.IsValid() || !view.IsOwner()
                        || consist == null || !consist.CanAttestSwitchFootprint(children, out footprint, out failure))
                    { return; }
                    zdo = view.GetZDO();
                    // The signature is recomputed from this client's own ZDO and must equal the
                    // host's 64-character value exactly.
                    signature = EmptyTrainWorldSnapshot.ComputeSwitchTopologySignature(zdo, true, zdo.GetBool("VR_Mounted", false));
                    if (topology.Length != 64 || !string.Equals(signature, topology, StringComparison.Ordinal)) return;
                    // Per-car reply order: ID, prefab, data revision, owner revision, owner,
                    // signature, position, footprint center and size. OnOwnerReply reads in this
                    // order.
                    reply.Write(id); reply.Write(zdo.GetPrefab()); reply.Write(zdo.DataRevision);
                    reply.Write(zdo.OwnerRevision); reply.Write(zdo.GetOwner());
                    reply.Write(signature);
                    reply.Write(instance.transform.position); reply.Write(footprint.center); reply.Write(footprint.size);
                }
                // Leftover bytes after the declared cars mean the request was not fully consumed,
                // and no reply is sent.
                if (package.GetPos() != package.Size()) return;
                connection.Invoke(ProofReplyRpc, reply);
            }
            catch (Exception) { }
        }

        /// <summary>Records only an exact match; mismatches, duplicates and package overruns leave the switch locked.</summary>
        private void OnOwnerReply(ZRpc connection, ZPackage package)
        {
            // Accepted only during a run, from a link that has a pending proof, and whose peer is
            // still the ready peer registered for that UID.
            OwnerProof proof;
            if (!_busy || ZNet.instance == null || !ZNet.instance.IsServer()
                || !_proofs.TryGetValue(connection, out proof) || proof.Complete || !Ready(proof.Peer)
                || proof.Peer.m_rpc != connection || ZNet.instance.GetPeer(proof.Peer.m_uid) != proof.Peer)
            { return; }
            try
            {
                // A stale or oversized reply marks this owner failed, which ends the wait and
                // refuses the switch.
                if (package.Size() > 65536
                    || !RailSwitchReceiptPolicy.Fresh(Time.realtimeSinceStartup, _proofSentAt))
                { proof.Failure = "A train owner's clearance proof is stale or oversized."; return; }
                string nonce = package.ReadString();
                long world = package.ReadLong();
                int count = package.ReadInt();
                // Nonce, world and count must match what was sent exactly.
                if (!RailSwitchReceiptPolicy.ExactRequest(nonce, _nonce, world, _world, count, proof.Expected.Count))
                { proof.Failure = "A train owner's reply did not cover the exact requested cars."; return; }
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    int replyPrefab = package.ReadInt();
                    uint replyDataRevision = package.ReadUInt();
                    ushort replyOwnerRevision = package.ReadUShort();
                    long replyOwner = package.ReadLong();
                    string replyTopology = package.ReadString();
                    Vector3 position = package.ReadVector3();
                    Vector3 center = package.ReadVector3();
                    Vector3 size = package.ReadVector3();
                    EmptyTrainWorldSnapshot.Record expected;
                    // Each car must be requested and not yet answered, with matching owner,
                    // revisions, prefab and topology. It needs finite positive box dimensions with
                    // a squared size of at most 1e6, and a position within 24 units of the
                    // snapshot (576 = 24²).
                    if (!proof.Expected.TryGetValue(id, out expected) || proof.Bounds.ContainsKey(id)
                        || !RailSwitchReceiptPolicy.ExactOwnerAndTopology(
                            proof.Peer.m_uid, replyOwner, expected.Owner,
                            replyOwnerRevision, expected.OwnerRevision,
                            replyPrefab, expected.Zdo.GetPrefab(), replyTopology,
                            expected.SwitchTopologySignature)
                        || !expected.SwitchTopologyUnchanged
                        || !EmptyTrainWorldSnapshot.Finite(position) || !EmptyTrainWorldSnapshot.Finite(center)
                        || !EmptyTrainWorldSnapshot.Finite(size) || size.x <= 0f || size.y <= 0f || size.z <= 0f
                        || size.sqrMagnitude > 1e+06f
                        || (position - expected.Position).sqrMagnitude > 576f)
                    { proof.Failure = "A train owner's car identity, pose or footprint is uncertain."; return; }
                    Bounds footprint = new Bounds(center, size);
                    // The box, grown by 1, must contain the reported car position, so a box placed
                    // away from the car is refused.
                    if (!RailSwitchSafetyMath.Touches(position, footprint, 1f))
                    { proof.Failure = "A train owner's reported footprint does not contain its car."; return; }
                    proof.Bounds.Add(id, footprint);
                }
                if (package.GetPos() != package.Size()) { proof.Failure = "A train owner's proof contained unrequested trailing data."; return; }
                // Complete is set only after every car passed and no bytes remained. A failure
                // leaves it false but still ends the wait.
                proof.Complete = true;
            }
            catch (Exception) { proof.Failure = "A train owner's clearance reply could not be validated."; }
        }

        /// <summary>
        /// True when each proof has finished or failed, and also true when there are no proofs.
        /// </summary>
        private bool ProofsComplete()
        {
            foreach (OwnerProof proof in _proofs.Values)
                if (!proof.Complete && proof.Failure.Length == 0) return false;
            return true;
        }

        /// <summary>Final guard: every remote owner's mounted cluster in the junction zone must be exactly matched and clear.</summary>
        private bool ValidateProofs(Vector3 junction, out string reason)
        {
            // Any recorded failure is reported first. Then each proof must be complete, fresh,
            // from the same ready peer and in the same world.
            foreach (var owned in _proofs)
            {
                OwnerProof proof = owned.Value;
                if (proof.Failure.Length > 0) { reason = proof.Failure; return false; }
                if (!proof.Complete || !Ready(proof.Peer) || ZNet.instance.GetWorldUID() != _world
                    || ZNet.instance.GetPeer(proof.Peer.m_uid) != proof.Peer || owned.Key != proof.Peer.m_rpc
                    || !RailSwitchReceiptPolicy.Fresh(Time.realtimeSinceStartup, _proofSentAt))
                { reason = "A train owner's fresh clearance reply is missing or timed out. The switch stays locked."; return false; }
                foreach (var clearance in proof.Bounds)
                {
                    // Persistent topology for each car is rechecked against the snapshot again at
                    // commit time.
                    if (!proof.Expected[clearance.Key].SwitchTopologyUnchanged)
                    { reason = "Train ownership or persistent state changed before switch commit."; return false; }
                    // Any remotely reported box within a margin of 108 of the junction keeps the
                    // switch locked.
                    if (RailSwitchSafetyMath.Touches(junction, clearance.Value, 108f))
                    { reason = "A nearby train is remotely owned; let every carriage clear the junction first."; return false; }
                }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Linear scan that maps an incoming connection back to its peer. Returns null for a link
        /// with no peer.
        /// </summary>
        private static ZNetPeer FindPeer(ZRpc connection)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_rpc == connection) return peer;
            return null;
        }

        /// <summary>
        /// One per remote owner link: the cars it must cover, the boxes it reported, and its state,
        /// either complete or failed with a reason.
        /// </summary>
        private sealed class OwnerProof
        {
            internal readonly ZNetPeer Peer;
            internal bool Complete;
            internal readonly Dictionary<ZDOID, EmptyTrainWorldSnapshot.Record> Expected = new Dictionary<ZDOID, EmptyTrainWorldSnapshot.Record>();
            internal readonly Dictionary<ZDOID, Bounds> Bounds = new Dictionary<ZDOID, Bounds>();
            internal string Failure = string.Empty;

            internal OwnerProof(ZNetPeer peer) { Peer = peer; }
        }

        /// <summary>
        /// Captures the body and view components when first checked, so revalidation can detect
        /// replaced components and not only moved ones.
        /// </summary>
        private sealed class OwnerlessCarProof
        {
            internal readonly EmptyTrainWorldSnapshot.Record Car;
            internal readonly TrainConsist Consist;
            internal readonly Rigidbody Body;
            internal readonly ZNetView View;
            internal readonly List<OwnerlessPartProof> Children = new List<OwnerlessPartProof>();

            internal OwnerlessCarProof(EmptyTrainWorldSnapshot.Record car, TrainConsist consist)
            { Car = car; Consist = consist; Body = consist.GetComponent<Rigidbody>(); View = consist.GetComponent<ZNetView>(); }
        }

        /// <summary>
        /// Captures a mounted part's object and its body, view and link components for the same
        /// identity recheck.
        /// </summary>
        private sealed class OwnerlessPartProof
        {
            internal readonly EmptyTrainWorldSnapshot.Record Record;
            internal readonly GameObject Object;
            internal readonly Rigidbody Body;
            internal readonly ZNetView View;
            internal readonly MountedPieceLink Link;

            internal OwnerlessPartProof(EmptyTrainWorldSnapshot.Record record, GameObject obj)
            { Record = record; Object = obj; Body = obj.GetComponent<Rigidbody>(); View = obj.GetComponent<ZNetView>(); Link = obj.GetComponent<MountedPieceLink>(); }
        }

        /// <summary>Captures one exact authenticated caller and rejects disconnect/player/world/owner replacement.</summary>
        private sealed class CallerContext
        {
            /// <summary>
            /// Freezes the caller's UID, player ID, world, character ZDO and, for remote callers,
            /// peer and link at authentication time.
            /// </summary>
            internal readonly long Owner, PlayerId, World;
            internal readonly ZDOID Character;
            internal readonly ZNetPeer Peer;
            internal readonly ZRpc Connection;

            internal CallerContext(long owner, Player player, ZNetPeer peer)
            {
                Owner = owner; PlayerId = player.GetPlayerID(); World = ZNet.instance.GetWorldUID();
                Character = player.GetComponent<ZNetView>().GetZDO().m_uid;
                Peer = peer; Connection = peer?.m_rpc;
            }

            /// <summary>
            /// Returns the player only when every captured identity still matches. Otherwise it
            /// returns null, which makes later CanUse checks fail.
            /// </summary>
            internal Player Resolve()
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.GetWorldUID() != World || ZNetScene.instance == null) return null;
                Player player;
                if (Peer == null)
                {
                    // Host caller: the UID and local character ID must still be this host's.
                    if (Owner != ZNet.GetUID() || Character != ZNet.instance.LocalPlayerCharacterID) return null;
                    player = Player.m_localPlayer;
                }
                else
                {
                    // Remote caller: the same peer object must still be registered for the UID, be
                    // ready, and keep its link, character and player ID.
                    if (ZNet.instance.GetPeer(Owner) != Peer || !RailSwitchService.Ready(Peer)
                        || Peer.m_rpc != Connection || Peer.m_characterID != Character || Peer.m_playerID != PlayerId) return null;
                    player = ZNetScene.instance.FindInstance(Character)?.GetComponent<Player>();
                }
                var view = player != null ? player.GetComponent<ZNetView>() : null;
                return player != null && player.GetPlayerID() == PlayerId && view != null && view.IsValid()
                    && view.GetZDO().m_uid == Character && view.GetZDO().GetOwner() == Owner ? player : null;
            }
        }

        /// <summary>
        /// Adds the service to each ZNetScene object when it wakes, unless that object already has
        /// one.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class InstallService
        {
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance != null && __instance.GetComponent<RailSwitchService>() == null)
                    __instance.gameObject.AddComponent<RailSwitchService>();
            }
        }

        /// <summary>
        /// A peer counts as ready only when connected, with a non-zero UID and a spawned character.
        /// </summary>
        private static bool Ready(ZNetPeer peer)
        { return peer.IsReady() && peer.m_rpc != null && peer.m_rpc.IsConnected() && peer.m_uid != 0L && !peer.m_characterID.IsNone(); }

        private void OnWireReply(ZRpc connection, string reason)
        {
            // Accepts only host-sent text of at most 512 characters.
            if (ZNet.instance == null || ZNet.instance.IsServer() || reason == null || reason.Length > 512
                || ZNet.instance.GetServerPeer()?.m_rpc != connection) return;
            _localRequestedSwitch?.SetStatus(reason);
            _localRequestedSwitch = null;
            Show(reason);
        }

        /// <summary>
        /// Logs the reply, sets it on the active lever, then shows it locally for the host caller
        /// or sends it to the first ready peer with the caller's UID.
        /// </summary>
        private static void Reply(long caller, string reason)
        {
            RailwayLog.Info("Rail switch: " + reason);
            _instance?._activeSwitch?.SetStatus(reason);
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (caller == ZNet.GetUID()) { Show(reason); return; }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_uid == caller && RailSwitchService.Ready(peer)) { peer.m_rpc.Invoke(ReplyRpc, reason); break; }
        }

        /// <summary>
        /// Shows the text centered on screen for the local player, if one exists.
        /// </summary>
        private static void Show(string reason)
        { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason, 0, null, false); }
    }
}
