/*
 * Checks on-disk diagnostic storage. Report names are confined to one per-session folder, and old
 * operation reports and sessions are trimmed to the counts given to Initialize. Files from legacy
 * folders are moved into a single migrated folder. Each test starts from Profile, so it runs
 * against a fresh folder with no files from earlier tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Torrinor.Core;
using Xunit;

namespace Torrinor.Tests.Core
{
    public class DiagnosticStorageTests
    {
        /// <summary>A fresh profile, as the loader and the per-user data folder would give it.</summary>
        internal static string Profile()
        {
            // Shutdown comes first so no session stays open from an earlier test when the folders
            // are repointed.
            DiagnosticStorage.Shutdown();
            string profile = HostRun.NewFolder();
            Paths.ConfigPath = Path.Combine(profile, "BepInEx", "config");
            HostRun.UseDataFolder(profile);
            return profile;
        }

        private static string[] Names(string folder)
        {
            // Ordinal sorting gives a fixed order to compare against the expected arrays.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void WriteTextTakesOnlyPlainNamesAndReadTextReadsTheWrittenReport()
        {
            Profile();
            DiagnosticStorage.Initialize(null, 8, 256);
            DiagnosticStorage.WriteText("report.json", "{\"a\": 1}");
            // A nested name, a parent-relative name, a blank name and null text all write nothing,
            // so only report.json should appear.
            DiagnosticStorage.WriteText("sub/inner.json", "x");
            DiagnosticStorage.WriteText("../escape.json", "x");
            DiagnosticStorage.WriteText(" ", "x");
            DiagnosticStorage.WriteText("nothing.json", null);
            DiagnosticStorage.Shutdown();

            // SessionDirectory is still read after Shutdown, naming the session just closed.
            string session = DiagnosticStorage.SessionDirectory;
            Assert.Equal(new[] { "report.json" }, Names(session));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(session), "escape.json")));
            Assert.Equal("{\"a\": 1}", DiagnosticStorage.ReadText("report.json"));
            // ReadText refuses a relative path even when it leads back into the same session.
            Assert.Null(DiagnosticStorage.ReadText("../" + Path.GetFileName(session) + "/report.json"));
            Assert.Null(DiagnosticStorage.ReadText("missing.json"));
        }

        [Fact]
        public void RetentionKeepsTheNewestOperationReportsAndSessions()
        {
            Profile();
            // Both limits are 2 here, for operation reports and for sessions.
            DiagnosticStorage.Initialize(null, 2, 2);
            foreach (string name in new[] { "operation-0001.json", "operation-0002.json", "notes.json", "operation-0003.json" })
            {
                DiagnosticStorage.WriteText(name, "{}");
                while (DiagnosticStorage.ReadText(name) == null) Thread.Sleep(5);
                // Writes show up only later, so the loop above polls for each file, and this pause
                // makes each file newer than the one before.
                Thread.Sleep(20);
            }
            DiagnosticStorage.Shutdown();
            string first = DiagnosticStorage.SessionDirectory;
            // operation-0001 is the oldest of three operation reports and is removed, while
            // notes.json is not an operation report and stays.
            Assert.Equal(new[] { "notes.json", "operation-0002.json", "operation-0003.json" }, Names(first));

            string[] later = new string[2];
            for (int start = 0; start < 2; start++)
            {
                Thread.Sleep(30);
                DiagnosticStorage.Initialize(null, 2, 2);
                DiagnosticStorage.Shutdown();
                later[start] = DiagnosticStorage.SessionDirectory;
            }
            // After two more sessions, only those two folders remain and the first session folder
            // is gone.
            Assert.Equal(later.OrderBy(path => path), Directory.GetDirectories(Path.GetDirectoryName(first)).OrderBy(path => path));
        }

        [Fact]
        public void MigrationMovesEveryLegacyFileNumbersARepeatedNameAndRemovesTheEmptiedFolders()
        {
            // Builds two legacy folders, one with a nested folder, holding two different files
            // both named report.json.
            string legacy = Path.Combine(Profile(), "BepInEx", "diagnostics", "foundation.torrinor.heimordination");
            Directory.CreateDirectory(Path.Combine(legacy, "old"));
            Directory.CreateDirectory(legacy + ".superviking");
            File.WriteAllText(Path.Combine(legacy, "report.json"), "first");
            File.WriteAllText(Path.Combine(legacy, "old", "report.json"), "second");
            File.WriteAllText(Path.Combine(legacy + ".superviking", "laser.json"), "third");

            DiagnosticStorage.Initialize(null, 8, 256);
            DiagnosticStorage.Shutdown();

            string migrated = Directory.GetDirectories(Path.GetDirectoryName(DiagnosticStorage.SessionDirectory), "migrated-*").Single();
            // All files land flat in one migrated-* folder, and the nested copy is the one renamed
            // report-1.json.
            Assert.Equal(new[] { "laser.json", "report-1.json", "report.json" }, Names(migrated));
            Assert.Equal("second", File.ReadAllText(Path.Combine(migrated, "report-1.json")));
            // Both legacy folders, emptied by the move, are deleted.
            Assert.False(Directory.Exists(legacy));
            Assert.False(Directory.Exists(legacy + ".superviking"));
        }
    }
}
