/*
 * Runs scripted host sessions through HostRun and checks the ground slam from console output and
 * JSON reports. It covers the slam as a timed operation with call groups, the destruction budget
 * capping rock-hit effects and sounds, every hit being presented once the budget is off, and the
 * experimental coordinator grouping visuals and audio. Tail and Slam are config fragments combined
 * per test, and Rocks spawns two rock5 targets. Finish slams, then waits 1.8 seconds, which is
 * past the 1.5-second tail, before showing state and quitting.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class GroundSlamTests
    {
        private const string Tail = "[Diagnostics]\nOperationTailSeconds = 1.5\n";
        private const string Slam = "[Diagnostics]\nGroundSlamEnabled = true\n";
        private const string Rocks = "spawn rock5 2 0 0\nspawn rock5 -2 0 1\n";
        private const string Finish = "frames 2\nslam 0 0 0\nwait 1.8\nshow\nquit\n";

        /// <summary>
        /// Reads N from an indented "name: calls=N," line. A metric that never appears counts as 0,
        /// so a zero result cannot tell a missing line apart from zero calls.
        /// </summary>
        private static int Count(HostRun run, string metric)
        {
            Match match = Regex.Match(run.Output, "  " + Regex.Escape(metric) + @": calls=(\d+),");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        [Fact]
        public void SlamIsATimedOperationWithItsGroupsInTheReport()
        {
            HostRun run = HostRun.Start(Rocks + "spawn rock 0 0 2\nspawn tree 1 0 -2\nspawn destructible -1 0 -1\n" + Finish,
                coreConfig: Tail, integrationConfig: Slam);

            // The id from the began line is reused to match the finished line and the report file.
            // The file name pads the id to four digits, so id 7 reads operation-0007.json.
            string id = Regex.Match(run.Output, @"Operation #(\d+) \(SuperViking\.GroundSlam\) began\.").Groups[1].Value;
            Assert.Matches(@"Operation #" + id + @" \(SuperViking\.GroundSlam\) finished \(tail window complete\)\. Root=[\d.]+ ms; groups=\d+\.", run.Output);
            string report = run.Report("operation-" + id.PadLeft(4, '0') + ".json");
            Assert.Contains("\"reason\": \"tail window complete\"", report);
            // Each group must have been called at least once, and the report must carry exactly
            // the count the console metric shows.
            foreach (string group in new[] { "MineRock5.RPC_Damage", "MineRock5.UpdateSupport", "Destructible.CreateDestructionEffects",
                "AudioMan.RequestPlaySound", "TerrainComp.DoOperation", "SuperViking.Util.DamageUtil.AreaDamage",
                "SuperViking.Util.Crater.Dig", "SuperViking.Util.Crater.AreaReady" })
            {
                Assert.True(Count(run, group) > 0, group);
                Assert.Contains("{\"name\": \"" + group + "\", \"calls\": " + Count(run, group) + ",", report);
            }
        }

        [Fact]
        public void BudgetsCapTheSlamsRockEffectsAndSoundsAndSupportRunsOncePerGeneration()
        {
            // The total cap is 4 and the per-cell cap is 1.
            HostRun run = HostRun.Start(Rocks + Finish, coreConfig: Tail, integrationConfig: Slam
                + "[Destruction]\nRockHitMaximumAudioRequests = 4\nRockHitMaximumAudioRequestsPerCell = 1\n");

            // The two rocks' eight sections lie in three cells: one admitted effect each.
            Assert.Equal((3, 13), (Count(run, "Torrinor.RockHitEffects.Admitted"), Count(run, "Torrinor.RockHitEffects.Suppressed")));
            // Audio admits one request in each of the three cells, which stays under the total cap
            // of 4, and exactly those three sounds play.
            Assert.Equal(3, Count(run, "Torrinor.RockHitAudio.Admitted"));
            Assert.Contains("soundsPlayed=3 ", run.Output);
            Assert.Equal(8, Count(run, "Torrinor.DestroyedRockSectionHitsSkipped"));
            // Each rock: the first hit, then one support update per section it loses.
            Assert.Equal(2, Regex.Matches(run.Output, @"sections=-10/-10/-10/-10 supportUpdates=5").Count);
            // With the budget on, no [ZLog] damage line appears. The next test shows that line
            // returns once the budget is disabled.
            Assert.DoesNotContain("[ZLog]", run.Output);
        }

        [Fact]
        public void WithoutTheBudgetEveryHitIsPresentedAndLogged()
        {
            // Without the budget, no Torrinor.RockHit metric is printed at all and all 16 hits
            // play a sound. Each rock ends with 12 support updates instead of 5.
            HostRun run = HostRun.Start(Rocks + Finish, coreConfig: Tail, integrationConfig: Slam + "[Destruction]\nRockHitAudioBudget = false\n");

            Assert.Contains("GroundSlam rock-hit audio budget is disabled by config.", run.Output);
            Assert.DoesNotContain("Torrinor.RockHit", run.Output);
            Assert.Contains("soundsPlayed=16 ", run.Output);
            Assert.Equal(2, Regex.Matches(run.Output, @"sections=-10/-10/-10/-10 supportUpdates=12").Count);
            Assert.Contains("[ZLog] Damaged MineRock5", run.Output);
        }

        [Fact]
        public void CoordinatorCountsTheSlamReplaysSuppressedGroupsAndSkipsSupportForIntactSections()
        {
            // Coordination is switched on in both configs, because the integration's request takes
            // effect only when Core coordination is also enabled.
            HostRun run = HostRun.Start(Rocks + Finish, coreConfig: Tail + "[Destruction]\nExperimentalDestructionCoordination = true\n",
                integrationConfig: Slam + "DetailedDestructionDiagnostics = true\n"
                + "[Destruction]\nExperimentalDestructionCoordination = true\nExperimentalVisualAggregation = true\n");

            Assert.Equal((16, 6, 3), (Count(run, "Torrinor.Destruction.VisualEligible"), Count(run, "Torrinor.Destruction.VisualRealized"),
                Count(run, "Torrinor.Destruction.VisualGroups")));
            // Hit sounds play after Impact returns, inside the audio window that keeps the coordinator operation open.
            Assert.Equal((6, 6, 3), (Count(run, "Torrinor.Destruction.AudioEligible"), Count(run, "Torrinor.Destruction.AudioRealized"),
                Count(run, "Torrinor.Destruction.AudioGroups")));
            // The three aggregated groups match the three visual and audio groups. The 16 + 3
            // effect creations below equal one per hit plus one per group.
            Assert.Equal(3, Count(run, "Torrinor.RockHitEffects.AggregatedGroups"));
            Assert.Equal(16 + 3, Count(run, "EffectList.Create"));
            // Only the eight hits that broke a section still check support.
            Assert.Equal((16, 8), (Count(run, "MineRock5.RPC_Damage"), Count(run, "MineRock5.CheckSupport")));
        }
    }
}
