/*
 * Checks the rock-hit audio budget. After Reset, given a total cap, a per-cell cap and a cell
 * size, it admits requests until either cap is reached. It counts admissions and suppressions
 * until the next Reset clears the counts and the cell tallies.
 */
using Torrinor.Integrations.SuperViking.Destruction;
using Xunit;

namespace Torrinor.Tests.Integration
{
    public class RockHitAudioBudgetTests
    {
        [Fact]
        public void AdmitsUpToThePerCellAndTotalCaps()
        {
            var budget = new RockHitAudioBudget();
            // With cells 1 unit wide, 0.1, 0.9 and 0.5 share a cell, so the third is suppressed by
            // the per-cell cap of 2. Then -0.5 lands in another cell and is admitted. Position 5
            // is refused because all 3 of the total are spent.
            budget.Reset(3, 2, 1f);
            Assert.True(budget.TryAdmit(0.1f, 0f, 0f));
            Assert.True(budget.TryAdmit(0.9f, 0f, 0f));
            Assert.False(budget.TryAdmit(0.5f, 0f, 0f));
            Assert.True(budget.TryAdmit(-0.5f, 0f, 0f));
            Assert.False(budget.TryAdmit(5f, 0f, 0f));
            Assert.Equal((3, 2), (budget.Admitted, budget.Suppressed));
        }

        [Fact]
        public void NonFinitePositionsBypassTheCapsButUseUpTheTotal()
        {
            var budget = new RockHitAudioBudget();
            budget.Reset(2, 1, 1f);
            // NaN and infinity are admitted even though the per-cell cap is 1. Each still uses up
            // the total of 2, leaving no room for the finite request.
            Assert.True(budget.TryAdmit(float.NaN, 0f, 0f));
            Assert.True(budget.TryAdmit(0f, float.PositiveInfinity, 0f));
            Assert.False(budget.TryAdmit(0f, 0f, 0f));
            Assert.Equal(2, budget.Admitted);
        }

        [Fact]
        public void ResetClearsCountsAndCells()
        {
            // The second request at the same spot is suppressed. After the second Reset both
            // counts read zero, and the same position is admitted again.
            var budget = new RockHitAudioBudget();
            budget.Reset(1, 1, 1f);
            budget.TryAdmit(0f, 0f, 0f);
            budget.TryAdmit(0f, 0f, 0f);
            budget.Reset(1, 1, 1f);
            Assert.Equal((0, 0), (budget.Admitted, budget.Suppressed));
            Assert.True(budget.TryAdmit(0f, 0f, 0f));
        }
    }
}
