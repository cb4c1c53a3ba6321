/*
 * Turns the local player's Lift/Throw calls in another mod into an ordered stream of phase
 * packets. Harmony prefixes and postfixes on the prop and creature power methods call Begin or
 * Change, and both publish through Publish. Tick then advances timed phases from Executing to
 * Recovering to Ready, resends heartbeats, and checks through reflection whether a held object has
 * vanished. Each action kind keeps its own LocalState with an action id and a per-action sequence
 * number. Packets reach the network only when the representation setting is on, while diagnostics
 * receive every change except heartbeats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Torrinor.Core.Representation;

namespace Torrinor.Integrations.SuperViking.SharedActions;

/// <summary>
/// Authoritative SuperViking Lift/Throw representation.
/// </summary>
internal static class SharedActionIntegration
{
    /// <summary>
    /// Minimum seconds between reflective checks that a held object still exists.
    /// </summary>
    private const float HoldingReconciliationInterval = 0.25f;

    /// <summary>
    /// ActionId names the current action and Sequence counts packets within it. The two times drive
    /// heartbeats and timed phase changes in Tick.
    /// </summary>
    private sealed class LocalState
    {
        internal int ActionId;
        internal int Sequence;
        internal SharedActionPhase Phase;
        internal ZDOID Target;
        internal float NextHeartbeat;
        internal float NextPhaseAt;
    }

    private static readonly Dictionary<SharedActionKind, LocalState> States = new Dictionary<SharedActionKind, LocalState>();
    private static ManualLogSource _log;
    /// <summary>
    /// Reflection handles found by BindHoldingState; null means not yet bound.
    /// </summary>
    private static FieldInfo _powersField;
    private static FieldInfo _throwHeldField;
    private static FieldInfo _throwPropsField;
    private static FieldInfo _propHeldField;
    /// <summary>
    /// The ThrowPower instance whose fields are polled; its _props field holds the object read for
    /// the prop check.
    /// </summary>
    private static object _throwPower;
    private static float _nextHoldingReconciliation;
    private static float _nextHoldingBindingAttempt;

    internal static void Install(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        // The network is set up before patching, so the first patched call can already publish.
        SharedActionNetwork.Initialize(log);
        int patched = 0;
        // Prefixes run before the patched method and postfixes after it. TryGrab gets both so that
        // a rejected grab can be reported once its result is known.
        patched += Patch(harmony, "SuperViking.Powers.PropThrow", "TryGrab", "PropPrepare", "PropTryResult");
        patched += Patch(harmony, "SuperViking.Powers.PropThrow", "Grab", null, "PropHolding");
        patched += Patch(harmony, "SuperViking.Powers.PropThrow", "Throw", "PropExecuting", null);
        patched += Patch(harmony, "SuperViking.Powers.PropThrow", "Drop", "PropInterrupted", null);
        patched += Patch(harmony, "SuperViking.Powers.PropThrow", "LetGo", "PropInterrupted", null);
        patched += Patch(harmony, "SuperViking.Powers.ThrowPower", "TryGrab", "CreaturePrepare", "CreatureTryResult");
        patched += Patch(harmony, "SuperViking.Powers.ThrowPower", "Grab", null, "CreatureHolding");
        patched += Patch(harmony, "SuperViking.Powers.ThrowPower", "Throw", "CreatureExecuting", null);
        patched += Patch(harmony, "SuperViking.Powers.ThrowPower", "Drop", "CreatureInterrupted", null);
        log.LogInfo("Shared Lift/Throw representation installed on " + patched +
                    " local action boundaries; receiver is presentation-only.");
        if (!Plugin.Settings.SharedActionRepresentationEnabled.Value)
        {
            log.LogInfo("Shared action network and remote pose writes are disabled by config; semantic diagnostics remain active.");
        }
    }

    /// <summary>
    /// Returns 1 when the method is patched and 0 when the type or method is missing, so the logged
    /// total shows how many boundaries were hooked.
    /// </summary>
    private static int Patch(Harmony harmony, string typeName, string methodName, string prefix, string postfix)
    {
        Type type = AccessTools.TypeByName(typeName);
        MethodInfo method = type == null ? null : AccessTools.Method(type, methodName);
        if (method == null)
        {
            if (_log != null)
            {
                _log.LogWarning("Shared action method not found: " + typeName + "." + methodName);
            }
            return 0;
        }
        harmony.Patch(method,
            prefix == null ? null : new HarmonyMethod(typeof(SharedActionIntegration), prefix),
            postfix == null ? null : new HarmonyMethod(typeof(SharedActionIntegration), postfix));
        return 1;
    }

    /// <summary>
    /// __0 is Harmony's name for the patched method's first argument, used here as the acting
    /// player.
    /// </summary>
    private static void PropPrepare(Player __0) { Begin(__0, SharedActionKind.PropLiftThrow, "PropThrow.TryGrab"); }
    /// <summary>
    /// A false TryGrab result ends the action that the prefix started with Interrupted.
    /// </summary>
    private static void PropTryResult(object __instance, Player __0, bool __result)
    { if (!__result) Change(__0, SharedActionKind.PropLiftThrow, SharedActionPhase.Interrupted, default(ZDOID), "PropThrow.TryGrab rejected"); }
    private static void PropHolding(object __instance, Player __0)
    { Change(__0, SharedActionKind.PropLiftThrow, SharedActionPhase.Holding, Target(__instance, "_held", "View"), "PropThrow.Grab"); }
    private static void PropExecuting(object __instance, Player __0)
    { Change(__0, SharedActionKind.PropLiftThrow, SharedActionPhase.Executing, Target(__instance, "_held", "View"), "PropThrow.Throw"); }
    private static void PropInterrupted(object __instance, Player __0)
    { Change(__0, SharedActionKind.PropLiftThrow, SharedActionPhase.Interrupted, Target(__instance, "_held", "View"), "PropThrow release/drop"); }
    private static void CreaturePrepare(Player __0) { Begin(__0, SharedActionKind.CreatureLiftThrow, "ThrowPower.TryGrab"); }
    /// <summary>
    /// This postfix does not read the result. The grab counts as rejected when no held body with a
    /// network identity is found afterward.
    /// </summary>
    private static void CreatureTryResult(object __instance, Player __0)
    { ZDOID zdo = Target(__instance, "_held", "Body");
      if (zdo.IsNone()) Change(__0, SharedActionKind.CreatureLiftThrow, SharedActionPhase.Interrupted, zdo, "ThrowPower.TryGrab rejected"); }
    private static void CreatureHolding(object __instance, Player __0)
    { Change(__0, SharedActionKind.CreatureLiftThrow, SharedActionPhase.Holding, Target(__instance, "_held", "Body"), "ThrowPower.Grab"); }
    private static void CreatureExecuting(object __instance, Player __0)
    { Change(__0, SharedActionKind.CreatureLiftThrow, SharedActionPhase.Executing, Target(__instance, "_held", "Body"), "ThrowPower.Throw"); }
    private static void CreatureInterrupted(object __instance, Player __0)
    { Change(__0, SharedActionKind.CreatureLiftThrow, SharedActionPhase.Interrupted, Target(__instance, "_held", "Body"), "ThrowPower.Drop"); }

    /// <summary>
    /// Starts a new action: the id advances and skips 0 if it wraps there, then the sequence and
    /// target reset before Preparing is published.
    /// </summary>
    private static void Begin(Player player, SharedActionKind kind, string source)
    {
        if (!Local(player)) return;
        LocalState state = Get(kind);
        state.ActionId++;
        if (state.ActionId == 0)
        {
            state.ActionId = 1;
        }
        state.Sequence = 0;
        state.Target = default(ZDOID);
        Publish(player, kind, state, SharedActionPhase.Preparing, source);
    }

    /// <summary>
    /// Allows staying in the same phase, any transition the protocol permits, and Interrupted from
    /// any phase. Any other change is dropped without publishing.
    /// </summary>
    private static void Change(Player player, SharedActionKind kind, SharedActionPhase phase, ZDOID target, string source)
    {
        if (!Local(player)) return;
        LocalState state = Get(kind);
        // A change that arrives before any Begin still gets a valid id of 1.
        if (state.ActionId == 0)
        {
            state.ActionId = 1;
            state.Sequence = 0;
        }
        // An empty target keeps the previous one, so later phases still name the held object when
        // the held field no longer yields one.
        if (!target.IsNone())
        {
            state.Target = target;
        }
        if (state.Phase != phase && !SharedActionProtocol.CanTransition(state.Phase, phase) &&
            phase != SharedActionPhase.Interrupted)
        {
            return;
        }
        Publish(player, kind, state, phase, source);
    }

    private static void Publish(Player player, SharedActionKind kind, LocalState state, SharedActionPhase phase, string source)
    {
        ZDOID actor = player.GetZDOID();
        if (actor.IsNone()) return;
        state.Phase = phase;
        // The sequence increases with every packet of an action and restarts at 1 on overflow, so
        // it stays positive.
        state.Sequence++;
        if (state.Sequence <= 0)
        {
            state.Sequence = 1;
        }
        state.NextHeartbeat = Time.unscaledTime + 0.5f;
        // Executing advances after 0.22 s, and Recovering or Interrupted after 0.35 s; 0 marks
        // phases that Tick never advances by time.
        state.NextPhaseAt = phase == SharedActionPhase.Executing
            ? Time.unscaledTime + 0.22f
            : phase == SharedActionPhase.Recovering || phase == SharedActionPhase.Interrupted ? Time.unscaledTime + 0.35f : 0f;
        SharedActionPacket packet = new SharedActionPacket
        {
            ProtocolVersion = 1,
            ActorId = actor.UserID,
            ActorObjectId = actor.ID,
            ActionKind = (int)kind + 1,
            ActionId = state.ActionId,
            Sequence = state.Sequence,
            Phase = phase,
            TargetOwnerId = state.Target.UserID,
            TargetObjectId = state.Target.ID,
            LifetimeSeconds = 1.5f
        };
        if (Plugin.Settings.SharedActionRepresentationEnabled.Value)
        {
            SharedActionNetwork.Publish(packet);
        }
        // Heartbeats repeat an unchanged phase, so they are kept out of the timeline.
        if (!string.Equals(source, "bounded heartbeat", StringComparison.Ordinal))
        {
            SharedActionDiagnostics.Record(kind, phase, state.ActionId, state.Sequence, source);
        }
    }

    internal static void Tick()
    {
        // The network tick runs even without a local player; the local state machine below runs
        // only for the local player.
        if (Plugin.Settings.SharedActionRepresentationEnabled.Value)
        {
            SharedActionNetwork.Tick();
        }
        Player player = Player.m_localPlayer;
        if (!Local(player)) return;
        ReconcileHolding(player);
        float now = Time.unscaledTime;
        foreach (KeyValuePair<SharedActionKind, LocalState> entry in States)
        {
            LocalState state = entry.Value;
            // For example, Executing published at t=10.00 becomes Recovering at the first tick at
            // or after 10.22, and Ready at the first tick at or after 10.57.
            if (state.Phase == SharedActionPhase.Executing && now >= state.NextPhaseAt)
            {
                Publish(player, entry.Key, state, SharedActionPhase.Recovering, "bounded recovery");
            }
            else if ((state.Phase == SharedActionPhase.Recovering || state.Phase == SharedActionPhase.Interrupted) &&
                     now >= state.NextPhaseAt)
            {
                Publish(player, entry.Key, state, SharedActionPhase.Ready, "ordinary animation restored");
            }
            else if (state.Phase == SharedActionPhase.Preparing || state.Phase == SharedActionPhase.Holding)
            {
                if (now >= state.NextHeartbeat)
                {
                    Publish(player, entry.Key, state, state.Phase, "bounded heartbeat");
                }
            }
        }
    }

    internal static void LateTick()
    {
        RemoteSharedActionPresentation.LateTick();
    }

    internal static void Shutdown()
    {
        // Clears per-kind state and reflection caches, so action ids restart from 1 and reflection
        // is bound again on first need.
        States.Clear();
        _throwPower = null;
        _powersField = null;
        _throwHeldField = null;
        _throwPropsField = null;
        _propHeldField = null;
        _nextHoldingReconciliation = 0f;
        _nextHoldingBindingAttempt = 0f;
        SharedActionNetwork.Shutdown();
    }

    private static LocalState Get(SharedActionKind kind)
    {
        LocalState state;
        if (!States.TryGetValue(kind, out state))
        {
            state = new LocalState();
            States.Add(kind, state);
        }
        return state;
    }

    /// <summary>
    /// Calls for any other Player object, or made while there is no local player, are ignored.
    /// </summary>
    private static bool Local(Player player)
    {
        return player != null && player == Player.m_localPlayer;
    }

    /// <summary>
    /// Runs only while some kind is Holding, and at most every 0.25 s. It reports Interrupted when
    /// the other mod's held field is null, so a hold cleared without a patched Throw or Drop still
    /// ends for receivers.
    /// </summary>
    private static void ReconcileHolding(Player player)
    {
        LocalState propState = Get(SharedActionKind.PropLiftThrow);
        LocalState creatureState = Get(SharedActionKind.CreatureLiftThrow);
        if (propState.Phase != SharedActionPhase.Holding && creatureState.Phase != SharedActionPhase.Holding)
        {
            return;
        }
        float now = Time.unscaledTime;
        if (now < _nextHoldingReconciliation)
        {
            return;
        }
        // Set before trying, so a failed bind or an exception also waits the full interval.
        _nextHoldingReconciliation = now + HoldingReconciliationInterval;
        try
        {
            if (!BindHoldingState(now))
            {
                return;
            }
            if (creatureState.Phase == SharedActionPhase.Holding && _throwHeldField.GetValue(_throwPower) == null)
            {
                Change(player, SharedActionKind.CreatureLiftThrow, SharedActionPhase.Interrupted,
                    creatureState.Target, "authoritative held creature disappeared");
            }
            object props = _throwPropsField.GetValue(_throwPower);
            // A missing props object counts as a lost prop.
            if (propState.Phase == SharedActionPhase.Holding && (props == null || _propHeldField.GetValue(props) == null))
            {
                Change(player, SharedActionKind.PropLiftThrow, SharedActionPhase.Interrupted,
                    propState.Target, "authoritative held prop disappeared");
            }
        }
        catch (Exception ex)
        {
            if (_log != null)
            {
                // Reflection failures are logged at debug level, and the check is retried at the
                // next interval.
                _log.LogDebug("Shared action holding reconciliation skipped: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Caches the first ThrowPower found in PowerManager's static Powers collection, together with
    /// its _held, _props and _props._held fields. Once bound, it returns true without searching.
    /// Failed searches are retried at most once a second.
    /// </summary>
    private static bool BindHoldingState(float now)
    {
        if (_throwPower != null && _throwHeldField != null && _throwPropsField != null && _propHeldField != null)
        {
            return true;
        }
        if (now < _nextHoldingBindingAttempt)
        {
            return false;
        }
        _nextHoldingBindingAttempt = now + 1f;
        Type powers = AccessTools.TypeByName("SuperViking.Powers.PowerManager");
        if (powers == null)
        {
            return false;
        }
        if (_powersField == null)
        {
            _powersField = AccessTools.Field(powers, "Powers");
        }
        // GetValue(null) reads the field as static.
        System.Collections.IEnumerable collection = _powersField == null ? null : _powersField.GetValue(null) as System.Collections.IEnumerable;
        if (collection == null)
        {
            return false;
        }
        foreach (object candidate in collection)
        {
            if (candidate == null || candidate.GetType().FullName != "SuperViking.Powers.ThrowPower")
            {
                continue;
            }
            Type powerType = candidate.GetType();
            FieldInfo held = AccessTools.Field(powerType, "_held");
            FieldInfo props = AccessTools.Field(powerType, "_props");
            FieldInfo propHeld = props == null ? null : AccessTools.Field(props.FieldType, "_held");
            // A ThrowPower lacking any of the fields ends this search unbound instead of trying
            // later entries.
            if (held == null || props == null || propHeld == null)
            {
                return false;
            }
            _throwPower = candidate;
            _throwHeldField = held;
            _throwPropsField = props;
            _propHeldField = propHeld;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reads instance.heldName, then that object's valueName. It returns the ZDOID of the value's
    /// ZNetView, whether the value is the view itself or a component beside one. A missing field, a
    /// null along the way or any exception gives the empty ZDOID.
    /// </summary>
    private static ZDOID Target(object instance, string heldName, string valueName)
    {
        try
        {
            object held = AccessTools.Field(instance.GetType(), heldName).GetValue(instance);
            if (held == null) return default(ZDOID);
            object value = AccessTools.Field(held.GetType(), valueName).GetValue(held);
            ZNetView view = value as ZNetView;
            if (view == null)
            {
                Component component = value as Component;
                view = component == null ? null : component.GetComponent<ZNetView>();
            }
            ZDO zdo = view == null ? null : view.GetZDO();
            return zdo == null ? default(ZDOID) : zdo.m_uid;
        }
        catch
        {
            return default(ZDOID);
        }
    }
}
