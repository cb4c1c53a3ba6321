/*
 * Ordering rules for shared actions: phase changes and which incoming packet is newer.
 */
using Torrinor.Core.Representation;

namespace Torrinor.Integrations.SuperViking.SharedActions
{
    internal static class SharedActionRules
    {
        internal static bool CanTransition(SharedActionPhase current, SharedActionPhase next)
        {
            // A repeated phase is never a transition, even when the protocol would allow it.
            return current != next && SharedActionProtocol.CanTransition(current, next);
        }

        internal static bool ShouldAccept(bool hasState, int currentAction, int currentSequence,
            int incomingAction, int incomingSequence)
        {
            if (!hasState) return true;
            if (incomingAction == currentAction) return incomingSequence > currentSequence;
            // As with laser casts, the id difference is compared, so a wrapped id still counts as
            // newer.
            return incomingAction - currentAction > 0;
        }
    }
}
