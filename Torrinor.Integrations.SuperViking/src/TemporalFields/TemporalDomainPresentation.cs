/*
 * Turns received temporal-field packets into line-drawn holograms, one per owner and field pair,
 * each with a priority label. Receive only stores or drops packet state, and a rise in policy
 * revision wipes every domain first. Tick does all Unity work: it expires stale or disabled
 * entries, hides those beyond the view distance, rebuilds geometry when shape or dimensions
 * change, then moves and restyles the rest. One lazily created material is shared by every line
 * until Shutdown destroys it and resets the revision.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Torrinor.Core.Temporal;

namespace Torrinor.Integrations.SuperViking.TemporalFields
{
    internal static class TemporalDomainPresentation
    {
        /// <summary>
        /// Dictionary key for one owner's field. The hash is (Owner hash * 397) ^ Field, since *
        /// binds tighter than ^; for Owner 1 and Field 2 that is 397 ^ 2 = 399.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            internal long Owner;
            internal int Field;
            public bool Equals(Key other) => Owner == other.Owner && Field == other.Field;
            public override bool Equals(object value) => value is Key other && Equals(other);
            public override int GetHashCode() => Owner.GetHashCode() * 397 ^ Field;
        }

        /// <summary>
        /// BuiltShape and BuiltDimensions record what the current Root was built from, so Tick can
        /// tell when a newer packet needs a rebuild.
        /// </summary>
        private sealed class Domain
        {
            internal TemporalFieldPacket Packet;
            internal float ReceivedAt;
            internal GameObject Root;
            internal TextMesh Label;
            internal readonly List<LineRenderer> Lines = new List<LineRenderer>();
            internal TemporalDomainShape BuiltShape;
            internal TemporalPoint BuiltDimensions;
        }
        private static readonly Dictionary<Key, Domain> Domains = new Dictionary<Key, Domain>();
        /// <summary>
        /// Keys to delete after Tick's loop, because Domains cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Key> Remove = new List<Key>();
        private static Material _material;
        /// <summary>
        /// Highest policy revision seen so far; starts at 0, and Shutdown resets it to 0.
        /// </summary>
        private static int _policyRevision;

        internal static void Receive(TemporalFieldPacket packet, float now)
        {
            // Only a strictly higher revision clears; packets with an equal or lower revision are
            // applied as usual.
            if (packet.PolicyRevision > _policyRevision) { Clear(); _policyRevision = packet.PolicyRevision; }
            Key key = new Key { Owner = packet.OwnerId, Field = packet.FieldId };
            // An inactive packet tears down the visuals and drops the entry; for an unknown key
            // both steps do nothing.
            if (!packet.Active)
            {
                if (Domains.TryGetValue(key, out Domain stopped)) Destroy(stopped);
                Domains.Remove(key);
                return;
            }
            // A new domain has no Root yet; Tick builds it on the first pass where it is in range.
            if (!Domains.TryGetValue(key, out Domain domain))
            {
                domain = new Domain();
                Domains.Add(key, domain);
            }
            domain.Packet = packet;
            // Tick measures age against Time.unscaledTime, so expiry is only correct when now
            // comes from that same clock.
            domain.ReceivedAt = now;
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            Remove.Clear();
            foreach (KeyValuePair<Key, Domain> pair in Domains)
            {
                Domain domain = pair.Value;
                // Received at 10.0 with a lifetime of 2 means removal on the first tick after
                // 12.0. Turning the setting off tears down every domain.
                if (now - domain.ReceivedAt > domain.Packet.LifetimeSeconds || !Plugin.Settings.TemporalVisualizationEnabled.Value)
                {
                    Destroy(domain); Remove.Add(pair.Key); continue;
                }
                // Out of range only hides Root; the entry and its built objects stay, so coming
                // back into range needs no rebuild.
                if (!WithinDistance(domain.Packet))
                {
                    if (domain.Root != null) domain.Root.SetActive(false);
                    continue;
                }
                if (domain.Root == null || domain.BuiltShape != domain.Packet.Shape || !Same(domain.BuiltDimensions, domain.Packet.Dimensions)) Build(domain);
                // Build leaves Root null when no material exists, so this domain is skipped and
                // retried on the next tick.
                if (domain.Root == null) continue;
                domain.Root.SetActive(true);
                // Lines use local space, so moving Root carries the whole hologram.
                domain.Root.transform.position = new Vector3(domain.Packet.Center.X, domain.Packet.Center.Y, domain.Packet.Center.Z);
                Style(domain, now);
            }
            foreach (Key key in Remove) Domains.Remove(key);
        }

        /// <summary>
        /// With no main camera every domain counts as in range. Squared distances are compared: a
        /// limit of 50 accepts up to 2500.
        /// </summary>
        private static bool WithinDistance(TemporalFieldPacket packet)
        {
            Camera camera = Camera.main;
            if (camera == null) return true;
            Vector3 center = new Vector3(packet.Center.X, packet.Center.Y, packet.Center.Z);
            float limit = Plugin.Settings.TemporalVisualizationDistance.Value;
            return (camera.transform.position - center).sqrMagnitude <= limit * limit;
        }

        /// <summary>
        /// Tears down any previous objects, then records the shape and dimensions it builds from.
        /// Every shape other than Box is drawn as a sphere.
        /// </summary>
        private static void Build(Domain domain)
        {
            Destroy(domain);
            Material material = Material();
            if (material == null) return;
            domain.Root = new GameObject("TorrinorTemporalDomain_" + domain.Packet.OwnerId + "_" + domain.Packet.FieldId);
            domain.BuiltShape = domain.Packet.Shape;
            domain.BuiltDimensions = domain.Packet.Dimensions;
            if (domain.Packet.Shape == TemporalDomainShape.Box) BuildBox(domain, material); else BuildSphere(domain, material);
            GameObject identity = new GameObject("authority");
            identity.transform.SetParent(domain.Root.transform, false);
            // The label sits half the Y dimension plus 0.75 above the center; Y = 4 gives 2.75.
            identity.transform.localPosition = Vector3.up * (domain.Packet.Dimensions.Y * 0.5f + 0.75f);
            domain.Label = identity.AddComponent<TextMesh>();
            domain.Label.anchor = TextAnchor.LowerCenter;
            domain.Label.alignment = TextAlignment.Center;
            domain.Label.characterSize = 0.16f;
            domain.Label.fontSize = 32;
            domain.Label.text = domain.Packet.PrecedenceRank == 0 ? "HOST · PRIORITY 0" : "PRIORITY " + domain.Packet.PrecedenceRank;
        }

        private static void BuildBox(Domain domain, Material material)
        {
            // Draws one two-point segment for each of the box's 12 edges, with ends from
            // BoxEdgeCorner's false and true corners.
            for (int i = 0; i < 12; i++)
            {
                LineRenderer line = Line(domain.Root.transform, material, 2, false);
                var a = TemporalDomainGeometry.BoxCorner(domain.Packet.Dimensions, TemporalDomainGeometry.BoxEdgeCorner(i, false));
                var b = TemporalDomainGeometry.BoxCorner(domain.Packet.Dimensions, TemporalDomainGeometry.BoxEdgeCorner(i, true));
                line.SetPosition(0, new Vector3(a.X, a.Y, a.Z)); line.SetPosition(1, new Vector3(b.X, b.Y, b.Z));
                domain.Lines.Add(line);
            }
        }

        private static void BuildSphere(Domain domain, Material material)
        {
            // Draws three circles of radius Dimensions.X, one for each plane value 0 to 2. Points
            // 0 to 64 make 65 positions, and theta at 64 is 2π, which lands back on the first
            // point.
            for (int plane = 0; plane < 3; plane++)
            {
                LineRenderer circle = Line(domain.Root.transform, material, 65, true);
                for (int i = 0; i <= 64; i++)
                {
                    float theta = i * Mathf.PI * 2f / 64f;
                    var p = TemporalDomainGeometry.SpherePoint(domain.Packet.Dimensions.X, (TemporalCirclePlane)plane, theta);
                    circle.SetPosition(i, new Vector3(p.X, p.Y, p.Z));
                }
                domain.Lines.Add(circle);
            }
        }

        /// <summary>
        /// Each line gets its own child object under parent, with shadows and light probes off.
        /// </summary>
        private static LineRenderer Line(Transform parent, Material material, int count, bool loop)
        {
            GameObject holder = new GameObject("hologram");
            holder.transform.SetParent(parent, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.positionCount = count; line.loop = loop;
            line.sharedMaterial = material;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.numCapVertices = 2;
            return line;
        }

        private static void Style(Domain domain, float now)
        {
            // Three tiers: rank 0, rank below 1000 (which includes negative ranks), and everything
            // else. Width follows the same tiers.
            Color color = domain.Packet.PrecedenceRank == 0
                ? new Color(0.12f, 0.48f, 1.00f, 1f)
                : domain.Packet.PrecedenceRank < 1000 ? new Color(0.75f, 0.22f, 1.00f, 1f)
                : new Color(0.10f, 0.90f, 0.82f, 1f);
            // Alpha pulses between 0.35 and 0.75. OwnerId % 17 shifts each owner's phase; at now =
            // 0 with OwnerId 17 the sine is 0, giving 0.55.
            float alpha = 0.55f + 0.20f * Mathf.Sin(now * 2.5f + domain.Packet.OwnerId % 17);
            Color tint = new Color(color.r, color.g, color.b, alpha);
            float width = domain.Packet.PrecedenceRank == 0 ? 0.070f : domain.Packet.PrecedenceRank < 1000 ? 0.050f : 0.035f;
            foreach (LineRenderer line in domain.Lines)
            {
                line.startColor = tint; line.endColor = tint; line.startWidth = width; line.endWidth = width;
            }
            if (domain.Label != null)
            {
                // Encode authority with both hues and labels, never color alone.
                domain.Label.color = tint;
                Camera camera = Camera.main;
                // Turns the label's forward axis to point away from the camera every tick, so its
                // text keeps facing the viewer.
                if (camera != null) domain.Label.transform.rotation = Quaternion.LookRotation(domain.Label.transform.position - camera.transform.position);
            }
        }

        /// <summary>
        /// Returns the cached material when there is one. Otherwise it copies SuperViking's trail
        /// material through reflection, then tries four shaders in order. If none is found it
        /// returns null without caching, so every later call searches and warns again.
        /// </summary>
        private static Material Material()
        {
            if (_material != null) return _material;
            Type type = AccessTools.TypeByName("SuperViking.Util.SpeedTrail");
            var method = type == null ? null : AccessTools.Method(type, "FindTrailMaterial");
            Material source = method == null ? null : method.Invoke(null, null) as Material;
            // HideAndDontSave keeps the material out of scene saves and unloads, so Shutdown has
            // to destroy it explicitly.
            if (source != null) { _material = new Material(source) { name = "TorrinorTemporalHologram", hideFlags = HideFlags.HideAndDontSave }; return _material; }
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null) shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null)
            {
                Plugin.Log?.LogWarning("Temporal holograms are unavailable because no compatible line material shader was found.");
                return null;
            }
            _material = new Material(shader) { name = "TorrinorTemporalHologram", hideFlags = HideFlags.HideAndDontSave };
            return _material;
        }

        /// <summary>
        /// Exact float comparison: any change at all in a dimension triggers a rebuild.
        /// </summary>
        private static bool Same(TemporalPoint a, TemporalPoint b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }

        /// <summary>
        /// Destroying Root also removes the child lines and the label. Nulling the references lets
        /// Tick see that the domain needs building, while the Domain object stays reusable.
        /// </summary>
        private static void Destroy(Domain domain)
        {
            if (domain.Root != null) UnityEngine.Object.Destroy(domain.Root);
            domain.Root = null; domain.Label = null; domain.Lines.Clear();
        }

        internal static void Clear()
        {
            foreach (Domain domain in Domains.Values) Destroy(domain);
            Domains.Clear(); Remove.Clear();
        }

        internal static void Shutdown()
        {
            Clear();
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null; _policyRevision = 0;
        }
    }
}
