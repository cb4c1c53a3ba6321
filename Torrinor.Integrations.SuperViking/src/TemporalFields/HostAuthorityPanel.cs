/*
 * Runs an in-game IMGUI panel, toggled with F8, that lets the listen host edit the shared
 * temporal-field settings held in BepInEx config entries. Tick must run every frame to read the
 * key and to close the panel once management is no longer allowed. Draw must run in the GUI pass
 * to render the window. Every edit goes through Set or Move, which write the config entry and then
 * call TemporalFieldNetwork.NotifyPolicyChanged. Open saves the cursor state and Close restores
 * it, so the two must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Torrinor.Core.Temporal;

namespace Torrinor.Integrations.SuperViking.TemporalFields
{
    internal static class HostAuthorityPanel
    {
        private static bool _open;
        private static Vector2 _scroll;
        private static Rect _window = new Rect(30f, 70f, 460f, 700f);
        /// <summary>
        /// Cursor state captured by Open and written back by Close; it only holds meaningful values
        /// while _open is true.
        /// </summary>
        private static CursorLockMode _previousLock;
        private static bool _previousVisible;

        internal static void Tick()
        {
            // Closing through Close rather than clearing _open puts the saved cursor state back
            // when the host stops being a server, the setting is turned off, or the local player
            // goes away.
            if (!CanManage())
            {
                if (_open)
                    Close();
                return;
            }

            if (Input.GetKeyDown(KeyCode.F8))
            {
                if (_open)
                    Close();
                else
                    Open();
            }
        }

        internal static void Draw()
        {
            if (!_open || !CanManage())
                return;
            // GUI.Window returns the rect after any drag, so assigning it back keeps the moved
            // position from frame to frame.
            _window = GUI.Window(1447119961, _window, Window, "Torrinor · Host Authority");
        }

        /// <summary>
        /// All conditions must hold. The local player check matters because Window reads
        /// Player.m_localPlayer for the host row without a null test.
        /// </summary>
        private static bool CanManage()
        {
            return Plugin.Settings != null &&
                Plugin.Settings.HostAuthorityPanelEnabled.Value &&
                ZNet.instance != null &&
                ZNet.instance.IsServer() &&
                Player.m_localPlayer != null;
        }

        /// <summary>
        /// Saves the cursor lock and visibility before unlocking them, so Close can return to
        /// exactly the state the game had.
        /// </summary>
        private static void Open()
        {
            _open = true;
            _previousLock = Cursor.lockState;
            _previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static void Close()
        {
            _open = false;
            Cursor.lockState = _previousLock;
            Cursor.visible = _previousVisible;
        }

        private static void Window(int id)
        {
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.Label("F8 toggles this panel. The listen-host player is locked at priority 0.");
            GUILayout.Label("Authority: Listen host · Policy revision " + TemporalFieldNetwork.PolicyRevision);
            GUILayout.Label("Peer readiness: " + TemporalFieldNetwork.CompatibilitySummary());
            GUILayout.Space(8f);

            GUILayout.Label("Spatial domain");
            GUILayout.BeginHorizontal();
            // The check mark shows the active shape. Clicking the shape that is already selected
            // does nothing, because Set skips equal values.
            if (GUILayout.Button("Box" + (Plugin.Settings.TemporalDomainShape.Value == TemporalDomainShape.Box ? " ✓" : ""))) Set(Plugin.Settings.TemporalDomainShape, TemporalDomainShape.Box);
            if (GUILayout.Button("Sphere" + (Plugin.Settings.TemporalDomainShape.Value == TemporalDomainShape.Sphere ? " ✓" : ""))) Set(Plugin.Settings.TemporalDomainShape, TemporalDomainShape.Sphere);
            GUILayout.EndHorizontal();

            // Only the active shape's size entries are shown. The other shape's sizes stay in
            // config unchanged.
            if (Plugin.Settings.TemporalDomainShape.Value == TemporalDomainShape.Box)
            {
                Float("Box X", Plugin.Settings.TemporalBoxSizeX, 1f, 400f, 1f);
                Float("Box Y", Plugin.Settings.TemporalBoxSizeY, 1f, 400f, 1f);
                Float("Box Z", Plugin.Settings.TemporalBoxSizeZ, 1f, 400f, 1f);
            }
            else
            {
                Float("Sphere diameter", Plugin.Settings.TemporalSphereDiameter, 1f, 400f, 1f);
            }

            GUILayout.Space(8f);
            GUILayout.Label("Shared simulation policy");
            Float("Time differential", Plugin.Settings.TemporalEffectiveTimeScale, 0.05f, 1f, 0.05f);
            Float("Spatial resolution", Plugin.Settings.TemporalSpatialResolution, 0.05f, 2f, 0.05f);
            Float("Entity resolution Hz", Plugin.Settings.TemporalSimulationResolution, 10f, 50f, 1f);
            Float("Packet lifetime", Plugin.Settings.TemporalDomainLifetime, 0.25f, 2f, 0.05f);

            GUILayout.Label("Affected creature relationships");
            Permission("Hostile", TemporalInteractionPermissions.AffectHostileCreatures);
            Permission("Neutral", TemporalInteractionPermissions.AffectNeutralCreatures);
            Permission("Allied / tamed", TemporalInteractionPermissions.AffectAlliedCreatures);

            GUILayout.Label("Affected projectile relationships");
            Permission("Hostile", TemporalInteractionPermissions.AffectHostileProjectiles);
            Permission("Neutral / environmental", TemporalInteractionPermissions.AffectNeutralProjectiles);
            Permission("Allied players / creatures", TemporalInteractionPermissions.AffectAlliedProjectiles);
            Permission("Field owner's projectiles", TemporalInteractionPermissions.AffectOwnerProjectiles);

            GUILayout.Space(8f);
            GUILayout.Label("Player precedence");
            Player host = Player.m_localPlayer;
            // The host always holds precedence 0 and gets no move buttons. Other players are
            // numbered from 1 by DrawOtherPlayers.
            GUILayout.Label("0 · " + host.GetPlayerName() + " [HOST · LOCKED]");
            DrawOtherPlayers(host.GetZDOID().UserID);

            GUILayout.Space(10f);
            if (GUILayout.Button("Close"))
                Close();

            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        /// <summary>
        /// Builds the displayed order from the saved precedence list, appends connected players not
        /// yet listed in connection order, then drops saved ids that are not connected. User id 0
        /// and the host are excluded. Example: saved "7,3,9" with players 3 and 5 connected gives
        /// [7,3,9,5], then [3,5].
        /// </summary>
        private static void DrawOtherPlayers(long hostId)
        {
            List<Player> players = Player.GetAllPlayers().Where(p => p != null).ToList();
            List<long> connected = players.Select(p => p.GetZDOID().UserID).Where(id => id != 0L && id != hostId).Distinct().ToList();
            List<long> order = ParseOrder();
            foreach (long id in connected)
                if (!order.Contains(id)) order.Add(id);
            // This filtering only affects the list on screen. Disconnected ids stay in the saved
            // string until a Move rewrites it from this filtered list.
            order.RemoveAll(id => !connected.Contains(id));

            for (int i = 0; i < order.Count; i++)
            {
                long playerId = order[i];
                Player player = players.FirstOrDefault(p => p.GetZDOID().UserID == playerId);
                GUILayout.BeginHorizontal();
                GUILayout.Label((i + 1) + " · " + (player == null ? playerId.ToString(CultureInfo.InvariantCulture) : player.GetPlayerName()), GUILayout.Width(270f));
                // Disables the up button on the first row; the down button is later disabled on
                // the last row.
                GUI.enabled = i > 0;
                if (GUILayout.Button("↑", GUILayout.Width(42f)))
                {
                    Move(order, i, i - 1);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    // The list was just reordered and saved, so drawing stops here. GUI.enabled is
                    // reset and the horizontal group is closed to keep IMGUI begin/end calls
                    // balanced. The next frame redraws from the saved order.
                    return;
                }
                GUI.enabled = i + 1 < order.Count;
                if (GUILayout.Button("↓", GUILayout.Width(42f)))
                {
                    Move(order, i, i + 1);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                    return;
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            if (order.Count == 0)
                GUILayout.Label("No other represented players are connected.");
        }

        /// <summary>
        /// Splits on commas, semicolons or spaces. Null is treated as empty. Pieces that are not
        /// integers, are zero, or repeat an earlier id are skipped. Example: "5; 5,x,0 8" yields
        /// [5,8].
        /// </summary>
        private static List<long> ParseOrder()
        {
            List<long> values = new List<long>();
            foreach (string item in (Plugin.Settings.TemporalOtherPlayerPrecedence.Value ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long id;
                if (long.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0L && !values.Contains(id))
                    values.Add(id);
            }
            return values;
        }

        /// <summary>
        /// Removes the entry and reinserts it at the target, which swaps the two neighbours for
        /// adjacent indices. The whole list is then saved comma-joined in invariant culture, which
        /// also drops any disconnected ids.
        /// </summary>
        private static void Move(List<long> values, int from, int to)
        {
            long value = values[from];
            values.RemoveAt(from);
            values.Insert(to, value);
            Plugin.Settings.TemporalOtherPlayerPrecedence.Value = string.Join(",", values.Select(item => item.ToString(CultureInfo.InvariantCulture)).ToArray());
            TemporalFieldNetwork.NotifyPolicyChanged();
        }

        /// <summary>
        /// Each press moves one step, snaps to a multiple of step and clamps to the range. Example
        /// with step 0.05: 0.33 plus gives 0.38/0.05 = 7.6, rounded to 8, so the value becomes 0.4.
        /// Pressing plus at the maximum clamps back to the same value, so Set sends no
        /// notification.
        /// </summary>
        private static void Float(string label, ConfigEntry<float> entry, float minimum, float maximum, float step)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ": " + entry.Value.ToString("0.##", CultureInfo.InvariantCulture), GUILayout.Width(235f));
            if (GUILayout.Button("−", GUILayout.Width(45f)))
                Set(entry, Mathf.Clamp(Mathf.Round((entry.Value - step) / step) * step, minimum, maximum));
            if (GUILayout.Button("+", GUILayout.Width(45f)))
                Set(entry, Mathf.Clamp(Mathf.Round((entry.Value + step) / step) * step, minimum, maximum));
            GUILayout.EndHorizontal();
        }

        private static void Permission(string label, TemporalInteractionPermissions permission)
        {
            TemporalInteractionPermissions current = Plugin.Settings.TemporalAffectedEntities.Value;
            // The flag counts as selected if any of its bits are set in the current mask. A click
            // clears or sets exactly those bits.
            bool selected = (current & permission) != 0;
            if (GUILayout.Button((selected ? "☑ " : "☐ ") + label))
                Set(Plugin.Settings.TemporalAffectedEntities, selected ? current & ~permission : current | permission);
        }

        /// <summary>
        /// The equality check keeps a click that leaves the value unchanged from writing config or
        /// announcing a policy change.
        /// </summary>
        private static void Set<T>(ConfigEntry<T> entry, T value)
        {
            if (Equals(entry.Value, value))
                return;
            entry.Value = value;
            TemporalFieldNetwork.NotifyPolicyChanged();
        }
    }
}
