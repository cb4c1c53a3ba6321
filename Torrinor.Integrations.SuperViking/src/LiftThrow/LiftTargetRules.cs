/*
 * Sorts a lift/throw target into exactly one eligible or rejected outcome from precomputed facts,
 * checking in a fixed order so the first failing rule is the reason reported.
 */
namespace Torrinor.Integrations.SuperViking.LiftThrow
{
    internal static class LiftTargetRules
    {
        internal static LiftTargetOutcome Evaluate(LiftTargetFacts facts)
        {
            // Rock and character rejections come before the type checks, so a tree log that also
            // has a Character component is rejected as a character.
            if (facts.IsMineRock5) return LiftTargetOutcome.RejectedMineRock5;
            if (facts.IsMineRock) return LiftTargetOutcome.RejectedMineRock;
            if (facts.IsCharacter) return LiftTargetOutcome.RejectedCharacter;

            // A tree log takes precedence over an item drop, which takes precedence over a
            // destructible; an object matching none of them is rejected.
            LiftTargetOutcome eligible;
            if (facts.IsTreeLog) eligible = LiftTargetOutcome.EligibleTreeLog;
            else if (facts.IsItemDrop)
            {
                if (facts.IsFish) return LiftTargetOutcome.RejectedFish;
                eligible = LiftTargetOutcome.EligibleLooseItem;
            }
            else if (facts.IsDestructible) eligible = LiftTargetOutcome.EligibleDestructible;
            else return LiftTargetOutcome.RejectedUnrecognizedType;

            if (facts.AlreadyThrown) return LiftTargetOutcome.RejectedAlreadyThrown;
            if (!facts.HasValidNetworkView) return LiftTargetOutcome.RejectedInvalidNetworkView;
            // Destructibles pass without a non-kinematic rigidbody; the other types need one.
            if (!facts.HasNonKinematicRigidbody && !facts.IsDestructible) return LiftTargetOutcome.RejectedNoMovableBody;
            if (!facts.HasSolidEnabledCollider) return LiftTargetOutcome.RejectedNoSolidCollider;
            // The diameter must be at least 0.06 m; tree logs skip the prop diameter cap and are
            // limited to a length of 60 instead.
            if (facts.Diameter < 0.06f) return LiftTargetOutcome.RejectedTooSmall;
            if (!facts.IsTreeLog && facts.Diameter > facts.MaximumPropDiameter) return LiftTargetOutcome.RejectedTooLarge;
            if (facts.IsTreeLog && facts.LogLength > 60f) return LiftTargetOutcome.RejectedLogTooLong;
            return eligible;
        }

        internal static bool IsEligible(LiftTargetOutcome outcome)
        {
            return outcome == LiftTargetOutcome.EligibleTreeLog ||
                outcome == LiftTargetOutcome.EligibleLooseItem ||
                outcome == LiftTargetOutcome.EligibleDestructible;
        }
    }
}
