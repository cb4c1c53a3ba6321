/*
 * Tests the registry that takes field packets from one authority and works out how those fields
 * slow an entity at a point. Field builds a valid packet (protocol 4, a 10-unit box at the origin,
 * scale 0.5, 20 Hz, a 1 s lifetime and every permission), and each test changes one value of it.
 * Send delivers the packet as authority 7. At evaluates a simulation-owned entity under a fixed
 * relation.
 */
using System;
using Torrinor.Core.Temporal;
using Xunit;
using Kind = Torrinor.Core.Temporal.TemporalEntityKind;
using Perm = Torrinor.Core.Temporal.TemporalInteractionPermissions;
using Rel = Torrinor.Core.Temporal.TemporalRelation;
using Res = Torrinor.Core.Temporal.TemporalReceiveResult;

namespace Torrinor.Tests.Core
{
    public class TemporalFieldRegistryTests
    {
        private const long Authority = 7;
        private static readonly TemporalPoint Origin = new TemporalPoint(0f, 0f, 0f);
        private readonly TemporalFieldRegistry _registry = new TemporalFieldRegistry();

        private static TemporalFieldPacket Field(long owner, int field = 1, int sequence = 1, bool active = true,
            int rank = 1000, float scale = 0.5f, float hz = 20f, float lifetime = 1f)
        {
            return new TemporalFieldPacket
            {
                ProtocolVersion = 4, FieldId = field, Sequence = sequence, OwnerId = owner, AuthorityId = Authority,
                PrecedenceRank = rank, Active = active, Center = Origin, Shape = TemporalDomainShape.Box,
                Dimensions = new TemporalPoint(10f, 10f, 10f), TimeScale = scale, SimulationResolutionHz = hz,
                LifetimeSeconds = lifetime, Permissions = Perm.All
            };
        }

        private Res Send(TemporalFieldPacket packet, float now = 0f) { return _registry.Receive(Authority, packet, now); }

        private TemporalEvaluation At(TemporalPoint point, float now = 0f, Kind kind = Kind.Creature, Rel relation = Rel.Hostile)
        {
            return _registry.EvaluateEntity(point, kind, true, owner => relation, now);
        }

        [Fact]
        public void RejectsWrongAuthorityAndInvalidPackets()
        {
            // Receiving as authority 8 while the packet names 7 is rejected.
            Assert.Equal(Res.RejectedAuthority, _registry.Receive(8, Field(1), 0f));
            TemporalFieldPacket packet = Field(1);
            packet.AuthorityId = 0;
            // An authority of 0 is rejected even when packet and receiver agree on it.
            Assert.Equal(Res.RejectedAuthority, _registry.Receive(0, packet, 0f));
            packet = Field(1);
            packet.ProtocolVersion = 3;
            Assert.Equal(Res.RejectedProtocol, Send(packet));
            // Each lambda breaks one value of a fresh valid packet, so only that value can cause
            // the rejection.
            Func<TemporalFieldPacket, TemporalFieldPacket>[] breaks =
            {
                p => { p.FieldId = 0; return p; }, p => { p.OwnerId = 0; return p; },
                p => { p.Center.Y = float.NaN; return p; }, p => { p.Dimensions.Z = 0f; return p; },
                p => { p.TimeScale = 0f; return p; }, p => { p.TimeScale = 1.01f; return p; },
                p => { p.SimulationResolutionHz = 0f; return p; }, p => { p.LifetimeSeconds = float.PositiveInfinity; return p; },
                p => { p.Shape = (TemporalDomainShape)2; return p; }
            };
            foreach (var change in breaks) Assert.Equal(Res.RejectedInvalid, Send(change(Field(1))));
        }

        [Fact]
        public void OnlyNewerSequencesAreAcceptedAndAnInactivePacketEndsTheField()
        {
            Assert.Equal(Res.Accepted, Send(Field(1, sequence: 5)));
            // Sequences are tracked per field: a repeated 5 and an older 4 are stale for field 1,
            // while field 2 accepts 4.
            Assert.Equal(Res.RejectedStale, Send(Field(1, sequence: 5), 0.1f));
            Assert.Equal(Res.RejectedStale, Send(Field(1, sequence: 4), 0.1f));
            Assert.Equal(Res.Accepted, Send(Field(1, field: 2, sequence: 4), 0.1f));
            Assert.Equal(Res.Accepted, Send(Field(1, sequence: 6, active: false), 0.2f));
            // The inactive packet ended field 1, leaving only field 2 active.
            Assert.Equal(1, _registry.ActiveCount);
            // A late replay of the activation stays stale until the tombstone expires.
            Assert.Equal(Res.RejectedStale, Send(Field(1, sequence: 5), 0.3f));
            // By 1.2 s, one second after the deactivation at 0.2 s, the old activation is taken as
            // new.
            Assert.Equal(Res.Accepted, Send(Field(1, sequence: 5), 1.2f));
        }

