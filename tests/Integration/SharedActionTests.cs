/*
 * Checks the shared-action rules and the registry that screens received packets. The registry
 * checks the protocol version and the sender against the packet's actor, then the field ranges. It
 * then rejects packets that are not newer, tracked per actor and action kind until Expire drops
 * them. xUnit builds a new instance for each fact, so every test starts with an empty registry.
 * Send always uses sender 9, the actor that Packet sets.
 */
using System;
using Torrinor.Core.Representation;
using Torrinor.Integrations.SuperViking.SharedActions;
using Xunit;
using Result = Torrinor.Integrations.SuperViking.SharedActions.SharedActionReceiveResult;

namespace Torrinor.Tests.Integration
{
    public class SharedActionTests
    {
        private readonly SharedActionRegistry _registry = new SharedActionRegistry();

        /// <summary>
        /// The defaults form a valid Holding packet from actor 9 with a 1.5-second lifetime, and
        /// the expiry test depends on that lifetime.
        /// </summary>
        private static SharedActionPacket Packet(int action = 1, int sequence = 1, int kind = 1)
        {
            return new SharedActionPacket
            {
                ProtocolVersion = 1, ActorId = 9, ActionKind = kind, ActionId = action, Sequence = sequence,
                Phase = SharedActionPhase.Holding, LifetimeSeconds = 1.5f
            };
        }

        private Result Send(SharedActionPacket packet, float now = 0f) { return _registry.Receive(9, packet, now); }

        [Fact]
        public void RulesNeverTransitionToTheSamePhaseAndOtherwiseFollowTheProtocol()
        {
            // Every pair of phases is compared. The rules must agree with the protocol table and
            // must also refuse any move from a phase to itself.
            foreach (SharedActionPhase current in Enum.GetValues(typeof(SharedActionPhase)))
                foreach (SharedActionPhase next in Enum.GetValues(typeof(SharedActionPhase)))
                    Assert.Equal(current != next && SharedActionProtocol.CanTransition(current, next),
                        SharedActionRules.CanTransition(current, next));
        }

        [Fact]
        public void RegistryRejectsForeignProtocolSenderAndInvalidFields()
        {
            SharedActionPacket protocol = Packet();
            protocol.ProtocolVersion = 2;
            Assert.Equal(Result.RejectedProtocol, Send(protocol));
            Assert.Equal(Result.RejectedSender, _registry.Receive(8, Packet(), 0f));
            SharedActionPacket noActor = Packet();
            noActor.ActorId = 0;
            Assert.Equal(Result.RejectedSender, _registry.Receive(0, noActor, 0f));
            // Each change breaks exactly one field of an otherwise valid packet: a zero kind, a
            // negative action id, a zero sequence, a phase value past either end of the enum, or a
            // NaN or zero lifetime.
            Func<SharedActionPacket, SharedActionPacket>[] breaks =
            {
                p => { p.ActionKind = 0; return p; }, p => { p.ActionId = -1; return p; }, p => { p.Sequence = 0; return p; },
                p => { p.Phase = (SharedActionPhase)6; return p; }, p => { p.Phase = (SharedActionPhase)(-1); return p; },
                p => { p.LifetimeSeconds = float.NaN; return p; }, p => { p.LifetimeSeconds = 0f; return p; }
            };
            foreach (var change in breaks)
                Assert.Equal(Result.RejectedInvalid, Send(change(Packet())));
        }

        [Fact]
        public void RegistryAcceptsOnlyNewerPacketsPerActorAndKind()
        {
            // Within kind 1 the action id decides first. After action 2 at sequence 2, a repeat is
            // stale, a lower sequence is stale, and so is action 1 even with the higher sequence
            // 5. Kind 2 is tracked separately and accepts its own first packet. A higher action id
            // is accepted even at sequence 1.
            Assert.Equal(Result.Accepted, Send(Packet(2, 2)));
            Assert.Equal(Result.RejectedStale, Send(Packet(2, 2)));
            Assert.Equal(Result.RejectedStale, Send(Packet(2, 1)));
            Assert.Equal(Result.RejectedStale, Send(Packet(1, 5)));
            Assert.Equal(Result.Accepted, Send(Packet(1, 1, kind: 2)));
            Assert.Equal(Result.Accepted, Send(Packet(3, 1)));
        }

        [Fact]
        public void AnExpiredActionIsForgotten()
        {
            // The record lives 1.5 seconds from receipt at time 0. Expire at 1.4 keeps it, so a
            // lower action id is still stale. Expire at exactly 1.5 removes it, and action 1 is
            // then accepted.
            Send(Packet(2, 2), 0f);
            _registry.Expire(1.4f);
            Assert.Equal(Result.RejectedStale, Send(Packet(1, 1), 1.4f));
            _registry.Expire(1.5f);
            Assert.Equal(Result.Accepted, Send(Packet(1, 1), 1.5f));
        }
    }
}
