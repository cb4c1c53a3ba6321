/*
 * Runs lift and throw scripts on the host and reads the console together with the JSON reports.
 * The target diagnostics list each candidate's outcome, and the shared-action timeline records the
 * phase sequence of a throw and of an interrupted lift. Config can turn both diagnostics off.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class LiftThrowTests
    {
        [Fact]
        public void AnAcceptedAttemptReportsEachCandidatesOutcome()
        {
            // The script lifts, throws, then lifts again, so the item appears as Stone, rejected
            // as already thrown. The log is the only eligible candidate, and the fish, rock and
            // creature are each rejected for their kind.
            HostRun run = HostRun.Start("frames 1\nspawn item 0.5 0 1\nspawn fish -0.5 0 1.2\nspawn rock5 1.5 0 2.5\n" +
                "spawn creature -1.5 0 2\nspawn log 0 0 2.5\nlift\nthrow\nlift\nquit\n");

            Assert.Matches(@"Lift/Throw attempt #\d+ accepted; candidates=5\.", run.Output);
            Assert.Contains("  Rock5: RejectedMineRock5, SuperVikingAccepted=False, diameter=3.1 m, rigidbody=False, owner=True", run.Output);
            string report = run.Report("lift-throw-target.json");
            Assert.Contains("\"accepted\": true", report);
            foreach (string candidate in new[] { "Stone\", \"outcome\": \"RejectedAlreadyThrown", "Fish\", \"outcome\": \"RejectedFish",
                "Rock5\", \"outcome\": \"RejectedMineRock5", "Greyling\", \"outcome\": \"RejectedCharacter", "Log\", \"outcome\": \"EligibleTreeLog" })
                Assert.Contains("{\"name\": \"" + candidate + "\"", report);
        }

        [Fact]
        public void AThrowWalksItsPhasesInOrderWithoutHeartbeats()
        {
            HostRun run = HostRun.Start("frames 1\nspawn item 0.5 0 1\nlift\nframes 30\nthrow\nframes 30\nmove 50 0 50\nlift\nframes 25\nquit\n");

            // Only the last eight phases are compared, so earlier timeline entries do not matter.
            // The lift made after moving to (50, 0, 50) goes Preparing, then Interrupted, then
            // back to Ready.
            string[] phases = Regex.Matches(run.Report("shared-action-timeline.json"), "\"phase\": \"(\\w+)\"")
                .Select(match => match.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "Preparing", "Holding", "Executing", "Recovering", "Ready", "Preparing", "Interrupted", "Ready" },
                phases.Skip(phases.Length - 8));
            Assert.Matches(@"PropLiftThrow #1 -> Recovering \(bounded recovery\)", run.Output);
            Assert.DoesNotContain("heartbeat", run.Report("shared-action-timeline.json"));
        }

        [Fact]
        public void DisabledDiagnosticsInstallNothingAndWriteNoTimeline()
        {
            // With both diagnostics off, only the disabled notice is printed, no attempt is
            // logged, and Report returns null for the timeline file.
            HostRun run = HostRun.Start("frames 1\nspawn item 0.5 0 1\nlift\nquit\n",
                integrationConfig: "[Diagnostics]\nLiftThrowTargets = false\nSharedActionTimeline = false\n");

            Assert.Contains("Lift/Throw rejection diagnostics are disabled by config.", run.Output);
            Assert.DoesNotContain("Lift/Throw attempt", run.Output);
            Assert.Null(run.Report("shared-action-timeline.json"));
        }
    }
}
