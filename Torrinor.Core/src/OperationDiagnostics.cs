/*
 * Times selected game methods for one diagnostic operation at a time. A Harmony prefix and
 * finalizer pair is placed on each overload named in GeneralTargets or passed to RegisterTargets.
 * The prefix stamps a start time only while an operation is open, and the finalizer adds the
 * elapsed time to a per-method Metric on the current Operation. Begin opens an operation and
 * CompleteRoot records the caller's root duration. FlushCompleted, FlushNow or a later Begin then
 * closes it through FinishLocked, which logs metrics by total time and can write JSON. All
 * operation state sits behind Gate, but the idle check reads _current without the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace Torrinor.Core
{
    public static class OperationDiagnostics
    {
        /// <summary>
        /// For timed methods Calls counts invocations. For RecordCount entries and the
        /// suppressed-log entry it is a summed quantity with no time attached.
        /// </summary>
        private sealed class Metric { internal long Calls; internal double TotalMs; internal double MaxMs; }
        /// <summary>
        /// Timestamps are in Stopwatch ticks. RootCompletedTimestamp stays 0 until CompleteRoot
        /// runs, and while it is 0 FlushCompleted leaves the operation open.
        /// </summary>
        private sealed class Operation
        {
            internal int Id; internal string Kind; internal long StartedTimestamp;
            internal long RootCompletedTimestamp; internal double RootDurationMs; internal string RootError;
            internal int SlowCallLogsEmitted; internal long SlowCallLogsSuppressed;
            /// <summary>
            /// Keys are either DeclaringType.FullName plus the method name, so all overloads of a
            /// name share one entry, or the names given to RecordCount.
            /// </summary>
            internal readonly Dictionary<string, Metric> Metrics = new Dictionary<string, Metric>();
        }
        private sealed class TargetSpec { internal readonly string TypeName; internal readonly string[] Methods;
            internal TargetSpec(string typeName, params string[] methods) { TypeName = typeName; Methods = methods; } }

        private static readonly object Gate = new object();
        private static readonly TargetSpec[] GeneralTargets =
        {
            new TargetSpec("MineRock5", "Damage", "RPC_Damage", "DamageArea", "CheckSupport", "UpdateSupport", "UpdateMesh", "SetupColliders"),
            new TargetSpec("MineRock", "Damage", "RPC_Hit"),
            new TargetSpec("TreeBase", "Damage", "RPC_Damage", "SpawnLog"),
            new TargetSpec("TreeLog", "Damage", "RPC_Damage", "Destroy"),
            new TargetSpec("Destructible", "Damage", "RPC_Damage", "Destroy", "CreateDestructionEffects"),
            new TargetSpec("TerrainComp", "DoOperation", "InternalDoOperation", "Save"),
            new TargetSpec("Heightmap", "Poke", "Regenerate", "RebuildCollisionMesh", "RebuildRenderMesh"),
            new TargetSpec("ItemDrop", "Awake", "OnCreateNew", "DropItem"),
            new TargetSpec("EffectList", "Create"), new TargetSpec("AudioMan", "RequestPlaySound"),
            new TargetSpec("ZSFX", "Awake", "Play"), new TargetSpec("ZNetView", "Awake", "InvokeRPC"),
            new TargetSpec("ZDOMan", "CreateNewZDO")
        };

        /// <summary>
        /// Caps the number of slow-call log lines per operation. Past the cap ProfileFinalizer only
        /// counts them, and FinishLocked reports that count as a metric.
        /// </summary>
        private const int MaximumIndividualSlowCallLogs = 32;
        private static ManualLogSource _log;
        /// <summary>
        /// At most one operation is open at a time. Null means idle, and that is what ProfilePrefix
        /// tests to skip timing.
        /// </summary>
        private static Operation _current;
        /// <summary>
        /// Pre-incremented in Begin, so the first operation is #1.
        /// </summary>
        private static int _nextId;

        /// <summary>
        /// Until this runs _log is null and every log line in this class is skipped, but timing
        /// still works.
        /// </summary>
        internal static void Initialize(ManualLogSource log) { _log = log; }

        internal static void InstallGeneralTargets(Harmony harmony)
        {
            int patched = 0;
            foreach (TargetSpec spec in GeneralTargets)
            {
                patched += RegisterTargets(harmony, spec.TypeName, spec.Methods);
            }
            _log.LogInfo("General destruction diagnostics installed on " + patched + " methods.");
        }

        /// <summary>
        /// Patches every overload of each distinct name, instance or static, public or not, with
        /// the same prefix and finalizer. A missing type or method name is logged and skipped, not
        /// thrown. Returns the number of methods patched; for example, two Damage overloads plus
        /// one RPC_Damage gives 3, which InstallGeneralTargets adds up.
        /// </summary>
        public static int RegisterTargets(Harmony harmony, string typeName, params string[] methodNames)
        {
            if (harmony == null) throw new ArgumentNullException("harmony");
            if (string.IsNullOrEmpty(typeName)) throw new ArgumentException("Type name is required.", "typeName");
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
            {
                if (_log != null) _log.LogWarning("Diagnostic type not found: " + typeName);
                return 0;
            }

            int count = 0;
            foreach (string methodName in methodNames.Distinct())
            {
                MethodBase[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(method => method.Name == methodName).Cast<MethodBase>().ToArray();
                if (methods.Length == 0)
                {
                    if (_log != null) _log.LogWarning("Diagnostic method not found: " + typeName + "." + methodName);
                    continue;
                }
                foreach (MethodBase method in methods)
                {
                    // The patch methods are looked up by name string, so renaming ProfilePrefix or
                    // ProfileFinalizer breaks every patch made here.
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(OperationDiagnostics), "ProfilePrefix"),
                        finalizer: new HarmonyMethod(typeof(OperationDiagnostics), "ProfileFinalizer"));
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// An open operation is closed and reported first with the reason "superseded by a new
        /// operation", so its metrics never mix with the new one. A null or empty kind is stored as
        /// "unspecified". Returns the id the caller must pass to CompleteRoot.
        /// </summary>
        public static int Begin(string kind)
        {
            lock (Gate)
            {
                if (_current != null) FinishLocked("superseded by a new operation");
                _current = new Operation
                {
                    Id = ++_nextId,
                    Kind = string.IsNullOrEmpty(kind) ? "unspecified" : kind,
                    StartedTimestamp = Stopwatch.GetTimestamp()
                };
                if (_log != null) _log.LogInfo("Operation #" + _current.Id + " (" + _current.Kind + ") began.");
                return _current.Id;
            }
        }

        public static void CompleteRoot(int operationId, double rootDurationMs, Exception error)
        {
            lock (Gate)
            {
                // An id that no longer matches the open operation, because it was superseded or
                // flushed, is ignored.
                if (_current == null || _current.Id != operationId) return;
                _current.RootDurationMs = rootDurationMs;
                _current.RootCompletedTimestamp = Stopwatch.GetTimestamp();
                // Only the exception type and message are kept, not the stack trace.
                _current.RootError = error == null ? null : error.GetType().FullName + ": " + error.Message;
            }
        }

        public static void RecordCount(string name, long count)
        {
            // Empty names and counts of zero or less are dropped. The lock-free read avoids taking
            // the lock while idle, and the null check is repeated inside the lock because the
            // operation can close in between.
            if (string.IsNullOrEmpty(name) || count <= 0L || Volatile.Read(ref _current) == null) return;
            lock (Gate)
            {
                if (_current == null) return;
                Metric metric;
                if (!_current.Metrics.TryGetValue(name, out metric))
                {
                    metric = new Metric();
                    _current.Metrics.Add(name, metric);
                }
                metric.Calls += count;
            }
        }

        /// <summary>
        /// Harmony hands __state from the prefix to the finalizer. A value of 0 means "idle at
        /// entry", so a call that starts while idle is never timed, even if an operation opens
        /// before it returns.
        /// </summary>
        private static void ProfilePrefix(out long __state)
        {
            __state = Volatile.Read(ref _current) == null ? 0L : Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Measures the idle cost of ProfilePrefix. It refuses to run while an operation is open,
        /// warms up with 10,000 calls and forces a full garbage collection. It then times the
        /// requested number of calls and returns a hand-built JSON string with time per call,
        /// managed memory change and gen-0 collection count.
        /// </summary>
        internal static string BenchmarkIdlePrefix(int iterations)
        {
            if (iterations < 1 || iterations > 10000000) throw new ArgumentOutOfRangeException("iterations");
            if (Volatile.Read(ref _current) != null) throw new InvalidOperationException("An operation is active.");
            long value;
            for (int iteration = 0; iteration < 10000; iteration++) ProfilePrefix(out value);
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            int gen0 = GC.CollectionCount(0);
            long memory = GC.GetTotalMemory(false);
            long start = Stopwatch.GetTimestamp();
            for (int iteration = 0; iteration < iterations; iteration++) ProfilePrefix(out value);
            long stop = Stopwatch.GetTimestamp();
            long finalMemory = GC.GetTotalMemory(false);
            int finalGen0 = GC.CollectionCount(0);
            // For example, 50,000 ticks at a frequency of 10,000,000 over 1,000,000 iterations
            // gives 50,000 × 1e9 / 1e7 / 1e6 = 5 ns per call.
            double nanosecondsPerCall = (stop - start) * 1000000000.0 / Stopwatch.Frequency / iterations;
            return "{\"iterations\":" + iterations.ToString(CultureInfo.InvariantCulture) +
                ",\"nanosecondsPerCall\":" + nanosecondsPerCall.ToString("0.###", CultureInfo.InvariantCulture) +
                ",\"managedMemoryDeltaBytes\":" + (finalMemory - memory).ToString(CultureInfo.InvariantCulture) +
                ",\"gen0Collections\":" + (finalGen0 - gen0).ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// Harmony rethrows whatever a finalizer returns, so returning __exception unchanged keeps
        /// the original method's outcome. Timing is recorded whether the call returned normally or
        /// threw.
        /// </summary>
        private static Exception ProfileFinalizer(MethodBase __originalMethod, Exception __exception, long __state)
        {
            if (__state == 0L) return __exception;
            double elapsedMs = ElapsedMs(__state);
            // Parameters are left out, so every overload of a name adds to the same metric.
            string target = __originalMethod.DeclaringType.FullName + "." + __originalMethod.Name;

            lock (Gate)
            {
                // If the operation closed while the call ran, the sample is dropped. If a new
                // operation was begun in the meantime, the call is charged to the new one.
                if (_current == null) return __exception;
                Metric metric;
                if (!_current.Metrics.TryGetValue(target, out metric))
                {
                    metric = new Metric();
                    _current.Metrics.Add(target, metric);
                }
                metric.Calls++;
                metric.TotalMs += elapsedMs;
                metric.MaxMs = Math.Max(metric.MaxMs, elapsedMs);
                // SlowCallThresholdMs is read on every call. Calls below it only update the
                // aggregate metric.
                if (_log != null && Plugin.Settings != null && elapsedMs >= Plugin.Settings.SlowCallThresholdMs.Value)
                {
                    if (_current.SlowCallLogsEmitted < MaximumIndividualSlowCallLogs)
                    {
                        _current.SlowCallLogsEmitted++;
                        _log.LogInfo("Slow operation call #" + _current.Id + ": " + target + " took " +
                            elapsedMs.ToString("0.###", CultureInfo.InvariantCulture) + " ms.");
                    }
                    else _current.SlowCallLogsSuppressed++;
                }
            }
            return __exception;
        }

        /// <summary>
        /// Called every frame from Plugin.Update. It closes the operation only after CompleteRoot
        /// has run and OperationTailSeconds have passed since then, so calls that run after the
        /// root returns still count. An operation that never completes stays open until Begin or
        /// FlushNow.
        /// </summary>
        internal static void FlushCompleted()
        {
            lock (Gate)
            {
                if (_current == null || _current.RootCompletedTimestamp == 0L || Plugin.Settings == null) return;
                if (ElapsedSeconds(_current.RootCompletedTimestamp) >= Plugin.Settings.OperationTailSeconds.Value)
                    FinishLocked("tail window complete");
            }
        }

        internal static void FlushNow(string reason)
        {
            lock (Gate) { if (_current != null) FinishLocked(reason); }
        }

        /// <summary>
        /// The caller must hold Gate. The operation is detached before it is reported, so later
        /// samples go to the next operation or are dropped.
        /// </summary>
        private static void FinishLocked(string reason)
        {
            Operation operation = _current;
            _current = null;
            if (operation == null) return;
            if (operation.SlowCallLogsSuppressed > 0L)
            {
                // The suppressed count is stored as a metric with only Calls set, so it shows up
                // in both the log and the JSON.
                operation.Metrics["Torrinor.Diagnostics.SlowCallLogsSuppressed"] = new Metric { Calls = operation.SlowCallLogsSuppressed };
            }
            // Sorted by total time, largest first. Count-only metrics have 0 ms and end up last.
            KeyValuePair<string, Metric>[] metrics = operation.Metrics.OrderByDescending(pair => pair.Value.TotalMs).ToArray();
            if (_log != null)
            {
                _log.LogInfo("Operation #" + operation.Id + " (" + operation.Kind + ") finished (" + reason +
                    "). Root=" + operation.RootDurationMs.ToString("0.###", CultureInfo.InvariantCulture) +
                    " ms; groups=" + metrics.Length + (operation.RootError == null ? "." : "; error=" + operation.RootError));
                if (operation.SlowCallLogsSuppressed > 0L)
                    _log.LogInfo("  Suppressed " + operation.SlowCallLogsSuppressed + " additional individual slow-call log lines; aggregate metrics remain complete.");
                foreach (KeyValuePair<string, Metric> pair in metrics)
                {
                    _log.LogInfo("  " + pair.Key + ": calls=" + pair.Value.Calls + ", total=" +
                        pair.Value.TotalMs.ToString("0.###", CultureInfo.InvariantCulture) + " ms, max=" +
                        pair.Value.MaxMs.ToString("0.###", CultureInfo.InvariantCulture) + " ms");
                }
            }
            // The JSON gets the same sorted metrics and the close reason that the log shows.
            if (Plugin.Settings != null && Plugin.Settings.WriteJsonReports.Value)
            {
                DiagnosticFiles.WriteOperation(operation.Id, operation.Kind, operation.RootDurationMs, operation.RootError, reason,
                    metrics.Select(pair => new DiagnosticFiles.MetricRecord(pair.Key, pair.Value.Calls, pair.Value.TotalMs, pair.Value.MaxMs)));
            }
        }

        private static double ElapsedMs(long timestamp)
        {
            // For example, 25,000 ticks at a frequency of 10,000,000 gives 2.5 ms.
            return (Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency;
        }

        private static double ElapsedSeconds(long timestamp)
        {
            return (Stopwatch.GetTimestamp() - timestamp) / (double)Stopwatch.Frequency;
        }
    }
}
