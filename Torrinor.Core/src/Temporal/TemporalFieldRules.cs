namespace Torrinor.Core.Temporal
{
    public static class TemporalFieldRules
    {
        /// <summary>
        /// Sequences wrap around: int.MinValue follows int.MaxValue because their difference is 1.
        /// </summary>
        public static bool ShouldAccept(bool hasState, int currentSequence, int incomingSequence)
        {
            if (!hasState) return true;
            return incomingSequence - currentSequence > 0;
        }
    }

    public static class TemporalCompatibilityRules
    {
        /// <summary>
        /// Clients report every 3 s, so a report up to 10 s old survives two lost reports. A
        /// negative or NaN age is never compatible.
        /// </summary>
        public static bool IsCompatible(int protocolVersion, bool enabled, float ageSeconds)
        {
            return protocolVersion == 4 && enabled && ageSeconds >= 0f && ageSeconds <= 10f;
        }
    }

    public static class TemporalStepAdmission
    {
        /// <summary>
        /// The scale is clamped to 0..1, and NaN counts as 1 so a bad value never freezes a step.
        /// </summary>
        public static bool ShouldAdvance(float scale, ref float accumulator)
        {
            if (float.IsNaN(scale) || scale > 1f) scale = 1f;
            else if (scale < 0f) scale = 0f;
            accumulator += scale;
            if (accumulator < 1f) return false;
            accumulator -= 1f;
            return true;
        }
    }
}
