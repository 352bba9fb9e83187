/*
 * Bridges to two other mods, found at runtime by type and method name through reflection, with
 * nothing compiled against them. The Path of Valheiman readers resolve that mod's API once and
 * cache it. They return an empty list when the mod is absent or its API is incomplete, and a
 * possibly partial list when invoking it throws. TakeOverEquipment asks that mod to switch off its
 * equipment system and only logs when it cannot. The Harmony patches are applied only when their
 * targets resolve. They replace two of its row checks with fixed answers and flip Store&Craft's
 * dump decisions for items in Gearhold rows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BraneNo.Core;
using UnityEngine;

namespace BraneNo.Patches;

internal static class PathOfValheiman
{
    internal const string Guid = "treextr.pathofvalheiman";

    /// <summary>
    /// This checks the BepInEx chainloader's table of loaded plugins by this GUID.
    /// </summary>
    internal static bool Present => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

    private static bool s_implicitsResolved;
    private static MethodInfo s_implicits;
    private static PropertyInfo s_implicitText;

    /// <summary>The Path of Valheiman implicits this item has.</summary>
    internal static List<string> Implicits(ItemDrop.ItemData item)
    {
        var result = new List<string>();
        if (item == null || !Present) return result;
        if (!s_implicitsResolved)
        {
            // The flag is set before the lookup, so resolution is tried once. A failed lookup
            // stays null, and every later call returns an empty list.
            s_implicitsResolved = true;
            var items = AccessTools.TypeByName("Valheiman.Api.Items");
            var holder = AccessTools.TypeByName("Valheiman.Api.ImplicitInfo");
            s_implicits = items != null
                ? AccessTools.Method(items, "Implicits", new[] { typeof(ItemDrop.ItemData) })
                : null;
            s_implicitText = holder != null ? AccessTools.Property(holder, "Text") : null;
        }
        if (s_implicits == null || s_implicitText == null) return result;
        try
        {
            // The return value is walked as a non-generic IEnumerable. Entries whose Text is null,
            // not a string, or empty are skipped.
            if (s_implicits.Invoke(null, [item]) is System.Collections.IEnumerable lines)
                foreach (var line in lines)
                    if (s_implicitText.GetValue(line) is string text && text.Length > 0)
                        result.Add(text);
        }
        catch (Exception ex)
        {
            // Exceptions are only logged at debug level. Texts added before the failure are still
            // returned.
            Plugin.Log.LogDebug("Path of Valheiman implicits unavailable: " + ex.Message);
        }
        return result;
    }

    private static bool s_affixesResolved;
    private static MethodInfo s_affixes;
    private static PropertyInfo s_affixText;
    private static PropertyInfo s_affixLocal;

    /// <summary>The Path of Valheiman affixes rolled on this item: (text, is it local).</summary>
    internal static List<(string Text, bool Local)> Affixes(ItemDrop.ItemData item)
    {
        var result = new List<(string Text, bool Local)>();
        if (item == null || !Present) return result;
        if (!s_affixesResolved)
        {
            s_affixesResolved = true;
            var items = AccessTools.TypeByName("Valheiman.Api.Items");
            var holder = AccessTools.TypeByName("Valheiman.Api.AffixInfo");
            s_affixes = items != null
                ? AccessTools.Method(items, "Affixes", new[] { typeof(ItemDrop.ItemData) })
                : null;
            s_affixText = holder != null ? AccessTools.Property(holder, "Text") : null;
            s_affixLocal = holder != null ? AccessTools.Property(holder, "Local") : null;
        }
        // Text is required but Local is optional. Without a Local property, every affix is
        // reported as not local.
        if (s_affixes == null || s_affixText == null) return result;
        try
        {
            if (s_affixes.Invoke(null, [item]) is System.Collections.IEnumerable lines)
                foreach (var line in lines)
                {
                    var text = s_affixText.GetValue(line) as string;
                    // Only a boxed true counts as local, so null or a value of another type gives
                    // false.
                    bool local = s_affixLocal != null && s_affixLocal.GetValue(line) is bool and true;
                    if (!string.IsNullOrEmpty(text)) result.Add((text, local));
                }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Path of Valheiman affixes unavailable: " + ex.Message);
        }
        return result;
    }

    internal static void TakeOverEquipment()
    {
        if (!Present) return;
        try
        {
            // Unlike the readers, this lookup is not cached, so it resolves again on each call.
            var api = AccessTools.TypeByName("Valheiman.Api.Equipment");
            var turnOff = api != null
                ? AccessTools.Method(api, "TurnOff", new[] { typeof(string) })
                : null;
            if (turnOff == null)
            {
                Plugin.Log.LogWarning(
                    "Path of Valheiman found, but without its equipment API: turn its \"Equipment system\" off in its config (5. Controls), or both mods use the same inventory rows.");
                return;
            }
            // TurnOff is static and takes a single string, so a fixed name is passed as its
            // argument.
            turnOff.Invoke(null, ["Ellenor's Gearhold"]);
            Plugin.Log.LogInfo(
                "Path of Valheiman found: its equipment system is turned off, Gearhold keeps the equipment slots.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not turn off Path of Valheiman's equipment system: " + ex.Message);
        }
    }
}

// Path of Valheiman's check whether its rows hold ours always answers no.
[HarmonyPatch]
internal static class PathOfValheiman_HoldsOurRows_Patch
{
    private static MethodBase Target() =>
        AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.EquipRows"), "HoldsOurRows");

    /// <summary>
    /// Prepare skips the patch when the mod is not loaded or the method is not found. TargetMethod
    /// then reuses the same lookup.
    /// </summary>
    private static bool Prepare() => PathOfValheiman.Present && Target() != null;

    private static MethodBase TargetMethod() => Target();

    private static bool Prefix(ref bool __result)
    {
        // A Harmony prefix that returns false skips the original body, so its result is always
        // false.
        __result = false;
        return false;
    }
}

// Path of Valheiman's game rows prefix is skipped and reports its rows as taken.
[HarmonyPatch]
internal static class PathOfValheiman_GameRows_Patch
{
    private static MethodBase Target()
    {
        var rows = AccessTools.TypeByName("PassiveTree.Gear.EquipRows");
        var game = rows != null ? AccessTools.Inner(rows, "GameRows") : null;
        // The target is the method named Prefix on the nested GameRows type, so the patch
        // intercepts that mod's own method.
        return game != null ? AccessTools.Method(game, "Prefix") : null;
    }

    private static bool Prepare() => PathOfValheiman.Present && Target() != null;

    private static MethodBase TargetMethod() => Target();

    private static bool Prefix(ref bool __result)
    {
        // The body is skipped and the method returns true every time.
        __result = true;
        return false;
    }
}

// Store&Craft may not sweep gear resting in Gearhold slots into storage.
[HarmonyPatch]
internal static class StoreAndCraft_DumpProtected_Patch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Both targets are looked up by name, and only the ones found are yielded to Harmony.
        var playerBag = AccessTools.Method(
            AccessTools.TypeByName("StoreAndCraft.PlayerBag"), "IsDumpProtected");
        var shouldDump = AccessTools.Method(
            AccessTools.TypeByName("StoreAndCraft.InventoryDump"), "ShouldDump");
        if (playerBag != null) yield return playerBag;
        if (shouldDump != null) yield return shouldDump;
    }

    /// <summary>
    /// Only the PlayerBag type gates the patch. ShouldDump is patched only if it is also found.
    /// </summary>
    private static bool Prepare() => AccessTools.TypeByName("StoreAndCraft.PlayerBag") != null;

    private static void Postfix(ItemDrop.ItemData item, ref bool __result, MethodBase __originalMethod)
    {
        // Items outside Gearhold rows keep the original method's answer unchanged.
        if (!InGearholdSlot(item)) return;
        // IsDumpProtected answers "keep me"; ShouldDump answers "sweep me". Same rule.
        __result = __originalMethod.Name == "IsDumpProtected";
    }

    internal static bool InGearholdSlot(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        // Gearhold rows are those at or past GridRows. For example, with GridRows 4, row 3 is
        // ordinary grid and rows 4 and up count. The item must be in the local player's own
        // inventory, and Gearhold state must be ready.
        return item != null && player != null && GearholdState.IsReady(player)
            && player.GetInventory().ContainsItem(item)
            && item.m_gridPos.y >= Topology.GridRows(player);
    }
}
