/*
 * Plain value types for the temporal field: a 3D point, and an evaluation result holding a time
 * scale, a contributing-field count and a simulation rate.
 */
namespace Torrinor.Core.Temporal
{
    public struct TemporalPoint
    {
        public float X;
        public float Y;
        public float Z;

        public TemporalPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct TemporalEvaluation
    {
        public float TimeScale;
        public int ContributingFields;
        public float SimulationResolutionHz;

        /// <summary>
        /// Internal, so only this assembly creates evaluations. The rate defaults to 50 Hz.
        /// </summary>
        internal TemporalEvaluation(float timeScale, int contributingFields, float simulationResolutionHz = 50.0f)
        {
            TimeScale = timeScale;
            ContributingFields = contributingFields;
            SimulationResolutionHz = simulationResolutionHz;
        }
    }
}
