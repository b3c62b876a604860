/*
 * Lets a non-server client confirm with the server that a mounted child object recorded on a
 * parent row is really absent. RequestConfirmation sends a routed request at most once per second
 * per parent/child pair; the server's HandleRequest answers only the parent's owner, and the
 * client's HandleResponse stores a ten-second authorization after rechecking the same conditions
 * locally. ConsumeConfirmation then takes that authorization once. Registration is redone lazily
 * whenever ZRoutedRpc.instance changes, clearing both tables, and is also attempted after
 * ZNet.Awake.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// The ZNet.Awake postfix gives registration an early chance; if ZRoutedRpc.instance is null
    /// then, the later calls through EnsureRegistered retry it.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class MountedChildAbsenceProtocol
    {
        /// <summary>
        /// Versioned names; client and server must use identical strings for the routed calls to
        /// match.
        /// </summary>
        private const string RequestRpc = "ValheimRailway_MountedChildAbsentRequest_v1";
        private const string ResponseRpc = "ValheimRailway_MountedChildAbsentResponse_v1";
        /// <summary>
        /// Seconds between repeated requests for the same pair, measured on realtimeSinceStartup.
        /// </summary>
        private const float RequestRetryInterval = 1f;
        /// <summary>
        /// Seconds a server confirmation stays usable after it arrives.
        /// </summary>
        private const float AuthorizationLifetime = 10f;

        /// <summary>
        /// Both tables are keyed by parent/child pair; LastRequestAt throttles requests and
        /// Authorizations holds expiry times.
        /// </summary>
        private static readonly Dictionary<MountTuple, float> LastRequestAt = new Dictionary<MountTuple, float>();
        private static readonly Dictionary<MountTuple, float> Authorizations = new Dictionary<MountTuple, float>();
        /// <summary>
        /// The routed-RPC instance the handlers were registered on, compared by reference to detect
        /// a new one.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;

        [HarmonyPostfix]
        private static void RegisterForWorld()
        {
            EnsureRegistered();
        }

        internal static void RequestConfirmation(ZDOID parentId, ZDOID childId)
        {
            ZNet world = ZNet.instance;
            // Only clients ask; on the server, with a none id, or before registration the call
            // does nothing.
            if (parentId.IsNone() || childId.IsNone() || world == null || world.IsServer() || !EnsureRegistered())
                return;

            MountTuple tuple = new MountTuple(parentId, childId);
            float now = Time.realtimeSinceStartup;
            // For example a request at t=5.0 blocks repeats until t=6.0, when the difference is no
            // longer under 1.
            if (LastRequestAt.TryGetValue(tuple, out float lastRequest) && now - lastRequest < RequestRetryInterval)
                return;

            LastRequestAt[tuple] = now;
            // The server answers only when this client still owns the parent
            // row, the parent still names this child, and the child row is
            // absent on the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, parentId, childId);
        }

        /// <summary>
        /// Returns true at most once per authorization: the entry and its retry timestamp are
        /// removed before the expiry check, so an expired entry is also discarded and a new request
        /// may be sent at once.
        /// </summary>
        internal static bool ConsumeConfirmation(ZDOID parentId, ZDOID childId)
        {
            ZNet world = ZNet.instance;
            if (parentId.IsNone() || childId.IsNone() || world == null || world.IsServer() || !EnsureRegistered())
                return false;

            MountTuple tuple = new MountTuple(parentId, childId);
            if (!Authorizations.TryGetValue(tuple, out float expiry))
                return false;

            Authorizations.Remove(tuple);
            LastRequestAt.Remove(tuple);
            return Time.realtimeSinceStartup <= expiry;
        }

        /// <summary>
        /// Drops any pending throttle or authorization for the pair; unlike the other entry points
        /// it checks neither side nor registration.
        /// </summary>
        internal static void Forget(ZDOID parentId, ZDOID childId)
        {
            MountTuple tuple = new MountTuple(parentId, childId);
            LastRequestAt.Remove(tuple);
            Authorizations.Remove(tuple);
        }

        /// <summary>
        /// Returns false when no routed-RPC instance exists, which turns request and consume calls
        /// into no-ops.
        /// </summary>
        private static bool EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return false;
            if (ReferenceEquals(_registeredRpc, rpc))
                return true;

            // New routed-RPC identities and their retry/authorization state
            // must not bridge a world rejoin or another world boundary.
            LastRequestAt.Clear();
            Authorizations.Clear();
            rpc.Register<ZDOID, ZDOID>(RequestRpc, HandleRequest);
            rpc.Register<ZDOID, ZDOID>(ResponseRpc, HandleResponse);
            _registeredRpc = rpc;
            return true;
        }

        /// <summary>
        /// Server side: answers only a connected peer that owns the parent row, when the parent
        /// still lists the child and no child row exists; a pair naming the same id twice is
        /// ignored. No answer means the client gets no authorization.
        /// </summary>
        private static void HandleRequest(long sender, ZDOID parentId, ZDOID childId)
        {
            ZNet world = ZNet.instance;
            ZDOMan zdos = ZDOMan.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (world == null || zdos == null || rpc == null || !world.IsServer() ||
                parentId.IsNone() || childId.IsNone() || parentId == childId || world.GetPeer(sender) == null)
                return;

            ZDO parent = zdos.GetZDO(parentId);
            if (parent == null || parent.GetOwner() != sender ||
                !TrainCar.HasPersistedMountedChild(parent, childId) || zdos.GetZDO(childId) != null)
                return;

            // Sent back only to the requesting peer.
            rpc.InvokeRoutedRPC(sender, ResponseRpc, parentId, childId);
        }

        private static void HandleResponse(long sender, ZDOID parentId, ZDOID childId)
        {
            ZNet world = ZNet.instance;
            ZDOMan zdos = ZDOMan.instance;
            if (world == null || zdos == null || world.IsServer() || parentId.IsNone() || childId.IsNone())
                return;

            // Client side: the reply is accepted only from the server peer, and only while this
            // client still owns the parent, the parent still lists the child and no child row
            // exists locally.
            ZNetPeer expectedServer = world.GetServerPeer();
            ZDO parent = zdos.GetZDO(parentId);
            if (expectedServer == null || expectedServer.m_uid != sender || parent == null || !parent.IsOwner() ||
                !TrainCar.HasPersistedMountedChild(parent, childId) || zdos.GetZDO(childId) != null)
                return;

            // Overwrites any earlier expiry, so a late duplicate response restarts the ten-second
            // window.
            Authorizations[new MountTuple(parentId, childId)] = Time.realtimeSinceStartup + AuthorizationLifetime;
        }

        /// <summary>
        /// Key for both tables; equality is ordered, so (a,b) and (b,a) are distinct keys.
        /// </summary>
        private readonly struct MountTuple : IEquatable<MountTuple>
        {
            internal MountTuple(ZDOID parentId, ZDOID childId)
            {
                ParentId = parentId;
                ChildId = childId;
            }

            private ZDOID ParentId { get; }
            private ZDOID ChildId { get; }

            public bool Equals(MountTuple other) { return ParentId == other.ParentId && ChildId == other.ChildId; }
            public override bool Equals(object obj) { return obj is MountTuple other && Equals(other); }
            public override int GetHashCode()
            {
                unchecked { return (ParentId.GetHashCode() * 397) ^ ChildId.GetHashCode(); }
            }
        }
    }
}
