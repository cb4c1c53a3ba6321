// Stand-in for the SuperViking mod (assembly SuperViking, GUID com.modmaker.superviking). The
// integration never references it: it finds these types and members by name at run time and
// patches or reads them. Each does the mod's part plainly; written from the integration's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace SuperViking
{
    [BepInPlugin("com.modmaker.superviking", "SuperViking", "1.0.0")]
    public class SuperVikingPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ModConfig.ThrowMaxPropSize = Config.Bind("Throw", "MaxPropSize", 2f,
                new ConfigDescription("Largest prop, in metres across, that Lift picks up.", new AcceptableValueRange<float>(0.1f, 20f)));
            Powers.PowerManager.Powers = new List<Powers.Power>
            {
                new Powers.ThrowPower(), new Powers.LaserVisionPower(), new Powers.GroundSlamPower()
            };
        }

        private void Update()
        {
            Powers.PowerManager.Update();
        }
    }

    public static class ModConfig
    {
        public static ConfigEntry<float> ThrowMaxPropSize;
    }

    /// <summary>Super speed of the local player: each frame it sets the global clock to its scale.</summary>
    public class SuperSpeed : MonoBehaviour
    {
        private float _scale = 1f;
        private bool _refusedLogged;

        public void SetScale(float scale)
        {
            _scale = Mathf.Clamp(scale, 0.05f, 1f);
        }

        private void Update()
        {
            Step();
        }

        /// <summary>The global clock is shared by every peer, so it is left alone while others are connected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Step()
        {
            if (ZNet.instance != null && ZNet.instance.GetPeers().Count > 0)
            {
                if (!_refusedLogged)
                {
                    _refusedLogged = true;
                    SuperVikingPlugin.Log?.LogWarning("SuperSpeed does not change the global clock while other players are connected.");
                }
                return;
            }
            Game.FadeTimeScale(_scale, 0.1f);
            Time.timeScale = _scale;
            Time.fixedDeltaTime = 0.02f * _scale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreNow()
        {
            Game.FadeTimeScale(1f, 0f);
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            RestoreNow();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            RestoreNow();
        }
    }
}

namespace SuperViking.Powers
{
    public abstract class Power
    {
    }

    public static class PowerManager
    {
        public static List<Power> Powers = new List<Power>();

