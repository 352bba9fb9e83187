using UnityEngine;

namespace BraneNo.Core
{
    /// <summary>
    /// One stored item as read from raw bytes. Header and ParseError tell how far reading got.
    /// </summary>
    internal sealed class ItemRecord
    {
        public byte[] Raw;
        public int FormatVersion;
        public int PrefabHash;            // Item type, kept when the item itself cannot be resolved
        public ItemDrop.ItemData Header;  // null when the item could not be resolved
        public string ParseError;         // null when the item was fully parsed

        public bool Parsed { get { return ParseError == null; } }
        /// <summary>
        /// (-1, -1) marks an item with no known grid position.
        /// </summary>
        public Vector2i Pos { get { return Header == null ? new Vector2i(-1, -1) : Header.m_gridPos; } }

        // Why a well-formed record still cannot be made into an item, or null when it can.
        public string DormantReason()
        {
            // Checks run in order and the first failure is returned. A stack of 120 against a max
            // of 100 gives "stack 120 exceeds max stack 100".
            if (!Parsed) return ParseError;
            if (ObjectDB.instance == null) return "ObjectDB not ready";
            var prefab = ObjectDB.instance.GetItemPrefab(PrefabHash);
            if (prefab == null) return "item prefab " + PrefabHash + " not loaded";
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return "prefab " + prefab.name + " has no ItemDrop";
            if (Header.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
                return "stack " + Header.m_stack + " exceeds max stack " + drop.m_itemData.m_shared.m_maxStackSize;
            return null;
        }
    }
}
