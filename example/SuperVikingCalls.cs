/*
 * Turns Host's power commands into calls on the SuperViking plug-in's objects for the local
 * player. Load adds SuperVikingPlugin through Host.Load, and Run performs one named action,
 * returning a line to print, or null when there is nothing to report.
 */
using SuperViking;
using SuperViking.Powers;
using UnityEngine;

namespace Torrinor.Example
{
    /// <summary>
    /// The other mod's part, as its player input would drive it. Only these methods name the
    /// SuperViking stand-in, so with --without-superviking its assembly is never loaded.
    /// </summary>
    internal static class SuperVikingCalls
    {
        internal static void Load(Host host)
        {
            host.Load(typeof(SuperVikingPlugin));
        }

        internal static string Run(string command, Vector3 point, float value)
        {
            Player player = Player.m_localPlayer;
            // lift, throw, drop and letgo act on props through Props, while seize, hurl and
            // release act on creatures.
            ThrowPower throwing = PowerManager.Get<ThrowPower>();
            switch (command)
            {
                case "slam": PowerManager.Get<GroundSlamPower>().Impact(player, point); return null;
                case "lift": return "TryGrab=" + throwing.Props.TryGrab(player);
                case "throw": throwing.Props.Throw(player); return null;
                case "drop": throwing.Props.Drop(player); return null;
                case "letgo": throwing.Props.LetGo(player); return null;
                case "seize": return "TryGrab=" + throwing.TryGrab(player);
                case "hurl": throwing.Throw(player); return null;
                case "release": throwing.Drop(player); return null;
                case "laser": PowerManager.Get<LaserVisionPower>().Fire(point); return null;
                case "laser off": PowerManager.Get<LaserVisionPower>().Stop(); return null;
                case "speed":
                    // The first speed command adds the component, and later ones reuse it, so only
                    // one scale is in effect at a time.
                    SuperSpeed speed = player.GetComponent<SuperSpeed>() ?? player.gameObject.AddComponent<SuperSpeed>();
                    speed.SetScale(value);
                    return null;
            }
            return "unknown SuperViking action " + command;
        }
    }
}
