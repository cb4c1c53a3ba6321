using System;
using System.Collections.Generic;
using Torrinor.Core.Representation;

namespace Torrinor.Integrations.SuperViking.SharedActions
{
    /// <summary>
    /// Sent on the wire as the value plus one, so 0 never names a kind.
    /// </summary>
    internal enum SharedActionKind
    {
        PropLiftThrow,
        CreatureLiftThrow
    }

    internal enum SharedActionReceiveResult
    {
        Accepted,
        RejectedProtocol,
        RejectedSender,
        RejectedInvalid,
        RejectedStale
    }

    /// <summary>
    /// Latest accepted action per actor and action kind, kept for the packet's lifetime. It only
    /// orders presentation packets; it never changes gameplay.
    /// </summary>
    internal sealed class SharedActionRegistry
    {
        private struct ActionKey : IEquatable<ActionKey>
        {
            internal long ActorId; internal int ActionKind;
            public bool Equals(ActionKey other) { return ActorId == other.ActorId && ActionKind == other.ActionKind; }
            public override bool Equals(object value) { return value is ActionKey && Equals((ActionKey)value); }
            public override int GetHashCode() { return ActorId.GetHashCode() * 397 ^ ActionKind; }
        }

        private sealed class ActionState
        {
            internal int ActionId; internal int Sequence; internal float ExpiresAt;
        }

        private readonly Dictionary<ActionKey, ActionState> _states = new Dictionary<ActionKey, ActionState>();
        private readonly List<ActionKey> _removeBuffer = new List<ActionKey>();

        /// <summary>
        /// Checks run in order: expire, protocol, sender, validity, then order. The sender is the
        /// transport's authenticated id, so a packet naming another actor is refused.
        /// </summary>
        internal SharedActionReceiveResult Receive(long sender, SharedActionPacket packet, float now)
        {
            Expire(now);
            if (packet.ProtocolVersion != 1) return SharedActionReceiveResult.RejectedProtocol;
            if (sender == 0L || sender != packet.ActorId) return SharedActionReceiveResult.RejectedSender;
            if (packet.ActionKind <= 0 || packet.ActionId <= 0 || packet.Sequence <= 0 ||
                packet.Phase < SharedActionPhase.Ready || packet.Phase > SharedActionPhase.Interrupted ||
                !IsFinite(packet.LifetimeSeconds) || packet.LifetimeSeconds <= 0f || !IsFinite(now))
                return SharedActionReceiveResult.RejectedInvalid;

            ActionKey key = new ActionKey { ActorId = packet.ActorId, ActionKind = packet.ActionKind };
            ActionState state;
            bool existed = _states.TryGetValue(key, out state);
            if (existed && !SharedActionRules.ShouldAccept(true, state.ActionId, state.Sequence, packet.ActionId, packet.Sequence))
                return SharedActionReceiveResult.RejectedStale;
            if (!existed)
            {
                state = new ActionState();
                _states.Add(key, state);
            }
            state.ActionId = packet.ActionId;
            state.Sequence = packet.Sequence;
            state.ExpiresAt = now + packet.LifetimeSeconds;
            return SharedActionReceiveResult.Accepted;
        }

        /// <summary>
        /// An expired entry is forgotten, so the next packet for that actor and kind is accepted
        /// whatever its ids. A non-finite time is ignored.
        /// </summary>
        internal void Expire(float now)
        {
            if (!IsFinite(now)) return;
            _removeBuffer.Clear();
            foreach (KeyValuePair<ActionKey, ActionState> entry in _states)
                if (now >= entry.Value.ExpiresAt) _removeBuffer.Add(entry.Key);
            for (int index = 0; index < _removeBuffer.Count; index++) _states.Remove(_removeBuffer[index]);
        }

        internal void Clear() { _states.Clear(); }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
