using System;
using System.Collections.Generic;

namespace Torrinor.Core.Temporal
{
    /// <summary>
    /// Effective fields as the authority published them, one per owner and field. It only answers
    /// what scale applies at a point; it sends nothing and moves nothing.
    /// </summary>
    public sealed class TemporalFieldRegistry
    {
        private struct FieldKey : IEquatable<FieldKey>
        {
            internal long OwnerId; internal int FieldId;
            public bool Equals(FieldKey other) { return OwnerId == other.OwnerId && FieldId == other.FieldId; }
            public override bool Equals(object value) { return value is FieldKey && Equals((FieldKey)value); }
            public override int GetHashCode() { return OwnerId.GetHashCode() * 397 ^ FieldId; }
        }

        private sealed class FieldState
        {
            internal TemporalFieldPacket Packet;
            internal float ExpiresAt;
        }

        private readonly Dictionary<FieldKey, FieldState> _fields = new Dictionary<FieldKey, FieldState>();
        private readonly List<FieldKey> _removeBuffer = new List<FieldKey>();

        public int ActiveCount
        {
            get
            {
                int count = 0;
                foreach (FieldState state in _fields.Values) if (state.Packet.Active) count++;
                return count;
            }
        }

        /// <summary>
        /// Checks run in order: expire, authority, protocol, validity, then stale sequence. An
        /// inactive packet is kept as a tombstone for its lifetime, so a late replay of an older
        /// activation is still rejected as stale.
        /// </summary>
        public TemporalReceiveResult Receive(long authorityId, TemporalFieldPacket packet, float now)
        {
            Expire(now);
            if (packet.AuthorityId == 0L || packet.AuthorityId != authorityId)
                return TemporalReceiveResult.RejectedAuthority;
            if (packet.ProtocolVersion != 4) return TemporalReceiveResult.RejectedProtocol;
            if (!IsValid(packet) || !IsFinite(now)) return TemporalReceiveResult.RejectedInvalid;

            FieldKey key = new FieldKey { OwnerId = packet.OwnerId, FieldId = packet.FieldId };
            FieldState state;
            bool existed = _fields.TryGetValue(key, out state);
            if (!TemporalFieldRules.ShouldAccept(existed, existed ? state.Packet.Sequence : 0, packet.Sequence))
                return TemporalReceiveResult.RejectedStale;
            if (!existed)
            {
                state = new FieldState();
                _fields.Add(key, state);
            }
            state.Packet = packet;
            state.ExpiresAt = now + packet.LifetimeSeconds;
            return TemporalReceiveResult.Accepted;
        }

        /// <summary>
        /// Removes every field, active or tombstone, whose lifetime has passed. A non-finite time
        /// is ignored.
        /// </summary>
        public void Expire(float now)
        {
            if (!IsFinite(now)) return;
            _removeBuffer.Clear();
            foreach (KeyValuePair<FieldKey, FieldState> entry in _fields)
                if (now >= entry.Value.ExpiresAt) _removeBuffer.Add(entry.Key);
            for (int index = 0; index < _removeBuffer.Count; index++) _fields.Remove(_removeBuffer[index]);
        }

        public void Clear() { _fields.Clear(); }

        /// <summary>
        /// Only the peer that simulates the entity applies a field. Among the fields that contain
        /// the point and permit the entity, the lowest PrecedenceRank wins, then the lower OwnerId,
        /// then the lower FieldId.
        /// </summary>
        public TemporalEvaluation EvaluateEntity(TemporalPoint position, TemporalEntityKind kind, bool simulationOwner,
            TemporalRelationResolver resolver, float now)
        {
            if (!simulationOwner || resolver == null) return new TemporalEvaluation(1f, 0);
            int contributing = 0;
            FieldState winner = null;
            foreach (FieldState state in _fields.Values)
            {
                TemporalFieldPacket packet = state.Packet;
                if (!packet.Active || now >= state.ExpiresAt || !Contains(packet, position)) continue;
                if (!Permits(packet.Permissions, kind, resolver(packet.OwnerId))) continue;
                contributing++;
                if (winner == null || Precedes(packet, winner.Packet)) winner = state;
            }
            if (winner == null) return new TemporalEvaluation(1f, 0);
            return new TemporalEvaluation(winner.Packet.TimeScale, contributing, winner.Packet.SimulationResolutionHz);
        }

