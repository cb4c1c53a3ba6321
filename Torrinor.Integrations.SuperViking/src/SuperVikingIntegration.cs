/*
 * Binds this adapter's BepInEx config entries, logs each requested setting next to the value that
 * actually takes effect, and hosts the plugin whose Awake installs Harmony-based adapters. Awake
 * first fills the static Log and Settings, which the adapters and GroundSlamDiagnostics then read
 * through Plugin. It returns early when the adapter is disabled. Otherwise it creates one Harmony
 * instance, installs temporal fields, and installs the ability adapters only if the SuperViking
 * plugin is loaded. The frame callbacks treat a non-null _harmony as "installed". OnDestroy shuts
 * the adapters down and removes every patch made under the plugin id.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Torrinor.Core;
using Torrinor.Integrations.SuperViking.Destruction;
using Torrinor.Integrations.SuperViking.LaserVision;
using Torrinor.Integrations.SuperViking.TemporalFields;
using Torrinor.Integrations.SuperViking.LiftThrow;
using Torrinor.Integrations.SuperViking.SharedActions;
using Torrinor.Core.Temporal;

namespace Torrinor.Integrations.SuperViking
{
    /// <summary>
    /// Holds every bound entry. Callers read .Value when they need it, so a change made while the
    /// game runs is seen on the next read.
    /// </summary>
    internal sealed class IntegrationConfig
    {
        /// <summary>
        /// Read in Awake and LogEffective during startup. In the code shown, switching it later
        /// neither installs nor removes any adapter.
        /// </summary>
        internal ConfigEntry<bool> Enabled { get; private set; }
        internal ConfigEntry<bool> LaserEyesEnabled { get; private set; }
        /// <summary>
        /// Clamped to 2–30 by its range. LogEffective formats it with "0.###", so 15 prints as "15"
        /// and 12.5 as "12.5".
        /// </summary>
        internal ConfigEntry<float> LaserAimUpdatesPerSecond { get; private set; }
        internal ConfigEntry<float> LaserInterpolationMilliseconds { get; private set; }
        internal ConfigEntry<float> LaserRemoteTimeoutSeconds { get; private set; }
        internal ConfigEntry<float> LaserRemoteWidth { get; private set; }
        internal ConfigEntry<bool> TemporalFieldsEnabled { get; private set; }
        /// <summary>
        /// This property has the same name as its enum type. The type argument here still resolves
        /// to the enum, but inside Bind the default must be written as
        /// Core.Temporal.TemporalDomainShape.Sphere so it is not read as this property.
        /// </summary>
        internal ConfigEntry<TemporalDomainShape> TemporalDomainShape { get; private set; }
        internal ConfigEntry<float> TemporalBoxSizeX { get; private set; }
        internal ConfigEntry<float> TemporalBoxSizeY { get; private set; }
        internal ConfigEntry<float> TemporalBoxSizeZ { get; private set; }
        internal ConfigEntry<float> TemporalSphereDiameter { get; private set; }
        internal ConfigEntry<float> TemporalEffectiveTimeScale { get; private set; }
        internal ConfigEntry<float> TemporalSpatialResolution { get; private set; }
        internal ConfigEntry<float> TemporalSimulationResolution { get; private set; }
        internal ConfigEntry<float> TemporalDomainLifetime { get; private set; }
        /// <summary>
        /// Logged by LogEffective through the enum's ToString, so the log shows the enum's name
        /// form rather than a number wherever the value maps to defined names.
        /// </summary>
        internal ConfigEntry<TemporalInteractionPermissions> TemporalAffectedEntities { get; private set; }
        internal ConfigEntry<string> TemporalOtherPlayerPrecedence { get; private set; }
        internal ConfigEntry<bool> TemporalVisualizationEnabled { get; private set; }
        internal ConfigEntry<bool> TemporalDiagnosticsEnabled { get; private set; }
        internal ConfigEntry<float> TemporalVisualizationDistance { get; private set; }
        internal ConfigEntry<bool> HostAuthorityPanelEnabled { get; private set; }
        /// <summary>
        /// Only LogEffective reads this entry in the code shown. Setting it produces a warning and
        /// nothing else.
        /// </summary>
        internal ConfigEntry<bool> DestructionSchedulingEnabled { get; private set; }
        /// <summary>
        /// Read on every slam by GroundSlamDiagnostics.RootPrefix. When it is false the prefix
        /// stores 0 as the coordinator id instead of opening a coordinator operation.
        /// </summary>
        internal ConfigEntry<bool> ExperimentalDestructionCoordinationEnabled { get; private set; }
        internal ConfigEntry<bool> ExperimentalVisualAggregationEnabled { get; private set; }
        /// <summary>
        /// The matching effective value in LogEffective is a constant false, so this entry can only
        /// trigger warnings.
        /// </summary>
        internal ConfigEntry<bool> ExperimentalDestructionAudioAggregationEnabled { get; private set; }
        internal ConfigEntry<bool> ExperimentalPreSpawnLootAggregationEnabled { get; private set; }
        internal ConfigEntry<bool> ExperimentalDestructionIdentityTrackingEnabled { get; private set; }
        internal ConfigEntry<bool> ExperimentalDestructionSpatialTracingEnabled { get; private set; }
        internal ConfigEntry<bool> RockHitAudioBudgetEnabled { get; private set; }
        internal ConfigEntry<int> RockHitMaximumAudioRequests { get; private set; }
        internal ConfigEntry<int> RockHitMaximumAudioRequestsPerCell { get; private set; }
        internal ConfigEntry<float> RockHitAudioCellSize { get; private set; }
        /// <summary>
        /// Read once by GroundSlamDiagnostics.Install. The Impact patch is added or skipped at
        /// startup, and later changes have no effect until the next load.
        /// </summary>
        internal ConfigEntry<bool> GroundSlamDiagnosticsEnabled { get; private set; }
        /// <summary>
        /// Read each time GroundSlamDiagnostics.EndCoordinator runs, so a change takes effect for
        /// the next slam that closes its coordinator operation.
        /// </summary>
        internal ConfigEntry<bool> DetailedDestructionDiagnosticsEnabled { get; private set; }
        internal ConfigEntry<bool> LiftThrowDiagnosticsEnabled { get; private set; }
        internal ConfigEntry<bool> SharedActionDiagnosticsEnabled { get; private set; }
        /// <summary>
        /// Checked on every LateUpdate, unlike Enabled, which is only consulted at startup.
        /// </summary>
        internal ConfigEntry<bool> SharedActionRepresentationEnabled { get; private set; }

        /// <summary>
        /// Section and key names are what the config file stores. Renaming one orphans the saved
        /// value and falls back to the default. AcceptableValueRange clamps out-of-range file
        /// values to the listed bounds.
        /// </summary>
        internal static IntegrationConfig Bind(ConfigFile config)
        {
            // Each property is assigned exactly once, in this initializer, and the private setters
            // keep other code from replacing an entry. Several keys differ from their property
            // names: LaserRemoteWidth is stored as RemoteBeamWidth, TemporalSimulationResolution
            // as ProjectileSimulationResolutionHz, and TemporalDomainLifetime as
            // DomainPacketLifetimeSeconds. The stored key is what must stay stable. "Enabled" is
            // reused as a key across sections, which works because keys only need to be unique
            // within a section.
            return new IntegrationConfig
            {
                Enabled = config.Bind("General", "Enabled", true, "Enable the optional SuperViking adapter. Torrinor Core does not require this adapter."),
                LaserEyesEnabled = config.Bind("LaserEyes", "Enabled", false, "Synchronize Laser Vision start, aim, and stop for remote presentation only. Remote events never apply damage."),
                LaserAimUpdatesPerSecond = config.Bind("LaserEyes", "AimUpdatesPerSecond", 15f, new ConfigDescription("Maximum remote aim update rate. Rendering interpolates between updates.", new AcceptableValueRange<float>(2f, 30f))),
                LaserInterpolationMilliseconds = config.Bind("LaserEyes", "InterpolationMilliseconds", 80f, new ConfigDescription("Remote endpoint smoothing time. Lower values track faster; higher values look smoother.", new AcceptableValueRange<float>(0f, 500f))),
                LaserRemoteTimeoutSeconds = config.Bind("LaserEyes", "RemoteTimeoutSeconds", 0.75f, new ConfigDescription("Hide a remote beam if stop/update packets are lost for this many seconds.", new AcceptableValueRange<float>(0.25f, 5f))),
                LaserRemoteWidth = config.Bind("LaserEyes", "RemoteBeamWidth", 0.04f, new ConfigDescription("Local visual width of replicated remote beams in metres.", new AcceptableValueRange<float>(0.005f, 0.25f))),
                TemporalFieldsEnabled = config.Bind("TemporalFields", "Enabled", false, "EXPERIMENTAL GATE: apply spatial SuperSpeed fields to configured owner-authoritative creature and projectile relationships without changing global Unity time or other players."),
                TemporalDomainShape = config.Bind("TemporalFields.Domain", "Shape", Core.Temporal.TemporalDomainShape.Sphere, "Host-authoritative domain shape. Box uses independent X/Y/Z sizes; Sphere uses Diameter."),
                TemporalBoxSizeX = config.Bind("TemporalFields.Domain", "BoxSizeX", 30f, new ConfigDescription("Host-authoritative box width in metres.", new AcceptableValueRange<float>(1f, 400f))),
                TemporalBoxSizeY = config.Bind("TemporalFields.Domain", "BoxSizeY", 30f, new ConfigDescription("Host-authoritative box height in metres.", new AcceptableValueRange<float>(1f, 400f))),
                TemporalBoxSizeZ = config.Bind("TemporalFields.Domain", "BoxSizeZ", 30f, new ConfigDescription("Host-authoritative box depth in metres.", new AcceptableValueRange<float>(1f, 400f))),
                TemporalSphereDiameter = config.Bind("TemporalFields.Domain", "SphereDiameter", 30f, new ConfigDescription("Host-authoritative sphere diameter in metres.", new AcceptableValueRange<float>(1f, 400f))),
                TemporalEffectiveTimeScale = config.Bind("TemporalFields.Policy", "EffectiveTimeScale", 0.25f, new ConfigDescription("Host-authoritative eligible-entity time differential; 0.25 advances at quarter speed.", new AcceptableValueRange<float>(0.05f, 1f))),
                TemporalSpatialResolution = config.Bind("TemporalFields.Policy", "SpatialResolutionMeters", 0.25f, new ConfigDescription("Host quantization for synchronized domain centers.", new AcceptableValueRange<float>(0.05f, 2f))),
                TemporalSimulationResolution = config.Bind("TemporalFields.Policy", "ProjectileSimulationResolutionHz", 50f, new ConfigDescription("Maximum frequency for reevaluating creature/projectile boundary and eligibility state. The legacy key name is retained for config compatibility.", new AcceptableValueRange<float>(10f, 50f))),
                TemporalDomainLifetime = config.Bind("TemporalFields.Policy", "DomainPacketLifetimeSeconds", 0.5f, new ConfigDescription("Authoritative domain expiry if updates or stops are lost.", new AcceptableValueRange<float>(0.25f, 2f))),
                TemporalAffectedEntities = config.Bind("TemporalFields.Policy", "AffectedEntityCategories", TemporalInteractionPermissions.Default, "Host-authoritative creature and projectile relationship categories. Player characters are always immune."),
                TemporalOtherPlayerPrecedence = config.Bind("TemporalFields.Authority", "OtherPlayerPrecedence", string.Empty, "Ordered comma-separated player session IDs. The listen host is always locked at rank 0; unlisted players tie at rank 1000 and resolve by authenticated ID."),
                TemporalVisualizationEnabled = config.Bind("TemporalFields.Visual", "Enabled", true, "Render authorized box/sphere domain boundaries as local holograms. Presentation has no collider or gameplay effect."),
                TemporalDiagnosticsEnabled = config.Bind("TemporalFields.Diagnostics", "Enabled", false, "EXPERIMENTAL and disabled by default: emit bounded domain membership and effective creature-progression counters."),
                TemporalVisualizationDistance = config.Bind("TemporalFields.Visual", "MaximumDistance", 150f, new ConfigDescription("Maximum camera distance for temporal-domain holograms in metres.", new AcceptableValueRange<float>(20f, 500f))),
                HostAuthorityPanelEnabled = config.Bind("TemporalFields.Authority", "InGamePanelEnabled", true, "Show the host-only Torrinor Authority button and policy panel. Dedicated servers retain authority without rendering a panel."),
                DestructionSchedulingEnabled = config.Bind("Destruction", "SchedulingEnabled", false, "Reserved gate. Authoritative GroundSlam damage is intentionally not deferred because section, support, drop, persistence, and random ordering must remain exact."),
                ExperimentalDestructionCoordinationEnabled = config.Bind("Destruction", "ExperimentalDestructionCoordination", false, "EXPERIMENTAL and disabled by default: coordinate compatible destruction presentation/resource realization only when the Core coordinator is also enabled."),
                ExperimentalVisualAggregationEnabled = config.Bind("Destruction", "ExperimentalVisualAggregation", false, "EXPERIMENTAL and disabled by default: aggregate compatible destruction visual effects before allocation where the adapter can prove safety."),
                ExperimentalDestructionAudioAggregationEnabled = config.Bind("Destruction", "ExperimentalDestructionAudioAggregation", false, "EXPERIMENTAL and disabled by default: aggregate compatible destruction audio without changing VPO-owned ZSFX.Play behavior."),
                ExperimentalPreSpawnLootAggregationEnabled = config.Bind("Destruction", "ExperimentalPreSpawnLootAggregation", false, "EXPERIMENTAL and disabled by default: aggregate compatible material yields before item objects are spawned; unsupported paths fail open."),
                ExperimentalDestructionIdentityTrackingEnabled = config.Bind("Diagnostics", "ExperimentalDestructionIdentityTracking", false, "EXPERIMENTAL and disabled by default: trace unique destruction identities with bounded memory."),
                ExperimentalDestructionSpatialTracingEnabled = config.Bind("Diagnostics", "ExperimentalDestructionSpatialTracing", false, "EXPERIMENTAL and disabled by default: trace bounded destruction spatial footprints."),
                RockHitAudioBudgetEnabled = config.Bind("Destruction", "RockHitAudioBudget", true, "Skip owner-authoritative hits to MineRock5 sections already at zero health and bound repeated local MineRock/MineRock5 hit effects and audio during one GroundSlam. Damage outcomes, support, terrain, drops, persistence, ownership, and random progression remain unchanged."),
                RockHitMaximumAudioRequests = config.Bind("Destruction", "RockHitMaximumAudioRequests", 16, new ConfigDescription("Maximum admitted rock hit effect groups and audio requests during one GroundSlam.", new AcceptableValueRange<int>(1, 64))),
                RockHitMaximumAudioRequestsPerCell = config.Bind("Destruction", "RockHitMaximumAudioRequestsPerCell", 2, new ConfigDescription("Maximum admitted rock hit effect groups and audio requests in one spatial cell during one GroundSlam.", new AcceptableValueRange<int>(1, 8))),
                RockHitAudioCellSize = config.Bind("Destruction", "RockHitAudioCellSize", 3f, new ConfigDescription("Rock hit presentation budgeting cell size in metres.", new AcceptableValueRange<float>(0.5f, 10f))),
                GroundSlamDiagnosticsEnabled = config.Bind("Diagnostics", "GroundSlamEnabled", false, "EXPERIMENTAL and disabled by default: register SuperViking GroundSlam as a detailed Torrinor diagnostic operation."),
                DetailedDestructionDiagnosticsEnabled = config.Bind("Diagnostics", "DetailedDestructionDiagnostics", false, "EXPERIMENTAL and disabled by default: add operation-wide destruction realization, identity, and spatial metrics."),
                LiftThrowDiagnosticsEnabled = config.Bind("Diagnostics", "LiftThrowTargets", true, "Explain why SuperViking accepted or rejected a Lift/Throw prop target without changing eligibility."),
                SharedActionDiagnosticsEnabled = config.Bind("Diagnostics", "SharedActionTimeline", true, "Record semantic Lift/Throw preparation, holding, execution, recovery, and interruption phases."),
                SharedActionRepresentationEnabled = config.Bind("SharedActions", "Enabled", false, "Synchronize ordered Lift/Throw action phases and reconstruct remote arm presentation. Receiver never moves targets, changes ownership/physics, or applies gameplay effects.")
            };
        }

        /// <summary>
        /// Called from Awake before the Enabled check, so it runs even when the adapter is
        /// disabled. It reads DestructionRealizationCoordinator.Enabled once, at that moment, so
        /// the effective values it prints reflect Core's state at startup.
        /// </summary>
        internal void LogEffective(ManualLogSource log)
        {
            // Requested flags are not capabilities on their own. Coordination and visual
            // aggregation take effect only when Core coordination is also on. For example,
            // requested true with Core off logs "true/false".
            var coreDestructionRequested = DestructionRealizationCoordinator.Enabled;
            // Both inputs must be true. For example, requested true with Core true gives true, and
            // requested true with Core false gives false.
            var effectiveDestructionCoordination = ExperimentalDestructionCoordinationEnabled.Value && coreDestructionRequested;
            // Gated by the same Core flag as coordination, so the visual request never shows as
            // effective while Core coordination is off.
            bool effectiveVisualAggregation = ExperimentalVisualAggregationEnabled.Value && coreDestructionRequested;
            // No compatible API-specific realization adapters have been admitted yet.
            // Keep requested controls visible without exposing an effective capability
            // for audio or pre-spawn resource aggregation.
            const bool effectiveDestructionAudioAggregation = false;
            // Because both effective values are constants, the audio and pre-spawn pairs can only
            // print as "True/False" or "False/False". Concatenation uses bool.ToString, which
            // capitalises the words.
            const bool effectivePreSpawnLootAggregation = false;
            // The requested/effective pairs are printed side by side so a request that had no
            // effect is visible in one line.
            log.LogInfo("Effective integration config: Enabled=" + Enabled.Value
                        + ", GroundSlamDiagnostics=" + GroundSlamDiagnosticsEnabled.Value
                        + ", LiftThrowDiagnostics=" + LiftThrowDiagnosticsEnabled.Value
                        + ", SharedActionDiagnostics=" + SharedActionDiagnosticsEnabled.Value
                        + ", SharedActionRepresentation=" + SharedActionRepresentationEnabled.Value
                        + ", LaserEyes=" + LaserEyesEnabled.Value
                        + ", LaserAimHz=" + LaserAimUpdatesPerSecond.Value.ToString("0.###")
                        + ", RockHitAudioBudget=" + RockHitAudioBudgetEnabled.Value
                        + ", RockHitAudioMax=" + RockHitMaximumAudioRequests.Value
                        + ", TemporalFields(experimental)=" + TemporalFieldsEnabled.Value
                        + ", TemporalDiagnostics=" + TemporalDiagnosticsEnabled.Value
                        + ", TemporalEntities=" + TemporalAffectedEntities.Value
                        + ", DestructionScheduling(experimental)=" + DestructionSchedulingEnabled.Value
                        + ", DestructionCoordination(requested/effective)=" + ExperimentalDestructionCoordinationEnabled.Value + "/" + effectiveDestructionCoordination
                        + ", VisualAggregation(requested/effective)=" + ExperimentalVisualAggregationEnabled.Value + "/" + effectiveVisualAggregation
                        + ", AudioAggregation(requested/effective)=" + ExperimentalDestructionAudioAggregationEnabled.Value + "/" + effectiveDestructionAudioAggregation
                        + ", PreSpawnLoot(requested/effective)=" + ExperimentalPreSpawnLootAggregationEnabled.Value + "/" + effectivePreSpawnLootAggregation
                        + ", IdentityTracing(experimental)=" + ExperimentalDestructionIdentityTrackingEnabled.Value
                        + ", SpatialTracing(experimental)=" + ExperimentalDestructionSpatialTracingEnabled.Value + ".");
            // The scheduling flag is only reported here. Nothing shown reads it to change
            // GroundSlam behaviour.
            if (DestructionSchedulingEnabled.Value)
            {
                // Logged once per startup when the flag is set; the flag has no other effect here.
                log.LogWarning("Destruction scheduling is enabled, but remains intentionally inert.");
            }
            // Same condition that makes effectiveDestructionCoordination false while the request
            // is true.
            if (ExperimentalDestructionCoordinationEnabled.Value && !coreDestructionRequested)
            {
                // Only this warning and the "/False" in the summary line show that the request was
                // dropped; nothing stops the adapters from installing.
                log.LogWarning("Experimental destruction coordination requested by SuperViking, " +
                               "but Core coordination is disabled; effective capability is false.");
            }
            // Fires whenever either request is set, because both effective values above are
            // constant false.
            if (ExperimentalDestructionAudioAggregationEnabled.Value || ExperimentalPreSpawnLootAggregationEnabled.Value)
            {
                // A single warning covers both requests, so it appears once even when both are
                // set.
                log.LogWarning("Requested audio/pre-spawn loot aggregation has no installed realization adapter in this build; " +
                               "effective capability is false and original Valheim realization remains active.");
            }
            // One summary warning, raised if any single experimental destruction flag is set.
            if (ExperimentalDestructionCoordinationEnabled.Value || ExperimentalVisualAggregationEnabled.Value ||
                ExperimentalDestructionAudioAggregationEnabled.Value || ExperimentalPreSpawnLootAggregationEnabled.Value ||
                ExperimentalDestructionIdentityTrackingEnabled.Value || ExperimentalDestructionSpatialTracingEnabled.Value)
            {
                // The two effective-only-false aggregation flags also count here, so this warning
                // can appear next to the no-adapter warning above.
                log.LogWarning("Experimental destruction capabilities are enabled explicitly; each remains bounded, " +
                               "ownership-preserving, and fails open when unsupported.");
            }
            // Temporal fields are reported regardless of whether SuperViking is present, matching
            // Awake, which installs them before the SuperViking check.
            if (TemporalFieldsEnabled.Value)
            {
                log.LogWarning("Temporal creature/projectile simulation is experimental and remains disabled by default pending genuine authenticated two-peer verification.");
            }
        }
    }

    /// <summary>
    /// The hard dependency makes BepInEx skip this plugin when Core is missing. The soft dependency
    /// only orders loading so SuperViking, when present, loads first. The process filters limit
    /// loading to the client and dedicated-server executables.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("foundation.torrinor.heimordination", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(SuperVikingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll in OnDestroy removes only patches made under
        /// this id. BepInEx names the config file after the GUID, so changing it starts a fresh
        /// config.
        /// </summary>
        public const string PluginGuid = "foundation.torrinor.heimordination.superviking";
        public const string PluginName = "Torrinor — SuperViking Integration";
        public const string PluginVersion = "1.2.0";
        /// <summary>
        /// Must match both the soft dependency attribute and the Chainloader lookup in Awake, or
        /// adapters stay inert while SuperViking is loaded.
        /// </summary>
        public const string SuperVikingGuid = "com.modmaker.superviking";

        /// <summary>
        /// Doubles as the "adapters were installed" flag for every frame callback, as well as the
        /// owner of all patches made here.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Static, so other classes reach it as Plugin.Log without an instance. It stays null until
        /// Awake runs.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Static and read by installers and per-slam hooks, for example GroundSlamDiagnostics
        /// reading Plugin.Settings. It must be assigned before any of them run.
        /// </summary>
        internal static IntegrationConfig Settings { get; private set; }

        /// <summary>
        /// Log and Settings are assigned before anything else because every installer and Tick
        /// reads them. Config is bound and logged even when disabled, so the log always shows
        /// requested and effective values.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Config is the plugin's own BepInEx ConfigFile, so these entries live in the file
            // named after PluginGuid.
            Settings = IntegrationConfig.Bind(Config);
            // Logged before the Enabled check, so the requested/effective line appears even for a
            // disabled adapter.
            Settings.LogEffective(Log);

            // The only startup read of Enabled; everything below depends on this one value.
            if (!Settings.Enabled.Value)
            {
                Log.LogInfo("SuperViking integration disabled by [General] Enabled.");
                // Returning before _harmony is created leaves it null. Update, LateUpdate and
                // OnGUI treat null as "integration disabled" and skip their adapter work.
                return;
            }

            // Core authority must also serve dedicated servers that do not load
            // SuperViking. Do not gate it with SuperViking presence.
            _harmony = new Harmony(PluginGuid);
            // Installed before the SuperViking presence check, so a dedicated server without
            // SuperViking still gets temporal authority.
            TemporalFieldIntegration.Install(_harmony, Log);

            // SuperViking is a soft dependency, so this plugin also loads without it. Its types
            // are only looked up by name after this check.
            if (!Chainloader.PluginInfos.ContainsKey(SuperVikingGuid))
            {
                Log.LogInfo("SuperViking is not installed; ability adapters remain inert while enabled Core temporal authority may serve a dedicated host.");
                // Returns with _harmony already set, so the temporal, rock-hit, laser and
                // shared-action ticks still run each frame with no ability adapters installed.
                return;
            }

            // Every installer receives the same Harmony instance, so all their patches share
            // PluginGuid as owner and are removed together by OnDestroy. GroundSlamDiagnostics'
            // hooks call RockHitPresentationOptimization's BeginGroundSlam and EndGroundSlam on
            // every slam.
            RockHitPresentationOptimization.Install(_harmony, Log);
            // Returns without patching when its diagnostics setting is off or Impact cannot be
            // resolved; the other installers still run.
            GroundSlamDiagnostics.Install(_harmony, Log);
            LiftThrowDiagnostics.Install(_harmony, Log);
            SharedActionDiagnostics.Install(_harmony, Log);
            SharedActionIntegration.Install(_harmony, Log);
            LaserVisionIntegration.Install(_harmony, Log);
            // Printed only on the full path; both early returns above log their own message
            // instead.
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. High-risk gameplay adapters remain disabled by default.");
        }

        /// <summary>
        /// HostAuthorityPanel.Tick runs even when the integration is disabled. The other ticks run
        /// whenever Enabled was true at startup, including when SuperViking is absent.
        /// </summary>
        private void Update()
        {
            // Runs before the _harmony check, so the panel's per-frame logic also runs on a
            // disabled or early-returning plugin.
            HostAuthorityPanel.Tick();
            // Null when Enabled was false at startup or after OnDestroy, in which case no adapter
            // tick runs.
            if (_harmony != null)
            {
                // These ticks run in a fixed order every frame.
                // RockHitPresentationOptimization.Tick runs first among them.
                RockHitPresentationOptimization.Tick();
                LaserVisionIntegration.Tick();
                TemporalFieldIntegration.Tick();
                SharedActionIntegration.Tick();
            }
        }

        private void LateUpdate()
        {
            // Settings is non-null here because Awake assigns it before any frame callback.
            // Representation is also rechecked every frame, so toggling it stops LateTick at once.
            if (_harmony != null && Settings.SharedActionRepresentationEnabled.Value)
            {
                // Runs after all Update calls in the frame, so it sees state that
                // SharedActionIntegration.Tick set during Update.
                SharedActionIntegration.LateTick();
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so Draw may run more
        /// than once per Update.
        /// </summary>
        private void OnGUI()
        {
            // Null when Enabled was false, so a disabled adapter never draws the panel even though
            // its Tick runs.
            if (_harmony != null)
            {
                // The panel is drawn only when Enabled was true at startup, although its Tick runs
                // regardless.
                HostAuthorityPanel.Draw();
            }
        }

        /// <summary>
        /// Shutdown calls run unconditionally, including when Awake returned early and nothing was
        /// installed. Patches are removed after the adapters shut down. Clearing _harmony stops any
        /// later frame callback from ticking them.
        /// </summary>
        private void OnDestroy()
        {
            // The four Shutdown calls run in this order and do not depend on whether the matching
            // Install ran. This includes SuperViking-only adapters on a host without SuperViking.
            RockHitPresentationOptimization.Shutdown();
            LaserVisionIntegration.Shutdown();
            TemporalFieldIntegration.Shutdown();
            SharedActionIntegration.Shutdown();
            if (_harmony != null)
            {
                // Passing the instance's Id removes only patches owned by PluginGuid, including
                // the GroundSlam prefix and finalizer, and leaves other plugins' patches on the
                // same methods in place.
                _harmony.UnpatchAll(_harmony.Id);
                // After this, Update, LateUpdate and OnGUI take their disabled path if Unity calls
                // them again.
                _harmony = null;
            }
        }
    }
}
