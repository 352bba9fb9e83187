/*
 * Lets items in extra trinket and utility slots act as if worn without being equipped through the
 * base game. Tick collects the active extras, marks them m_equipped, keeps their equip status
 * effects on the player and drains their durability. AddModifiers adds their stat modifiers after
 * the base UpdateModifiers. s_flagged and s_effects remember what Tick changed, so later ticks and
 * ClearFlags can undo it. Before the base EquipInventoryItems runs, flagged items in extra cells
 * are unmarked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BraneNo.Core;
using BraneNo.UI;
using UnityEngine;

namespace BraneNo.Patches
{
    internal static class Trinkets
    {
        /// <summary>
        /// Per-player modifier totals and the static list of shared-data fields they come from,
        /// read by reflection; index i in one array is paired with index i in the other.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float[]> s_modifierValues =
            AccessTools.FieldRefAccess<Player, float[]>("m_equipmentModifierValues");
        private static readonly FieldInfo s_modifierSourcesField =
            AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields");

        /// <summary>
        /// Items on which Tick set m_equipped, so the flag can be cleared once they stop being
        /// active extras.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> s_flagged =
            new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Status effects applied by the previous Tick, so that effects from extras that are gone
        /// can be removed.
        /// </summary>
        private static readonly HashSet<StatusEffect> s_effects =
            new HashSet<StatusEffect>();
        /// <summary>
        /// Reused result buffer: ActiveExtras clears and refills it, so a returned list is valid
        /// only until the next call.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> s_extras =
            new List<ItemDrop.ItemData>(4);

        /// <summary>
        /// An item counts when its slot is enabled, it matches the slot's item type, it passes the
        /// durability and world-level checks, and it is not already equipped the normal way.
        /// </summary>
        internal static List<ItemDrop.ItemData> ActiveExtras(Player player)
        {
            s_extras.Clear();
            foreach (var slot in Topology.ExtraSlots)
            {
                var item = Equipment.ItemIn(player, slot);
                if (item == null || !Topology.IsEnabled(slot))
                    continue;
                if (!CanBeActive(item, Topology.ExtraType(slot)))
                    continue;
                if (player.IsItemEquiped(item))
                    continue;
                s_extras.Add(item);
            }
            return s_extras;
        }

        private static bool CanBeActive(ItemDrop.ItemData item,
            ItemDrop.ItemData.ItemType type)
        {
            if (item.m_shared.m_itemType != type)
                return false;
            if (item.m_shared.m_useDurability && item.m_durability <= 0)
                return false;
            // A world level of 0 or below accepts any item; otherwise the item's world level must
            // reach the current one. Example: at world level 2, an item of level 1 is rejected.
            return Game.m_worldLevel <= 0 || item.m_worldLevel >= Game.m_worldLevel;
        }

        internal static void Tick(Player player)
        {
            if (!Equipment.IsLocalReady(player) || player.IsDead())
                return;
            EmptyDisabledSlots(player);
            var extras = ActiveExtras(player);
            // Iterates over a copy because s_flagged changes inside the loop; items the player
            // really has equipped keep their flag.
            foreach (var item in new List<ItemDrop.ItemData>(s_flagged))
            {
                if (!extras.Contains(item))
                {
                    if (!player.IsItemEquiped(item))
                        item.m_equipped = false;
                    s_flagged.Remove(item);
                }
            }
            foreach (var item in extras)
            {
                item.m_equipped = true;
                s_flagged.Add(item);
            }

            var wanted = new HashSet<StatusEffect>();
            foreach (var item in extras)
            {
                if (item.m_shared.m_equipStatusEffect != null)
                    wanted.Add(item.m_shared.m_equipStatusEffect);
            }
            var sem = player.GetSEMan();
            var keepTrinket = Access.TrinketItem(player);
            var keepUtility = Access.UtilityItem(player);
            // An effect also given by the normally worn trinket or utility item is kept, so
            // dropping a matching extra does not strip that item's effect.
            foreach (var effect in s_effects)
            {
                var inUse = (keepTrinket != null && keepTrinket.m_shared.m_equipStatusEffect == effect)
                    || (keepUtility != null && keepUtility.m_shared.m_equipStatusEffect == effect);
                if (!wanted.Contains(effect) && !inUse)
                    sem.RemoveStatusEffect(effect.NameHash(), false);
            }
            // Only missing effects are added, so an effect already on the player is not added
            // twice.
            foreach (var effect in wanted)
            {
                if (!sem.HaveStatusEffect(effect.NameHash()))
                    sem.AddStatusEffect(effect, false, 0, 0f);
            }
            s_effects.Clear();
            s_effects.UnionWith(wanted);

            foreach (var item in extras)
            {
                if (!item.m_shared.m_useDurability)
                    continue;
                // Drain scales with frame time and the game's durability rate; for example, a
                // drain of 1, a delta of 0.02 s and a rate of 1 remove 0.02 per frame. At zero the
                // item fails CanBeActive on the next tick, so the broken message appears once.
                item.m_durability -= item.m_shared.m_durabilityDrain * Time.deltaTime
                    * Game.m_durabilityRate;
                if (item.m_durability <= 0)
                {
                    item.m_durability = 0;
                    player.Message(MessageHud.MessageType.TopLeft,
                        Localization.instance.Localize("$msg_broke", item.m_shared.m_name),
                        0, item.GetIcon());
                }
            }
        }

        private static void EmptyDisabledSlots(Player player)
        {
            foreach (var slot in Topology.CountedSlots)
            {
                if (Topology.IsEnabled(slot))
                    continue;
                var item = Equipment.ItemIn(player, slot);
                // Items in disabled slots are moved out only when the grid has a free cell;
                // otherwise they stay until room appears.
                if (item == null || Topology.FindFreeGridCell(player).x < 0)
                    continue;
                Equipment.TakeOut(player, item);
            }
        }

        internal static void AddModifiers(Player player)
        {
            if (!Equipment.IsLocalReady(player))
                return;
            // Returns quietly if the reflected array or the player's values are unavailable; the
            // loop stops at the shorter of the two arrays.
            var sources = s_modifierSourcesField.GetValue(null) as FieldInfo[];
            var values = s_modifierValues(player);
            if (sources == null || values == null)
                return;
            foreach (var item in ActiveExtras(player))
            {
                for (var i = 0; i < values.Length && i < sources.Length; i++)
                {
                    // Fields that do not hold a float are skipped by the pattern match.
                    if (sources[i].GetValue(item.m_shared) is float bonus)
                        values[i] += bonus;
                }
            }
        }

        /// <summary>
        /// Clears every flag Tick set, leaving items the player really has equipped marked as
        /// equipped.
        /// </summary>
        internal static void ClearFlags(Player player)
        {
            foreach (var item in s_flagged)
            {
                if (!player.IsItemEquiped(item))
                    item.m_equipped = false;
            }
            s_flagged.Clear();
        }

        internal static bool IsExtraCell(Player player, Vector2i pos)
        {
            var slot = Topology.SlotAt(player, pos);
            return slot.HasValue && Topology.IsExtraSlot(slot.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateModifiers")]
    internal static class Player_UpdateModifiers_Patch
    {
        private static void Postfix(Player __instance)
        {
            Trinkets.AddModifiers(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    internal static class Player_EquipInventoryItems_Patch
    {
        private static void Prefix(Player __instance)
        {
            // Does nothing while GridRows is not positive; otherwise items in extra-slot cells are
            // unmarked, so the base pass does not see them as equipped.
            if (GearholdState.ReadState(__instance).GridRows <= 0)
                return;
            var items = __instance.GetInventory().GetAllItems();
            foreach (var item in items)
            {
                if (item.m_equipped && Trinkets.IsExtraCell(__instance, item.m_gridPos))
                    item.m_equipped = false;
            }
        }
    }
}
