/*
 * Runs scripted host sessions with temporal fields enabled. They check that slowing the local
 * speed creates a visible domain while the global clock stays at one, and that peer requests are
 * accepted or refused by capability, sender and precedence. They also check that entities inside a
 * field move at a quarter pace depending on their relation to its owner.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class TemporalFieldTests
    {
        private const string Enabled = "[TemporalFields]\nEnabled = true\n";

        /// <summary>The z of each `show` line of the object with that ZDOID, in order.</summary>
        private static float[] Z(HostRun run, string id)
        {
            // Captures the third coordinate of each show line for the ZDOID, admitting exponent
            // notation; invariant-culture parsing keeps the decimal point independent of the
            // machine locale.
            return Regex.Matches(run.Output, @"\) " + id + @" at \([^,]+, [^,]+, ([-\d.E]+)\)")
                .Select(match => float.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        private static float Moved(HostRun run, string id)
        {
            float[] z = Z(run, id);
            // Needs at least two show lines for the ZDOID and measures only the change between the
            // first two.
            return z[1] - z[0];
        }

        [Fact]
        public void SuperSpeedBecomesAnAcceptedDomainWithItsHologramWhileTheGlobalClockStaysOne()
        {
            HostRun run = HostRun.Start("frames 2\nspeed 0.25\nframes 15\nshow\nspeed 1\nframes 3\nshow\nquit\n", integrationConfig: Enabled);

            // Splitting on the echoed command separates the output of the slowed phase from the
            // output after speed is restored to 1.
            string[] shows = run.Output.Split("> speed 1");
            Assert.Contains("Time.timeScale=1 fixedDeltaTime=0.02", shows[0]);
            Assert.Contains("TorrinorTemporalDomain_1_1397968964 at (0, 0, 0) label=\"HOST · PRIORITY 0\" lines=3 size=(30, 30, 30)", shows[0]);
            // Once speed is back at 1, no domain object appears in the later show.
            Assert.DoesNotContain("TorrinorTemporalDomain_", shows[1]);
            Assert.Matches(@"effectiveReceived=[1-9]\d*, authorityAccepted=[1-9]\d*, authorityRejected=0\.", run.Output);
        }

        [Fact]
        public void AuthorityWaitsForPeerCapabilityRanksByPrecedenceAndCountsRefusals()
        {
            HostRun run = HostRun.Start("frames 2\npeer 2 5.1 0 4.9\n"
                + "rpc 2 Torrinor_TemporalDomainRequest_v4 p:[i:4 i:7 i:1 b:true]\n"
                + "rpc 2 Torrinor_TemporalCapability_v1 p:[i:4 b:true]\n"
                + "rpc 2 Torrinor_TemporalDomainRequest_v4 p:[i:4 i:7 i:2 b:true]\n"
                + "rpc 2 Torrinor_TemporalDomainRequest_v4 p:[i:4 i:7 i:2 b:true]\n"
                + "rpc 2 Torrinor_TemporalDomainRequest_v4 p:[i:4 i:7 i:3 b:true]\n"
                + "rpc 2 Torrinor_TemporalDomainRequest_v4 p:[i:3 i:7 i:4 b:true]\n"
                + "rpc 9 Torrinor_TemporalDomainRequest_v4 p:[i:4 i:7 i:4 b:true]\n"
                + "rpc 2 Torrinor_TemporalDomainEffective_v4 p:[i:4 i:9 i:1 l:2 l:2 i:1 i:0 b:true v:20,0,0 i:1 v:30,30,30 f:0.25 f:50 f:0.5 i:0 i:27]\n"
                + "frames 2\nshow\nquit\n",
                integrationConfig: Enabled + "[TemporalFields.Authority]\nOtherPlayerPrecedence = 3,2\n");

            // Only the first request, sent before peer 2 reported its capability, is refused for
            // that reason.
            Assert.Single(Regex.Matches(run.Output, "Rejected temporal activation until every connected peer reports enabled protocol v4"));
            // Exactly one effective broadcast carries sequence 2, so the repeated request with the
            // same sequence is not broadcast again.
            Assert.Single(Regex.Matches(run.Output, @"Effective_v4 p:\[i:4 i:7 i:2 l:2 l:1 i:\d+ i:2 b:true v:5,0,5 i:1 v:30,30,30 "));
            Assert.Contains("Rejected temporal request with incompatible protocol/field from authenticated sender 2.", run.Output);
            Assert.Contains("Rejected temporal request from sender not present in the server peer set: 9.", run.Output);
            Assert.Contains("TorrinorTemporalDomain_2_7 at (5, 0, 5) label=\"PRIORITY 2\"", run.Output);
            // The effective packet injected directly by peer 2 produces no domain of its own.
            Assert.DoesNotContain("TorrinorTemporalDomain_2_9", run.Output);
            // Refused: the silent peer's activation, the repeated sequence and the refresh within 0.1 s.
            Assert.Contains("authorityAccepted=1, authorityRejected=3.", run.Output);
        }

        [Fact]
        public void AHostileCreatureInsideMovesAQuarterAsFarAsOneOutside()
        {
            HostRun run = HostRun.Start("frames 2\nspawn creature 4 0 0\nspawn creature 60 0 0\nspeed 0.25\nframes 5\nshow\nframes 40\nshow\nquit\n",
                integrationConfig: Enabled);

            // The creature at x=4 sits inside the host's field and the one at x=60 lies outside
            // it, so the ratio should be near 0.25.
            float ratio = Moved(run, "1:2") / Moved(run, "1:3");
            Assert.InRange(ratio, 0.2f, 0.3f);
            // The slowed creature's animator speed is printed as the field's 0.25 factor.
            Assert.Matches(@"1:2 at [^\n]* clock=[\d.]+ aiClock=[\d.]+ animator=0\.25", run.Output);
        }

        [Fact]
        public void RelationsToTheFieldOwnerPickWhichCreaturesAndProjectilesAreSlowed()
        {
            // ZDOIDs follow creation order from 1:2: the tamed creature, the animal, the hostile
            // creature, then the creature's, unowned and player's projectiles.
            HostRun run = HostRun.Start("frames 2\nspawn tamed 0 0 4\nspawn animal -4 0 0\nspawn creature 4 0 0\nspeed 0.25\nframes 5\n"
                + "shoot 0 1 0 0 0 2 creature\nshoot 1 1 0 0 0 2 none\nshoot 2 1 0 0 0 2 player\nframes 2\nshow\nframes 40\nshow\nquit\n",
                integrationConfig: Enabled + "[TemporalFields.Policy]\nAffectedEntityCategories = AffectNeutralCreatures, AffectNeutralProjectiles\n");

            // Over 40 steps at 2 m/s, full pace is 1.6 m: the tamed (allied) and hostile creatures and the
            // creature's and player's projectiles keep it; the animal (neutral) and the unowned projectile do a quarter.
            Assert.All(new[] { "1:2", "1:4", "1:5", "1:7" }, id => Assert.InRange(Moved(run, id), 1.55f, 1.65f));
            // The neutral animal and the unowned projectile are slowed only because the policy
            // lists neutral creatures and neutral projectiles as affected.
            Assert.All(new[] { "1:3", "1:6" }, id => Assert.InRange(Moved(run, id), 0.3f, 0.5f));
        }
    }
}
