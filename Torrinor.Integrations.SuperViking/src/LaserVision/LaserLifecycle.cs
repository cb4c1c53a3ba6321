/*
 * Chooses a cleanup action for one laser entry from whether it is active, its age and its player's
 * state; the first matching check wins.
 */
namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserLifecycle
    {
        internal static LaserCleanupAction Evaluate(bool active, float ageSeconds, float timeoutSeconds,
            bool playerPresent, bool playerDead)
        {
            // Inactive entries become removable tombstones only after 5 seconds.
            if (!active) return ageSeconds > 5f ? LaserCleanupAction.RemoveTombstone : LaserCleanupAction.None;
            if (ageSeconds > timeoutSeconds) return LaserCleanupAction.Timeout;
            if (!playerPresent) return LaserCleanupAction.PlayerMissing;
            if (playerDead) return LaserCleanupAction.PlayerDead;
            return LaserCleanupAction.None;
        }
    }
}
