namespace BraneNo.Patches;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BraneNo.Core;

// When StoreAndCraft is installed, replace its player-inventory sort for the local player with
// the gear hold's own sort, which leaves equipped items where they are.
[HarmonyPatch]
internal static class StoreAndCraft_SortPlayerInventory_Patch
{
    private static MethodBase Target()
    {
        var type = AccessTools.TypeByName("StoreAndCraft.InventorySort");
        return type == null ? null : AccessTools.Method(type, "SortPlayerInventory", new[] { typeof(Player) });
    }

    /// <summary>
    /// Prepare returning false skips the patch cleanly when StoreAndCraft is not loaded.
    /// </summary>
    private static bool Prepare() => Target() != null;
    private static MethodBase TargetMethod() => Target();

    private static bool Prefix(Player player)
    {
        if (player == null || player != Player.m_localPlayer || !GearholdState.IsReady(player)) return true;
        GearholdSort.Sort(player);
        // Returning false skips StoreAndCraft's own sort; other players and the state before the
        // gear hold is ready fall through to it.
        return false;
    }
}

internal static class GearholdSort
{
    // Sort the rows from the second one down to the end of the grid: unequipped items are ordered
    // by item type, name and descending quality and packed row by row around the equipped ones.
    internal static void Sort(Player player)
    {
        var inventory = player.GetInventory();
        // Row 0 is left out of the sort.
        SortArea(inventory, 1, Topology.GridRows(player));
        Access.Changed(inventory);
    }

    private static void SortArea(Inventory inventory, int fromRow, int toRow)
    {
        int width = inventory.GetWidth();
        var items = inventory.GetAllItems().Where(i => i.m_gridPos.y >= fromRow && i.m_gridPos.y < toRow).ToList();
        var sortable = items.Where(i => !i.m_equipped).ToList();
        var fixedCells = new HashSet<int>(
            items.Where(i => i.m_equipped).Select(i => i.m_gridPos.y * width + i.m_gridPos.x));
        sortable.Sort((a, b) =>
        {
            var order = a.m_shared.m_itemType.CompareTo(b.m_shared.m_itemType);
            if (order != 0) return order;
            order = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
            // When type and name match, higher quality comes first.
            if (order == 0) return b.m_quality.CompareTo(a.m_quality);
            return order;
        });
        int cell = 0;
        foreach (var item in sortable)
        {
            while (fixedCells.Contains(fromRow * width + cell)) cell++;
            item.m_gridPos = new Vector2i(cell % width, fromRow + (cell / width));
            cell++;
        }
    }
}
