/*
 * Checks the pure rules behind laser presentation. It covers which incoming cast and sequence
 * replaces the current one, which cleanup an active or tombstoned beam needs, and how a start
 * interacts with a stop that is not yet published. Transition state is owned by the caller and
 * threaded by ref through each call, so the order of calls in the last test is the scenario being
 * checked.
 */
using Torrinor.Integrations.SuperViking.LaserVision;
using Xunit;
using Cleanup = Torrinor.Integrations.SuperViking.LaserVision.LaserCleanupAction;

namespace Torrinor.Tests.Integration
{
    public class LaserRulesTests
    {
        [Fact]
        public void SameCastOrdersBySequenceAndANewerCastWinsAcrossWrapAround()
        {
            // As called here, the arguments are: whether a cast is current, the current cast and
            // sequence, then the incoming cast and sequence. With nothing current, anything is
            // taken. Within cast 5, only a higher sequence wins. A higher cast wins whatever its
            // sequence, and int.MinValue counts as newer than int.MaxValue.
            Assert.True(LaserSequence.ShouldAccept(false, 5, 9, 1, 1));
            Assert.True(LaserSequence.ShouldAccept(true, 5, 9, 5, 10));
            Assert.False(LaserSequence.ShouldAccept(true, 5, 9, 5, 9));
            Assert.False(LaserSequence.ShouldAccept(true, 5, 9, 5, 8));
            Assert.True(LaserSequence.ShouldAccept(true, 5, 9, 6, 1));
            Assert.False(LaserSequence.ShouldAccept(true, 5, 9, 4, 99));
            Assert.True(LaserSequence.ShouldAccept(true, int.MaxValue, 9, int.MinValue, 1));
        }

        [Fact]
        public void TombstonesGoAfterFiveSecondsAndTimeoutComesBeforePresenceAndDeath()
        {
            // While inactive, only the age counts, and a tombstone goes once it is strictly past 5
            // seconds. While active, an age past the 1-second limit times out even though the last
            // two flags would also call for cleanup. At exactly 1 second, a false fourth flag
            // gives PlayerMissing. With the fourth flag true, a true fifth flag gives PlayerDead.
            Assert.Equal(Cleanup.None, LaserLifecycle.Evaluate(false, 5f, 1f, false, true));
            Assert.Equal(Cleanup.RemoveTombstone, LaserLifecycle.Evaluate(false, 5.1f, 1f, false, true));
            Assert.Equal(Cleanup.Timeout, LaserLifecycle.Evaluate(true, 1.1f, 1f, false, true));
            Assert.Equal(Cleanup.PlayerMissing, LaserLifecycle.Evaluate(true, 1f, 1f, false, true));
            Assert.Equal(Cleanup.PlayerDead, LaserLifecycle.Evaluate(true, 1f, 1f, true, true));
            Assert.Equal(Cleanup.None, LaserLifecycle.Evaluate(true, 1f, 1f, true, false));
        }

        [Fact]
        public void AStartBeforeAPendingStopIsPublishedCoalesces()
        {
            // A stop with no cast running leaves nothing pending. A stop completed with false
            // leaves PendingStop set, and a start in that window returns CoalescedRestart and
            // clears it. A stop completed with true lets the next start open a NewCast.
            var state = new LaserTransitionState();
            LaserTransition.RequestStop(ref state);
            Assert.False(state.PendingStop);
            Assert.Equal(LaserStartAction.NewCast, LaserTransition.Start(ref state));
            Assert.Equal(LaserStartAction.AlreadyFiring, LaserTransition.Start(ref state));
            LaserTransition.RequestStop(ref state);
            LaserTransition.CompleteStop(ref state, false);
            Assert.True(state.PendingStop);
            Assert.Equal(LaserStartAction.CoalescedRestart, LaserTransition.Start(ref state));
            Assert.False(state.PendingStop);
            LaserTransition.RequestStop(ref state);
            LaserTransition.CompleteStop(ref state, true);
            Assert.Equal(LaserStartAction.NewCast, LaserTransition.Start(ref state));
        }
    }
}
