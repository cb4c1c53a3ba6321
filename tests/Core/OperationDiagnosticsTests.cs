/*
 * Covers the operation log and its JSON report files. The first test reads finished-operation
 * lines from Console.Out, where it expects the log text to appear. The second parses written
 * reports with System.Text.Json to check escaping and number formatting under a comma-decimal
 * culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using Torrinor.Core;
using Xunit;

namespace Torrinor.Tests.Core
{
    public class OperationDiagnosticsTests
    {
        [Fact]
        public void ANewOperationSupersedesTheOpenOneAndLateCompletionsAndEmptyCountsAreDropped()
        {
            StringWriter log = new StringWriter();
            TextWriter previous = Console.Out;
            // Console output is captured here and restored in finally, so a failed step does not
            // leave it redirected.
            Console.SetOut(log);
            int first, second;
            try
            {
                OperationDiagnostics.Initialize(new ManualLogSource("test"));
                first = OperationDiagnostics.Begin("first");
                // Zero and negative counts must leave no group at all, while Kept gathers both
                // later calls into calls=5.
                OperationDiagnostics.RecordCount("Zero", 0);
                OperationDiagnostics.RecordCount("Negative", -2);
                OperationDiagnostics.RecordCount("Kept", 2);
                OperationDiagnostics.RecordCount("Kept", 3);
                // Begin while first is open closes it as superseded, and a null kind prints as
                // unspecified.
                second = OperationDiagnostics.Begin(null);
                // first is already closed, so this 5.0 ms completion is dropped and its line shows
                // Root=0 ms.
                OperationDiagnostics.CompleteRoot(first, 5.0, null);
                OperationDiagnostics.CompleteRoot(second, 1.5, new InvalidOperationException("boom"));
                // FlushNow closes second with the given reason, printing its 1.5 ms root time and
                // the exception as type and message.
                OperationDiagnostics.FlushNow("test over");
            }
            finally
            {
                Console.SetOut(previous);
            }

            string text = log.ToString();
            Assert.Equal(first + 1, second);
            Assert.Contains("Operation #" + first + " (first) finished (superseded by a new operation). Root=0 ms; groups=1.", text);
            Assert.Contains("  Kept: calls=5, total=0 ms, max=0 ms", text);
            Assert.DoesNotContain("Zero", text);
            Assert.DoesNotContain("Negative", text);
            Assert.Contains("Operation #" + second + " (unspecified) finished (test over). Root=1.5 ms; groups=0; error=System.InvalidOperationException: boom", text);
        }

        [Fact]
        public void ReportsAreJsonWithQuotedTextInvariantNumbersAndEmptyArrays()
        {
            DiagnosticStorageTests.Profile();
            DiagnosticStorage.Initialize(null, 8, 256);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so numbers that still parse as JSON show that
            // the report uses invariant formatting.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Id 7 names the file operation-0007.json, and the quotes, backslash and CR LF
                // must all come back unchanged.
                DiagnosticFiles.WriteOperation(7, "Slam \"big\" \\ x", 1234.56789012, null, "line\r\nnext", new DiagnosticFiles.MetricRecord[0]);
                // Only owners, prefixes and postfixes are checked, and empty inputs must still be
                // written as arrays.
                DiagnosticFiles.WriteHarmonyInventory(new[] { new DiagnosticFiles.PatchRecord("T.M()", new[] { "a\"b" },
                    new string[0], new[] { "a::P()" }, new string[0], new string[0]) });
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            DiagnosticStorage.Shutdown();

            using (JsonDocument report = JsonDocument.Parse(DiagnosticStorage.ReadText("operation-0007.json")))
            {
                JsonElement root = report.RootElement;
                Assert.Equal("Slam \"big\" \\ x", root.GetProperty("operationKind").GetString());
                Assert.Equal("line\r\nnext", root.GetProperty("reason").GetString());
                Assert.Equal(JsonValueKind.Null, root.GetProperty("error").ValueKind);
                // The raw text pins both the dot separator and that 1234.56789012 is written as
                // 1234.56789.
                Assert.Equal("1234.56789", root.GetProperty("rootDurationMs").GetRawText());
                Assert.Equal(0, root.GetProperty("metrics").GetArrayLength());
            }
            using (JsonDocument inventory = JsonDocument.Parse(DiagnosticStorage.ReadText("harmony-inventory.json")))
            {
                JsonElement record = inventory.RootElement.GetProperty("records")[0];
                Assert.Equal("a\"b", record.GetProperty("owners")[0].GetString());
                Assert.Equal(0, record.GetProperty("prefixes").GetArrayLength());
                Assert.Equal("a::P()", record.GetProperty("postfixes")[0].GetString());
            }
        }
    }
}
