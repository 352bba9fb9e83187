namespace BraneNo.Patches;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BraneNo.Core;

internal static class AutoEat
{
    /// <summary>
    /// Checks are throttled to once a second so that eating is not retried every frame.
    /// </summary>
    private const float Interval = 1f;
    private static float s_next;

    internal static void Tick(Player player)
    {
        if ((!Plugin.AutoEat.Value && !Plugin.AutoEatFoodSlots.Value) || Time.time < s_next) return;
        // The timer moves forward before the state checks, so a blocked attempt still waits a full
        // interval.
        s_next = Time.time + Interval;
        if (!Equipment.IsLocalReady(player) || player.IsDead() || player.IsTeleporting()
            || player.InCutscene() || player.InAttack() || player.InDodge() || InventoryGui.IsVisible()) return;

        // Food is only eaten while a buff slot is empty, or refreshable when eating early is
        // enabled.
        if (!NeedsFood(player)) return;

        foreach (var slot in Sources())
        {
            var item = Equipment.ItemIn(player, slot);
            if (item == null) continue;
            // CanEat is the ruling question: diet, regeneration and type limits are Valheim's rules, not ours.
            if (!Topology.IsFood(item) || !player.CanEat(item, false) || !player.CanConsumeItem(item, true)) continue;
            // Returns after one item, so at most one food is eaten per interval.
            player.UseItem(null, item, true);
            return;
        }
    }

    // The three feed slots first, the eight quick slots after — each only when its option is on.
    private static IEnumerable<GearSlot> Sources()
    {
        // Feed slots are 24 to 26 in the GearSlot numbering.
        if (Plugin.AutoEatFoodSlots.Value) for (int i = 0; i < 3; i++) yield return (GearSlot)(24 + i);
        if (Plugin.AutoEat.Value) for (int i = 0; i < 8; i++) yield return Topology.QuickSlot(i);
    }

    // The demand signal is Valheim's own food buff set — running short of three foods, or (with
    // Auto-Eat Early) a food that can already be eaten again.
    private static bool NeedsFood(Player player)
    {
        var foods = player.GetFoods();
        if (foods.Count < 3) return true;
        if (!Plugin.AutoEatEarly.Value) return false;
        foreach (var food in foods) if (food.CanEatAgain()) return true;
        return false;
    }
}
