/*
 * Runs a two-step ownership handoff for a stopped, empty train. The host sends a request to the
 * client peer that owns the train's leader car. That client proves from its own loaded objects
 * that the consist is complete, stopped and clear of players, then gives up ownership of every
 * part and replies with the released ids. The host accepts one handoff at a time, tracked in a
 * Pending object that the caller polls. Update completes it once each released ZDO shows as
 * unowned or host-owned, and fails it on timeout, disconnect, world change or a refusal reply.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ValheimRailway.Building;
using ValheimRailway.Trains;

namespace ValheimRailway.Rails
{
    internal sealed class EmptyTrainOwnerRelease : MonoBehaviour
    {
        /// <summary>
        /// Both names are registered per connection by RegisterConnections: the request travels
        /// from host to owner, and the reply from owner to host.
        /// </summary>
        private const string RequestRpc = "VR_EmptyReleaseRequest_v1";
        private const string ReplyRpc = "VR_EmptyReleaseReply_v1";
        /// <summary>
        /// Cap on released ids the host accepts in one reply; a larger count is refused before any
        /// id is read.
        /// </summary>
        private const int MaximumParts = 258;
        /// <summary>
        /// The consist walk stops at two cars, so at most every mounted slot of both cars can be
        /// reported absent.
        /// </summary>
        private const int MaximumAbsentSlots = 2 * TrainCar.MaximumMountedPieces;
        private static EmptyTrainOwnerRelease _instance;
        /// <summary>
        /// Connections that already carry a handler, so each ZRpc registers only once; disconnected
        /// or null entries are pruned on every registration pass.
        /// </summary>
        private readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
        /// <summary>
        /// Nonces this owner has already answered, compared ordinally. The set is cleared when the
        /// world UID changes or once it holds 64 entries, so a repeated request within that window
        /// gets no second release.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(
            StringComparer.Ordinal);
        /// <summary>
        /// Host side: a non-null, incomplete value blocks any new request.
        /// </summary>
        private Pending _pending;
        private float _nextRegistration;
        /// <summary>
        /// Host rate limit: a new request is refused for 2 seconds after each one that was sent.
        /// </summary>
        private float _nextRequest;
        /// <summary>
        /// Owner rate limit: a request arriving within one second of the last one is dropped before
        /// it is read.
        /// </summary>
        private float _nextOwnerRequest;
        private long _seenWorld;

        /// <summary>
        /// Host-side state of one handoff; callers poll Complete, then read Released and Reason.
        /// </summary>
        internal sealed class Pending
        {
            /// <summary>
            /// Finish sets this last, after Released and Reason.
            /// </summary>
            internal bool Complete;
            internal bool Released;
            internal readonly ZNetPeer Peer;
            internal readonly ZDOID Leader;
            internal readonly long World;
            internal readonly float Deadline;
            /// <summary>
            /// Set by OnReply when a "released" reply validates; Update then waits for the
            /// ownership changes to arrive before completing.
            /// </summary>
            internal bool Acknowledged;
            internal string Reason = "Waiting for the train owner to " +
                "release the stopped empty train...";
            /// <summary>
            /// The "N" format gives 32 hex characters, which is exactly the length OnRequest
            /// requires.
            /// </summary>
            internal readonly string Nonce = Guid.NewGuid().ToString("N");
            internal readonly List<ZDOID> ReleasedIds = new List<ZDOID>();

            internal Pending(ZNetPeer peer, ZDOID leader)
            {
                Peer = peer;
                Leader = leader;
                World = ZNet.instance.GetWorldUID();
                // Real-time deadline 6 seconds out. It is separate from the 5-second network-time
                // expiry written into the request.
                Deadline = Time.realtimeSinceStartup + 6f;
            }
        }

        /// <summary>
        /// Describes a mounted slot whose child the host proved absent. It lets the owner accept
        /// that slot failing to resolve instead of refusing the whole train.
        /// </summary>
        internal sealed class AbsentSlot
        {
            internal readonly ZDOID Car;
            internal readonly ZDOID RawChild;
            internal readonly string CarIdentity;
            internal readonly string ChildIdentity;
            internal readonly int Slot;

            internal AbsentSlot(ZDOID car, string carIdentity,
                int slot, ZDOID rawChild, string childIdentity)
            {
                Car = car; CarIdentity = carIdentity; Slot = slot;
                RawChild = rawChild; ChildIdentity = childIdentity;
            }

            /// <summary>
            /// Matches only if the car ZDO still holds the same persistent id, raw child id and
            /// child persistent id in that slot, so a slot rewritten after the host's snapshot no
            /// longer matches.
            /// </summary>
            internal bool Matches(ZDO car, int slot)
            {
                return Car == car.m_uid && Slot == slot &&
                    CarIdentity == car.GetString("VR_PersistentId",
                        string.Empty) &&
                    RawChild == car.GetZDOID("VR_MountedChild" + slot) &&
                    ChildIdentity == car.GetString("VR_MountedChild" + slot +
                        "_persistentId", string.Empty);
            }
        }

        /// <summary>
        /// Host side: walks the snapshot's consist from the leader along VR_Follower0, two cars at
        /// most, adding a hint for each mounted slot that fails to resolve but that the snapshot
        /// shows absent. An unknown leader, a non-car record, a repeated car, a bad identity length
        /// or any other unresolvable link returns false.
        /// </summary>
        internal static bool TryAbsentSlots(EmptyTrainWorldSnapshot world,
            ZDOID leaderId, out List<AbsentSlot> hints, out string reason)
        {
            hints = new List<AbsentSlot>();
            string unproven = "The host cannot prove the train roster for " +
                "an ownership handoff.";
            reason = unproven;
            // IsStillValid can overwrite reason, so reason is reset to the unproven text once the
            // snapshot passes.
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                !world.Complete || !world.IsStillValid(out reason))
                return false;
            reason = unproven;
            if (!world.Records.TryGetValue(leaderId, out
                    EmptyTrainWorldSnapshot.Record current))
                return false;
            HashSet<ZDOID> cars = new HashSet<ZDOID>();
            while (current != null)
            {
                // cars.Add rejects a chain that loops back to an earlier car; the count check caps
                // the consist at two cars.
                if (!current.IsCar || !cars.Add(current.Id) ||
                    cars.Count > 2 || current.Identity.Length == 0 ||
                    current.Identity.Length > 128)
                    return false;
                for (int index = 0; index < TrainCar.MaximumMountedPieces; index++)
                {
                    string key = "VR_MountedChild" + index;
                    if (!world.TryResolve(current.Zdo, key,
                            out EmptyTrainWorldSnapshot.Record _,
                            out bool _))
                    {
                        // An unresolvable slot that the snapshot cannot show as absent leaves the
                        // roster unproven.
                        if (!world.IsAbsentMountedChild(current.Zdo, key))
                            return false;
                        string persistent = current.Zdo.GetString(key +
                            "_persistentId", string.Empty);
                        if (persistent.Length == 0 || persistent.Length > 128)
                            return false;
                        hints.Add(new AbsentSlot(current.Id,
                            current.Identity, index,
                            current.Zdo.GetZDOID(key), persistent));
                    }
                }
                if (!world.TryResolve(current.Zdo, "VR_Follower0",
                        out EmptyTrainWorldSnapshot.Record next, out bool missing))
                    return false;
                // missing means the follower slot is empty and ends the chain; a follower that
                // fails to resolve refuses instead.
                if (missing) break;
                current = next;
            }
            // Over the limit, reason stays unproven; otherwise the snapshot is checked once more
            // and its reason is passed back.
            return hints.Count <= MaximumAbsentSlots &&
                world.IsStillValid(out reason);
        }

        private void Awake() { _instance = this; }

        /// <summary>
        /// Fails a waiting handoff so its caller is not left polling a component that no longer
        /// exists.
        /// </summary>
        private void OnDestroy()
        {
            if (_pending != null && !_pending.Complete)
                Finish(_pending, false, "The world closed during the train " +
                    "ownership handoff.");
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            if (ZNet.instance == null) return;
            // Retries registration every half second to pick up peers that have connected or
            // become ready since the last pass.
            if (Time.realtimeSinceStartup >= _nextRegistration)
            {
                _nextRegistration = Time.realtimeSinceStartup + 0.5f;
                RegisterConnections();
            }

            Pending pending = _pending;
            if (pending == null || pending.Complete) return;
            // Any of these makes a reply meaningless for this handoff: the host role was lost,
            // another world was loaded, the uid now maps to a different peer object, the peer is
            // not ready, or 6 seconds have passed.
            if (!ZNet.instance.IsServer() ||
                pending.World != ZNet.instance.GetWorldUID() ||
                ZNet.instance.GetPeer(pending.Peer.m_uid) != pending.Peer ||
                !Ready(pending.Peer) ||
                Time.realtimeSinceStartup >= pending.Deadline)
            {
                Finish(pending, false,
                    "The train owner did not complete the handoff. Nobody " +
                    "was teleported.");
                return;
            }
            if (!pending.Acknowledged) return;
            // Success waits until every released ZDO is known here and is either unowned or owned
            // by this session. One missing or foreign-owned ZDO defers to the next frame, and the
            // deadline check above eventually fails the handoff.
            foreach (ZDOID id in pending.ReleasedIds)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(id);
                if (zdo == null || (zdo.GetOwner() != 0 &&
                    zdo.GetOwner() != ZDOMan.GetSessionID())) return;
            }
            Finish(pending, true, "Owner handoff received; the host must " +
                "recheck the train and all players.");
        }

        /// <summary>
        /// The host registers the reply handler on each ready client; a client registers the
        /// request handler on its server connection. Both are needed before a request can complete.
        /// </summary>
        private void RegisterConnections()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            _registered.RemoveWhere(rpc => rpc == null || !rpc.IsConnected());
            if (net.IsServer())
            {
                // With more than 64 peers, no reply handler is added during this pass.
                if (net.GetPeers().Count > 64) return;
                foreach (ZNetPeer peer in net.GetPeers())
                    if (Ready(peer) && _registered.Add(peer.m_rpc))
                        peer.m_rpc.Register<ZPackage>(ReplyRpc, OnReply);
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (Ready(server) && _registered.Add(server.m_rpc))
                server.m_rpc.Register<ZPackage>(RequestRpc, OnRequest);
        }

        /// <summary>
        /// Sends a request with no hints, so any unresolvable mounted slot makes the owner refuse.
        /// </summary>
        internal static bool TryRequest(ZDOID leaderId, out Pending pending,
            out string reason)
        {
            return TryRequestCore(leaderId, Array.Empty<AbsentSlot>(),
                out pending, out reason);
        }

        /// <summary>
        /// Builds the hints from the snapshot first; if that fails, nothing is sent and reason
        /// comes from TryAbsentSlots.
        /// </summary>
        internal static bool TryRequestWithSnapshot(ZDOID leaderId,
            EmptyTrainWorldSnapshot world, out Pending pending,
            out string reason)
        {
            pending = null;
            return TryAbsentSlots(world, leaderId, out List<AbsentSlot> hints,
                    out reason) &&
                TryRequestCore(leaderId, hints, out pending, out reason);
        }

        /// <summary>
        /// Host side: checks that the service is ready, that no handoff is pending, the rate limit,
        /// and that the leader is a stopped TrainCar owned by a ready peer not flagged as server.
        /// It then stores a new Pending and sends the request. True means only that the request was
        /// sent.
        /// </summary>
        private static bool TryRequestCore(ZDOID leaderId,
            IReadOnlyList<AbsentSlot> hints, out Pending pending,
            out string reason)
        {
            pending = null;
            EmptyTrainOwnerRelease owner = _instance;
            if (owner == null || !owner.isActiveAndEnabled ||
                ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null || leaderId.IsNone())
            {
                reason = "The host ownership handoff service is not ready.";
                return false;
            }
            if ((owner._pending != null && !owner._pending.Complete) ||
                Time.realtimeSinceStartup < owner._nextRequest)
            {
                reason = "Another train handoff is pending. Please wait.";
                return false;
            }
            ZDO leader = ZDOMan.instance.GetZDO(leaderId);
            GameObject leaderPrefab = leader != null &&
                ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(leader.GetPrefab())
                : null;
            ZNetPeer peer = leader != null
                ? ZNet.instance.GetPeer(leader.GetOwner())
                : null;
            if (leader == null || leaderPrefab == null ||
                leaderPrefab.GetComponent<TrainCar>() == null ||
                !Ready(peer) || peer.m_server || !Stopped(leader))
            {
                reason = "The stopped train has no connected owner available " +
                    "for a safe handoff.";
                return false;
            }
            // Makes sure the reply handler exists on this peer before the request leaves.
            owner.RegisterConnections();
            pending = new Pending(peer, leaderId);
            owner._pending = pending;
            owner._nextRequest = Time.realtimeSinceStartup + 2f;
            ZPackage package = new ZPackage();
            package.Write(pending.Nonce);
            package.Write(pending.World);
            package.Write(leaderId);
            package.Write(ZNet.instance.GetTime().Ticks + 50000000L);
            package.Write(hints.Count);
            foreach (AbsentSlot hint in hints)
            {
                package.Write(hint.Car); package.Write(hint.CarIdentity);
                package.Write(hint.Slot); package.Write(hint.RawChild);
                package.Write(hint.ChildIdentity);
            }
            peer.m_rpc.Invoke(RequestRpc, package);
            reason = pending.Reason;
            return true;
        }

        /// <summary>
        /// Owner side: accepted only on a client, from the current server connection, at most once
        /// a second. Any validation failure returns with no reply, leaving the host to time out.
        /// </summary>
        private void OnRequest(ZRpc connection, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() ||
                ZNet.instance.GetServerPeer()?.m_rpc != connection ||
                !connection.IsConnected() ||
                Time.realtimeSinceStartup < _nextOwnerRequest) return;
            _nextOwnerRequest = Time.realtimeSinceStartup + 1f;
            try
            {
                // Rejects an oversized package before any field is read.
                if (package.Size() > 131072) return;
                string nonce = package.ReadString();
                long world = package.ReadLong();
                ZDOID leader = package.ReadZDOID();
                long expires = package.ReadLong();
                List<AbsentSlot> hints = new List<AbsentSlot>();
                // The hint block is optional: a package that ends after the expiry reads as having
                // no hints.
                if (package.GetPos() < package.Size())
                {
                    int count = package.ReadInt();
                    if (count < 0 || count > MaximumAbsentSlots) return;
                    HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
                    for (int index = 0; index < count; index++)
                    {
                        ZDOID car = package.ReadZDOID();
                        string carIdentity = package.ReadString();
                        int slot = package.ReadInt();
                        ZDOID raw = package.ReadZDOID();
                        string childIdentity = package.ReadString();
                        // The car:slot key rejects two hints for the same slot; lengths follow the
                        // 1–128 identity range used elsewhere.
                        if (car.IsNone() || carIdentity.Length == 0 ||
                            carIdentity.Length > 128 || slot < 0 ||
                            slot >= TrainCar.MaximumMountedPieces ||
                            childIdentity.Length == 0 ||
                            childIdentity.Length > 128 ||
                            !identities.Add(car + ":" + slot))
                            return;
                        hints.Add(new AbsentSlot(car, carIdentity, slot,
                            raw, childIdentity));
                    }
                }
                long now = ZNet.instance.GetTime().Ticks;
                // The nonce must be 32 characters. The expiry must fall between now and 60,000,000
                // ticks (6 s) ahead, so the host's 5-second expiry passes with one second of clock
                // slack. Trailing bytes are refused.
                if (nonce.Length != 32 || world != ZNet.instance.GetWorldUID() ||
                    leader.IsNone() || expires < now ||
                    expires - now > 60000000L ||
                    package.GetPos() != package.Size()) return;
                if (_seenWorld != world)
                {
                    _seenWorld = world;
                    _seen.Clear();
                }
                if (_seen.Count >= 64) _seen.Clear();
                // A nonce seen before gets no reply at all, so one request releases at most once.
                if (!_seen.Add(nonce)) return;
                // A reply goes back on refusal too, carrying the reason and an empty id list.
                bool released = TryReleaseLocalWithHints(leader, expires, hints,
                    out List<ZDOID> ids, out string reason);
                ZPackage reply = new ZPackage();
                reply.Write(nonce);
                reply.Write(world);
                reply.Write(leader);
                reply.Write(released);
                reply.Write(reason);
                reply.Write(ids.Count);
                foreach (ZDOID id in ids) reply.Write(id);
                connection.Invoke(ReplyRpc, reply);
            }
            catch (Exception error)
            {
                // A malformed package ends here with a warning and no reply.
                RailwayLog.Warning("Empty train owner handoff refused " +
                    "safely: " + error.Message);
            }
        }

        /// <summary>
        /// Host side: only the first valid reply for the current handoff is used, from its own peer
        /// and before the deadline. Later or foreign replies are ignored.
        /// </summary>
        private void OnReply(ZRpc connection, ZPackage package)
        {
            Pending pending = _pending;
            if (pending == null || pending.Complete || pending.Acknowledged ||
                ZNet.instance == null || !ZNet.instance.IsServer() ||
                connection != pending.Peer.m_rpc ||
                !Ready(pending.Peer) ||
                ZNet.instance.GetPeer(pending.Peer.m_uid) != pending.Peer ||
                Time.realtimeSinceStartup >= pending.Deadline) return;
            try
            {
                if (package.Size() > 8192) return;
                string nonce = package.ReadString();
                long world = package.ReadLong();
                ZDOID leader = package.ReadZDOID();
                bool released = package.ReadBool();
                string reason = package.ReadString();
                int count = package.ReadInt();
                // Nonce, world and leader must echo the request; a reason over 512 characters or a
                // count outside 0–258 drops the reply unread.
                if (nonce != pending.Nonce || world != pending.World ||
                    world != ZNet.instance.GetWorldUID() ||
                    leader != pending.Leader ||
                    reason.Length > 512 || count < 0 ||
                    count > MaximumParts) return;
                HashSet<ZDOID> ids = new HashSet<ZDOID>();
                for (int index = 0; index < count; index++)
                    if (!ids.Add(package.ReadZDOID())) return;
                // A "released" reply must list the leader and no None id, and it must have no
                // trailing bytes.
                if (package.GetPos() != package.Size() ||
                    (released && (!ids.Contains(leader) ||
                    ids.Contains(ZDOID.None)))) return;
                if (!released)
                {
                    // The owner's refusal reason is passed straight to the caller.
                    Finish(pending, false, reason);
                    return;
                }
                pending.ReleasedIds.AddRange(ids);
                pending.Acknowledged = true;
            }
            catch (Exception)
            {
                // Any read failure fails the handoff outright.
                Finish(pending, false, "The train owner's handoff reply was " +
                    "invalid.");
            }
        }

        private static bool TryReleaseLocal(ZDOID leaderId,
            out List<ZDOID> releasedIds, out string reason)
        {
            // Expiry 5 seconds ahead; without ZNet it is 0, and the callee refuses anyway on its
            // null check.
            return TryReleaseLocalUntil(leaderId,
                ZNet.instance != null
                    ? ZNet.instance.GetTime().Ticks + 50000000L
                    : 0,
                out releasedIds, out reason);
        }

        private static bool TryReleaseLocalUntil(ZDOID leaderId, long expires,
            out List<ZDOID> releasedIds, out string reason)
        {
            return TryReleaseLocalWithHints(leaderId, expires,
                Array.Empty<AbsentSlot>(), out releasedIds, out reason);
        }

        /// <summary>
        /// Owner side: proves the consist from locally loaded objects before releasing. It walks at
        /// most two stopped cars and their mounted pieces, scans every ZDO for unlisted parts or
        /// outside couplings, checks that no player overlaps the train, and only then gives up
        /// ownership.
        /// </summary>
        private static bool TryReleaseLocalWithHints(ZDOID leaderId,
            long expires, IReadOnlyList<AbsentSlot> hints,
            out List<ZDOID> releasedIds, out string reason)
        {
            releasedIds = new List<ZDOID>();
            reason = "The train owner cannot prove a stopped, fully loaded, " +
                "empty train.";
            // Reads ZDOMan's object map through reflection; a failed field lookup or more than
            // 2,000,000 entries refuses the proof.
            if (ZNet.instance == null || ZNetScene.instance == null ||
                ZDOMan.instance == null ||
                !(ObjectsField?.GetValue(ZDOMan.instance) is
                    Dictionary<ZDOID, ZDO> objects) ||
                objects.Count > 2000000)
                return false;
            ZDO leader = ZDOMan.instance.GetZDO(leaderId);
            if (leader == null || !leader.IsOwner()) return false;
            Dictionary<ZDOID, ZDO> roster = new Dictionary<ZDOID, ZDO>();
            HashSet<ZDOID> cars = new HashSet<ZDOID>();
            HashSet<string> persistentIds = new HashSet<string>(StringComparer.Ordinal);
            List<Bounds> regions = new List<Bounds>();
            // AbsentSlot has no equality override, so this set compares references; an instance
            // repeated in the list makes the counts differ and is refused.
            HashSet<AbsentSlot> remainingHints = new HashSet<AbsentSlot>(hints);
            if (hints.Count > MaximumAbsentSlots ||
                remainingHints.Count != hints.Count) return false;
            ZDO current = leader;
            while (current != null)
            {
                // A repeated car, a third car, a car that is not stopped, or a car that fails
                // TryPart ends the proof.
                if (!cars.Add(current.m_uid) || cars.Count > 2 ||
                    !Stopped(current) ||
                    !TryPart(current, true, out GameObject currentObject,
                        out Bounds carBounds))
                    return false;
                roster.Add(current.m_uid, current);
                persistentIds.Add(current.GetString("VR_PersistentId", string.Empty));
                TrainCar car = currentObject.GetComponent<TrainCar>();
                HashSet<ZDOID> mounted = new HashSet<ZDOID>();
                for (int index = 0; index < TrainCar.MaximumMountedPieces; index++)
                {
                    // A slot that fails to resolve is allowed only when exactly one remaining hint
                    // matches it.
                    if (!TrainConsist.TryResolveSwitchReference(current,
                            "VR_MountedChild" + index,
                            out ZDO child, out bool missing))
                    {
                        AbsentSlot hint = null;
                        foreach (AbsentSlot candidate in remainingHints)
                            if (candidate.Matches(current, index))
                            {
                                if (hint != null) return false;
                                hint = candidate;
                            }
                        // The hint holds only if its raw child id is None or not known here; a
                        // child that exists locally but did not resolve is not absent.
                        if (hint == null || (!hint.RawChild.IsNone() &&
                            ZDOMan.instance.GetZDO(hint.RawChild) != null))
                            return false;
                        // Each hint is used once; any left over after the walk means the host saw
                        // a different train.
                        remainingHints.Remove(hint);
                        continue;
                    }
                    if (missing) continue;
                    // The child must be a valid mounted piece that resolves its VR_ParentCar back
                    // to this car and whose MountedPieceLink names this car's TrainCar.
                    if (child == null || !TryPart(child, false,
                            out GameObject childObject, out Bounds childBounds) ||
                        !TrainConsist.TryResolveSwitchReference(child,
                            "VR_ParentCar", out ZDO parent,
                            out bool parentMissing) || parent != current ||
                        childObject.GetComponent<MountedPieceLink>()?.Car != car)
                        return false;
                    // The same child in two slots of one car is counted once; a child already in
                    // the roster from another car is refused.
                    if (!mounted.Add(child.m_uid)) continue;
                    if (roster.ContainsKey(child.m_uid)) return false;
                    roster.Add(child.m_uid, child);
                    carBounds.Encapsulate(childBounds);
                }
                // Extends the region 3 units above the top, so a car whose top is at y=2 reaches
                // y=5; Expand(1) then adds 0.5 on each side.
                carBounds.Encapsulate(new Vector3(carBounds.center.x,
                    carBounds.max.y + 3f, carBounds.center.z));
                carBounds.Expand(1f);
                regions.Add(carBounds);
                if (!TrainConsist.TryResolveSwitchReference(current,
                        "VR_Follower0", out ZDO next, out bool finished))
                    return false;
                if (finished) break;
                current = next;
            }
            // Drops the empty id so that ZDOs with no parent persistent id do not match in the
            // scan below.
            persistentIds.Remove(string.Empty);
            if (remainingHints.Count != 0) return false;
            // The full scan has a 50 ms budget; the timer is read every 128 ZDOs, and running out
            // refuses.
            Stopwatch stopwatch = Stopwatch.StartNew();
            int work = 0;
            foreach (ZDO zdo in objects.Values)
            {
                if ((++work & 127) == 0 &&
                    stopwatch.ElapsedMilliseconds > 50L)
                    return false;
                // A mounted piece that claims one of these cars by id or persistent id but is not
                // in the roster means the load is not fully accounted for.
                if (zdo.GetBool("VR_Mounted", false) &&
                    (cars.Contains(zdo.GetZDOID("VR_ParentCar")) ||
                     persistentIds.Contains(zdo.GetString("VR_ParentCar_persistentId",
                         string.Empty))) &&
                    !roster.ContainsKey(zdo.m_uid)) return false;
                // A ZDO outside the set that names one of the cars as its VR_Follower0 is coupled
                // ahead of the consist, so the walk did not start at the front.
                if (!cars.Contains(zdo.m_uid) &&
                    (cars.Contains(zdo.GetZDOID("VR_Follower0")) ||
                     persistentIds.Contains(zdo.GetString("VR_Follower0_persistentId",
                         string.Empty)))) return false;
            }
            if (stopwatch.ElapsedMilliseconds > 50L)
                return false;
            List<Player> players = Player.GetAllPlayers();
            if (Player.m_localPlayer == null ||
                !players.Contains(Player.m_localPlayer) ||
                players.Count > 65)
                return false;
            // A player whose body bounds cannot be measured makes clearance unprovable, so the
            // whole release is refused.
            foreach (Player player in players)
            {
                CapsuleCollider body = player == null ? null
                    : player.GetComponent<CapsuleCollider>();
                if (player == null || player.IsTeleporting() ||
                    body == null || !body.enabled || body.isTrigger ||
                    !body.gameObject.activeInHierarchy ||
                    !EmptyTrainWorldSnapshot.Finite(body.bounds.center) ||
                    !EmptyTrainWorldSnapshot.Finite(body.bounds.size) ||
                    body.bounds.size.x <= 0f || body.bounds.size.y <= 0f ||
                    body.bounds.size.z <= 0f) return false;
                foreach (Bounds region in regions)
                    if (region.Intersects(body.bounds))
                    {
                        reason = "A player is inside or too close to the " +
                            "train. Everyone must step clear before summoning.";
                        return false;
                    }
            }
            // Ownership changes only if the host's expiry has not passed after all the checks
            // above.
            if (ZNet.instance.GetTime().Ticks > expires) return false;
            // Every roster ZDO must be unowned or owned here before any is released, so the
            // release is not left half done because of another owner.
            foreach (ZDO zdo in roster.Values)
                if (zdo.GetOwner() != 0 && !zdo.IsOwner()) return false;
            List<ZDO> owners = new List<ZDO>();
            long session = ZDOMan.GetSessionID();
            try
            {
                foreach (ZDO zdo in roster.Values)
                {
                    // Only locally owned ZDOs are set to owner 0, but unowned ones are still
                    // reported so the host's id check covers the whole roster.
                    if (zdo.IsOwner()) { owners.Add(zdo); zdo.SetOwner(0); }
                    releasedIds.Add(zdo.m_uid);
                }
                // Each roster ZDO is force-sent so the host can see the owner change its Update
                // waits for.
                foreach (ZDO zdo in roster.Values)
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
            catch (Exception)
            {
                // Restores this session as owner of every ZDO that is still unowned, and reports
                // nothing released.
                foreach (ZDO zdo in owners) if (zdo.GetOwner() == 0) zdo.SetOwner(session);
                releasedIds.Clear();
                reason = "The ownership handoff failed and was cancelled. No " +
                    "train was moved.";
                return false;
            }
            reason = "Stopped empty train released for a fresh host-side " +
                "summon check.";
            return true;
        }

        /// <summary>
        /// Succeeds for an instantiated part this client owns or that is unowned, whose prefab car
        /// status matches isCar and whose snapshot record passes the identity, kind and summon
        /// checks. actual grows to cover its own solid colliders.
        /// </summary>
        private static bool TryPart(ZDO zdo, bool isCar, out GameObject obj,
            out Bounds actual)
        {
            actual = new Bounds();
            obj = ZNetScene.instance.FindInstance(zdo.m_uid);
            ZNetView view = obj != null ? obj.GetComponent<ZNetView>() : null;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (obj == null || view == null || !view.IsValid() ||
                view.GetZDO() != zdo ||
                (zdo.GetOwner() != 0 && !view.IsOwner()) ||
                prefab == null ||
                (prefab.GetComponent<TrainCar>() != null) != isCar)
                return false;
            EmptyTrainWorldSnapshot.Record record =
                new EmptyTrainWorldSnapshot.Record(zdo, prefab, false);
            if (!record.BoundsKnown || record.Identity.Length == 0 ||
                record.Identity.Length > 128 || record.IsRail ||
                record.IsWard || record.IsSwitch ||
                record.IsMounted != !isCar ||
                !LoadedTrainSummon.Validate(record, obj, out _))
                return false;
            actual = record.WorldBounds;
            foreach (Collider collider in
                obj.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders under a nested ZNetView belong elsewhere and are skipped.
                if (collider.isTrigger ||
                    collider.GetComponentInParent<ZNetView>() != view)
                    continue;
                if (!collider.enabled) return false;
                if (!collider.gameObject.activeInHierarchy)
                {
                    // An inactive solid collider is allowed only as an inactive container variant,
                    // and then it adds no bounds.
                    if (!AnimatedFurnitureBounds.IsInactiveContainerVariant(
                            obj, collider)) return false;
                    continue;
                }
                actual.Encapsulate(collider.bounds);
            }
            return EmptyTrainWorldSnapshot.Finite(actual.center) &&
                EmptyTrainWorldSnapshot.Finite(actual.size);
        }

        private static bool Stopped(ZDO zdo)
        {
            // The NaN defaults make missing speed or throttle values fail, because Mathf.Abs(NaN)
            // <= 0.01f is false.
            return zdo.GetBool("VR_HasTrainState", false) &&
                !TrainConsist.HasSwitchReference(zdo, "VR_CalledStation") &&
                Mathf.Abs(zdo.GetFloat("VR_RailSpeed", float.NaN)) <= 0.01f &&
                Mathf.Abs(zdo.GetFloat("VR_RequestedThrottle", float.NaN)) <= 0.01f;
        }

        private static bool Ready(ZNetPeer peer)
        {
            // Needs an RPC object, a ready handshake and a live connection; a null peer returns
            // false.
            return peer?.m_rpc != null && peer.IsReady() &&
                peer.m_rpc.IsConnected();
        }

        private static void Finish(Pending pending, bool released, string reason)
        {
            pending.Released = released;
            pending.Reason = reason;
            // Set last so a poller that sees Complete already has the result and reason.
            pending.Complete = true;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class InstallService
        {
            /// <summary>
            /// Adds the service to each ZNetScene on Awake, at most once per object.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance != null &&
                    __instance.GetComponent<EmptyTrainOwnerRelease>() == null)
                    __instance.gameObject.AddComponent<EmptyTrainOwnerRelease>();
            }
        }

        /// <summary>
        /// If the private field is not found this is null, and every owner-side release then
        /// refuses.
        /// </summary>
        private static readonly FieldInfo ObjectsField =
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    }
}
