/*
 * Builds the JSON text of two kinds of diagnostic report by hand and passes it to
 * DiagnosticStorage for writing. WriteOperation produces one file per operation id, holding its
 * kind, root duration, reason, error and an array of metrics. WriteHarmonyInventory produces a
 * single harmony-inventory.json that lists each patched target with its owners and patch methods.
 * Strings go through Quote and numbers through Number, so the output does not depend on the
 * current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Torrinor.Core {
    /// <summary>Small JSON artifacts for automation without (de)serializer dependencies.</summary>
    static class DiagnosticFiles {
        /// <summary>
        /// Immutable row of the metrics array: a call count with the total and maximum duration in
        /// milliseconds.
        /// </summary>
        internal sealed class MetricRecord {
            internal readonly string Name;
            internal readonly long Calls;
            internal readonly double TotalMs;
            internal readonly double MaxMs;
            internal MetricRecord(string name, long calls, double totalMs, double maxMs) {
                Name = name; Calls = calls; TotalMs = totalMs; MaxMs = maxMs;
            }
        }

        /// <summary>
        /// Immutable row of the inventory; each of its arrays becomes a JSON array of quoted
        /// strings.
        /// </summary>
        internal sealed class PatchRecord {
            internal readonly string Target;
            internal readonly string[] Owners, Prefixes, Postfixes, Transpilers, Finalizers;
            internal PatchRecord(string target, string[] owners, string[] prefixes, string[] postfixes,
                    string[] transpilers, string[] finalizers) {
                Target=target; Owners=owners; Prefixes=prefixes; Postfixes=postfixes;
                Transpilers=transpilers; Finalizers=finalizers;
            }
        }

        internal static void WriteOperation(int id, string kind, double rootMs, string error, string reason,
                IEnumerable<MetricRecord> metrics) {
            StringBuilder b = new StringBuilder();
            b.Append("{\n  \"schema\": 1,\n  \"kind\": \"operation-diagnostics\",");
            b.Append("\n  \"operationId\": ").Append(id).Append(',');
            b.Append("\n  \"operationKind\": ").Append(Quote(kind)).Append(',');
            b.Append("\n  \"rootDurationMs\": ").Append(Number(rootMs)).Append(',');
            b.Append("\n  \"reason\": ").Append(Quote(reason)).Append(',');
            b.Append("\n  \"error\": ").Append(error == null ? "null" : Quote(error)).Append(',');
            b.Append("\n  \"metrics\": [");
            bool first = true;
            // A comma goes before every element except the first, so the array has no trailing
            // comma and an empty sequence yields an empty array.
            foreach (MetricRecord m in metrics) {
                if (!first) b.Append(',');
                first = false;
                b.Append("\n    {\"name\": ").Append(Quote(m.Name)).Append(", \"calls\": ")
                 .Append(m.Calls).Append(", \"totalMs\": ").Append(Number(m.TotalMs))
                 .Append(", \"maxMs\": ").Append(Number(m.MaxMs)).Append('}');
            }
            b.Append("\n  ]\n}\n");
            // Ids are padded to four digits, so id 7 gives operation-0007.json, while 12345 keeps
            // all five digits. Writing the same id again replaces the earlier file.
            Write("operation-" + id.ToString("0000", CultureInfo.InvariantCulture) + ".json", b.ToString());
        }

        internal static void WriteHarmonyInventory(IEnumerable<PatchRecord> records) {
            StringBuilder b = new StringBuilder();
            b.Append("{\n  \"schema\": 1,\n  \"kind\": \"harmony-inventory\",\n  \"records\": [");
            bool first = true;
            foreach (PatchRecord r in records) {
                if (!first) b.Append(',');
                first = false;
                b.Append("\n    {\"target\": ").Append(Quote(r.Target)).Append(", \"owners\": ").Append(Array(r.Owners))
                 .Append(", \"prefixes\": ").Append(Array(r.Prefixes)).Append(", \"postfixes\": ").Append(Array(r.Postfixes))
                 .Append(", \"transpilers\": ").Append(Array(r.Transpilers)).Append(", \"finalizers\": ").Append(Array(r.Finalizers))
                 .Append('}');
            }
            b.Append("\n  ]\n}\n");
            Write("harmony-inventory.json", b.ToString());
        }

        /// <summary>
        /// DiagnosticStorage.WriteText only queues the text, so this catch covers failures while
        /// queueing; failures of the file write itself are logged by the storage worker.
        /// </summary>
        static void Write(string name, string contents) {
            try { DiagnosticStorage.WriteText(name, contents); }
            catch (Exception ex) { Plugin.Log.LogError("Could not write diagnostic report " + name + ": " + ex); }
        }

        static string Array(IEnumerable<string> values) {
            return "[" + string.Join(", ", values.Select(Quote).ToArray()) + "]";
        }

        static string Number(double value) {
            // Invariant culture keeps the decimal point a period. The format drops trailing zeros
            // and rounds to six decimals, so 2.50 prints 2.5 and 1.23456789 prints 1.234568.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        static string Quote(string value) {
            if (value == null) return "null";
            // Backslashes are escaped first so the backslashes added for quotes and line breaks
            // are not doubled. Other control characters, such as tabs, become \u escapes.
            return "\"" + Regex.Replace(value.Replace("\\", "\\\\").Replace("\"", "\\\"")
                               .Replace("\r", "\\r").Replace("\n", "\\n"),
                               "[\\x00-\\x1f]", match => "\\u" + ((int)match.Value[0]).ToString("x4")) + "\"";
        }
    }
}
