/*
 * Switches a player's active gear set among three stored sets and repairs leftovers of interrupted
 * switches when the character spawns. TrySwitch guards against re-entry and checks CanSwitch, then
 * Switch records every item in set-owned cells as verified bytes, plans where the incoming set's
 * records go, writes a journal, vacates the outgoing items, rebuilds the incoming ones, and
 * commits by writing both packages and the active index. If anything in the removal, placement or
 * commit steps throws, Rollback puts the removed items back and restores the previous stored
 * state. On spawn, OnSpawned resolves any leftover journal, quarantines unreadable sets, moves
 * misplaced items into the grid and rebuilds dormant records of the active set. Plan is shared by
 * Switch and RestoreDormant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.Core
{
    /// <summary>
    /// Switches the active gear set, transactionally.
    ///
    /// <para>Every item is round-tripped through its own <see cref="ItemRecord"/> bytes
    /// (plus, in the journal, its encoded <see cref="SetPackage"/>) before anything is
    /// removed. A journal is written before the switch and checked again on the next load.</para>
    /// </summary>
    internal static class SetSwitcher
    {
        /// <summary>
        /// Set only while Switch runs inside TrySwitch, and cleared in a finally even when Switch
        /// throws, so a nested call returns false instead of starting a second switch.
        /// </summary>
        internal static bool Switching { get; private set; }

        /// <summary>
        /// One planned restore: the parsed record, the cell it should go to, and whether it is a
        /// slot record placed in an equipment cell rather than a grid item.
        /// </summary>
        private sealed class Placement
        {
            public ItemRecord Record;
            public Vector2i Cell;
            public bool IsSlot;
        }

        /// <summary>
        /// Returns true only when the switch was committed. A non-empty reason from CanSwitch is
        /// shown centre-screen; a null or empty reason means the refusal is silent.
        /// </summary>
        internal static bool TrySwitch(Player player, int target)
        {
            if (Switching) return false;

            if (!CanSwitch(player, target, out string reason))
            {
                if (!string.IsNullOrEmpty(reason)) player.Message(MessageHud.MessageType.Center, reason);
                return false;
            }

            Switching = true;
            try { return Switch(player, target); }
            finally { Switching = false; }
        }

        /// <summary>
        /// The reason follows a three-way rule: empty string when the player is not the local,
        /// ready player; null with false when the target is out of range or already active;
        /// otherwise text for the first failing condition, in the order tested.
        /// </summary>
        internal static bool CanSwitch(Player player, int target, out string reason)
        {
            reason = null;
            if (player == null || player != Player.m_localPlayer || !GearholdState.IsReady(player))
            { reason = ""; return false; }

            int current = GearholdState.ActiveSet(player);
            // Only 0, 1 and 2 are valid targets; e.g. with set 1 active, target 1 returns false
            // with reason still null, so TrySwitch shows nothing.
            if (target < 0 || target >= 3 || target == current) return false;

            if (player.IsDead() || player.IsTeleporting() || Access.IsLoading(player))
                reason = "Can't switch sets right now";
            else if (player.InAttack() || player.InDodge())
                reason = "Can't switch sets while attacking";
            else if (player.IsSwimming() && !player.IsOnGround())
                reason = "Can't switch sets while swimming";
            else if (Access.ActionQueue(player).Count > 0)
                reason = "Wait until your gear is equipped";
            else if (InventoryGui.instance && Access.DragItem(InventoryGui.instance) != null)
                reason = "Put down the item you are holding first";

            return reason == null;
        }

        /// <summary>
        /// The steps run in a fixed order: read both sets, record outgoing items, plan, write the
        /// journal, unequip and remove, place, commit, re-equip, then check the items outside
        /// set-owned cells. Any failure before the journal is written returns without touching the
        /// inventory.
        /// </summary>
        private static bool Switch(Player player, int target)
        {
            Inventory inventory = player.GetInventory();
            var state = GearholdState.ReadState(player);
            int from = state.Active;
            BraneNo.Patches.Trinkets.ClearFlags(player);

            // Both packages must parse before anything else; a damaged set cancels the switch with
            // nothing changed.
            if (!GearholdState.TryReadSet(player, from, out SetPackage outgoing, out string problem))
                return Fail(player, $"Set {from + 1} is damaged ({problem})");
            if (!GearholdState.TryReadSet(player, target, out SetPackage incoming, out problem))
                return Fail(player, $"Set {target + 1} is damaged ({problem})");

            // sharedBefore holds the items in set-owned cells, which leave with the outgoing set;
            // shared holds all other items, and their stack counts are kept for the check after
            // the switch.
            var sharedBefore = inventory.GetAllItems()
                .Where(i => Topology.IsSetOwned(player, i.m_gridPos)).ToList();
            var shared = inventory.GetAllItems().Where(i => !Topology.IsSetOwned(player, i.m_gridPos)).ToList();
            var sharedStacks = shared.Select(i => i.m_stack).ToList();

            // Everything that belongs to the outgoing set is written, before anything moves.
            var package = new SetPackage { SetIndex = from };
            // Each outgoing item is written with its logical position, parsed back and compared; a
            // single item that cannot be written or does not round-trip cancels the switch before
            // any journal or removal. The outgoing set's already stored records are appended
            // afterwards, so dormant records stay with that set.
            foreach (ItemDrop.ItemData item in sharedBefore)
            {
                if (!ItemRecords.CanWrite(item, out string why))
                    return Fail(player, "Set switch cancelled: " + why);
                Vector2i logical = Topology.ToLogical(player, item.m_gridPos);
                byte[] recorded = ItemRecords.Write(item, logical);
                if (!ItemRecords.Matches(item, ItemRecords.Parse(recorded), logical, out string why2))
                    return Fail(player, "Set switch cancelled: " + item.m_shared.m_name + " could not be stored safely (" + why2 + ")");
                package.Records.Add(recorded);
            }
            package.Records.AddRange(outgoing.Records);

            // Collects incoming records that are not placed; at commit it replaces the target
            // set's stored package.
            var remainder = new SetPackage { SetIndex = target };
            List<Placement> plan = Plan(player, incoming, remainder);
            // Starts as the number of grid (non-slot) placements; slot items that end up in a
            // fallback cell are added later.
            int relocated = plan.Count(p => !p.IsSlot);

            // OutFingerprint describes the items as they are now and InFingerprint the slot
            // records expected after the switch; ResolveJournal compares them on the next load.
            // InPackage keeps the target set's raw stored string so Rollback can write it back,
            // and is empty when the incoming set is empty.
            var journal = new GearholdState.Journal
            {
                From = from, To = target,
                OutFingerprint = GearholdState.Fingerprint(player, sharedBefore),
                InFingerprint = GearholdState.Fingerprint(plan.Where(p => p.IsSlot).Select(p => p.Record)),
                OutPackage = package.Encode(),
                InPackage = incoming.IsEmpty ? "" : player.m_customData[GearholdState.SetKey(target)],
            };
            GearholdState.WriteJournal(player, journal);

            var placed = new List<ItemDrop.ItemData>();
            var removed = new List<ItemDrop.ItemData>();
            // Snapshot of worn items taken before unequipping; only the failure path uses it to
            // re-equip.
            var wasEquipped = sharedBefore.Where(i => i.m_equipped && player.IsItemEquiped(i)).ToList();

            try
            {
                foreach (ItemDrop.ItemData item in sharedBefore)
                    if (item.m_equipped) player.UnequipItem(item, false);

                // Step 1: vacate. Nothing is destroyed – the bytes are already safe.
                foreach (ItemDrop.ItemData item in sharedBefore)
                    if (inventory.RemoveItem(item)) removed.Add(item);

                // Step 2: put the package back. Positions are rechecked before each placement.
                foreach (Placement placement in plan)
                {
                    Vector2i cell = placement.Cell;
                    ItemDrop.ItemData clone;
                    // A record that throws or yields null is not lost: its raw bytes go into
                    // remainder and stay stored with the target set.
                    try { clone = ItemRecords.Instantiate(placement.Record); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"Set {target + 1}: rebuilding a stored item threw: {e}");
                        clone = null;
                    }
                    if (clone == null)
                    {
                        Plugin.Log.LogWarning($"Set {target + 1}: a stored item could not be rebuilt and stays stored with the set.");
                        remainder.Records.Add(placement.Record.Raw);
                        continue;
                    }

                    // The cell is checked again at placement time because Plan chose it while the
                    // outgoing items were still present, and it does not check slot cells for
                    // occupancy. A taken or refused cell falls back to the first free grid cell;
                    // with none, or if that add is refused, the record stays in remainder.
                    if (inventory.GetItemAt(cell.x, cell.y) != null || !Access.AddItemAt(inventory, clone, clone.m_stack, cell.x, cell.y))
                    {
                        Vector2i alternative = Topology.FindFreeGridCell(player);
                        Plugin.Log.LogWarning($"Set {target + 1}: {clone.m_shared.m_name} could not go to {cell} ({inventory.GetItemAt(cell.x, cell.y)?.m_shared.m_name ?? "refused"}), " + (alternative.x >= 0 ? "put into the inventory" : "stays stored"));
                        if (alternative.x < 0 || !Access.AddItemAt(inventory, clone, clone.m_stack, alternative.x, alternative.y))
                        {
                            remainder.Records.Add(placement.Record.Raw);
                            continue;
                        }
                        cell = alternative;
                        // A slot item that had to go into the grid counts towards the relocated
                        // message.
                        if (placement.IsSlot) relocated++;
                    }
                    // The item is read back from the inventory cell, so placed holds what the
                    // inventory actually holds there.
                    placed.Add(inventory.GetItemAt(cell.x, cell.y));
                }

                // The commit point.
                GearholdState.WriteSet(player, package);
                GearholdState.WriteSet(player, remainder);
                state.Active = target;
                GearholdState.WriteState(player, state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Set switch failed, rolling back: " + e);
                // Rollback runs before re-equipping. Worn items are equipped again only if still
                // in the inventory, not already equipped and not in an extra cell, with m_equipped
                // cleared first so EquipItem applies.
                Rollback(player, inventory, placed, removed, journal, from, target);
                // Restore what was worn before the switch.
                foreach (ItemDrop.ItemData item in wasEquipped)
                    if (inventory.ContainsItem(item)
                        && !player.IsItemEquiped(item)
                        && !BraneNo.Patches.Trinkets.IsExtraCell(player, item.m_gridPos))
                    { item.m_equipped = false; player.EquipItem(item, false); }
                return Fail(player, "Set switch failed (" + e.Message + ") – your gear was restored");
            }

            // Only now, with the package committed, equip the re-created pieces again.
            foreach (ItemDrop.ItemData item in placed)
                if (item != null && item.m_equipped) { item.m_equipped = false; player.EquipItem(item, false); }

            // Every item outside set-owned cells must still be present with its old stack count;
            // e.g. a stack of 20 that is now 19 makes this false, and the journal is quarantined
            // instead of cleared.
            bool sharedIntact = shared.Select((item, i) => new { item, stack = sharedStacks[i] })
                .All(e => inventory.ContainsItem(e.item) && e.item.m_stack == e.stack);
            if (!sharedIntact)
            {
                Plugin.Log.LogError("Shared inventory changed during a set switch – keeping journal for inspection.");
                GearholdState.Quarantine(player, GearholdState.JournalKeyName, "inventory grid changed during switch " + (from + 1) + "->" + (target + 1));
            }
            else
            {
                GearholdState.ClearJournal(player);
            }

            Access.Changed(inventory);
            player.Message(MessageHud.MessageType.TopLeft, $"Set {target + 1} active");
            Transmog.Refresh(player);
            // relocated counts both grid items and slot items that went into the inventory grid.
            if (relocated > 0)
                player.Message(MessageHud.MessageType.Center, $"{relocated} items of set {target + 1} did not fit their slot and were put into your inventory");
            if (remainder.Records.Count > 0)
                Plugin.Log.LogWarning($"Set {target + 1}: {remainder.Records.Count} items stay stored with the set (missing prefab or no free cell).");
            Plugin.Log.LogInfo($"Switched set {from + 1} -> {target + 1}: stored {sharedBefore.Count}, restored {placed.Count}, dormant {remainder.Records.Count}.");
            return true;
        }

        /// <summary>
        /// Decides where every stored item ends up. Slot items go to their equipment cell; other
        /// items keep their old grid cell when it is free, otherwise the first free grid cell.
        /// </summary>
        private static List<Placement> Plan(Player player, SetPackage package, SetPackage remainder)
        {
            // Cells are keyed as y * 8 + x for an 8-wide grid; e.g. cell (3, 2) becomes 19.
            // Dormant records go straight to remainder. Slot records are handled first so their
            // cells are reserved before grid records pick cells; a second slot record for the same
            // cell stays stored.
            Inventory inventory = player.GetInventory();
            int rows = Topology.GridRows(player);
            var used = new HashSet<int>();
            var list = new List<Placement>();
            var relocate = new List<ItemRecord>();

            foreach (ItemRecord record in package.Records.Select(ItemRecords.Parse))
            {
                string dead = record.DormantReason();
                if (dead != null) { remainder.Records.Add(record.Raw); continue; }

                if (Topology.IsSlotRecord(record.Pos))
                {
                    Vector2i cell = Topology.FromLogical(player, record.Pos);
                    if (used.Add(cell.y * 8 + cell.x))
                        list.Add(new Placement { Record = record, Cell = cell, IsSlot = true });
                    else
                        remainder.Records.Add(record.Raw);
                }
                else
                    relocate.Add(record);
            }

            foreach (ItemRecord record in relocate)
            {
                Vector2i cell = record.Pos;
                // A grid record keeps its old cell when it lies inside the 8 by rows grid, is
                // empty and unclaimed; otherwise rows are scanned top to bottom, left to right,
                // for the first free, unclaimed cell. E.g. a stored position (9, 0) is out of
                // range and triggers the scan; no free cell sends the record to remainder.
                bool keep = cell.x >= 0 && cell.x < 8 && cell.y >= 0 && cell.y < rows
                            && inventory.GetItemAt(cell.x, cell.y) == null && !used.Contains(cell.y * 8 + cell.x);
                if (!keep)
                {
                    cell = new Vector2i(-1, -1);
                    for (int y = 0; y < rows && cell.x < 0; y++)
                        for (int x = 0; x < 8; x++)
                            if (inventory.GetItemAt(x, y) == null && !used.Contains(y * 8 + x))
                            { cell = new Vector2i(x, y); break; }
                }
                if (cell.x >= 0) { used.Add(cell.y * 8 + cell.x); list.Add(new Placement { Record = record, Cell = cell }); }
                else remainder.Records.Add(record.Raw);
            }
            return list;
        }

        /// <summary>
        /// Puts the player back as it was before the failed switch, and keeps the journal
        /// whenever that does not succeed.
        /// </summary>
        private static void Rollback(Player player, Inventory inventory, List<ItemDrop.ItemData> placed,
            List<ItemDrop.ItemData> removed, GearholdState.Journal journal, int from, int target)
        {
            // Placed items are removed first so their cells are free, then the removed items are
            // appended directly to the inventory's item list at their old m_gridPos. An occupied
            // cell throws, which skips the rest and leaves the journal in place.
            try
            {
                foreach (ItemDrop.ItemData item in placed)
                {
                    if (item == null) continue;
                    if (item.m_equipped) player.UnequipItem(item, false);
                    inventory.RemoveItem(item);
                }
                List<ItemDrop.ItemData> all = Access.InventoryItems(inventory);
                foreach (ItemDrop.ItemData item in removed)
                {
                    if (inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != null)
                        throw new InvalidOperationException("cell of " + item.m_shared.m_name + " is occupied");
                    item.m_equipped = false;
                    all.Add(item);
                }
                // The target set's original stored string is written back, and the active index
                // returns to the old set.
                if (!string.IsNullOrEmpty(journal.InPackage))
                    player.m_customData[GearholdState.SetKey(target)] = journal.InPackage;

                var state = GearholdState.ReadState(player);
                state.Active = from;
                GearholdState.WriteState(player, state);

                // The outgoing items are back in the inventory, so their stored package keeps
                // only the dormant records when it changed and the returned items match.
                if (GearholdState.TryReadSet(player, from, out SetPackage current, out string problem))
                {
                    var after = new SetPackage { SetIndex = from };
                    // If the commit already stored the outgoing items and the returned items match
                    // the journal's OutFingerprint, the package is cut back to its dormant
                    // records, since those items are in the inventory again. E.g. 5 stored items
                    // plus 1 dormant record leave 1 record; with no non-dormant records nothing is
                    // written.
                    after.Records.AddRange(current.Records.Where(r => ItemRecords.Parse(r).DormantReason() != null));
                    if (current.Records.Count != after.Records.Count
                        && journal.OutFingerprint == GearholdState.Fingerprint(player, removed))
                        GearholdState.WriteSet(player, after);
                }
                Access.Changed(inventory);
                // Reached only when every step succeeded; any throw above keeps the journal for
                // ResolveJournal on the next load.
                GearholdState.ClearJournal(player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Rollback incomplete, journal kept for recovery: " + e);
            }
        }

        /// <summary>
        /// Logs and shows the message, and returns false so callers can return its result directly.
        /// </summary>
        private static bool Fail(Player player, string message)
        {
            Plugin.Log.LogWarning(message);
            player.Message(MessageHud.MessageType.Center, message);
            return false;
        }

        // ----------------------------------------------------------------- load

        internal static void OnSpawned(Player player)
        {
            // The journal is resolved before sets are checked, orphans moved and dormant items
            // restored; SetReady comes last, so CanSwitch refuses switches until all of this has
            // run.
            ResolveJournal(player);

            for (int i = 0; i < 3; i++)
                if (player.m_customData.ContainsKey(GearholdState.SetKey(i))
                    && !GearholdState.TryReadSet(player, i, out _, out string problem))
                {
                    GearholdState.Quarantine(player, GearholdState.SetKey(i), "unreadable set " + (i + 1) + ": " + problem);
                    player.Message(MessageHud.MessageType.Center, $"Gearhold: set {i + 1} is damaged and was put aside (quarantine).");
                }

            MoveOrphansToGrid(player);
            RestoreDormant(player);

            GearholdState.SetReady(player, true);
            Transmog.Refresh(player);

            int quarantined = GearholdState.QuarantineCount(player);
            if (quarantined > 0)
                Plugin.Log.LogWarning($"{quarantined} Gearhold quarantine entries are kept on this character.");
        }

        /// <summary>
        /// A leftover journal is discarded when the set items and the stored active index match
        /// either side of the switch. Anything in between is kept for inspection.
        /// </summary>
        private static void ResolveJournal(Player player)
        {
            // A false result with present set means a journal exists but cannot be read, so it is
            // quarantined; with no journal there is nothing to do.
            if (!GearholdState.TryReadJournal(player, out GearholdState.Journal journal, out bool present))
            {
                if (present) GearholdState.Quarantine(player, GearholdState.JournalKeyName, "unreadable journal");
                return;
            }

            string current = GearholdState.Fingerprint(player, player.GetInventory().GetAllItems().Where(i => Topology.IsSetOwned(player, i.m_gridPos)));
            int active = GearholdState.ActiveSet(player);

            // The journal is discarded when the stored state matches either the committed side or
            // the untouched side. E.g. active equals To but the items match OutFingerprint:
            // neither holds, so the journal is quarantined.
            bool advanced = active == journal.To && current == journal.InFingerprint;
            bool untouched = active == journal.From && current == journal.OutFingerprint;

            if (advanced || untouched)
            {
                GearholdState.ClearJournal(player);
                return;
            }

            GearholdState.Quarantine(player, GearholdState.JournalKeyName, "interrupted switch " + (journal.From + 1) + "->" + (journal.To + 1));
            player.Message(MessageHud.MessageType.Center, "Gearhold: an interrupted set switch was found – data was saved aside, please check your inventory.");
        }

        /// <summary>Items that are neither a slot item nor in working cell should not vanish.</summary>
        private static void MoveOrphansToGrid(Player player)
        {
            Inventory inventory = player.GetInventory();
            int rows = Topology.GridRows(player);
            // Items in the working rows are left alone; items in hidden rows stay only if the slot
            // there accepts them, others go to the first free grid cell. The loop stops at the
            // first item with no room, leaving later items where they are.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (item.m_gridPos.y < rows)
                    continue;
                GearSlot? slot = item.m_gridPos.y >= rows ? Topology.SlotAt(player, item.m_gridPos) : null;
                if (slot != null && Topology.Accepts(slot.Value, item))
                    continue;
                Vector2i target = Topology.FindFreeGridCell(player);
                if (target.x < 0)
                { player.Message(MessageHud.MessageType.Center, "Gearhold: no room to move " + item.m_shared.m_name + " into the inventory"); break; }
                item.m_gridPos = target;
                Plugin.Log.LogInfo($"Moved {item.m_shared.m_name} out of a hidden cell it does not belong in, into the inventory.");
            }
            Access.Changed(inventory);
        }

        private static void RestoreDormant(Player player)
        {
            // Rebuilds stored records of the active set through Plan. Placed items get m_equipped
            // cleared so they are not treated as worn, and the package is rewritten with the
            // unplaced records only when at least one item was placed.
            int active = GearholdState.ActiveSet(player);
            if (!GearholdState.TryReadSet(player, active, out SetPackage package, out string problem) || package.IsEmpty)
                return;

            Inventory inventory = player.GetInventory();
            var remainder = new SetPackage { SetIndex = active };
            int placed = 0;
            foreach (Placement placement in Plan(player, package, remainder))
            {
                Vector2i cell = placement.Cell;
                // Occupied cells are not overwritten; their record goes back to remainder and
                // stays stored.
                // A record that throws stays stored, as in a switch.
                ItemDrop.ItemData clone;
                // An occupied cell is never overwritten: clone stays null and the record returns
                // to remainder.
                try { clone = inventory.GetItemAt(cell.x, cell.y) == null ? ItemRecords.Instantiate(placement.Record) : null; }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Set {active + 1}: rebuilding a stored item threw: {e}");
                    clone = null;
                }
                if (clone != null && Access.AddItemAt(inventory, clone, clone.m_stack, cell.x, cell.y))
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(cell.x, cell.y);
                    if (item != null) item.m_equipped = false;
                    placed++;
                }
                else
                    remainder.Records.Add(placement.Record.Raw);
            }
            if (placed > 0)
            {
                GearholdState.WriteSet(player, remainder);
                Plugin.Log.LogInfo($"Restored {placed} dormant items into set {active + 1}.");
            }
        }
    }
}
