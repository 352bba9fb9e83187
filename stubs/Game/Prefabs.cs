// Stand-in for the game's item prefabs and recipes: the small set of items the world starts with.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Type = ItemDrop.ItemData.ItemType;

internal static class Prefabs
{
    private static Transform s_holder;
    private static readonly List<GameObject> s_items = new List<GameObject>();

    internal static List<GameObject> Create(Transform holder)
    {
        s_holder = holder;
        s_items.Clear();
        Item("Coins", "item_coins", "Coins", Type.Misc, s => { s.m_maxStackSize = 999; s.m_weight = 0.01f; });
        Item("Wood", "item_wood", "Wood", Type.Material, s => { s.m_maxStackSize = 50; s.m_weight = 2f; });
        Item("Stone", "item_stone", "Stone", Type.Material, s => { s.m_maxStackSize = 50; s.m_weight = 2f; });
        Item("Resin", "item_resin", "Resin", Type.Material, s => { s.m_maxStackSize = 50; s.m_weight = 0.3f; });
        Item("CopperOre", "item_copperore", "Copper ore", Type.Material, s => { s.m_maxStackSize = 30; s.m_weight = 10f; s.m_teleportable = false; });
        Armour("HelmetLeather", "item_helmet_leather", "Leather helmet", Type.Helmet, 2f);
        Armour("HelmetBronze", "item_helmet_bronze", "Bronze helmet", Type.Helmet, 4f);
        Armour("ArmorLeatherChest", "item_chest_leather", "Leather tunic", Type.Chest, 2f);
        Armour("ArmorBronzeChest", "item_chest_bronze", "Bronze plate cuirass", Type.Chest, 8f);
        Armour("ArmorLeatherLegs", "item_legs_leather", "Leather pants", Type.Legs, 2f);
        Armour("CapeDeerHide", "item_cape_deerhide", "Deer hide cape", Type.Shoulder, 1f);
        Weapon("SwordBronze", "item_sword_bronze", "Bronze sword", Type.OneHandedWeapon, Skills.SkillType.Swords, new HitData.DamageTypes { m_slash = 35f });
        Weapon("AxeBronze", "item_axe_bronze", "Bronze axe", Type.OneHandedWeapon, Skills.SkillType.Axes, new HitData.DamageTypes { m_slash = 30f });
        Weapon("KnifeFlint", "item_knife_flint", "Flint knife", Type.OneHandedWeapon, Skills.SkillType.Knives, new HitData.DamageTypes { m_slash = 10f });
        Weapon("AtgeirBronze", "item_atgeir_bronze", "Bronze atgeir", Type.TwoHandedWeapon, Skills.SkillType.Polearms, new HitData.DamageTypes { m_pierce = 45f });
        Weapon("Bow", "item_bow", "Crude bow", Type.Bow, Skills.SkillType.Bows, new HitData.DamageTypes { m_pierce = 22f }).m_ammoType = "$ammo_arrows";
        Weapon("ShieldWood", "item_shield_wood", "Wood shield", Type.Shield, Skills.SkillType.Blocking, default).m_blockPower = 10f;
        Weapon("Torch", "item_torch", "Torch", Type.Torch, Skills.SkillType.Clubs, new HitData.DamageTypes { m_fire = 4f });
        Weapon("SwordGlowing", "item_sword_glowing", "Glowing sword", Type.OneHandedWeapon, Skills.SkillType.Swords, new HitData.DamageTypes { m_slash = 55f, m_fire = 10f });
        Effects("SwordGlowing");
        Item("ArrowWood", "item_arrow_wood", "Wood arrow", Type.Ammo, s => { s.m_maxStackSize = 100; s.m_weight = 0.1f; s.m_ammoType = "$ammo_arrows"; });
        Item("ArrowFlint", "item_arrow_flint", "Flint arrow", Type.Ammo, s => { s.m_maxStackSize = 100; s.m_weight = 0.1f; s.m_ammoType = "$ammo_arrows"; });
        Item("BeltStrength", "item_beltstrength", "Megingjord", Type.Utility, s => s.m_equipStatusEffect = Effect("BeltStrength", "Megingjord", "Carry weight +150"));
        Item("Wishbone", "item_wishbone", "Wishbone", Type.Utility, s => s.m_equipStatusEffect = Effect("Wishbone", "Wishbone", "Finds hidden things"));
        Item("Demister", "item_demister", "Wisplight", Type.Utility, s => s.m_equipStatusEffect = Effect("Demister", "Wisplight", "Clears the mist"));
        Item("TrinketBronzeHealth", "item_trinket_bronzehealth", "Bronze health trinket", Type.Trinket, s =>
        {
            s.m_equipStatusEffect = Effect("TrinketHealth", "Vigour", "Health regeneration +10%");
            s.m_useDurability = true;
            s.m_durabilityDrain = 1f;
            s.m_movementModifier = -0.05f;
        });
        Item("TrinketBronzeStamina", "item_trinket_bronzestamina", "Bronze stamina trinket", Type.Trinket, s =>
        {
            s.m_equipStatusEffect = Effect("TrinketStamina", "Stamina", "Stamina regeneration +10%");
            s.m_useDurability = true;
            s.m_durabilityDrain = 1f;
            s.m_runStaminaModifier = -0.1f;
        });
        Food("CookedMeat", "item_cookedmeat", "Cooked boar meat", 30f, 10f);
        Food("Raspberry", "item_raspberries", "Raspberries", 7f, 20f).m_foodBurnTime = 60f;
        Food("Bread", "item_bread", "Bread", 23f, 70f);
        Item("MeadHealthMinor", "item_mead_hp_minor", "Minor healing mead", Type.Consumable, s =>
        {
            s.m_maxStackSize = 10;
            s.m_consumeStatusEffect = Effect("Potion_health_minor", "Healing", "Heals 50 health");
        });
        Item("MeadStaminaMinor", "item_mead_stamina_minor", "Minor stamina mead", Type.Consumable, s =>
        {
            s.m_maxStackSize = 10;
            s.m_consumeStatusEffect = Effect("Potion_stamina_minor", "Stamina", "Restores 80 stamina");
        });
        return s_items;
    }

