/*
 * Slows non-player creatures owned by this peer in three ways: it scales the delta time passed
 * into Character.CustomFixedUpdate and BaseAI.UpdateAI overrides, it shrinks the direction given
 * to SetMoveDir, and it lowers animation speed. Install applies the Harmony patches but enables
 * the effect only if every binding succeeds; otherwise each hook returns scale 1. EvaluateScale
 * does the shared work, caching a per-creature scale in States and querying
 * TemporalFieldNetwork.Registry at the resolution rate that query returns. Tick applies or
 * restores animation, logs diagnostics and prunes stale entries. Shutdown undoes everything.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using Torrinor.Core.Temporal;

namespace Torrinor.Integrations.SuperViking.TemporalFields
{
    internal static class TemporalCreatureSimulation
    {
        /// <summary>
        /// Per-creature cache. NextEvaluationAt limits how often the registry is queried,
        /// LastSeenAt drives pruning, and BaselineAnimationSpeed is the speed recorded when slowing
        /// began.
        /// </summary>
        private sealed class CreatureState
        {
            internal float NextEvaluationAt;
            internal float LastSeenAt;
            internal float Scale = 1f;
            internal ZSyncAnimation Animation;
            internal bool AnimationApplied;
            internal float BaselineAnimationSpeed = 1f;
        }

        /// <summary>
        /// Keyed by Unity instance id. Once MaximumTrackedCreatures entries exist, new creatures
        /// are not tracked and run at scale 1.
        /// </summary>
        private static readonly Dictionary<int, CreatureState> States = new Dictionary<int, CreatureState>();
        /// <summary>
        /// Created once and reused for every registry query. The creature being evaluated reaches
        /// it through _evaluatedCharacter, because the delegate only receives the field owner's id.
        /// </summary>
        private static readonly TemporalRelationResolver RelationResolver = ResolveRelation;
        private static FieldInfo _aiCharacterField;
        private static FieldInfo _animationAnimatorField;
        private static Character _evaluatedCharacter;
        private static ManualLogSource _log;
        /// <summary>
        /// Nesting depth per thread. Only the outermost call of an override chain is scaled.
        /// Without this, a derived CustomFixedUpdate passing its already scaled 0.5 delta to a
        /// patched base would be scaled again to 0.25.
        /// </summary>
        [ThreadStatic] private static int _characterStepDepth;
        [ThreadStatic] private static int _aiStepDepth;
        private static float _nextPruneAt;
        private static float _nextFailureLogAt;
        private static float _nextDiagnosticsAt;
        private static int _diagnosticEvaluations;
        private static int _diagnosticInside;
        private static int _diagnosticSlowed;
        private static int _diagnosticApplied;
        private const int MaximumTrackedCreatures = 2048;
        private const float StaleStateSeconds = 10f;
        private static bool _installed;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _aiCharacterField = AccessTools.Field(typeof(BaseAI), "m_character");
            _animationAnimatorField = AccessTools.Field(typeof(ZSyncAnimation), "m_animator");
            int characterPatches = PatchOverrides(harmony, typeof(Character), "CustomFixedUpdate", "CharacterStepPrefix", "CharacterStepFinalizer");
            int aiPatches = PatchOverrides(harmony, typeof(BaseAI), "UpdateAI", "AIStepPrefix", "AIStepFinalizer");
            MethodInfo moveDir = AccessTools.Method(typeof(Character), "SetMoveDir");
            // If any binding is missing, _installed stays false. Any character or AI patches
            // already applied then stay in place but stay inert, because EvaluateScale returns 1.
            if (_aiCharacterField == null || _animationAnimatorField == null || moveDir == null ||
                characterPatches == 0 || aiPatches == 0)
            {
                log.LogWarning("Temporal creature simulation could not bind all movement/AI/animation boundaries; creature execution remains inert.");
                return;
            }

            harmony.Patch(moveDir,
                prefix: new HarmonyMethod(typeof(TemporalCreatureSimulation), nameof(SetMoveDirPrefix)));

            _installed = true;
            log.LogInfo("Temporal creature simulation installed across " + characterPatches + " character progression and " + aiPatches + " AI progression boundaries.");
        }

        /// <summary>
        /// Scans every type in the root's assembly that is assignable to root, including root
        /// itself. It patches each non-abstract method of that name, taking one float, that is
        /// declared directly on the type. Every patch pairs the prefix with a finalizer so the
        /// depth counter unwinds even when the method throws.
        /// </summary>
        private static int PatchOverrides(Harmony harmony, Type root, string methodName, string prefixName, string finalizerName)
        {
            int count = 0;
            HashSet<MethodBase> patched = new HashSet<MethodBase>();
            foreach (Type type in root.Assembly.GetTypes())
            {
                if (!root.IsAssignableFrom(type))
                    continue;
                MethodInfo method = AccessTools.DeclaredMethod(type, methodName, new Type[] { typeof(float) });
                if (method == null || method.IsAbstract || !patched.Add(method))
                    continue;
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(TemporalCreatureSimulation), prefixName),
                    finalizer: new HarmonyMethod(typeof(TemporalCreatureSimulation), finalizerName));
                count++;
            }
            return count;
        }

        private static void CharacterStepPrefix(Character __instance, ref float __0)
        {
            // The counter is increased before the test, so each entry, nested or not, is matched
            // by exactly one decrement in the finalizer.
            if (_characterStepDepth++ != 0) return;
            __0 *= EvaluateScale(__instance, true);
        }

        private static Exception CharacterStepFinalizer(Exception __exception)
        {
            if (_characterStepDepth > 0) _characterStepDepth--;
            // Returning the exception unchanged lets the original failure propagate; the finalizer
            // exists only to unwind the depth.
            return __exception;
        }

        private static void AIStepPrefix(BaseAI __instance, ref float __0)
        {
            // A null instance still counts as an entry, which keeps the counter in step with
            // AIStepFinalizer.
            if (_aiStepDepth++ != 0 || __instance == null) return;
            Character character = _aiCharacterField == null ? null : _aiCharacterField.GetValue(__instance) as Character;
            __0 *= EvaluateScale(character, true);
        }

        private static Exception AIStepFinalizer(Exception __exception)
        {
            if (_aiStepDepth > 0) _aiStepDepth--;
            return __exception;
        }

        private static void SetMoveDirPrefix(Character __instance, ref Vector3 dir)
        {
            float scale = EvaluateScale(__instance, true);
            // Direction is only changed when slowed. Example: a scale of 0.5 halves the requested
            // movement vector.
            if (scale < 0.999f)
                dir *= scale;
        }

        /// <summary>
        /// Returns 1 when not installed, or for null, player or dead characters, or for characters
        /// this peer does not own if requireOwner is set. Between evaluations it returns the cached
        /// scale. Any exception returns 1, with a warning logged at most once every 10 seconds.
        /// </summary>
        private static float EvaluateScale(Character character, bool requireOwner)
        {
            if (!_installed) return 1f;
            if (character == null || character is Player || character.IsDead()) return 1f;
            if (requireOwner && !character.IsOwner()) return 1f;
            try
            {
                int key = character.GetInstanceID();
                float now = Time.unscaledTime;
                CreatureState state;
                if (!States.TryGetValue(key, out state))
                {
                    if (States.Count >= MaximumTrackedCreatures) return 1f;
                    state = new CreatureState();
                    States.Add(key, state);
                }
                // Updated even when the cached value is returned, so only creatures not queried
                // for StaleStateSeconds are pruned.
                state.LastSeenAt = now;
                if (now < state.NextEvaluationAt) return state.Scale;
                try
                {
                    _evaluatedCharacter = character;
                    Vector3 p = character.transform.position;
                    TemporalEvaluation evaluation = TemporalFieldNetwork.Registry.EvaluateEntity(
                        new TemporalPoint(p.x, p.y, p.z), TemporalEntityKind.Creature, true,
                        RelationResolver, now);
                    state.Scale = evaluation.TimeScale;
                    if (Plugin.Settings.TemporalDiagnosticsEnabled.Value)
                    {
                        _diagnosticEvaluations++;
                        if (evaluation.ContributingFields > 0) _diagnosticInside++;
                        if (evaluation.TimeScale < 0.999f) _diagnosticSlowed++;
                    }
                    // Example: 20 Hz means the next registry query comes 0.05 s later. Unscaled
                    // time keeps this cadence independent of the game's time scale.
                    state.NextEvaluationAt = now + 1f / evaluation.SimulationResolutionHz;
                    return state.Scale;
                }
                finally
                {
                    // Cleared so ResolveRelation never sees a creature outside its own evaluation.
                    _evaluatedCharacter = null;
                }
            }
            catch (Exception exception)
            {
                _evaluatedCharacter = null;
                float now = Time.unscaledTime;
                if (_log != null && now >= _nextFailureLogAt)
                {
                    _nextFailureLogAt = now + 10f;
                    _log.LogWarning("Temporal creature evaluation failed open: " + exception.Message);
                }
                return 1f;
            }
        }

        /// <summary>
        /// Finds the field owner among the current players by user id and returns Unknown if no
        /// owner or no creature is found. The checks run in order: the owner itself, then allied
        /// (players, tamed, or the PlayerSpawned faction), then AnimalsVeg as neutral, and finally
        /// hostile or neutral according to BaseAI.IsEnemy.
        /// </summary>
        private static TemporalRelation ResolveRelation(long fieldOwnerId)
        {
            Character character = _evaluatedCharacter;
            if (character == null) return TemporalRelation.Unknown;
            Player owner = null;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetZDOID().UserID == fieldOwnerId)
                {
                    owner = player;
                    break;
                }
            }
            if (owner == null) return TemporalRelation.Unknown;
            if (ReferenceEquals(character, owner)) return TemporalRelation.FieldOwner;
            if (character is Player || character.IsTamed() || character.GetFaction() == Character.Faction.PlayerSpawned)
                return TemporalRelation.Allied;
            if (character.GetFaction() == Character.Faction.AnimalsVeg) return TemporalRelation.Neutral;
            return BaseAI.IsEnemy(owner, character) ? TemporalRelation.Hostile : TemporalRelation.Neutral;
        }

        internal static void Tick()
        {
            if (!_installed) return;
            float now = Time.unscaledTime;
            if (Plugin.Settings.TemporalDiagnosticsEnabled.Value && _log != null && now >= _nextDiagnosticsAt)
            {
                _nextDiagnosticsAt = now + 1f;
                _log.LogInfo("Temporal creature progression: evaluations=" + _diagnosticEvaluations +
                    ", domainMembers=" + _diagnosticInside + ", slowed=" + _diagnosticSlowed +
                    ", animationApplied=" + _diagnosticApplied + ", activeDomains=" +
                    TemporalFieldNetwork.Registry.ActiveCount + ".");
                _diagnosticEvaluations = 0;
                _diagnosticInside = 0;
                _diagnosticSlowed = 0;
                _diagnosticApplied = 0;
            }
            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                if (character == null || character is Player) continue;
                // Another peer simulates this creature, so any local slowdown is undone. Its entry
                // is not refreshed here, so pruning removes it later.
                if (!character.IsOwner())
                {
                    CreatureState remoteState;
                    if (States.TryGetValue(character.GetInstanceID(), out remoteState))
                        RestoreAnimation(remoteState);
                    continue;
                }
                // Ownership was just checked, so requireOwner is false.
                ApplyAnimation(character, EvaluateScale(character, false));
            }
            if (now < _nextPruneAt) return;
            _nextPruneAt = now + 2f;
            // Keys are gathered first because the dictionary cannot be changed while it is
            // enumerated. Animation is restored before each entry is dropped.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, CreatureState> entry in States)
                if (now - entry.Value.LastSeenAt > StaleStateSeconds) stale.Add(entry.Key);
            for (int i = 0; i < stale.Count; i++)
            {
                RestoreAnimation(States[stale[i]]);
                States.Remove(stale[i]);
            }
        }

        /// <summary>
        /// The baseline is recorded only when slowing starts, so each frame scales from the
        /// original speed instead of compounding. Example: with baseline 1.2 and scale 0.5, the
        /// speed is set to 0.6 every frame. Untracked creatures are left alone.
        /// </summary>
        private static void ApplyAnimation(Character character, float scale)
        {
            CreatureState state;
            if (!States.TryGetValue(character.GetInstanceID(), out state)) return;
            if (state.Animation == null) state.Animation = character.GetComponent<ZSyncAnimation>();
            if (state.Animation == null) return;
            Animator animator = _animationAnimatorField == null ? null : _animationAnimatorField.GetValue(state.Animation) as Animator;
            if (animator == null) return;
            if (scale < 0.999f)
            {
                if (!state.AnimationApplied)
                    state.BaselineAnimationSpeed = animator.speed;
                state.Animation.SetSpeed(state.BaselineAnimationSpeed * scale);
                state.AnimationApplied = true;
                if (Plugin.Settings.TemporalDiagnosticsEnabled.Value)
                    _diagnosticApplied++;
            }
            else
            {
                RestoreAnimation(state);
            }
        }

        /// <summary>
        /// If the animation component is gone, only the flag is cleared.
        /// </summary>
        private static void RestoreAnimation(CreatureState state)
        {
            if (state == null || !state.AnimationApplied) return;
            if (state.Animation != null)
                state.Animation.SetSpeed(state.BaselineAnimationSpeed);
            state.AnimationApplied = false;
        }

        internal static void Shutdown()
        {
            foreach (CreatureState state in States.Values) RestoreAnimation(state);
            States.Clear();
            _evaluatedCharacter = null;
            _nextPruneAt = 0f;
            _nextFailureLogAt = 0f;
            _nextDiagnosticsAt = 0f;
            _diagnosticEvaluations = 0;
            _diagnosticInside = 0;
            _diagnosticSlowed = 0;
            _diagnosticApplied = 0;
            // ThreadStatic fields are reset only for the calling thread. After this, _installed is
            // false, so the patches stay inert until Install runs again.
            _characterStepDepth = 0;
            _aiStepDepth = 0;
            _installed = false;
        }
    }
}
