/*
 * Gathers evidence of where every player is, so the host can decide whether an empty train can be
 * moved without anyone on it or near it. A Harmony postfix on the server's player-data RPC records
 * a timestamped receipt per connection, holding the peer's reported reference position and
 * identity. TryCapture builds a Snapshot of occupants from the host player and every connected
 * peer, and requires a fresh matching receipt and consistent ids for each peer.
 * Snapshot.IsStillValid captures again and compares the result with the stored occupants.
 * CanRelocate tests the source and destination bounds against each occupant's clearance box and
 * streaming range. The static receipt table is cleared whenever the server instance or world id
 * changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimRailway.Rails
{
    // Native reference receipts are matched to the current peer/character/owner
    // and timestamped on the same host; every ready or loaded player then
    // contributes a clearance envelope.
    internal static class EmptyTrainSummonEvidence
    {
        /// <summary>
        /// This caps how many peers are considered. Above it, receipt recording clears the table
        /// and capture fails.
        /// </summary>
        internal const int MaximumPeers = 64;
        internal const int MaximumBounds = 4096;
        /// <summary>
        /// Measured in seconds of realtimeSinceStartup. It limits both the age of a peer's receipt
        /// and the age of a whole Snapshot.
        /// </summary>
        internal const float MaximumReceiptAge = 3.0f;
        /// <summary>
        /// This is added to every streaming exclusion. It is also the XZ margin used around players
        /// who have no loaded collision capsule.
        /// </summary>
        internal const float MaximumPositionDisagreement = 32.0f;
        /// <summary>
        /// The padding applies on each side, so it is doubled when passed to Bounds.Expand, which
        /// grows the total size.
        /// </summary>
        private const float PlayerClearancePadding = 0.5f;
        /// <summary>
        /// Keyed by the connection's RPC object, so each connection has at most one receipt, and
        /// the latest report replaces the previous one.
        /// </summary>
        private static readonly Dictionary<ZRpc, Receipt> Receipts = new Dictionary<ZRpc, Receipt>();
        /// <summary>
        /// ResetForSession compares this server instance and world id to detect a new session.
        /// </summary>
        private static ZNet _session;
        private static long _world;

        /// <summary>
        /// Copies the peer's identity and reference position when the report arrives, so capture
        /// can detect a peer that has since changed.
        /// </summary>
        private sealed class Receipt
        {
            internal readonly ZNetPeer Peer;
            internal readonly ZDOID Character;
            internal readonly long Player;
            internal readonly long Owner;
            internal readonly Vector3 Reference;
            internal readonly float Time;
            internal Receipt(ZNetPeer peer)
            {
                Peer = peer; Character = peer.m_characterID; Player = peer.m_playerID; Owner = peer.m_uid;
                Reference = peer.m_refPos; Time = UnityEngine.Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// One player as seen at capture time. A loaded player has a padded capsule box; an
        /// unloaded one has a coarse box around the saved position.
        /// </summary>
        internal sealed class Occupant
        {
            internal readonly ZNetPeer Peer;
            internal readonly ZDO Character;
            internal readonly ZDOID CharacterId;
            internal readonly long PlayerId;
            internal readonly long Owner;
            internal readonly Vector3 Position;
            internal readonly Vector3 Reference;
            internal readonly Bounds CapsuleBounds;
            internal readonly float StreamExclusion;
            internal readonly bool Loaded;
            internal Occupant(ZNetPeer peer, ZDO character, long playerId, Vector3 position, Vector3 reference, Bounds capsule, float streamExclusion, bool loaded)
            {
                Peer = peer; Character = character; CharacterId = character.m_uid; PlayerId = playerId;
                Owner = character.GetOwner(); Position = position; Reference = reference;
                CapsuleBounds = capsule; StreamExclusion = streamExclusion; Loaded = loaded;
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
        private static class NativeReferenceReceiptPatch
        {
            /// <summary>
            /// Runs after the other postfixes and only when the original RPC handler ran. Any
            /// exception clears every receipt, so capture then fails until fresh reports arrive.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNet __instance, ZRpc rpc, bool __runOriginal)
            {
                try { RecordReceipt(__instance, rpc, __runOriginal); }
                catch (Exception) { Receipts.Clear(); }
            }

            private static void RecordReceipt(ZNet __instance, ZRpc rpc, bool __runOriginal)
            {
                if (!__runOriginal || __instance == null || !__instance.IsServer() || rpc == null) return;
                ResetForSession(__instance);
                List<ZNetPeer> peers = __instance.GetPeers();
                // If the peer list is missing or over the cap, the receipts are cleared rather
                // than left partial.
                if (peers == null || peers.Count > MaximumPeers) { Receipts.Clear(); return; }
                foreach (ZNetPeer peer in peers)
                {
                    // Only the peer whose connection sent this RPC is handled, and the method
                    // returns after the first match.
                    if (peer == null || peer.m_rpc != rpc) continue;
                    // A peer that is not ready, is disconnected, or reports a non-finite position
                    // loses any earlier receipt instead of keeping a stale one.
                    if (!peer.IsReady() || !peer.m_rpc.IsConnected() || !Finite(peer.m_refPos))
                    {
                        Receipts.Remove(rpc);
                    }
                    else
                    {
                        // A new connection arriving when the table is full clears every entry,
                        // rather than evicting a single one.
                        if (!Receipts.ContainsKey(rpc) && Receipts.Count >= MaximumPeers) Receipts.Clear();
                        Receipts[rpc] = new Receipt(peer);
                    }
                    return;
                }
            }
        }

        internal sealed class Snapshot
        {
            private readonly ZNet _server;
            private readonly ZDOMan _manager;
            private readonly long _world;
            private readonly float _capturedAt;
            private readonly List<Occupant> _occupants;
            internal Snapshot(ZNet server, ZDOMan manager, long world, float capturedAt, List<Occupant> occupants)
            { _server = server; _manager = manager; _world = world; _capturedAt = capturedAt; _occupants = occupants; }

            /// <summary>
            /// Fails if the server, ZDO manager or world has changed, or if the clock has gone
            /// backwards or more than 3 seconds have passed. Otherwise it captures again and
            /// requires the same occupants.
            /// </summary>
            internal bool IsStillValid(out string reason)
            {
                if (!ReferenceEquals(ZNet.instance, _server) || !ReferenceEquals(ZDOMan.instance, _manager) || !_server.IsServer() ||
                    _server.GetWorldUID() != _world || Time.realtimeSinceStartup < _capturedAt ||
                    Time.realtimeSinceStartup - _capturedAt > MaximumReceiptAge)
                    return Fail("The host/world or empty-train evidence expired before commit.", out reason);
                if (!TryCapture(out Snapshot now, out reason)) return false;
                // Occupants are matched by character id. Every field must agree, within 0.01 for
                // stream exclusion and a squared distance of 0.0025 (5 cm) for each vector.
                if (now._occupants.Count != _occupants.Count) return Fail("Player membership changed before commit.", out reason);
                foreach (Occupant before in _occupants)
                {
                    Occupant after = null;
                    foreach (Occupant candidate in now._occupants)
                        if (candidate.CharacterId == before.CharacterId) { after = candidate; break; }
                    if (after == null || !ReferenceEquals(after.Peer, before.Peer) ||
                        !ReferenceEquals(after.Character, before.Character) || after.Owner != before.Owner ||
                        after.PlayerId != before.PlayerId || after.Loaded != before.Loaded ||
                        Math.Abs(after.StreamExclusion - before.StreamExclusion) > 0.01f ||
                        (after.Position - before.Position).sqrMagnitude > 0.0025f ||
                        (after.Reference - before.Reference).sqrMagnitude > 0.0025f ||
                        (after.CapsuleBounds.center - before.CapsuleBounds.center).sqrMagnitude > 0.0025f ||
                        (after.CapsuleBounds.size - before.CapsuleBounds.size).sqrMagnitude > 0.0025f)
                        return Fail("A player moved, changed character or streaming state while the summon was being prepared.", out reason);
                }
                reason = string.Empty; return true;
            }

            internal bool CanRelocate(IReadOnlyList<Bounds> source, IReadOnlyList<Bounds> destination, out string reason)
            {
                return CanRelocateCore(source, destination, false, out reason);
            }

            internal bool CanRelocateLoaded(IReadOnlyList<Bounds> source, IReadOnlyList<Bounds> destination, out string reason)
            {
                return CanRelocateCore(source, destination, true, out reason);
            }

            /// <summary>
            /// For a loaded source, it fails if a source box meets a capsule box, or if an unloaded
            /// player is within 32 units in XZ. For an unloaded source, it fails if any player is
            /// inside their own streaming exclusion around the source. The destination always gets
            /// the loaded-style tests, and then a loaded-area check on its corners.
            /// </summary>
            private bool CanRelocateCore(IReadOnlyList<Bounds> source, IReadOnlyList<Bounds> destination, bool loadedSource, out string reason)
            {
                if (!CheckBoundsList(source, out reason) || !CheckBoundsList(destination, out reason) || !IsStillValid(out reason)) return false;
                foreach (Occupant o in _occupants)
                {
                    foreach (Bounds b in source)
                    {
                        if (loadedSource)
                        {
                            if (b.Intersects(o.CapsuleBounds))
                                return Fail("Someone is aboard or too close to the train. Everyone must step clear before summoning.", out reason);
                            // An unloaded player has no live capsule, so a player within 32 units
                            // in XZ is refused as too uncertain.
                            if (!o.Loaded && (InsideExpandedXZ(b, o.Position, MaximumPositionDisagreement) || InsideExpandedXZ(b, o.Reference, MaximumPositionDisagreement)))
                                return Fail("A nearby player's live position is unavailable. Wait until everyone is clear of the train.", out reason);
                        }
                        else if (InsideExpandedXZ(b, o.Position, o.StreamExclusion) || InsideExpandedXZ(b, o.Reference, o.StreamExclusion))
                            return Fail("The source train is within a player's streaming/rider range; only a wholly unloaded empty train can be summoned.", out reason);
                    }
                    foreach (Bounds b in destination)
                    {
                        if (b.Intersects(o.CapsuleBounds)) return Fail("The destination overlaps a player's clearance envelope. Everyone, including the caller, must step clear.", out reason);
                        if (!o.Loaded && (InsideExpandedXZ(b, o.Position, MaximumPositionDisagreement) || InsideExpandedXZ(b, o.Reference, MaximumPositionDisagreement)))
                            return Fail("A nearby destination peer has no loaded character collision evidence.", out reason);
                    }
                }
                // The four XZ corners of each destination box are tested at its centre height. Bit
                // 0 of i picks min.x or max.x and bit 1 picks min.z or max.z, so i=3 is (max.x,
                // max.z).
                foreach (Bounds b in destination)
                {
                    Vector3 min = b.min, max = b.max;
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, b.center.y, (i & 2) == 0 ? min.z : max.z);
                        if (!ZNetScene.InActiveArea(corner, _server.GetReferencePosition()) || !ZoneSystem.instance.IsZoneLoaded(corner))
                            return Fail("Every part of the destination train must be inside the host's currently loaded area.", out reason);
                    }
                }
                reason = string.Empty; return true;
            }
        }

        /// <summary>
        /// Any exception while reading player state becomes an ordinary failure with a retry
        /// message.
        /// </summary>
        internal static bool TryCapture(out Snapshot snapshot, out string reason)
        {
            try { return TryCaptureCore(out snapshot, out reason); }
            catch (Exception) { snapshot = null; return Fail("The complete player evidence could not be read safely. Try again after all players finish loading.", out reason); }
        }

        private static bool TryCaptureCore(out Snapshot snapshot, out string reason)
        {
            // A server, ZDO manager, scene, zone system and a living local player who is not
            // teleporting are all required.
            snapshot = null; ZNet server = ZNet.instance; ZDOMan manager = ZDOMan.instance; Player local = Player.m_localPlayer;
            if (server == null || !server.IsServer() || manager == null || ZNetScene.instance == null || ZoneSystem.instance == null || local == null || local.IsDead() || local.IsTeleporting())
                return Fail("An active, living local host and loaded world are required for an empty-train summon.", out reason);
            ResetForSession(server);
            List<ZNetPeer> peers = server.GetConnectedPeers();
            if (peers == null || peers.Count > MaximumPeers) return Fail("Peer coverage exceeds the empty-summon safety budget.", out reason);
            float now = Time.realtimeSinceStartup;
            if (!Finite(now)) return Fail("The host's real-time clock is unavailable.", out reason);
            List<Occupant> occupants = new List<Occupant>(peers.Count + 1);
            HashSet<ZDOID> ids = new HashSet<ZDOID>(); HashSet<long> players = new HashSet<long>(); HashSet<long> owners = new HashSet<long>();
            Dictionary<ZDOID, Player> loadedPlayers = new Dictionary<ZDOID, Player>();
            // Maps every loaded Player by character ZDO id and rejects duplicates. The limit of
            // MaximumPeers + 1 allows for the host.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) return Fail("A loaded player record is incomplete.", out reason);
                ZNetView view = player.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || loadedPlayers.ContainsKey(view.GetZDO().m_uid)) return Fail("A loaded player has missing or duplicate network identity.", out reason);
                loadedPlayers.Add(view.GetZDO().m_uid, player);
                if (loadedPlayers.Count > MaximumPeers + 1) return Fail("Loaded player coverage exceeds the safety budget.", out reason);
            }
            ZNetView localView = local.GetComponent<ZNetView>();
            // The host's character must be owned locally and be the character the server reports
            // as the local player.
            if (localView == null || !localView.IsValid() || !localView.IsOwner() || localView.GetZDO().m_uid != server.LocalPlayerCharacterID)
                return Fail("The host character has incomplete network identity.", out reason);
            // The host occupant has no peer. It uses the server's reference position and synced
            // simulation distance, and is added first.
            if (!TryOccupant(null, localView.GetZDO(), local.GetPlayerID(), ZNet.GetUID(), server.GetReferencePosition(), server.GetSyncedSimulationDistance(), loadedPlayers, out Occupant localOccupant, out reason)) return false;
            occupants.Add(localOccupant); ids.Add(localOccupant.CharacterId); players.Add(localOccupant.PlayerId); owners.Add(localOccupant.Owner);
            foreach (ZNetPeer p in peers)
            {
                // A peer that is not fully in-game fails the whole capture instead of being
                // skipped, so the snapshot covers every connection.
                if (p == null || !p.IsReady() || p.m_rpc == null || !p.m_rpc.IsConnected() || p.m_uid == 0 || p.m_server ||
                    p.m_characterID.IsNone() || p.m_playerID == 0)
                    return Fail("A player is connecting, disconnecting or missing character identity. Try again once everyone is fully in-game.", out reason);
                // The receipt must be the same peer object with the same character, player and
                // uid, between 0 and 3 seconds old. Its reference must also lie within 0.01 units
                // of the current one (squared distance 0.0001).
                if (!Receipts.TryGetValue(p.m_rpc, out Receipt receipt) || !ReferenceEquals(receipt.Peer, p) || receipt.Character != p.m_characterID ||
                    receipt.Player != p.m_playerID || receipt.Owner != p.m_uid || now < receipt.Time || now - receipt.Time > MaximumReceiptAge ||
                    !Finite(p.m_refPos) || (receipt.Reference - p.m_refPos).sqrMagnitude > 0.0001f)
                    return Fail("A peer's native position report is missing, stale or belongs to a different character. Wait for fresh reports.", out reason);
                ZDO zdo = manager.GetZDO(p.m_characterID);
                if (zdo == null || !TryOccupant(p, zdo, p.m_playerID, p.m_uid, p.m_refPos, p.m_simulationDistance, loadedPlayers, out Occupant occupant, out reason))
                {
                    if (zdo == null) reason = "A connected peer's persistent character is unavailable.";
                    return false;
                }
                // HashSet.Add returns false for a duplicate. Because the host is added first, a
                // peer that shares the host's character, player or owner also fails.
                if (!ids.Add(occupant.CharacterId) || !players.Add(occupant.PlayerId) || !owners.Add(occupant.Owner))
                    return Fail("Duplicate or foreign peer character identity prevents an empty-train proof.", out reason);
                occupants.Add(occupant);
            }
            // Every loaded Player must match an occupant, so a loaded character that belongs to no
            // connection fails.
            foreach (ZDOID id in loadedPlayers.Keys)
                if (!ids.Contains(id)) return Fail("A loaded player is not accounted for by the complete host/peer snapshot.", out reason);
            snapshot = new Snapshot(server, manager, server.GetWorldUID(), now, occupants); reason = string.Empty; return true;
        }

        internal static bool CheckBoundsList(IReadOnlyList<Bounds> bounds, out string reason)
        {
            // A valid list holds between 1 and 4096 boxes.
            if (bounds == null || bounds.Count == 0 || bounds.Count > MaximumBounds)
                return Fail("Train bounds are missing or exceed the safety budget.", out reason);
            foreach (Bounds b in bounds) if (!ValidBounds(b)) return Fail("Train bounds contain invalid or excessively large geometry.", out reason);
            reason = string.Empty; return true;
        }
        internal static bool ValidBounds(Bounds bounds)
        { return Finite(bounds.center) && Finite(bounds.size) && bounds.size.x > 0 && bounds.size.y > 0 && bounds.size.z > 0 && bounds.size.x <= 512 && bounds.size.y <= 512 && bounds.size.z <= 512; }
        /// <summary>
        /// Height is ignored. The margin widens each side, so a box spanning x from 0 to 10 with a
        /// margin of 5 accepts x from -5 to 15.
        /// </summary>
        private static bool InsideExpandedXZ(Bounds bounds, Vector3 point, float margin) { return point.x >= bounds.min.x - margin && point.x <= bounds.max.x + margin && point.z >= bounds.min.z - margin && point.z <= bounds.max.z + margin; }
        internal static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool Fail(string message, out string reason) { reason = message; return false; }

        private static bool TryOccupant(ZNetPeer peer, ZDO character, long playerId, long owner, Vector3 reference, SimulationDistance simulation, Dictionary<ZDOID, Player> loadedPlayers, out Occupant result, out string reason)
        {
            result = null;
            GameObject prefab = ZNetScene.instance.GetPrefab(character.GetPrefab());
            Vector3 position = character.GetPosition();
            // The character ZDO's owner and stored playerID must match. Its prefab must have a
            // Player component, and the saved position must lie within 32 units of the reference
            // (1024 squared).
            if (playerId == 0 || owner == 0 || character.GetOwner() != owner || character.GetLong("playerID", 0L) != playerId || prefab == null || prefab.GetComponent<Player>() == null || !Finite(position) || !Finite(reference) || (position - reference).sqrMagnitude > 1024.0f)
                return Fail("Player ownership, prefab or persistent/reference-position agreement is unknown.", out reason);
            float zone = ZoneSystem.instance.m_zoneSize; int near = simulation.NearSimulationDistance, far = simulation.FarSimulationDistance;
            if (!Finite(zone) || zone <= 0 || zone > 256 || near < 1 || near > 16 || far < 0 || far > 16)
                return Fail("A player's negotiated streaming range is unknown or unsupported.", out reason);
            // Worked example: with zone 64, near 2 and far 3, the formula gives (2+3+1)*64 = 384.
            // The larger of 128 and 384 is 384, plus 32 gives 416. With near 1, far 0 and zone 64,
            // the minimum of 128 applies, giving 160.
            float exclusion = Math.Max(128.0f, (near + far + 1) * zone) + MaximumPositionDisagreement; bool loaded = loadedPlayers.TryGetValue(character.m_uid, out Player player);
            // A default box 1.5 wide and 2.8 tall, centred 1.1 units above the saved position.
            Bounds bounds = new Bounds(position + Vector3.up * 1.1f, new Vector3(1.5f, 2.8f, 1.5f));
            if (loaded)
            {
                // A loaded player's live transform must be within 4 units (16 squared) of the
                // saved position. That live transform then replaces the saved position.
                if (player == null || player.IsDead() || player.IsTeleporting() || player.GetPlayerID() != playerId || !Finite(player.transform.position) || (player.transform.position - position).sqrMagnitude > 16.0f)
                    return Fail("A loaded player's actual pose is unavailable or disagrees with persistent identity.", out reason);
                position = player.transform.position;
                CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
                if (capsule == null || !capsule.enabled || !capsule.gameObject.activeInHierarchy || capsule.isTrigger || !ValidBounds(capsule.bounds))
                    return Fail("A loaded player's collision capsule is unknown.", out reason);
                // The capsule bounds grow by 1 in total, which is 0.5 per side.
                bounds = capsule.bounds; bounds.Expand(PlayerClearancePadding * 2f);
            }
            else bounds.Expand(64f);
            result = new Occupant(peer, character, playerId, position, reference, bounds, exclusion, loaded); reason = string.Empty; return true;
        }

        private static void ResetForSession(ZNet session)
        {
            long uid = session.GetWorldUID();
            // Receipts from an earlier server instance or world are discarded the first time a new
            // session is seen.
            if (ReferenceEquals(_session, session) && _world == uid) return;
            _session = session; _world = uid; Receipts.Clear();
        }
    }
}
