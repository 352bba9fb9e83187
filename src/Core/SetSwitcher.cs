using System;
using System.Collections.Generic;
using System.Linq;
using BraneNo.Patches;

namespace BraneNo.Core
{
    // Switches the gear slots of the Gearhold between three sets. The inactive sets are stored
    // with the character as packages of item records and restored when their set becomes active.
    //
    // The items of the leaving set are written into its package and read back first; if a record
    // would not read back the way it was written, the switch is cancelled before anything is taken
    // out. Dormant records stay inside the package of their set. Every switch writes a journal
    // before anything changes; on the next spawn the journal is cleared if the state is consistent
    // and put aside otherwise.
    internal static class SetSwitcher
    {
        /// <summary>
        /// True only while Switch runs; TrySwitch sets and clears it around the call.
        /// </summary>
        internal static bool Switching { get; private set; }

        internal static bool TrySwitch(Player player, int target)
        {
            // A switch requested while another is running is refused without a message.
            if (Switching) return false;
            if (!CanSwitch(player, target, out string reason))
            {
                if (!string.IsNullOrEmpty(reason)) player.Message(MessageHud.MessageType.Center, reason);
                return false;
            }
            Switching = true;
            // The finally clears the flag even when Switch throws, so a failure cannot block later
            // switches.
            try { return Switch(player, target); } finally { Switching = false; }
        }

        // Empty reasons are not shown to the player.
        internal static bool CanSwitch(Player player, int target, out string reason)
        {
            reason = null;
            if (player == null || player != Player.m_localPlayer || !GearholdState.IsReady(player))
            {
                // An empty reason refuses without a message. TrySwitch shows only non-empty
                // reasons.
                reason = "";
                return false;
            }
            var active = GearholdState.ActiveSet(player);
            // An out-of-range target or the set already active is refused with a null reason, so
            // nothing is shown either.
            if (target < 0 || target >= Topology.SetCount || target == active) return false;
            if (player.IsDead() || player.IsTeleporting() || Access.IsLoading(player))
                reason = "Can't switch sets right now";
            else if (player.InAttack() || player.InDodge())
                reason = "Can't switch sets while attacking";
            else if (player.IsSwimming() && !player.IsOnGround())
                reason = "Can't switch sets while swimming";
            else if (Access.ActionQueue(player).Count > 0)
                reason = "Wait until your gear is equipped";
            else if (InventoryGui.instance != null && Access.DragItem(InventoryGui.instance) != null)
                reason = "Put down the item you are holding first";
            // The checks run in order, and only the first matching reason is reported.
            return reason == null;
        }

