/*
 * Mirrors the local player's Laser Vision beam to other clients as presentation-only network
 * events. Install patches the power's update and stop methods. Each frame, UpdatePostfix reads the
 * private firing flag and beam end point, then either opens a new cast or sends throttled aim
 * updates, and StopLocal sends the stop. LaserTransition state lets a stop that could not be sent
 * be retried by Tick or merged into a restart. Every packet goes through Publish, which applies a
 * global rate gate and a per-cast aim interval and numbers packets within the cast.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserVisionIntegration
    {
        private static FieldInfo _firingField;
        private static FieldInfo _endField;
        /// <summary>
        /// Shared by the update, stop, tick and shutdown paths; a stop that has been requested but
        /// not yet sent stays in PendingStop.
        /// </summary>
        private static LaserTransitionState _transition;
        /// <summary>
        /// Incremented once per new cast; _sequence restarts at 0 and Publish increments it before
        /// sending, so a cast's first packet carries sequence 1.
        /// </summary>
        private static int _castId;
        private static int _sequence;
        private static float _nextAimSendAt;
        private static float _nextAnySendAt;
        private static ManualLogSource _log;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // When disabled, or when any member lookup fails, nothing is patched and the network
            // layer is not initialized.
            if (!Plugin.Settings.LaserEyesEnabled.Value)
            {
                log.LogInfo("Laser Vision presentation synchronization is disabled by config.");
                return;
            }
            var type = AccessTools.TypeByName("SuperViking.Powers.LaserVisionPower");
            var update = type == null ? null : AccessTools.Method(type, "OnUpdate");
            var stop = type == null ? null : AccessTools.Method(type, "Stop");
            _firingField = type == null ? null : AccessTools.Field(type, "_firing");
            _endField = type == null ? null : AccessTools.Field(type, "_prevEnd");
            if (update == null || stop == null || _firingField == null || _endField == null)
            {
                log.LogError("Laser Vision integration boundary changed; no presentation patches were installed.");
                return;
            }
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(LaserVisionIntegration), nameof(UpdatePostfix)));
            harmony.Patch(stop, postfix: new HarmonyMethod(typeof(LaserVisionIntegration), nameof(StopPostfix)));
            LaserVisionNetwork.Initialize(log);
            log.LogInfo("Laser Vision presentation-only synchronization installed. Remote path contains no gameplay calls.");
        }

        private static void UpdatePostfix(object __instance, Player player)
        {
            // Only the local player's own power is mirrored; other players' instances are ignored.
            if (player == null || player != Player.m_localPlayer || __instance == null) return;
            // Every non-firing frame goes through StopLocal, which also retries a stop that is
            // still pending.
            if (!(bool)_firingField.GetValue(__instance)) { StopLocal(player); return; }
            var end = (Vector3)_endField.GetValue(__instance);
            var now = Time.unscaledTime;
            if (!_transition.LocalFiring)
            {
                var action = LaserTransition.Start(ref _transition);
                // A restart while the previous stop is unsent continues that cast with no new id
                // and no start packet, because remote clients never received the stop.
                if (action == LaserStartAction.CoalescedRestart) return;
                // Setting the aim time to now means that if the start packet is throttled, the
                // next frame's aim branch sends a firing packet at once.
                _castId++; _sequence = 0; _nextAimSendAt = now;
                if (Publish(player, true, end))
                {
                    _log.LogInfo("Laser Vision cast " + _castId + " presentation started.");
                }
                return;
            }
            if (now >= _nextAimSendAt) Publish(player, true, end);
        }

        private static void StopPostfix() { StopLocal(Player.m_localPlayer); }

        private static bool Publish(Player player, bool firing, Vector3 end)
        {
            if (player == null) return false;
            var now = Time.unscaledTime;
            if (!LaserTraffic.CanPublish(now, _nextAnySendAt)) return false;
            // The sequence only advances for packets that are actually sent.
            _sequence++;
            // Example: a setting of 10 spaces aim packets 0.1 s apart; settings are clamped to
            // 2..30, and all packets share a 1/30 s (about 0.033 s) gate.
            var rate = Mathf.Clamp(Plugin.Settings.LaserAimUpdatesPerSecond.Value, 2f, LaserTraffic.MaximumEventsPerSecond);
            _nextAnySendAt = now + (1f / LaserTraffic.MaximumEventsPerSecond);
            _nextAimSendAt = now + (1f / rate);
            LaserVisionNetwork.Publish(player.GetZDOID(), _castId, _sequence, firing, end);
            return true;
        }

        private static void StopLocal(Player player)
        {
            LaserTransition.RequestStop(ref _transition);
            if (!_transition.PendingStop) return;
            // If the packet is throttled or there is no local player, PendingStop stays set and
            // Tick or the next non-firing update retries.
            if (Publish(player, false, Vector3.zero))
            {
                LaserTransition.CompleteStop(ref _transition, true);
                _log.LogInfo("Laser Vision cast " + _castId + " presentation stopped.");
            }
        }

        internal static void Tick()
        {
            if (_transition.PendingStop) StopLocal(Player.m_localPlayer);
            LaserVisionNetwork.Tick();
        }

        internal static void Shutdown()
        {
            StopLocal(Player.m_localPlayer);
            LaserVisionNetwork.Shutdown();
            // Cast and sequence counters are not reset here, so cast ids continue after a
            // shutdown.
            _firingField = null; _endField = null; _transition = default(LaserTransitionState);
            _nextAnySendAt = 0f;
        }
    }
}
