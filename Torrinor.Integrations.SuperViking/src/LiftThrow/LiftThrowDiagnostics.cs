/*
 * Records why objects were or were not picked up by SuperViking's lift/throw power, without
 * changing its decision. A TryGrab prefix opens an attempt. Each Describe call during that attempt
 * adds a candidate, judged by LiftTargetRules from facts gathered off the collider's object. The
 * TryGrab postfix, or its finalizer when an exception occurs, closes the attempt. Closing logs
 * every candidate and writes a JSON report through DiagnosticStorage. State lives in static
 * fields, so only one attempt is tracked at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Torrinor.Core;

namespace Torrinor.Integrations.SuperViking.LiftThrow
{
    internal static class LiftThrowDiagnostics
    {
        /// <summary>
        /// Caps the candidates kept per attempt; further Describe calls in the same attempt are
        /// ignored.
        /// </summary>
        private const int MaximumCandidates = 12;
        private static ManualLogSource _log;
        /// <summary>
        /// Set by the TryGrab prefix and cleared by FinishAttempt, so Describe calls made outside a
        /// TryGrab are not recorded.
        /// </summary>
        private static Attempt _attempt;
        private static int _nextAttempt;
        /// <summary>
        /// Optional: installation proceeds without it, and AlreadyThrown then reports false.
        /// </summary>
        private static FieldInfo _thrownField;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            if (!Plugin.Settings.LiftThrowDiagnosticsEnabled.Value)
            {
                log.LogInfo("Lift/Throw rejection diagnostics are disabled by config.");
                return;
            }
            var type = AccessTools.TypeByName("SuperViking.Powers.PropThrow");
            var tryGrab = type == null ? null : AccessTools.Method(type, "TryGrab");
            var describe = type == null ? null : AccessTools.Method(type, "Describe");
            _thrownField = type == null ? null : AccessTools.Field(type, "_thrown");
            if (tryGrab == null || describe == null)
            {
                log.LogWarning("SuperViking PropThrow boundary changed; Lift/Throw diagnostics were not installed.");
                return;
            }
            // The log is set only once patching proceeds, so the patched paths have it whenever
            // they run.
            _log = log;
            harmony.Patch(tryGrab,
                prefix: new HarmonyMethod(typeof(LiftThrowDiagnostics), nameof(TryGrabPrefix)),
                postfix: new HarmonyMethod(typeof(LiftThrowDiagnostics), nameof(TryGrabPostfix)),
                finalizer: new HarmonyMethod(typeof(LiftThrowDiagnostics), nameof(TryGrabFinalizer)));
            harmony.Patch(describe, postfix: new HarmonyMethod(typeof(LiftThrowDiagnostics), nameof(DescribePostfix)));
            log.LogInfo("Lift/Throw target diagnostics installed; eligibility remains owned by SuperViking.");
        }

        private static void TryGrabPrefix()
        {
            // Ids start at 1 and increase for each TryGrab call.
            _attempt = new Attempt { Id = ++_nextAttempt };
        }

        private static void TryGrabPostfix(bool __result) { FinishAttempt(__result, null); }

        /// <summary>
        /// Harmony skips postfixes when the method throws, so the finalizer closes the attempt in
        /// that case. After a normal return the postfix has already cleared _attempt, and returning
        /// the exception unchanged keeps it thrown.
        /// </summary>
        private static Exception TryGrabFinalizer(Exception __exception)
        {
            if (__exception != null) FinishAttempt(false, __exception);
            return __exception;
        }

        private static void DescribePostfix(object __instance, Collider __0, string __1, object __result)
        {
            // The third argument being non-null is recorded as SuperViking's own acceptance of the
            // collider.
            var attempt = _attempt; if (attempt == null || __0 == null || attempt.Candidates.Count >= MaximumCandidates) return;
            try
            {
                var candidate = Describe(__instance, __0, __1, __result != null);
                if (candidate == null) return;
                // Several colliders of one object yield one entry, because candidates with the
                // same name and outcome are kept once.
                foreach (var existing in attempt.Candidates)
                    if (existing.Name == candidate.Name && existing.Outcome == candidate.Outcome) return;
                attempt.Candidates.Add(candidate);
            }
            catch (Exception ex) { if (_log != null) _log.LogWarning("Lift/Throw candidate diagnostic failed: " + ex.Message); }
        }

        private static Candidate Describe(object propThrow, Collider collider, string superVikingReason, bool accepted)
        {
            var tree = collider.GetComponentInParent<TreeLog>();
            var item = collider.GetComponentInParent<ItemDrop>();
            var destructible = collider.GetComponentInParent<Destructible>();
            var mineRock = collider.GetComponentInParent<MineRock>();
            var mineRock5 = collider.GetComponentInParent<MineRock5>();
            var character = collider.GetComponentInParent<Character>();
            var fish = item == null ? null : item.GetComponent<Fish>();
            // The root is picked by priority: tree log, item, destructible, MineRock5, MineRock,
            // then the collider's top-level transform.
            var root = tree != null ? tree.gameObject : item != null ? item.gameObject :
                destructible != null ? destructible.gameObject : mineRock5 != null ? mineRock5.gameObject :
                mineRock != null ? mineRock.gameObject : collider.transform.root.gameObject;
            var view = root == null ? null : root.GetComponent<ZNetView>();
            var body = root == null ? null : root.GetComponent<Rigidbody>();
            var colliders = root == null ? Array.Empty<Collider>() : root.GetComponentsInChildren<Collider>();
            var hasBounds = false;
            var bounds = new Bounds(root == null ? Vector3.zero : root.transform.position, Vector3.zero);
            foreach (var c in colliders) if (c != null && !c.isTrigger && c.enabled)
            {
                // The first solid, enabled collider replaces the starting bounds instead of being
                // encapsulated, so the root position is not pulled into the box.
                if (!hasBounds) { bounds = c.bounds; hasBounds = true; } else bounds.Encapsulate(c.bounds);
            }
            var extents = hasBounds ? bounds.extents : Vector3.zero;
            // Diameter is twice the largest extent; for example, extents (0.3, 1.5, 0.3) give 3.
            var diameter = 2f * Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
            var facts = new LiftTargetFacts
            {
                IsTreeLog = tree != null, IsItemDrop = item != null, IsFish = fish != null, IsDestructible = destructible != null,
                IsCharacter = character != null, IsMineRock = mineRock != null, IsMineRock5 = mineRock5 != null,
                AlreadyThrown = AlreadyThrown(propThrow, root), HasValidNetworkView = view != null && view.IsValid(),
                HasNonKinematicRigidbody = body != null && !body.isKinematic, HasSolidEnabledCollider = hasBounds, Diameter = diameter,
                LogLength = 2f * extents.magnitude, MaximumPropDiameter = MaximumPropDiameter()
            };
            var name = root == null ? collider.name : root.name;
            // Strips Unity's 7-character "(Clone)" suffix, so "Stone(Clone)" becomes "Stone".
            if (!string.IsNullOrEmpty(name) && name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7).TrimEnd();
            return new Candidate { Name = string.IsNullOrEmpty(name) ? "unknown" : name, Outcome = LiftTargetRules.Evaluate(facts),
                SuperVikingAccepted = accepted, SuperVikingReason = superVikingReason, Diameter = diameter, Mass = body == null ? 0f : body.mass,
                HasRigidbody = body != null, IsKinematic = body != null && body.isKinematic, IsOwner = view != null && view.IsValid() && view.IsOwner() };
        }

        private static bool AlreadyThrown(object propThrow, GameObject root)
        {
            if (_thrownField == null || propThrow == null || root == null) return false;
            // Each entry of SuperViking's _thrown collection is matched by reference on its
            // "Object" field, which is looked up per entry's runtime type.
            var entries = _thrownField.GetValue(propThrow) as IEnumerable; if (entries == null) return false;
            foreach (var entry in entries) if (entry != null)
            {
                var objectField = AccessTools.Field(entry.GetType(), "Object");
                if (objectField != null && ReferenceEquals(objectField.GetValue(entry), root)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads SuperViking's ThrowMaxPropSize setting through reflection on each call; any lookup
        /// or conversion failure falls back to 5.
        /// </summary>
        private static float MaximumPropDiameter()
        {
            try
            {
                var config = AccessTools.TypeByName("SuperViking.ModConfig");
                var field = config == null ? null : AccessTools.Field(config, "ThrowMaxPropSize");
                var setting = field == null ? null : field.GetValue(null);
                var value = setting == null ? null : AccessTools.Property(setting.GetType(), "Value");
                if (value != null) return Convert.ToSingle(value.GetValue(setting, null), CultureInfo.InvariantCulture);
            }
            catch { }
            return 5f;
        }

        private static void FinishAttempt(bool accepted, Exception error)
        {
            // _attempt is cleared before logging, so a second call for the same attempt does
            // nothing.
            var attempt = _attempt; _attempt = null; if (attempt == null) return;
            if (_log != null)
            {
                _log.LogInfo("Lift/Throw attempt #" + attempt.Id + " " + (accepted ? "accepted" : "rejected") + "; candidates=" + attempt.Candidates.Count +
                    (error == null ? "." : "; error=" + error.GetType().Name + ": " + error.Message));
                foreach (var candidate in attempt.Candidates) _log.LogInfo("  " + candidate.Name + ": " + candidate.Outcome +
                    ", SuperVikingAccepted=" + candidate.SuperVikingAccepted +
                    ", diameter=" + candidate.Diameter.ToString("0.###", CultureInfo.InvariantCulture) + " m" +
                    ", rigidbody=" + candidate.HasRigidbody + (candidate.HasRigidbody ? ", kinematic=" + candidate.IsKinematic + ", mass=" + candidate.Mass.ToString("0.###", CultureInfo.InvariantCulture) : "") +
                    ", owner=" + candidate.IsOwner + (string.IsNullOrEmpty(candidate.SuperVikingReason) ? "." : ", reason=" + candidate.SuperVikingReason));
            }
            WriteReport(attempt, accepted, error);
        }

        /// <summary>
        /// The JSON is built by hand with invariant-culture numbers, so 0.12345 is written as 0.123
        /// with a point separator. A write failure is only logged.
        /// </summary>
        private static void WriteReport(Attempt attempt, bool accepted, Exception error)
        {
            try
            {
                var json = new StringBuilder();
                json.Append("{\n  \"schema\": 1,\n  \"kind\": \"lift-throw-target\",");
                json.Append("\n  \"attempt\": ").Append(attempt.Id).Append(',');
                json.Append("\n  \"utc\": ").Append(Quote(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))).Append(',');
                json.Append("\n  \"accepted\": ").Append(accepted ? "true" : "false").Append(',');
                json.Append("\n  \"error\": ").Append(error == null ? "null" : Quote(error.GetType().FullName + ": " + error.Message)).Append(',');
                json.Append("\n  \"candidates\": [");
                for (int i = 0; i < attempt.Candidates.Count; i++)
                {
                    var candidate = attempt.Candidates[i];
                    if (i > 0) json.Append(',');
                    json.Append("\n    {\"name\": ").Append(Quote(candidate.Name));
                    json.Append(", \"outcome\": ").Append(Quote(candidate.Outcome.ToString()));
                    json.Append(", \"superVikingAccepted\": ").Append(candidate.SuperVikingAccepted ? "true" : "false");
                    json.Append(", \"diameterMeters\": ").Append(candidate.Diameter.ToString("0.###", CultureInfo.InvariantCulture));
                    json.Append(", \"hasRigidbody\": ").Append(candidate.HasRigidbody ? "true" : "false");
                    json.Append(", \"kinematic\": ").Append(candidate.IsKinematic ? "true" : "false");
                    json.Append(", \"mass\": ").Append(candidate.Mass.ToString("0.###", CultureInfo.InvariantCulture));
                    json.Append(", \"owner\": ").Append(candidate.IsOwner ? "true" : "false");
                    json.Append(", \"superVikingReason\": ").Append(string.IsNullOrEmpty(candidate.SuperVikingReason) ? "null" : Quote(candidate.SuperVikingReason)).Append('}');
                }
                json.Append("\n  ]\n}\n");
                DiagnosticStorage.WriteText("lift-throw-target.json", json.ToString());
            }
            catch (Exception ex) { if (_log != null) _log.LogWarning("Could not write Lift/Throw diagnostic report: " + ex.Message); }
        }

        private static string Quote(string value)
        {
            // Backslashes are escaped before quotes, so the backslash added for a quote is not
            // doubled. Control characters such as line breaks become \u escapes.
            return "\"" + Regex.Replace((value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\""),
                "[\\x00-\\x1f]", match => "\\u" + ((int)match.Value[0]).ToString("x4")) + "\"";
        }

        private sealed class Attempt { internal int Id; internal readonly List<Candidate> Candidates = new List<Candidate>(); }
        /// <summary>
        /// Holds both this code's outcome and SuperViking's own verdict and reason, so
        /// disagreements show side by side in the log and report.
        /// </summary>
        private sealed class Candidate
        {
            internal string Name; internal LiftTargetOutcome Outcome; internal bool SuperVikingAccepted; internal string SuperVikingReason;
            internal float Diameter; internal float Mass; internal bool HasRigidbody; internal bool IsKinematic; internal bool IsOwner;
        }
    }
}