        private static bool Precedes(TemporalFieldPacket candidate, TemporalFieldPacket current)
        {
            if (candidate.PrecedenceRank != current.PrecedenceRank) return candidate.PrecedenceRank < current.PrecedenceRank;
            if (candidate.OwnerId != current.OwnerId) return candidate.OwnerId < current.OwnerId;
            return candidate.FieldId < current.FieldId;
        }

        /// <summary>
        /// Boundaries count as inside. A sphere uses Dimensions.X as its diameter.
        /// </summary>
        private static bool Contains(TemporalFieldPacket packet, TemporalPoint position)
        {
            float dx = position.X - packet.Center.X;
            float dy = position.Y - packet.Center.Y;
            float dz = position.Z - packet.Center.Z;
            if (packet.Shape == TemporalDomainShape.Box)
                return Math.Abs(dx) <= packet.Dimensions.X * 0.5f && Math.Abs(dy) <= packet.Dimensions.Y * 0.5f &&
                    Math.Abs(dz) <= packet.Dimensions.Z * 0.5f;
            float radius = packet.Dimensions.X * 0.5f;
            return dx * dx + dy * dy + dz * dz <= radius * radius;
        }

        /// <summary>
        /// The field owner's own character, an unknown relation, and projectiles of players not
        /// loaded here are never slowed.
        /// </summary>
        private static bool Permits(TemporalInteractionPermissions permissions, TemporalEntityKind kind, TemporalRelation relation)
        {
            TemporalInteractionPermissions required;
            if (kind == TemporalEntityKind.Creature)
            {
                switch (relation)
                {
                    case TemporalRelation.Hostile: required = TemporalInteractionPermissions.AffectHostileCreatures; break;
                    case TemporalRelation.Neutral: required = TemporalInteractionPermissions.AffectNeutralCreatures; break;
                    case TemporalRelation.Allied: required = TemporalInteractionPermissions.AffectAlliedCreatures; break;
                    default: return false;
                }
            }
            else if (kind == TemporalEntityKind.Projectile)
            {
                switch (relation)
                {
                    case TemporalRelation.EnemyCharacter: required = TemporalInteractionPermissions.AffectHostileProjectiles; break;
                    case TemporalRelation.Unrelated: required = TemporalInteractionPermissions.AffectNeutralProjectiles; break;
                    case TemporalRelation.FriendlyCharacter: required = TemporalInteractionPermissions.AffectAlliedProjectiles; break;
                    case TemporalRelation.Self: required = TemporalInteractionPermissions.AffectOwnerProjectiles; break;
                    default: return false;
                }
            }
            else return false;
            return (permissions & required) != 0;
        }

        /// <summary>
        /// A shape outside the enum is invalid as well, since containment could not be decided.
        /// </summary>
        private static bool IsValid(TemporalFieldPacket packet)
        {
            if (packet.FieldId == 0 || packet.OwnerId == 0L) return false;
            if (packet.Shape != TemporalDomainShape.Box && packet.Shape != TemporalDomainShape.Sphere) return false;
            if (!IsFinite(packet.Center.X) || !IsFinite(packet.Center.Y) || !IsFinite(packet.Center.Z)) return false;
            if (!IsPositive(packet.Dimensions.X) || !IsPositive(packet.Dimensions.Y) || !IsPositive(packet.Dimensions.Z)) return false;
            if (!IsPositive(packet.TimeScale) || packet.TimeScale > 1f) return false;
            return IsPositive(packet.SimulationResolutionHz) && IsPositive(packet.LifetimeSeconds);
        }

        private static bool IsPositive(float value) { return IsFinite(value) && value > 0f; }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
