/*
 * Casts a local laser, then injects a remote start and stop from peer 2 as raw RPCs. It checks the
 * outgoing broadcast, the single beam built for the remote player and its removal, and the
 * counters written to laser-vision.json.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class LaserVisionTests
    {
        /// <summary>
        /// Both injected calls share this prefix. They differ only in the second integer (1, then
        /// 2), the boolean and the vector.
        /// </summary>
        private const string Rpc = "rpc 2 Torrinor_LaserVisionPresentation_v1 z:2:1 ";

        [Fact]
        public void ARemoteStartBuildsABeamThatAStopRemovesAndTheMetricsCountIt()
        {
            HostRun run = HostRun.Start("frames 1\npeer 2 5 0 0\nlaser 0 1 10\nframes 3\nlaser off\n" +
                Rpc + "i:1 i:1 b:true v:5,1,10\nframes 3\nshow\n" + Rpc + "i:1 i:2 b:false v:0,0,0\nframes 3\nshow\nquit\n",
                integrationConfig: "[LaserEyes]\nEnabled = true\n");

            Assert.Matches(@"\[Net\] -> all peers: Torrinor_LaserVisionPresentation_v1 z:1:1 i:\d+ i:1 b:true v:0,1,10", run.Output);
            Assert.Matches(@"Laser Vision cast \d+ presentation stopped\.", run.Output);
            // Exactly one remote beam named for peer 2 is reported. It has four lines and ends at
            // the start packet's vector (5, 1, 10).
            Assert.Single(Regex.Matches(run.Output, @"TorrinorRemoteLaser_2:1 at .* lines=4 .* core0 \(4\.907, 1\.868, 0\.036\)->\(5, 1, 10\)"));
            Assert.DoesNotContain("[Error", run.Output);
            string report = run.Report("laser-vision.json");
            Assert.Matches("\"received\": {\"start\": [1-9]", report);
            Assert.Matches("\"beamsBuilt\": [1-9]", report);
            Assert.Contains("\"lastCleanup\": \"stop\"", report);
        }
    }
}
