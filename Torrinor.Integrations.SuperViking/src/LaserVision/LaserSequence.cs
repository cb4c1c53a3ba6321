/*
 * Decides whether an incoming laser update is newer than the stored one.
 */
namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserSequence
    {
        internal static bool ShouldAccept(bool hasState, int currentCast, int currentSequence,
            int incomingCast, int incomingSequence)
        {
            if (!hasState) return true;
            if (incomingCast == currentCast) return incomingSequence > currentSequence;
            // The difference is compared, so under unchecked arithmetic int.MaxValue to
            // int.MinValue gives 1 and is accepted.
            return incomingCast - currentCast > 0;
        }
    }
}
