namespace Torrinor.Integrations.SuperViking.LiftThrow
{
    /// <summary>
    /// What LiftThrowDiagnostics observed about one candidate collider. Sizes are in metres.
    /// </summary>
    internal struct LiftTargetFacts
    {
        internal bool IsTreeLog;
        internal bool IsItemDrop;
        internal bool IsFish;
        internal bool IsDestructible;
        internal bool IsCharacter;
        internal bool IsMineRock;
        internal bool IsMineRock5;
        internal bool AlreadyThrown;
        internal bool HasValidNetworkView;
        internal bool HasNonKinematicRigidbody;
        internal bool HasSolidEnabledCollider;
        internal float Diameter;
        internal float LogLength;
        internal float MaximumPropDiameter;
    }

    /// <summary>
    /// RejectedUnrecognizedType is the first member and therefore the default value, so an
    /// unevaluated candidate never reads as eligible.
    /// </summary>
    internal enum LiftTargetOutcome
    {
        RejectedUnrecognizedType,
        EligibleTreeLog,
        EligibleLooseItem,
        EligibleDestructible,
        RejectedMineRock5,
        RejectedMineRock,
        RejectedCharacter,
        RejectedFish,
        RejectedAlreadyThrown,
        RejectedInvalidNetworkView,
        RejectedNoMovableBody,
        RejectedNoSolidCollider,
        RejectedTooSmall,
        RejectedTooLarge,
        RejectedLogTooLong
    }
}
