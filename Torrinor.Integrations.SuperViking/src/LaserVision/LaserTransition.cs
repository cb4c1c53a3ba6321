/*
 * Tracks the local firing and pending-stop flags so a stop that has not been sent yet can be
 * retried or merged into a restart.
 */
namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserTransition
    {
        internal static LaserStartAction Start(ref LaserTransitionState state)
        {
            if (state.LocalFiring) return LaserStartAction.AlreadyFiring;
            state.LocalFiring = true;
            // A start while a stop is still unsent clears that stop and keeps the same cast.
            if (!state.PendingStop) return LaserStartAction.NewCast;
            state.PendingStop = false;
            return LaserStartAction.CoalescedRestart;
        }

        internal static void RequestStop(ref LaserTransitionState state)
        {
            if (!state.LocalFiring) return;
            state.LocalFiring = false;
            state.PendingStop = true;
        }

        internal static void CompleteStop(ref LaserTransitionState state, bool published)
        {
            // An unsent stop stays pending so a later call can retry it.
            if (published) state.PendingStop = false;
        }
    }
}
