/*
 * Limits the sounds and visual effects that rock, tree and destructible hits spawn during a
 * GroundSlam, and skips repeated support work on MineRock5, while damage on sections that still
 * have health runs normally. BeginGroundSlam and EndGroundSlam bracket a slam with a nesting
 * counter. The outermost Begin resets the budgets and caches; the outermost End marks a pending
 * flush, which Tick performs once the audio window has passed. Hit prefixes set _currentHitEffect,
 * so EffectList.Create is budgeted only for that list, and admitted effects tag their ZSFX
 * children for the sound budget. Section health read around DamageArea advances a support
 * generation that gates UpdateSupport and CheckSupport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Torrinor.Core;
using UnityEngine;

namespace Torrinor.Integrations.SuperViking.Destruction
{
    /// <summary>Bounds duplicate model-local rock presentation and redundant authoritative support scans.
    /// Every hit on an intact section still reaches the original damage implementation; only presentation and same-tick support refresh are coalesced.</summary>
    internal static class RockHitPresentationOptimization
    {
        /// <summary>
        /// The effect list whose Create calls are budgeted. It is compared by reference, so other
        /// effect lists created inside the same hit pass through untouched. Hit prefixes set it and
        /// their finalizers restore it.
        /// </summary>
        [ThreadStatic] private static EffectList _currentHitEffect;
        /// <summary>
        /// Nesting count of GroundSlam brackets. Only the 0→1 and 1→0 transitions start or end a
        /// slam, and every hook treats zero as no slam in progress.
        /// </summary>
        [ThreadStatic] private static int _groundSlamDepth;
        /// <summary>
        /// The MineRock5 and area index of the RPC_Damage call in progress, read by
        /// MaybeCheckSupport. They are saved and restored around each call, so a nested RPC leaves
        /// the outer pair intact.
        /// </summary>
        [ThreadStatic] private static MineRock5 _supportRpcInstance;
        [ThreadStatic] private static int _supportRpcArea;
        /// <summary>
        /// Two separate budget objects reset with the same limits, so effects and sounds are
        /// counted independently of each other.
        /// </summary>
        private static readonly RockHitAudioBudget AudioBudget = new RockHitAudioBudget();
        private static readonly RockHitAudioBudget EffectBudget = new RockHitAudioBudget();
        /// <summary>
        /// Instance IDs of ZSFX components spawned by admitted hit effects; only these are budgeted
        /// in RequestSoundPrefix. The set is capped at MaximumTaggedSounds, and sounds beyond the
        /// cap are never tagged and play unbudgeted.
        /// </summary>
        private static readonly HashSet<int> TaggedSounds = new HashSet<int>();
        /// <summary>
        /// Budget-suppressed effects grouped by effect list, variant and spatial cell. Each group
        /// is replayed once at flush, with at most 64 groups.
        /// </summary>
        private static readonly Dictionary<CompositeKey, CompositeEffect> CompositeEffects = new Dictionary<CompositeKey, CompositeEffect>();
        /// <summary>
        /// Maps each MineRock5 instance ID to the support generation in which its UpdateSupport
        /// last ran.
        /// </summary>
        private static readonly Dictionary<int, int> SupportCacheGeneration = new Dictionary<int, int>();
        /// <summary>
        /// Health seen after each DamageArea, keyed by instance ID in the high 32 bits and area
        /// index in the low bits.
        /// </summary>
        private static readonly Dictionary<long, float> SupportObservedHealth = new Dictionary<long, float>();
        /// <summary>
        /// Reflection handles resolved in Install. A null handle aborts installation, so the hooks
        /// may rely on them once _installed is set.
        /// </summary>
        private static FieldInfo _rockNetworkViewField;
        private static FieldInfo _rockHitAreasField;
        private static FieldInfo _hitAreaHealthField;
        private static MethodInfo _loadRockHealth;
        private static MethodInfo _getRockAreaIndex;
        private static MethodInfo _checkSupport;
        private static ManualLogSource _log;
        private static bool _installed;
        /// <summary>
        /// True while FlushPending replays composites, so replayed Create calls that are refused
        /// are not queued again.
        /// </summary>
        private static bool _flushingComposites;
        /// <summary>Support generation of the current GroundSlam. A changed generation invalidates all cached UpdateSupport results;
        /// an unchanged generation keeps the prior result without retaining colliders, scripts, or pieces.</summary>
        private static int _supportGeneration;

        /// <summary>Set when the outermost GroundSlam ends; sounds tagged during the hit window stay budgeted until the audio window closes.</summary>
        private static bool _pendingFlush;
        /// <summary>
        /// Unscaled time until which tagged sounds are still budgeted after the slam has ended.
        /// </summary>
        private static float _audioWindowUntil;
        /// <summary>
        /// Operation id handed over by EndGroundSlam and ended in FlushPending.
        /// </summary>
        private static int _coordinatorOperationId;
        private static long _destroyedSectionHitsSkipped;
        private const int MaximumTaggedSounds = 2048;
        /// <summary>
        /// Length of the window in unscaled seconds. Begin opens it, and End extends it so it
        /// closes no earlier than this long after the outermost slam ends.
        /// </summary>
        private const float AudioWindowSeconds = .75f;
        /// <summary>
        /// Passed from EffectCreatePrefix to its postfix. TrackSounds is set only for an admitted,
        /// budgeted effect.
        /// </summary>
        private struct EffectCreateState
        {
            internal bool TrackSounds;
        }

        /// <summary>
        /// Carried from a hit prefix to its postfix and finalizer: the hit effect to restore, plus
        /// the health snapshot of the hit section.
        /// </summary>
        private struct DamageAreaState
        {
            internal EffectList PreviousEffect;
            internal SupportDamageState Support;
        }

        /// <summary>
        /// Valid is set only when the prefix read the section's health during a slam; otherwise the
        /// postfix ignores the hit.
        /// </summary>
        private struct SupportDamageState
        {
            internal bool Valid;
            internal float HealthBefore;
            internal long Key;
        }

        /// <summary>
        /// Groups suppressed effects by effect-list identity, variant and integer cell coordinates.
        /// </summary>
        private struct CompositeKey : IEquatable<CompositeKey>
        {
            internal int EffectId;
            internal int Variant;
            internal int X;
            internal int Y;
            internal int Z;
            public bool Equals(CompositeKey other)
            { return EffectId == other.EffectId && Variant == other.Variant && X == other.X && Y == other.Y && Z == other.Z; }
            public override bool Equals(object value)
            { return value is CompositeKey && Equals((CompositeKey)value); }
            /// <summary>
            /// Folds the five fields with multiplier 397; unchecked allows wraparound, so large
            /// cell indices cannot throw.
            /// </summary>
            public override int GetHashCode()
            { unchecked { return ((((EffectId * 397) ^ Variant) * 397 ^ X) * 397 ^ Y) * 397 ^ Z; } }
        }

        /// <summary>
        /// One queued group. The first contributor's position and variant are kept, and
        /// Contributions counts how many suppressed effects fell into the group.
        /// </summary>
        private sealed class CompositeEffect
        {
            internal EffectList Effects;
            internal Vector3 Position;
            internal int Variant;
            internal int Contributions;
        }

        /// <summary>
        /// Patches nothing when the budget is disabled or when any game method or field cannot be
        /// resolved by name. Only after every patch is applied does it set _installed; until then
        /// BeginGroundSlam and EndGroundSlam do nothing.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            if (!Plugin.Settings.RockHitAudioBudgetEnabled.Value)
            {
                log.LogInfo("GroundSlam rock-hit audio budget is disabled by config.");
                return;
            }
            MethodInfo requestSound=AccessTools.Method(typeof(AudioMan),"RequestPlaySound");
            MethodInfo createEffects=AccessTools.Method(typeof(EffectList),"Create");
            MethodInfo mineRock5Damage=AccessTools.Method(typeof(MineRock5),"Damage");
            MethodInfo mineRock5DamageArea=AccessTools.Method(typeof(MineRock5),"DamageArea");
            MethodInfo rockRpcDamage=AccessTools.Method(typeof(MineRock5),"RPC_Damage");
            MethodInfo updateSupport=AccessTools.Method(typeof(MineRock5),"UpdateSupport");
            MethodInfo destructibleEffects=AccessTools.Method(typeof(Destructible),"CreateDestructionEffects");
            MethodInfo treeDamage=AccessTools.Method(typeof(TreeBase),"Damage");
            MethodInfo mineRockHit=AccessTools.Method(typeof(MineRock),"RPC_Hit");
            // HitArea is a nested game type, so its health field is looked up through that type.
            // If the type is missing, _hitAreaHealthField stays null and installation aborts.
            Type hitAreaType=typeof(MineRock5).GetNestedType("HitArea",BindingFlags.NonPublic|BindingFlags.Public);
            _rockNetworkViewField=AccessTools.Field(typeof(MineRock5),"m_nview");
            _rockHitAreasField=AccessTools.Field(typeof(MineRock5),"m_hitAreas");
            _hitAreaHealthField=hitAreaType==null?null:AccessTools.Field(hitAreaType,"m_health");
            _loadRockHealth=AccessTools.Method(typeof(MineRock5),"LoadHealth");
            _getRockAreaIndex=AccessTools.Method(typeof(MineRock5),"GetAreaIndex");
            _checkSupport=AccessTools.Method(typeof(MineRock5),"CheckSupport");
            if (requestSound==null || createEffects==null || mineRock5Damage==null || mineRock5DamageArea==null || rockRpcDamage==null
                || updateSupport==null || destructibleEffects==null || treeDamage==null || mineRockHit==null || _rockNetworkViewField==null
                || _rockHitAreasField==null || _hitAreaHealthField==null || _loadRockHealth==null || _getRockAreaIndex==null || _checkSupport==null)
            {
                log.LogError("Rock-hit audio boundary changed; optimization was not installed.");
                return;
            }
            harmony.Patch(requestSound,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(RequestSoundPrefix)));
            harmony.Patch(createEffects,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(EffectCreatePrefix)),
                postfix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(EffectCreatePostfix)),
                finalizer:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(EffectCreateFinalizer)));
            harmony.Patch(mineRock5Damage,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(MineRock5DamagePrefix)));
            // The prefix captures the hit effect and the section health, the postfix compares the
            // health, and the finalizer restores the effect even when DamageArea throws.
            harmony.Patch(mineRock5DamageArea,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(MineRock5Prefix)),
                postfix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(SupportDamagePostfix)),
                finalizer:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(HitEffectFinalizer)));
            // The transpiler is applied by a separate Patch call; Harmony combines it with the
            // patches already placed on the same method.
            harmony.Patch(mineRock5DamageArea,prefix:null,postfix:null,
                transpiler:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(SuppressMineRockDamageLogs)));
            harmony.Patch(updateSupport,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(UpdateSupportPrefix)),
                postfix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(UpdateSupportPostfix)));
            harmony.Patch(rockRpcDamage,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(RpcDamagePrefix)),
                finalizer:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(RpcDamageFinalizer)));
            // Rewrites RPC_Damage's CheckSupport call to MaybeCheckSupport, while RpcDamagePrefix
            // records which rock and area that call belongs to.
            harmony.Patch(rockRpcDamage,transpiler:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(ReplaceSupportCall)));
            harmony.Patch(destructibleEffects,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(DestructibleEffectsPrefix)),
                finalizer:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(PresentationContextFinalizer)));
            harmony.Patch(treeDamage,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(TreeDamagePrefix)),
                finalizer:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(PresentationContextFinalizer)));
            harmony.Patch(mineRockHit,prefix:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(MineRockPrefix)),
                finalizer:new HarmonyMethod(typeof(RockHitPresentationOptimization),nameof(HitEffectFinalizer)));
            _installed=true;
            log.LogInfo("Installed GroundSlam destroyed-section rejection and bounded rock-hit presentation budgets; gameplay damage, support, terrain, drops, persistence, ownership, and random progression remain authoritative.");
        }

        /// <summary>
        /// Swaps every call to ZLog.Log(object) in DamageArea for IgnoreMineRockDamageLog. The
        /// static sink takes the same single object argument, so the evaluation stack stays
        /// balanced. If the log method cannot be resolved, the instructions pass through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> SuppressMineRockDamageLogs(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo logMethod=AccessTools.Method(typeof(ZLog),"Log",new Type[]{typeof(object)});
            MethodInfo sink=AccessTools.Method(typeof(RockHitPresentationOptimization),nameof(IgnoreMineRockDamageLog));
            foreach(CodeInstruction instruction in instructions)
            {
                if(logMethod!=null && instruction.Calls(logMethod))
                {
                    instruction.opcode=OpCodes.Call;
                    instruction.operand=sink;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Receives the log message and discards it.
        /// </summary>
        private static void IgnoreMineRockDamageLog(object message)
        {
        }

        /// <summary>
        /// Only the outermost call resets state. The counter is incremented before FlushPending
        /// runs, so a result still pending from the previous slam is emitted before the budgets and
        /// caches are cleared.
        /// </summary>
        internal static void BeginGroundSlam()
        {
            if(!_installed)
                return;
            if(_groundSlamDepth++==0)
            {
                FlushPending();
                AudioBudget.Reset(Plugin.Settings.RockHitMaximumAudioRequests.Value,Plugin.Settings.RockHitMaximumAudioRequestsPerCell.Value,Plugin.Settings.RockHitAudioCellSize.Value);
                EffectBudget.Reset(Plugin.Settings.RockHitMaximumAudioRequests.Value,Plugin.Settings.RockHitMaximumAudioRequestsPerCell.Value,Plugin.Settings.RockHitAudioCellSize.Value);
                TaggedSounds.Clear();
                CompositeEffects.Clear();
                SupportCacheGeneration.Clear();
                SupportObservedHealth.Clear();
                _supportGeneration=0;
                _destroyedSectionHitsSkipped=0;
                _pendingFlush=false;
                // Opens the audio window at slam start; for example, a Begin at unscaled time 10.0
                // keeps tagged sounds budgeted until at least 10.75.
                _audioWindowUntil=Time.unscaledTime+AudioWindowSeconds;
            }
        }

        /// <summary>True when the outermost slam ends here; its coordinator operation is then ended by FlushPending.</summary>
        internal static bool EndGroundSlam(int coordinatorOperationId)
        {
            // An unbalanced call, with the depth already zero, returns false and changes nothing.
            if(!_installed || _groundSlamDepth<=0)
                return false;
            if(--_groundSlamDepth!=0)
                return false;
            // The flush is deferred so that tagged sounds requested after the slam stay budgeted
            // until the window closes.
            _pendingFlush=true;
            _coordinatorOperationId=coordinatorOperationId;
            // Example: a slam that began at 10.0 (window 10.75) and ended at 12.0 moves the window
            // to 12.75.
            _audioWindowUntil=Mathf.Max(_audioWindowUntil,Time.unscaledTime+AudioWindowSeconds);
            // Cleared so that Create calls after the slam are no longer budgeted.
            _currentHitEffect=null;
            return true;
        }

        /// <summary>
        /// Meant to be called repeatedly. It performs the deferred flush once unscaled time reaches
        /// the end of the window.
        /// </summary>
        internal static void Tick()
        {
            if(_pendingFlush && Time.unscaledTime>=_audioWindowUntil)
                FlushPending();
        }

        /// <summary>
        /// Flushes any pending slam and forces the depth to zero, which leaves the hooks inactive
        /// even if a slam was still open.
        /// </summary>
        internal static void Shutdown()
        {
            FlushPending();
            TaggedSounds.Clear();
            _currentHitEffect=null;
            _groundSlamDepth=0;
        }

        /// <summary>
        /// Does nothing unless a slam has ended. It replays queued composites when aggregation and
        /// the coordinator are enabled, records the counters, and logs only when something was
        /// suppressed or skipped. It then ends the coordinator operation and clears the per-slam
        /// state.
        /// </summary>
        private static void FlushPending()
        {
            if(!_pendingFlush)
                return;
            if(Plugin.Settings.ExperimentalVisualAggregationEnabled.Value && DestructionRealizationCoordinator.Enabled && CompositeEffects.Count>0)
            {
                _flushingComposites=true;
                try
                {
                    foreach(CompositeEffect effect in CompositeEffects.Values)
                        if(effect!=null && effect.Effects!=null)
                            effect.Effects.Create(effect.Position,Quaternion.identity,null,1f,effect.Variant);
                    OperationDiagnostics.RecordCount("Torrinor.RockHitEffects.AggregatedGroups",CompositeEffects.Count);
                }
                finally { _flushingComposites=false; }
            }
            // The budget counters are not reset here; they keep their values until the next
            // BeginGroundSlam.
            OperationDiagnostics.RecordCount("Torrinor.RockHitAudio.Admitted",AudioBudget.Admitted);
            OperationDiagnostics.RecordCount("Torrinor.RockHitAudio.Suppressed",AudioBudget.Suppressed);
            OperationDiagnostics.RecordCount("Torrinor.RockHitEffects.Admitted",EffectBudget.Admitted);
            OperationDiagnostics.RecordCount("Torrinor.RockHitEffects.Suppressed",EffectBudget.Suppressed);
            OperationDiagnostics.RecordCount("Torrinor.DestroyedRockSectionHitsSkipped",_destroyedSectionHitsSkipped);
            if(_log!=null && (AudioBudget.Suppressed>0 || EffectBudget.Suppressed>0 || _destroyedSectionHitsSkipped>0))
                _log.LogInfo("GroundSlam presentation/redundancy budget: effects="+EffectBudget.Admitted+"/"+EffectBudget.Suppressed+" admitted/suppressed, audio="+AudioBudget.Admitted+"/"+AudioBudget.Suppressed+", destroyed-section hits skipped="+_destroyedSectionHitsSkipped+".");
            GroundSlamDiagnostics.EndCoordinator(_coordinatorOperationId);
            _coordinatorOperationId=0;
            _pendingFlush=false;
            TaggedSounds.Clear();
            CompositeEffects.Clear();
            SupportCacheGeneration.Clear();
            SupportObservedHealth.Clear();
            _currentHitEffect=null;
        }

        /// <summary>
        /// Saves the previous hit effect before overriding it, so nested hits restore correctly,
        /// then snapshots the hit section's health for SupportDamagePostfix. An out-of-range index,
        /// a null area or a reflection failure leaves Support.Valid false.
        /// </summary>
        private static void MineRock5Prefix(MineRock5 __instance,int __0,out DamageAreaState __state)
        {
            __state=new DamageAreaState{ PreviousEffect=_currentHitEffect };
            if(_groundSlamDepth>0 && __instance!=null)
                _currentHitEffect=__instance.m_hitEffect;
            if(_groundSlamDepth<=0 || __instance==null || _rockHitAreasField==null || _hitAreaHealthField==null)
                return;
            try
            {
                IList areas=_rockHitAreasField.GetValue(__instance) as IList;
                if(areas==null || __0<0 || __0>=areas.Count)
                    return;
                object area=areas[__0];
                if(area==null)
                    return;
                __state.Support.Valid=true;
                __state.Support.HealthBefore=(float)_hitAreaHealthField.GetValue(area);
                // Example: instance ID 7 and area 3 give the key 0x0000000700000003.
                __state.Support.Key=((long)__instance.GetInstanceID()<<32)^(uint)__0;
            }
            catch {}
        }

        /// <summary>
        /// Switches the budgeted effect to the destroyed effect only when coordination and
        /// aggregation are both enabled; otherwise the previous effect stays current. The previous
        /// value goes to PresentationContextFinalizer.
        /// </summary>
        private static void DestructibleEffectsPrefix(Destructible __instance, out EffectList __state)
        {
            __state=_currentHitEffect;
            if(CanAggregatePresentation() && __instance!=null)
                _currentHitEffect=__instance.m_destroyedEffect;
        }

        private static void TreeDamagePrefix(TreeBase __instance, out EffectList __state)
        {
            __state=_currentHitEffect;
            if(CanAggregatePresentation() && __instance!=null)
                _currentHitEffect=__instance.m_destroyedEffect;
        }

        /// <summary>
        /// Restores the saved effect whether or not the method threw, and returns the exception
        /// unchanged so it still propagates.
        /// </summary>
        private static Exception PresentationContextFinalizer(Exception __exception, EffectList __state)
        { _currentHitEffect=__state; return __exception; }

        /// <summary>
        /// Requires an active slam, both coordination settings and an enabled coordinator.
        /// </summary>
        private static bool CanAggregatePresentation()
        {
            return CanCoordinateDestruction() && Plugin.Settings.ExperimentalVisualAggregationEnabled.Value;
        }

        private static bool CanCoordinateDestruction()
        {
            return _groundSlamDepth>0 && Plugin.Settings.ExperimentalDestructionCoordinationEnabled.Value && DestructionRealizationCoordinator.Enabled;
        }

        /// <summary>
        /// Performs the same save-and-override for MineRock.RPC_Hit, without taking a health
        /// snapshot.
        /// </summary>
        private static void MineRockPrefix(MineRock __instance,out DamageAreaState __state)
        {
            __state=new DamageAreaState{PreviousEffect=_currentHitEffect};
            if(_groundSlamDepth>0 && __instance!=null)
                _currentHitEffect=__instance.m_hitEffect;
        }

        private static Exception HitEffectFinalizer(Exception __exception,DamageAreaState __state)
        {
            _currentHitEffect=__state.PreviousEffect;
            return __exception;
        }

        /// <summary>Records the hit area's health after the hit. Destroying a section advances the support generation;
        /// otherwise the prior support result is retained.</summary>
        private static void SupportDamagePostfix(MineRock5 __instance,int __0,DamageAreaState __state)
        {
            // Runs only for hits that MineRock5Prefix snapshotted.
            if(!_installed || _groundSlamDepth<=0 || !__state.Support.Valid || __instance==null)
                return;
            try
            {
                IList areas=_rockHitAreasField.GetValue(__instance) as IList;
                if(areas==null || __0<0 || __0>=areas.Count)
                    return;
                object area=areas[__0];
                // If the area has become null, the earlier health is reused, so no destruction is
                // inferred.
                float now=area==null?__state.Support.HealthBefore:(float)_hitAreaHealthField.GetValue(area);
                SupportObservedHealth[__state.Support.Key]=now;
                // A section destroyed by this hit invalidates all cached support results.
                if(__state.Support.HealthBefore>0f && now<=0f)
                    ++_supportGeneration;
            }
            catch {}
        }

        /// <summary>A fresh support generation runs the original authoritative UpdateSupport. Within one generation
        /// each instance contributes at most one update.</summary>
        private static bool UpdateSupportPrefix(MineRock5 __instance)
        {
            // Outside a slam every call runs. Example: rock A runs at generation 0 and the postfix
            // stores 0. A second call at generation 0 is skipped. After a section is destroyed the
            // generation becomes 1, and the next call runs again.
            if(_groundSlamDepth<=0 || __instance==null)
                return true;
            int key=__instance.GetInstanceID();
            int generation;
            if(SupportCacheGeneration.TryGetValue(key,out generation) && generation==_supportGeneration)
                return false;
            return true;
        }

        private struct RpcDamageState
        {
            internal MineRock5 PreviousInstance;
            internal int PreviousArea;
        }

        /// <summary>
        /// Records the instance and area-index argument of this RPC_Damage for MaybeCheckSupport,
        /// and keeps the previous pair so the finalizer can restore it.
        /// </summary>
        private static void RpcDamagePrefix(MineRock5 __instance, int __2, out RpcDamageState __state)
        {
            __state=new RpcDamageState{PreviousInstance=_supportRpcInstance,PreviousArea=_supportRpcArea};
            _supportRpcInstance=__instance;
            _supportRpcArea=__2;
        }

        private static Exception RpcDamageFinalizer(Exception __exception, RpcDamageState __state)
        {
            _supportRpcInstance=__state.PreviousInstance;
            _supportRpcArea=__state.PreviousArea;
            return __exception;
        }

        /// <summary>
        /// CheckSupport is an instance method. A static call taking a MineRock5 consumes the same
        /// instance reference from the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceSupportCall(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo checkSupport=AccessTools.Method(typeof(MineRock5),"CheckSupport");
            MethodInfo boundary=AccessTools.Method(typeof(RockHitPresentationOptimization),nameof(MaybeCheckSupport));
            foreach(CodeInstruction instruction in instructions)
            {
                if(checkSupport!=null && instruction.Calls(checkSupport))
                {
                    instruction.opcode=OpCodes.Call;
                    instruction.operand=boundary;
                }
                yield return instruction;
            }
        }

        /// <summary>RPC_Damage calls CheckSupport after each hit. During a coordinated GroundSlam this boundary skips it
        /// only when the hit section of this RPC still has health.</summary>
        private static void MaybeCheckSupport(MineRock5 instance)
        {
            // Outside a coordinated slam, CheckSupport always runs.
            if(_groundSlamDepth<=0 || instance==null || !CanCoordinateDestruction())
            {
                InvokeCheckSupport(instance);
                return;
            }
            try
            {
                // A call for a different instance than the RPC in progress, or an area index out
                // of range, falls back to CheckSupport.
                if(!ReferenceEquals(instance,_supportRpcInstance) || _rockHitAreasField==null || _hitAreaHealthField==null)
                {
                    InvokeCheckSupport(instance);
                    return;
                }
                IList areas=_rockHitAreasField.GetValue(instance) as IList;
                if(areas==null || _supportRpcArea<0 || _supportRpcArea>=areas.Count)
                {
                    InvokeCheckSupport(instance);
                    return;
                }
                object area=areas[_supportRpcArea];
                // CheckSupport is skipped only when the hit section still has health above zero. A
                // destroyed or missing section runs it, and so does any exception.
                if(area==null || (float)_hitAreaHealthField.GetValue(area)<=0f)
                    InvokeCheckSupport(instance);
            }
            catch { InvokeCheckSupport(instance); }
        }
        /// <summary>
        /// Invokes the private CheckSupport through reflection, with no arguments.
        /// </summary>
        private static void InvokeCheckSupport(MineRock5 instance)
        { if(instance!=null && _checkSupport!=null) _checkSupport.Invoke(instance,null); }

        /// <summary>
        /// After UpdateSupport runs during a slam, stores the current generation for this instance
        /// so UpdateSupportPrefix can skip repeats.
        /// </summary>
        private static void UpdateSupportPostfix(MineRock5 __instance)
        {
            if(_groundSlamDepth>0 && __instance!=null)
                SupportCacheGeneration[__instance.GetInstanceID()]=_supportGeneration;
        }

        /// <summary>
        /// Only Create calls on the current hit effect during a slam are budgeted, by position. A
        /// refused call still advances the random draws, may be queued for aggregation, and is
        /// reported to the coordinator. It then returns an empty array instead of running Create.
        /// </summary>
        private static bool EffectCreatePrefix(EffectList __instance, Vector3 __0, int __4, ref GameObject[] __result,
            out EffectCreateState __state)
        {
            __state=new EffectCreateState();
            if(_groundSlamDepth<=0 || _currentHitEffect==null || !ReferenceEquals(__instance,_currentHitEffect))
                return true;
            if(!EffectBudget.TryAdmit(__0.x,__0.y,__0.z))
            {
                ConsumeEffectRandom(__instance,__4);
                if(!_flushingComposites && Plugin.Settings.ExperimentalVisualAggregationEnabled.Value && DestructionRealizationCoordinator.Enabled)
                    QueueComposite(__instance,__0,__4);
                DestructionRealizationCoordinator.RecordVisual(__0.x,__0.y,__0.z,false);
                __result=Array.Empty<GameObject>();
                return false;
            }
            DestructionRealizationCoordinator.RecordVisual(__0.x,__0.y,__0.z,true);
            __state.TrackSounds=true;
            return true;
        }

        /// <summary>
        /// Cell example: with cell size 2, position (5.3, -1.2, 0) maps to (2, -1, 0). A configured
        /// size below 0.5 is raised to 0.5. Effect lists are keyed by their identity hash from
        /// RuntimeHelpers.GetHashCode.
        /// </summary>
        private static void QueueComposite(EffectList effects,Vector3 position,int variant)
        {
            // Once 64 groups exist, further suppressed effects are dropped rather than queued.
            if(CompositeEffects.Count>=64 || effects==null)
                return;
            float cell=Mathf.Max(.5f,Plugin.Settings.RockHitAudioCellSize.Value);
            CompositeKey key=new CompositeKey{EffectId=RuntimeHelpers.GetHashCode(effects),Variant=variant,
                X=Mathf.FloorToInt(position.x/cell),Y=Mathf.FloorToInt(position.y/cell),Z=Mathf.FloorToInt(position.z/cell)};
            CompositeEffect effect;
            if(!CompositeEffects.TryGetValue(key,out effect))
            {
                effect=new CompositeEffect{Effects=effects,Position=position,Variant=variant};
                CompositeEffects.Add(key,effect);
            }
            ++effect.Contributions;
        }

        /// <summary>Tags only ZSFX instances instantiated by an admitted hit effect during GroundSlam.</summary>
        private static void EffectCreatePostfix(EffectCreateState __state, GameObject[] __result)
        {
            if(!__state.TrackSounds || __result==null)
                return;
            for(int result=0; result<__result.Length && TaggedSounds.Count<MaximumTaggedSounds; ++result)
            {
                GameObject effect=__result[result];
                if(effect==null)
                    continue;
                ZSFX[] sounds=effect.GetComponentsInChildren<ZSFX>(true);
                for(int sound=0; sound<sounds.Length && TaggedSounds.Count<MaximumTaggedSounds; ++sound)
                    if(sounds[sound]!=null) TaggedSounds.Add(sounds[sound].GetInstanceID());
            }
        }

        private static Exception EffectCreateFinalizer(Exception __exception, EffectCreateState __state)
        {
            return __exception; // Never swallow or change EffectList.Create's gameplay-sensitive exception.
        }

        /// <summary>
        /// A sound is budgeted only if it was tagged and either a slam is active or a flush is
        /// pending with the window still open; every other sound plays normally. A refused sound
        /// reports false as the result and skips the original.
        /// </summary>
        private static bool RequestSoundPrefix(ZSFX __0,ref bool __result)
        {
            if((_groundSlamDepth<=0 && (!_pendingFlush || Time.unscaledTime>_audioWindowUntil)) ||
                __0==null || !TaggedSounds.Contains(__0.GetInstanceID()))
                return true;
            Vector3 position=__0.transform.position;
            if(AudioBudget.TryAdmit(position.x,position.y,position.z))
            {
                DestructionRealizationCoordinator.RecordAudio(position.x,position.y,position.z,true);
                return true;
            }
            DestructionRealizationCoordinator.RecordAudio(position.x,position.y,position.z,false);
            __result=false;
            return false;
        }

        /// <summary>
        /// Area hits with a positive radius, and clients that do not own the network view, always
        /// run the original. LoadHealth is called first so the section healths are current before
        /// they are read. Any reflection failure runs the original.
        /// </summary>
        private static bool MineRock5DamagePrefix(MineRock5 __instance,HitData hit)
        {
            // Skips only the owner's direct GroundSlam hits on a section whose health is already gone.
            if(_groundSlamDepth<=0 || __instance==null || hit==null || hit.m_hitCollider==null || hit.m_radius>0f)
                return true;
            try
            {
                ZNetView view=_rockNetworkViewField.GetValue(__instance) as ZNetView;
                if(view==null || !view.IsValid() || !view.IsOwner())
                    return true;
                _loadRockHealth.Invoke(__instance,null);
                int area=(int)_getRockAreaIndex.Invoke(__instance,new object[]{hit.m_hitCollider});
                IList areas=_rockHitAreasField.GetValue(__instance) as IList;
                if(area<0 || areas==null || area>=areas.Count)
                    return true;
                object hitArea=areas[area];
                if(hitArea==null || (float)_hitAreaHealthField.GetValue(hitArea)>0f)
                    return true;
                // Counted here and reported at flush.
                ++_destroyedSectionHitsSkipped;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Filters entries by enabled flag and variant, where a negative value on either side
        /// matches anything. Example: variant 2 matches entries with m_variant 2 or -1, and variant
        /// -1 matches every entry.
        /// </summary>
        private static void ConsumeEffectRandom(EffectList effects,int variant)
        {
            EffectList.EffectData[] data=effects==null?null:effects.m_effectPrefabs;
            if(data==null)
                return;
            for(int index=0; index<data.Length; ++index)
            {
                EffectList.EffectData effect=data[index];
                if(effect==null || !effect.m_enabled)
                    continue;
                if(variant>=0 && effect.m_variant>=0 && variant!=effect.m_variant)
                    continue;
                // Preserve the native random-rotation draw sequence when presentation is budget-suppressed.
                if(effect.m_randomRotation) { _ = UnityEngine.Random.rotation; }
            }
        }
    }
}
