/*
 * Keeps one coin stack in the dedicated slot and stores the excess as a plain number in the
 * character's custom data. A quarter-second tick moves non-coin items out of the slot, gathers
 * coin stacks from the carry grid into it, and refills it from the purse. Three Harmony patches on
 * the local inventory make the coin count include the purse, let coin removals draw on the purse
 * when carried coins fall short, and take the slot stack's weight off the total. The purse is
 * never negative: reaching zero deletes its key.
 */
using HarmonyLib;
using BraneNo.Core;
using UnityEngine;

namespace BraneNo.Patches
{
    /// <summary>Coins slot: one stack of coins lives in the coins slot; coins
    /// beyond a full stack are kept in a purse stored with the character.
    /// Coin counts and payouts include the purse, and the slot's coins
    /// weigh nothing.</summary>
    internal static class Coins
    {
        /// <summary>
        /// Key under which the purse amount is saved as a decimal string.
        /// </summary>
        private const string PurseKey = "BraneNo.Purse";
        /// <summary>
        /// Unscaled time of the next tick, so time scaling does not slow the tick down.
        /// </summary>
        private static float s_next;

        internal static ItemDrop.ItemData InSlot(Player player)
        {
            return Equipment.ItemIn(player, GearSlot.Coins);
        }

        /// <summary>Coins held in the purse, booked in the character's custom data.</summary>
        internal static int Purse(Player player)
        {
            string raw;
            int stored;
            // A null player, a missing key, unparsable text or a value of zero or less all read as
            // 0.
            return player != null && player.m_customData.TryGetValue(PurseKey, out raw)
                && int.TryParse(raw, out stored) && stored > 0 ? stored : 0;
        }

        private static void SetPurse(Player player, int amount)
        {
            if (amount > 0)
            {
                player.m_customData[PurseKey] = amount.ToString();
            }
            else
            {
                player.m_customData.Remove(PurseKey);
            }
        }

        /// <summary>Coins in the slot plus the purse.</summary>
        internal static int Total(Player player)
        {
            ItemDrop.ItemData slot = InSlot(player);
            // A non-coin item in the slot counts as 0.
            return (slot != null && Topology.IsCoins(slot) ? slot.m_stack : 0) + Purse(player);
        }

        /// <summary>Remove purse coins up to <paramref name="amount"/>;
        /// returns how much was actually taken.</summary>
        internal static int TakeFromPurse(Player player, int amount)
        {
            int purse = Purse(player);
            // Negative requests take nothing. With 50 in the purse, asking for 80 takes 50 and
            // leaves 0.
            int take = Mathf.Min(purse, Mathf.Max(0, amount));
            SetPurse(player, purse - take);
            return take;
        }

        /// <summary>Keep the coins slot honest: anything in it besides coins is
        /// moved out when a grid cell is free, coin stacks in the carry grid
        /// are stored into the slot (overflow to the purse), and the slot is
        /// topped up from the purse.</summary>
        internal static void Tick(Player player)
        {
            if (Time.unscaledTime < s_next || !Equipment.IsLocalReady(player) || player.IsDead())
            {
                return;
            }
            s_next = Time.unscaledTime + 0.25f;

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData slot = InSlot(player);

            // A foreign item in the slot ends the tick. It is moved out only when a grid cell is
            // free; otherwise it stays and later ticks try again.
            if (slot != null && !Topology.IsCoins(slot))
            {
                if (Topology.FindFreeGridCell(player).x >= 0)
                {
                    Equipment.TakeOut(player, slot);
                }
                return;
            }

            // The stack being dragged in the inventory screen is never merged into or topped up.
            ItemDrop.ItemData drag = InventoryGui.instance != null
                ? Access.DragItem(InventoryGui.instance)
                : null;
            bool changed = false;

            // Coin stacks in the carry grid go into the slot; what doesn't
            // fit there goes into the purse. Dragged items and rows below
            // the grid stay untouched.
            if (Plugin.AutoStoreCoins.Value && (slot == null || slot != drag))
            {
                int gridRows = Topology.GridRows(player);
                // The list is copied with ToArray because RemoveItem changes it inside the loop.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                {
                    if (item == slot || item == drag || item.m_gridPos.y >= gridRows)
                    {
                        continue;
                    }
                    if (!Topology.IsCoins(item))
                    {
                        continue;
                    }
                    // With the slot empty, the first grid coin stack is moved into the slot's cell
                    // and becomes the slot stack, and later stacks merge into it.
                    if (slot == null)
                    {
                        item.m_gridPos = Topology.Cell(player, GearSlot.Coins);
                        slot = item;
                    }
                    else
                    {
                        // Example: a slot holding 950 of a 1000 maximum and a grid stack of 120
                        // give moved = min(50, 120) = 50. The slot reaches 1000, the purse gains
                        // 70, and the grid stack is removed.
                        int moved = Mathf.Min(Mathf.Max(0, slot.m_shared.m_maxStackSize - slot.m_stack), item.m_stack);
                        slot.m_stack += moved;
                        SetPurse(player, Purse(player) + item.m_stack - moved);
                        inventory.RemoveItem(item);
                    }
                    changed = true;
                }
            }

