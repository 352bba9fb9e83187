using System;
using System.Collections.Generic;
using HarmonyLib;
using BraneNo.Core;
using UnityEngine;

namespace BraneNo.Patches;

/// <summary>
/// Equipped gear is filed into its Gearhold slot, and picked-up or crafted gear is
/// worn where its slot is free.
/// </summary>
internal static class Equipment
{
    /// <summary>
    /// True while this class equips or unequips itself, so the equip and unequip postfixes and
    /// auto-equip skip their reactions.
    /// </summary>
    private static bool s_busy;

    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRight =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

    internal static bool IsLocalReady(Humanoid humanoid)
    {
        var player = humanoid as Player;
        // Also off while a set switch runs and while our own grave spawns.
        return player != null && player == Player.m_localPlayer && GearholdState.IsReady(player)
               && !SetSwitcher.Switching && !GraveMarker.CreatingOwnGrave;
    }

    internal static ItemDrop.ItemData ItemIn(Player player, GearSlot slot)
    {
        var cell = Topology.Cell(player, slot);
        return player.GetInventory().GetItemAt(cell.x, cell.y);
    }

    internal static ItemDrop.ItemData SetShield(Player player)
    {
        var item = ItemIn(player, GearSlot.Shield);
        return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? item : null;
    }

    internal static void MoveToCell(Player player, ItemDrop.ItemData item, Vector2i cell)
    {
        if (item.m_gridPos == cell) return;
        var inventory = player.GetInventory();
        var occupant = inventory.GetItemAt(cell.x, cell.y);
        // Whatever occupies the target cell swaps places with the item.
        if (occupant != null) occupant.m_gridPos = item.m_gridPos;
        item.m_gridPos = cell;
        Access.Changed(inventory);
    }

    // Unequips the item and moves it out of its slot into a free grid cell;
    // false when the grid has no room.
    internal static bool TakeOut(Player player, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        var cell = Topology.FindFreeGridCell(player);
        // Checked before unequipping, so with no room the item stays worn and in place.
        if (cell.x < 0)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        s_busy = true;
        try
        {
            if (player.IsItemEquiped(item)) player.UnequipItem(item);
        }
        finally { s_busy = false; }
        // Only moved while still in the inventory and still in a slot cell; the unequip may
        // already have moved it.
        if (inventory.ContainsItem(item) && Topology.SlotAt(player, item.m_gridPos).HasValue)
        {
            // Extra trinket cells can leave m_equipped set without the item being worn, so it is
            // cleared before leaving.
            if (Trinkets.IsExtraCell(player, item.m_gridPos) && !player.IsItemEquiped(item)) item.m_equipped = false;
            item.m_gridPos = cell;
            Access.Changed(inventory);
        }
        return true;
    }

    internal static bool Busy => s_busy;

    /// <summary>
    /// A trinket or utility item goes into the first enabled, empty extra slot of its type.
    /// </summary>
    internal static bool TryFillExtraSlot(Player player, ItemDrop.ItemData item)
    {
        var type = item.m_shared.m_itemType;
        if (type != ItemDrop.ItemData.ItemType.Trinket &&
            type != ItemDrop.ItemData.ItemType.Utility)
            return false;
        foreach (var extra in Topology.ExtraSlots)
        {
            if (!Topology.IsEnabled(extra) || Topology.ExtraType(extra) != type) continue;
            if (ItemIn(player, extra) != null) continue;
            MoveToCell(player, item, Topology.Cell(player, extra));
            return true;
        }
        return false;
    }

    internal static void FileIntoSlot(Player player, ItemDrop.ItemData item)
    {
        var slot = Topology.SlotFor(item);
        if (!slot.HasValue) return;
        // Ammo goes into the first free ammo slot and stays put when already in one.
        if (Topology.IsAmmoSlot(slot.Value))
        {
            var at = Topology.SlotAt(player, item.m_gridPos);
            // Ammo already in any ammo slot stays, so equipping from slot 3 does not move it to
            // slot 1.
            if (at.HasValue && Topology.IsAmmoSlot(at.Value)) return;
            // Three ammo slots; when all are taken the item stays where it is.
            for (int p = 0; p < Topology.AmmoSlotCount; p++)
            {
                if (ItemIn(player, Topology.AmmoSlot(p)) != null) continue;
                MoveToCell(player, item, Topology.Cell(player, Topology.AmmoSlot(p)));
                return;
            }
            return;
        }
        MoveToCell(player, item, Topology.Cell(player, slot.Value));
    }

