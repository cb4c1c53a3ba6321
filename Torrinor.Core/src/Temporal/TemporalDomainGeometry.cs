using System;

namespace Torrinor.Core.Temporal
{
    public enum TemporalCirclePlane
    {
        XY,
        XZ,
        YZ
    }

    /// <summary>
    /// Outline points relative to the domain centre.
    /// </summary>
    public static class TemporalDomainGeometry
    {
        /// <summary>
        /// Each edge joins two corners that differ in one bit: edges 0-3 run along X, 4-7 along Y,
        /// 8-11 along Z.
        /// </summary>
        private static readonly int[] EdgeStart = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        private static readonly int[] EdgeEnd = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };

        /// <summary>
        /// Bit 0 of the corner makes X positive, bit 1 Y and bit 2 Z; corner 0 is (-, -, -) and
        /// corner 7 is (+, +, +).
        /// </summary>
        public static TemporalPoint BoxCorner(TemporalPoint dimensions, int corner)
        {
            float x = dimensions.X * 0.5f;
            float y = dimensions.Y * 0.5f;
            float z = dimensions.Z * 0.5f;
            return new TemporalPoint(
                (corner & 1) != 0 ? x : -x,
                (corner & 2) != 0 ? y : -y,
                (corner & 4) != 0 ? z : -z);
        }

        public static int BoxEdgeCorner(int edge, bool end)
        {
            return end ? EdgeEnd[edge] : EdgeStart[edge];
        }

        public static TemporalPoint SpherePoint(float diameter, TemporalCirclePlane plane, float theta)
        {
            float radius = diameter * 0.5f;
            float a = radius * (float)Math.Cos(theta);
            float b = radius * (float)Math.Sin(theta);
            switch (plane)
            {
                case TemporalCirclePlane.XY: return new TemporalPoint(a, b, 0f);
                case TemporalCirclePlane.XZ: return new TemporalPoint(a, 0f, b);
                default: return new TemporalPoint(0f, a, b);
            }
        }
    }
}
