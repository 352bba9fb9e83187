/*
 * Patches a sorting method that is found by type and method name when patches are applied. Prepare
 * skips the patch entirely when either one is absent. For the local player, once ready, the prefix
 * runs GearholdSort.Sort and returns false so the original sort does not run. Other players, or a
 * player that is not ready, fall through to the original.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BraneNo.Core;

namespace BraneNo.Patches
{
    /// <summary>
    /// Soft dependency, found by reflection at patch time: when the inventory
    /// sorter ("StoreAndCraft.InventorySort") sorts the local player's
    /// inventory, Gearhold's own sort runs instead.
    /// </summary>
    [HarmonyPatch]
    internal static class StoreAndCraft_SortPlayerInventory_Patch
    {
        /// <summary>
        /// Resolves the method overload that takes a Player. Prepare and TargetMethod both use it,
        /// so they always agree on the target.
        /// </summary>
        private static MethodBase Target()
        {
            Type sortClass = AccessTools.TypeByName("StoreAndCraft.InventorySort");
            return sortClass == null ? null : AccessTools.Method(sortClass, "SortPlayerInventory", new[] { typeof(Player) });
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        private static bool Prefix(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !GearholdState.IsReady(player))
            {
                return true;
            }

            GearholdSort.Sort(player);
            return false;
        }
    }
}