    /// <summary>
    /// Equips the ammo resting in the given ammo slot.
    /// </summary>
    internal static void SelectAmmo(Player player, int number)
    {
        var item = ItemIn(player, Topology.AmmoSlot(number));
        if (item == null)
        {
            player.Message(
                MessageHud.MessageType.TopLeft,
                $"Ammo slot {number + 1} is empty");
            return;
        }
        // Already-equipped ammo gives no message, and a failed equip shows nothing.
        if (!item.m_equipped && player.EquipItem(item))
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize(item.m_shared.m_name), item.m_stack, item.GetIcon());
    }

    // When a one-handed weapon leaves the hands, the shield follows a frame later,
    // unless the right hand got another weapon or only hid it.
    private static int s_shieldCheckFrame = -1;

    internal static void ScheduleShieldCheck() => s_shieldCheckFrame = Time.frameCount;

    /// <summary>A one-handed weapon that takes the set's shield along (axes only when configured).</summary>
    internal static bool WantsShield(ItemDrop.ItemData item) =>
        Plugin.AutoShield.Value && item != null &&
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
        (Plugin.AutoShieldWithAxes.Value || item.m_shared.m_skillType != Skills.SkillType.Axes);

    internal static void LateShieldCheck(Player player)
    {
        // Waits at least one frame after scheduling, so an equip made in the same frame as the
        // unequip is seen first.
        if (s_shieldCheckFrame < 0 || Time.frameCount == s_shieldCheckFrame) return;
        s_shieldCheckFrame = -1;
        if (!Plugin.AutoShield.Value || !IsLocalReady(player)) return;
        var leftItem = Access.LeftItem(player);
        // The hidden-right check keeps the shield when the weapon was only hidden.
        if (Access.RightItem(player) == null && s_hiddenRight(player) == null &&
            leftItem != null && leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            // Busy, so the shield stays in its cell, where the next one-handed weapon finds it.
            s_busy = true;
            try
            {
                player.UnequipItem(leftItem);
            }
            finally { s_busy = false; }
        }
    }

    /// <summary>
    /// Picking an item up places it in its slot and wears it where that is loadout business:
    /// armor, and trinkets that fit a free extra trinket slot. Keys, potions and the like
    /// stay in the shared pockets.
    /// </summary>
    internal static void TryAutoEquip(Player player, ItemDrop.ItemData item)
    {
        if (!Plugin.AutoEquip.Value || item == null || s_busy ||
            !player.GetInventory().ContainsItem(item) || player.IsItemEquiped(item)) return;
        var rightItem = Access.RightItem(player);
        var leftItem = Access.LeftItem(player);
        // An item is worn only when its slot or hands are free; worn gear is never replaced.
        bool wanted = item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Helmet => Access.HelmetItem(player) == null,
            ItemDrop.ItemData.ItemType.Chest => Access.ChestItem(player) == null,
            ItemDrop.ItemData.ItemType.Legs => Access.LegItem(player) == null,
            ItemDrop.ItemData.ItemType.Shoulder => Access.ShoulderItem(player) == null,
            ItemDrop.ItemData.ItemType.Utility => Access.UtilityItem(player) == null,
            ItemDrop.ItemData.ItemType.Trinket => Access.TrinketItem(player) == null,
            ItemDrop.ItemData.ItemType.Ammo => Access.AmmoItem(player) == null,
            ItemDrop.ItemData.ItemType.Shield => leftItem == null &&
                                                 (rightItem == null || rightItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Torch),
            ItemDrop.ItemData.ItemType.OneHandedWeapon => rightItem == null && (leftItem == null ||
                                                                                leftItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or
                                                                                    ItemDrop.ItemData.ItemType.Torch),
            ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow
                or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => rightItem == null && leftItem == null,
            _ => false
        };
        // A trinket or utility item without a free slot still rests in an extra one of its type.
        if (!wanted && TryFillExtraSlot(player, item)) return;
        if (!wanted) return;
        s_busy = true;
        try
        {
            player.EquipItem(item);
        }
        finally { s_busy = false; }
        // Filed only if the equip took effect.
        if (item.m_equipped) FileIntoSlot(player, item);
        // A one-handed weapon takes the set's shield along into the free left hand.
        if (item.m_equipped && WantsShield(item) && Access.LeftItem(player) == null)
        {
            var shield = SetShield(player);
            if (shield != null && !shield.m_equipped) player.EquipItem(shield);
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class Humanoid_EquipItem_Patch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // Skipped for internal equips and during set switches or grave creation; __result false
        // means nothing was equipped.
        if (!__result || item == null || Equipment.Busy || !Equipment.IsLocalReady(__instance))
            return;
        var player = (Player)__instance;
        Equipment.FileIntoSlot(player, item);
        if (Equipment.WantsShield(item) && Access.LeftItem(player) == null)
        {
            var shield = Equipment.SetShield(player);
            if (shield != null && !shield.m_equipped) player.EquipItem(shield);
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class Humanoid_UnequipItem_Patch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Still equipped means the unequip did not happen.
        if (item == null || item.m_equipped || Equipment.Busy || !Equipment.IsLocalReady(__instance)) return;
        var player = (Player)__instance;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && Plugin.AutoShield.Value)
            Equipment.ScheduleShieldCheck();
        // The shield check is scheduled even when the weapon left the inventory.
        if (!player.GetInventory().ContainsItem(item)) return;
        // Armor taken off leaves its slot for a free grid cell.
        var at = Topology.SlotAt(player, item.m_gridPos);
        if (at.HasValue && Topology.IsArmorSlot(at.Value))
        {
            var cell = Topology.FindFreeGridCell(player);
            // With a full grid the armor stays in its slot.
            if (cell.x >= 0) { item.m_gridPos = cell; Access.Changed(player.GetInventory()); }
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class Humanoid_Pickup_Patch
{
    private static void Prefix(GameObject go, out ItemDrop.ItemData __state)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        // Captured before Pickup, which may destroy the world object.
        __state = drop != null ? drop.m_itemData : null;
    }

    private static void Postfix(Humanoid __instance, bool autoequip, bool __result, ItemDrop.ItemData __state)
    {
        if (__result && autoequip && __state != null && Equipment.IsLocalReady(__instance))
            Equipment.TryAutoEquip((Player)__instance, __state);
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class InventoryGui_DoCrafting_Patch
{
    private static void Prefix(Player player, out HashSet<ItemDrop.ItemData> __state)
    {
        // Snapshot of existing items; anything not in it after crafting counts as new.
        __state = player != null ? new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()) : null;
    }

    private static void Postfix(Player player, HashSet<ItemDrop.ItemData> __state)
    {
        if (__state == null || !Equipment.IsLocalReady(player)) return;
        // Copied because TryAutoEquip can change the inventory during the loop.
        foreach (var item in new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()))
            if (!__state.Contains(item))
            {
                Transmog.Unlock(player, item);
                Equipment.TryAutoEquip(player, item);
            }
    }
}
