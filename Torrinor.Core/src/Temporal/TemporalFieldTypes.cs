/*
 * Defines the wire types for temporal fields: a packet describing one field, the enums it carries,
 * and the result codes, flags and relations that TemporalFieldRegistry uses to accept packets and
 * decide which entities a field slows.
 */
using System;

namespace Torrinor.Core.Temporal
{
    public enum TemporalAuthorityRequestResult
    {
        Accepted,
        RejectedInvalid,
        RejectedStale,
        RejectedRate,
        RejectedCapacity
    }

    /// <summary>
    /// TemporalFieldRegistry.Receive returns one code per check, and the first check that fails
    /// decides the code.
    /// </summary>
    public enum TemporalReceiveResult
    {
        Accepted,
        RejectedAuthority,
        RejectedProtocol,
        RejectedInvalid,
        RejectedStale
    }

    /// <summary>
    /// Travels as int, so the values are fixed.
    /// </summary>
    public enum TemporalDomainShape
    {
        Box = 0,
        Sphere = 1
    }

    /// <summary>
    /// Each member is one bit, and a field affects an entity only if its permissions hold the
    /// single bit chosen for that entity's kind and relation.
    /// </summary>
    [Flags]
    public enum TemporalInteractionPermissions
    {
        AffectHostileCreatures = 1,
        AffectNeutralCreatures = 2,
        AffectAlliedCreatures = 4,
        AffectHostileProjectiles = 8,
        AffectNeutralProjectiles = 16,
        AffectAlliedProjectiles = 32,
        AffectOwnerProjectiles = 64,
        All = AffectHostileCreatures | AffectNeutralCreatures | AffectAlliedCreatures |
            AffectHostileProjectiles | AffectNeutralProjectiles | AffectAlliedProjectiles | AffectOwnerProjectiles,
        /// <summary>
        /// Default works out to 1 + 2 + 8 + 16 = 27, while All is 127.
        /// </summary>
        Default = AffectHostileCreatures | AffectNeutralCreatures | AffectHostileProjectiles | AffectNeutralProjectiles
    }

    public enum TemporalAudience
    {
        AllPeers = 0
    }

    public enum TemporalEntityKind
    {
        Creature,
        Projectile
    }

    /// <summary>
    /// The first five describe a creature, the rest a projectile's owner. Unknown is the default
    /// and never permits anything.
    /// </summary>
    public enum TemporalRelation
    {
        Unknown,
        /// <summary>
        /// FieldOwner and OtherPlayer map to no permission bit, so like Unknown they never permit.
        /// </summary>
        FieldOwner,
        Allied,
        Neutral,
        Hostile,
        Self,
        FriendlyCharacter,
        EnemyCharacter,
        Unrelated,
        OtherPlayer
    }

    /// <summary>
    /// Gives the relation of the entity being evaluated to the owner of one field.
    /// </summary>
    public delegate TemporalRelation TemporalRelationResolver(long fieldOwnerId);

    public struct TemporalFieldPacket
    {
        public int ProtocolVersion;
        public int FieldId;
        /// <summary>
        /// Sequence is compared with wraparound, so an update must differ from the stored value by
        /// a positive amount.
        /// </summary>
        public int Sequence;
        public long OwnerId;
        public long AuthorityId;
        public int PolicyRevision;
        /// <summary>
        /// The lowest rank wins where fields overlap.
        /// </summary>
        public int PrecedenceRank;
        public bool Active;
        public TemporalPoint Center;
        public TemporalDomainShape Shape;
        /// <summary>
        /// A sphere reads only X as its diameter, but Y and Z must still be positive.
        /// </summary>
        public TemporalPoint Dimensions;
        /// <summary>
        /// TimeScale must be above 0 and at most 1.
        /// </summary>
        public float TimeScale;
        public float SimulationResolutionHz;
        public float LifetimeSeconds;
        public TemporalAudience Audience;
        public TemporalInteractionPermissions Permissions;
    }
}
