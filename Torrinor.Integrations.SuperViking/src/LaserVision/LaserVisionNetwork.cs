/*
 * Sends and receives the routed RPC that shows another player's Laser Vision beam, and hands
 * received messages to RemoteLaserPresentation. Tick registers the handler whenever a new
 * ZRoutedRpc instance appears and then advances the remote beams. Publish sends the local player's
 * state. Shutdown tears down the beams, logs the traffic totals and writes the final metrics.
 */
using BepInEx.Logging;
using UnityEngine;

namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserVisionNetwork
    {
        private const string RpcName = "Torrinor_LaserVisionPresentation_v1";
        /// <summary>
        /// Remembers which ZRoutedRpc instance holds the handler, so a replaced instance is
        /// registered again and the same one is not registered twice.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        private static ManualLogSource _log;
        private static long _received;
        private static long _sent;

        internal static void Initialize(ManualLogSource log)
        {
            _log = log;
            LaserVisionMetrics.InitializePayloadSize();
        }

        internal static void Tick()
        {
            EnsureRegistered();
            RemoteLaserPresentation.Tick();
        }

        internal static void Publish(ZDOID player, int castId, int sequence, bool firing, Vector3 endpoint)
        {
            EnsureRegistered();
            // Until an RPC instance exists, the message is dropped and neither counted nor
            // recorded in metrics.
            if (_registeredRpc == null) return;
            _registeredRpc.InvokeRoutedRPC(0L, RpcName, player, castId, sequence, firing, endpoint);
            _sent++;
            LaserVisionMetrics.Sent(firing, sequence);
        }

        private static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredRpc)) return;
            _registeredRpc = rpc;
            rpc.Register<ZDOID, int, int, bool, Vector3>(RpcName, Receive);
            if (_log != null) _log.LogInfo("Registered Laser Vision presentation RPC " + RpcName + ".");
        }

        private static void Receive(long sender, ZDOID player, int castId, int sequence, bool firing, Vector3 endpoint)
        {
            Player local = Player.m_localPlayer;
            // Messages about the local player's own ZDOID are ignored, so the local player never
            // draws a remote copy of its own beam.
            if (local != null && local.GetZDOID() == player) return;
            _received++;
            LaserVisionMetrics.Received(firing, sequence);
            RemoteLaserPresentation.Receive(sender, player, castId, sequence, firing, endpoint);
        }

        internal static void Shutdown()
        {
            // Beams are destroyed before the final Write, so their "shutdown" destructions appear
            // in the written report.
            RemoteLaserPresentation.Shutdown();
            if (_log != null && (_sent > 0L || _received > 0L))
                _log.LogInfo("Laser Vision presentation traffic: sent=" + _sent + ", received=" + _received + ".");
            LaserVisionMetrics.Write("shutdown");
            // Clearing the instance makes the next Tick or Publish register the handler again.
            _registeredRpc = null;
            _sent = 0L;
            _received = 0L;
        }
    }
}
