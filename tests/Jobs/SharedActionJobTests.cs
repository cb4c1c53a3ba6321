/*
 * Drives a scripted host session with shared actions enabled, injects shared-action packets from a
 * remote peer, and checks four things: the outbound broadcasts, the remote player's hand positions
 * printed by each show, the rejection of a malformed packet and the traffic counters.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class SharedActionJobTests
    {
        /// <summary>
        /// Common prefix of every packet injected from peer 2; each script appends the remaining
        /// fields and the closing bracket.
        /// </summary>
        private const string Rpc = "rpc 2 Torrinor_SharedAction_v1 p:[i:1 l:2 u:1 i:1 i:1 ";

        [Fact]
        public void PhasesGoToPeersAndARemoteHoldingPosesTheRemoteHandsUntilANewerReady()
        {
            // The third injected packet is cut short after l:0, which is the input the
            // malformed-packet rejection below expects.
            HostRun run = HostRun.Start("frames 1\npeer 2 3 0 0\nspawn item 1 0 1\nlift\nthrow\nframes 40\n" +
                Rpc + "i:2 i:2 l:0 u:0 f:1.5]\nframes 2\nshow\n" + Rpc + "i:1 i:0 l:0 u:0 f:1.5]\n" + Rpc + "i:3 i:0 l:0]\nframes 2\nshow\n" +
                Rpc + "i:3 i:0 l:0 u:0 f:1.5]\nframes 2\nshow\nquit\n",
                integrationConfig: "[SharedActions]\nEnabled = true\n");

            // Exactly five of the local side's phase packets must be broadcast to all peers during
            // the script.
            Assert.Equal(5, Regex.Matches(run.Output, @"\[Net\] -> all peers: Torrinor_SharedAction_v1 p:\[i:1 l:1 u:1 i:1 i:1").Count);
            // One match per show line of the remote player standing at (3, 0, 0), capturing
            // everything after hands=.
            MatchCollection hands = Regex.Matches(run.Output, @"Player\(Clone\) 2:1 at \(3, 0, 0\).* hands=(.*)");
            Assert.Equal("(2.807, 1.738, 0.468)/(3.193, 1.738, 0.468)", hands[0].Groups[1].Value);
            // The packets injected between the first two shows leave the remote hands where the
            // first show found them.
            Assert.Equal(hands[0].Groups[1].Value, hands[1].Groups[1].Value);
            Assert.Equal("(2.8, 0.9, 0)/(3.2, 0.9, 0)", hands[2].Groups[1].Value);
            Assert.Contains("Rejected malformed shared-action presentation packet", run.Output);
            Assert.Contains("Shared action presentation traffic: sent=5, received=2.", run.Output);
        }

        [Fact]
        public void APreparingHeartbeatKeepsTheRemoteHandsWhereThePhaseHasRampedThem()
        {
            HostRun run = HostRun.Start("frames 1\npeer 2 3 0 0\n" + Rpc + "i:1 i:1 l:0 u:0 f:1.5]\nframes 20\nshow\n" +
                Rpc + "i:2 i:1 l:0 u:0 f:1.5]\nframes 1\nshow\nquit\n",
                integrationConfig: "[SharedActions]\nEnabled = true\n");

            MatchCollection hands = Regex.Matches(run.Output, @"Player\(Clone\) 2:1 at \(3, 0, 0\).* hands=(.*)");
            Assert.Equal("(2.808, 1.669, 0.504)/(3.192, 1.669, 0.504)", hands[0].Groups[1].Value);
            Assert.Equal(hands[0].Groups[1].Value, hands[1].Groups[1].Value);
        }
    }
}