        [Fact]
        public void BoxUsesHalfDimensionsAndSphereHalfOfX()
        {
            // The box has half-extents 5, 2 and 1 around x = 100 and the sphere has radius 5 at
            // the origin, so no test point falls in both.
            TemporalFieldPacket box = Field(1);
            box.Center = new TemporalPoint(100f, 0f, 0f);
            box.Dimensions = new TemporalPoint(10f, 4f, 2f);
            TemporalFieldPacket sphere = Field(2);
            sphere.Shape = TemporalDomainShape.Sphere;
            sphere.Dimensions = new TemporalPoint(10f, 1f, 1f);
            Send(box);
            Send(sphere);
            // A point on the box faces counts as inside, and one a tenth past any face does not.
            Assert.Equal(1, At(new TemporalPoint(105f, 2f, -1f)).ContributingFields);
            Assert.Equal(0, At(new TemporalPoint(105.1f, 0f, 0f)).ContributingFields);
            Assert.Equal(0, At(new TemporalPoint(100f, 2.1f, 0f)).ContributingFields);
            Assert.Equal(0, At(new TemporalPoint(100f, 0f, 1.1f)).ContributingFields);
            // (3, 4, 0) lies exactly 5 from the origin and counts; (3, 4.1, 0) is about 5.08 away
            // and does not.
            Assert.Equal(1, At(new TemporalPoint(3f, 4f, 0f)).ContributingFields);
            Assert.Equal(0, At(new TemporalPoint(3f, 4.1f, 0f)).ContributingFields);
        }

        [Fact]
        public void EachRelationNeedsItsOwnPermission()
        {
            var cases = new (Kind Kind, Rel Relation, Perm Flag)[]
            {
                (Kind.Creature, Rel.Hostile, Perm.AffectHostileCreatures), (Kind.Creature, Rel.Neutral, Perm.AffectNeutralCreatures),
                (Kind.Creature, Rel.Allied, Perm.AffectAlliedCreatures), (Kind.Creature, Rel.FieldOwner, 0), (Kind.Creature, Rel.Unknown, 0),
                (Kind.Projectile, Rel.EnemyCharacter, Perm.AffectHostileProjectiles), (Kind.Projectile, Rel.Unrelated, Perm.AffectNeutralProjectiles),
                (Kind.Projectile, Rel.FriendlyCharacter, Perm.AffectAlliedProjectiles), (Kind.Projectile, Rel.Self, Perm.AffectOwnerProjectiles),
                (Kind.Projectile, Rel.OtherPlayer, 0)
            };
            // Each packet reuses field 1 with a higher sequence, so it replaces the one before.
            int sequence = 0;
            foreach (var item in cases)
            {
                // Only its own flag slows it; every flag but its own does not. "Never" relations
                // stay at full speed with every flag.
                TemporalFieldPacket field = Field(1, sequence: ++sequence);
                // Relations with no flag (0) get every permission instead, yet still expect full
                // speed, 1.
                field.Permissions = item.Flag == 0 ? Perm.All : item.Flag;
                Send(field);
                Assert.Equal(item.Flag == 0 ? 1f : 0.5f, At(Origin, 0f, item.Kind, item.Relation).TimeScale);
                field.Sequence = ++sequence;
                field.Permissions = Perm.All & ~item.Flag;
                Send(field);
                Assert.Equal(1f, At(Origin, 0f, item.Kind, item.Relation).TimeScale);
            }
        }

        [Fact]
        public void LowestRankWinsThenLowerOwner()
        {
            // Rank 1 beats rank 2 even though its owner id, 20, is higher, and both fields still
            // count as contributing.
            Send(Field(20, rank: 1, scale: 0.5f, hz: 20f));
            Send(Field(5, rank: 2, scale: 0.25f, hz: 10f));
            TemporalEvaluation byRank = At(Origin);
            Assert.Equal((0.5f, 20f, 2), (byRank.TimeScale, byRank.SimulationResolutionHz, byRank.ContributingFields));
            // Owners 10, 20 and 40 now share rank 1, and the lowest owner, 10, supplies scale
            // 0.75. All four count although each uses field id 1, since they differ by owner.
            Send(Field(10, rank: 1, scale: 0.75f, hz: 30f));
            Send(Field(40, rank: 1, scale: 0.9f, hz: 40f));
            TemporalEvaluation byOwner = At(Origin);
            Assert.Equal((0.75f, 4), (byOwner.TimeScale, byOwner.ContributingFields));
        }

        [Fact]
        public void NoScaleUnlessSimulationOwner()
        {
            Send(Field(1));
            // With the simulation-owner argument false, nothing applies: scale 1, no fields, and
            // 50 Hz as the resolution when no field contributes.
            TemporalEvaluation evaluation = _registry.EvaluateEntity(Origin, Kind.Creature, false, owner => Rel.Hostile, 0f);
            Assert.Equal((1f, 0, 50f), (evaluation.TimeScale, evaluation.ContributingFields, evaluation.SimulationResolutionHz));
        }

        [Fact]
        public void FieldsLapseAfterTheirLifetime()
        {
            Send(Field(1, lifetime: 1f));
            Send(Field(2, lifetime: 3f));
            Assert.Equal(2, _registry.ActiveCount);
            // At 1 s the 1 s field no longer contributes, even before Expire removes it from
            // ActiveCount.
            Assert.Equal(1, At(Origin, 1f).ContributingFields);
            _registry.Expire(1f);
            Assert.Equal(1, _registry.ActiveCount);
            // A lifetime that ends exactly at the Expire time counts as lapsed.
            _registry.Expire(3f);
            Assert.Equal(0, _registry.ActiveCount);
        }
    }
}
