/*
 * Holds the global laser event rate cap and the time gate used before publishing.
 */
namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserTraffic
    {
        internal const float MaximumEventsPerSecond = 30f;
        internal static bool CanPublish(float now, float nextAllowed) { return now >= nextAllowed; }
    }
}
