/*
 * Slows projectiles inside temporal domains: a Harmony prefix skips some of
 * Projectile.FixedUpdate's steps on the peer that owns the projectile. Each slowed projectile
 * keeps a StepState keyed by Unity instance id, holding a step accumulator and a time scale cached
 * from TemporalFieldNetwork.Registry and re-evaluated at the domain's simulation rate. Tick must
 * run periodically to drop states of projectiles that stopped stepping.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Torrinor.Core.Temporal;

namespace Torrinor.Integrations.SuperViking.TemporalFields
{
    /// <summary>
    /// Applies authoritative temporal time scale to the projectile physics step owned
    /// by the simulation peer.
    /// </summary>
    internal static class TemporalProjectileSimulation
    {
        /// <summary>
        /// Held by value in States, so every change must be written back with States[id] = state.
        /// </summary>
        private struct StepState
        {
            internal float Accumulator;
            internal float LastSeenAt;
            internal float CachedScale;
            internal float NextEvaluationAt;
        }

        private static readonly Dictionary<int, StepState> States = new Dictionary<int, StepState>();
        private static FieldInfo _networkViewField;
        private static FieldInfo _ownerField;
        /// <summary>
        /// Projectile owner, set only around the EvaluateEntity call so the static ResolveRelation
        /// delegate can read it.
        /// </summary>
        private static Character _evaluatedOwner;
        private static float _nextPruneAt;
        private const int MaximumTrackedProjectiles = 2048;
        private const float StaleStateSeconds = 10f;
        private static readonly TemporalRelationResolver RelationResolver = ResolveRelation;
        private static ManualLogSource _log;

        /// <summary>
        /// If any of the three reflection targets is missing, nothing is patched and projectiles
        /// run unchanged.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            MethodInfo method = AccessTools.Method(typeof(Projectile), "FixedUpdate");
            _networkViewField = AccessTools.Field(typeof(Projectile), "m_nview");
            _ownerField = AccessTools.Field(typeof(Projectile), "m_owner");
            if (method == null || _networkViewField == null || _ownerField == null)
            {
                log.LogWarning("Temporal projectile simulation could not bind Projectile internals; feature remains inert.");
                return;
            }
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(TemporalProjectileSimulation), nameof(FixedUpdatePrefix)));
        }

        /// <summary>
        /// Returning false skips the original FixedUpdate for this step. Every early exit and the
        /// exception path return true, so a failure means normal speed. Non-owners never scale, so
        /// only the owning peer slows each projectile.
        /// </summary>
        private static bool FixedUpdatePrefix(Projectile __instance)
        {
            try
            {
                ZNetView nview = (ZNetView)_networkViewField.GetValue(__instance);
                int id = __instance.GetInstanceID();
                if (nview == null || !nview.IsValid())
                {
                    States.Remove(id);
                    return true;
                }
                if (!nview.IsOwner())
                {
                    States.Remove(id);
                    return true;
                }

                float worldTime = Time.unscaledTime;
                StepState state;
                bool known = States.TryGetValue(id, out state);
                float scale;
                // The scale is reused until NextEvaluationAt; at 10 Hz resolution the registry is
                // queried at most every 0.1 s. A new projectile has a default state, so it is
                // evaluated at once.
                if (known && worldTime < state.NextEvaluationAt)
                {
                    scale = state.CachedScale;
                }
                else
                {
                    _evaluatedOwner = (Character)_ownerField.GetValue(__instance);
                    Vector3 position = __instance.transform.position;
                    TemporalEvaluation evaluation = TemporalFieldNetwork.Registry.EvaluateEntity(
                        new TemporalPoint(position.x, position.y, position.z),
                        TemporalEntityKind.Projectile,
                        true,
                        RelationResolver,
                        worldTime);
                    _evaluatedOwner = null;
                    scale = evaluation.TimeScale;
                    state.CachedScale = scale;
                    state.NextEvaluationAt = worldTime + 1f / evaluation.SimulationResolutionHz;
                }

                // Near-normal scale counts as unaffected: the state is dropped, and the
                // accumulator restarts if the projectile is slowed again.
                if (scale >= 0.999f)
                {
                    States.Remove(id);
                    return true;
                }

                // At the 2048 cap, a new projectile runs at normal speed and nothing is stored for
                // it.
                if (!known && States.Count >= MaximumTrackedProjectiles)
                {
                    // Bound dictionary growth.
                    return true;
                }

                // TemporalStepAdmission updates the accumulator from the scale and decides whether
                // this step runs; a refused step leaves the projectile unmoved for that frame.
                bool advance = TemporalStepAdmission.ShouldAdvance(scale, ref state.Accumulator);
                state.LastSeenAt = worldTime;
                States[id] = state;
                return advance;
            }
            catch (Exception exception)
            {
                _evaluatedOwner = null;
                if (_log != null) _log.LogWarning("Temporal projectile step failed open: " + exception.Message);
                return true;
            }
        }

        /// <summary>
        /// Classifies the projectile owner against a field's owner. A missing projectile owner
        /// gives Unrelated, and no loaded player with the field owner's UID gives OtherPlayer.
        /// Otherwise the result is Self for that player; FriendlyCharacter for players, tamed or
        /// player-spawned owners; Unrelated for AnimalsVeg; else BaseAI.IsEnemy picks
        /// EnemyCharacter or Unrelated.
        /// </summary>
        private static TemporalRelation ResolveRelation(long fieldOwnerId)
        {
            Character owner = _evaluatedOwner;
            if (owner == null) return TemporalRelation.Unrelated;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.GetZDOID().UserID != fieldOwnerId) continue;
                if (owner == player) return TemporalRelation.Self;
                if (owner is Player || owner.IsTamed() || owner.GetFaction() == Character.Faction.PlayerSpawned) return TemporalRelation.FriendlyCharacter;
                if (owner.GetFaction() == Character.Faction.AnimalsVeg) return TemporalRelation.Unrelated;
                return BaseAI.IsEnemy(player, owner) ? TemporalRelation.EnemyCharacter : TemporalRelation.Unrelated;
            }
            return TemporalRelation.OtherPlayer;
        }

        /// <summary>
        /// Every 2 s, drops states untouched for more than 10 s, such as projectiles destroyed
        /// between steps.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _nextPruneAt) return;
            _nextPruneAt = now + 2f;
            List<int> removed = new List<int>();
            foreach (KeyValuePair<int, StepState> pair in States)
                if (now - pair.Value.LastSeenAt > StaleStateSeconds) removed.Add(pair.Key);
            for (int i = 0; i < removed.Count; ++i) States.Remove(removed[i]);
        }

        internal static void Shutdown()
        {
            States.Clear();
            _evaluatedOwner = null;
            _nextPruneAt = 0f;
        }
    }
}
