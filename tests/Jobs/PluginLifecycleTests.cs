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
            Assert.StartsWith(Path.Combine(run.Profile, "data"), run.SessionDirectory);
            Assert.Matches(@"Harmony inventory captured [1-9]\d* relevant patched methods\.", run.Output);
            Assert.Contains("Harmony overlap: MineRock5.Damage(HitData) owners=[foundation.torrinor.heimordination, foundation.torrinor.heimordination.superviking]", run.Output);
            Assert.Contains("\"target\": \"MineRock5.Damage(HitData)\"", run.Report("harmony-inventory.json"));
            Assert.Contains("Methods still patched: 0", run.Output);
        }
    }
}
