using System.Collections.Generic;
using Core = BraneNo.Core;

namespace BraneNo.Patches;

/// <summary>Auto-eat from the food slots and quickslots: consume when a food buff is missing, or,
/// with early eating on, when a current food can be eaten again. At most one item per check.</summary>
internal static class AutoEat
{
    private const float Interval = 1f;
    private static float s_next;

    internal static void Tick(Player player)
    {
        // Game time, so checks stop while the game clock is paused.
        if ((!Plugin.AutoEat.Value && !Plugin.AutoEatFoodSlots.Value) || UnityEngine.Time.time < s_next)
            return;
        // Set before the state checks, so a blocked attempt still waits a full second.
        s_next = UnityEngine.Time.time + Interval;
        if (!Equipment.IsLocalReady(player) || player.IsDead() || player.IsTeleporting() || player.InCutscene()
            || player.InAttack() || player.InDodge() || InventoryGui.IsVisible())
            return;
        if (!NeedsFood(player))
            return;
        foreach (Core.GearSlot source in Sources())
        {
            ItemDrop.ItemData item = Equipment.ItemIn(player, source);
            if (item != null && Core.Topology.IsFood(item) && player.CanEat(item, false)
                && player.CanConsumeItem(item, true))
            {
                player.UseItem(null, item, true);
                // At most one item per check.
                return;
            }
        }
    }

    private static IEnumerable<Core.GearSlot> Sources()
    {
        // Food slots are tried before quickslots, each in slot order.
        if (Plugin.AutoEatFoodSlots.Value)
            for (int i = 0; i < 3; i++)
                yield return Core.GearSlot.Food1 + i;
        if (Plugin.AutoEat.Value)
            for (int i = 0; i < 8; i++)
                yield return Core.Topology.QuickSlot(i);
    }

    private static bool NeedsFood(Player player)
    {
        var foods = player.GetFoods();
        // Fewer than three active foods means a buff is missing.
        if (foods.Count < 3)
            return true;
        if (!Plugin.AutoEatEarly.Value)
            return false;
        foreach (Player.Food food in foods)
            if (food.CanEatAgain())
                return true;
        return false;
    }
}
