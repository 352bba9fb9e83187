/*
 * Adjusts the game's inventory, hotbar and visual equipment code for the local player once
 * GearholdState reports that player ready. The first Topology.GridRows rows act as the visible
 * grid, and rows past it map to gear slots. Most patches begin with the same guard and fall back
 * to the base game otherwise. Inventory queries are replaced or corrected to count free visible
 * cells, and grave looting and stacking place items with the grid in mind. Crafting can draw from
 * grid stacks first, teleport checks also look at stored gear sets, and HolsterVisual draws a
 * holstered weapon on the body, redrawing only when its state changes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BraneNo.Core;
using UnityEngine;

namespace BraneNo.Patches
{
    /// <summary>
    /// Draws the unequipped item from GearSlot.Holster on the character's back. Tick detects
    /// changes and calls SetupVisEquipment through reflection, and the nested postfix on that
    /// method does the drawing.
    /// </summary>
    internal static class HolsterVisual
    {
        private static readonly System.Reflection.MethodInfo SetupVis =
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisField =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

        /// <summary>
        /// Last item, equipped flag and enabled setting seen by Tick; comparing against them keeps
        /// SetupVisEquipment from being re-run every frame when nothing has changed.
        /// </summary>
        private static ItemDrop.ItemData s_shown;
        private static bool s_shownEquipped;
        private static bool s_wasEnabled;

        internal static void Tick(Player player)
        {
            var enabled = Plugin.EnableWeapon2.Value && Plugin.ShowWeapon2OnBody.Value;
            var item = Equipment.ItemIn(player, GearSlot.Holster);
            var equipped = item != null && item.m_equipped;
            // Any change in the holster item, its equipped state or either config toggle forces a
            // rebuild, so turning ShowWeapon2OnBody off rebuilds the visuals without the postfix
            // adding a back item.
            if (item == s_shown && equipped == s_shownEquipped && enabled == s_wasEnabled)
                return;
            s_shown = item;
            s_shownEquipped = equipped;
            s_wasEnabled = enabled;
            // isRagdoll is passed as false so the postfix below does not return early; nothing
            // happens if the field or the method could not be resolved by reflection.
            var vis = VisField(player);
            if (vis != null && SetupVis != null)
                SetupVis.Invoke(player, new object[] { vis, false });
        }

        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static class Humanoid_SetupVisEquipment
        {
            /// <summary>
            /// Adds the back item only for the local ready player, and only while the holster item
            /// is unequipped, has a drop prefab and passes Topology.IsHolsterWeapon.
            /// </summary>
            private static void Postfix(Humanoid __instance, VisEquipment visEq,
                bool isRagdoll)
            {
                if (isRagdoll || visEq == null)
                    return;
                if (!Plugin.EnableWeapon2.Value || !Plugin.ShowWeapon2OnBody.Value)
                    return;
                if (!(__instance is Player player) || player != Player.m_localPlayer
                    || !GearholdState.IsReady(player))
                    return;
                var item = Equipment.ItemIn(player, GearSlot.Holster);
                if (item == null || item.m_equipped || item.m_dropPrefab == null
                    || !Topology.IsHolsterWeapon(item))
                    return;
                var hash = item.m_dropPrefab.name.GetStableHashCode();
                var leftFree = Access.HiddenLeftItem(player) == null;
                var rightFree = Access.HiddenRightItem(player) == null;
                var twoHanded = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                // The conditional binds looser than &&. Bows and left-hand two-handers go on the
                // left back when the hidden left item is empty; other weapons go left only when
                // the hidden right item is set and the hidden left one is empty. Anything not
                // placed left goes right if the hidden right item is empty. Example: a sword with
                // both hidden items empty goes right; a bow with the hidden left item set but the
                // hidden right one empty also goes right.
                if (twoHanded ? leftFree : !rightFree && leftFree)
                    visEq.SetLeftBackItem(hash, item.m_variant, item.m_quality);
                else if (rightFree)
                    visEq.SetRightBackItem(hash, item.m_quality);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    internal static class Player_UseHotbarItem_Patch
    {
        /// <summary>
        /// Only indexes 0 to 9 are checked, because KeyCode.Alpha0 + index names a number key only
        /// in that range; index 3 checks Alpha3. Returning false while the modified hotkey is held
        /// skips the base hotbar use.
        /// </summary>
        private static bool Prefix(Player __instance, int index)
        {
            if (__instance != Player.m_localPlayer || index < 0 || index > 9)
                return true;
            return !Plugin.ModifiedHotkeyHeld(KeyCode.Alpha0 + index);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    internal static class Inventory_FindEmptySlot_Patch
    {
        /// <summary>
        /// The base search is skipped and replaced by Topology.FindFree over rows 0 up to GridRows,
        /// with the caller's topFirst order kept.
        /// </summary>
        private static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            var player = Player.m_localPlayer;
            if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player))
                return true;
            __result = Topology.FindFree(__instance, 0, Topology.GridRows(player), topFirst);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class Inventory_GetEmptySlots_Patch
    {
        /// <summary>
        /// The base count is discarded and replaced by Topology.FreeVisibleCells, so callers see
        /// only the visible grid's free cells.
        /// </summary>
        private static void Postfix(Inventory __instance, ref int __result)
        {
            var player = Player.m_localPlayer;
            if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player))
                return;
            __result = Topology.FreeVisibleCells(player);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    internal static class Inventory_HaveEmptySlot_Patch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            var player = Player.m_localPlayer;
            if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player))
                return;
            // Kept consistent with the GetEmptySlots patch: any free visible cell means there is
            // room.
            __result = Topology.FreeVisibleCells(player) > 0;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem),
        typeof(ItemDrop.ItemData), typeof(int))]
    internal static class Inventory_CanAddItem_Patch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item,
            int stack, ref bool __result)
        {
            var player = Player.m_localPlayer;
            if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player))
                return;
            // A stack of zero or less is treated as the item's whole stack.
            if (stack <= 0)
                stack = item.m_stack;
            var maxStack = __instance.FindFreeStackSpace(item.m_shared.m_name,
                item.m_worldLevel);
            // Room is the free space in existing stacks plus one full stack per free visible cell;
            // * binds before +. Example: 10 free in stacks, 2 free cells and a max stack of 50
            // give 10 + 100 = 110, so a stack of up to 110 passes.
            __result = maxStack + Topology.FreeVisibleCells(player)
                * item.m_shared.m_maxStackSize >= stack;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    internal static class Inventory_MoveAll_Patch
    {
        /// <summary>
        /// Replaces MoveAll only when taking everything from a grave into the local inventory. Each
        /// item tries, in order, its saved position, merging into matching partial stacks in the
        /// grid, then a free grid cell.
        /// </summary>
        private static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            var player = Player.m_localPlayer;
            if (!Topology.IsLocalInventory(__instance) || !GearholdState.IsReady(player)
                || !GraveMarker.IsGrave(fromInventory))
                return true;
            var grid = Topology.GridRows(player);
            // Iterates over a copy because items are removed from the grave inside the loop.
            foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            {
                var placed = false;
                var at = item.m_gridPos;
                var inColumns = at.x >= 0 && at.x < __instance.GetWidth();
                var atGrid = at.y >= 0 && at.y < grid;
                // The saved position is reused when its column fits and its row is either in the
                // grid or maps to a gear slot. Example: with 4 grid rows, an item saved at row 5
                // is put back there only if SlotAt finds a slot at that cell.
                if (inColumns && (atGrid || Topology.SlotAt(player, at).HasValue))
                    placed = Access.AddItemAt(__instance, item, item.m_stack, at.x, at.y);
                // Only stackable items try merging, and each candidate must be in a grid row, the
                // same type and below its max stack. The loop stops once the item's stack reaches
                // zero.
                if (!placed && item.m_shared.m_maxStackSize > 1)
                {
                    foreach (var other in __instance.GetAllItems().ToList())
                    {
                        if (item.m_stack <= 0)
                            break;
                        if (other.m_gridPos.y >= 0 && other.m_gridPos.y < grid
                            && other.IsSameType(item)
                            && other.m_stack < other.m_shared.m_maxStackSize)
                        {
                            placed = Access.AddItemAt(__instance, item, item.m_stack,
                                other.m_gridPos.x, other.m_gridPos.y);
                        }
                    }
                }
                // Last resort is the first free cell in the grid rows, searching top first; a
                // negative x means no cell was found.
                if (!placed && item.m_stack > 0)
                {
                    var free = Topology.FindFree(__instance, 0, grid, true);
                    if (free.x >= 0)
                        placed = Access.AddItemAt(__instance, item, item.m_stack,
                            free.x, free.y);
                }
                // An item leaves the grave when it was placed or its stack was used up by merging;
                // otherwise it stays in the grave.
                if (placed || item.m_stack <= 0)
                    fromInventory.RemoveItem(item);
            }
            Access.Changed(__instance);
            Access.Changed(fromInventory);
            // Items that ended up in these gear slots are offered to TryAutoEquip after the move.
            foreach (var gear in new[]
            {
                GearSlot.Helmet, GearSlot.Chest, GearSlot.Legs, GearSlot.Shoulder,
                GearSlot.Utility, GearSlot.Trinket, GearSlot.Shield, GearSlot.Ammo
            })
            {
                Equipment.TryAutoEquip(player, Equipment.ItemIn(player, gear));
            }
            // Returning false skips the base MoveAll entirely, even for items that could not be
            // placed.
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    internal static class Inventory_StackAll_Patch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory,
            bool message, ref int __result)
        {
            var player = Player.m_localPlayer;
            // The guard checks the source inventory, because here the local inventory is the one
            // being emptied into __instance.
            if (!Topology.IsLocalInventory(fromInventory) || !GearholdState.IsReady(player))
                return true;
            var grid = Topology.GridRows(player);
            // The target count is taken before the loop so the result and the message report how
            // many items moved.
            var before = __instance.CountItems(null);
            foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            {
                // Rows at or past GridRows are skipped so gear-slot contents stay put; items the
                // target does not already hold and items the player has equipped are skipped as
                // well.
                if (item.m_gridPos.y >= grid)
                    continue;
                if (!__instance.ContainsItemByName(item.m_shared.m_name))
                    continue;
                if (player.IsItemEquiped(item))
                    continue;
                if (__instance.AddItem(item))
                    fromInventory.RemoveItem(item);
            }
            // Example: the target holds 40 items before and 55 after, so 15 is returned and shown
            // in the center message.
            var stacked = __instance.CountItems(null) - before;
            if (message)
            {
                player.Message(MessageHud.MessageType.Center, stacked > 0
                    ? "$msg_stackall " + stacked : "$msg_stackall_none");
            }
            Access.Changed(__instance);
            Access.Changed(fromInventory);
            // The PlaceStacks stat is counted once per call, even when nothing was stacked.
            Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks);
            __result = stacked;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        typeof(string), typeof(int), typeof(int), typeof(bool))]
    internal static class Inventory_RemoveItemByName_Patch
    {
        /// <summary>
        /// With SharedFirstForCrafting on, consumes the named items from grid rows before rows past
        /// the grid, and the base method is skipped.
        /// </summary>
        private static bool Prefix(Inventory __instance, string name, int amount,
            int itemQuality, bool worldLevelBased)
        {
            var player = Player.m_localPlayer;
            if (!Plugin.SharedFirstForCrafting.Value || !Topology.IsLocalInventory(__instance)
                || !GearholdState.IsReady(player))
                return true;
            var grid = Topology.GridRows(player);
            var items = Access.InventoryItems(__instance);
            // Grid-row items come first, then the rest, and ToList fixes that order before stacks
            // change. Example: needing 5 with a grid stack of 3 and a slot-row stack of 4 takes 3
            // and then 2, leaving 2 in the slot row.
            foreach (var item in items.Where(i => i.m_gridPos.y < grid)
                .Concat(items.Where(i => i.m_gridPos.y >= grid)).ToList())
            {
                if (item.m_shared.m_name != name)
                    continue;
                // A negative itemQuality matches any quality; with worldLevelBased set, items
                // below the current world level are skipped.
                if (itemQuality >= 0 && item.m_quality != itemQuality)
                    continue;
                if (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)
                    continue;
                var take = Mathf.Min(item.m_stack, amount);
                item.m_stack -= take;
                amount -= take;
                if (amount <= 0)
                    break;
            }
            // Stacks emptied above are removed from the list in a single pass after all
            // consumption is done.
            items.RemoveAll(x => x.m_stack <= 0);
            Access.Changed(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    internal static class Inventory_IsTeleportable_Patch
    {
        private static void Postfix(Inventory __instance, bool allowAllItems,
            ref bool __result)
        {
            var player = Player.m_localPlayer;
            // Only tightens the result: a base false is kept, and a true becomes false when any
            // readable stored gear set holds a blocked item.
            if (!__result || !Topology.IsLocalInventory(__instance)
                || !GearholdState.IsReady(player))
                return;
            var publicKey = allowAllItems
                || ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            for (var set = 0; set < Topology.SetCount; set++)
            {
                if (!GearholdState.TryReadSet(player, set, out var package, out _))
                    continue;
                foreach (var raw in package.Records)
                {
                    var record = ItemRecords.Parse(raw);
                    // Records that fail to parse or whose prefab has no ItemDrop are skipped
                    // rather than blocking travel.
                    var prefab = record.Parsed ? ObjectDB.instance.GetItemPrefab(record.PrefabHash) : null;
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                        continue;
                    var shared = drop.m_itemData.m_shared;
                    // allowAllItems or the TeleportAll global key lifts the m_teleportable check,
                    // but a tool tier of 1000 or more blocks teleporting either way.
                    if (shared.m_toolTier >= 1000 || (!publicKey && !shared.m_teleportable))
                    {
                        __result = false;
                        return;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGrid_HideSlotRows_Patch
    {
        /// <summary>
        /// Runs ahead of other prefixes so the base UpdateGui works on an inventory temporarily
        /// shrunk to GridRows, leaving the gear-slot rows out of the grid.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(InventoryGrid __instance, out int __state)
        {
            // A value of -1 tells the finalizer that the height was not changed.
            __state = -1;
            var player = Player.m_localPlayer;
            var inventory = __instance.GetInventory();
            if (!Topology.IsLocalInventory(inventory) || !GearholdState.IsReady(player))
                return;
            __state = inventory.GetHeight();
            inventory.SetHeight(Topology.GridRows(player));
        }

        /// <summary>
        /// A finalizer runs even if UpdateGui throws, so the real height is restored and the
        /// inventory does not keep the reduced value.
        /// </summary>
        private static void Finalizer(InventoryGrid __instance, int __state)
        {
            if (__state >= 0)
                __instance.GetInventory()?.SetHeight(__state);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class Player_Load_Patch
    {
        private static void Prefix(Player __instance)
        {
            // Clears the ready flag before loading, so patches gated on IsReady fall back to base
            // behavior until the player is marked ready again.
            GearholdState.SetReady(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;
            // Applies the layout and notifies SetSwitcher only for the local player, after
            // spawning.
            Topology.Apply(__instance);
            SetSwitcher.OnSpawned(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    internal static class Player_SetInventorySize_Patch
    {
        private static bool Prefix(Player __instance, int rows)
        {
            if (__instance != Player.m_localPlayer)
                return true;
            // The requested row count is clamped to 0 to 9 and stored under the invrows key
            // instead of resizing directly; for example, 12 is stored as 9. Topology.Apply then
            // lays out the inventory, and the base method is skipped.
            rows = Mathf.Clamp(rows, 0, 9);
            __instance.AddUniqueKeyValue("invrows", rows.ToString());
            Topology.Apply(__instance);
            return false;
        }
    }
}
