/*
 * Hooks the ground slam's Impact method with Harmony so each call is timed and recorded as a root
 * diagnostic operation, and registers extra diagnostic targets for area damage and crater work.
 * The prefix opens the rock-hit slam window, a diagnostic operation and, when coordination is
 * enabled, a coordinator operation. It hands their ids and start timestamp to the finalizer
 * through a RootState. The finalizer closes the slam window, ends the coordinator unless the
 * rock-hit budget kept it open, and completes the root with elapsed time and any exception.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Torrinor.Core;
using Torrinor.Integrations.SuperViking.Destruction;

namespace Torrinor.Integrations.SuperViking
{
    internal static class GroundSlamDiagnostics
    {
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            // The setting is read only at install, so switching it later neither patches nor
            // unpatches anything.
            if (!Plugin.Settings.GroundSlamDiagnosticsEnabled.Value)
            {
                return;
            }

            Type type = AccessTools.TypeByName("SuperViking.Powers.GroundSlamPower");
            // A type missing from the lookup yields a null type and takes the same error path as a
            // missing method.
            MethodInfo impact = type == null ? null : AccessTools.Method(type, "Impact");
            if (impact == null)
            {
                log.LogError("SuperViking GroundSlamPower.Impact was not found; adapter diagnostics are unavailable.");
                return;
            }

            // A finalizer runs even when Impact throws, so the slam window and both operations are
            // closed on failure too.
            harmony.Patch(impact,
                prefix: new HarmonyMethod(typeof(GroundSlamDiagnostics), nameof(RootPrefix)),
                finalizer: new HarmonyMethod(typeof(GroundSlamDiagnostics), nameof(RootFinalizer)));

            int integrationTargets = 0;
            // These targets are registered only after the root patch succeeded, and the logged
            // total is the sum of the counts returned.
            integrationTargets += OperationDiagnostics.RegisterTargets(harmony,
                "SuperViking.Util.DamageUtil", "AreaDamage");
            integrationTargets += OperationDiagnostics.RegisterTargets(harmony,
                "SuperViking.Util.Crater", "Dig", "AreaReady");

            log.LogInfo("Registered SuperViking GroundSlam root and " + integrationTargets +
                        " integration-specific diagnostic methods.");
        }

        /// <summary>
        /// Carries the prefix's ids and start time to the finalizer; a CoordinatorOperationId of 0
        /// means no coordinator operation was begun.
        /// </summary>
        private struct RootState
        {
            internal int OperationId;
            internal long Started;
            internal int CoordinatorOperationId;
        }

        private static void RootPrefix(out RootState __state)
        {
            RockHitPresentationOptimization.BeginGroundSlam();
            __state = new RootState
            {
                OperationId = OperationDiagnostics.Begin("SuperViking.GroundSlam"),
                Started = Stopwatch.GetTimestamp(),
                CoordinatorOperationId = Plugin.Settings.ExperimentalDestructionCoordinationEnabled.Value
                    ? DestructionRealizationCoordinator.Begin("SuperViking.GroundSlam")
                    : 0
            };
        }

        private static Exception RootFinalizer(Exception __exception, RootState __state)
        {
            // While the rock-hit budget holds the slam, the coordinator operation stays open
            // through its audio window, so hit sounds requested after Impact are counted too;
            // FlushPending then ends it here.
            if (!RockHitPresentationOptimization.EndGroundSlam(__state.CoordinatorOperationId))
            {
                EndCoordinator(__state.CoordinatorOperationId);
            }
            // For example, a 30,000-tick delta at a Frequency of 10,000,000 gives 3 ms.
            double milliseconds = (Stopwatch.GetTimestamp() - __state.Started) * 1000.0 / Stopwatch.Frequency;
            OperationDiagnostics.CompleteRoot(__state.OperationId, milliseconds, __exception);
            // Returning the caught exception unchanged rethrows it, so the diagnostics never
            // swallow a failure from Impact.
            return __exception;
        }

        internal static void EndCoordinator(int coordinatorOperationId)
        {
            DestructionRealizationCoordinator.Summary coordinatorSummary = DestructionRealizationCoordinator.End(coordinatorOperationId);
            // The coordinator operation is ended either way; this setting only decides whether its
            // seven summary counters are recorded.
            if (Plugin.Settings.DetailedDestructionDiagnosticsEnabled.Value)
            {
                OperationDiagnostics.RecordCount("Torrinor.Destruction.VisualEligible", coordinatorSummary.VisualEligible);
                OperationDiagnostics.RecordCount("Torrinor.Destruction.VisualRealized", coordinatorSummary.VisualRealized);
                OperationDiagnostics.RecordCount("Torrinor.Destruction.VisualGroups", coordinatorSummary.VisualGroups);
                OperationDiagnostics.RecordCount("Torrinor.Destruction.AudioEligible", coordinatorSummary.AudioEligible);
                OperationDiagnostics.RecordCount("Torrinor.Destruction.AudioRealized", coordinatorSummary.AudioRealized);
                OperationDiagnostics.RecordCount("Torrinor.Destruction.AudioGroups", coordinatorSummary.AudioGroups);
                OperationDiagnostics.RecordCount("Torrinor.Destruction.FootprintEvents", coordinatorSummary.FootprintEvents);
            }
        }
    }
}
