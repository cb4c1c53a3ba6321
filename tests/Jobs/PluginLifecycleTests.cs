/*
 * Checks plugin start and shutdown across host runs. The core records a Harmony inventory and
 * reports methods patched by both plugins. Without its target mod, the integration registers only
 * the temporal authority and keeps destruction coordination off. Disabled configs install nothing,
 * and every run that patches must end with zero methods still patched.
 */
using System.IO;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class PluginLifecycleTests
    {
        [Fact]
        public void CoreStartWritesHarmonyInventoryAndShutdownUnpatches()
        {
            HostRun run = HostRun.Start("frames 2\nquit\n");

            Assert.Contains("Effective core config: Enabled=True", run.Output);
            // The session directory must sit under the profile's data folder.
            Assert.StartsWith(Path.Combine(run.Profile, "data"), run.SessionDirectory);
            Assert.Matches(@"Harmony inventory captured [1-9]\d* relevant patched methods\.", run.Output);
            // The overlap line must name MineRock5.Damage(HitData) with both plugins as owners,
            // and the inventory report must list it as a target.
            Assert.Contains("Harmony overlap: MineRock5.Damage(HitData) owners=[foundation.torrinor.heimordination, foundation.torrinor.heimordination.superviking]", run.Output);
            Assert.Contains("\"target\": \"MineRock5.Damage(HitData)\"", run.Report("harmony-inventory.json"));
            Assert.Contains("Methods still patched: 0", run.Output);
        }

        [Fact]
        public void IntegrationWithoutSuperVikingInstallsOnlyTheTemporalAuthority()
        {
            // Coordination is requested only in the integration config. It stays ineffective
            // because Core coordination is off, and the output reports that as True/False.
            HostRun run = HostRun.Start("frames 2\nquit\n", integrationConfig: "[Destruction]\nExperimentalDestructionCoordination = true\n",
                withSuperViking: false);

            Assert.Contains("DestructionCoordination(requested/effective)=True/False", run.Output);
            Assert.Contains("but Core coordination is disabled; effective capability is false.", run.Output);
            Assert.Contains("SuperViking is not installed; ability adapters remain inert", run.Output);
            Assert.Contains("Registered authoritative temporal-domain RPC protocol v4.", run.Output);
            Assert.DoesNotContain("Harmony overlap", run.Output);
            Assert.DoesNotContain("rock-hit presentation budgets", run.Output);
            Assert.Contains("Methods still patched: 0", run.Output);
        }

        [Fact]
        public void DisabledCorePatchesNothingAndWritesNoInventory()
        {
            // Both Enabled switches are off, so no diagnostics are installed, no inventory is
            // captured, and Report returns null for the inventory file.
            HostRun run = HostRun.Start("frames 2\nquit\n", coreConfig: "[General]\nEnabled = false\n",
                integrationConfig: "[General]\nEnabled = false\n");

            Assert.Contains("Torrinor Core disabled by [General] Enabled.", run.Output);
            Assert.Contains("SuperViking integration disabled by [General] Enabled.", run.Output);
            Assert.DoesNotContain("General destruction diagnostics installed", run.Output);
            Assert.DoesNotContain("Harmony inventory captured", run.Output);
            Assert.Null(run.Report("harmony-inventory.json"));
        }
    }
}
