/*
 * Called from the plugin's startup report. It walks every method that Harmony has patched in the
 * process and orders them by printed signature. It keeps a method if its declaring type is on the
 * list, if the type falls under one of two namespace prefixes, or if any patch owner shares this
 * plugin's GUID prefix. Each kept method becomes a PatchRecord holding its owners and its patch
 * methods. A count and any shared-owner warnings go to the log, and the records can also be
 * written as JSON through DiagnosticFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Torrinor.Core
{
    /// <summary>
    /// Logs every Harmony-patched method that belongs to a listed game type, to a SuperViking or
    /// Torrinor namespace, or to a foundation.torrinor owner. It warns where more than one owner
    /// patches the same method.
    /// </summary>
    internal static class HarmonyInventory
    {
        /// <summary>
        /// These are compared with the full type name, so they only match game types declared
        /// outside any namespace.
        /// </summary>
        private static readonly string[] RelevantTypes =
        {
            "MineRock", "MineRock5", "TreeBase", "TreeLog", "Destructible",
            "TerrainComp", "Heightmap", "ItemDrop", "EffectList", "ZNetView",
            "ZRoutedRpc", "Player", "Character", "Game"
        };

        internal static void Write(ManualLogSource log, bool writeJson)
        {
            // The setting is checked first, so nothing is logged when the inventory is turned off.
            if (!Plugin.Settings.HarmonyInventoryEnabled.Value) return;

            var samples = new List<DiagnosticFiles.PatchRecord>();
            // Sorting by the Describe string gives an order by signature instead of Harmony's
            // enumeration order, in both the log and the JSON.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().OrderBy(Describe))
            {
                Patches patches = Harmony.GetPatchInfo(method);
                if (patches == null) continue;

                // A method with no declaring type gets an empty name. That name matches no listed
                // type or prefix, so only the owner test can keep it.
                string declaringType = method.DeclaringType == null ? string.Empty : method.DeclaringType.FullName;
                bool relevant = RelevantTypes.Contains(declaringType) ||
                    declaringType.StartsWith("SuperViking.", StringComparison.Ordinal) ||
                    declaringType.StartsWith("Torrinor.", StringComparison.Ordinal) ||
                    patches.Owners.Any(owner => owner.StartsWith("foundation.torrinor.", StringComparison.Ordinal));
                if (!relevant) continue;

                samples.Add(new DiagnosticFiles.PatchRecord(
                    Describe(method),
                    patches.Owners.OrderBy(owner => owner).ToArray(),
                    DescribePatches(patches.Prefixes),
                    DescribePatches(patches.Postfixes),
                    DescribePatches(patches.Transpilers),
                    DescribePatches(patches.Finalizers)));
            }

            log.LogInfo("Harmony inventory captured " + samples.Count + " relevant patched methods.");
            // Owners are counted after Distinct, so only two or more different owner ids on one
            // method produce an overlap warning.
            foreach (var record in samples.Where(record => record.Owners.Distinct().Count() > 1))
            {
                log.LogWarning("Harmony overlap: " + record.Target + " owners=[" +
                    string.Join(", ", record.Owners) + "]");
            }
            if (writeJson) DiagnosticFiles.WriteHarmonyInventory(samples);
        }

        private static string[] DescribePatches(IEnumerable<Patch> patches)
        {
            // Each entry reads owner::Type.Method(ParamTypes). For example, this plugin's own
            // timing prefix prints as its GUID followed by
            // ::Torrinor.Core.OperationDiagnostics.ProfilePrefix(System.Int64&).
            return patches.Select(patch => patch.owner + "::" + Describe(patch.PatchMethod)).ToArray();
        }

        private static string Describe(MethodBase method)
        {
            if (method == null) return "<null>";
            // Parameter types are printed by FullName, so overloads of the same name produce
            // different strings.
            string declaringType = method.DeclaringType == null ? "<global>" : method.DeclaringType.FullName;
            return declaringType + "." + method.Name + "(" +
                string.Join(",", method.GetParameters().Select(parameter => parameter.ParameterType.FullName).ToArray()) + ")";
        }
    }
}
