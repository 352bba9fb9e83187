using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BraneNo.UI
{

// a user-facing rebinder: a hotkey is just a ConfigEntry,
// so any bind you support needs a button that captures the next key press.
internal static class KeyRebinder
{
    /// <summary>
    /// Modifiers are read as held keys at capture time, never as the main key, so pressing Shift
    /// alone never completes a bind.
    /// </summary>
    static readonly KeyCode[] s_modifiers =
    {
        KeyCode.LeftShift,   KeyCode.RightShift,
        KeyCode.LeftControl, KeyCode.RightControl,
        KeyCode.LeftAlt,     KeyCode.RightAlt
    };

    // keyboard keys only: mouse and joystick buttons start at 323
    static readonly KeyCode[] s_candidates =
        ((KeyCode[])System.Enum.GetValues( typeof(KeyCode)))
            .Where(k => k != KeyCode.None && (int)k < 323 && !s_modifiers.Contains(k))
            .Distinct().ToArray();

    // keys with a vanilla meaning. A warning only, never a block.
    static readonly Dictionary<KeyCode, string> s_vanilla = new Dictionary<KeyCode, string>
    {
        { KeyCode.E, "Use" },            { KeyCode.R, "Hide weapons" },   { KeyCode.Space, "Jump" },
        { KeyCode.C, "Walk" },           { KeyCode.Q, "Auto-run" },       { KeyCode.X, "Sit" },
        { KeyCode.F, "Forsaken power" }, { KeyCode.Tab, "Inventory" },    { KeyCode.M, "Map" },
        { KeyCode.V, "Auto-pickup" },    { KeyCode.G, "Radial menu" },    { KeyCode.T, "Emotes" },
        { KeyCode.Return, "Chat" },      { KeyCode.F5, "Console" },       { KeyCode.W, "Forward" },
        { KeyCode.A, "Left" },           { KeyCode.S, "Backward" },       { KeyCode.D, "Right" },
        { KeyCode.Comma, "Map zoom" },   { KeyCode.Period, "Map zoom" },
        { KeyCode.Alpha1, "Hotbar 1" },  { KeyCode.Alpha2, "Hotbar 2" },  { KeyCode.Alpha3, "Hotbar 3" },
        { KeyCode.Alpha4, "Hotbar 4" },  { KeyCode.Alpha5, "Hotbar 5" },  { KeyCode.Alpha6, "Hotbar 6" },
        { KeyCode.Alpha7, "Hotbar 7" },  { KeyCode.Alpha8, "Hotbar 8" }
    };

    /// <summary>
    /// The bind currently waiting for a key press; null means no capture is running.
    /// </summary>
    static ConfigEntry<KeyboardShortcut> s_target;
    /// <summary>
    /// Frame on which the capture began, used to ignore that frame's own key press.
    /// </summary>
    static int s_startFrame;

    internal static bool IsWaitingFor(ConfigEntry<KeyboardShortcut> entry)
    {
        return s_target != null && s_target == entry;
    }

    internal static bool Active
    {
        get { return s_target != null; }
    }

    // pressing again on the same bind cancels
    internal static void Begin(ConfigEntry<KeyboardShortcut> entry)
    {
        // Pressing the button of the bind already waiting cancels it; any other bind restarts the
        // capture on that one.
        s_target = s_target == entry ? null : entry;
        s_startFrame = Time.frameCount;
    }

    /// <summary>
    /// Runs once a frame. Returns true while a capture is running, including the frame that ends
    /// it, so the caller can hold back other input.
    /// </summary>
    internal static bool Tick()
    {
        if (s_target == null)
        {
            return false;
        }
        // Closing the inventory or losing the local player drops the capture without changing any
        // bind.
        if (!InventoryGui.IsVisible() || Player.m_localPlayer == null)
        {
            s_target = null;
            return false;
        }

        // the press that opened this picker must not also read as the capture.
        // GetKeyDown is a per frame edge, so it is not already false when we look
        if (Time.frameCount == s_startFrame)
        {
            return true;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            s_target = null;
            return true;
        }

        // Delete or Backspace unbinds
        if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
        {
            Assign(KeyboardShortcut.Empty);
            return true;
        }

        // Only the first matching candidate is taken when several keys go down on one frame.
        foreach (KeyCode c in s_candidates)
        {
            if (Input.GetKeyDown(c))
            {
                // Whichever modifiers are held at that moment become part of the bind, so Shift+1
                // and 1 are different binds.
                KeyCode[] mods = s_modifiers.Where(Input.GetKey).ToArray();
                Assign(new KeyboardShortcut(c, mods));
                return true;
            }
        }
        return true;
    }

    static void Assign(KeyboardShortcut shortcut)
    {
        // The target is cleared before any writing, so a capture never survives its own
        // assignment.
        ConfigEntry<KeyboardShortcut> target = s_target;
        s_target = null;
        Player player = Player.m_localPlayer;

        // unbinding clears nothing else
        if (shortcut.MainKey != KeyCode.None)
        {
            // a bind is unique: the key is taken away from any other bind.
            // KeyboardShortcut is a struct, so writing into each ConfigEntry's Value
            // is what rebinds it.
            foreach (ConfigEntry<KeyboardShortcut> other in AllHotkeys())
            {
                // Comparison uses Same, so a bind with the same main key but other modifiers is
                // left alone.
                if (other == target || !Same(other.Value, shortcut))
                {
                    continue;
                }
                other.Value = KeyboardShortcut.Empty;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center,
                                   Plugin.FormatKey(shortcut) + " was removed from " + other.Definition.Key);
                }
            }

            // plain keys only: a bind with a modifier is not reported as a vanilla clash
            string clash;
            // Vanilla keys are only reported; the bind is still written.
            if (shortcut.Modifiers.Count() == 0 && s_vanilla.TryGetValue(shortcut.MainKey, out clash) && player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                               "Note: " + Plugin.FormatKey(shortcut) + " is also vanilla \"" + clash + "\"");
            }
        }

        // Written last, after other binds holding the same shortcut have been emptied.
        target.Value = shortcut;
    }

    static IEnumerable<ConfigEntry<KeyboardShortcut>> AllHotkeys()
    {
        return Plugin.AllHotkeys();
    }

    static bool Same(KeyboardShortcut a, KeyboardShortcut b)
    {
        // Modifiers are sorted before comparing, so Ctrl+Shift+K and Shift+Ctrl+K count as the
        // same bind.
        return a.MainKey == b.MainKey && a.Modifiers.OrderBy(k => k).SequenceEqual(b.Modifiers.OrderBy(k => k));
    }
}
}
