using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.UI;

/// <summary>Keyboard input must never pass through to the game while the player is typing in a
/// settings field: every public static ZInput GetButton*/GetKey* query reports false meanwhile.
/// Typing state is held across a short grace window after focus leaves the text field.</summary>
internal static class TypingGuard
{
    /// <summary>True while a settings field is in typing mode.</summary>
    internal static bool Typing => s_typing;

    private static bool s_typing;
    /// <summary>
    /// Negative means focus has not been seen leaving the field.
    /// </summary>
    private static float s_unfocusedSince = -1f;

    internal static void Tick()
    {
        if (!s_typing || Plugin.TextFieldFocused())
        {
            s_unfocusedSince = -1f;
            return;
        }
        // The first unfocused tick stamps the time; typing ends only after focus has been away
        // more than 0.4 s, so a brief gap keeps keys blocked.
        if (s_unfocusedSince < 0f)
            s_unfocusedSince = Time.unscaledTime;
        else if (Time.unscaledTime - s_unfocusedSince > 0.4f)
            s_typing = false;
    }

    internal static void Begin() => s_typing = true;
    internal static void End() => s_typing = false;

    [HarmonyPatch]
    private static class ZInput_Keys_Patch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(ZInput).GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(m => m.ReturnType == typeof(bool)
                         && (m.Name.StartsWith("GetButton") || m.Name.StartsWith("GetKey")))
                .Cast<MethodBase>();
        }

        /// <summary>
        /// Returning false skips the original query, so the caller sees false.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!s_typing)
                return true;
            __result = false;
            return false;
        }
    }
}
