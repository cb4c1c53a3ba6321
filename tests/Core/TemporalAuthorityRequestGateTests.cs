/*
 * Drives the gate that screens requests per owner and field. Receive rejects invalid input first,
 * then stale sequences, then requests that come too soon, then active requests beyond capacity.
 * Expire, RemoveOwner and RemoveDisconnected shrink what the gate tracks. xUnit creates the class
 * per test, so each test gets a new gate.
 */
using Torrinor.Core.Temporal;
using Xunit;
using R = Torrinor.Core.Temporal.TemporalAuthorityRequestResult;

namespace Torrinor.Tests.Core
{
    public class TemporalAuthorityRequestGateTests
    {
        private readonly TemporalAuthorityRequestGate _gate = new TemporalAuthorityRequestGate();

        private R Send(long owner, int field, int sequence, bool active, float now, float lifetime = 1f)
        {
            return _gate.Receive(owner, field, sequence, active, now, lifetime);
        }

        [Fact]
        public void ChecksRunInOrderInvalidStaleRate()
        {
            Assert.Equal(R.Accepted, Send(1, 1, 5, true, 0f, 10f));
            // Invalid input wins over a stale sequence on a known key.
            Assert.Equal(R.RejectedInvalid, Send(0, 1, 9, true, 0.01f));
            Assert.Equal(R.RejectedInvalid, Send(1, 0, 9, true, 0.01f));
            Assert.Equal(R.RejectedInvalid, Send(1, 1, 4, true, float.NaN));
            Assert.Equal(R.RejectedInvalid, Send(1, 1, 4, true, 0.01f, 0f));
            // A lifetime of 10 was accepted above, so the bound lies between 10 and 10.5.
            Assert.Equal(R.RejectedInvalid, Send(1, 1, 4, true, 0.01f, 10.5f));
            // Stale wins over rate: same and older sequences within 0.1 s.
            Assert.Equal(R.RejectedStale, Send(1, 1, 5, true, 0.05f));
            Assert.Equal(R.RejectedStale, Send(1, 1, 4, true, 0.06f));
            // Sequence 6 is newer but arrives only 0.07 s after the accepted request at 0.
            Assert.Equal(R.RejectedRate, Send(1, 1, 6, true, 0.07f));
            // A deactivation is never rate-limited, and sequences wrap around.
            Assert.Equal(R.Accepted, Send(1, 1, int.MaxValue, false, 0.08f));
            // int.MinValue counts as newer than int.MaxValue, and 0.2 s is 0.12 s after the
            // deactivation.
            Assert.Equal(R.Accepted, Send(1, 1, int.MinValue, true, 0.2f));
        }

        [Fact]
        public void ActiveCapacityIs32AndRateIsCheckedFirst()
        {
            for (int field = 1; field <= 32; field++) Assert.Equal(R.Accepted, Send(1, field, 1, true, 0f, 5f));
            Assert.Equal(R.RejectedCapacity, Send(1, 33, 1, true, 0f, 5f));
            // An inactive request takes no active slot, so field 33 is tracked while 32 fields
            // stay active.
            Assert.Equal(R.Accepted, Send(1, 33, 1, false, 0f, 5f));
            // Only 0.05 s have passed since field 33's last request, so rate rejects it before
            // capacity is checked.
            Assert.Equal(R.RejectedRate, Send(1, 33, 2, true, 0.05f, 5f));
            Assert.Equal(R.RejectedCapacity, Send(1, 33, 2, true, 0.2f, 5f));
            Assert.Equal(32, _gate.ActiveCount);
        }

        [Fact]
        public void At64TrackedTheOldestInactiveIsEvicted()
        {
            for (int field = 1; field <= 32; field++) Send(1, field, 1, true, 0f, 9f);
            for (int field = 33; field <= 64; field++) Send(1, field, 1, false, field * 0.01f, 9f);
            // Field 33 is the oldest inactive entry (0.33 s); the active fields from 0 s are older
            // but are kept.
            Assert.Equal(R.Accepted, Send(1, 65, 1, false, 1f, 9f));
            Assert.Equal(64, _gate.TrackedCount);
            Assert.Equal(R.RejectedStale, Send(1, 34, 1, false, 1f, 9f));
            // Field 33 was forgotten, so its old sequence is accepted as a first request.
            Assert.Equal(R.Accepted, Send(1, 33, 1, false, 1f, 9f));
        }

        [Fact]
        public void ExpiryTurnsActiveInactiveThenRemovesAfterFiveSeconds()
        {
            Send(1, 1, 1, true, 0f);
            Send(1, 2, 1, false, 0f);
            _gate.Expire(float.NaN);
            Assert.Equal(2, _gate.TrackedCount);
            _gate.Expire(1f);
            Assert.Equal(0, _gate.ActiveCount);
            // Field 2 is still tracked at 4.9 s, and this rejected request does not keep it past 5
            // s.
            Assert.Equal(R.RejectedStale, Send(1, 2, 1, false, 4.9f));
            _gate.Expire(5f);
            // Field 2, inactive since 0, goes at 5, while field 1, which became inactive at 1,
            // stays until 6.
            Assert.Equal(1, _gate.TrackedCount);
            _gate.Expire(5.9f);
            Assert.Equal(1, _gate.TrackedCount);
            _gate.Expire(6f);
            Assert.Equal(0, _gate.TrackedCount);
        }

        [Fact]
        public void RemoveOwnerAndRemoveDisconnectedDropOnlyThoseOwners()
        {
            Send(1, 1, 1, true, 0f);
            Send(1, 2, 1, true, 0f);
            Send(2, 1, 1, true, 0f);
            Send(3, 1, 1, true, 0f);
            _gate.RemoveOwner(1);
            Assert.Equal(2, _gate.TrackedCount);
            _gate.RemoveDisconnected(null);
            // A null predicate removes nothing. The predicate names owners to keep, so owner 2 is
            // dropped and owner 3 stays, as the stale result confirms.
            _gate.RemoveDisconnected(owner => owner == 3);
            Assert.Equal(1, _gate.TrackedCount);
            Assert.Equal(R.RejectedStale, Send(3, 1, 1, true, 1f));
        }
    }
}