        private static bool Switch(Player player, int target)
        {
            var inventory = player.GetInventory();
            var state = GearholdState.ReadState(player);
            var from = state.Active;
            Trinkets.ClearFlags(player);

            // Read first, write only at the very end: a damaged record cancels the switch.
            if (!GearholdState.TryReadSet(player, from, out var fromPackage, out var setError))
                return Fail(player, $"Set {from + 1} is damaged ({setError})");
            // Both packages are read before anything is touched, so a damaged target set cancels
            // with the inventory unchanged.
            if (!GearholdState.TryReadSet(player, target, out var targetPackage, out setError))
                return Fail(player, $"Set {target + 1} is damaged ({setError})");

            var outgoing = inventory.GetAllItems().Where(i => Topology.IsSetOwned(player, i.m_gridPos)).ToList();
            // Items outside the set cells form the shared inventory. The switch must leave them as
            // they are.
            var others = inventory.GetAllItems().Where(i => !Topology.IsSetOwned(player, i.m_gridPos)).ToList();
            // Stack sizes are captured by index. The check after the switch compares each shared
            // item against them.
            var sharedStacks = others.Select(i => i.m_stack).ToList();

            // Outgoing set: every item is written and read back. An item that does not pass the
            // read-back test cancels the switch and stays.
            var keepPackage = new SetPackage { SetIndex = from };
            foreach (var item in outgoing)
            {
                if (!ItemRecords.CanWrite(item, out var writeReason))
                    return Fail(player, $"Set switch cancelled: {writeReason}");
                var logical = Topology.ToLogical(player, item.m_gridPos);
                var bytes = ItemRecords.Write(item, logical);
                // The bytes are parsed again and compared with the live item at the same logical
                // position. Any mismatch stops the switch before an item is removed.
                if (!ItemRecords.Matches(item, ItemRecords.Parse(bytes), logical, out var mismatch))
                    return Fail(player, $"Set switch cancelled: {item.m_shared.m_name} could not be stored safely ({mismatch})");
                keepPackage.Records.Add(bytes);
            }
            // Dormant records of the leaving set's previous package follow the fresh records, so
            // they stay with that set.
            keepPackage.Records.AddRange(fromPackage.Records);

            // Place the arriving set. Records that cannot be placed stay stored with it.
            var dormantPackage = new SetPackage { SetIndex = target };
            // Plan puts every record it cannot place (dormant, second record for a slot cell, no
            // free cell) into dormantPackage.
            var placements = Plan(player, targetPackage, dormantPackage);
            // Counts records planned for a grid cell instead of a slot. Slot records that fall
            // back to the grid are added below.
            var displaced = placements.Count(p => !p.IsSlot);

            // Journal before anything changes: if we crash after this point, the old set is still
            // the consistent state and the journal tells us which copy of the data to keep.
            var journal = new GearholdState.Journal
            {
                From = from, To = target,
                OutFingerprint = GearholdState.Fingerprint(player, outgoing),
                InFingerprint = GearholdState.Fingerprint(placements.Where(p => p.IsSlot).Select(p => p.Record)),
                OutPackage = keepPackage.Encode(),
                InPackage = targetPackage.IsEmpty ? "" : player.m_customData[GearholdState.SetKey(target)]
            };
            // Written before the first unequip. InPackage keeps the raw stored string of the
            // target set so a rollback can put it back.
            GearholdState.WriteJournal(player, journal);

            var placed = new List<ItemDrop.ItemData>();
            var removed = new List<ItemDrop.ItemData>();
            // Captured before unequipping, so a rollback can equip the same items again.
            var wasEquipped = outgoing.Where(i => i.m_equipped && player.IsItemEquiped(i)).ToList();
            try
            {
                foreach (var item in outgoing)
                    if (item.m_equipped) player.UnequipItem(item, false);
                // Only items that were actually removed are listed, so a rollback re-adds only
                // those.
                foreach (var item in outgoing)
                    if (inventory.RemoveItem(item)) removed.Add(item);

                foreach (var placement in placements)
                {
                    var cell = placement.Cell;
                    ItemDrop.ItemData item;
                    // A record that throws or yields null is kept raw in the target package
                    // instead of being lost.
                    try { item = ItemRecords.Instantiate(placement.Record); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Set {target + 1}: rebuilding a stored item threw: {e}"); item = null; }
                    if (item == null)
                    {
                        Plugin.Log.LogWarning($"Set {target + 1}: a stored item could not be rebuilt and stays stored with the set.");
                        dormantPackage.Records.Add(placement.Record.Raw);
                        continue;
                    }
                    // Plan does not check slot cells against the current inventory. A taken or
                    // refused cell falls back to the first free grid cell.
                    if (inventory.GetItemAt(cell.x, cell.y) != null || !Access.AddItemAt(inventory, item, item.m_stack, cell.x, cell.y))
                    {
                        var spot = Topology.FindFreeGridCell(player);
                        Plugin.Log.LogWarning($"Set {target + 1}: {item.m_shared.m_name} could not go to {cell} ({inventory.GetItemAt(cell.x, cell.y)?.m_shared.m_name ?? "refused"}), " +
                            (spot.x >= 0 ? "put into the inventory" : "stays stored"));
                        // x < 0 means no free cell was found.
                        if (spot.x < 0 || !Access.AddItemAt(inventory, item, item.m_stack, spot.x, spot.y))
                        {
                            // No room left: keep it stored with the set.
                            dormantPackage.Records.Add(placement.Record.Raw);
                            continue;
                        }
                        cell = spot;
                        if (placement.IsSlot) displaced++;
                    }
                    // The instance the inventory now holds at that cell is tracked, not the one
                    // passed in.
                    placed.Add(inventory.GetItemAt(cell.x, cell.y));
                }

                // Package first, active set last: a crash in between is covered by the journal.
                GearholdState.WriteSet(player, keepPackage);
                // Replaces the package just unpacked with only what could not be placed.
                GearholdState.WriteSet(player, dormantPackage);
                // The active index changes last. Until it does, the state still points at the old
                // set.
                state.Active = target;
                GearholdState.WriteState(player, state);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Set switch failed, rolling back: " + e);
                Rollback(player, inventory, placed, removed, journal, from, target);
                foreach (var item in wasEquipped)
                    if (inventory.ContainsItem(item) && !player.IsItemEquiped(item) && !Trinkets.IsExtraCell(player, item.m_gridPos)) { item.m_equipped = false; player.EquipItem(item, false); }
                return Fail(player, "Set switch failed (" + e.Message + ") – your gear was restored");
            }

            // Arriving items that were equipped when they were stored are equipped again.
            foreach (var item in placed) if (item != null && item.m_equipped) { item.m_equipped = false; player.EquipItem(item, false); }

            // Each shared item must still be present with the stack it had before. One missing or
            // restacked item counts as a change.
            var shared = others.Select((item, i) => inventory.ContainsItem(item) && item.m_stack == sharedStacks[i]).All(ok => ok);
            if (!shared)
            {
                // Something changed the shared inventory during the switch: keep the journal for inspection.
                Plugin.Log.LogError("Shared inventory changed during a set switch – keeping journal for inspection.");
                // The journal is moved aside instead of cleared.
                GearholdState.Quarantine(player, GearholdState.JournalKeyName, "inventory grid changed during switch " + (from + 1) + "->" + (target + 1));
            }
            else
            {
                GearholdState.ClearJournal(player);
            }

            Access.Changed(inventory);
            player.Message(MessageHud.MessageType.TopLeft, $"Set {target + 1} active");
            Transmog.Refresh(player);
            if (displaced > 0)
                player.Message(MessageHud.MessageType.Center, $"{displaced} items of set {target + 1} did not fit their slot and were put into your inventory");
            if (dormantPackage.Records.Count > 0)
                Plugin.Log.LogWarning($"Set {target + 1}: {dormantPackage.Records.Count} items stay stored with the set (missing prefab or no free cell).");
            Plugin.Log.LogInfo($"Switched set {from + 1} -> {target + 1}: stored {outgoing.Count}, restored {placed.Count}, dormant {dormantPackage.Records.Count}.");
            return true;
        }

        private sealed class Placement
        {
            public ItemRecord Record;
            public Vector2i Cell;
            public bool IsSlot;
        }

        // Where each record of the arriving set goes back to, in the current grid layout.
        private static List<Placement> Plan(Player player, SetPackage package, SetPackage remainder)
        {
            var inventory = player.GetInventory();
            var rows = Topology.GridRows(player);
            // Cells are keyed as y * 8 + x. For example, cell (3,2) gives 19.
            var occupied = new HashSet<int>();
            var placements = new List<Placement>();
            var others = new List<ItemRecord>();
            foreach (var record in package.Records.Select(ItemRecords.Parse))
            {
                // Dormant records go straight back to storage.
                if (record.DormantReason() != null) { remainder.Records.Add(record.Raw); continue; }
                if (Topology.IsSlotRecord(record.Pos))
                {
                    var cell = Topology.FromLogical(player, record.Pos);
                    // When two records map to the same slot cell, the first is placed and the
                    // second stays stored.
                    if (occupied.Add(cell.y * Topology.Width + cell.x)) placements.Add(new Placement { Record = record, Cell = cell, IsSlot = true });
                    else remainder.Records.Add(record.Raw);
                }
                else others.Add(record);
            }
            // Grid records are placed only after every slot record, so the slot cells are reserved
            // first.
            foreach (var record in others)
            {
                var pos = record.Pos;
                // The stored position is kept if it is inside the 8-column grid and free.
                // Otherwise the first free cell is used, scanning row by row.
                if (pos.x < 0 || pos.x >= Topology.Width || pos.y < 0 || pos.y >= rows || inventory.GetItemAt(pos.x, pos.y) != null || occupied.Contains(pos.y * Topology.Width + pos.x))
                {
                    pos = new Vector2i(-1, -1);
                    for (var y = 0; y < rows && pos.x < 0; y++)
                        for (var x = 0; x < Topology.Width; x++)
                            if (inventory.GetItemAt(x, y) == null && !occupied.Contains(y * Topology.Width + x)) { pos = new Vector2i(x, y); break; }
                }
                // With no free cell left, the record stays stored.
                if (pos.x >= 0) { occupied.Add(pos.y * Topology.Width + pos.x); placements.Add(new Placement { Record = record, Cell = pos, IsSlot = false }); }
                else remainder.Records.Add(record.Raw);
            }
            return placements;
        }

        private static void Rollback(Player player, Inventory inventory, List<ItemDrop.ItemData> placed, List<ItemDrop.ItemData> removed, GearholdState.Journal journal, int from, int target)
        {
            try
            {
                // Everything placed so far leaves the inventory before the old items return to
                // their cells.
                foreach (var item in placed)
                    if (item != null) { if (item.m_equipped) player.UnequipItem(item, false); inventory.RemoveItem(item); }

                // Removed items are added straight to the item list so they keep their own grid
                // positions. An occupied cell aborts the rollback and leaves the journal in place.
                var items = Access.InventoryItems(inventory);
                foreach (var item in removed)
                {
                    if (inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != null) throw new InvalidOperationException("cell of " + item.m_shared.m_name + " is occupied");
                    // Equipping again is done by the caller from its list of equipped items.
                    item.m_equipped = false;
                    items.Add(item);
                }

                if (!string.IsNullOrEmpty(journal.InPackage)) player.m_customData[GearholdState.SetKey(target)] = journal.InPackage;
                var state = GearholdState.ReadState(player);
                state.Active = from;
                GearholdState.WriteState(player, state);

                // If the source package was already written with the outgoing items, those items are
                // back in the inventory now: keep only the dormant records of that package.
                if (GearholdState.TryReadSet(player, from, out var sourcePackage, out _))
                {
                    var rescued = new SetPackage { SetIndex = from };
                    rescued.Records.AddRange(sourcePackage.Records.Where(r => ItemRecords.Parse(r).DormantReason() != null));
                    // A count difference means the package holds non-dormant records. They are
                    // dropped only when the removed items match the journal fingerprint, that is,
                    // when all outgoing items are back.
                    if (sourcePackage.Records.Count != rescued.Records.Count &&
                        journal.OutFingerprint == GearholdState.Fingerprint(player, removed))
                        GearholdState.WriteSet(player, rescued);
                }
                Access.Changed(inventory);
                // Cleared only after a full rollback. Any exception keeps the journal for
                // ResolveJournal on the next spawn.
                GearholdState.ClearJournal(player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Rollback incomplete, journal kept for recovery: " + e);
            }
        }

        private static bool Fail(Player player, string message)
        {
            Plugin.Log.LogWarning(message);
            player.Message(MessageHud.MessageType.Center, message);
            return false;
        }

        // ===== Character entry: recover, tidy, restore =====

        internal static void OnSpawned(Player player)
        {
            // The journal is resolved before sets are checked or items moved, so its fingerprints
            // are compared against the state as it was saved.
            ResolveJournal(player);
            for (var s = 0; s < Topology.SetCount; s++)
                if (player.m_customData.ContainsKey(GearholdState.SetKey(s)) && !GearholdState.TryReadSet(player, s, out _, out var error))
                {
                    // An unreadable set is moved aside so later reads of that set do not fail on
                    // it.
                    GearholdState.Quarantine(player, GearholdState.SetKey(s), "unreadable set " + (s + 1) + ": " + error);
                    player.Message(MessageHud.MessageType.Center, $"Gearhold: set {s + 1} is damaged and was put aside (quarantine).");
                }
            MoveOrphansToGrid(player);
            RestoreDormant(player);
            // CanSwitch refuses every switch until this point.
            GearholdState.SetReady(player, true);
            Transmog.Refresh(player);

            var quarantined = GearholdState.QuarantineCount(player);
            if (quarantined > 0) Plugin.Log.LogWarning($"{quarantined} Gearhold quarantine entries are kept on this character.");
        }

        private static void ResolveJournal(Player player)
        {
            if (!GearholdState.TryReadJournal(player, out var journal, out var existed))
            {
                // A journal that exists but cannot be read is put aside instead of dropped.
                if (existed) GearholdState.Quarantine(player, GearholdState.JournalKeyName, "unreadable journal");
                return;
            }
            // Fingerprint of the set items currently in the inventory, compared with both sides of
            // the journal.
            var fromFingerprint = GearholdState.Fingerprint(player, player.GetInventory().GetAllItems().Where(i => Topology.IsSetOwned(player, i.m_gridPos)));
            var active = GearholdState.ActiveSet(player);
            // Either the switch finished, or everything still points at the old set (the journal is
            // written before anything changes). Both are consistent states; the journal is done.
            var completed = active == journal.To && fromFingerprint == journal.InFingerprint;
            // Any other combination means the switch stopped partway. Neither copy is trusted, so
            // the journal is put aside.
            var untouched = active == journal.From && fromFingerprint == journal.OutFingerprint;
            if (completed || untouched)
            {
                GearholdState.ClearJournal(player);
                return;
            }
            GearholdState.Quarantine(player, GearholdState.JournalKeyName, "interrupted switch " + (journal.From + 1) + "->" + (journal.To + 1));
            player.Message(MessageHud.MessageType.Center, "Gearhold: an interrupted set switch was found – data was saved aside, please check your inventory.");
        }

        // Items stored in the hidden band but not belonging to that cell must not vanish. Anything
        // that belongs to a real slot is left alone.
        private static void MoveOrphansToGrid(Player player)
        {
            var inventory = player.GetInventory();
            var rows = Topology.GridRows(player);
            foreach (var item in inventory.GetAllItems().ToList())
            {
                // Rows from GridRows upward are the hidden band. An item there moves out if its
                // cell has no slot or the slot does not accept it.
                if (item.m_gridPos.y >= rows && (!Topology.SlotAt(player, item.m_gridPos).HasValue || !Topology.Accepts(Topology.SlotAt(player, item.m_gridPos).Value, item)))
                {
                    var free = Topology.FindFreeGridCell(player);
                    // Stops at the first item without room. The remaining orphans stay where they
                    // are.
                    if (free.x < 0) { player.Message(MessageHud.MessageType.Center, "Gearhold: no room to move " + item.m_shared.m_name + " into the inventory"); break; }
                    item.m_gridPos = free;
                    Plugin.Log.LogInfo("Moved " + item.m_shared.m_name + " out of a hidden cell it does not belong in, into the inventory.");
                }
            }
            Access.Changed(inventory);
        }

        // Records of the active set that are no longer dormant go back into their cells; what
        // cannot be placed stays stored with the set.
        private static void RestoreDormant(Player player)
        {
            var active = GearholdState.ActiveSet(player);
            // With no readable package, or an empty one, there is nothing to restore.
            if (!GearholdState.TryReadSet(player, active, out var package, out _) || package.IsEmpty) return;
            var inventory = player.GetInventory();
            var remainder = new SetPackage { SetIndex = active };
            var restored = 0;
            foreach (var placement in Plan(player, package, remainder))
            {
                var cell = placement.Cell;
                // An occupied cell is not instantiated, and its record stays stored.
                // A record that throws stays stored, as in a switch.
                ItemDrop.ItemData item;
                try { item = inventory.GetItemAt(cell.x, cell.y) == null ? ItemRecords.Instantiate(placement.Record) : null; }
                catch (Exception e) { Plugin.Log.LogWarning($"Set {active + 1}: rebuilding a stored item threw: {e}"); item = null; }
                if (item != null && Access.AddItemAt(inventory, item, item.m_stack, cell.x, cell.y))
                {
                    var added = inventory.GetItemAt(cell.x, cell.y);
                    // Restored items are never treated as equipped.
                    if (added != null) added.m_equipped = false;
                    restored++;
                }
                else remainder.Records.Add(placement.Record.Raw);
            }
            // The package is rewritten only when something was restored. Otherwise the stored
            // string is left untouched.
            if (restored > 0)
            {
                GearholdState.WriteSet(player, remainder);
                Plugin.Log.LogInfo($"Restored {restored} dormant items into set {active + 1}.");
            }
        }
    }
}
