/*
 * Splits the local player's inventory into a visible grid of rows and, directly below it, a block
 * of HiddenRows rows that holds gear slots; a GearSlot's integer value is its row-major index into
 * that block, Width cells per row. The grid height comes from the stored GearholdState layout, or
 * from the vanilla rows plus the configured extra rows before a layout exists. Apply works out the
 * wanted grid height, initialises or resizes the stored layout, writes it back and then sets the
 * inventory and GUI sizes, while KeepHeight later restores the height if something else changed
 * it. Hidden rows have two coordinate forms: display rows just under the grid, and logical rows
 * starting at LogicalHiddenBase. ToLogical and FromLogical convert between the two using the
 * current grid height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BraneNo.Core
{
    /// <summary>
    /// Layout of the player inventory: the ordinary grid rows on top, then a
    /// fixed block of hidden gear-slot rows below them.
    /// </summary>
    internal static class Topology
    {
        /// <summary>
        /// Column count of the hidden block; slot index i sits at column i % Width and at hidden
        /// row i / Width.
        /// </summary>
        internal const int Width = 8;
        internal const int SetCount = 3;
        internal const int VanillaRows = 4;
        internal const int DefaultExtraRows = 3;
        internal const int MaxExtraRows = 5;
        internal const int HiddenRows = 4;
        internal const int QuickslotCount = 8;
        /// <summary>
        /// Logical row of the first hidden row, so hidden row r is stored at y = 200 + r no matter
        /// how tall the grid is.
        /// </summary>
        internal const int LogicalHiddenBase = 200;
        internal const string CoinsName = "$item_coins";
        internal const int AmmoSlotCount = 3;
        internal const int FoodSlotCount = 3;
        internal const int MeadSlotCount = 3;
        // Height checks are throttled to once a second.
        private static float s_nextHeightCheck;

        /// <summary>
        /// Only a reference match with the local player's own inventory counts; a null player or a
        /// null inventory gives false.
        /// </summary>
        internal static bool IsLocalInventory(Inventory inventory)
        {
            Player player = Player.m_localPlayer;

            return player != null && inventory != null
                && ReferenceEquals(player.GetInventory(), inventory);
        }

        /// <summary>Current height of the player's ordinary inventory grid.</summary>
        internal static int GridRows(Player player)
        {
            // A stored height of 0 or less means Apply has not initialised the layout yet, so the
            // configured default is used instead.
            int rows = GearholdState.ReadState(player).GridRows;
            return rows > 0 ? rows : VanillaRows + Plugin.ExtraRows.Value;
        }

        /// <summary>Gear slots live only below the grid, except the coins cell.</summary>
        internal static bool IsSetOwned(Player player, Vector2i pos)
        {
            // Every cell on or below the first hidden row belongs to the set, except column Width
            // - 2 of that first row: with a grid of 7, (6,7) gives false, (5,7) gives true and
            // (6,8) gives true.
            int grid = GridRows(player);
            return pos.y >= grid && (pos.y != grid || pos.x != Width - 2);
        }

        internal static bool IsCoins(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared.m_name == CoinsName;
        }

        internal static Vector2i Cell(Player player, GearSlot slot)
        {
            // Example: a slot with value 10 and a grid of 7 rows maps to column 10 % 8 = 2 and row
            // 7 + 1 = 8.
            int i = (int)slot;
            return new Vector2i(i % Width, GridRows(player) + i / Width);
        }

        internal static GearSlot QuickSlot(int number)
        {
            // number is a zero-based offset, so 0 gives Quick1; this relies on the quickslots
            // having consecutive enum values.
            return GearSlot.Quick1 + number;
        }

        internal static GearSlot? SlotFor(ItemDrop.ItemData item)
        {
            // Only armour, shield and ammo types have a natural slot; weapons, consumables and
            // every other type give null.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    return GearSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:
                    return GearSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs:
                    return GearSlot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return GearSlot.Shoulder;
                case ItemDrop.ItemData.ItemType.Utility:
                    return GearSlot.Utility;
                case ItemDrop.ItemData.ItemType.Trinket:
                    return GearSlot.Trinket;
                case ItemDrop.ItemData.ItemType.Shield:
                    return GearSlot.Shield;
                case ItemDrop.ItemData.ItemType.Ammo:
                    return GearSlot.Ammo; // first slot; more via accepts rule
                default:
                    return null;
            }
        }

        internal static bool IsArmorSlot(GearSlot slot)
        {
            // Relies on enum order: every slot whose value is at or below Trinket counts as
            // armour.
            return slot <= GearSlot.Trinket;
        }

        // Extra ammo slots.
        internal static GearSlot AmmoSlot(int number)
        {
            // number is a zero-based offset from Ammo, so AmmoSlot(0) is the first ammo slot.
            return GearSlot.Ammo + number;
        }

        internal static bool IsAmmoSlot(GearSlot slot)
        {
            return slot >= GearSlot.Ammo && slot <= GearSlot.Ammo3;
        }

        // Optional extra trinket and utility slots, enabled by config.
        internal static bool IsExtraTrinketSlot(GearSlot slot)
        {
            return slot == GearSlot.Trinket2 || slot == GearSlot.Trinket3;
        }

        internal static bool IsExtraUtilitySlot(GearSlot slot)
        {
            return slot == GearSlot.Utility2 || slot == GearSlot.Utility3;
        }

        internal static bool IsExtraSlot(GearSlot slot)
        {
            return IsExtraTrinketSlot(slot) || IsExtraUtilitySlot(slot);
        }

        internal static bool IsUtilitySlot(GearSlot slot)
        {
            return slot == GearSlot.Utility || IsExtraUtilitySlot(slot);
        }

        internal static ItemDrop.ItemData.ItemType ExtraType(GearSlot slot)
        {
            // Any slot that is not an extra utility slot yields Trinket, including slots that are
            // not extra slots at all.
            return IsExtraUtilitySlot(slot)
                ? ItemDrop.ItemData.ItemType.Utility
                : ItemDrop.ItemData.ItemType.Trinket;
        }

        internal static bool IsEnabled(GearSlot slot)
        {
            // Extra trinket and utility slots unlock as the configured count rises (Trinket2 needs
            // at least 2, Trinket3 at least 3), the holster follows its own switch, and all other
            // slots are always enabled.
            switch (slot)
            {
                case GearSlot.Trinket2:
                    return Plugin.TrinketSlots.Value >= 2;
                case GearSlot.Trinket3:
                    return Plugin.TrinketSlots.Value >= 3;
                case GearSlot.Utility2:
                    return Plugin.UtilitySlots.Value >= 2;
                case GearSlot.Utility3:
                    return Plugin.UtilitySlots.Value >= 3;
                case GearSlot.Holster:
                    return Plugin.EnableWeapon2.Value;
                default:
                    return true;
            }
        }

        internal static readonly GearSlot[] ExtraSlots =
        {
            GearSlot.Trinket2, GearSlot.Trinket3,
            GearSlot.Utility2, GearSlot.Utility3
        };

        internal static bool IsTrinketSlot(GearSlot slot)
        {
            return slot == GearSlot.Trinket || IsExtraTrinketSlot(slot);
        }

        internal static bool IsFoodSlot(GearSlot slot)
        {
            return slot >= GearSlot.Food1 && slot <= GearSlot.Food3;
        }

        internal static bool IsMeadSlot(GearSlot slot)
        {
            return slot >= GearSlot.Mead1 && slot <= GearSlot.Mead3;
        }

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            // Counts as food when it is a consumable with any positive health, stamina or eitr
            // value.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f
                    || item.m_shared.m_foodEitr > 0f);
        }

        internal static bool IsMead(ItemDrop.ItemData item)
        {
            // Food is tested first, so a consumable that has both food values and a status effect
            // is food and never mead.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && !IsFood(item) && item.m_shared.m_consumeStatusEffect != null;
        }

        // The optional back slot holds a weapon for mid-fight swaps.
        internal static bool IsHolsterWeapon(ItemDrop.ItemData item)
        {
            // The null-conditional chain turns a null item or a null m_shared into no type, which
            // gives false.
            ItemDrop.ItemData.ItemType? type = item?.m_shared?.m_itemType;

            if (type.HasValue)
            {
                switch (type.Value)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The order of the tests matters. After the holster, food and mead checks, any slot at or
        /// after Quick1 accepts every item, and only then are coins, trinket, utility and ammo
        /// checked.
        /// </summary>
        internal static bool Accepts(GearSlot slot, ItemDrop.ItemData item)
        {
            if (slot == GearSlot.Holster)
            {
                return Plugin.EnableWeapon2.Value && IsHolsterWeapon(item);
            }

            if (IsFoodSlot(slot))
            {
                return IsFood(item);
            }

            if (IsMeadSlot(slot))
            {
                return IsMead(item);
            }

            if (slot >= GearSlot.Quick1)
            {
                return true; // any item can live on a quickslot
            }

            if (slot == GearSlot.Coins)
            {
                return IsCoins(item);
            }

            if (IsTrinketSlot(slot))
            {
                return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
            }

            if (IsUtilitySlot(slot))
            {
                return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
            }

            if (IsAmmoSlot(slot))
            {
                return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
            }

            // Remaining slots (armour and shield) take only an item whose natural slot is exactly
            // this one.
            GearSlot? natural = SlotFor(item);

            return natural.HasValue && natural.Value == slot;
        }

        /// <summary>Returns the gear slot displayed at a logical position.</summary>
        internal static GearSlot? SlotAt(Player player, Vector2i pos)
        {
            // Rows outside the hidden block give null; x is not range-checked here, so
            // Enum.IsDefined is the only filter on the index.
            int grid = GridRows(player);

            if (pos.y < grid || pos.y >= grid + HiddenRows)
            {
                return null;
            }

            // Example: a grid of 7 and position (3,9) give index (9 - 7) * 8 + 3 = 19, which is
            // returned only if 19 is a defined slot.
            int index = (pos.y - grid) * Width + pos.x;

            return Enum.IsDefined(typeof(GearSlot), index) ? (GearSlot)index : (GearSlot?)null;
        }

        /// <summary>
        /// Converts display/adapter coordinates to vanilla inventory storage.
        /// Gearhold's policy storage uses 200..203.
        /// </summary>
        internal static Vector2i ToLogical(Player player, Vector2i pos)
        {
            int grid = GridRows(player);
            // Grid rows pass through unchanged; with a grid of 7, display (2,8) becomes logical
            // (2,201).
            return pos.y < grid ? pos : new Vector2i(pos.x, LogicalHiddenBase + pos.y - grid);
        }

        internal static Vector2i FromLogical(Player player, Vector2i pos)
        {
            // Inverse of ToLogical for the current grid height: with a grid of 7, logical (2,201)
            // becomes (2,8).
            return pos.y < LogicalHiddenBase ? pos : new Vector2i(pos.x, GridRows(player) + pos.y - LogicalHiddenBase);
        }

        internal static bool IsSlotRecord(Vector2i logical)
        {
            // True only inside the 8 × HiddenRows block at logical rows 200 and up, not at block
            // index Width - 2, and only for a defined slot; for example (6,200) has index 6 and is
            // rejected.
            int index = (logical.y - LogicalHiddenBase) * Width + logical.x;

            return logical.x >= 0 && logical.x < Width
                && logical.y >= LogicalHiddenBase && logical.y < LogicalHiddenBase + HiddenRows
                && index != Width - 2 && Enum.IsDefined(typeof(GearSlot), index);
        }

        // Purchased rows raise our height above the default;
        // they are stored as unique key "invrows".
        private static int PurchasedRows(Player player)
        {
            // The stored value is a total row count that is capped at 9 before the vanilla rows
            // are subtracted: "6" gives 2, "12" gives 5, "3" gives 0, and a missing or unparsable
            // value gives 0.
            if (player.TryGetUniqueKeyValue("invrows", out string raw)
                && int.TryParse(raw, out int rows))
            {
                return Math.Max(0, Math.Min(9, rows) - VanillaRows);
            }

            return 0;
        }

        internal static void Apply(Player player)
        {
            // Layout changes apply only to the local player.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            GearholdState.State layout = GearholdState.ReadState(player);
            int desiredGrid = VanillaRows + Plugin.ExtraRows.Value + PurchasedRows(player);

            // used is the highest occupied row plus one, or 0 when the inventory is empty; for
            // example, an item on row 8 with a desired grid of 7 gives an initial grid of 9.
            if (layout.GridRows <= 0)
            {
                // First run: anything already sitting above the preferred
                // band must fit the inventory; never move items unasked.
                int used = inventory.GetAllItems().Select(i => i.m_gridPos.y + 1)
                    .DefaultIfEmpty(0).Max();

                layout.GridRows = Math.Max(desiredGrid, used);
                Plugin.Log.LogInfo(
                    "Gearhold layout initialised: " + layout.GridRows + " inventory rows.");
            }

            // The hidden block is always HiddenRows tall, also for older layouts.
            layout.HiddenRows = HiddenRows;

            // When a resize is refused, the layout keeps its old GridRows, and that value is still
            // written and applied below.
            if (layout.GridRows != desiredGrid)
            {
                if (TryResize(player, ref layout, desiredGrid, out string reason))
                {
                    Plugin.Log.LogInfo(
                        "Gearhold layout changed: " + layout.GridRows + " inventory rows.");
                }
                else
                {
                    Plugin.Log.LogWarning("Gearhold layout change refused: " + reason);
                    player.Message(MessageHud.MessageType.Center,
                        "Gearhold: rows not changed – " + reason,
                        0, null, false);
                }
            }

            // The state is saved before the height changes, so GridRows read later already matches
            // the new height.
            GearholdState.WriteState(player, layout);
            int total = layout.GridRows + HiddenRows;
            // The height is changed only when it differs, and every change is followed by
            // Access.Changed.
            if (inventory.GetHeight() != total)
            {
                inventory.SetHeight(total);
                Access.Changed(inventory);
            }

            // Also refresh vanilla's size clamp immediately. The periodic
            // KeepHeight path can defer for up to a second, during which
            // passive return/pickup handlers otherwise use the old height.
            if (InventoryGui.instance != null)
            {
                // The GUI is given only the grid rows, not grid plus hidden rows.
                InventoryGui.instance.SetInventorySize(layout.GridRows);
            }
        }

        // Some mods grow/shrink a shared inventory by changing its height;
        // put ours back.
        internal static void KeepHeight(Player player)
        {
            // The throttle uses unscaled time and a single static timestamp, so it is shared by
            // all callers.
            if (Time.unscaledTime < s_nextHeightCheck)
            {
                return;
            }

            s_nextHeightCheck = Time.unscaledTime + 1f;
            GearholdState.State layout = GearholdState.ReadState(player);
            Inventory inventory = player.GetInventory();
            int total = layout.GridRows + HiddenRows;

            // Nothing is done before the layout exists or when the height is already correct.
            if (layout.GridRows <= 0 || inventory.GetHeight() == total)
            {
                return;
            }

            // Restoring the height while items sit past the target would leave them outside the
            // inventory.
            if (inventory.GetAllItems().Any(i => i.m_gridPos.y >= total))
            {
                return; // let the owning mod tidy up before shrinking
            }

            Plugin.Log.LogInfo("Inventory height was changed to " + inventory.GetHeight()
                + " by another mod; Gearhold sets it back to " + total + ".");

            inventory.SetHeight(total);
            Access.Changed(inventory);

            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.SetInventorySize(layout.GridRows);
            }
        }

        /// <summary>
        /// Growing always succeeds, and shrinking is refused only when an item lies in the rows
        /// being removed, [newGrid, oldGrid). On success every item at or below the old grid moves
        /// by newGrid - oldGrid, so the hidden block follows the grid edge; for example, old 7 and
        /// new 9 move (3,8) to (3,10). The state changes only on success.
        /// </summary>
        private static bool TryResize(Player player, ref GearholdState.State state,
            int newGrid, out string reason)
        {
            reason = null;
            int oldGrid = state.GridRows;
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();

            if (newGrid < oldGrid && items.Any(
                i => i.m_gridPos.y >= newGrid && i.m_gridPos.y < oldGrid))
            {
                // The row numbers in the message are one-based: newGrid 5 and oldGrid 7 read "row
                // 6–7".
                reason = "row " + (newGrid + 1) + "–" + oldGrid + " still holds items";
                return false;
            }

            foreach (ItemDrop.ItemData item in items)
            {
                if (item.m_gridPos.y >= oldGrid)
                {
                    // Hidden slots keep their x; only the block moves down/up.
                    item.m_gridPos = new Vector2i(item.m_gridPos.x,
                        item.m_gridPos.y - oldGrid + newGrid);
                }
            }

            state.GridRows = newGrid;

            return true;
        }

        /// <summary>First free cell in rows [from, toExclusive); (-1,-1) if full.</summary>
        internal static Vector2i FindFree(Inventory inventory, int fromRow,
            int toRowExclusive, bool topDown)
        {
            // Rows are scanned top-down or bottom-up and each row left to right, using the
            // inventory's own width; an empty or reversed range returns (-1,-1) right away.
            int width = inventory.GetWidth();
            int rows = toRowExclusive - fromRow;

            for (int r = 0; r < rows; r++)
            {
                int y = topDown ? fromRow + r : toRowExclusive - 1 - r;

                for (int x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        internal static Vector2i FindFreeGridCell(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Rows 1 to grid-1 are searched first, and row 0 only when those are full; the result
            // is (-1,-1) when the whole grid is full.
            Vector2i pos = FindFree(inventory, 1, GridRows(player), true);

            return pos.x >= 0 ? pos : FindFree(inventory, 0, 1, true);
        }

        /// <summary>Free cells in the ordinary inventory area (rows 0..grid-1).</summary>
        internal static int FreeVisibleCells(Player player)
        {
            Inventory inventory = player.GetInventory();
            int grid = GridRows(player);
            // Each item is counted as one cell; Math.Max keeps the result from going negative if
            // more items than cells are counted.
            int used = inventory.GetAllItems().Count(i => i.m_gridPos.y < grid);

            return Math.Max(0, grid * inventory.GetWidth() - used);
        }
    }
}
