/*
 * Pins down the pure temporal-field rules as xUnit facts. Each test calls static helpers directly
 * and shares no state with the others. They cover step admission driven by a caller-owned
 * accumulator, the peer compatibility gate, the box and sphere geometry that outlines a domain,
 * and the allowed moves of the shared-action lifecycle. The lifecycle test checks every ordered
 * pair of phases against an explicit table, so adding a phase or a transition means updating that
 * table as well.
 */
using System;
using System.Collections.Generic;
using Torrinor.Core.Representation;
using Torrinor.Core.Temporal;
using Xunit;
using Phase = Torrinor.Core.Representation.SharedActionPhase;

namespace Torrinor.Tests.Core
{
    public class TemporalRuleTests
    {
        [Fact]
        public void StepAdmissionAdvancesOneStepInFourAtQuarterScale()
        {
            // The accumulator is passed by ref and carries fractional progress from one call to
            // the next. At 0.25 a whole step is reached only on every fourth call, so the expected
            // pattern repeats twice over eight calls and ends with the accumulator back at exactly
            // zero.
            float accumulator = 0f;
            var steps = new List<bool>();
            for (int i = 0; i < 8; i++) steps.Add(TemporalStepAdmission.ShouldAdvance(0.25f, ref accumulator));
            Assert.Equal(new[] { false, false, false, true, false, false, false, true }, steps);
            Assert.Equal(0f, accumulator);
        }

        [Fact]
        public void CompatibilityNeedsProtocol4EnabledAndAReportUpTo10SecondsOld()
        {
            // Both age bounds are inclusive, so 0 and 10 seconds pass. A report aged 10.01 seconds
            // fails, and so does a negative age. Version 3 is refused, as is a peer with the
            // feature disabled.
            Assert.True(TemporalCompatibilityRules.IsCompatible(4, true, 0f));
            Assert.True(TemporalCompatibilityRules.IsCompatible(4, true, 10f));
            Assert.False(TemporalCompatibilityRules.IsCompatible(3, true, 0f));
            Assert.False(TemporalCompatibilityRules.IsCompatible(4, false, 0f));
            Assert.False(TemporalCompatibilityRules.IsCompatible(4, true, 10.01f));
            Assert.False(TemporalCompatibilityRules.IsCompatible(4, true, -0.01f));
        }

        [Fact]
        public void BoxCornersAreSignedByBitsAndTwelveEdgesJoinCornersDifferingInOneAxis()
        {
            var uses = new int[8];
            var edges = new HashSet<int>();
            for (int corner = 0; corner < 8; corner++)
            {
                // The size (2, 4, 6) is a full extent, so each corner sits at plus or minus half
                // of it on every axis. Bit 0 picks the X sign, bit 1 the Y sign and bit 2 the Z
                // sign. For example, corner 5 (binary 101) is (1, -2, 3).
                TemporalPoint point = TemporalDomainGeometry.BoxCorner(new TemporalPoint(2f, 4f, 6f), corner);
                Assert.Equal(((corner & 1) != 0 ? 1f : -1f, (corner & 2) != 0 ? 2f : -2f, (corner & 4) != 0 ? 3f : -3f),
                    (point.X, point.Y, point.Z));
            }
            for (int edge = 0; edge < 12; edge++)
            {
                // An edge's two corners must differ in exactly one bit, so their XOR is 1, 2 or 4.
                // No unordered pair may repeat, and every corner must end up on three edges.
                // Together these force the twelve edge indices to cover each edge of the box
                // exactly once.
                int a = TemporalDomainGeometry.BoxEdgeCorner(edge, false);
                int b = TemporalDomainGeometry.BoxEdgeCorner(edge, true);
                Assert.Contains(a ^ b, new[] { 1, 2, 4 });
                Assert.True(edges.Add(Math.Min(a, b) * 8 + Math.Max(a, b)));
                uses[a]++;
                uses[b]++;
            }
            Assert.All(uses, count => Assert.Equal(3, count));
        }

        [Fact]
        public void SpherePointsLieOnTheCircleOfTheirPlane()
        {
            var flatAxes = new HashSet<int>();
            for (int plane = 0; plane < 3; plane++)
            {
                int flat = -1;
                for (int step = 1; step <= 8; step++)
                {
                    // A diameter of 6 gives radius 3 at every angle tried. Within one plane, the
                    // same coordinate must be exactly zero at all eight angles. The three planes
                    // must each flatten a different axis.
                    TemporalPoint p = TemporalDomainGeometry.SpherePoint(6f, (TemporalCirclePlane)plane, step * 0.8f);
                    Assert.Equal(3.0, Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z), 4);
                    float[] axes = { p.X, p.Y, p.Z };
                    int zero = Array.FindIndex(axes, value => value == 0f);
                    Assert.True(zero >= 0 && (flat == -1 || zero == flat));
                    flat = zero;
                }
                Assert.True(flatAxes.Add(flat));
            }
        }

        [Fact]
        public void SharedActionProtocolFollowsTheLifecycle()
        {
            // Only these ten ordered pairs may pass, and every other pair must be refused,
            // including staying in the same phase. Interrupted is reachable from Preparing,
            // Holding and Executing, but not from Ready or Recovering, and both Recovering and
            // Interrupted lead only back to Ready.
            var allowed = new HashSet<(Phase, Phase)>
            {
                (Phase.Ready, Phase.Preparing), (Phase.Ready, Phase.Holding),
                (Phase.Preparing, Phase.Holding), (Phase.Preparing, Phase.Interrupted),
                (Phase.Holding, Phase.Executing), (Phase.Holding, Phase.Interrupted),
                (Phase.Executing, Phase.Recovering), (Phase.Executing, Phase.Interrupted),
                (Phase.Recovering, Phase.Ready), (Phase.Interrupted, Phase.Ready)
            };
            foreach (Phase current in Enum.GetValues(typeof(Phase)))
                foreach (Phase next in Enum.GetValues(typeof(Phase)))
                    Assert.Equal(allowed.Contains((current, next)), SharedActionProtocol.CanTransition(current, next));
        }
    }
}
