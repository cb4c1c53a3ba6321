/*
 * Drives the host authority panel with scripted key presses and clicks. It checks the rendered
 * panel lines, the logged policy revisions, the persisted settings and the cursor state. The two
 * runs in the first test must stay in order, since the second relies on the window the first left
 * open. Revisions collects every logged policy revision number in output order.
 */
using System.Text.RegularExpressions;
using Torrinor.Core.Temporal;
using Torrinor.Integrations.SuperViking;
using UnityEngine;
using Xunit;

namespace Torrinor.Tests.Jobs
{
    public class HostAuthorityPanelTests
    {
        private const string Enabled = "[TemporalFields]\nEnabled = true\n";

        private static string[] Revisions(HostRun run)
        {
            MatchCollection found = Regex.Matches(run.Output, @"Policy revision (\d+)");
            string[] values = new string[found.Count];
            for (int index = 0; index < found.Count; index++) values[index] = found[index].Groups[1].Value;
            return values;
        }

        [Fact]
        public void F8OpensTheWindowAndAToggleFlipsOnlyItsSettingBit()
        {
            // A request first, so the authority has recorded the policy the toggle then changes.
            HostRun open = HostRun.Start("frames 2\nspeed 0.25\nframes 6\nkey F8\nframes 2\nscreen\n"
                + "click ☐ Allied / tamed\nframes 2\nscreen\nquit\n", integrationConfig: Enabled);

            // Carriage returns are stripped so the two-line match works with either line ending.
            // The lines that follow show the sphere shape selected at diameter 30 and the host
            // locked in row 0.
            Assert.Contains("| == Torrinor · Host Authority ==\n[Host] | F8 toggles this panel.", open.Output.Replace("\r", ""));
            Assert.Contains("| Peer readiness: 0/0 remote peers compatible", open.Output);
            Assert.Contains("| [Box]  [Sphere ✓]", open.Output);
            Assert.Contains("| Sphere diameter: 30  [−]  [+]", open.Output);
            Assert.Contains("| 0 · Host [HOST · LOCKED]", open.Output);
            Assert.Contains("| [☑ Allied / tamed]", open.Output);
            string[] revisions = Revisions(open);
            // The last logged revision is exactly one past the first. The saved entities gain
            // AffectAlliedCreatures on top of Default and nothing else.
            Assert.Equal(int.Parse(revisions[0]) + 1, int.Parse(revisions[revisions.Length - 1]));
            Assert.Equal(TemporalInteractionPermissions.Default | TemporalInteractionPermissions.AffectAlliedCreatures,
                Plugin.Settings.TemporalAffectedEntities.Value);
            // While the panel is open the cursor is unlocked and visible. After F8 closes it, the
            // cursor is locked and hidden again.
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

            // The panel stays open into the next session on this process; F8 there closes it.
            HostRun closed = HostRun.Start("frames 1\nkey F8\nframes 2\nscreen\nquit\n", integrationConfig: Enabled);

            // Panel lines all begin with "| ", and none may appear after the key press.
            Assert.DoesNotContain("| ", closed.Output.Substring(closed.Output.IndexOf("> key F8")));
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        }

        [Fact]
        public void PeerRowsFollowThePrecedenceAndStepsStopAtTheirMaximum()
        {
            // The configured precedence lists 2 and then 9, with no peer 9 present, so the first
            // screen puts peer 2 above peer 3. The top row's up arrow and the bottom row's down
            // arrow are disabled. After the arrow clicks peer 3 leads, and the saved order 3,2
            // omits the unmatched 9.
            HostRun run = HostRun.Start("frames 2\npeer 3 -5 0 0\npeer 2 5 0 5\nkey F8\nframes 2\nscreen\n"
                + "click ↑\nframes 1\nclick ↓ 2\nframes 1\nclick ↓\nframes 2\nscreen\nclick + 4\nframes 2\nscreen\nkey F8\nframes 1\nquit\n",
                integrationConfig: Enabled + "[TemporalFields.Authority]\nOtherPlayerPrecedence = 2, 9\n");

            string output = run.Output.Replace("\r", "");
            Assert.Contains("| 1 · Peer 2  [↑] (disabled)  [↓]\n[Host] | 2 · Peer 3  [↑]  [↓] (disabled)", output);
            Assert.Contains("| 1 · Peer 3  [↑] (disabled)  [↓]\n[Host] | 2 · Peer 2  [↑]  [↓] (disabled)", output);
            Assert.Equal("3,2", Plugin.Settings.TemporalOtherPlayerPrecedence.Value);
            // Entity resolution is at its maximum, 50 Hz: + changes nothing and bumps no revision.
            Assert.Equal(50f, Plugin.Settings.TemporalSimulationResolution.Value);
            string[] revisions = Revisions(run);
            Assert.Equal(revisions[1], revisions[2]);
        }
    }
}
