using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace BraneNo.Core
{
    /// One stored item, kept as the bytes Inventory would have written so it
    /// can be instantiated identical later.
    internal sealed class ItemRecord
    {
        /// <summary>
        /// The bytes are kept whole, so fields this mod does not decode still survive a round trip.
        /// </summary>
        public byte[] Raw;
        public int FormatVersion;
        public int PrefabHash;
        public ItemDrop.ItemData Header;
        public string ParseError; // set when this record is unreadable

        public bool Parsed { get { return ParseError == null; } }
        public Vector2i Pos { get { return Header != null ? Header.m_gridPos : new Vector2i(-1, -1); } }

        /// Null when the prefab is loaded and the stack fits its max stack
        /// size; otherwise the reason the record cannot be restored now.
        public string DormantReason()
        {
            if (!Parsed) return ParseError;
            if (ObjectDB.instance == null) return "ObjectDB not ready";
            var prefab = ObjectDB.instance.GetItemPrefab(PrefabHash);
            if (prefab == null) return "item prefab " + PrefabHash + " not loaded";
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return "prefab " + prefab.name + " has no ItemDrop";
            // A record whose stack is over the prefab's current maximum is held back rather than
            // restored as an oversized stack.
            if (Header.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
                return "stack " + Header.m_stack + " exceeds max stack " + drop.m_itemData.m_shared.m_maxStackSize;
            return null;
        }
    }

    /// Single items framed as Inventory.Save frames them, with the format
    /// version probed from the running game.
    internal static class ItemRecords
    {
        private static int s_inventoryFormat = -1;

        internal static int InventoryFormat
        {
            get
            {
                // The format is probed once by saving an empty inventory and reading its leading
                // int, then cached for the session.
                if (s_inventoryFormat < 0)
                {
                    var probe = new ZPackage();
                    new Inventory("BraneNo.Probe", null, 1, 1).Save(probe);
                    s_inventoryFormat = new ZPackage(probe.GetArray()).ReadInt();
                }
                return s_inventoryFormat;
            }
        }

        /// Only items with a prefab can be written.
        internal static bool CanWrite(ItemDrop.ItemData item, out string reason)
        {
            if (item.m_dropPrefab == null)
            {
                reason = "item " + (item.m_shared != null ? item.m_shared.m_name : null) + " has no prefab";
                return false;
            }
            reason = null;
            return true;
        }

        /// Bytes Inventory.Load accepts, holding one item. The grid position is
        /// replaced by storedPos while saving and restored afterwards.
        internal static byte[] Write(ItemDrop.ItemData item, Vector2i storedPos)
        {
            var was = item.m_gridPos;
            try
            {
                // The live position is swapped only for the save and put back in finally, so an
                // exception from Save still leaves the item where it was.
                item.m_gridPos = storedPos;
                var pkg = new ZPackage();
                pkg.Write(InventoryFormat);
                // A count of 1 frames the bytes as a one-item inventory, which is what Parse and
                // Instantiate expect.
                pkg.Write((ushort)1);
                item.Save(pkg);
                return pkg.GetArray();
            }
            finally
            {
                item.m_gridPos = was;
            }
        }

        /// Decode the framing and header of a record, enough to account for
        /// and fingerprint it.
        internal static ItemRecord Parse(byte[] raw)
        {
            var rec = new ItemRecord { Raw = raw };
            try
            {
                var pkg = new ZPackage(raw);
                rec.FormatVersion = pkg.ReadInt();
                // Records newer than the running game, or older than format 108, are marked
                // unreadable rather than loaded with the wrong layout.
                if (rec.FormatVersion > InventoryFormat)
                    rec.ParseError = "item format " + rec.FormatVersion + " is newer than this game (" + InventoryFormat + ")";
                else if (rec.FormatVersion < 108)
                    rec.ParseError = "item format " + rec.FormatVersion + " is not supported";
                else
                {
                    int n = pkg.ReadUShort();
                    // Anything but exactly one item makes the record unreadable, with no further
                    // parsing.
                    if (n != 1) { rec.ParseError = "record holds " + n + " items"; return rec; }
                    var loaded = ItemDrop.ItemData.Load(pkg, (Version.Item)rec.FormatVersion);
                    rec.PrefabHash = loaded.Item1;
                    rec.Header = loaded.Item2;
                    if (rec.PrefabHash == 0) rec.ParseError = "record has no prefab";
                }
            }
            catch (Exception e) { rec.ParseError = "unreadable record: " + e.Message; }
            return rec;
        }

        /// A fresh instance loaded through a scratch inventory; null unless
        /// exactly one item results.
        internal static ItemDrop.ItemData Instantiate(ItemRecord record)
        {
            // The scratch grid is 8 by 255 so any stored position fits and Load does not drop the
            // item.
            var scratch = new Inventory("BraneNo.Scratch", null, 8, 255);
            scratch.Load(new ZPackage(record.Raw));
            var all = scratch.GetAllItems();
            return all.Count == 1 ? all[0] : null;
        }

        /// Whether a live item already carries what the record describes,
        /// field by field, with durability compared within a small margin.
        internal static bool Matches(ItemDrop.ItemData live, ItemRecord record, Vector2i storedPos,
            out string difference)
        {
            difference = null;
            var h = record.Header;
            if (!record.Parsed) { difference = record.ParseError; return false; }
            if (live.m_dropPrefab == null || record.PrefabHash != live.m_dropPrefab.name.GetStableHashCode())
                difference = "prefab";
            else if (h.m_stack != live.m_stack) difference = "stack";
            else if (h.m_quality != live.m_quality) difference = "quality";
            else if (h.m_variant != live.m_variant) difference = "variant";
            else if (h.m_crafterID != live.m_crafterID || h.m_crafterName != live.m_crafterName) difference = "crafter";
            else if (h.m_worldLevel != live.m_worldLevel) difference = "world level";
            else if (Mathf.Abs(h.m_durability - live.m_durability) > 0.011f) difference = "durability";
            else if (h.m_gridPos != storedPos) difference = "position";
            else if (!SameCustomData(h.m_customData, live.m_customData)) difference = "custom data";
            return difference == null;
        }

        private static bool SameCustomData(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal counts plus every key of a found in b with the same value means both
            // dictionaries hold the same entries.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                string other;
                if (!b.TryGetValue(kv.Key, out other) || other != kv.Value) return false;
            }
            return true;
        }
    }
}
