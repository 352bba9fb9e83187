namespace BraneNo.Patches;

using HarmonyLib;
using UnityEngine;
using BraneNo.Core;

// The coin pouch is self-managed, not drag-managed: coins found in the utility rows are gathered
// into the fixed coin slot, and whatever exceeds its stack size is remembered privately on the
// player as a purse and fed back into the slot as room frees up.
internal static class Coins
{
    /// <summary>
    /// The purse is stored as a decimal string in the player's custom data, so it is saved with the
    /// character.
    /// </summary>
    private const string PurseKey = "BraneNo.Purse";
    private static float s_next;

    internal static ItemDrop.ItemData InSlot(Player player)
        => Equipment.ItemIn(player, GearSlot.Coins);

    // The overflow beyond the slot's stack, kept in the player's custom data.
    internal static int Purse(Player player)
    {
        // A missing, unparseable or non-positive value all count as an empty purse.
        if (player == null || !player.m_customData.TryGetValue(PurseKey, out var raw)
            || !int.TryParse(raw, out var amount) || amount <= 0) return 0;
        return amount;
    }

    private static void SetPurse(Player player, int amount)
    {
        // The key is removed when the amount reaches zero, so an empty purse leaves nothing behind
        // in the save.
        if (amount > 0) player.m_customData[PurseKey] = amount.ToString();
        else player.m_customData.Remove(PurseKey);
    }

    internal static int Total(Player player)
    {
        var slot = InSlot(player);
        return (Topology.IsCoins(slot) ? slot.m_stack : 0) + Purse(player);
    }

    internal static int TakeFromPurse(Player player, int amount)
    {
        // Negative requests are treated as 0, and the result never exceeds the purse: asking for
        // 50 from 30 yields 30.
        int available = Purse(player), taken = Mathf.Min(available, Mathf.Max(0, amount));
        SetPurse(player, available - taken);
        return taken;
    }

    internal static void Tick(Player player)
    {
        if (Time.unscaledTime < s_next || !Equipment.IsLocalReady(player) || player.IsDead()) return;
        // Unscaled time keeps the four-per-second cadence running while the game is paused.
        s_next = Time.unscaledTime + .25f;
        var inventory = player.GetInventory();
        var slot = InSlot(player);

        // Legacy attachment: if an older save placed something other than coins here, return it to
        // the ordinary backpack rather than letting the pouch display foreign behaviour.
        if (slot != null && !Topology.IsCoins(slot))
        {
            // The foreign item is only moved out if the grid has a free cell; otherwise it stays
            // and the tick ends.
            if (Topology.FindFreeGridCell(player).x >= 0) Equipment.TakeOut(player, slot);
            return;
        }

        // Nothing is gathered while the pouch's own stack is being dragged, and the dragged item
        // itself is never touched.
        var drag = InventoryGui.instance != null ? Access.DragItem(InventoryGui.instance) : null;
        bool changed = false;
        if (Plugin.AutoStoreCoins.Value && slot != drag)
        {
            int utilityRows = Topology.GridRows(player);
            // The items are copied to an array because merged stacks are removed from the
            // inventory during the loop.
            foreach (var item in inventory.GetAllItems().ToArray())
            {
                if (item == slot || item == drag) continue;
                // Only the utility rows above the grid count; coins lower down are left where the
                // player put them.
                if (item.m_gridPos.y >= utilityRows
                    || !Topology.IsCoins(item)) continue;
                // The first loose stack found becomes the pouch itself by being moved into the
                // coin cell.
                if (slot == null) { item.m_gridPos = Topology.Cell(player, GearSlot.Coins); slot = item; changed = true; }
                else
                {
                    // With a max stack of 999 and 950 in the slot, 49 move in and the rest of a
                    // 100-coin stack goes to the purse.
                    int moved = Mathf.Min(Mathf.Max(0, slot.m_shared.m_maxStackSize - slot.m_stack), item.m_stack);
                    slot.m_stack += moved;
                    SetPurse(player, Purse(player) + item.m_stack - moved);
                    inventory.RemoveItem(item); changed = true;
                }
            }
        }

        // Refilling runs even when nothing was gathered, so coins spent from the slot are replaced
        // from the purse.
        changed |= TopUp(player, inventory, slot, drag);
        if (changed) Access.Changed(inventory);
    }

    // Keep one real Coins item inside the pouch stack size; any remainder belongs to the purse.
    // Refill the slot from the purse while it has room, or create the coin stack when the slot is empty.
    private static bool TopUp(Player player, Inventory inventory, ItemDrop.ItemData slot, ItemDrop.ItemData drag)
    {
        int purse = Purse(player);
        // The purse is left untouched while the slot's own stack is being dragged, so the dragged
        // count does not change mid-drag.
        if (purse <= 0 || (slot != null && slot == drag)) return false;
        if (slot != null)
        {
            int room = slot.m_shared.m_maxStackSize - slot.m_stack;
            if (room <= 0) return false;
            int moved = Mathf.Min(room, purse);
            slot.m_stack += moved;
            SetPurse(player, purse - moved);
            return true;
        }
        // No coin item remains: make the ordinary coin item itself, cloned from the game's prefab.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        // The drop prefab is set so that the cloned item can be dropped and saved like one that
        // was picked up.
        item.m_dropPrefab = prefab;
        int amount = Mathf.Min(purse, item.m_shared.m_maxStackSize);
        item.m_stack = amount;
        var cell = Topology.Cell(player, GearSlot.Coins);
        // The purse is reduced only after placement succeeds, so a failed add loses no coins.
        if (!Access.AddItemAt(inventory, item, amount, cell.x, cell.y)) return false;
        SetPurse(player, purse - amount);
        return true;
    }
}

// Coin counts include the purse, and coin removal draws the shortfall from the purse when the
// inventory alone holds too few.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
internal static class Inventory_CountItems_Purse_Patch
{
    private static void Postfix(Inventory __instance, string name, ref int __result)
    {
        // The purse is added only for the local player's inventory once the gear hold is ready, so
        // other inventories count normally.
        if (name == "$item_coins" && Topology.IsLocalInventory(__instance) && GearholdState.IsReady(Player.m_localPlayer))
            __result += Coins.Purse(Player.m_localPlayer);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
internal static class Inventory_RemoveItem_Purse_Patch
{
    private static void Prefix(Inventory __instance, string name, ref int amount)
    {
        var player = Player.m_localPlayer;
        if (name != "$item_coins" || !Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player)) return;
        int inventoryAmount = 0;
        foreach (var item in __instance.GetAllItems()) if (Topology.IsCoins(item)) inventoryAmount += item.m_stack;
        // Only the shortfall comes from the purse, and only what the purse could cover is
        // subtracted, so the game removes the rest from the stacks.
        if (amount > inventoryAmount) amount -= Coins.TakeFromPurse(player, amount - inventoryAmount);
    }
}

[HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
internal static class Inventory_UpdateTotalWeight_Coins_Patch
{
    private static readonly AccessTools.FieldRef<Inventory, float> s_totalWeight =
        AccessTools.FieldRefAccess<Inventory, float>("m_totalWeight");

    private static void Postfix(Inventory __instance)
    {
        // Coins in the coin slot weigh nothing: subtract them once, after Valheim's own sum.
        var player = Player.m_localPlayer;
        if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player)) return;
        var coins = Coins.InSlot(player);
        if (Topology.IsCoins(coins))
            s_totalWeight(__instance) = Mathf.Max(0f, s_totalWeight(__instance) - coins.GetWeight(-1));
    }
}
