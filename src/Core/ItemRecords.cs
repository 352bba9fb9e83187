using HarmonyLib;

namespace BraneNo.Core;

/// <summary>
/// What an inventory element on disk looks like, how to move an item between
/// representations without losing anything, and which version of the game's
/// element the build expects.
/// </summary>
/// <remarks>
/// <para>
/// Records are read and written with the game's own item serializer rather
/// than through a parsed structure that could drift.
/// </para>
/// <para>
/// The format lives with the game, not with us. We write whatever the running
/// build's own serializer expects — see <see cref="ItemRecords.InventoryFormat"/>,
/// probed once and cached.
/// </para>
/// <para>
/// <see cref="ItemRecords.Matches"/> compares a live item against a stored
/// record field by field and names the first field that differs.
/// </para>
/// </remarks>
internal static class ItemRecords
{
    /// <summary>
    /// The inventory element format this build writes, read from the game's
    /// serializer.
    /// </summary>
    internal static int InventoryFormat
    {
        get
        {
            // -1 means the format has not been probed yet; any other value is the cached result
            // and is returned without touching the game.
            if (s_inventoryFormat >= 0)
            {
                return s_inventoryFormat;
            }
            // An empty 1x1 inventory is saved and only its leading int is read back, because the
            // game's Inventory.Save writes its format number first.
            ZPackage probe = new();
            new Inventory("BraneNo.Probe", null, 1, 1).Save(probe);
            s_inventoryFormat = new ZPackage(probe.GetArray()).ReadInt();
            return s_inventoryFormat;
        }
    }

    private static int s_inventoryFormat = -1;

    /// <remarks>
    /// Every element is tagged with a prefab handle, so a null one means the
    /// item cannot be re-created from its record.
    /// </remarks>
    internal static bool CanWrite(ItemDrop.ItemData item, out string? reason)
    {
        if (item.m_dropPrefab == null)
        {
            reason = "item " + item.m_shared?.m_name + " has no prefab";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>Item to storable bytes, at a caller chosen slot.</summary>
    internal static byte[] Write(ItemDrop.ItemData item, Vector2i storedPos)
    {
        // The grid position is overwritten only so the record carries storedPos; the finally block
        // puts the live item back in its own slot even if Save throws.
        Vector2i saved = item.m_gridPos;
        try
        {
            item.m_gridPos = storedPos;
            ZPackage pkg = new();
            // This header (format, then a ushort count of 1) is the layout Parse checks and the
            // layout Inventory.Load reads in Instantiate.
            pkg.Write(InventoryFormat);
            pkg.Write((ushort)1);
            item.Save(pkg);
            return pkg.GetArray();
        }
        finally
        {
            item.m_gridPos = saved;
        }
    }

    /// <summary>Storable bytes to a record, header lifted without creating anything.</summary>
    internal static ItemRecord Parse(byte[] raw)
    {
        ItemRecord record = new() { Raw = raw };
        try
        {
            ZPackage pkg = new(raw);
            record.FormatVersion = pkg.ReadInt();
            // A record from a newer build is refused before any item data is deserialised.
            if (record.FormatVersion > InventoryFormat)
            {
                record.ParseError = "item format " + record.FormatVersion
                    + " is newer than this game (" + InventoryFormat + ")";
                return record;
            }
            if (record.FormatVersion < 108)
            {
                record.ParseError = "item format " + record.FormatVersion
                    + " is not supported";
                return record;
            }
            ushort count = pkg.ReadUShort();
            // A record holds exactly one item; zero or several are reported rather than loaded.
            if (count != 1)
            {
                record.ParseError = "record holds " + count + " items";
                return record;
            }
            var (hash, item) = ItemDrop.ItemData.Load(
                pkg, (Version.Item)record.FormatVersion);
            record.PrefabHash = hash;
            record.Header = item;
            // A zero hash leaves Header set but flags the record, so Parsed callers still see it
            // as unusable.
            if (hash == 0)
            {
                record.ParseError = "record has no prefab";
            }
        }
        catch (System.Exception e)
        {
            record.ParseError = "unreadable record: " + e.Message;
        }
        return record;
    }

    /// <summary>
    /// Fresh item instance from a record's bytes, discarded afterwards.
    /// </summary>
    /// <remarks>
    /// A throwaway inventory supplies the grid dimensions the deserializer
    /// validates against.
    /// </remarks>
    internal static ItemDrop.ItemData? Instantiate(ItemRecord record)
    {
        Inventory scratch = new("BraneNo.Scratch", null, 8, 255);
        scratch.Load(new ZPackage(record.Raw));
        System.Collections.Generic.List<ItemDrop.ItemData> all = scratch.GetAllItems();
        // Null unless the load produced exactly one item.
        return all.Count != 1 ? null : all[0];
    }

    /// <remarks>
    /// Placement is checked too.
    /// </remarks>
    internal static bool Matches(ItemDrop.ItemData live, ItemRecord record,
        Vector2i storedPos, out string? difference)
    {
        difference = null;
        ItemDrop.ItemData stored = record.Header;
        // Checks run in this order and only the first difference is named; a parse error takes
        // priority over every field.
        if (!record.Parsed)
        {
            difference = record.ParseError;
        }
        else if (live.m_dropPrefab == null
            || record.PrefabHash != live.m_dropPrefab.name.GetStableHashCode())
        {
            difference = "prefab";
        }
        else if (stored.m_stack != live.m_stack)
        {
            difference = "stack";
        }
        else if (stored.m_quality != live.m_quality)
        {
            difference = "quality";
        }
        else if (stored.m_variant != live.m_variant)
        {
            difference = "variant";
        }
        else if (stored.m_crafterID != live.m_crafterID || stored.m_crafterName != live.m_crafterName)
        {
            difference = "crafter";
        }
        else if (stored.m_worldLevel != live.m_worldLevel)
        {
            difference = "world level";
        }
        else if (UnityEngine.Mathf.Abs(stored.m_durability - live.m_durability) > 0.011f)
        {
            difference = "durability";
        }
        else if (stored.m_gridPos != storedPos)
        {
            difference = "position";
        }
        else if (!SameCustomData(stored.m_customData, live.m_customData))
        {
            difference = "custom data";
        }
        return difference == null;
    }

    /// <summary>
    /// Order does not matter: the same count plus every key of a found in b with an equal value
    /// means equal.
    /// </summary>
    private static bool SameCustomData(System.Collections.Generic.Dictionary<string, string> a,
        System.Collections.Generic.Dictionary<string, string> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (var pair in a)
        {
            if (!b.TryGetValue(pair.Key, out string v) || v != pair.Value)
            {
                return false;
            }
        }
        return true;
    }
}
