using BepInEx.Configuration;
using HarmonyLib;
using BraneNo.Core;
using UnityEngine;

namespace BraneNo.Patches;

/// <summary>
/// A second weapon kept in a slot of its own, swapped with the held weapon either by the
/// configurable "Second Weapon Key" or, when that key is unbound, by the game's Hide button.
/// With the own key bound and held, the game's Hide action is suppressed.
/// </summary>
internal static class Holster
{
    private static float s_nextCheck;
    private static int s_hideFrame = -1;

    /// <summary>
    /// An unbound key means the Hide button swaps instead.
    /// </summary>
    internal static bool HasOwnKey => Plugin.Weapon2SwapKey.Value.MainKey != KeyCode.None;

    private static bool OwnKeyHeld()
    {
        var shortcut = Plugin.Weapon2SwapKey.Value;
        if (shortcut.MainKey == KeyCode.None || !ZInput.GetKey(shortcut.MainKey)) return false;
        foreach (var modifier in shortcut.Modifiers)
            if (!ZInput.GetKey(modifier)) return false;
        return true;
    }

    // No swap while attacking, dodging, dead, in a cutscene or teleporting.
    internal static void SwapByKey(Player player)
    {
        if (player.InAttack() || player.InDodge() || player.IsDead() || player.InCutscene() ||
            player.IsTeleporting()) return;
        TrySwap(player);
    }

    // Remembers the frame the Hide button was pressed.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Player_Update
    {
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The joystick button counts on release and the keyboard on press.
            if (ZInput.GetButtonDown("Hide") || ZInput.GetButtonUp("JoyHide")) s_hideFrame = Time.frameCount;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
    private static class Humanoid_HideHandItems
    {
        private static bool Prefix(Humanoid __instance, bool onlyRightHand, bool animation, ref bool __result)
        {
            // Own key held in the Hide frame: Hide is swallowed and hands stay as they are.
            if (HasOwnKey && s_hideFrame == Time.frameCount && OwnKeyHeld()
                && __instance == Player.m_localPlayer)
            {
                s_hideFrame = -1;
                __result = false;
                return false;
            }
            // Only a full, animated Hide in the press frame swaps; the frame is consumed so it
            // swaps once.
            if (HasOwnKey || s_hideFrame != Time.frameCount || onlyRightHand || !animation) return true;
            if (__instance is not Player player || player != Player.m_localPlayer || !TrySwap(player)) return true;
            s_hideFrame = -1;
            __result = true;
            return false;
        }
    }

    internal static void Tick(Player player)
    {
        // Runs at most once a second of unscaled time, so it still runs while the game is paused.
        if (Plugin.EnableWeapon2.Value || Time.unscaledTime < s_nextCheck) return;
        s_nextCheck = Time.unscaledTime + 1f;
        // With the second weapon turned off, a weapon left in its slot goes back to the grid.
        var item = Equipment.ItemIn(player, GearSlot.Holster);
        if (item != null && !item.m_equipped && Equipment.IsLocalReady(player))
            Equipment.TakeOut(player, item);
    }

    private static ItemDrop.ItemData HeldWeapon(Player player)
    {
        var right = Access.RightItem(player);
        // With a right-hand item, the left hand is never checked.
        if (right != null) return Topology.IsHolsterWeapon(right) ? right : null;
        var left = Access.LeftItem(player);
        return left != null && Topology.IsHolsterWeapon(left) ? left : null;
    }

    /// <summary>
    /// Puts the held weapon into the holster slot and equips the weapon that was there.
    /// </summary>
    internal static bool TrySwap(Player player)
    {
        if (!Plugin.EnableWeapon2.Value || !Equipment.IsLocalReady(player)) return false;
        var holster = Equipment.ItemIn(player, GearSlot.Holster);
        // The holster item must be a holster weapon and not worn.
        if (holster == null || holster.m_equipped || !Topology.IsHolsterWeapon(holster)) return false;
        var held = HeldWeapon(player);
        if (held == null) return false;
        // Unequip before moving; otherwise the held weapon would land in the holster still
        // equipped.
        player.UnequipItem(held);
        Equipment.MoveToCell(player, held, Topology.Cell(player, GearSlot.Holster));
        player.EquipItem(holster);
        return true;
    }
}
