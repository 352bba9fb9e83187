// Stand-in for the game's Inventory: items on a width x height grid, found by cell, stacked, counted, weighed,
// moved between inventories and saved.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private const int Format = 108;
    private readonly string m_name;
    private readonly int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel >= (int)worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    /// <summary>A free cell, scanning from the top row or from the bottom row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int r = 0; r < m_height; r++)
        {
            int y = topFirst ? r : m_height - 1 - r;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count(i => i.m_gridPos.y < m_height);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count(i => i.m_gridPos.y < m_height) < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    private static bool TopFirst(ItemDrop.ItemData item) =>
        item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;

    /// <summary>Merges into stacks of the same kind, the rest (the item itself) into a free cell.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, -1)) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i != item && i.IsSameType(item)).ToList())
            {
                int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                if (moved <= 0) continue;
                stack.m_stack += moved;
                item.m_stack -= moved;
                if (item.m_stack == 0) { Changed(false, false); return true; }
            }
        }
        Vector2i cell = FindEmptySlot(TopFirst(item));
        if (cell.x < 0) { Changed(false, false); return false; }
        item.m_gridPos = cell;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    /// <summary>A new item of this prefab (as crafting makes one).</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability();
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    /// <summary>Puts amount of the item at a cell: a copy into an empty cell, or onto a stack of the same kind.
    /// The item's own stack goes down by what was taken.</summary>
    private bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool pickedUp)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at == item || !at.IsSameType(item)) return false;
            int moved = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (moved <= 0) return false;
            at.m_stack += moved;
            item.m_stack -= moved;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            item.m_stack -= amount;
        }
        Changed(false, false);
        return true;
    }

    /// <summary>Moves amount of an item of another inventory to a cell of this one.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y, false)) return false;
        if (item.m_stack <= 0) fromInventory.RemoveItem(item);
        else fromInventory.Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
        Changed(false, false);
    }

    /// <summary>Everything of the other inventory that fits comes over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            item.m_equipped = false;
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        }
        Changed(false, false);
        fromInventory.Changed(false, false);
    }

    /// <summary>Moves the other inventory's items whose kind this one already holds; returns how many moved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int before = CountItems(null);
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (item.m_equipped || !ContainsItemByName(item.m_shared.m_name)) continue;
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        }
        int moved = CountItems(null) - before;
        if (message && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        fromInventory.Changed(false, false);
        return moved;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems = false)
    {
        bool all = allowAllItems || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));
        return m_inventory.All(i => i.m_shared.m_toolTier < 1000 && (all || i.m_shared.m_teleportable));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());

    private void Changed(bool a, bool b)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Format);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>Replaces the items with the saved ones; items whose prefab is unknown are left out.</summary>
    public void Load(ZPackage pkg)
    {
        // The format number is only passed on to the item loader, which reads one fixed layout
        // whatever its value, whereas the game reads older saves field by field according to their
        // version.
        int format = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var (hash, item) = ItemDrop.ItemData.Load(pkg, (Version.Item)format);
            if (item.m_dropPrefab != null) m_inventory.Add(item);
            else Debug.Log("Inventory " + m_name + ": no item prefab " + hash + ", item left out");
        }
        Changed(false, false);
    }
}