    internal static List<Recipe> Recipes()
    {
        var recipes = new List<Recipe>();
        foreach (var (item, wood, amount) in new[]
        {
            ("HelmetLeather", 2, 1), ("HelmetBronze", 4, 1), ("ArmorLeatherChest", 3, 1), ("ArmorBronzeChest", 5, 1), ("ArmorLeatherLegs", 3, 1), ("CapeDeerHide", 2, 1),
            ("SwordBronze", 2, 1), ("AxeBronze", 2, 1), ("ShieldWood", 4, 1), ("Bow", 3, 1), ("ArrowWood", 1, 20), ("TrinketBronzeHealth", 2, 1),
        })
        {
            var recipe = new Recipe { name = "Recipe_" + item, m_item = Find(item).GetComponent<ItemDrop>(), m_amount = amount };
            recipe.m_resources = new[] { new Recipe.Requirement { m_resItem = Find("Wood").GetComponent<ItemDrop>(), m_amount = wood } };
            recipes.Add(recipe);
        }
        return recipes;
    }

    private static GameObject Find(string name) => s_items.Find(g => g.name == name);

    internal static readonly Shader ItemShader = new Shader("Custom/Item", ("_MainTex", ShaderPropertyType.Texture),
        ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color));
    internal static readonly Shader ArmorShader = new Shader("Custom/Player", ("_MainTex", ShaderPropertyType.Texture),
        ("_ChestTex", ShaderPropertyType.Texture), ("_LegsTex", ShaderPropertyType.Texture),
        ("_ChestMetal", ShaderPropertyType.Texture), ("_LegsMetal", ShaderPropertyType.Texture));
    private static readonly Shader EffectShader = new Shader("Particles/Standard Unlit", ("_MainTex", ShaderPropertyType.Texture), ("_TintColor", ShaderPropertyType.Color));

    /// <summary>A 16x16 texture with three colour areas (a main colour, a darker band and a grey metal band),
    /// the hue picked from the seed.</summary>
    internal static Texture2D Bands(string name, string seed)
    {
        float hue = (seed.GetStableHashCode() & 0xffff) / 65535f;
        Color32 main = Color.HSVToRGB(hue, 0.6f, 0.75f), dark = Color.HSVToRGB(hue, 0.7f, 0.35f), metal = new Color(0.7f, 0.7f, 0.72f);
        var texture = new Texture2D(16, 16) { name = name };
        var pixels = new Color32[256];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i / 16 < 8 ? main : i / 16 < 12 ? dark : metal;
        texture.SetPixels32(pixels);
        return texture;
    }

    /// <summary>A weapon with a magical effect: particles, a light, a swing trail and an upgrade shimmer.</summary>
    private static void Effects(string prefab)
    {
        Transform attach = Find(prefab).transform.Find("attach");
        GameObject fx = Child(attach, "fx");
        ParticleSystem.MainModule main = fx.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.45f, 0.1f));
        fx.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material(EffectShader) { name = "fx_mat" } };
        fx.GetComponent<ParticleSystemRenderer>().sharedMaterial.SetColor("_TintColor", new Color(1f, 0.5f, 0.1f));
        fx.AddComponent<Light>().color = new Color(1f, 0.55f, 0.2f);
        Child(attach, "trail").AddComponent<MeleeWeaponTrail>();
        ParticleSystem.MainModule shimmer = Child(attach, "UpgraderGlow").AddComponent<ParticleSystem>().main;
        shimmer.startColor = new ParticleSystem.MinMaxGradient(new Color(0.3f, 0.6f, 1f));
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static StatusEffect Effect(string name, string title, string tooltip) =>
        new StatusEffect { name = name, m_name = title, m_tooltip = tooltip };

    private static ItemDrop.ItemData.SharedData Item(string prefab, string token, string english, Type type, Action<ItemDrop.ItemData.SharedData> setup)
    {
        // Each prefab here holds only an ItemDrop and, for equipable items, an attach child whose
        // renderer has no mesh. The game's item prefabs also carry a network view, a physics body
        // and real models.
        var go = new GameObject(prefab);
        go.transform.SetParent(s_holder, false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_itemType = type;
        var icon = new Texture2D(2, 2) { name = prefab + "_icon" };
        shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f)) };
        Localization.instance.AddWord(token, english);
        setup(shared);
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
        if (drop.m_itemData.IsEquipable())
        {
            var attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            var material = new Material(ItemShader) { name = prefab + "_mat" };
            material.SetTexture("_MainTex", Bands(prefab + "_d", prefab));
            attach.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        }
        if (type == Type.Chest || type == Type.Legs)
        {
            // What the body itself wears under this piece.
            shared.m_armorMaterial = new Material(ArmorShader) { name = prefab + "_body" };
            shared.m_armorMaterial.SetTexture(type == Type.Chest ? "_ChestTex" : "_LegsTex", Bands(prefab + "_body_d", prefab));
        }
        s_items.Add(go);
        return shared;
    }

    private static void Armour(string prefab, string token, string english, Type type, float armor) =>
        Item(prefab, token, english, type, s => { s.m_armor = armor; s.m_useDurability = true; s.m_maxDurability = 400f; s.m_weight = 3f; s.m_maxQuality = 4; });

    private static ItemDrop.ItemData.SharedData Weapon(string prefab, string token, string english, Type type, Skills.SkillType skill, HitData.DamageTypes damages) =>
        Item(prefab, token, english, type, s =>
        {
            s.m_skillType = skill;
            s.m_useDurability = true;
            s.m_maxDurability = 200f;
            s.m_weight = 1.5f;
            s.m_maxQuality = 4;
            s.m_attackForce = 20f;
            s.m_damages = damages;
        });

    private static ItemDrop.ItemData.SharedData Food(string prefab, string token, string english, float health, float stamina) =>
        Item(prefab, token, english, Type.Consumable, s => { s.m_maxStackSize = 20; s.m_weight = 0.5f; s.m_food = health; s.m_foodStamina = stamina; s.m_foodBurnTime = 1200f; });
}
