/*
 * Tracks, for each authenticated owner and field id, the last accepted sequence number, whether
 * the request is active, and when the entry lapses. Receive first runs Expire and validates the
 * inputs. It then rejects stale sequences, active refreshes that come too soon, and requests that
 * exceed the capacity limits, and otherwise stores the new state. An expired active entry becomes
 * inactive for five more seconds before it is removed, so its sequence still guards against
 * replays in that window. The caller supplies the clock through now.
 */
using System;
using System.Collections.Generic;

namespace Torrinor.Core.Temporal
{
    /// <summary>
    /// Server-side policy for monotonic, bounded temporal-field requests.
    /// The owner identity is supplied by the transport as an authenticated
    /// network id, never by the request body.
    /// This gate owns admission, replay rejection, idempotent withdrawal, and
    /// request lifetime only; it performs no Valheim RPC or gameplay action.
    /// </summary>
    public sealed class TemporalAuthorityRequestGate
    {
        private struct RequestKey : IEquatable<RequestKey>
        {
            internal long OwnerId; internal int FieldId;
            public bool Equals(RequestKey other) { return OwnerId == other.OwnerId && FieldId == other.FieldId; }
            public override bool Equals(object value) { return value is RequestKey && Equals((RequestKey)value); }
            /// <summary>
            /// Combines both fields so that the same field id under different owners is a different
            /// key.
            /// </summary>
            public override int GetHashCode() { return OwnerId.GetHashCode() * 397 ^ FieldId; }
        }
        private sealed class RequestState
        {
            internal int Sequence; internal bool Active; internal float LastAcceptedAt; internal float ExpiresAt;
        }

        private readonly Dictionary<RequestKey, RequestState> _states = new Dictionary<RequestKey, RequestState>();
        private readonly List<RequestKey> _removeBuffer = new List<RequestKey>();
        /// <summary>
        /// Counts active and inactive entries together. Receive keeps this at 64 or fewer.
        /// </summary>
        public int TrackedCount { get { return _states.Count; } }
        public int ActiveCount
        {
            get
            {
                int count = 0;
                foreach (RequestState state in _states.Values) if (state.Active) count++;
                return count;
            }
        }

        public TemporalAuthorityRequestResult Receive(
            long authenticatedOwnerId,
            int fieldId,
            int sequence,
            bool active,
            float now,
            float activeLifetimeSeconds)
        {
            // Expiring first frees slots before the capacity checks below.
            Expire(now);
            // Owner id 0 and field id 0 are invalid. An active lifetime must be finite, greater
            // than 0 and at most 10 seconds.
            if (authenticatedOwnerId == 0L || fieldId == 0 || !IsFinite(now) || !IsFinite(activeLifetimeSeconds) ||
                activeLifetimeSeconds <= 0.0f || activeLifetimeSeconds > 10.0f)
                return TemporalAuthorityRequestResult.RejectedInvalid;

            float refreshInterval = 0.1f;
            RequestKey key = new RequestKey { OwnerId = authenticatedOwnerId, FieldId = fieldId };
            RequestState state;
            bool existed = _states.TryGetValue(key, out state);
            // The stored sequence and the new one go to TemporalFieldRules.ShouldAccept, and a
            // false result rejects the request as stale.
            if (existed && !TemporalFieldRules.ShouldAccept(true, state.Sequence, sequence))
                return TemporalAuthorityRequestResult.RejectedStale;
            // Only active requests are rate-limited; withdrawals are not. The small epsilon
            // absorbs float rounding: with the last accept at 2.0 and now at 2.1, the difference
            // may compute just below 0.1, and the epsilon lets it pass.
            if (active && existed && now - state.LastAcceptedAt + 0.000001f < refreshInterval)
                return TemporalAuthorityRequestResult.RejectedRate;

            if (!existed)
            {
                // At most 32 entries may be active. This check comes before eviction, so a full
                // active set is rejected without evicting anything.
                if (active && ActiveCount >= 32)
                    return TemporalAuthorityRequestResult.RejectedCapacity;
                // When 64 entries are tracked, the inactive entry accepted longest ago is evicted.
                // If every entry is active, the request is refused.
                if (_states.Count >= 64 && !EvictOldestInactive())
                    return TemporalAuthorityRequestResult.RejectedCapacity;
                state = new RequestState();
                _states.Add(key, state);
            }
            else if (!state.Active && active && ActiveCount >= 32)
            {
                return TemporalAuthorityRequestResult.RejectedCapacity;
            }

            state.Sequence = sequence;
            state.Active = active;
            state.LastAcceptedAt = now;
            // Withdrawals stay tracked for 5 seconds, so a late request carrying an older sequence
            // in that window is still rejected as stale.
            state.ExpiresAt = now + (active ? activeLifetimeSeconds : 5.0f);
            return TemporalAuthorityRequestResult.Accepted;
        }

        public void RemoveOwner(long ownerId)
        {
            _removeBuffer.Clear();
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated. The buffer is reused across calls.
            foreach (RequestKey key in _states.Keys) if (key.OwnerId == ownerId) _removeBuffer.Add(key);
            for (int index = 0; index < _removeBuffer.Count; index++) _states.Remove(_removeBuffer[index]);
        }

        public void RemoveDisconnected(Predicate<long> isConnected)
        {
            // A null predicate removes nothing.
            if (isConnected == null) return;
            _removeBuffer.Clear();
            foreach (RequestKey key in _states.Keys) if (!isConnected(key.OwnerId)) _removeBuffer.Add(key);
            for (int index = 0; index < _removeBuffer.Count; index++) _states.Remove(_removeBuffer[index]);
        }

        public void Expire(float now)
        {
            // A NaN or infinite clock leaves all entries untouched.
            if (!IsFinite(now)) return;
            _removeBuffer.Clear();
            foreach (KeyValuePair<RequestKey, RequestState> entry in _states)
            {
                RequestState state = entry.Value;
                // An entry is due once now reaches ExpiresAt. An active entry is downgraded to
                // inactive; an inactive one is removed.
                if (now < state.ExpiresAt) continue;
                if (state.Active)
                {
                    state.Active = false;
                    state.ExpiresAt = now + 5.0f;
                }
                else _removeBuffer.Add(entry.Key);
            }
            for (int index = 0; index < _removeBuffer.Count; index++) _states.Remove(_removeBuffer[index]);
        }

        public void Clear() { _states.Clear(); }

        private bool EvictOldestInactive()
        {
            bool found = false; RequestKey oldest = default(RequestKey); float oldestTime = float.MaxValue;
            foreach (KeyValuePair<RequestKey, RequestState> entry in _states)
            {
                // The strict comparison keeps the first of several equally old entries. Active
                // entries are never candidates.
                if (entry.Value.Active || entry.Value.LastAcceptedAt >= oldestTime) continue;
                found = true; oldestTime = entry.Value.LastAcceptedAt; oldest = entry.Key;
            }
            return found && _states.Remove(oldest);
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
