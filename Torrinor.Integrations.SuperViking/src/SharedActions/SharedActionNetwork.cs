/*
 * Carries shared-action presentation packets between clients over one routed RPC. Tick and Publish
 * first make sure the handler is registered on the current ZRoutedRpc instance, clearing received
 * state when that instance changes. Incoming packets are read in the order they were written. They
 * are dropped when they come from the local player or when the registry does not accept them, and
 * are otherwise passed to RemoteSharedActionPresentation. Sent and accepted counts are logged and
 * reset on Shutdown.
 */
using System;
using BepInEx.Logging;
using Torrinor.Core;
using Torrinor.Core.Representation;

namespace Torrinor.Integrations.SuperViking.SharedActions
{
    internal static class SharedActionNetwork
    {
        /// <summary>
        /// Senders and receivers must use the same name, and the reader expects exactly the field
        /// layout that Write produces.
        /// </summary>
        private const string RpcName = "Torrinor_SharedAction_v1";
        internal static readonly SharedActionRegistry Registry = new SharedActionRegistry();
        /// <summary>
        /// The instance the handler was registered on; it is compared by reference on every Tick
        /// and Publish.
        /// </summary>
        private static ZRoutedRpc _registered;
        private static ManualLogSource _log;
        private static long _sent;
        private static long _received;

        internal static void Initialize(ManualLogSource log) { _log = log; }

        internal static void Tick()
        {
            EnsureRegistered();
            Registry.Expire(UnityEngine.Time.unscaledTime);
            RemoteSharedActionPresentation.Tick();
        }

        internal static void Publish(SharedActionPacket packet)
        {
            EnsureRegistered();
            if (_registered == null) return;
            var package = new ZPackage();
            Write(package, packet);
            // 0L is ZRoutedRpc's everybody target.
            _registered.InvokeRoutedRPC(0L, RpcName, package);
            _sent++;
        }

        private static void EnsureRegistered()
        {
            var current = ZRoutedRpc.instance;
            if (current == _registered) return;
            // State received through a previous instance is dropped before registering on the new
            // one; a null instance leaves nothing registered.
            Registry.Clear();
            RemoteSharedActionPresentation.Shutdown();
            _registered = current;
            if (current == null) return;
            current.Register<ZPackage>(RpcName, Receive);
            if (_log != null) _log.LogInfo("Registered ordered shared-action presentation RPC v1.");
        }

        private static void Receive(long sender, ZPackage package)
        {
            try
            {
                var packet = Read(package);
                var player = Player.m_localPlayer;
                // The local player's own packets are ignored.
                if (player != null && player.GetZDOID().UserID == packet.ActorId) return;
                // Only packets the registry accepts are counted and presented.
                if (Registry.Receive(sender, packet, UnityEngine.Time.unscaledTime) != SharedActionReceiveResult.Accepted) return;
                _received++;
                RemoteSharedActionPresentation.Receive(packet, UnityEngine.Time.unscaledTime);
            }
            catch (Exception ex)
            {
                if (_log != null) _log.LogWarning("Rejected malformed shared-action presentation packet: " + ex.Message);
            }
        }

        /// <summary>
        /// Field order and types must match Read exactly: int, long, uint, four ints, long, uint,
        /// float.
        /// </summary>
        private static void Write(ZPackage package, SharedActionPacket packet)
        {
            package.Write(packet.ProtocolVersion); package.Write(packet.ActorId); package.Write(packet.ActorObjectId);
            package.Write(packet.ActionKind); package.Write(packet.ActionId); package.Write(packet.Sequence);
            package.Write((int)packet.Phase); package.Write(packet.TargetOwnerId); package.Write(packet.TargetObjectId);
            package.Write(packet.LifetimeSeconds);
        }

        private static SharedActionPacket Read(ZPackage package)
        {
            return new SharedActionPacket
            {
                ProtocolVersion = package.ReadInt(), ActorId = package.ReadLong(), ActorObjectId = package.ReadUInt(),
                ActionKind = package.ReadInt(), ActionId = package.ReadInt(), Sequence = package.ReadInt(),
                Phase = (SharedActionPhase)package.ReadInt(), TargetOwnerId = package.ReadLong(),
                TargetObjectId = package.ReadUInt(), LifetimeSeconds = package.ReadSingle()
            };
        }

        internal static void Shutdown()
        {
            Registry.Clear(); RemoteSharedActionPresentation.Shutdown(); _registered = null;
            // Traffic is only logged when something was sent or received, and the counters then
            // restart from zero.
            if (_log != null && (_sent != 0L || _received != 0L))
                _log.LogInfo("Shared action presentation traffic: sent=" + _sent + ", received=" + _received + ".");
            _sent = 0; _received = 0;
        }
    }
}
