/*
 * BepInEx entry point for the game client and dedicated server. Awake binds and logs the
 * configuration, then sets up diagnostic storage and the destruction coordinator before checking
 * the master switch. Only when the plugin is enabled does it create the Harmony instance and, if
 * diagnostics are on, install the timing patches. Start and Update write the Harmony inventory
 * once, Update also closes finished operations, and OnDestroy shuts everything down.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Torrinor.Core
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony id, so every patch made here has this owner, and
        /// HarmonyInventory recognises it by prefix.
        /// </summary>
        public const string PluginGuid = "foundation.torrinor.heimordination";
        public const string PluginName = "Torrinor of Heimordination";
        public const string PluginVersion = "1.2.0";

        internal static ManualLogSource Log { get; private set; }
        internal static CoreConfig Settings { get; private set; }
        private Harmony _harmony;
        private bool _startupReportWritten;

        private void Awake()
        {
            Log = Logger;
            Settings = CoreConfig.Bind(Config);
            Settings.LogEffective(Log);
            // Storage and the coordinator are initialized even when the plugin is disabled, which
            // matches the Shutdown calls that OnDestroy makes unconditionally.
            DiagnosticStorage.Initialize(Log, Settings.DiagnosticMaximumSessions.Value,
                Settings.DiagnosticMaximumOperationReports.Value);
            DestructionRealizationCoordinator.Initialize(
                Settings.ExperimentalDestructionCoordination.Value,
                Settings.DestructionMaximumSpatialGroups.Value,
                Settings.DestructionMaximumTrackedEvents.Value);

            if (!Settings.Enabled.Value)
            {
                Log.LogInfo("Torrinor Core disabled by [General] Enabled.");
                return;
            }

            _harmony = new Harmony(PluginGuid);
            if (Settings.DiagnosticsEnabled.Value)
            {
                OperationDiagnostics.Initialize(Log);
                OperationDiagnostics.InstallGeneralTargets(_harmony);
            }
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. Core has no SuperViking or Jotunn runtime dependency.");
        }

        private void Start()
        {
            WriteStartupReport();
        }

        private void Update()
        {
            // A null _harmony means Awake returned early because the plugin is disabled.
            if (_harmony == null || !Settings.DiagnosticsEnabled.Value) return;
            OperationDiagnostics.FlushCompleted();
            // Repeats the Start attempt until the flag is set.
            if (!_startupReportWritten) WriteStartupReport();
        }

        private void WriteStartupReport()
        {
            if (_startupReportWritten || _harmony == null || !Settings.DiagnosticsEnabled.Value) return;
            // The flag is set before the inventory is written, so the report runs once and a throw
            // inside it is not retried every frame.
            _startupReportWritten = true;
            HarmonyInventory.Write(Log, Settings.WriteJsonReports.Value);
        }

        private void OnDestroy()
        {
            // The open operation is flushed while its patches are still installed, before
            // UnpatchAll removes them.
            OperationDiagnostics.FlushNow("core shutdown");
            DestructionRealizationCoordinator.Shutdown();
            DiagnosticStorage.Shutdown();
            if (_harmony != null)
            {
                // Removes only the patches owned by this plugin's id; patches from other owners
                // stay in place.
                _harmony.UnpatchAll(_harmony.Id);
                _harmony = null;
            }
        }
    }
}
