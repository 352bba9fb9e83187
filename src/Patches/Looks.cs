/*
 * Shows alternative looks on player models. After visual equipment setup, Transmog.Apply receives
 * the hidden hand items, and after each LOD group update, dye and glow are applied. Looks show for
 * the local player once ready and for the character-select preview, which is remembered when the
 * preview is built. The inventory grid shows a look badge on weapons, and right-clicking an item
 * can open the skin menu or fill an extra trinket or utility slot.
 */
using HarmonyLib;
using BraneNo.Core;
using BraneNo.UI;
using UnityEngine;

namespace BraneNo.Patches
{
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class Humanoid_SetupVisEquipment_Patch
    {
        /// <summary>
        /// Direct accessors to the hidden left and right hand items, which Transmog.Apply receives
        /// alongside the visuals.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            s_hiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (!(__instance is Player player) || visEq == null)
                return;
            if (!ShowsLooks(player))
                return;
            Transmog.Apply(player, visEq, isRagdoll,
                s_hiddenLeft(player), s_hiddenRight(player));
        }

        /// <summary>
        /// Shared gate, also used by the dye and glow patch below.
        /// </summary>
        internal static bool ShowsLooks(Player player)
        {
            if (player == Player.m_localPlayer && GearholdState.IsReady(player))
                return true;
            return CharacterSelectPreview.Is(player);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
    internal static class CharacterSelectPreview
    {
        /// <summary>
        /// Last preview player built on the start screen; Is compares against it by reference.
        /// </summary>
        private static Player s_preview;

        internal static bool Is(Player player)
        {
            return player != null && s_preview != null && player == s_preview;
        }

        private static void Postfix(FejdStartup __instance)
        {
            // Each newly built preview is recorded and then refreshed with Transmog.Refresh.
            s_preview = __instance.GetPreviewPlayer();
            if (s_preview != null)
                Transmog.Refresh(s_preview);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
    internal static class VisEquipment_UpdateLodgroup_Dye_Patch
    {
        private static void Postfix(VisEquipment __instance)
        {
            var player = __instance.GetComponent<Player>();
            // Players for whom ShowsLooks is false get dye and glow only when ColorSync holds an
            // entry for them.
            if (player != null && (Humanoid_SetupVisEquipment_Patch.ShowsLooks(player) || ColorSync.TryGet(player, out _)))
            {
                DyeRenderer.ApplyTo(player, __instance);
                GlowRenderer.ApplyTo(player, __instance);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGrid_LookBadges_Patch
    {
        private static void Postfix(InventoryGrid __instance, Player player)
        {
            if (player == null || player != Player.m_localPlayer
                || !GearholdState.IsReady(player))
                return;
            var inventory = __instance.GetInventory();
            if (inventory != player.GetInventory())
                return;
            var width = inventory.GetWidth();
            var elements = Access.GridElements(__instance);
            for (var i = 0; i < elements.Count; i++)
            {
                // Element i maps to column i % width and row i / width; with a width of 8, element
                // 10 is cell (2, 1).
                var item = inventory.GetItemAt(i % width, i / width);
                var marker = item != null && Transmog.IsWeapon(item)
                    ? Transmog.ItemMarker(item) : null;
                LookBadge.Show(elements[i].transform, marker);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class InventoryGui_OnRightClickItem_Patch
    {
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            if (item == null || player == null || !GearholdState.IsReady(player))
                return true;
            if (grid.GetInventory() != player.GetInventory())
                return true;
            // Alt plus right-click on a weapon opens the skin menu and skips the base click
            // handling.
            if ((ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false))
                && Transmog.IsWeapon(item))
            {
                SkinMenu.OpenForWeapon(player, item);
                return false;
            }
            var type = item.m_shared.m_itemType;
            var current = type == ItemDrop.ItemData.ItemType.Trinket ? Access.TrinketItem(player)
                : type == ItemDrop.ItemData.ItemType.Utility ? Access.UtilityItem(player)
                : null;
            // When a different trinket or utility item is already worn and this one is not
            // equipped, TryFillExtraSlot may place it instead; on success the base right-click
            // handling is skipped.
            if (current != null && current != item && !player.IsItemEquiped(item)
                && Equipment.TryFillExtraSlot(player, item))
                return false;
            return true;
        }
    }
}
