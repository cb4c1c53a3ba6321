/*
 * Holds the state and result values for laser-vision firing and cleanup: a two-flag transition
 * state, start outcomes and cleanup reasons.
 */
namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal struct LaserTransitionState
    {
        internal bool LocalFiring;
        internal bool PendingStop;
    }

    internal enum LaserStartAction
    {
        AlreadyFiring,
        NewCast,
        CoalescedRestart
    }

    internal enum LaserCleanupAction
    {
        None,
        RemoveTombstone,
        Timeout,
        PlayerMissing,
        PlayerDead
    }
}
