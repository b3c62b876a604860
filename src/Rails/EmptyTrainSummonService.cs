/*
 * Lets a player summon a stopped empty train to a station, with the host doing every check and the
 * relocation. On a client, TryRequest sends the station ZDOID to the server as an RPC. On the host
 * it calls TryBegin directly. TryBegin applies the enable flags, a single busy flag, per-peer
 * cooldowns and station and caller checks, then starts a guarded coroutine. That coroutine
 * snapshots the world, checks wards and tries nearby cars in order; it may first ask another owner
 * to release a car and then search again. The outcome goes back through Reply, either shown
 * locally or sent as the reply RPC. Update polls connections every half second to register these
 * RPC handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimRailway.Rails {
    /// <summary>Dedicated-compatible request and bounded-search service.</summary>
    internal sealed class EmptyTrainSummonService : MonoBehaviour {
        /// <summary>
        /// Master switch. When false, Update registers nothing and TryRequest, OnWireRequest and
        /// TryBegin all refuse or ignore requests.
        /// </summary>
        internal static bool ReleaseEnabled = true;
        /// <summary>
        /// The server registers the request name on each peer connection and the client registers
        /// the reply name on its server connection, so both sides must use the same strings.
        /// </summary>
        const string RequestRpc = "VR_EmptyStationRequest_v1";
        const string ReplyRpc = "VR_EmptyStationReply_v1";
        /// <summary>
        /// Counts only records that pass TrySourceRecord. Records that fail it are skipped without
        /// using up the budget.
        /// </summary>
        const int MaximumCandidates = 32;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the same instance, so an older component's
        /// teardown cannot clear a newer one.
        /// </summary>
        static EmptyTrainSummonService _instance;

        /// <summary>
        /// Postfix on ZNetScene.Awake attaches one service to the scene object. The component check
        /// prevents a second copy if Awake runs again on the same object.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class InstallService {
            static void Postfix(ZNetScene __instance) {
                if (__instance != null && __instance.GetComponent<EmptyTrainSummonService>() == null)
                    __instance.gameObject.AddComponent<EmptyTrainSummonService>();
            }
        }

        /// <summary>
        /// Connections whose handlers are already registered, so Register is not repeated on them.
        /// Null or disconnected entries are pruned on each pass.
        /// </summary>
        readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
        /// <summary>
        /// Peer UID mapped to the realtime when that peer may request again.
        /// </summary>
        readonly Dictionary<long, float> _cooldowns = new Dictionary<long, float>();
        float _nextRegistration;
        /// <summary>
        /// Allows only one search on the server at a time. TryBegin sets it and the finally block
        /// in ExecuteGuarded clears it.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Client-side throttle of 5 seconds between TryRequest attempts, separate from the host's
        /// 10-second per-peer cooldown.
        /// </summary>
        float _localRequestCooldown;

        void Awake() {
            _instance = this;
        }

        void OnDestroy() {
            if (_instance != this) return;
            _instance = null;
            // Clearance state is reset only when the active instance goes away.
            SummonArrivalClearance.Reset();
        }

        void Update() {
            if (!ReleaseEnabled || ZNet.instance == null || Time.realtimeSinceStartup < _nextRegistration) return;
            // Uses unscaled realtime, so polling continues at 0.5-second steps even when game time
            // is paused or scaled.
            _nextRegistration = Time.realtimeSinceStartup + 0.5f;
            RegisterConnections();
        }

        void RegisterConnections() {
            ZNet net = ZNet.instance;
            if (net == null) return;
            _registered.RemoveWhere(delegate (ZRpc rpc) {
                return rpc == null || !rpc.IsConnected();
            });
            if (net.IsServer()) {
                List<ZNetPeer> peers = net.GetPeers();
                // While more than 64 peers are connected, no new peer is registered on this pass.
                // Pruning has already run, and the check repeats on the next poll.
                if (peers.Count > 64) return;
                foreach (ZNetPeer peer in peers) {
                    if (peer != null && peer.m_rpc != null && peer.m_rpc.IsConnected()
                        && _registered.Add(peer.m_rpc)) {
                        peer.m_rpc.Register<ZDOID>(RequestRpc, OnWireRequest);
                    }
                }
            } else {
                ZNetPeer server = net.GetServerPeer();
                if (server?.m_rpc != null && server.m_rpc.IsConnected() && _registered.Add(server.m_rpc))
                    server.m_rpc.Register<string>(ReplyRpc, OnWireReply);
            }
        }

        /// <summary>
        /// Sets reason on every path. On a client, true means only that the request was sent. The
        /// host's verdict arrives later through OnWireReply.
        /// </summary>
        internal static bool TryRequest(RailStop station, Player caller, out string reason) {
            EmptyTrainSummonService service = _instance;
            ZNetView callerView = caller != null ? caller.GetComponent<ZNetView>() : null;
            ZNetView stationView = station != null ? station.GetComponent<ZNetView>() : null;
            if (!ReleaseEnabled || service == null || EmptyTrainSummonCommit.DisabledAfterFailure) {
                reason = "Instant empty-train summoning is not enabled in this build.";
                return false;
            }
            if (caller != Player.m_localPlayer || callerView == null || !callerView.IsValid()
                || !callerView.IsOwner() || stationView == null || !stationView.IsValid()
                || !StationCallAccess.CanUseStation(caller, station)) {
                reason = "Stand near the station sign and check ward permissions.";
                return false;
            }
            if (Time.realtimeSinceStartup < service._localRequestCooldown) {
                reason = "Please wait before requesting another empty train.";
                return false;
            }
            // The cooldown is set before the host-readiness check, so a request that fails to send
            // still costs 5 seconds.
            service._localRequestCooldown = Time.realtimeSinceStartup + 5f;
            service.RegisterConnections();
            // The host uses its own UID as caller, which Reply later matches against ZNet.GetUID
            // to show the message locally.
            if (ZNet.instance.IsServer())
                return service.TryBegin(ZNet.GetUID(), stationView.GetZDO().m_uid, out reason);
            ZNetPeer host = ZNet.instance.GetServerPeer();
            if (host?.m_rpc == null || !host.IsReady() || !host.m_rpc.IsConnected()) {
                reason = "The host connection is not ready.";
                return false;
            }
            // Only the ZDOID travels. The server resolves the station itself and identifies the
            // caller from the connection.
            host.m_rpc.Invoke(RequestRpc, stationView.GetZDO().m_uid);
            reason = "Asking the host to check an empty train. The host must have this station area loaded.";
            return true;
        }

        /// <summary>
        /// Finds the sender by reference-matching the connection to a peer's RPC. Calls that match
        /// no peer are dropped. The peer must be ready, with a nonzero UID and a character. On
        /// success nothing is sent here; the final result comes from Reply.
        /// </summary>
        void OnWireRequest(ZRpc connection, ZDOID stationId) {
            if (this == null || !isActiveAndEnabled || !ReleaseEnabled || ZNet.instance == null
                || !ZNet.instance.IsServer())
                return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                if (peer == null || !ReferenceEquals(peer.m_rpc, connection)) continue;
                if (!peer.IsReady() || !connection.IsConnected() || peer.m_uid == 0 || peer.m_characterID.IsNone()) return;
                if (!TryBegin(peer.m_uid, stationId, out string reason))
                    connection.Invoke(ReplyRpc, reason);
                return;
            }
        }

        /// <summary>
        /// Accepts only non-null text of at most 512 characters that arrives on the current server
        /// connection.
        /// </summary>
        void OnWireReply(ZRpc connection, string reason) {
            if (this == null || ZNet.instance == null || ZNet.instance.IsServer() || reason == null
                || reason.Length > 512
                || !ReferenceEquals(ZNet.instance.GetServerPeer()?.m_rpc, connection)) return;
            Show(reason);
        }

        bool TryBegin(long callerPeer, ZDOID stationId, out string reason) {
            if (!ReleaseEnabled || EmptyTrainSummonCommit.DisabledAfterFailure || ZNet.instance == null
                || !ZNet.instance.IsServer()) {
                reason = "The host has not enabled verified empty-train summoning.";
                return false;
            }
            if (_busy) {
                reason = "The host is already checking a train call. Please wait.";
                return false;
            }
            // Example: a request at realtime 100 stores 110, so the same peer is refused until
            // 110.
            if (_cooldowns.TryGetValue(callerPeer, out float until) && Time.realtimeSinceStartup < until) {
                reason = "Please wait before requesting another empty train.";
                return false;
            }
            GameObject stationObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(stationId) : null;
            RailStop station = stationObject != null ? stationObject.GetComponent<RailStop>() : null;
            // The caller's player object must be loaded on the host, not only the station.
            Player caller = StationCallAccess.FindCaller(callerPeer);
            if (station == null || caller == null || !StationCallAccess.CanUseStation(caller, station)) {
                reason = "The host must have this station and caller loaded, with valid sign proximity and ward access.";
                return false;
            }
            ZNetView stationView = station.GetComponent<ZNetView>();
            if (stationView == null || !stationView.IsValid()
                || station.GetComponent<RailSegment>() == null) {
                reason = "The station rail's network record is not ready.";
                return false;
            }
            ZDO stationZdo = stationView.GetZDO();
            // Recorded before EnsureAuthoritativeIdentity so a newly created identity can be
            // pushed to clients at once with ForceSendZDO.
            bool hadIdentity = stationZdo.GetString(
                "VR_PersistentId", string.Empty).Length > 0;
            string persistentId = PersistentZdoReferences.EnsureAuthoritativeIdentity(stationZdo);
            // Accepts identities of 1 to 128 characters.
            if (persistentId.Length == 0 || persistentId.Length > 128) {
                reason = "The host could not initialize this station's saved identity.";
                return false;
            }
            if (!hadIdentity) ZDOMan.instance.ForceSendZDO(stationId);
            // When 128 entries are reached, the whole table is wiped, which also lifts every
            // peer's active cooldown.
            if (_cooldowns.Count >= 128) _cooldowns.Clear();
            _cooldowns[callerPeer] = Time.realtimeSinceStartup + 10f;
            // Busy is set before the coroutine starts, so a second request in the same frame is
            // refused.
            _busy = true;
            StartCoroutine(ExecuteGuarded(callerPeer, caller, station));
            reason = "Checking connected saved tracks, every carriage, passengers and station clearance...";
            return true;
        }

        /// <summary>
        /// Skips one frame, then steps Execute by hand. The try/catch can wrap MoveNext but not a
        /// yield, so an exception from any step is logged, answered with a reply and ends the loop.
        /// The finally block clears _busy and disposes the inner iterator.
        /// </summary>
        IEnumerator ExecuteGuarded(long callerPeer, Player caller, RailStop station) {
            yield return null;
            IEnumerator routine = Execute(callerPeer, caller, station, true);
            try {
                while (true) {
                    bool moved;
                    object value = null;
                    try {
                        moved = routine.MoveNext();
                        if (moved) value = routine.Current;
                    } catch (Exception exception) {
                        RailwayLog.Warning("Empty train preflight stopped safely: " + exception);
                        Reply(callerPeer, "The host could not complete a safe empty-train check. No unvalidated relocation was attempted.");
                        break;
                    }
                    if (!moved) break;
                    yield return value;
                }
            } finally {
                _busy = false;
                (routine as IDisposable)?.Dispose();
            }
        }

        IEnumerator Execute(
            long callerPeer,
            Player caller,
            RailStop station,
            bool allowOwnerRelease = true) {
            // The capture may span several frames, so its steps are passed on as yields.
            EmptyTrainWorldSnapshot world = new EmptyTrainWorldSnapshot();
            IEnumerator capture = world.Capture();
            while (capture.MoveNext()) yield return capture.Current;
            (capture as IDisposable)?.Dispose();
            if (!world.Complete) {
                Reply(callerPeer, world.Failure);
                yield break;
            }
            if (!world.IsStillValid(out string message)) {
                Reply(callerPeer, message);
                yield break;
            }
            List<ZDO> wardZdos = new List<ZDO>();
            foreach (EmptyTrainWorldSnapshot.Record ward in world.Wards) wardZdos.Add(ward.Zdo);
            // Each ward's radius comes from the PrivateArea on its prefab in the snapshot records.
            // The station position must itself pass the ward check.
            if (!PersistentSummonWardAccess.TryCapture(caller.GetPlayerID(), wardZdos,
                    delegate (ZDO zdo) {
                        return world.Records.TryGetValue(zdo.m_uid, out EmptyTrainWorldSnapshot.Record record)
                            ? record.Prefab.GetComponent<PrivateArea>()?.m_radius : null;
                    }, out PersistentSummonWardAccess.WardSnapshot wardSnapshot, out message)
                || !wardSnapshot.CanUsePoint(station.transform.position, out message)) {
                Reply(callerPeer, message);
                yield break;
            }
            // Sorted by ascending squared distance to the station. For example, a car 3 m away (9)
            // is tried before one 5 m away (25).
            List<EmptyTrainWorldSnapshot.Record> nearest = new List<EmptyTrainWorldSnapshot.Record>(world.Cars);
            nearest.Sort(delegate (EmptyTrainWorldSnapshot.Record a,
                EmptyTrainWorldSnapshot.Record b) {
                return (a.Position - station.transform.position).sqrMagnitude.CompareTo(
                    (b.Position - station.transform.position).sqrMagnitude);
            });
            string rejected = "No eligible stopped empty train was found on the connected saved railway.";
            int considered = 0;
            foreach (EmptyTrainWorldSnapshot.Record record in nearest) {
                // A car owned by another session is used only if all of these hold: it has a graph
                // cursor, the graph proves it is connected to the station's ZDOID, wards allow its
                // bounds, and a release request starts. The code waits each frame for that
                // request. After a release, Execute runs again with a fresh snapshot and with
                // release disabled, so this branch cannot repeat. If any condition fails, the
                // record falls through to the normal checks.
                if (allowOwnerRelease && record.Owner != 0 && record.Owner != ZDOMan.GetSessionID()
                    && EmptyTrainSummonPlan.TryCursor(world, record, out PersistentRailGraph.Cursor blockerCursor,
                        out string blockerReason) && world.Graph.HasProvedConnection(
                            blockerCursor, station.GetComponent<ZNetView>().GetZDO().m_uid.ToString())
                    && wardSnapshot.CanUseBounds(new[] { record.WorldBounds }, out blockerReason)
                    && EmptyTrainOwnerRelease.TryRequestWithSnapshot(
                        record.Id, world, out EmptyTrainOwnerRelease.Pending release, out message)) {
                    while (!release.Complete) yield return null;
                    if (!release.Released) {
                        Reply(callerPeer, release.Reason);
                        yield break;
                    }
                    IEnumerator commit = Execute(callerPeer, caller, station, false);
                    try {
                        while (commit.MoveNext()) yield return commit.Current;
                    } finally {
                        (commit as IDisposable)?.Dispose();
                    }
                    yield break;
                }
                // A rejection message is kept only while no candidate has been counted yet.
                if (!EmptyTrainSummonPlan.TrySourceRecord(record, out message)) {
                    if (considered == 0) rejected = message;
                    continue;
                }
                // Example: the 33rd counted record ends the search with the budget message.
                if (++considered > MaximumCandidates) {
                    rejected = "Empty-train search reached its 32-candidate safety budget."; break;
                }
                if (EmptyTrainSummonPlan.TryCreate(
                        world, station, caller, callerPeer, record, out EmptyTrainSummonPlan plan,
                        out message)) {
                    // A fresh evidence capture is taken for each plan. Player clearance and ward
                    // access for both the source and destination bounds must pass, or the next car
                    // is tried.
                    if (!EmptyTrainSummonEvidence.TryCapture(
                            out EmptyTrainSummonEvidence.Snapshot evidenceSnapshot, out message)
                        || !plan.CheckPlayerClearance(evidenceSnapshot, out message)
                        || !wardSnapshot.CanUseBounds(plan.SourceBounds, out message)
                        || !wardSnapshot.CanUseBounds(plan.DestinationBounds, out message)) {
                        rejected = message;
                        continue;
                    }
                    // The first plan that passes every check is committed, and its message is
                    // returned whether or not the commit succeeded. Later candidates are not
                    // tried.
                    EmptyTrainSummonCommit.TryCommit(
                        plan, evidenceSnapshot, wardSnapshot, out string commitMessage, null);
                    Reply(callerPeer, commitMessage);
                    yield break;
                }
                // Keeps the plan failure of the first counted candidate. Later plan failures do
                // not overwrite it, though a clearance or ward rejection always does.
                if (considered == 1) rejected = message;
            }
            Reply(callerPeer, rejected);
        }

        /// <summary>
        /// Server only, and always logged. If no ready, connected peer has the caller's UID, the
        /// message goes only to the log.
        /// </summary>
        static void Reply(long callerPeer, string reason) {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            RailwayLog.Info("Empty train summon: " + reason);
            if (callerPeer == ZNet.GetUID()) Show(reason);
            else foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.m_uid == callerPeer && peer.IsReady() && peer.m_rpc.IsConnected()) {
                        peer.m_rpc.Invoke(ReplyRpc, reason);
                        return;
                    }
        }

        /// <summary>
        /// Shown in the centre of the screen, and only if a local player exists.
        /// </summary>
        static void Show(string reason) {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
        }
    }
}
