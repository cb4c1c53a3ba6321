/*
 * Declares the plugin's BepInEx configuration entries and writes their effective values to the
 * log. Bind must run once against a ConfigFile to create every entry. The returned instance then
 * holds the live ConfigEntry objects, so readers always see the current Value rather than a copy
 * taken at startup. Entries are grouped under the General, Diagnostics and Destruction sections.
 * Numeric entries carry AcceptableValueRange limits, which BepInEx applies to the values it
 * stores; LogEffective reads the entries back as one summary line.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Torrinor.Core {
    /// <summary>
    /// Effective general-purpose utility configuration.
    ///
    /// Diagnostics are intentionally observational: they may be disabled without
    /// changing gameplay behavior.
    /// </summary>
    sealed class CoreConfig {
        /// <summary>
        /// Every property is assigned only inside Bind through its private setter, so an instance
        /// created any other way has all of them null.
        /// </summary>
        internal ConfigEntry<bool> Enabled { get; private set; }
        internal ConfigEntry<bool> DiagnosticsEnabled { get; private set; }
        internal ConfigEntry<bool> HarmonyInventoryEnabled { get; private set; }
        internal ConfigEntry<bool> WriteJsonReports { get; private set; }
        internal ConfigEntry<float> SlowCallThresholdMs { get; private set; }
        internal ConfigEntry<float> OperationTailSeconds { get; private set; }
        /// <summary>
        /// The retention limits here and the destruction bounds below match the ranges that
        /// DiagnosticStorage.Initialize and DestructionRealizationCoordinator.Initialize clamp
        /// their own copies to.
        /// </summary>
        internal ConfigEntry<int> DiagnosticMaximumSessions { get; private set; }
        internal ConfigEntry<int> DiagnosticMaximumOperationReports { get; private set; }
        /// <summary>
        /// Off by default, as are the three experimental tracing switches below, so with an
        /// untouched config no destruction coordination or tracing is on.
        /// </summary>
        internal ConfigEntry<bool> ExperimentalDestructionCoordination { get; private set; }
        internal ConfigEntry<bool> DetailedDestructionDiagnostics { get; private set; }
        internal ConfigEntry<bool> ExperimentalDestructionIdentityTracking { get; private set; }
        internal ConfigEntry<bool> ExperimentalDestructionSpatialTracing { get; private set; }
        /// <summary>
        /// Upper bounds on grid cells and on recorded events for one operation; they cap the size
        /// of the experimental counters.
        /// </summary>
        internal ConfigEntry<int> DestructionMaximumSpatialGroups { get; private set; }
        internal ConfigEntry<int> DestructionMaximumTrackedEvents { get; private set; }

        /// <summary>
        /// The key "Enabled" appears under both General and Diagnostics; BepInEx identifies an
        /// entry by section and key together, so the two do not collide. Each default applies only
        /// when the config file has no stored value for that section and key.
        /// </summary>
        internal static CoreConfig Bind(ConfigFile config) {
            return new CoreConfig {
                Enabled = config.Bind("General", "Enabled", true,
                    "Master switch for general-purpose Torrinor infrastructure."),
                DiagnosticsEnabled = config.Bind("Diagnostics", "Enabled", true,
                    "Measure registered destruction operations without changing gameplay results."),
                HarmonyInventoryEnabled = config.Bind("Diagnostics", "HarmonyPatchInventory", true,
                    "Record relevant live Harmony owners and patch methods after startup."),
                WriteJsonReports = config.Bind("Diagnostics", "WriteJsonReports", true,
                    "Write machine-readable reports to Torrinor's per-user application-data directory, outside the r2modman profile."),
                SlowCallThresholdMs = config.Bind("Diagnostics", "SlowCallThresholdMs", 4f,
                    new ConfigDescription("Log individual registered calls at or above this duration.",
                        new AcceptableValueRange<float>(0.1f, 1000f))),
                OperationTailSeconds = config.Bind("Diagnostics", "OperationTailSeconds", 2f,
                    new ConfigDescription("Continue attributing asynchronous work after an operation root completes.",
                        new AcceptableValueRange<float>(0f, 10f))),
                DiagnosticMaximumSessions = config.Bind("Diagnostics", "MaximumSessions", 8,
                    new ConfigDescription("Maximum retained Torrinor diagnostic sessions per profile.",
                        new AcceptableValueRange<int>(1, 64))),
                DiagnosticMaximumOperationReports = config.Bind("Diagnostics", "MaximumOperationReportsPerSession", 256,
                    new ConfigDescription("Maximum retained operation reports in the current diagnostic session.",
                        new AcceptableValueRange<int>(1, 10000))),
                ExperimentalDestructionCoordination = config.Bind("Destruction", "ExperimentalDestructionCoordination", false,
                    "EXPERIMENTAL and disabled by default: enable the operation-scoped Core realization coordinator. It does not alter authoritative gameplay when disabled."),
                DetailedDestructionDiagnostics = config.Bind("Diagnostics", "DetailedDestructionDiagnostics", false,
                    "EXPERIMENTAL and disabled by default: collect operation-wide destruction realization metrics."),
                ExperimentalDestructionIdentityTracking = config.Bind("Diagnostics", "ExperimentalDestructionIdentityTracking", false,
                    "EXPERIMENTAL and disabled by default: trace per-object destruction identities."),
                ExperimentalDestructionSpatialTracing = config.Bind("Diagnostics", "ExperimentalDestructionSpatialTracing", false,
                    "EXPERIMENTAL and disabled by default: trace destruction spatial footprints."),
                DestructionMaximumSpatialGroups = config.Bind("Destruction", "MaximumSpatialGroups", 256,
                    new ConfigDescription("Bound for experimental destruction spatial groups.", new AcceptableValueRange<int>(1,4096))),
                DestructionMaximumTrackedEvents = config.Bind("Destruction", "MaximumTrackedEvents", 4096,
                    new ConfigDescription("Bound for experimental destruction realization events.", new AcceptableValueRange<int>(1,100000)))
            };
        }

        /// <summary>
        /// Reads each .Value at call time, so a call after the config is reloaded reports the new
        /// values. Floats use the 0.### format: 4 prints as 4 and 2.5 as 2.5. The retention limits
        /// and destruction bounds are not part of the line.
        /// </summary>
        internal void LogEffective(ManualLogSource log) {
            log.LogInfo("Effective core config: Enabled=" + Enabled.Value
                + ", Diagnostics=" + DiagnosticsEnabled.Value
                + ", HarmonyInventory=" + HarmonyInventoryEnabled.Value
                + ", JsonReports=" + WriteJsonReports.Value
                + ", SlowCallMs=" + SlowCallThresholdMs.Value.ToString("0.###")
                + ", TailSeconds=" + OperationTailSeconds.Value.ToString("0.###")
                + ", DestructionCoordination(experimental)=" + ExperimentalDestructionCoordination.Value
                + ", DetailedDestructionDiagnostics=" + DetailedDestructionDiagnostics.Value
                + ", IdentityTracing=" + ExperimentalDestructionIdentityTracking.Value
                + ", SpatialTracing=" + ExperimentalDestructionSpatialTracing.Value
                + ".");
        }
    }
}
