// Stand-in for the Store & Craft mod: sorting the player's inventory (F6) and dumping it into the chest beside
// the player (F7), with the members Gearhold reaches by name.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace StoreAndCraft
{
    [BepInPlugin("com.ellenor.storeandcraft", "Store and Craft", "2.1.0")]
    public class StoreAndCraftPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || InventoryGui.IsVisible()) return;
            if (Input.GetKeyDown(KeyCode.F6)) InventorySort.SortPlayerInventory(player);
            if (Input.GetKeyDown(KeyCode.F7)) Logger.LogInfo("Stored " + InventoryDump.DumpInto(player, GameHost.Chest.GetInventory()) + " stacks");
        }
    }

    public static class InventorySort
    {
        /// <summary>Packs every unworn item, by name, row by row from the top of the inventory.</summary>
        public static void SortPlayerInventory(Player player)
        {
            Inventory inventory = player.GetInventory();
            int cell = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => !i.m_equipped).OrderBy(i => i.m_shared.m_name).ToList())
            {
                while (inventory.GetAllItems().Any(i => i.m_equipped && i.m_gridPos.y * inventory.GetWidth() + i.m_gridPos.x == cell)) cell++;
                item.m_gridPos = new Vector2i(cell % inventory.GetWidth(), cell / inventory.GetWidth());
                cell++;
            }
        }
    }

    public static class PlayerBag
    {
        /// <summary>Worn items stay with the player.</summary>
        public static bool IsDumpProtected(ItemDrop.ItemData item) => item.m_equipped;
    }

    public static class InventoryDump
    {
        public static bool ShouldDump(ItemDrop.ItemData item) => !PlayerBag.IsDumpProtected(item);

        /// <summary>Moves the stacks the chest already holds a kind of; returns how many moved.</summary>
        public static int DumpInto(Player player, Inventory chest)
        {
            Inventory inventory = player.GetInventory();
            int moved = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (!chest.ContainsItemByName(item.m_shared.m_name) || !ShouldDump(item) || !chest.AddItem(item)) continue;
                inventory.RemoveItem(item);
                moved++;
            }
            return moved;
        }
    }
}
