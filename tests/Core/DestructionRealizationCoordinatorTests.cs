/*
 * Exercises the static coordinator, which keeps at most one open operation. Begin returns a new
 * id, or 0 when disabled or when an operation is already open. Record calls add to that operation,
 * and End(id) returns its Summary. Each test ends with Shutdown because the state is static.
 */
using Torrinor.Core;
using static Torrinor.Core.DestructionRealizationCoordinator;
using Xunit;

namespace Torrinor.Tests.Core
{
    public class DestructionRealizationCoordinatorTests
    {
        [Fact]
        public void OnlyOneOperationIsOpenAndOnlyItsIdClosesIt()
        {
            Initialize(false, 256, 4096);
            Assert.Equal(0, Begin("disabled"));
            Initialize(true, 256, 4096);
            int id = Begin("first");
            Assert.True(id > 0);
            Assert.Equal(0, Begin("second"));
            RecordVisual(0f, 0f, 0f, true);
            // A wrong id returns an empty summary and leaves the operation open, so the real id
            // still closes it with its one visual.
            Assert.Equal(0, End(id + 1).VisualEligible);
            Assert.Equal(1, End(id).VisualEligible);
            Assert.True(Begin("third") > id);
            Shutdown();
        }

        [Fact]
        public void VisualAndAudioShareOneEventBudgetAndYieldsClamp()
        {
            Initialize(true, 256, 3);
            int id = Begin("budget");
            RecordVisual(0f, 0f, 0f, true);
            RecordVisual(0f, 0f, 0f, false);
            // This call uses up the budget of 3, so the next audio call is dropped entirely, and
            // MaximumDistance stays at 5 (from 3, 4, 0) instead of 50.
            RecordAudio(3f, 4f, 0f, true);
            RecordAudio(30f, 40f, 0f, true);
            RecordYield(2, 1);
            // The -4 leaves the realized total at the first call's 1, so it cannot subtract.
            RecordYield(5, -4);
            Summary summary = End(id);
            Assert.Equal((2, 1, 1, 1), (summary.VisualEligible, summary.VisualRealized, summary.AudioEligible, summary.AudioRealized));
            Assert.Equal(5f, summary.MaximumDistance);
            Assert.Equal((3, 1), (summary.YieldEligible, summary.YieldRealized));
            Shutdown();
        }

        [Fact]
        public void CellGroupsSaturateAtMaximumCells()
        {
            Initialize(true, 2, 4096);
            int id = Begin("cells");
            RecordVisual(0f, 0f, 0f, true);
            RecordVisual(1f, 1f, 1f, true);
            RecordVisual(10f, 0f, 0f, true);
            // The four points are spread apart, yet the group count stops at the cap of 2 given to
            // Initialize while all four stay eligible.
            RecordVisual(20f, 0f, 0f, true);
            Summary summary = End(id);
            Assert.Equal(4, summary.VisualEligible);
            Assert.Equal(2, summary.VisualGroups);
            Shutdown();
        }
    }
}
