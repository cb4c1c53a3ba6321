/*
 * Keeps a rolling timeline of the last 64 local shared-action phase changes and rewrites it as a
 * JSON file after each recorded change. Install decides once whether recording is on. Record then
 * updates per-kind state, appends an event, logs it and calls WriteReport, which serializes the
 * whole list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Torrinor.Core.Representation;

namespace Torrinor.Integrations.SuperViking.SharedActions;

/// <summary>Bounded timeline evidence for authoritative shared Lift/Throw actions.</summary>
internal static class SharedActionDiagnostics
{
    /// <summary>
    /// Cap on the timeline length; when a new event arrives at the cap, the oldest one is dropped.
    /// </summary>
    private const int MaximumEvents = 64;

    private sealed class ActionState
    {
        internal SharedActionKind Kind;
        internal SharedActionPhase Phase;
        internal int ActionId;
        internal int Sequence;
    }

    private sealed class Event
    {
        internal SharedActionKind Kind;
        internal SharedActionPhase Phase;
        internal int ActionId;
        internal int Sequence;
        internal float Time;
        internal string Source;
    }

    private static readonly Dictionary<SharedActionKind, ActionState> States = new Dictionary<SharedActionKind, ActionState>();
    private static readonly List<Event> Events = new List<Event>();
    private static ManualLogSource _log;
    /// <summary>
    /// Stays false unless Install ran with diagnostics enabled, so any Record before that does
    /// nothing.
    /// </summary>
    private static bool _enabled;

    internal static void Install(Harmony harmony, ManualLogSource log)
    {
        if (!Plugin.Settings.SharedActionDiagnosticsEnabled.Value)
        {
            _enabled = false;
            log.LogInfo("Shared ability action diagnostics are disabled by config.");
            return;
        }
        _enabled = true;
        _log = log;
        log.LogInfo("Shared Lift/Throw action timeline diagnostics attached to the ordered representation path.");
    }

    internal static void Record(SharedActionKind kind, SharedActionPhase next, int actionId,
                                int sequence, string source)
    {
        if (!_enabled)
        {
            return;
        }
        ActionState state;
        if (!States.TryGetValue(kind, out state))
        {
            state = new ActionState { Kind = kind, Phase = SharedActionPhase.Ready };
            States.Add(kind, state);
        }
        state.Phase = next;
        state.ActionId = actionId;
        state.Sequence = sequence;
        // Drops the oldest event so the list never exceeds 64 entries.
        if (Events.Count == MaximumEvents)
        {
            Events.RemoveAt(0);
        }
        Events.Add(new Event
        {
            Kind = kind, Phase = next, ActionId = actionId, Sequence = sequence,
            Time = Time.unscaledTime, Source = source
        });
        if (_log != null)
        {
            _log.LogInfo("Shared action " + kind + " #" + actionId + " -> " + next + " (" + source + ").");
        }
        // Every call rewrites the full file, so the file matches the in-memory list after each
        // change.
        WriteReport();
    }

    private static void WriteReport()
    {
        try
        {
            StringBuilder report = new StringBuilder();
            report.Append("{\n  \"schema\": 1,\n  \"kind\": \"shared-action-timeline\",");
            report.Append("\n  \"networkEnabled\": false,");
            report.Append("\n  \"poseWritesEnabled\": false,");
            report.Append("\n  \"events\": [");
            for (int index = 0; index < Events.Count; index++)
            {
                Event item = Events[index];
                if (index > 0)
                {
                    report.Append(',');
                }
                report.Append("\n    {\"action\": ").Append(Quote(item.Kind.ToString()));
                report.Append(", \"phase\": ").Append(Quote(item.Phase.ToString()));
                report.Append(", \"actionId\": ").Append(item.ActionId);
                report.Append(", \"sequence\": ").Append(item.Sequence);
                // Invariant culture keeps a dot as the decimal separator, so 12.34567 becomes
                // 12.346.
                report.Append(", \"unscaledTime\": ").Append(item.Time.ToString("0.###", CultureInfo.InvariantCulture));
                report.Append(", \"source\": ").Append(Quote(item.Source)).Append('}');
            }
            report.Append("\n  ]\n}\n");
            Torrinor.Core.DiagnosticStorage.WriteText("shared-action-timeline.json", report.ToString());
        }
        catch (Exception ex)
        {
            // Write failures are logged as warnings and never reach the caller, so a failed write
            // cannot break the action path that called Record.
            if (_log != null)
            {
                _log.LogWarning("Could not write shared action timeline: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Escapes only backslash and double quote; null becomes an empty JSON string.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
