/*
 * Runs from a per-player tick that is rate-limited by one shared timestamp and eats at most one
 * item per pass. Each pass checks the feature flags, then the player's state, then whether food is
 * needed, then walks the configured slots in order. It eats the first item that is food and that
 * the player can both eat and consume.
 */
using System.Collections.Generic;
using BraneNo.Core;
using UnityEngine;

namespace BraneNo.Patches
{
    /// <summary>Auto-eat: once per second, when the player has fewer than
    /// three foods (or, optionally, a food can be eaten again), eats the
    /// first edible item found in the food slots and/or the eight
    /// quickslots through Humanoid.UseItem.</summary>
    internal static class AutoEat
    {
        private const float Interval = 1f;
        /// <summary>
        /// Time.time of the next allowed check. It is set before the state checks, so even a
        /// skipped check waits a full second.
        /// </summary>
        private static float s_next;

        internal static void Tick(Player player)
        {
            if ((!Plugin.AutoEat.Value && !Plugin.AutoEatFoodSlots.Value) || Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + Interval;

            // Nothing is eaten while the player is dead, teleporting, in a cutscene, attacking or
            // dodging, or while the inventory screen is open.
            if (!Equipment.IsLocalReady(player) || player.IsDead() || player.IsTeleporting()
                || player.InCutscene() || player.InAttack() || player.InDodge()
                || InventoryGui.IsVisible())
            {
                return;
            }
            if (!NeedsFood(player))
            {
                return;
            }

            foreach (GearSlot slot in Sources())
            {
                ItemDrop.ItemData item = Equipment.ItemIn(player, slot);
                if (item != null && Topology.IsFood(item) && player.CanEat(item, false)
                    && player.CanConsumeItem(item, true))
                {
                    // Returns right after one item, so a second food waits at least another
                    // second.
                    player.UseItem(null, item, true);
                    return;
                }
            }
        }

        /// <summary>Slots to eat from, earliest wins: the three food slots
        /// first, then the eight quickslots.</summary>
        private static IEnumerable<GearSlot> Sources()
        {
            if (Plugin.AutoEatFoodSlots.Value)
            {
                for (int i = 0; i < Topology.FoodSlotCount; i++)
                {
                    // Adding i to Food1 relies on the three food slot values being consecutive in
                    // GearSlot.
                    yield return (GearSlot)((int)GearSlot.Food1 + i);
                }
            }
            if (Plugin.AutoEat.Value)
            {
                for (int i = 0; i < Topology.QuickslotCount; i++)
                {
                    yield return Topology.QuickSlot(i);
                }
            }
        }

        /// <summary>
        /// True when fewer than three foods are active. With three active, it is true only when
        /// early eating is enabled and some food reports that it can be eaten again.
        /// </summary>
        private static bool NeedsFood(Player player)
        {
            List<Player.Food> foods = player.GetFoods();
            if (foods.Count < 3)
            {
                return true;
            }
            if (!Plugin.AutoEatEarly.Value)
            {
                return false;
            }
            foreach (Player.Food food in foods)
            {
                if (food.CanEatAgain())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
