/*
 * Draws the Laser Vision beams of other players from received RPC messages. Receive updates one
 * Beam record per player with the latest cast, sequence and endpoint, and drops invalid or
 * out-of-order messages. Tick asks LaserLifecycle whether each record should be removed or cleaned
 * up. Otherwise it builds the line objects when a head transform and a material can be found,
 * eases the drawn endpoint toward the target and places two lines per eye. A stopped record keeps
 * its ordering state but has no visuals. Shutdown destroys everything, including the shared
 * material.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Torrinor.Integrations.SuperViking.LaserVision
{
    internal static class RemoteLaserPresentation
    {
        /// <summary>
        /// One record per remote player, keyed by the player's ZDOID; records stay after a stop so
        /// later messages can still be checked for order.
        /// </summary>
        private static readonly Dictionary<ZDOID, Beam> Beams = new Dictionary<ZDOID, Beam>();
        /// <summary>
        /// Reused buffer of keys to delete after the Tick loop, because the dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        private static readonly List<ZDOID> Remove = new List<ZDOID>();
        /// <summary>
        /// Eye offsets in the head's local space; Draw divides them by the head's scale before
        /// transforming them.
        /// </summary>
        private static readonly Vector3 EyeRight = new Vector3(-0.0929f, 0.1675f, 0.0361f);
        private static readonly Vector3 EyeLeft = new Vector3(-0.0929f, 0.1675f, -0.0279f);
        private static readonly Color Red = new Color(1f, 0.06f, 0.03f, 1f);
        private static readonly Color RedSoft = new Color(1f, 0.1f, 0.05f, 0.35f);
        private static Material _material;
        /// <summary>
        /// Looked up by reflection; a null result leaves Build to search child transforms by name.
        /// </summary>
        private static readonly FieldInfo HeadField = AccessTools.Field(typeof(Character), "m_head");

        private sealed class Beam
        {
            internal long Sender;
            internal ZDOID Player;
            internal int CastId;
            internal int Sequence;
            internal bool Active;
            internal Vector3 Target;
            internal Vector3 Current;
            internal float LastUpdate;
            internal Transform Head;
            internal GameObject Root;
            internal readonly LineRenderer[] Core = new LineRenderer[2];
            internal readonly LineRenderer[] Glow = new LineRenderer[2];
        }

        internal static void Receive(long sender, ZDOID player, int castId, int sequence, bool firing, Vector3 endpoint)
        {
            if (!Finite(endpoint))
            {
                LaserVisionMetrics.DropInvalid();
                return;
            }
            Beam beam;
            if (!Beams.TryGetValue(player, out beam))
            {
                // A stop for a player with no record is ignored, so no record is created just to
                // be stopped.
                if (!firing) return;
                // Current starts at the endpoint, so a new beam does not sweep in from the origin.
                beam = new Beam { Sender = sender, Player = player, CastId = castId, Sequence = sequence, Active = true, Target = endpoint, Current = endpoint };
                Beams.Add(player, beam);
            }
            else
            {
                // A rejected message changes nothing in the record besides counting a stale drop.
                if (!LaserSequence.ShouldAccept(true, beam.CastId, beam.Sequence, castId, sequence))
                {
                    LaserVisionMetrics.DropStale();
                    return;
                }
                // A new cast snaps the drawn endpoint to the new target instead of easing over
                // from the previous cast's position.
                if (beam.CastId != castId)
                {
                    beam.CastId = castId;
                    beam.Current = endpoint;
                }
                beam.Sender = sender;
                beam.Sequence = sequence;
                beam.Target = endpoint;
            }
            // The update time is refreshed on stops too, so a stopped record's age for cleanup
            // counts from the stop.
            beam.LastUpdate = Time.unscaledTime;
            if (!firing)
            {
                beam.Active = false;
                // Only the visuals are destroyed here; the record stays as ordering state.
                Destroy(beam, "stop");
                LaserVisionMetrics.Write("stop-received");
            }
            else
            {
                beam.Active = true;
            }
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Timeout setting is held to 0.25–5 seconds.
            float timeout = Mathf.Clamp(Plugin.Settings.LaserRemoteTimeoutSeconds.Value, 0.25f, 5f);
            Remove.Clear();
            foreach (var pair in Beams)
            {
                Beam beam = pair.Value;
                // The player is looked up only for active beams; a stopped record is evaluated as
                // having no player.
                Player player = beam.Active ? FindPlayer(beam.Player) : null;
                LaserCleanupAction action = LaserLifecycle.Evaluate(
                    beam.Active,
                    now - beam.LastUpdate,
                    timeout,
                    player != null,
                    player != null && player.IsDead());
                if (action == LaserCleanupAction.RemoveTombstone)
                {
                    Remove.Add(pair.Key);
                    continue;
                }
                if (action != LaserCleanupAction.None)
                {
                    // Any cleanup action other than PlayerDead or Timeout is recorded as
                    // "player-missing".
                    Destroy(beam, action == LaserCleanupAction.PlayerDead ? "player-dead" : action == LaserCleanupAction.Timeout ? "timeout" : "player-missing");
                    Remove.Add(pair.Key);
                    continue;
                }
                // A stopped beam only keeps its ordering state and is not drawn. Build is retried
                // every tick until a head and a material are found. The beam is not drawn until then.
                if (!beam.Active || beam.Root == null && !Build(beam, player)) continue;
                float interpolation = Mathf.Clamp(Plugin.Settings.LaserInterpolationMilliseconds.Value, 0f, 500f);
                // Frame-rate independent exponential easing: with 100 ms and a 16 ms frame, alpha
                // = 1 − e^−0.16 ≈ 0.15 of the remaining distance; 0.01 ms or less snaps straight
                // to the target.
                float alpha = interpolation <= 0.01f ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime / (interpolation / 1000f));
                beam.Current = Vector3.Lerp(beam.Current, beam.Target, alpha);
                Draw(beam);
            }
            // Deletion happens only after enumeration ends.
            foreach (ZDOID id in Remove) Beams.Remove(id);
        }

        private static Player FindPlayer(ZDOID id)
        {
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetZDOID() == id) return player;
            return null;
        }

        private static bool Build(Beam beam, Player player)
        {
            // The head comes from the m_head field when it holds a Transform; otherwise the first
            // child transform named "Head", ignoring case, is used.
            beam.Head = HeadField == null ? null : HeadField.GetValue(player) as Transform;
            Transform[] transforms = player.GetComponentsInChildren<Transform>(true);
            foreach (Transform transform in transforms)
            {
                if (beam.Head == null && transform != null && string.Equals(transform.name, "Head", StringComparison.OrdinalIgnoreCase))
                {
                    beam.Head = transform;
                    break;
                }
            }
            if (beam.Head == null) return false;
            Material material = GetMaterial();
            if (material == null) return false;
            // The root is not parented to the player; Draw repositions the lines in world space
            // every tick.
            beam.Root = new GameObject("TorrinorRemoteLaser_" + beam.Player);
            for (int i = 0; i < 2; i++)
            {
                beam.Glow[i] = MakeLine(beam.Root.transform, "glow" + i, material, RedSoft);
                beam.Core[i] = MakeLine(beam.Root.transform, "core" + i, material, Red);
            }
            LaserVisionMetrics.BeamBuilt();
            LaserVisionMetrics.Write("beam-built");
            return true;
        }

        private static Material GetMaterial()
        {
            // The material is created once and shared by all beams until Shutdown destroys it.
            if (_material != null) return _material;
            // Prefers a copy of SuperViking's trail material, reached by reflection, then falls
            // back to two built-in particle shaders, and returns null if neither exists.
            Type speedTrail = AccessTools.TypeByName("SuperViking.Util.SpeedTrail");
            MethodInfo method = speedTrail == null ? null : AccessTools.Method(speedTrail, "FindTrailMaterial");
            Material source = method == null ? null : method.Invoke(null, null) as Material;
            if (source != null)
            {
                _material = new Material(source)
                {
                    name = "TorrinorRemoteLaserMaterial",
                    hideFlags = HideFlags.HideAndDontSave
                };
                return _material;
            }
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null) return null;
            _material = new Material(shader)
            {
                name = "TorrinorRemoteLaserMaterial",
                hideFlags = HideFlags.HideAndDontSave
            };
            return _material;
        }

        private static LineRenderer MakeLine(Transform parent, string name, Material material, Color color)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            // World-space points let the lines run from the head to a world endpoint without
            // following the root's transform.
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sharedMaterial = material;
            line.startColor = color;
            line.endColor = color;
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            return line;
        }

        private static void Draw(Beam beam)
        {
            // TransformPoint scales local offsets by the head's scale, so dividing first keeps the
            // eye offsets at their given size: with head scale 0.01, the offset is multiplied by
            // 100 and then scaled back. Only the x scale is used.
            float scale = Mathf.Max(0.0001f, Mathf.Abs(beam.Head.lossyScale.x));
            Vector3[] eyes = { EyeRight, EyeLeft };
            // The width is clamped to 0.005–0.25. With 0.02 the core tapers from 0.02 to 0.028 and
            // the glow from 0.06 to 0.08.
            float width = Mathf.Clamp(Plugin.Settings.LaserRemoteWidth.Value, 0.005f, 0.25f);
            for (int i = 0; i < 2; i++)
            {
                Vector3 start = beam.Head.TransformPoint(eyes[i] / scale);
                beam.Core[i].SetPosition(0, start);
                beam.Core[i].SetPosition(1, beam.Current);
                beam.Core[i].startWidth = width;
                beam.Core[i].endWidth = width * 1.4f;
                beam.Glow[i].SetPosition(0, start);
                beam.Glow[i].SetPosition(1, beam.Current);
                beam.Glow[i].startWidth = width * 3f;
                beam.Glow[i].endWidth = width * 4f;
            }
        }

        private static void Destroy(Beam beam, string reason)
        {
            // A destruction is counted only when visuals existed, so destroying an already stopped
            // record again adds no metric.
            if (beam.Root != null) { UnityEngine.Object.Destroy(beam.Root); LaserVisionMetrics.BeamDestroyed(reason); }
            beam.Root = null;
            // Clearing Head makes Build look up the head again if the beam is rebuilt.
            beam.Head = null;
        }

        internal static void Shutdown()
        {
            // Shutdown destroys every record's visuals, stopped records included, and then forgets
            // all ordering state.
            foreach (Beam beam in Beams.Values) Destroy(beam, "shutdown");
            Beams.Clear();
            Remove.Clear();
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null;
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
                   !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }
    }
}
