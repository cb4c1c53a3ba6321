/*
 * Holds the latest shared Lift/Throw packet for each remote actor and action kind, and bends that
 * player's arms toward the action's target. Receive stores or drops packets. Tick resolves the
 * player and expires stale entries. LateTick writes bone rotations from the player that Tick
 * resolved, so Tick must run before LateTick for a pose to draw. All state lives in the static
 * Poses map, which Shutdown empties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torrinor.Core.Representation;

namespace Torrinor.Integrations.SuperViking.SharedActions;

/// <summary>Bounded, read-only semantic pose for shared Lift/Throw actions on remote visuals.</summary>
internal static class RemoteSharedActionPresentation
{
    /// <summary>
    /// One pose per actor and action kind; a Ready packet removes its entry.
    /// </summary>
    private static readonly Dictionary<Key, Pose> Poses = new Dictionary<Key, Pose>();
    /// <summary>
    /// Scratch list so Tick can collect expired keys and delete them after enumeration, because
    /// removing from a Dictionary while enumerating it throws.
    /// </summary>
    private static readonly List<Key> Remove = new List<Key>();

    private struct Key : IEquatable<Key>
    {
        internal long Actor;
        internal int Kind;

        public bool Equals(Key other)
        {
            return Actor == other.Actor && Kind == other.Kind;
        }

        public override bool Equals(object value)
        {
            return value is Key && Equals((Key)value);
        }

        public override int GetHashCode()
        {
            // Keeps only the low 32 bits of Actor, multiplies them by 397 and XORs Kind
            // (multiplication binds first). Equality still compares the full long, so collisions
            // cost only speed.
            return (int)Actor * 397 ^ Kind;
        }
    }

    /// <summary>
    /// Arm bones are cached here by Bind and reused across frames until any one of them is
    /// destroyed.
    /// </summary>
    private sealed class Pose
    {
        internal SharedActionPacket Packet;
        internal float ReceivedAt;
        internal float PhaseStartedAt;
        internal Player Player;
        internal Transform LeftArm;
        internal Transform LeftFore;
        internal Transform LeftHand;
        internal Transform RightArm;
        internal Transform RightFore;
        internal Transform RightHand;
    }

    internal static void Receive(SharedActionPacket packet, float now)
    {
        // Kind is the wire value, which the sender writes as its enum value plus one.
        Key key = new Key { Actor = packet.ActorId, Kind = packet.ActionKind };
        // Ready means the action finished, so the pose is dropped at once rather than waiting for
        // expiry.
        if (packet.Phase == SharedActionPhase.Ready)
        {
            Poses.Remove(key);
            return;
        }

        Pose pose;
        if (!Poses.TryGetValue(key, out pose))
        {
            // A fresh pose starts with a default packet, so a first packet with a nonzero ActionId
            // also starts the phase clock below.
            pose = new Pose();
            Poses.Add(key, pose);
        }

        // Every packet restarts ReceivedAt, heartbeats included, so expiry counts silence since the
        // last packet. The age Weight sees starts with the phase: only a new action or phase
        // restarts it, not a heartbeat.
        if (pose.Packet.ActionId != packet.ActionId || pose.Packet.Phase != packet.Phase)
        {
            pose.PhaseStartedAt = now;
        }
        pose.Packet = packet;
        pose.ReceivedAt = now;
    }

    internal static void Tick()
    {
        float now = Time.unscaledTime;
        Remove.Clear();
        foreach (KeyValuePair<Key, Pose> entry in Poses)
        {
            Pose pose = entry.Value;
            // Re-resolved every tick by scanning all players, so a player object that was replaced
            // is picked up again.
            pose.Player = FindPlayer(pose.Packet.ActorId, pose.Packet.ActorObjectId);
            // Expires after more than LifetimeSeconds without any packet; the sender's 0.5 s
            // heartbeat keeps Preparing and Holding inside its 1.5 s lifetime.
            if (now - pose.ReceivedAt > pose.Packet.LifetimeSeconds || pose.Player == null || pose.Player.IsDead())
            {
                Remove.Add(entry.Key);
            }
        }
        foreach (var key in Remove)
        {
            Poses.Remove(key);
        }
    }

    internal static void LateTick()
    {
        float now = Time.unscaledTime;
        foreach (Pose pose in Poses.Values)
        {
            Player player = pose.Player;
            // Bind fails until all six arm bones exist under the visual, and until then nothing is
            // written.
            if (player != null && Bind(pose, player))
            {
                Vector3 target = Target(pose, player);
                // Age runs from the phase start, not the last packet, so heartbeats do not restart
                // ramps or fades.
                float weight = Weight(pose.Packet.Phase, now - pose.PhaseStartedAt);
                if (weight <= 0f)
                {
                    continue;
                }

                // Places each hand 0.18 units left and right of the target along the player's
                // right axis, so the two hands do not aim at one point.
                Vector3 side = player.transform.right * 0.18f;
                // Lerp from the animated hand position toward the goal, so a weight of 0.5 aims
                // halfway between them.
                Aim(pose.LeftArm, pose.LeftFore, pose.LeftHand, Vector3.Lerp(pose.LeftHand.position, target - side, weight));
                Aim(pose.RightArm, pose.RightFore, pose.RightHand, Vector3.Lerp(pose.RightHand.position, target + side, weight));
            }
        }
    }

    /// <summary>
    /// Preparing ramps to 0.7 over 0.12 s (age 0.06 gives 0.35). Holding and Executing are full.
    /// Recovering fades from 1 to 0 over 0.35 s (age 0.175 gives 0.5). Interrupted fades over 0.2
    /// s, and any other phase gives 0.
    /// </summary>
    private static float Weight(SharedActionPhase phase, float age)
    {
        switch (phase)
        {
            case SharedActionPhase.Preparing:
                return Mathf.Clamp01(age / 0.12f) * 0.7f;
            case SharedActionPhase.Holding:
                return 1f;
            case SharedActionPhase.Executing:
                return 1f;
            case SharedActionPhase.Recovering:
                return 1f - Mathf.Clamp01(age / 0.35f);
            case SharedActionPhase.Interrupted:
                return 1f - Mathf.Clamp01(age / 0.2f);
            default:
                return 0f;
        }
    }

    /// <summary>
    /// While Holding with a target, the hands reach for the held object's centre. Otherwise they
    /// reach for a point 2.25 units above the player and 1.3 units ahead, or 5 units ahead while
    /// Executing.
    /// </summary>
    private static Vector3 Target(Pose pose, Player player)
    {
        if (pose.Packet.Phase == SharedActionPhase.Holding && pose.Packet.TargetOwnerId != 0L && ZNetScene.instance != null)
        {
            // The target's ZDOID is rebuilt from the owner and object id carried in the packet; an
            // object not loaded locally falls through to the fixed point.
            GameObject target = ZNetScene.instance.FindInstance(new ZDOID(pose.Packet.TargetOwnerId, pose.Packet.TargetObjectId));
            if (target != null)
            {
                Character character = target.GetComponent<Character>();
                if (character != null)
                {
                    return character.GetCenterPoint();
                }
                // Without a Character, the union of all child renderer bounds gives a visual
                // centre; with no renderers, the object's pivot is used.
                Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    for (int index = 1; index < renderers.Length; index++)
                    {
                        if (renderers[index] != null)
                        {
                            bounds.Encapsulate(renderers[index].bounds);
                        }
                    }
                    return bounds.center;
                }
                return target.transform.position;
            }
        }
        float distance = pose.Packet.Phase == SharedActionPhase.Executing ? 5f : 1.3f;
        return player.transform.position + Vector3.up * 2.25f + player.transform.forward * distance;
    }

    /// <summary>
    /// Matches both halves of the player's ZDOID, owner and object id; returns null when that
    /// player is not loaded.
    /// </summary>
    private static Player FindPlayer(long owner, uint id)
    {
        foreach (Player candidate in Player.GetAllPlayers())
        {
            if (candidate != null)
            {
                ZDOID zdo = candidate.GetZDOID();
                if (zdo.UserID == owner && zdo.ID == id)
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    private static bool Bind(Pose pose, Player player)
    {
        // Unity reports destroyed transforms as null, so a replaced visual or a missing bone fails
        // this test and triggers a fresh bone search.
        if (pose.LeftArm != null && pose.LeftFore != null && pose.LeftHand != null &&
            pose.RightArm != null && pose.RightFore != null && pose.RightHand != null)
        {
            return true;
        }
        GameObject visual = player.GetVisual();
        Transform root = visual == null ? null : visual.transform;
        if (root == null)
        {
            return false;
        }
        pose.LeftArm = Find(root, "LeftArm");
        pose.LeftFore = Find(root, "LeftForeArm");
        pose.LeftHand = Find(root, "LeftHand");
        pose.RightArm = Find(root, "RightArm");
        pose.RightFore = Find(root, "RightForeArm");
        pose.RightHand = Find(root, "RightHand");
        return pose.LeftArm != null && pose.LeftFore != null && pose.LeftHand != null &&
               pose.RightArm != null && pose.RightFore != null && pose.RightHand != null;
    }

    /// <summary>
    /// Searches all descendants, inactive ones included, and returns the first exact,
    /// case-sensitive name match.
    /// </summary>
    private static Transform Find(Transform root, string name)
    {
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform != null && string.Equals(transform.name, name, StringComparison.Ordinal))
            {
                return transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Takes one direction from the upper arm to the target and turns both the upper arm and
    /// forearm along it, which straightens the arm. Targets within 0.01 units of the shoulder leave
    /// the arm as animated.
    /// </summary>
    private static void Aim(Transform upper, Transform fore, Transform hand, Vector3 target)
    {
        Vector3 direction = target - upper.position;
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }
        direction.Normalize();
        Turn(upper, fore.position - upper.position, direction);
        Turn(fore, hand.position - fore.position, direction);
    }

    /// <summary>
    /// Premultiplies a world-space rotation that swings the bone's current along vector onto want.
    /// Near-zero vectors are skipped because normalizing them gives no usable direction.
    /// </summary>
    private static void Turn(Transform bone, Vector3 along, Vector3 want)
    {
        if (along.sqrMagnitude < 1e-6f || want.sqrMagnitude < 1e-6f)
        {
            return;
        }
        bone.rotation = Quaternion.FromToRotation(along.normalized, want.normalized) * bone.rotation;
    }

    internal static void Shutdown()
    {
        Poses.Clear();
        Remove.Clear();
    }
}
