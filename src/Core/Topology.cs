using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.Core;

/// <summary>Where every gear slot lives in the player grid.</summary>
internal static class Topology
{
    // Layout constants
    internal const int Width = 8;
    internal const int SetCount = 3;
    internal const int VanillaRows = 4;
    internal const int DefaultExtraRows = 3;
    internal const int MaxExtraRows = 5;
    internal const int HiddenRows = 6;
    internal const int QuickslotCount = 8;
    internal const int LogicalHiddenBase = 200;
    internal const string CoinsName = "$item_coins";

    internal const int AmmoSlotCount = 3;

    // Custom utility slots: up to nine user-defined prefab whitelists.
    internal const int CustomSlotCount = 9;

    internal const int FoodSlotCount = 3;
    internal const int MeadSlotCount = 3;

    /// <summary>Rows of the visible grid: the stored value, or the configured request while none
    /// is stored yet.</summary>
    internal static int GridRows(Player player)
    {
        int stored = GearholdState.ReadState(player).GridRows;
        return stored > 0 ? stored : VanillaRows + Plugin.ExtraRows.Value;
    }

    internal static bool IsSetOwned(Player player, Vector2i pos)
    {
        int grid = GridRows(player);
        // The cell at column 6 of the first hidden row is never set-owned; IsSlotRecord excludes
        // the same index 6.
        return pos.y >= grid && !(pos.y == grid && pos.x == (int)GearSlot.Coins); // the coin slot belongs to no set
    }

    internal static bool IsLocalInventory(Inventory inventory)
    {
        Player local = Player.m_localPlayer;
        return local != null && inventory != null && local.GetInventory() == inventory;
    }

    internal static bool IsCoins(ItemDrop.ItemData item) => item != null && item.m_shared.m_name == CoinsName;

    internal static Vector2i Cell(Player player, GearSlot slot)
    {
        int index = (int)slot;
        // Slot numbers run row by row under the grid. With 7 grid rows, slot index 13 sits at (5,
        // 8).
        return new Vector2i(index % Width, GridRows(player) + index / Width);
    }

    /// <summary>
    /// The number is zero-based, so 0 gives Quick1. The caller keeps it below QuickslotCount.
    /// </summary>
    internal static GearSlot QuickSlot(int number) => (GearSlot)((int)GearSlot.Quick1 + number);