            // Runs even when auto-storing is off, so the purse keeps refilling the slot.
            changed |= TopUp(player, inventory, slot, drag);

            if (changed)
            {
                // Reported once, after all merges and the top-up.
                Access.Changed(inventory);
            }
        }

        /// <summary>Fill the slot up to a full stack from the purse, creating
        /// a coin stack in the slot's cell when it is empty.</summary>
        private static bool TopUp(Player player, Inventory inventory, ItemDrop.ItemData slot, ItemDrop.ItemData drag)
        {
            int purse = Purse(player);
            // Nothing happens with an empty purse or while the slot stack is being dragged.
            if (purse <= 0 || slot != null && slot == drag)
            {
                return false;
            }

            if (slot != null)
            {
                int room = slot.m_shared.m_maxStackSize - slot.m_stack;
                if (room <= 0)
                {
                    return false;
                }
                int added = Mathf.Min(room, purse);
                slot.m_stack += added;
                SetPurse(player, purse - added);
                return true;
            }

            // With the slot empty, a new stack is cloned from the coin prefab's item data and
            // added at the slot's cell. The purse is reduced only when the add succeeds.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return false;
            }

            ItemDrop.ItemData coins = drop.m_itemData.Clone();
            coins.m_dropPrefab = prefab;
            // Example: a purse of 1500 with a 1000 maximum stack creates a stack of 1000 and
            // leaves 500 in the purse.
            int amount = Mathf.Min(purse, coins.m_shared.m_maxStackSize);
            coins.m_stack = amount;
            Vector2i cell = Topology.Cell(player, GearSlot.Coins);
            if (!Access.AddItemAt(inventory, coins, amount, cell.x, cell.y))
            {
                return false;
            }
            SetPurse(player, purse - amount);
            return true;
        }
    }

    /// <summary>Coin counts of the local inventory include the purse.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    internal static class Inventory_CountItems_Purse_Patch
    {
        /// <summary>
        /// Adds the purse only for the coin item name, only in the local player's inventory and
        /// only once that player is ready. Other counts are unchanged.
        /// </summary>
        private static void Postfix(Inventory __instance, string name, ref int __result)
        {
            if (name == Topology.CoinsName && Topology.IsLocalInventory(__instance) && GearholdState.IsReady(Player.m_localPlayer))
            {
                __result += Coins.Purse(Player.m_localPlayer);
            }
        }
    }

    /// <summary>Payouts take from the purse whatever the carried coins
    /// can't cover.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new System.Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class Inventory_RemoveItem_Purse_Patch
    {
        // Counts every coin stack in this inventory. When the request exceeds them, the purse pays
        // the shortfall and amount shrinks by what it gave. Example: carrying 30 and asking for
        // 100 with 50 in the purse, the purse gives 50 and the original method is asked for 50.
        private static void Prefix(Inventory __instance, string name, ref int amount)
        {
            Player player = Player.m_localPlayer;
            if (name != Topology.CoinsName || !Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player))
            {
                return;
            }
            int carried = 0;
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                if (Topology.IsCoins(item))
                {
                    carried += item.m_stack;
                }
            }
            if (amount > carried)
            {
                amount -= Coins.TakeFromPurse(player, amount - carried);
            }
        }
    }

    /// <summary>The coins slot's stack weighs nothing.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))]
    internal static class Inventory_UpdateTotalWeight_Coins_Patch
    {
        /// <summary>
        /// Reference to the inventory's private total-weight field, written in place after the
        /// original recomputes it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, float> s_totalWeight =
            AccessTools.FieldRefAccess<Inventory, float>("m_totalWeight");

        private static void Postfix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player))
            {
                return;
            }
            ItemDrop.ItemData slot = Coins.InSlot(player);
            if (Topology.IsCoins(slot))
            {
                // Subtracts the slot stack's weight without going below 0. The purse holds no
                // item, so it never adds weight.
                s_totalWeight(__instance) = Mathf.Max(0f, s_totalWeight(__instance) - slot.GetWeight());
            }
        }
    }
}
