/*
 * Exercises the ordered decision that classifies a lift candidate from plain facts. Movable builds
 * a baseline that passes every physical check, so each test can toggle one fact at a time and read
 * which outcome comes first. The outcomes show the ordering: rejected kinds come before everything
 * else, then the already-thrown, network view, body, collider and size checks. The kind flags also
 * decide which checks apply and which eligible result is returned.
 */
using Torrinor.Integrations.SuperViking.LiftThrow;
using Xunit;
using Outcome = Torrinor.Integrations.SuperViking.LiftThrow.LiftTargetOutcome;

namespace Torrinor.Tests.Integration
{
    public class LiftTargetRulesTests
    {
        private static LiftTargetFacts Movable()
        {
            // A diameter of 1 is within the 2 m prop limit, and a length of 10 is within the log
            // limit. Even so, with no kind flag set the result is RejectedUnrecognizedType, so
            // callers must always set a kind.
            return new LiftTargetFacts
            {
                HasValidNetworkView = true, HasNonKinematicRigidbody = true, HasSolidEnabledCollider = true,
                Diameter = 1f, LogLength = 10f, MaximumPropDiameter = 2f
            };
        }

        [Fact]
        public void RejectedKindsComeFirstInFixedOrder()
        {
            // IsTreeLog is set as well. So the MineRock5, MineRock and character rejections
            // outrank even an otherwise eligible log, and they are checked in that order.
            LiftTargetFacts facts = Movable();
            facts.IsTreeLog = true;
            facts.IsMineRock5 = facts.IsMineRock = facts.IsCharacter = true;
            Assert.Equal(Outcome.RejectedMineRock5, LiftTargetRules.Evaluate(facts));
            facts.IsMineRock5 = false;
            Assert.Equal(Outcome.RejectedMineRock, LiftTargetRules.Evaluate(facts));
            facts.IsMineRock = false;
            Assert.Equal(Outcome.RejectedCharacter, LiftTargetRules.Evaluate(facts));
            Assert.Equal(Outcome.RejectedUnrecognizedType, LiftTargetRules.Evaluate(Movable()));
        }

        [Fact]
        public void LogBeatsItemBeatsDestructibleAndFishItemsAreRejected()
        {
            // Each added flag outranks the one before it: an item beats a destructible, and the
            // fish flag turns an item into RejectedFish. A log still wins while the fish flag
            // remains set.
            LiftTargetFacts facts = Movable();
            facts.IsDestructible = true;
            Assert.Equal(Outcome.EligibleDestructible, LiftTargetRules.Evaluate(facts));
            facts.IsItemDrop = true;
            Assert.Equal(Outcome.EligibleLooseItem, LiftTargetRules.Evaluate(facts));
            facts.IsFish = true;
            Assert.Equal(Outcome.RejectedFish, LiftTargetRules.Evaluate(facts));
            facts.IsTreeLog = true;
            Assert.Equal(Outcome.EligibleTreeLog, LiftTargetRules.Evaluate(facts));
        }

        [Fact]
        public void ChecksReportTheFirstFailureInOrder()
        {
            // None of the three physical flags start set, yet AlreadyThrown is reported ahead of
            // them, and the failures then surface one by one. A 0.05 m diameter is too small, and
            // 2.1 m exceeds the 2 m limit. Exactly 2 m is accepted, so the upper bound is
            // inclusive.
            LiftTargetFacts facts = new LiftTargetFacts { IsItemDrop = true, AlreadyThrown = true, Diameter = 0.05f, MaximumPropDiameter = 2f };
            Assert.Equal(Outcome.RejectedAlreadyThrown, LiftTargetRules.Evaluate(facts));
            facts.AlreadyThrown = false;
            Assert.Equal(Outcome.RejectedInvalidNetworkView, LiftTargetRules.Evaluate(facts));
            facts.HasValidNetworkView = true;
            Assert.Equal(Outcome.RejectedNoMovableBody, LiftTargetRules.Evaluate(facts));
            facts.HasNonKinematicRigidbody = true;
            Assert.Equal(Outcome.RejectedNoSolidCollider, LiftTargetRules.Evaluate(facts));
            facts.HasSolidEnabledCollider = true;
            Assert.Equal(Outcome.RejectedTooSmall, LiftTargetRules.Evaluate(facts));
            facts.Diameter = 2.1f;
            Assert.Equal(Outcome.RejectedTooLarge, LiftTargetRules.Evaluate(facts));
            facts.Diameter = 2f;
            Assert.Equal(Outcome.EligibleLooseItem, LiftTargetRules.Evaluate(facts));
        }

        [Fact]
        public void DestructiblesNeedNoBodyAndLogsAreLimitedByLengthNotDiameter()
        {
            // A destructible is accepted without a non-kinematic rigidbody. A log ignores the 2 m
            // diameter limit even at 5 m, but it is capped by length: 60 is accepted and 60.5 is
            // rejected.
            LiftTargetFacts destructible = Movable();
            destructible.IsDestructible = true;
            destructible.HasNonKinematicRigidbody = false;
            Assert.Equal(Outcome.EligibleDestructible, LiftTargetRules.Evaluate(destructible));
            LiftTargetFacts log = Movable();
            log.IsTreeLog = true;
            log.Diameter = 5f;
            log.LogLength = 60f;
            Assert.Equal(Outcome.EligibleTreeLog, LiftTargetRules.Evaluate(log));
            log.LogLength = 60.5f;
            Assert.Equal(Outcome.RejectedLogTooLong, LiftTargetRules.Evaluate(log));
        }
    }
}