    internal static GearSlot? SlotFor(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return GearSlot.Helmet;
            case ItemDrop.ItemData.ItemType.Chest: return GearSlot.Chest;
            case ItemDrop.ItemData.ItemType.Legs: return GearSlot.Legs;
            case ItemDrop.ItemData.ItemType.Shoulder: return GearSlot.Shoulder;
            case ItemDrop.ItemData.ItemType.Utility: return GearSlot.Utility;
            case ItemDrop.ItemData.ItemType.Trinket: return GearSlot.Trinket;
            case ItemDrop.ItemData.ItemType.Shield: return GearSlot.Shield;
            case ItemDrop.ItemData.ItemType.Ammo: return GearSlot.Ammo;
            default: return null;
        }
    }

    /// <summary>
    /// This relies on enum order: every armour slot must be declared at or before Shield.
    /// </summary>
    internal static bool IsArmorSlot(GearSlot slot) => slot <= GearSlot.Shield && slot != GearSlot.Coins;

    /// <summary>
    /// The number is zero-based, so 0 gives Ammo1.
    /// </summary>
    internal static GearSlot AmmoSlot(int number) => (GearSlot)((int)GearSlot.Ammo + number);

    internal static bool IsAmmoSlot(GearSlot slot) => slot >= GearSlot.Ammo && slot <= GearSlot.Ammo3;

    internal static bool IsExtraTrinketSlot(GearSlot slot) => slot == GearSlot.Trinket2 || slot == GearSlot.Trinket3;
    internal static bool IsExtraUtilitySlot(GearSlot slot) => slot == GearSlot.Utility2 || slot == GearSlot.Utility3;
    internal static bool IsExtraSlot(GearSlot slot) => IsExtraTrinketSlot(slot) || IsExtraUtilitySlot(slot);
    internal static bool IsUtilitySlot(GearSlot slot) => slot == GearSlot.Utility || IsExtraUtilitySlot(slot);
    internal static ItemDrop.ItemData.ItemType ExtraType(GearSlot slot)
        => IsExtraUtilitySlot(slot) ? ItemDrop.ItemData.ItemType.Utility : ItemDrop.ItemData.ItemType.Trinket;

    /// <summary>Whether a slot accepts items at all (extra trinket slots can be unowned).</summary>
    internal static bool IsEnabled(GearSlot slot) => slot switch
    {
        GearSlot.Trinket2 => Plugin.TrinketSlots.Value >= 2,
        GearSlot.Trinket3 => Plugin.TrinketSlots.Value >= 3,
        GearSlot.Utility2 => Plugin.UtilitySlots.Value >= 2,
        GearSlot.Utility3 => Plugin.UtilitySlots.Value >= 3,
        GearSlot.Holster => Plugin.EnableWeapon2.Value,
        >= GearSlot.Custom1 and <= GearSlot.Custom9 => CustomPrefabs(slot).Count > 0,
        _ when IsFoodSlot(slot) => (int)slot - (int)GearSlot.Food1 < Plugin.FoodSlots.Value,
        _ when IsMeadSlot(slot) => (int)slot - (int)GearSlot.Mead1 < Plugin.MeadSlots.Value,
        _ => slot < GearSlot.Quick1 || slot > GearSlot.Quick8 || slot - GearSlot.Quick1 < Plugin.QuickslotCount.Value,
    };

    internal static bool IsTrinketSlot(GearSlot slot) => slot == GearSlot.Trinket || IsExtraTrinketSlot(slot);

    internal static readonly GearSlot[] CountedSlots =
    {
        GearSlot.Trinket2, GearSlot.Trinket3,
        GearSlot.Utility2, GearSlot.Utility3,
        GearSlot.Food1, GearSlot.Food2, GearSlot.Food3,
        GearSlot.Mead1, GearSlot.Mead2, GearSlot.Mead3,
        GearSlot.Quick1, GearSlot.Quick2, GearSlot.Quick3, GearSlot.Quick4,
        GearSlot.Quick5, GearSlot.Quick6, GearSlot.Quick7, GearSlot.Quick8,
    };

    internal static readonly GearSlot[] ExtraSlots =
    {
        GearSlot.Trinket2, GearSlot.Trinket3, GearSlot.Utility2, GearSlot.Utility3,
    };

    /// <summary>Label for a custom slot. A placed item shows its own name; an empty slot names its
    /// first prefab and how many more it accepts.</summary>
    internal static string CustomLabel(GearSlot slot, ItemDrop.ItemData held)
    {
        if (held != null)
        {
            return Localization.instance.Localize(held.m_shared.m_name);
        }

        HashSet<string> prefabs = CustomPrefabs(slot);
        if (prefabs.Count == 0 || ObjectDB.instance == null)
        {
            // The fallback label is one-based, so Custom1 shows as "Custom 1".
            return "Custom " + ((int)slot - (int)GearSlot.Custom1 + 1);
        }

        // HashSet enumeration order is not defined, so this need not be the prefab written first
        // in the config.
        string first = prefabs.First();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(first);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : first;
        // With three prefabs the label reads "Name +2".
        return prefabs.Count > 1 ? name + " +" + (prefabs.Count - 1) : name;
    }

    internal static bool IsCustomSlot(GearSlot slot) => slot >= GearSlot.Custom1 && slot <= GearSlot.Custom9;

    private static readonly string[] s_customRaw = new string[CustomSlotCount];
    private static readonly HashSet<string>[] s_customSets = new HashSet<string>[CustomSlotCount];

    /// <summary>Parsed whitelist of one custom slot (cached until its config string changes).</summary>
    internal static HashSet<string> CustomPrefabs(GearSlot slot)
    {
        int number = (int)slot - (int)GearSlot.Custom1;
        // A missing config entry counts as an empty whitelist, which also disables the slot in
        // IsEnabled.
        string raw = Plugin.CustomSlotPrefabs[number]?.Value ?? "";
        // The list is parsed again only when the config text changes. "A, b;;C" gives {A, b, C},
        // and "a" and "A" collapse because the comparer ignores case.
        if (s_customSets[number] == null || s_customRaw[number] != raw)
        {
            s_customRaw[number] = raw;
            s_customSets[number] = new HashSet<string>(
                raw.Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        return s_customSets[number];
    }

    internal static bool IsFoodSlot(GearSlot slot) => slot >= GearSlot.Food1 && slot <= GearSlot.Food3;
    internal static bool IsMeadSlot(GearSlot slot) => slot >= GearSlot.Mead1 && slot <= GearSlot.Mead3;

    /// <summary>Consumables that heal or boost – Food. Drink is Mead.</summary>
    internal static bool IsFood(ItemDrop.ItemData item)
        => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);

    internal static bool IsMead(ItemDrop.ItemData item)
        => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && !IsFood(item) && item.m_shared.m_consumeStatusEffect != null;

    /// <summary>What Wield 2 holds: one- and two-handed weapons and bows.</summary>
    internal static bool IsHolsterWeapon(ItemDrop.ItemData item)
        => item?.m_shared?.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

    /// <summary>Whether a cell may hold an item at all.</summary>
    internal static bool Accepts(GearSlot slot, ItemDrop.ItemData item)
    {
        // The Holster, custom, food and mead tests must stay ahead of the Quick1 range test below.
        // That test accepts anything at or past Quick1, so any of these slots numbered past it
        // would otherwise take every item.
        if (slot == GearSlot.Holster)
        {
            return Plugin.EnableWeapon2.Value && IsHolsterWeapon(item);
        }

        if (IsCustomSlot(slot))
        {
            // Matching is by drop prefab name, ignoring case. An item without a drop prefab is
            // never accepted.
            return item.m_dropPrefab != null && CustomPrefabs(slot).Contains(item.m_dropPrefab.name);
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
            return true; // inventory: anything goes
        }

        if (slot == GearSlot.Coins)
        {
            return IsCoins(item);
        }

        if (IsTrinketSlot(slot))
        {
            // Any trinket goes where trinkets go (extra slots included).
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

        // Only the plain armour slots are left by this point. The extra trinket and utility slots
        // were handled above, because SlotFor maps every trinket to Trinket and every utility item
        // to Utility.
        GearSlot? own = SlotFor(item);
        return own == slot;
    }

    /// <summary>
    /// Turns a local inventory position into a gear slot (null inside the visible grid).
    /// </summary>
    internal static GearSlot? SlotAt(Player player, Vector2i pos)
    {
        int grid = GridRows(player);
        // Hidden rows span [grid, grid + HiddenRows). Anything outside that range is not a slot.
        if (pos.y < grid || pos.y >= grid + HiddenRows)
        {
            return null;
        }

        // With 7 grid rows, (3, 8) gives index 11. The index is returned only if GearSlot defines
        // that value.
        int index = (pos.y - grid) * Width + pos.x;
        return Enum.IsDefined(typeof(GearSlot), index) ? (GearSlot)index : null;
    }

    /// <summary>
    /// Visible positions stay visible; hidden set rows are shifted to 200+ so real inventory items
    /// can share Player.m_inventory without ever landing in (or overlapping) the hidden rows.
    /// </summary>
    internal static Vector2i ToLogical(Player player, Vector2i pos)
    {
        int grid = GridRows(player);
        // Hidden records are stored relative to row 200, so a grid resize never changes their
        // logical position. With 7 grid rows, (2, 9) becomes (2, 201).
        return pos.y < grid ? pos : new Vector2i(pos.x, LogicalHiddenBase + pos.y - grid);
    }

    internal static Vector2i FromLogical(Player player, Vector2i pos)
    {
        return pos.y < LogicalHiddenBase ? pos : new Vector2i(pos.x, GridRows(player) + pos.y - LogicalHiddenBase);
    }

    internal static bool IsSlotRecord(Vector2i logical)
    {
        // The index is computed before the bounds are checked, but it is only used once the bounds
        // hold.
        int index = (logical.y - LogicalHiddenBase) * Width + logical.x;
        return logical.x >= 0 && logical.x < Width
            && logical.y >= LogicalHiddenBase && logical.y < LogicalHiddenBase + HiddenRows
            && index != (int)GearSlot.Coins && Enum.IsDefined(typeof(GearSlot), index);
    }

    /// <summary>Rows bought through the shared "invrows" key that inventory expansion mods use,
    /// capped at the maximum row count.</summary>
    private static int PurchasedRows(Player player)
    {
        if (player.TryGetUniqueKeyValue("invrows", out string rows) && int.TryParse(rows, out int extra))
        {
            // The stored value is a total row count, capped at 9 (4 + 5). "7" gives 3 bought rows,
            // "12" gives 5, "2" gives 0, and an unparseable value gives 0.
            return Math.Max(0, Math.Min(VanillaRows + MaxExtraRows, extra) - VanillaRows);
        }

        return 0;
    }

    /// <summary>Sets the player's inventory size (base rows + request + bought) plus the hidden
    /// rows. When rows would be removed while they still hold items, the height stays and the
    /// player is told why.</summary>
    internal static void Apply(Player player)
    {
        // Only the local player's layout is stored or applied.
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }

        Inventory inventory = player.GetInventory();
        GearholdState.State state = GearholdState.ReadState(player);
        int purchased = PurchasedRows(player);
        int wanted = VanillaRows + Plugin.ExtraRows.Value + purchased;

        if (state.GridRows <= 0)
        {
            // First local use: adopt the request, never below the highest occupied row.
            int maxRow = inventory.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max();
            state.GridRows = Math.Max(wanted, maxRow);
            Plugin.Log.LogInfo($"Gearhold layout initialised: {state.GridRows} inventory rows.");
        }

        state.HiddenRows = HiddenRows;
        // This can also hold right after initialisation, when occupied rows pushed GridRows above
        // the request. The shrink is then tried and refused while those rows hold items.
        if (state.GridRows != wanted)
        {
            // Row changes only go through while the removed rows are empty.
            if (TryResize(player, ref state, wanted, out string refused))
            {
                Plugin.Log.LogInfo($"Gearhold layout changed: {state.GridRows} inventory rows.");
            }
            else
            {
                Plugin.Log.LogWarning($"Gearhold layout change refused: {refused}");
                player.Message(MessageHud.MessageType.Center, $"Gearhold: rows not changed – {refused}");
            }
        }

        // The state is written even when a resize was refused, so the first-use row count and
        // HiddenRows persist.
        GearholdState.WriteState(player, state);

        int totalHeight = state.GridRows + HiddenRows;
        if (inventory.GetHeight() != totalHeight)
        {
            inventory.SetHeight(totalHeight);
            Access.Changed(inventory);
        }

        if (InventoryGui.instance != null)
        {
            // The GUI is sized to the grid rows alone, not the total height.
            InventoryGui.instance.SetInventorySize(state.GridRows);
        }
    }

    /// <summary>Puts the inventory back to the stored row height if another mod changed it.</summary>
    private static float s_nextHeightCheck;

    internal static void KeepHeight(Player player)
    {
        // Unscaled time keeps the check running while the game's time scale is zero.
        if (Time.unscaledTime < s_nextHeightCheck)
        {
            return; // the height is nearly always correct; no need to test it every frame
        }

        s_nextHeightCheck = Time.unscaledTime + 1f;

        GearholdState.State state = GearholdState.ReadState(player);
        Inventory inventory = player.GetInventory();
        int total = state.GridRows + HiddenRows;
        // An uninitialised layout is left to Apply.
        if (state.GridRows <= 0 || inventory.GetHeight() == total)
        {
            return;
        }

        // The height is only restored when no item lies at or beyond the restored total height.
        if (inventory.GetAllItems().Any(i => i.m_gridPos.y >= total))
        {
            return; // never cut off items that reference the rows
        }

        Plugin.Log.LogInfo($"Inventory height was changed to {inventory.GetHeight()} by another mod; Gearhold sets it back to {total}.");
        inventory.SetHeight(total);
        Access.Changed(inventory);
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.SetInventorySize(state.GridRows);
        }
    }

    private static bool TryResize(Player player, ref GearholdState.State state, int newGrid, out string reason)
    {
        reason = null;
        int oldGrid = state.GridRows;
        List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();

        // A shrink from 9 to 7 rows checks rows 7 and 8, and the message reports them one-based as
        // "row 8–9". Growing is never refused.
        if (newGrid < oldGrid && items.Any(i => i.m_gridPos.y >= newGrid && i.m_gridPos.y < oldGrid))
        {
            reason = $"row {newGrid + 1}–{oldGrid} still holds items";
            return false;
        }

        // Hidden-row items move with the grid so each keeps its slot offset. Growing from 7 to 9
        // rows moves an item at row 8 to row 10.
        foreach (ItemDrop.ItemData item in items)
        {
            if (item.m_gridPos.y >= oldGrid)
            {
                item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y - oldGrid + newGrid);
            }
        }

        // Only the passed state changes here; the caller writes it back.
        state.GridRows = newGrid;
        return true;
    }

    /// <summary>A free cell in [fromRow, toRowExclusive), scanned from the top row or the bottom row.</summary>
    internal static Vector2i FindFree(Inventory inventory, int fromRow, int toRowExclusive, bool topDown)
    {
        int width = inventory.GetWidth();
        int rows = toRowExclusive - fromRow;
        // An empty or inverted range scans nothing and returns (-1, -1). Callers test x < 0.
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

    /// <summary>Free cell in the visible grid: the rows below the first one top-down, then the
    /// first row.</summary>
    internal static Vector2i FindFreeGridCell(Player player)
    {
        Inventory inventory = player.GetInventory();
        Vector2i grid = FindFree(inventory, 1, GridRows(player), true);
        // The first row is used only once every other grid row is full. With a one-row grid the
        // first scan is empty.
        return grid.x >= 0 ? grid : FindFree(inventory, 0, 1, true);
    }

    /// <summary>Free cells in the visible grid.</summary>
    internal static int FreeVisibleCells(Player player)
    {
        Inventory inventory = player.GetInventory();
        int grid = GridRows(player);
        // Each item counts as one cell. The result is clamped so it never goes below zero.
        int used = inventory.GetAllItems().Count(i => i.m_gridPos.y < grid);
        return Math.Max(0, grid * inventory.GetWidth() - used);
    }
}