        public static T Get<T>() where T : Power
        {
            foreach (Power power in Powers)
            {
                if (power is T match) return match;
            }
            return null;
        }

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            foreach (Power power in Powers)
            {
                if (power is LaserVisionPower laser) laser.OnUpdate(player);
            }
        }
    }

    /// <summary>Lift/Throw of loose props: the first movable body in reach that is small enough.</summary>
    public class PropThrow
    {
        public sealed class Thrown { public GameObject Object; }
        public sealed class Held { public ZNetView View; public Rigidbody Body; }

        private const float Reach = 2.5f;
        private readonly List<Thrown> _thrown = new List<Thrown>();
        private Held _held;
        private Held _candidate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGrab(Player player)
        {
            if (player == null || _held != null) return false;
            Held first = null;
            foreach (Collider collider in Physics.OverlapSphere(player.transform.position + player.transform.forward, Reach))
            {
                Held described = Describe(collider, "within " + Reach + " m");
                if (first == null) first = described;
            }
            if (first == null) return false;
            _candidate = first;
            Grab(player);
            return true;
        }

        /// <summary>Null when this mod would not lift the collider's body.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Held Describe(Collider collider, string reason)
        {
            if (collider == null || collider.GetComponentInParent<Character>() != null) return null;
            Rigidbody body = collider.GetComponentInParent<Rigidbody>();
            ZNetView view = collider.GetComponentInParent<ZNetView>();
            if (body == null || body.isKinematic || view == null || !view.IsValid()) return null;
            Vector3 extents = collider.bounds.extents;
            float size = 2f * Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
            return size > ModConfig.ThrowMaxPropSize.Value ? null : new Held { View = view, Body = body };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Grab(Player player)
        {
            if (_candidate == null) return;
            _held = _candidate;
            _candidate = null;
            _held.Body.isKinematic = true;
            _held.Body.velocity = Vector3.zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw(Player player)
        {
            if (_held == null || player == null) return;
            Rigidbody body = _held.Body;
            Release();
            body.velocity = player.transform.forward * 15f + Vector3.up * 3f;
            _thrown.Add(new Thrown { Object = body.gameObject });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Drop(Player player)
        {
            Release();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LetGo(Player player)
        {
            Release();
        }

        private void Release()
        {
            if (_held == null) return;
            if (_held.Body != null) _held.Body.isKinematic = false;
            _held = null;
        }
    }

    /// <summary>Lift/Throw of creatures, and the owner of the prop Lift/Throw.</summary>
    public class ThrowPower : Power
    {
        public sealed class Held { public Character Body; }

        private const float Reach = 3f;
        private readonly PropThrow _props = new PropThrow();
        private Held _held;
        private Character _candidate;

        public PropThrow Props { get { return _props; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGrab(Player player)
        {
            if (player == null || _held != null) return false;
            float nearest = Reach;
            _candidate = null;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character is Player || character.IsDead()) continue;
                float distance = Vector3.Distance(character.transform.position, player.transform.position);
                if (distance > nearest) continue;
                nearest = distance;
                _candidate = character;
            }
            if (_candidate == null) return false;
            Grab(player);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Grab(Player player)
        {
            if (_candidate == null) return;
            _held = new Held { Body = _candidate };
            _candidate = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Throw(Player player)
        {
            if (_held == null || player == null) return;
            Character body = _held.Body;
            _held = null;
            if (body != null) body.transform.position += player.transform.forward * 8f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Drop(Player player)
        {
            _held = null;
        }
    }

    /// <summary>Laser Vision: while firing, the beam ends at the point aimed at.</summary>
    public class LaserVisionPower : Power
    {
        private bool _firing;
        private Vector3 _prevEnd;
        private Vector3 _aim;

        public void Fire(Vector3 point)
        {
            _aim = point;
            _firing = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate(Player player)
        {
            if (player == null || !_firing) return;
            _prevEnd = _aim;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            _firing = false;
        }
    }

    /// <summary>GroundSlam: damage in expanding rings around the landing point, then a crater.</summary>
    public class GroundSlamPower : Power
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Impact(Player player, Vector3 point)
        {
            for (int ring = 1; ring <= 3; ring++)
            {
                Util.DamageUtil.AreaDamage(point, ring * 2.5f, 30f);
            }
            if (Util.Crater.AreaReady(point, 4f)) Util.Crater.Dig(point, 4f, 1f);
        }
    }
}

namespace SuperViking.Util
{
    public static class DamageUtil
    {
        /// <summary>A direct hit on every collider in range, so a rock section may be hit again after it breaks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AreaDamage(Vector3 center, float radius, float damage)
        {
            foreach (Collider collider in Physics.OverlapSphere(center, radius))
            {
                IDestructible target = collider == null ? null : collider.GetComponentInParent<IDestructible>();
                if (target == null) continue;
                target.Damage(new HitData { m_hitCollider = collider, m_point = collider.bounds.center, m_damage = damage, m_radius = 0f });
            }
        }
    }

    public static class Crater
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AreaReady(Vector3 center, float radius)
        {
            return TerrainComp.FindTerrainCompiler(center) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Dig(Vector3 center, float radius, float depth)
        {
            TerrainComp terrain = TerrainComp.FindTerrainCompiler(center);
            if (terrain != null) terrain.DoOperation(center, radius, depth);
        }
    }

    public static class SpeedTrail
    {
        private static Material _material;

        public static Material FindTrailMaterial()
        {
            if (_material == null) _material = new Material(Shader.Find("Sprites/Default")) { name = "SuperVikingTrail" };
            return _material;
        }
    }
}
