// Stand-in for the game's items: item prefabs (ItemDrop), item instances with their shared definition, their
// save format, the binary package they are saved in, status effects, recipes and the damage types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 1000 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public static class Version
{
    public enum Item { Current = 108 }
}

/// <summary>A binary buffer: values are read back in the order they were written.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String)) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }

    public int ReadInt() => m_reader.ReadInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException("bad array length " + length);
        return m_reader.ReadBytes(length);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_toolTier;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public float m_armor;
            public float m_armorPerLevel = 2f;
            public Material m_armorMaterial;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime = 1800f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public string m_ammoType = "";
            public float m_movementModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_heatResistanceModifier;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
            && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        public float GetArmor() => m_shared.m_armor + Math.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Math.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages.Plus(m_shared.m_damagesPerLevel, Math.Max(0, m_quality - 1));

        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Ammo
                or ItemType.Legs or ItemType.TwoHandedWeapon or ItemType.Torch or ItemType.Shoulder or ItemType.Utility
                or ItemType.Tool or ItemType.TwoHandedWeaponLeft or ItemType.Trinket => true,
            _ => false,
        };

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name : "");
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>One item as Save wrote it, with the stable hash of its prefab name (0 for none).</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            string prefabName = pkg.ReadString();
            GameObject prefab = prefabName.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemData();
            item.m_dropPrefab = prefab;
            item.m_customData = new Dictionary<string, string>();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            return (prefabName.Length > 0 ? prefabName.GetStableHashCode() : 0, item);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public int NameHash() => name.GetStableHashCode();
    public virtual string GetTooltipString() => m_tooltip;
}

public class SEMan
{
    private readonly List<StatusEffect> m_effects = new List<StatusEffect>();

    /// <summary>
    /// resetTime, itemLevel and skillLevel are ignored, and the given effect itself is stored
    /// rather than a copy; one already present with the same name hash is returned unchanged, while
    /// the game clones the effect and can restart its timer.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = m_effects.FirstOrDefault(e => e.NameHash() == statusEffect.NameHash());
        if (have != null) return have;
        m_effects.Add(statusEffect);
        return statusEffect;
    }

    public bool HaveStatusEffect(int nameHash) => m_effects.Any(e => e.NameHash() == nameHash);
    /// <summary>
    /// quiet is ignored; every effect with the hash is dropped at once.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public List<StatusEffect> GetStatusEffects() => m_effects;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes = 12 }
}

public class EffectList
{
    public class EffectData { public GameObject m_prefab; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class Attack
{
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public GameObject m_attackProjectile;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
}

public class Recipe : ScriptableObject
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
}

public class WeakSpot : MonoBehaviour { }

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public Dictionary<DamageType, DamageModifier> m_modifiers;
        public DamageModifier GetModifier(DamageType type) =>
            m_modifiers != null && m_modifiers.TryGetValue(type, out DamageModifier m) ? m : DamageModifier.Normal;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        internal DamageTypes Plus(DamageTypes per, int levels) => new DamageTypes
        {
            m_damage = m_damage + per.m_damage * levels, m_blunt = m_blunt + per.m_blunt * levels, m_slash = m_slash + per.m_slash * levels,
            m_pierce = m_pierce + per.m_pierce * levels, m_chop = m_chop + per.m_chop * levels, m_pickaxe = m_pickaxe + per.m_pickaxe * levels,
            m_fire = m_fire + per.m_fire * levels, m_frost = m_frost + per.m_frost * levels, m_lightning = m_lightning + per.m_lightning * levels,
            m_poison = m_poison + per.m_poison * levels, m_spirit = m_spirit + per.m_spirit * levels,
        };
    }
}
