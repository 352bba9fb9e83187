/*
 * Captures a new KeyboardShortcut for one config entry. Begin arms capture on an entry, or disarms
 * it when the same entry is clicked again. Tick runs each frame and reads Unity input until a key,
 * Escape, or Delete/Backspace ends the capture. Assign writes the result, clears the same
 * combination from every other hotkey Plugin.AllHotkeys returns, and warns when a plain key
 * matches a vanilla binding. The single static target is the shared state, so only one entry can
 * be captured at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BraneNo.UI
{
    // Click a hotkey, press the new combination, done — Escape cancels, Delete clears,
    // pressing the key that is already assigned keeps it. Taking a key someone else
    // carries removes it from them and says so. Only called while our panel is open,
    // so the game's own hotkeys aren't stolen in the meantime.
    internal static class KeyRebinder
    {
        /// <summary>
        /// Entry being captured; null means no capture is running.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> s_target;
        /// <summary>
        /// Frame that Begin ran on, so Tick can ignore input on that same frame.
        /// </summary>
        private static int s_startFrame;

        internal static bool IsWaitingFor(ConfigEntry<KeyboardShortcut> entry)
        {
            // Reference comparison, so this is true only for the exact ConfigEntry object passed
            // to Begin.
            return s_target != null && s_target == entry;
        }

        internal static bool Active
        {
            get { return s_target != null; }
        }

        internal static void Begin(ConfigEntry<KeyboardShortcut> entry)
        {
            // Calling again with the armed entry cancels capture; any other entry, even while one
            // is armed, takes over the capture.
            s_target = s_target == entry ? null : entry;
            s_startFrame = Time.frameCount;
        }

        // Returns true while capture is running, so the caller can skip its own checks.
        internal static bool Tick()
        {
            if (s_target == null)
                return false;
            // Capture ends without assigning once the inventory is hidden or there is no local
            // player, so a half-finished capture is gone by the next opening.
            if (!InventoryGui.IsVisible() || Player.m_localPlayer == null)
            {
                s_target = null;
                return false;
            }
            if (Time.frameCount == s_startFrame)
                return true; // the click that opened this also reports its own key

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                s_target = null;
                return true;
            }
            // These keys are checked before the candidate loop, so they clear the binding and can
            // never be bound themselves; the same holds for Escape.
            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
            {
                Assign(KeyboardShortcut.Empty);
                return true;
            }
            // The first candidate pressed this frame wins, in enum order. Any modifiers held at
            // that moment join the shortcut, for example LeftShift held while F1 goes down.
            foreach (KeyCode key in s_candidates)
            {
                if (!Input.GetKeyDown(key))
                    continue;
                // Left and right modifiers stay distinct, so LeftShift+F and RightShift+F count as
                // different shortcuts.
                KeyCode[] mods = s_modifiers.Where(Input.GetKey).ToArray();
                Assign(new KeyboardShortcut(key, mods));
                return true;
            }
            // No key yet, so capture is still running and the caller keeps skipping its own
            // checks.
            return true;
        }

        private static void Assign(KeyboardShortcut shortcut)
        {
            ConfigEntry<KeyboardShortcut> target = s_target;
            // The target is cleared before anything else, so capture ends on every path through
            // Assign.
            s_target = null;
            Player player = Player.m_localPlayer;

            // Clearing a binding skips the conflict checks, so it never takes a key from anyone.
            if (shortcut.MainKey != KeyCode.None)
            {
                foreach (ConfigEntry<KeyboardShortcut> other in AllHotkeys())
                {
                    // Only an exact match conflicts: F alone and Ctrl+F can both stay bound.
                    if (other == target || !Same(other.Value, shortcut))
                        continue;
                    other.Value = KeyboardShortcut.Empty;
                    if (player != null)
                        player.Message(MessageHud.MessageType.Center, Plugin.FormatKey(shortcut) + " was removed from " + other.Definition.Key, 0, null);
                }
                string vanilla;
                // The vanilla note only applies to modifier-free keys and is informational; the
                // assignment goes ahead anyway.
                if (shortcut.Modifiers.Count() == 0 && s_vanilla.TryGetValue(shortcut.MainKey, out vanilla) && player != null)
                    player.Message(MessageHud.MessageType.Center, "Note: " + Plugin.FormatKey(shortcut) + " is also vanilla \"" + vanilla + "\"", 0, null);
            }
            target.Value = shortcut;
        }

        private static IEnumerable<ConfigEntry<KeyboardShortcut>> AllHotkeys()
        {
            return Plugin.AllHotkeys();
        }

        private static bool Same(KeyboardShortcut a, KeyboardShortcut b)
        {
            // Both modifier lists are sorted first, so the order the keys were pressed in does not
            // matter.
            return a.MainKey == b.MainKey && a.Modifiers.OrderBy(k => k).SequenceEqual(b.Modifiers.OrderBy(k => k));
        }

        private static readonly KeyCode[] s_modifiers = new[] { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        // Keys worth binding: every keyboard key below the mouse and joystick codes,
        // less the modifiers themselves.
        private static readonly KeyCode[] s_candidates = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && k < KeyCode.Mouse0 && !s_modifiers.Contains(k))
            .Distinct().ToArray();

        private static readonly Dictionary<KeyCode, string> s_vanilla = new Dictionary<KeyCode, string>
        {
            { KeyCode.E, "Use" }, { KeyCode.R, "Hide weapons" }, { KeyCode.Space, "Jump" },
            { KeyCode.C, "Walk" }, { KeyCode.Q, "Auto-run" }, { KeyCode.X, "Sit" },
            { KeyCode.F, "Forsaken power" }, { KeyCode.Tab, "Inventory" }, { KeyCode.M, "Map" },
            { KeyCode.V, "Auto-pickup" }, { KeyCode.G, "Radial menu" }, { KeyCode.T, "Emotes" },
            { KeyCode.Return, "Chat" }, { KeyCode.F5, "Console" }, { KeyCode.W, "Forward" },
            { KeyCode.A, "Left" }, { KeyCode.S, "Backward" }, { KeyCode.D, "Right" },
            { KeyCode.Comma, "Map zoom" }, { KeyCode.Period, "Map zoom" },
            { KeyCode.Alpha1, "Hotbar 1" }, { KeyCode.Alpha2, "Hotbar 2" }, { KeyCode.Alpha3, "Hotbar 3" },
            { KeyCode.Alpha4, "Hotbar 4" }, { KeyCode.Alpha5, "Hotbar 5" }, { KeyCode.Alpha6, "Hotbar 6" },
            { KeyCode.Alpha7, "Hotbar 7" }, { KeyCode.Alpha8, "Hotbar 8" }
        };
    }
}
