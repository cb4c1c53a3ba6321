/*
 * Runs a server-authoritative protocol for temporal domains over Valheim's routed RPCs. A client
 * calls Request to switch a field on or off. The server checks the sender, peer capability and the
 * request gate in ReceiveRequest, fixes a quantized center per owner and field, stamps the current
 * settings and a precedence rank into a TemporalFieldPacket, and broadcasts it. Each peer's
 * ReceiveEffective accepts that packet only from the expected authority and passes it to Registry
 * and TemporalDomainPresentation. Tick must be called regularly: it rebinds to a new RPC instance,
 * resetting all shared static state, and publishes capability and expires or prunes stale entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Torrinor.Core.Temporal;

namespace Torrinor.Integrations.SuperViking.TemporalFields
{
    /// <summary>
    /// Server-authoritative discovery and effective-state distribution for
    /// authenticated local temporal-domain requests.
    /// </summary>
    internal static class TemporalFieldNetwork
    {
        /// <summary>
        /// Peers must register the same method-name strings for these routed calls to reach a
        /// handler, so the version suffixes act as a protocol gate.
        /// </summary>
        private const string RequestRpc = "Torrinor_TemporalDomainRequest_v4";
        private const string EffectiveRpc = "Torrinor_TemporalDomainEffective_v4";
        private const string CapabilityRpc = "Torrinor_TemporalCapability_v1";

        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; EnsureRegistered compares it by
        /// reference to notice a new session.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        private static ManualLogSource _log;
        /// <summary>
        /// Starts at 1 and rises by one each time RefreshPolicyRevision sees the settings
        /// fingerprint change; it is sent in each effective packet.
        /// </summary>
        private static int _policyRevision = 1;
        /// <summary>
        /// Null until the first refresh, so the first fingerprint is recorded without bumping the
        /// revision.
        /// </summary>
        private static string _policyFingerprint;
        /// <summary>
        /// Server-side map from remote peer UID to the unscaled time of its last compatible
        /// capability report; AllPeersCompatible judges freshness from that age.
        /// </summary>
        private static readonly Dictionary<long, float> CompatiblePeers = new Dictionary<long, float>();
        /// <summary>
        /// Center of each active domain keyed by owner UID and field id, so repeated activations
        /// keep the position chosen at the first activation instead of following the player.
        /// </summary>
        private static readonly Dictionary<DomainKey, DomainAnchor> DomainAnchors = new Dictionary<DomainKey, DomainAnchor>();
        /// <summary>
        /// Effective domains received from the authority; TemporalProjectileSimulation also reads
        /// it to evaluate projectiles.
        /// </summary>
        internal static readonly TemporalFieldRegistry Registry = new TemporalFieldRegistry();
        private static readonly TemporalAuthorityRequestGate RequestGate = new TemporalAuthorityRequestGate();
        /// <summary>
        /// Diagnostic counters, logged and zeroed by Shutdown.
        /// </summary>
        private static long _requests;
        private static long _effectiveSent;
        private static long _effectiveReceived;
        private static long _requestsAccepted;
        private static long _requestsRejected;
        /// <summary>
        /// Throttle deadlines in unscaled time; zero makes the next Tick act at once.
        /// </summary>
        private static float _nextPeerReconcileAt;
        private static float _nextCapabilityAt;

        /// <summary>
        /// Equality uses the full 64-bit owner, while the hash uses only its low 32 bits (the int
        /// cast) times 397, XOR the field id; a collision only costs lookup speed.
        /// </summary>
        private struct DomainKey : IEquatable<DomainKey>
        {
            internal long Owner;
            internal int Field;
            public bool Equals(DomainKey other) { return Owner == other.Owner && Field == other.Field; }
            public override bool Equals(object value) { return value is DomainKey && Equals((DomainKey)value); }
            public override int GetHashCode() { return ((int)Owner * 397) ^ Field; }
        }

        private sealed class DomainAnchor
        {
            internal TemporalPoint Center;
            internal float ExpiresAt;
        }

        internal static void Initialize(ManualLogSource log) { _log = log; }

        /// <summary>
        /// Per-frame driver. Registry, presentation and gate expiry run on every peer each call;
        /// peer reconciliation runs only on the server and at most once per second.
        /// </summary>
        internal static void Tick()
        {
            EnsureRegistered();
            PublishCapability();
            Registry.Expire(Time.unscaledTime);
            TemporalDomainPresentation.Tick();
            RequestGate.Expire(Time.unscaledTime);
            if (ZNet.instance != null && ZNet.instance.IsServer() &&
                Time.unscaledTime >= _nextPeerReconcileAt)
            {
                _nextPeerReconcileAt = Time.unscaledTime + 1f;
                // Drops gate, capability and anchor entries for peers that have left. Keys are
                // collected into a list first because a Dictionary can't be modified while it is
                // enumerated.
                RequestGate.RemoveDisconnected(IsKnownPeer);
                var removed = new List<long>();
                foreach (var peer in CompatiblePeers.Keys) if (!IsKnownPeer(peer)) removed.Add(peer);
                foreach (var peer in removed) CompatiblePeers.Remove(peer);
                PruneDomainAnchors(Time.unscaledTime);
            }
        }

        /// <summary>
        /// Client entry point. True means the request was sent, not accepted; the outcome arrives
        /// later through ReceiveEffective. Wire order is protocol 4, field id, sequence, active
        /// flag, and it must match the reads in ReceiveRequest.
        /// </summary>
        internal static bool Request(int fieldId, int sequence, bool active)
        {
            EnsureRegistered();
            if (_registeredRpc == null || ZNet.instance == null) return false;

            ZPackage package = new ZPackage();
            package.Write(4);
            package.Write(fieldId);
            package.Write(sequence);
            package.Write(active);
            // This overload has no target id, and ZRoutedRpc addresses it to the server peer.
            _registeredRpc.InvokeRoutedRPC(RequestRpc, package);
            _requests++;
            return true;
        }

        /// <summary>
        /// Binds the three handlers to the current ZRoutedRpc. Any change of instance, including to
        /// null, first clears registry, gate, capability, anchor and presentation state belonging
        /// to the previous session. Tick and Request call it, and it returns at once when nothing
        /// changed.
        /// </summary>
        private static void EnsureRegistered()
        {
            ZRoutedRpc current = ZRoutedRpc.instance;
            if (current == _registeredRpc) return;
            Registry.Clear();
            RequestGate.Clear();
            CompatiblePeers.Clear();
            DomainAnchors.Clear();
            TemporalDomainPresentation.Clear();
            _registeredRpc = current;
            if (current == null) return;
            current.Register<ZPackage>(RequestRpc, ReceiveRequest);
            current.Register<ZPackage>(EffectiveRpc, ReceiveEffective);
            current.Register<ZPackage>(CapabilityRpc, ReceiveCapability);
            if (_log != null)
                _log.LogInfo("Registered authoritative temporal-domain RPC protocol v4.");
        }

        /// <summary>
        /// Server handler for Request. Rejections for a wrong protocol or an unknown sender are
        /// only logged; _requestsRejected counts only compatibility and gate rejections. Any read
        /// or processing exception is caught and logged as a malformed request.
        /// </summary>
        private static void ReceiveRequest(long sender, ZPackage package)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!Plugin.Settings.TemporalFieldsEnabled.Value) return;
                int protocol = package.ReadInt();
                int fieldId = package.ReadInt();
                int sequence = package.ReadInt();
                bool active = package.ReadBool();
                // Field id 0 is refused, so it can never name a domain.
                if (protocol != 4 || fieldId == 0)
                {
                    if (_log != null)
                        _log.LogWarning("Rejected temporal request with incompatible protocol/field from authenticated sender " + sender + ".");
                    return;
                }
                if (!IsKnownPeer(sender))
                {
                    if (_log != null)
                        _log.LogWarning("Rejected temporal request from sender not present in the server peer set: " + sender + ".");
                    return;
                }
                // Only activations require every peer to be compatible; deactivations still pass,
                // so an existing domain can be switched off while a peer is incompatible.
                if (active && !AllPeersCompatible())
                {
                    _requestsRejected++;
                    if (_log != null) _log.LogWarning("Rejected temporal activation until every connected peer reports enabled protocol v4.");
                    return;
                }
                DomainKey key = new DomainKey{ Owner = sender, Field = fieldId };
                DomainAnchor anchor;
                DomainAnchors.TryGetValue(key, out anchor);
                // An existing anchor supplies the center; otherwise the owner's current position
                // is looked up below, and only for activations.
                Vector3 candidatePosition = anchor == null ? Vector3.zero : new Vector3(anchor.Center.X, anchor.Center.Y, anchor.Center.Z);
                if (active && anchor == null && !TryGetOwnerPosition(sender, out candidatePosition))
                {
                    if (_log != null) _log.LogWarning("Rejected temporal activation because no authoritative character ZDO represents sender " + sender + ".");
                    return;
                }
                // For a deactivation the position only matters when no anchor exists, and then the
                // broadcast center is zero.
                if (!active) candidatePosition = Vector3.zero;
                // TemporalAuthorityRequestGate judges sender, field, sequence and flag against the
                // lifetime setting; any result other than Accepted is dropped without a broadcast.
                if (RequestGate.Receive(sender, fieldId, sequence, active, Time.unscaledTime,
                        Plugin.Settings.TemporalDomainLifetime.Value) != TemporalAuthorityRequestResult.Accepted)
                {
                    _requestsRejected++;
                    return;
                }
                _requestsAccepted++;
                // Compares the current settings with the last fingerprint, so PolicyRevision in
                // this packet reflects any change since the previous accepted request.
                RefreshPolicyRevision();

                TemporalDomainShape shape = Plugin.Settings.TemporalDomainShape.Value;
                float diameter = Plugin.Settings.TemporalSphereDiameter.Value;
                // A sphere uses the diameter on all three axes; any other shape uses the three box
                // sizes.
                TemporalPoint dimensions = shape == TemporalDomainShape.Sphere
                    ? new TemporalPoint(diameter, diameter, diameter)
                    : new TemporalPoint(Plugin.Settings.TemporalBoxSizeX.Value,
                        Plugin.Settings.TemporalBoxSizeY.Value,
                        Plugin.Settings.TemporalBoxSizeZ.Value);
                float quantum = Plugin.Settings.TemporalSpatialResolution.Value;
                // The anchor is created only on the first accepted activation. Example with
                // resolution 0.5: a player at x = 12.3 gives 12.3 / 0.5 = 24.6, which rounds to
                // 25, so the anchor x is 12.5.
                if (anchor == null)
                {
                    TemporalPoint quantized = new TemporalPoint(
                        Quantize(candidatePosition.x, quantum),
                        Quantize(candidatePosition.y, quantum),
                        Quantize(candidatePosition.z, quantum));
                    if (active)
                    {
                        anchor = new DomainAnchor { Center = quantized };
                        DomainAnchors[key] = anchor;
                    }
                }
                // Each accepted activation pushes the anchor's expiry a full lifetime past now;
                // PruneDomainAnchors drops it once that time passes.
                if (active && anchor != null)
                    anchor.ExpiresAt = Time.unscaledTime + Plugin.Settings.TemporalDomainLifetime.Value;
                TemporalPoint center = anchor == null ? new TemporalPoint(Quantize(candidatePosition.x, quantum), Quantize(candidatePosition.y, quantum), Quantize(candidatePosition.z, quantum)) : anchor.Center;
                // The server stamps its own UID, and ReceiveEffective on every peer requires this
                // to match the RPC sender.
                long authorityId = ZNet.GetUID();
                // Permissions are masked with All, so only the bits in All are broadcast.
                TemporalFieldPacket packet = new TemporalFieldPacket
                {
                    ProtocolVersion = 4,
                    FieldId = fieldId,
                    Sequence = sequence,
                    OwnerId = sender,
                    AuthorityId = authorityId,
                    PolicyRevision = _policyRevision,
                    PrecedenceRank = ResolvePrecedence(sender),
                    Active = active,
                    Center = center,
                    Shape = shape,
                    Dimensions = dimensions,
                    TimeScale = Plugin.Settings.TemporalEffectiveTimeScale.Value,
                    SimulationResolutionHz = Plugin.Settings.TemporalSimulationResolution.Value,
                    LifetimeSeconds = Plugin.Settings.TemporalDomainLifetime.Value,
                    Audience = TemporalAudience.AllPeers,
                    Permissions = Plugin.Settings.TemporalAffectedEntities.Value & TemporalInteractionPermissions.All,
                };
                // The anchor is removed only after broadcasting, so a deactivation packet still
                // carries the anchor's center.
                BroadcastEffective(packet);
                if (!active) DomainAnchors.Remove(key);
            }
            catch (Exception exception)
            {
                if (_log != null) _log.LogWarning("Rejected malformed temporal-domain request: " + exception.Message);
            }
        }

        /// <summary>
        /// Target 0L is ZRoutedRpc's everybody id, so every peer receives the effective state.
        /// </summary>
        private static void BroadcastEffective(TemporalFieldPacket packet)
        {
            ZPackage package = new ZPackage();
            WritePacket(package, packet);
            _registeredRpc.InvokeRoutedRPC(0L, EffectiveRpc, package);
            _effectiveSent++;
        }

        /// <summary>
        /// Both the RPC sender and the packet's AuthorityId must equal the expected authority. On a
        /// client that is the server peer, and an expected id of 0 (no session) rejects everything.
        /// Only packets the registry accepts reach presentation and the counter.
        /// </summary>
        private static void ReceiveEffective(long sender, ZPackage package)
        {
            try
            {
                long expectedAuthority = ExpectedAuthorityId();
                if (sender == 0L || sender != expectedAuthority) return;
                TemporalFieldPacket packet = ReadPacket(package);
                if (packet.AuthorityId != expectedAuthority) return;
                if (Registry.Receive(expectedAuthority, packet, Time.unscaledTime) == TemporalReceiveResult.Accepted)
                {
                    _effectiveReceived++;
                    TemporalDomainPresentation.Receive(packet, Time.unscaledTime);
                }
            }
            catch (Exception exception)
            {
                if (_log != null) _log.LogWarning("Rejected malformed effective temporal domain: " + exception.Message);
            }
        }

        /// <summary>
        /// On the server this is its own UID; on a client it is the server peer's UID, or 0 when
        /// not connected.
        /// </summary>
        private static long ExpectedAuthorityId()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server == null ? 0L : server.m_uid;
        }

        /// <summary>
        /// Clients only, at most every 3 seconds: reports protocol 4 and whether the feature is
        /// enabled to the server.
        /// </summary>
        private static void PublishCapability()
        {
            if (_registeredRpc == null || ZNet.instance == null || ZNet.instance.IsServer() ||
                Time.unscaledTime < _nextCapabilityAt) return;
            _nextCapabilityAt = Time.unscaledTime + 3f;
            ZPackage package = new ZPackage();
            package.Write(4);
            package.Write(Plugin.Settings.TemporalFieldsEnabled.Value);
            _registeredRpc.InvokeRoutedRPC(CapabilityRpc, package);
        }

        /// <summary>
        /// Server only, from known peers. A compatible report (checked at age 0) records the
        /// current time. An incompatible or unreadable report removes the peer, so all activations
        /// are refused until it reports compatibly again.
        /// </summary>
        private static void ReceiveCapability(long sender, ZPackage package)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsKnownPeer(sender)) return;
                int version = package.ReadInt();
                bool enabled = package.ReadBool();
                if (TemporalCompatibilityRules.IsCompatible(version, enabled, 0f)) CompatiblePeers[sender] = Time.unscaledTime;
                else CompatiblePeers.Remove(sender);
            }
            catch { CompatiblePeers.Remove(sender); }
        }

        /// <summary>
        /// True when each remote peer, with the server's own UID skipped, has a capability record
        /// that TemporalCompatibilityRules still accepts at its current age. With no remote peers
        /// it returns true; off the server it returns false.
        /// </summary>
        private static bool AllPeersCompatible()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            float now = Time.unscaledTime;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_uid == ZNet.GetUID()) continue;
                float seen;
                if (!CompatiblePeers.TryGetValue(peer.m_uid, out seen) ||
                    !TemporalCompatibilityRules.IsCompatible(4, true, now - seen)) return false;
            }
            return true;
        }

        /// <summary>
        /// Same test as AllPeersCompatible, but counting: 2 of 3 remote peers with fresh reports
        /// gives "2/3 remote peers compatible".
        /// </summary>
        internal static string CompatibilitySummary()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return "authority unavailable";
            int remote = 0;
            int compatible = 0;
            float now = Time.unscaledTime;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_uid == ZNet.GetUID()) continue;
                ++remote;
                float seen;
                if (CompatiblePeers.TryGetValue(peer.m_uid, out seen) &&
                    TemporalCompatibilityRules.IsCompatible(4, true, now - seen)) ++compatible;
            }
            return compatible + "/" + remote + " remote peers compatible";
        }

        internal static int PolicyRevision { get { return _policyRevision; } }

        /// <summary>
        /// Lets a settings change advance the revision without waiting for the next accepted
        /// request.
        /// </summary>
        internal static void NotifyPolicyChanged()
        {
            RefreshPolicyRevision();
        }

        /// <summary>
        /// The local UID always counts as known, so the host's own requests pass. Every caller
        /// either checks ZNet.instance first or runs only from Tick's server branch.
        /// </summary>
        private static bool IsKnownPeer(long sender)
        {
            if (sender == ZNet.GetUID()) return true;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer != null && peer.m_uid == sender) return true;
            return false;
        }

        /// <summary>
        /// Matches loaded Player objects by the user id in their ZDOID; returns null when that
        /// owner's character isn't loaded on this peer.
        /// </summary>
        private static Player FindPlayer(long ownerId)
        {
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetZDOID().UserID == ownerId) return player;
            return null;
        }

        /// <summary>
        /// Uses the loaded player's transform first, then the position stored in the peer's
        /// character ZDO; returns false with a zero position when neither exists.
        /// </summary>
        private static bool TryGetOwnerPosition(long ownerId, out Vector3 position)
        {
            Player player = FindPlayer(ownerId);
            if (player != null)
            {
                position = player.transform.position;
                return true;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_uid != ownerId || peer.m_characterID.IsNone()) continue;
                ZDO characterZdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (characterZdo != null)
                {
                    position = characterZdo.GetPosition();
                    return true;
                }
            }
            position = Vector3.zero;
            return false;
        }

        private static int ResolvePrecedence(long ownerId)
        {
            // The host's own client-configured field receives the explicit
            // LocalPlayer priority. It may later have a higher player UID than
            // a joining client, so UID order alone cannot establish precedence.
            if (ownerId == ZNet.GetUID() && FindPlayer(ownerId) != null) return 0;
            // Other owners get rank 1 plus their index in the list, which is split on commas,
            // semicolons and spaces; an unparsable entry is skipped but still uses up its index.
            // Example: "111, 222" gives owner 222 rank 2.
            string[] configured = (Plugin.Settings.TemporalOtherPlayerPrecedence.Value ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int priority = 0; priority < configured.Length; ++priority)
            {
                long uid;
                if (long.TryParse(configured[priority], out uid) && uid == ownerId) return priority + 1;
            }
            // Owners absent from the list share rank 1000.
            return 1000;
        }

        /// <summary>
        /// Server cleanup run from Tick: drops anchors that are null, past their expiry, or whose
        /// owner is no longer a known peer.
        /// </summary>
        private static void PruneDomainAnchors(float now)
        {
            var removed = new List<DomainKey>();
            foreach (var pair in DomainAnchors)
                if (pair.Value == null || now >= pair.Value.ExpiresAt || !IsKnownPeer(pair.Key.Owner)) removed.Add(pair.Key);
            foreach (var key in removed) DomainAnchors.Remove(key);
        }

        /// <summary>
        /// Builds a pipe-joined string of the settings that shape broadcast packets and their
        /// precedence. A change bumps _policyRevision by one, while the first call only records the
        /// string. Shutdown resets neither value, so the revision keeps rising across sessions.
        /// </summary>
        private static void RefreshPolicyRevision()
        {
            string fingerprint = Plugin.Settings.TemporalDomainShape.Value + "|"
                + Plugin.Settings.TemporalBoxSizeX.Value + "|" + Plugin.Settings.TemporalBoxSizeY.Value + "|"
                + Plugin.Settings.TemporalBoxSizeZ.Value + "|" + Plugin.Settings.TemporalSphereDiameter.Value + "|"
                + Plugin.Settings.TemporalEffectiveTimeScale.Value + "|" + Plugin.Settings.TemporalSpatialResolution.Value + "|" + Plugin.Settings.TemporalSimulationResolution.Value + "|"
                + Plugin.Settings.TemporalDomainLifetime.Value + "|" + Plugin.Settings.TemporalAffectedEntities.Value + "|" + Plugin.Settings.TemporalOtherPlayerPrecedence.Value;
            if (_policyFingerprint != null && _policyFingerprint != fingerprint) _policyRevision++;
            _policyFingerprint = fingerprint;
        }

        /// <summary>
        /// Rounds to the nearest multiple of resolution; ReceiveRequest shows a worked example.
        /// </summary>
        private static float Quantize(float value, float resolution)
        {
            return Mathf.Round(value / resolution) * resolution;
        }

        /// <summary>
        /// This field order is the wire format and must stay identical to ReadPacket. Enums travel
        /// as ints, and center and dimensions travel as Vector3.
        /// </summary>
        private static void WritePacket(ZPackage package, TemporalFieldPacket packet)
        {
            package.Write(packet.ProtocolVersion);
            package.Write(packet.FieldId);
            package.Write(packet.Sequence);
            package.Write(packet.OwnerId);
            package.Write(packet.AuthorityId);
            package.Write(packet.PolicyRevision);
            package.Write(packet.PrecedenceRank);
            package.Write(packet.Active);
            package.Write(new Vector3(packet.Center.X, packet.Center.Y, packet.Center.Z));
            package.Write((int)packet.Shape);
            package.Write(new Vector3(packet.Dimensions.X, packet.Dimensions.Y, packet.Dimensions.Z));
            package.Write(packet.TimeScale);
            package.Write(packet.SimulationResolutionHz);
            package.Write(packet.LifetimeSeconds);
            package.Write((int)packet.Audience);
            package.Write((int)packet.Permissions);
        }

        /// <summary>
        /// Mirror of WritePacket; a short package throws on read, and ReceiveEffective catches
        /// that.
        /// </summary>
        private static TemporalFieldPacket ReadPacket(ZPackage package)
        {
            TemporalFieldPacket packet = new TemporalFieldPacket();
            packet.ProtocolVersion = package.ReadInt();
            packet.FieldId = package.ReadInt();
            packet.Sequence = package.ReadInt();
            packet.OwnerId = package.ReadLong();
            packet.AuthorityId = package.ReadLong();
            packet.PolicyRevision = package.ReadInt();
            packet.PrecedenceRank = package.ReadInt();
            packet.Active = package.ReadBool();
            Vector3 center = package.ReadVector3();
            packet.Center = new TemporalPoint(center.x, center.y, center.z);
            packet.Shape = (TemporalDomainShape)package.ReadInt();
            Vector3 dimensions = package.ReadVector3();
            packet.Dimensions = new TemporalPoint(dimensions.x, dimensions.y, dimensions.z);
            packet.TimeScale = package.ReadSingle();
            packet.SimulationResolutionHz = package.ReadSingle();
            packet.LifetimeSeconds = package.ReadSingle();
            packet.Audience = (TemporalAudience)package.ReadInt();
            packet.Permissions = (TemporalInteractionPermissions)package.ReadInt();
            return packet;
        }

        /// <summary>
        /// Clears all session state, counters and timers so the next EnsureRegistered starts from
        /// nothing. The traffic totals are logged first, but only when some traffic occurred.
        /// </summary>
        internal static void Shutdown()
        {
            Registry.Clear();
            RequestGate.Clear();
            CompatiblePeers.Clear();
            DomainAnchors.Clear();
            TemporalDomainPresentation.Shutdown();
            // The registering ZRoutedRpc instance is destroyed with ZNet.
            // Forget it without making an RPC removal call in its not-started
            // state, which would escape the plugin's top-level load containment.
            if (_log != null && (_requests != 0L || _effectiveSent != 0L || _effectiveReceived != 0L))
                _log.LogInfo("Temporal-domain traffic: requests=" + _requests +
                    ", effectiveSent=" + _effectiveSent +
                    ", effectiveReceived=" + _effectiveReceived +
                    ", authorityAccepted=" + _requestsAccepted +
                    ", authorityRejected=" + _requestsRejected + ".");
            _registeredRpc = null;
            _requests = 0L;
            _effectiveSent = 0L;
            _effectiveReceived = 0L;
            _requestsAccepted = 0L;
            _requestsRejected = 0L;
            _nextPeerReconcileAt = 0f;
            _nextCapabilityAt = 0f;
        }
    }
}
