/*
 * Connects the temporal-field system to SuperViking. Install always initializes the network, adds
 * the projectile and creature simulations when enabled, and patches SuperSpeed when Step, _scale
 * and _refusedLogged can all be found. The patch turns SuperSpeed's writes to Time.timeScale,
 * Time.fixedDeltaTime and Game.FadeTimeScale into no-ops. A postfix then reports the local
 * player's state as a field request, refreshing at most every 0.1 s while active and sending one
 * stop on deactivation. Tick drives the network and the simulations, and Shutdown sends any
 * pending stop before tearing everything down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Torrinor.Integrations.SuperViking.TemporalFields
{
    internal static class TemporalFieldIntegration
    {
        /// <summary>
        /// Fixed identifier sent with every SuperSpeed field request.
        /// </summary>
        private const int SuperSpeedFieldId = 1397968964;
        /// <summary>
        /// Seconds between active refreshes, so at most about ten per second.
        /// </summary>
        private const float PublishInterval = 0.10f;
        private static ManualLogSource _log;
        private static FieldInfo _scaleField;
        private static FieldInfo _refusedLoggedField;
        /// <summary>
        /// The SuperSpeed instance whose _refusedLogged was last set, so each instance is written
        /// only once.
        /// </summary>
        private static object _refusalSuppressedFor;
        private static float _nextPublishAt;
        /// <summary>
        /// The last state the network accepted, not just the last one requested.
        /// </summary>
        private static bool _publishedActive;
        private static int _sequence;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            TemporalFieldNetwork.Initialize(log);
            // When fields are disabled, the network is still initialized but no adapters or
            // patches are installed.
            if (!Plugin.Settings.TemporalFieldsEnabled.Value)
            {
                log.LogInfo("Temporal fields are disabled by config; only the temporal-domain network is active, without creature, projectile or SuperSpeed adapters.");
                return;
            }
            TemporalProjectileSimulation.Install(harmony, log);
            TemporalCreatureSimulation.Install(harmony, log);
            Type type = AccessTools.TypeByName("SuperViking.SuperSpeed");
            MethodInfo step = type == null ? null : AccessTools.Method(type, "Step");
            _scaleField = type == null ? null : AccessTools.Field(type, "_scale");
            _refusedLoggedField = type == null ? null : AccessTools.Field(type, "_refusedLogged");
            // All three members are needed; if any is missing, SuperSpeed is left unpatched.
            if (step == null || _scaleField == null || _refusedLoggedField == null)
            {
                log.LogInfo("Temporal host authority and projectile execution are active; no local SuperViking activation bridge was found.");
                return;
            }
            // A transpiler redirects SuperSpeed's global clock writes instead
            // of duplicating its method.
            harmony.Patch(step,
                postfix: new HarmonyMethod(typeof(TemporalFieldIntegration), nameof(SuperSpeedStepPostfix)),
                transpiler: new HarmonyMethod(typeof(TemporalFieldIntegration), nameof(SuperSpeedStepTranspiler)));
            // These hooks are optional, and each one is patched only if found.
            MethodInfo disable = AccessTools.Method(type, "OnDisable");
            MethodInfo destroyed = AccessTools.Method(type, "OnDestroy");
            MethodInfo restore = AccessTools.Method(type, "RestoreNow");
            if (restore != null) harmony.Patch(restore, transpiler: new HarmonyMethod(typeof(TemporalFieldIntegration), nameof(SuperSpeedRestoreTranspiler)));
            if (disable != null) harmony.Patch(disable, postfix: new HarmonyMethod(typeof(TemporalFieldIntegration), nameof(SuperSpeedInterruptedPostfix)));
            if (destroyed != null) harmony.Patch(destroyed, postfix: new HarmonyMethod(typeof(TemporalFieldIntegration), nameof(SuperSpeedInterruptedPostfix)));
            log.LogInfo("Temporal fields replace SuperSpeed's global clock writes with configured owner-authoritative creature/projectile domains; player characters remain unaffected.");
        }

        /// <summary>
        /// Each call runs the network tick before the projectile and creature simulations.
        /// </summary>
        internal static void Tick()
        {
            TemporalFieldNetwork.Tick();
            TemporalProjectileSimulation.Tick();
            TemporalCreatureSimulation.Tick();
        }

        private static IEnumerable<CodeInstruction> SuperSpeedStepTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceGlobalTimeWrites(instructions);
        }

        private static IEnumerable<CodeInstruction> SuperSpeedRestoreTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceGlobalTimeWrites(instructions);
        }

        private static IEnumerable<CodeInstruction> ReplaceGlobalTimeWrites(IEnumerable<CodeInstruction> instructions)
        {
            // The three calls to intercept and the matching no-op methods that replace them.
            MethodInfo fadeTimeScale = AccessTools.Method(typeof(Game), nameof(Game.FadeTimeScale));
            MethodInfo setTimeScale = AccessTools.PropertySetter(typeof(Time), nameof(Time.timeScale));
            MethodInfo setFixedDeltaTime = AccessTools.PropertySetter(typeof(Time), nameof(Time.fixedDeltaTime));
            MethodInfo ignoreFade = AccessTools.Method(typeof(TemporalFieldIntegration), nameof(IgnoreFadeTimeScale));
            MethodInfo ignoreTimeScale = AccessTools.Method(typeof(TemporalFieldIntegration), nameof(IgnoreTimeScale));
            MethodInfo ignoreFixedStep = AccessTools.Method(typeof(TemporalFieldIntegration), nameof(IgnoreFixedDeltaTime));
            foreach (CodeInstruction instruction in instructions)
            {
                // Each replacement consumes exactly the arguments supplied by
                // the original IL and emits the same stack effect.
                if (instruction.Calls(fadeTimeScale)) { instruction.opcode = OpCodes.Call; instruction.operand = ignoreFade; }
                else if (instruction.Calls(setTimeScale)) { instruction.opcode = OpCodes.Call; instruction.operand = ignoreTimeScale; }
                else if (instruction.Calls(setFixedDeltaTime)) { instruction.opcode = OpCodes.Call; instruction.operand = ignoreFixedStep; }
                // Instructions that match none of the three calls pass through unchanged.
                yield return instruction;
            }
        }

        /// <summary>
        /// Empty sinks with the same parameters as the calls they replace, so the arguments are
        /// popped and nothing is applied.
        /// </summary>
        private static void IgnoreFadeTimeScale(float scale, float transitionSeconds) { }
        private static void IgnoreTimeScale(float scale) { }
        private static void IgnoreFixedDeltaTime(float step) { }

        /// <summary>
        /// Active needs a live, non-teleporting local player, a running ZNet, and a _scale below
        /// 0.999; for example 0.5 counts as active and 1.0 does not. A stop is sent only if an
        /// active state was accepted earlier.
        /// </summary>
        private static void SuperSpeedStepPostfix(object __instance)
        {
            try
            {
                if (!ReferenceEquals(_refusalSuppressedFor, __instance))
                {
                    _refusedLoggedField.SetValue(__instance, true);
                    _refusalSuppressedFor = __instance;
                }
                Player player = Player.m_localPlayer;
                float scale = (float)_scaleField.GetValue(__instance);
                bool active = player != null && ZNet.instance != null && !player.IsDead() && !player.IsTeleporting() && scale < 0.999f;
                float now = Time.unscaledTime;
                if (!active)
                {
                    if (_publishedActive) Publish(false);
                    return;
                }
                // Throttle with a small tolerance: a publish at 5.00 blocks further refreshes
                // until 5.10.
                if (now + 0.000001f < _nextPublishAt) return;
                Publish(true);
                _nextPublishAt = now + PublishInterval;
            }
            catch (Exception error) { _log?.LogWarning("Temporal SuperSpeed bridge failed open: " + error.Message); }
        }

        /// <summary>
        /// The sequence number rises on every attempt, even a refused one. Because _publishedActive
        /// changes only on acceptance, a refused stop is retried on the next inactive Step.
        /// </summary>
        private static void Publish(bool active)
        {
            if (TemporalFieldNetwork.Request(SuperSpeedFieldId, ++_sequence, active)) _publishedActive = active;
        }

        /// <summary>
        /// Resetting the deadline means the next activation is published at once instead of waiting
        /// out the interval.
        /// </summary>
        private static void SuperSpeedInterruptedPostfix()
        {
            if (!_publishedActive) return;
            Publish(false);
            _nextPublishAt = 0f;
        }

        /// <summary>
        /// The stop goes out first, while the network is still running, and the network is shut
        /// down last, after both simulations.
        /// </summary>
        internal static void Shutdown()
        {
            if (_publishedActive) Publish(false);
            _publishedActive = false; _nextPublishAt = 0f; _refusalSuppressedFor = null;
            TemporalProjectileSimulation.Shutdown();
            TemporalCreatureSimulation.Shutdown();
            TemporalFieldNetwork.Shutdown();
        }
    }
}
