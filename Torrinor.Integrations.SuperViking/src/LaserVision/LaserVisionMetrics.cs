/*
 * Keeps process-wide counters for Laser Vision presentation traffic and beam lifetimes. It writes
 * them as a small JSON report through the diagnostic storage. The network and presentation code
 * call the counting methods as messages are sent, received or dropped and as beams are built or
 * destroyed. Every counter is read and changed under one lock, so Write sees a consistent
 * snapshot. The estimated bytes figure multiplies the send total by the size of one serialized
 * payload, which is measured once by InitializePayloadSize.
 */
using System;
using System.Globalization;

namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class LaserVisionMetrics
    {
        /// <summary>
        /// Single lock shared by every counter method and by Write.
        /// </summary>
        private static readonly object Gate = new object();
        private static int _sentStart;
        private static int _sentAim;
        private static int _sentStop;
        private static int _receivedStart;
        private static int _receivedAim;
        private static int _receivedStop;
        private static int _staleDropped;
        private static int _invalidDropped;
        private static int _beamsBuilt;
        private static int _beamsDestroyed;
        private static int _payloadBytes;
        /// <summary>
        /// Holds the reason given to the most recent BeamDestroyed call, or "none" before any.
        /// </summary>
        private static string _lastCleanup = "none";

        /// <summary>
        /// Serializes a dummy argument list with the same shape as the presentation RPC (ZDOID, two
        /// ints, bool, Vector3) and keeps its size. A failure stores -1, which fails the "&gt; 0"
        /// guard, so a later call tries again.
        /// </summary>
        internal static void InitializePayloadSize()
        {
            if (_payloadBytes > 0) return;
            try
            {
                ZPackage package = new ZPackage();
                ZRpc.Serialize(new object[] { ZDOID.None, 1, 1, true, UnityEngine.Vector3.zero }, ref package);
                _payloadBytes = package.Size();
            }
            catch
            {
                _payloadBytes = -1;
            }
        }

        /// <summary>
        /// A message counts as a stop whenever firing is false, whatever its sequence; a firing
        /// message with sequence 1 counts as a start and any other firing message as an aim update.
        /// </summary>
        internal static void Sent(bool firing, int sequence)
        {
            lock (Gate)
            {
                if (!firing) _sentStop++;
                else if (sequence == 1) _sentStart++;
                else _sentAim++;
            }
        }

        internal static void Received(bool firing, int sequence)
        {
            lock (Gate)
            {
                if (!firing) _receivedStop++;
                else if (sequence == 1) _receivedStart++;
                else _receivedAim++;
            }
        }

        internal static void DropStale() { lock (Gate) _staleDropped++; }
        internal static void DropInvalid() { lock (Gate) _invalidDropped++; }
        internal static void BeamBuilt() { lock (Gate) _beamsBuilt++; }
        internal static void BeamDestroyed(string reason)
        {
            lock (Gate)
            {
                _beamsDestroyed++;
                _lastCleanup = reason ?? "unknown";
            }
        }

        /// <summary>
        /// Builds the JSON by hand and overwrites laser-vision.json; any exception is logged rather
        /// than thrown, so callers on the game loop are not interrupted.
        /// </summary>
        internal static void Write(string phase)
        {
            lock (Gate)
            {
                try
                {
                    int sent = _sentStart + _sentAim + _sentStop;
                    int received = _receivedStart + _receivedAim + _receivedStop;
                    var builder = new System.Text.StringBuilder();
                    builder.Append("{\n  \"schema\": 1,\n  \"kind\": \"laser-vision-presentation\",");
                    builder.Append("\n  \"phase\": ").Append(Quote(phase)).Append(',');
                    builder.Append("\n  \"utc\": ").Append(Quote(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))).Append(',');
                    builder.Append("\n  \"payloadBytes\": ").Append(_payloadBytes).Append(',');
                    builder.Append("\n  \"sent\": {\"start\": ").Append(_sentStart).Append(", \"aim\": ").Append(_sentAim).Append(", \"stop\": ").Append(_sentStop).Append(", \"total\": ").Append(sent).Append("},");
                    builder.Append("\n  \"received\": {\"start\": ").Append(_receivedStart).Append(", \"aim\": ").Append(_receivedAim).Append(", \"stop\": ").Append(_receivedStop).Append(", \"total\": ").Append(received).Append("},");
                    // For example, 40 messages sent at 30 bytes each report 1200; if the payload
                    // size could not be measured this stays -1.
                    builder.Append("\n  \"estimatedPayloadBytesSent\": ").Append(_payloadBytes < 0 ? -1 : sent * _payloadBytes).Append(',');
                    builder.Append("\n  \"staleDropped\": ").Append(_staleDropped).Append(',');
                    builder.Append("\n  \"invalidDropped\": ").Append(_invalidDropped).Append(',');
                    builder.Append("\n  \"beamsBuilt\": ").Append(_beamsBuilt).Append(',');
                    builder.Append("\n  \"beamsDestroyed\": ").Append(_beamsDestroyed).Append(',');
                    builder.Append("\n  \"lastCleanup\": ").Append(Quote(_lastCleanup)).Append("\n}\n");
                    Torrinor.Core.DiagnosticStorage.WriteText("laser-vision.json", builder.ToString());
                }
                catch (Exception exception)
                {
                    if (Plugin.Log != null) Plugin.Log.LogError("Could not write Laser Vision metrics: " + exception);
                }
            }
        }

        private static string Quote(string value)
        {
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled; a"b becomes "a\"b" and null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
